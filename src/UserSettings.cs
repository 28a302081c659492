/*
 * Stores launcher preferences as indented JSON in the user directory, falling back to defaults
 * when the file is missing or unreadable. The password is kept only in its DPAPI-protected Base64
 * form: the JSON-ignored Password property encrypts on set and decrypts on get, so serialization
 * never writes the plain text.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Fenviria.Launcher;

/// <summary>Preferências do usuário do launcher, salvas em settings.json.</summary>
public sealed class UserSettings
{
    public string Username { get; set; } = string.Empty;
    public bool RememberPassword { get; set; }
    // Senha em disco protegida com DPAPI (CurrentUser) — nunca em texto claro.
    public string? PasswordProtected { get; set; }
    public string? Language { get; set; }

    [JsonIgnore]
    public string Password
    {
        get
        {
            // With no stored value, or one that fails the Base64 decode or Unprotect step (for
            // example data protected under another Windows user), the getter returns an empty
            // string.
            if (string.IsNullOrEmpty(PasswordProtected)) return string.Empty;
            try
            {
                byte[] b = ProtectedData.Unprotect(Convert.FromBase64String(PasswordProtected),
                                                   null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(b);
            }
            catch { return string.Empty; }
        }
        // Assigning an empty or null password sets PasswordProtected to null instead of encrypting
        // an empty string.
        set => PasswordProtected = string.IsNullOrEmpty(value)
            ? null
            : Convert.ToBase64String(ProtectedData.Protect(
                  Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser));
    }

    public static UserSettings Load()
    {
        try
        {
            // A file containing the JSON literal null deserializes to null, hence the fallback.
            if (File.Exists(Paths.SettingsFile))
                return JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(Paths.SettingsFile))
                       ?? new UserSettings();
        }
        catch (Exception ex) { Log.Warn($"settings.json not readable: {ex.Message}"); }
        return new UserSettings();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Paths.UserDir);
            File.WriteAllText(Paths.SettingsFile,
                JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        { Log.Warn($"settings.json not writable: {ex.Message}"); }
    }
}
