using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace LanleVex.Server;

// The installers in the folder named by Releases:Folder, e.g. LanleVex-Setup-1.2.3-x64.exe or .msi.
sealed partial class Releases(string? folder)
{
    [GeneratedRegex(@"^LanleVex-Setup-(\d+(?:\.\d+){1,3})-(x64|x86|arm64)\.(exe|msi)$", RegexOptions.IgnoreCase)]
    private static partial Regex InstallerName();

    IEnumerable<(FileInfo File, Version Version, string Arch)> Installers() => !Directory.Exists(folder) ? [] :
        from file in new DirectoryInfo(folder).EnumerateFiles()
        let match = InstallerName().Match(file.Name)
        where match.Success
        select (file, Version.Parse(match.Groups[1].Value), match.Groups[2].Value.ToLowerInvariant());

    public FileInfo? Find(string name) => Installers().FirstOrDefault(item => item.File.Name == name).File;

    // The newest installer for the architecture, with its real size and SHA-256; none: available=false.
    public object Latest(string arch, HttpRequest request)
    {
        var (file, version, _) = Installers().Where(item => item.Arch == arch.ToLowerInvariant()).OrderByDescending(item => item.Version).FirstOrDefault();
        if (file is null) return new { available = false, mandatory = false, notes = Array.Empty<string>(), status = "unavailable" };
        using var stream = file.OpenRead();
        return new
        {
            available = true, version = version.ToString(), channel = "stable",
            downloadUrl = $"{request.Scheme}://{request.Host}/api/releases/download/{Uri.EscapeDataString(file.Name)}",
            sha256 = Convert.ToHexStringLower(SHA256.HashData(stream)), sizeBytes = file.Length, mandatory = false,
            notes = Array.Empty<string>(), publishedAt = new DateTimeOffset(file.LastWriteTimeUtc), status = "published"
        };
    }
}
