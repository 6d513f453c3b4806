namespace SQLParity.Core.Models;

/// <summary>
/// Object types that need special handling: informational readings, server settings,
/// and database users and roles.
/// </summary>
public static class ObjectKinds
{
    /// <summary>
    /// Private copies let the is-patterns below match on constants; each value equals the public
    /// member's name, e.g. "Hardware".
    /// </summary>
    const string hardwareType = nameof(Hardware);
    const string driveType = nameof(Drive);
    const string instanceType = nameof(Instance);
    const string serverConfigType = nameof(ServerConfig);
    const string userType = nameof(DbUser);
    const string roleType = nameof(DbRole);

    /// <summary>Informational only.</summary>
    public const string Hardware = hardwareType;
    public const string Drive = driveType;
    public const string Instance = instanceType;

    /// <summary>A server setting.</summary>
    public const string ServerConfig = serverConfigType;

    /// <summary>A user in the current database.</summary>
    public const string DbUser = userType;

    /// <summary>A role in the current database.</summary>
    public const string DbRole = roleType;

    /// <summary>Whether <paramref name="type"/> is informational rather than a real object.</summary>
    public static bool IsInfoOnly(string type) => type is hardwareType or driveType or instanceType;

    /// <summary>Whether <paramref name="type"/> is a server setting.</summary>
    public static bool IsConfig(string type) => type is serverConfigType;

    /// <summary>
    /// Whether a difference in <paramref name="type"/> can be ignored: informational readings,
    /// server settings, and database users and roles.
    /// </summary>
    public static bool CanIgnoreDifference(string type)
        => IsInfoOnly(type) || IsConfig(type) || IsDatabase(type);

    /// <summary>Whether <paramref name="type"/> is a database user or role.</summary>
    public static bool IsDatabase(string type) => (type is userType or roleType);

    /// <summary>Whether <paramref name="type"/> is neither informational, a server setting, nor a database user or role.</summary>
    public static bool CanDelete(string type) => !IsInfoOnly(type) && !IsConfig(type) && !IsDatabase(type);
}
