using SQLParity.Core.Config;
using SQLParity.Core.Sql;

namespace SQLParity.Core.Engine;

/// <summary>
/// Turns a server's configured sign-in into the <see cref="SqlCredentialInfo"/> a connection
/// needs — the bridge between the saved credential (<see cref="CredentialStore"/>) and a live
/// connection that isn't on the current user's Windows account.
/// </summary>
/// <remarks>
/// Returns a null credential for Windows authentication (nothing to impersonate). For SQL sign-in
/// it looks up the stored password; with none on record it returns the store's message rather
/// than handing the driver an empty password to be rejected.
/// </remarks>
public static class ServerSignIn
{
    /// <summary>
    /// The stored credential a server connects as, or, when there isn't one, why there isn't.
    /// Exactly one member of the result is meaningful: the credential for a usable sign-in, or the
    /// message and a null credential for a problem. <c>Credential</c> is null either way for Windows
    /// authentication, since there's nothing to impersonate.
    /// </summary>
    public static (SqlCredentialInfo? Credential, string? Error) For(ServerSettings server, string? credentialPath = null)
    {
        // Every mode other than Sql is treated as Windows sign-in, with no credential and no
        // error.
        if (server.Authentication != AuthMode.Sql)
            return (null, null);

        // This is checked before the store lookup, so a missing user name is reported even when a
        // password is on record.
        if (string.IsNullOrWhiteSpace(server.SqlUser))
            return (null, $"Server '{server.Name}' signs in with a SQL login but no user name is set.");

        var password = CredentialStore.TryGet(server.Name, out var error, credentialPath);
        // A null password means the store found nothing usable, and its message is passed back
        // unchanged.
        if (password is null)
            return (null, error);

        return (new SqlCredentialInfo(server.SqlUser, password), null);
    }

    /// <summary>
    /// The stored credentials for the distinct servers that make up this sync group, keyed by
    /// server name, so the comparison probe for each server signs in as that server's own login.
    /// Returns an error (and leaves the dictionary incomplete) if any member is not a known server
    /// or has no usable credential, so the group fails fast and says which server needs attention.
    /// </summary>
    public static (Dictionary<string, SqlCredentialInfo> Credentials, string? Error) ForGroup(
        SQLParitySettings settings, SyncGroupSettings group, string? credentialPath = null)
    {
        // Keys ignore case and are trimmed below, so members that differ only in case or
        // surrounding spaces share one entry, and the later one overwrites the earlier.
        var credentials = new Dictionary<string, SqlCredentialInfo>(StringComparer.OrdinalIgnoreCase);
        foreach (var member in group.Members)
        {
            var server = settings.FindServer(member);
            if (server is null)
                return (credentials, $"Group '{group.Name}' lists '{member}', which is not one of the servers.");

            var (credential, error) = For(server, credentialPath);
            // Stops at the first failing member; credentials gathered before it stay in the
            // returned dictionary.
            if (error is not null) return (credentials, error);

            credentials[member.Trim()] = credential!;
        }
        return (credentials, null);
    }
}
