using System.Text.Json;

namespace SQLParity.Core.Config;

/// <summary>Writes the settings and the credential store together, after checking the settings.</summary>
public static class ConfigInstaller
{
    /// <summary>
    /// Writes <paramref name="settings"/> and the password changes. With <paramref name="merge"/>
    /// the changes are added to the stored passwords; without it they become the whole store (the
    /// caller hands over everything). Returns the problems that refused the settings, with nothing
    /// written; empty means saved. A refused write throws <see cref="UnauthorizedAccessException"/>.
    /// </summary>
    public static List<string> Install(SQLParitySettings settings, CredentialChanges changes,
        string? settingsPath = null, string? credentialPath = null, bool merge = false)
    {
        var problems = settings.Validate();
        if (problems.Count > 0) return problems;

        var passwords = merge ? CredentialStore.Load(credentialPath) : new(StringComparer.OrdinalIgnoreCase);
        foreach (var (newName, oldName) in changes.RenamedFrom)
        {
            if (!passwords.TryGetValue(oldName, out var password)) continue;
            passwords.Remove(oldName);
            passwords[newName] = password;
        }
        foreach (var (server, password) in changes.Set)
            passwords[server] = password;

        // Passwords of servers that are no longer set up are not kept.
        foreach (var gone in passwords.Keys.Where(k => settings.FindServer(k) is null).ToList())
            passwords.Remove(gone);
        foreach (var server in settings.Servers)
            server.SqlPasswordSet = server.Authentication == AuthMode.Sql
                                    && passwords.Keys.Any(k => Sql.GroupServers.SameServer(k, server.Name));

        CredentialStore.Save(passwords, credentialPath);
        SettingsLoader.Save(settings, settingsPath ?? Paths.ConfigFile);
        return problems;
    }

    /// <summary>The elevated save: the settings and the password changes come as files. The credentials file may be left out.</summary>
    public static List<string> InstallFrom(string settingsPath, string? credentialsPath)
    {
        var settings = SettingsLoader.Load(settingsPath);
        var changes = !string.IsNullOrWhiteSpace(credentialsPath) && File.Exists(credentialsPath)
            ? JsonSerializer.Deserialize<CredentialChanges>(File.ReadAllText(credentialsPath)) ?? new()
            : new CredentialChanges();
        return Install(settings, changes, null, null, true);
    }
}
