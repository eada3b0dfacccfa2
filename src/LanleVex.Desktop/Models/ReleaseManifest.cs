namespace LanleVex.Desktop.Models;

/// <summary>
/// Every field except Available, Mandatory, Notes and Status may be null.
/// </summary>
public sealed record ReleaseManifest(
    bool Available,
    string? Version,
    string? Channel,
    Uri? DownloadUrl,
    string? Sha256,
    long? SizeBytes,
    bool Mandatory,
    IReadOnlyList<string> Notes,
    DateTimeOffset? PublishedAt,
    string Status);
