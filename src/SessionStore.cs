/*
 * Stores a sign-in token and per-account device identifiers under the user's local app-data
 * folder, sealed with DPAPI for the current user. Save and Load round-trip a JSON record holding
 * the username and the base64 of the sealed token. Load deletes that file when it cannot be
 * parsed, decoded or decrypted. DevicePublicKeyFor returns a random 32-byte identifier kept per
 * normalized username: it reuses that account's file, else migrates the single legacy file if the
 * saved session is for the same account, else generates one. Every write goes through a temporary
 * file and a replacing move.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PridaLor;

/// <summary>
/// Keeps the account token out of plain text. Windows DPAPI binds it to
/// the current user profile.
/// </summary>
public static class SessionStore
{
    private static readonly string DataDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "OrbitVPN");

    private static readonly string SessionPath = Path.Combine(DataDir, "session.json");
    private static readonly string LegacyDevicePath = Path.Combine(DataDir, "device-id");
    /// <summary>
    /// Unprotect needs the same entropy that Protect used, so separate values keep a sealed token
    /// from opening as a device id, and the reverse.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("OrbitVPN.Windows.Session.v1");
    private static readonly byte[] DeviceEntropy = Encoding.UTF8.GetBytes("OrbitVPN.Windows.Device.v1");

    public static string DevicePublicKeyFor(string username)
    {
        string account = username.Trim().ToLowerInvariant();
        if (account.Length == 0)
        {
            throw new ArgumentException("A username is required.", nameof(username));
        }
        Directory.CreateDirectory(DataDir);
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(account)))
                             .ToLowerInvariant();
        // The first 24 hex characters of the SHA-256 of the trimmed, lowercased name pick the
        // file, so " Alice " and "alice" share one identifier.
        string path = Path.Combine(DataDir, "device-" + hash[..24] + ".id");
        if (TryReadDeviceId(path, out var existing))
        {
            return existing!;
        }

        // Load may delete a corrupt session file as a side effect of this check.
        var session = Load();
        if (session?.Username.Equals(account, StringComparison.OrdinalIgnoreCase) == true
            && TryReadDeviceId(LegacyDevicePath, out var legacy))
        {
            SaveDeviceId(path, legacy!);
            return legacy!;
        }

        // 32 bytes give 44 base64 characters ending in one '='; trimming leaves 43 URL-safe
        // characters, inside the 40 to 64 that ValidDeviceId accepts.
        string generated = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
        SaveDeviceId(path, generated);
        return generated;
    }

    public static void Save(string username, string token)
    {
        Directory.CreateDirectory(DataDir);
        var sealed_ = ProtectedData.Protect(Encoding.UTF8.GetBytes(token), Entropy,
            DataProtectionScope.CurrentUser);
        var payload = new StoredSession(username, Convert.ToBase64String(sealed_));
        WriteAtomic(SessionPath, JsonSerializer.Serialize(payload));
    }

    public static (string Username, string Token)? Load()
    {
        try
        {
            if (!File.Exists(SessionPath)) { return null; }
            var payload = JsonSerializer.Deserialize<StoredSession>(File.ReadAllText(SessionPath));
            if (payload is null || string.IsNullOrWhiteSpace(payload.Username)) { return null; }
            var bytes = ProtectedData.Unprotect(Convert.FromBase64String(payload.ProtectedToken),
                Entropy, DataProtectionScope.CurrentUser);
            return (payload.Username, Encoding.UTF8.GetString(bytes));
        }
        catch (CryptographicException)
        {
            // An undecryptable, malformed or non-base64 file is removed so the next Load reports
            // no session instead of failing again.
            Clear();
            return null;
        }
        catch (JsonException)
        {
            Clear();
            return null;
        }
        catch (FormatException)
        {
            Clear();
            return null;
        }
    }

    public static void Clear()
    {
        // Failures to delete are ignored; a leftover file is cleared again on a later failing
        // Load.
        try { if (File.Exists(SessionPath)) { File.Delete(SessionPath); } }
        catch { }
    }

    private static bool ValidDeviceId(string value)
    {
        if (value.Length is < 40 or > 64) { return false; }
        try
        {
            var normalized = value.Replace('-', '+').Replace('_', '/');
            // Restores the padding removed at generation, e.g. 43 characters become 44 by adding
            // one '='.
            var padded = normalized.PadRight((normalized.Length + 3) / 4 * 4, '=');
            // The id must decode to exactly 32 bytes, matching what DevicePublicKeyFor generates.
            return Convert.FromBase64String(padded).Length == 32;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private static bool TryReadDeviceId(string path, out string? value)
    {
        value = null;
        if (!File.Exists(path)) { return false; }
        var stored = File.ReadAllText(path).Trim();
        // The "v1:" prefix marks DPAPI-sealed content; any decode, decrypt or validation failure
        // returns false so the caller falls back or generates a new id.
        if (stored.StartsWith("v1:", StringComparison.Ordinal))
        {
            try
            {
                var sealed_ = Convert.FromBase64String(stored[3..]);
                var bytes = ProtectedData.Unprotect(sealed_, DeviceEntropy,
                    DataProtectionScope.CurrentUser);
                var decoded = Encoding.UTF8.GetString(bytes);
                if (!ValidDeviceId(decoded)) { return false; }
                value = decoded;
                return true;
            }
            catch (CryptographicException)
            {
                return false;
            }
            catch (FormatException)
            {
                return false;
            }
        }
        // An unprefixed valid id is plain text; it is resealed in place before being returned.
        if (!ValidDeviceId(stored)) { return false; }
        SaveDeviceId(path, stored);
        value = stored;
        return true;
    }

    private static void SaveDeviceId(string path, string value)
    {
        var sealed_ = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), DeviceEntropy,
            DataProtectionScope.CurrentUser);
        WriteAtomic(path, "v1:" + Convert.ToBase64String(sealed_));
    }

    private static void WriteAtomic(string path, string value)
    {
        // A unique temporary name beside the target keeps the move in the same folder and keeps
        // concurrent writers from sharing one temporary file.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, value);
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            // Runs only when the write or move failed, removing the partial temporary file.
            try { if (File.Exists(temporary)) { File.Delete(temporary); } }
            catch { /* best-effort temporary cleanup */ }
        }
    }

    private sealed record StoredSession(string Username, string ProtectedToken);
}
