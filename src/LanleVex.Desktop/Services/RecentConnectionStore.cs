/*
 * Saves and loads recent connections as a JSON list encrypted with DPAPI for the current Windows
 * user, using fixed entropy. Load returns an empty list when the file is missing or when reading,
 * decryption or parsing fails. Save filters, orders and trims the entries before encrypting them,
 * then replaces the file through a temporary copy.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace LanleVex.Desktop.Services;

/// <summary>
/// Persists nine-digit ID/alias pairs in the current Windows profile through
/// DPAPI. The authentication code and the password are never stored.
/// </summary>
public sealed class RecentConnectionStore
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("LanleVex.RecentConnections.v1");
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly string _path;

    public RecentConnectionStore(string? dataDirectory = null)
    {
        var directory = dataDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanleVex");
        Directory.CreateDirectory(directory);
        _path = Path.Combine(directory, "recent-connections.dat");
    }

    public IReadOnlyList<StoredRecentConnection> Load()
    {
        if (!File.Exists(_path)) return [];
        try
        {
            var encrypted = File.ReadAllBytes(_path);
            // The entropy must match the value Save used. Otherwise Unprotect throws and Load
            // returns an empty list.
            var json = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<List<StoredRecentConnection>>(json, JsonOptions) ?? [];
        }
        catch (Exception ex) when (
            ex is CryptographicException or JsonException or IOException)
        {
            return [];
        }
    }

    public void Save(IEnumerable<StoredRecentConnection> connections)
    {
        // Keeps only nine-digit IDs, puts favorites first, then the newest, and caps the list at
        // 40. For example, 50 valid entries including 5 favorites keep those 5 plus the 35 most
        // recent others.
        var selected = connections
            .Where(item => item.DeviceDigits.Length == 9 && item.DeviceDigits.All(char.IsDigit))
            .OrderByDescending(item => item.Favorite)
            .ThenByDescending(item => item.LastSeenUtc)
            .Take(40)
            .ToArray();
        var json = JsonSerializer.SerializeToUtf8Bytes(selected, JsonOptions);
        var encrypted = ProtectedData.Protect(json, Entropy, DataProtectionScope.CurrentUser);
        var temporary = _path + ".tmp";
        File.WriteAllBytes(temporary, encrypted);
        // The encrypted file is fully written before it replaces the old one.
        File.Move(temporary, _path, overwrite: true);
        // Hidden is set after the move, because the moved file takes the temporary file's
        // attributes.
        File.SetAttributes(_path, File.GetAttributes(_path) | FileAttributes.Hidden);
    }
}

public sealed record StoredRecentConnection(
    string DeviceDigits, string Client, string Alias,
    DateTime LastSeenUtc, bool Favorite);
