/*
 * Keeps one login token and its expiry in a per-user file, encrypted with Windows DPAPI for the
 * current user. Save refuses a blank or already expired token and deletes the file instead. Load
 * decrypts and deserializes the file and returns the session only while it is unexpired; on any
 * bad state it deletes the file and returns null. Clear ignores I/O and access errors, so Save and
 * Load can call it on their failure paths.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace LanleVex.Desktop.Services;

public sealed record SavedAccountSession(string Token, DateTimeOffset ExpiresAt);

public sealed class AccountSessionStore
{
    private readonly string _path;
    public AccountSessionStore(string? directory = null)
    {
        directory ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanleVex");
        Directory.CreateDirectory(directory);
        _path = Path.Combine(directory, "account.session");
    }

    public bool Save(string token, DateTimeOffset expiresAt)
    {
        if (string.IsNullOrWhiteSpace(token) || expiresAt <= DateTimeOffset.UtcNow)
        {
            Clear();
            return false;
        }
        try
        {
            // There is no extra entropy, so any process running as the same Windows user can
            // decrypt the file.
            var bytes = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(new SavedAccountSession(token, expiresAt)), null, DataProtectionScope.CurrentUser);
            // Writing a .tmp sibling and then moving it over the target means a failed write
            // leaves the earlier file in place rather than a truncated one.
            File.WriteAllBytes(_path + ".tmp", bytes);
            File.Move(_path + ".tmp", _path, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException) { return false; }
    }

    public SavedAccountSession? Load()
    {
        try
        {
            if (!File.Exists(_path)) return null;
            var decrypted = ProtectedData.Unprotect(File.ReadAllBytes(_path), null, DataProtectionScope.CurrentUser);
            var session = JsonSerializer.Deserialize<SavedAccountSession>(decrypted);
            // An expired, blank or null session takes the same path as a corrupt file: it is
            // deleted, so the next Load returns null at once.
            if (session is not null && !string.IsNullOrWhiteSpace(session.Token) && session.ExpiresAt > DateTimeOffset.UtcNow) return session;
            Clear();
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException)
        {
            Clear();
            return null;
        }
    }

    public void Clear()
    {
        try { File.Delete(_path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
