/*
 * Keeps an append-only audit trail as JSON lines, one entry per line, chained by SHA-256. Each
 * entry's hash covers its timestamp, actor, action, target, result and the previous entry's hash,
 * and "GENESIS" is the first link. AppendAsync lets one writer in at a time, reads the last line's
 * hash and then appends. ReadRecentAsync skips unreadable lines for display. VerifyIntegrityAsync
 * walks the whole file and fails on the first broken link, bad hash or unparseable line.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LanleVex.Desktop.Models;

namespace LanleVex.Desktop.Services;

public sealed class AuditLogService
{
    private readonly string _logPath;
    private readonly JsonSerializerOptions _jsonOptions;
    /// <summary>
    /// This one-slot gate lets one append in this instance run at a time, so two appends cannot
    /// read the same last hash and fork the chain. The reading methods do not take it.
    /// </summary>
    private readonly SemaphoreSlim _gate;

    public AuditLogService(string? dataDirectory = null)
    {
        var directory = dataDirectory
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanleVex");
        Directory.CreateDirectory(directory);

        _logPath = Path.Combine(directory, "audit.jsonl");
        _jsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        _gate = new SemaphoreSlim(1, 1);
    }

    public async Task<AuditEntry> AppendAsync(string actor, string action, string target, string result)
    {
        await _gate.WaitAsync();
        try
        {
            // An unreadable last line gives "INVALID" here, so the new entry links to a value that
            // verification never accepts, and the chain stays visibly broken instead of
            // restarting.
            var previousHash = await GetLastHashAsync();
            var timestamp = DateTimeOffset.UtcNow;
            // This pipe-joined layout must match the string rebuilt in VerifyIntegrityAsync
            // exactly. Changing the field order, the separator or the "O" timestamp format would
            // make every existing entry fail verification.
            var content = $"{timestamp:O}|{actor}|{action}|{target}|{result}|{previousHash}";
            var hashBytes = SHA256.HashData(Encoding.UTF8.GetBytes(content));
            var currentHash = Convert.ToHexString(hashBytes);

            var entry = new AuditEntry(timestamp, actor, action, target, result, previousHash, currentHash);
            await File.AppendAllTextAsync(_logPath, JsonSerializer.Serialize(entry, _jsonOptions) + Environment.NewLine, Encoding.UTF8);
            return entry;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<IReadOnlyList<AuditEntry>> ReadRecentAsync(int limit = 100)
    {
        if (!File.Exists(_logPath)) return [];
        var entries = new List<AuditEntry>();
        foreach (var line in await File.ReadAllLinesAsync(_logPath, Encoding.UTF8))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            try
            {
                var entry = JsonSerializer.Deserialize<AuditEntry>(line, _jsonOptions);
                if (entry is not null) entries.Add(entry);
            }
            catch (JsonException)
            {
                // Ignore corrupted lines; integrity verification remains reachable.
            }
        }

        // Entries are ordered by their timestamp, not by file position. For example, with 250
        // entries and the default limit, the newest 100 are returned.
        return entries.OrderByDescending(static entry => entry.Timestamp).Take(limit).ToArray();
    }

    public async Task<bool> VerifyIntegrityAsync()
    {
        if (!File.Exists(_logPath)) return true;
        // The first entry must name "GENESIS" as its predecessor, the same seed that
        // GetLastHashAsync returns for a missing or blank file.
        var previousHash = "GENESIS";
        foreach (var line in await File.ReadAllLinesAsync(_logPath, Encoding.UTF8))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            AuditEntry? entry;
            try
            {
                entry = JsonSerializer.Deserialize<AuditEntry>(line, _jsonOptions);
            }
            catch (JsonException)
            {
                return false;
            }
            // A line whose PreviousHash differs from the prior entry's stored Hash shows that an
            // entry was removed, reordered or edited.
            if (entry is null || !string.Equals(entry.PreviousHash, previousHash, StringComparison.Ordinal))
            {
                return false;
            }

            var expectedContent = $"{entry.Timestamp:O}|{entry.Actor}|{entry.Action}|{entry.Target}" +
                                  $"|{entry.Result}|{entry.PreviousHash}";
            var expectedHashBytes = SHA256.HashData(Encoding.UTF8.GetBytes(expectedContent));
            byte[] storedHashBytes;
            try
            {
                // The stored string is hex-decoded and is also carried forward at the end of the
                // loop. Convert.ToHexString writes uppercase, and the next link is compared
                // ordinally against this exact text.
                storedHashBytes = Convert.FromHexString(entry.Hash);
            }
            catch (FormatException)
            {
                return false;
            }

            // FixedTimeEquals also returns false when the lengths differ, so a shortened hash
            // fails here.
            if (!CryptographicOperations.FixedTimeEquals(storedHashBytes, expectedHashBytes))
            {
                return false;
            }
            previousHash = entry.Hash;
        }

        return true;
    }

    private async Task<string> GetLastHashAsync()
    {
        if (!File.Exists(_logPath)) return "GENESIS";

        var lines = await File.ReadAllLinesAsync(_logPath, Encoding.UTF8);
        // Trailing blank lines are skipped so the hash comes from the last real entry.
        var lastLine = lines.LastOrDefault(static line => !string.IsNullOrWhiteSpace(line));
        if (lastLine is null) return "GENESIS";

        try
        {
            var lastEntry = JsonSerializer.Deserialize<AuditEntry>(lastLine, _jsonOptions);
            return lastEntry?.Hash ?? "INVALID";
        }
        catch (JsonException)
        {
            return "INVALID";
        }
    }
}
