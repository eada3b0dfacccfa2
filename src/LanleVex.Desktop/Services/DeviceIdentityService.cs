/*
 * Keeps a 32-byte random key per Windows user, encrypted with DPAPI in a hidden device.key file,
 * and derives a nine-digit ID from it. GetOrCreate loads the key, or creates it on first use. It
 * caches the resulting DeviceIdentity, and later calls return that same instance. The same key
 * always yields the same digits, so the ID survives restarts.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace LanleVex.Desktop.Services;

/// <summary>
/// Generates the permanent device key (never displayed) and the ID shown to
/// the user, keeping the key protected with DPAPI in the local profile.
/// </summary>
public sealed class DeviceIdentityService
{
    private readonly string _keyPath;
    private DeviceIdentity? _identity;

    public DeviceIdentityService(string? dataDirectory = null)
    {
        var directory = dataDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanleVex");
        Directory.CreateDirectory(directory);
        _keyPath = Path.Combine(directory, "device.key");
    }

    public DeviceIdentity GetOrCreate()
    {
        if (_identity is not null) return _identity;
        byte[] key;
        if (File.Exists(_keyPath))
        {
            // The file can only be decrypted by the same Windows user. The resulting
            // CryptographicException is not caught here.
            key = ProtectedData.Unprotect(File.ReadAllBytes(_keyPath), null, DataProtectionScope.CurrentUser);
            if (key.Length != 32) throw new InvalidDataException("A identidade protegida deste computador é inválida.");
        }
        else
        {
            key = RandomNumberGenerator.GetBytes(32);
            var protectedKey = ProtectedData.Protect(key, null, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(_keyPath, protectedKey);
            File.SetAttributes(_keyPath, File.GetAttributes(_keyPath) | FileAttributes.Hidden);
        }

        // The first 4 hash bytes are read as a big-endian uint and mapped into 100,000,000 to
        // 999,999,999, so there are always nine digits. For example, a prefix of 1,000,000,000
        // gives 1,000,000,000 % 900,000,000 = 100,000,000, plus 100,000,000 = 200,000,000.
        var numeric = BinaryPrimitives.ReadUInt32BigEndian(SHA256.HashData(key)) % 900_000_000u + 100_000_000u;
        var digits = numeric.ToString();
        // DeviceKey carries the raw key as base64. DisplayId is the grouped form of the same
        // digits.
        _identity = new DeviceIdentity(digits, Format(digits), Convert.ToBase64String(key));
        return _identity;
    }

    public string GetOrCreateDisplayId() => GetOrCreate().DisplayId;

    /// <summary>A random 6-digit authentication code.</summary>
    public string CreateOneTimeCode() => RandomNumberGenerator.GetInt32(100000, 1000000).ToString();

    /// <summary>
    /// Groups the nine digits in threes, so "123456789" becomes "123 456 789".
    /// </summary>
    private static string Format(string value)
        => $"{value[..3]} {value[3..6]} {value[6..9]}";
}

public sealed record DeviceIdentity(string DeviceId, string DisplayId, string DeviceKey);
