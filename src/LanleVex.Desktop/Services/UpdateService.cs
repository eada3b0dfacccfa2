using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using LanleVex.Desktop.Models;

namespace LanleVex.Desktop.Services;

/// <summary>Reads the release index, downloads the installer it names and keeps it only when its size and SHA-256 match.</summary>
public sealed class UpdateService(HttpClient httpClient)
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _httpClient = httpClient;

    /// <summary>The published manifest, or null when the index can't be read.</summary>
    public async Task<ReleaseManifest?> CheckAsync(Uri indexUri, CancellationToken cancellationToken = default)
    {
        try
        {
            return await _httpClient.GetFromJsonAsync<ReleaseManifest>(indexUri, JsonOptions, cancellationToken);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException)
        {
            return null;
        }
    }

    public static bool IsNewer(string? version, Version current) =>
        Version.TryParse(version?.Trim().TrimStart('v', 'V').Split('-', '+')[0], out var published) && Full(published) > Full(current);

    private static Version Full(Version version) =>
        new(version.Major, version.Minor, Math.Max(0, version.Build), Math.Max(0, version.Revision));

    /// <summary>Downloads the installer; returns its path once size and SHA-256 match the manifest, else deletes it and throws.</summary>
    public async Task<string> DownloadAndVerifyAsync(ReleaseManifest manifest, IProgress<int> progress, CancellationToken cancellationToken = default)
    {
        if (!manifest.Available || manifest.DownloadUrl is null || manifest.SizeBytes is not > 0 || string.IsNullOrWhiteSpace(manifest.Sha256))
            throw new InvalidOperationException("O manifesto não descreve um instalador verificável.");
        var expectedHash = Convert.FromHexString(manifest.Sha256.Trim());
        var size = manifest.SizeBytes.Value;
        var directory = Path.Combine(Path.GetTempPath(), "LanleVex", "updates");
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, Path.GetFileName(manifest.DownloadUrl.LocalPath) is { Length: > 0 } name ? name : "LanleVex-Setup.exe");
        try
        {
            using var response = await _httpClient.GetAsync(manifest.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();
            await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (var target = File.Create(path))
            {
                var buffer = new byte[81920];
                long received = 0;
                int count;
                while ((count = await source.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    received += count;
                    if (received > size) throw new InvalidOperationException("O instalador é maior que o publicado.");
                    await target.WriteAsync(buffer.AsMemory(0, count), cancellationToken);
                    progress.Report((int)(received * 100 / size));
                }
                if (received != size) throw new InvalidOperationException("O instalador está incompleto.");
            }
            await using var written = File.OpenRead(path);
            if (!CryptographicOperations.FixedTimeEquals(await SHA256.HashDataAsync(written, cancellationToken), expectedHash))
                throw new InvalidOperationException("A assinatura SHA-256 do instalador não confere.");
            return path;
        }
        catch
        {
            File.Delete(path);
            throw;
        }
    }

    public static void StartVerifiedInstaller(string path) =>
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
}
