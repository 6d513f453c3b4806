using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SQLParity.Core.Config;

/// <summary>
/// The SQL passwords, one per server, protected with DPAPI (ProtectedData): bound to the Windows
/// account for the application, to the machine for the service. The file holds only protected bytes.
/// </summary>
public static class CredentialStore
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("SQLParity credential store");

    private static DataProtectionScope Scope => AppMode.IsService ? DataProtectionScope.LocalMachine : DataProtectionScope.CurrentUser;

    /// <summary>The stored password of a server, or null with the reason in <paramref name="error"/>.</summary>
    public static string? TryGet(string serverName, out string? error, string? credentialPath = null)
    {
        error = null;
        Dictionary<string, string> stored;
        try { stored = ReadProtected(credentialPath); }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            error = $"The saved passwords could not be read ({ex.Message}).";
            return null;
        }
        var key = stored.Keys.FirstOrDefault(k => Sql.GroupServers.SameServer(k, serverName));
        if (key is null)
        {
            error = $"No password is saved for server '{serverName}'. Enter it on the Servers tab.";
            return null;
        }
        try { return Unprotect(stored[key]); }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            error = $"The saved password for server '{serverName}' could not be read here (it was saved under another account). Enter it again on the Servers tab.";
            return null;
        }
    }

    /// <summary>Every stored password, unprotected, by server.</summary>
    public static Dictionary<string, string> Load(string? credentialPath = null)
        => ReadProtected(credentialPath).ToDictionary(kv => kv.Key, kv => Unprotect(kv.Value), StringComparer.OrdinalIgnoreCase);

    /// <summary>Replaces the store with these passwords, protected.</summary>
    public static void Save(IReadOnlyDictionary<string, string> passwords, string? credentialPath = null)
    {
        var protectedValues = passwords.ToDictionary(kv => kv.Key, kv => Protect(kv.Value), StringComparer.OrdinalIgnoreCase);
        SettingsLoader.WriteThrough(credentialPath ?? Paths.CredentialFile, JsonSerializer.Serialize(protectedValues, SettingsLoader.JsonOptions));
    }

    private static Dictionary<string, string> ReadProtected(string? credentialPath)
    {
        var path = credentialPath ?? Paths.CredentialFile;
        if (!File.Exists(path)) return new(StringComparer.OrdinalIgnoreCase);
        var values = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path), SettingsLoader.JsonOptions);
        return new(values ?? new(), StringComparer.OrdinalIgnoreCase);
    }

    private static string Protect(string password)
        => Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(password), Entropy, Scope));

    private static string Unprotect(string value)
        => Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value), Entropy, Scope));
}

/// <summary>Password changes handed to <see cref="ConfigInstaller"/> together with the settings.</summary>
public sealed class CredentialChanges
{
    /// <summary>New passwords, by server name.</summary>
    public Dictionary<string, string> Set { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>New server name → the name its stored password is kept under now.</summary>
    public Dictionary<string, string> RenamedFrom { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
