/*
 * Persists the signed-in session for the current Windows user. The token, account id, email and
 * display name are serialized to JSON, encrypted with DPAPI in CurrentUser scope plus a fixed
 * entropy string, and written to session.bin. The constructor creates the folder, resolves a
 * device id kept in its own plain-text file, then loads any saved session into the properties.
 * Save and Clear change the properties and the file together.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Valnetix.Desktop.Services;

/// <summary>
/// Хранение Desktop-токена и device id на диске с защитой DPAPI (CurrentUser).
/// Файл лежит в %LocalAppData%\valnetix-desktop и защищён от чтения других учёток.
/// </summary>
public sealed class SessionStore
{
    private readonly string _dir;
    private readonly string _path;

    public SessionStore()
    {
        _dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "valnetix-desktop");
        Directory.CreateDirectory(_dir);
        _path = Path.Combine(_dir, "session.bin");
        // The device id is resolved before Load and is never touched by Clear, so it survives
        // sign-out.
        DeviceId = LoadOrCreateDeviceId(_dir);
        Load();
    }

    /// <summary>Стабильный ключ устройства для серверной сессии (сохраняется на диск).</summary>
    public string DeviceId { get; }

    public string? Token { get; private set; }
    public Guid? AccountId { get; private set; }
    public string? Email { get; private set; }
    public string? DisplayName { get; private set; }

    /// <summary>A token and an account id are loaded, the rule TryLoad applies to a saved file.</summary>
    public bool HasSession => !string.IsNullOrWhiteSpace(Token) && AccountId is { } id && id != Guid.Empty;

    public void Save(string token, Guid accountId, string? email, string? displayName)
    {
        Token = token;
        AccountId = accountId;
        Email = email;
        DisplayName = displayName;

        var blob = new Blob(token, accountId, email, displayName, DeviceId);
        var json = JsonSerializer.Serialize(blob, JsonOpts);
        var entropy = Encoding.UTF8.GetBytes("valnetix-desktop-session-v1");
        var protectedBytes = ProtectedData.Protect(
            Encoding.UTF8.GetBytes(json),
            entropy,
            DataProtectionScope.CurrentUser);

        // Writing to a .tmp file first and then copying over session.bin leaves the .tmp copy for
        // Load to fall back on if the copy fails.
        var tmp = _path + ".tmp";
        File.WriteAllBytes(tmp, protectedBytes);
        File.Copy(tmp, _path, overwrite: true);
        try { File.Delete(tmp); } catch { /* ignore */ }
    }

    public void Clear()
    {
        Token = null;
        AccountId = null;
        Email = null;
        DisplayName = null;

        try { if (File.Exists(_path)) File.Delete(_path); } catch { /* ignore */ }
        try { if (File.Exists(_path + ".tmp")) File.Delete(_path + ".tmp"); } catch { /* ignore */ }
    }

    private void Load()
    {
        // Falls back to the .tmp file when session.bin is missing or unreadable, and copies it
        // back into place once it loads.
        if (TryLoad(_path))
        {
            return;
        }

        if (TryLoad(_path + ".tmp"))
        {
            try { File.Copy(_path + ".tmp", _path, overwrite: true); } catch { /* ignore */ }
        }
    }

    private bool TryLoad(string path)
    {
        try
        {
            if (!File.Exists(path)) return false;
            var raw = File.ReadAllBytes(path);
            // Files under 16 bytes are rejected without any attempt to decrypt them.
            if (raw.Length < 16) return false;

            var entropy = Encoding.UTF8.GetBytes("valnetix-desktop-session-v1");
            byte[] decrypted;
            try
            {
                decrypted = ProtectedData.Unprotect(raw, entropy, DataProtectionScope.CurrentUser);
            }
            catch (CryptographicException)
            {
                // If unprotecting with the entropy fails, the same bytes are tried again with no
                // entropy. A second failure is caught below and returned as false.
                decrypted = ProtectedData.Unprotect(raw, null, DataProtectionScope.CurrentUser);
            }

            var blob = JsonSerializer.Deserialize<Blob>(Encoding.UTF8.GetString(decrypted), JsonOpts);
            // A blob with no token or with an empty account id counts as no session, and the
            // properties stay unset.
            if (blob is null || string.IsNullOrWhiteSpace(blob.Token) || blob.AccountId == Guid.Empty)
            {
                return false;
            }

            Token = blob.Token;
            AccountId = blob.AccountId;
            Email = blob.Email;
            DisplayName = blob.DisplayName;
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static string LoadOrCreateDeviceId(string dir)
    {
        var idPath = Path.Combine(dir, "device-id.txt");
        try
        {
            if (File.Exists(idPath))
            {
                var t = File.ReadAllText(idPath).Trim();
                // A stored id shorter than 8 characters after trimming is replaced. New ids are a
                // GUID written as 32 hex digits without dashes, and if writing the file fails, a
                // fresh id is made on every start.
                if (t.Length >= 8) return t;
            }
        }
        catch { /* ignore */ }

        var gen = Guid.NewGuid().ToString("N");
        try { File.WriteAllText(idPath, gen); } catch { /* ignore */ }
        return gen;
    }

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true
    };

    private sealed record Blob(
        string Token,
        Guid AccountId,
        string? Email,
        string? DisplayName,
        string DeviceId);
}
