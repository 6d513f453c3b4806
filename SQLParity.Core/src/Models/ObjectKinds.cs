namespace SQLParity.Core.Models;

/// <summary>
/// Object types that need special handling: informational readings, server settings,
/// and database users and roles.
/// </summary>
public static class ObjectKinds
{
    /// <summary>Informational only.</summary>
    public const string Hardware = "Hardware";
    public const string Drive = "Drive";
    public const string Instance = "Instance";

    /// <summary>A server setting.</summary>
    public const string ServerConfig = "ServerConfig";

    /// <summary>A user in the current database.</summary>
    public const string DbUser = "DbUser";

    /// <summary>A role in the current database.</summary>
    public const string DbRole = "DbRole";

    /// <summary>Whether <paramref name="type"/> is informational rather than a real object.</summary>
    public static bool IsInfoOnly(string type) => type is Hardware or Drive or Instance;

    /// <summary>Whether <paramref name="type"/> is a server setting.</summary>
    public static bool IsConfig(string type) => type is ServerConfig;

    /// <summary>
    /// Whether a difference in <paramref name="type"/> can be ignored: informational readings,
    /// server settings, and database users and roles.
    /// </summary>
    public static bool CanIgnoreDifference(string type)
        => IsInfoOnly(type) || IsConfig(type) || IsDatabase(type);

    /// <summary>Whether <paramref name="type"/> is a database user or role.</summary>
    public static bool IsDatabase(string type) => type is DbUser or DbRole;

    /// <summary>Whether <paramref name="type"/> is neither informational, a server setting, nor a database user or role.</summary>
    public static bool CanDelete(string type) => !IsInfoOnly(type) && !IsConfig(type) && !IsDatabase(type);
}
