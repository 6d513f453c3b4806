using System;
using System.Collections.Generic;
using System.Linq;

namespace SQLParity.Core.Models;

/// <summary>
/// One server as captured: what exists at it, in which database,
/// and which replica role it holds.
/// </summary>
public sealed class ServerSnapshot
{
    public string Replica { get; set; } = "";

    public ReplicaRole Role { get; set; }

    /// <summary>
    /// Set when the object is constructed, in UTC.
    /// </summary>
    public DateTime CapturedUtc { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Database names match without regard to case. The same holds for server roles and proxies.
    /// </summary>
    public HashSet<string> Databases { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    public HashSet<string> ServerRoleNames { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public HashSet<string> Proxies { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public List<LoginInfo> Logins { get; set; } = new();

    public List<OperatorInfo> Operators { get; set; } = new();

    public List<JobInfo> Jobs { get; set; } = new();

    public List<LinkedServerInfo> LinkedServers { get; set; } = new();

    public List<string> Warnings { get; set; } = new();

    /// <summary>
    /// Sorted with ordinal order, so keys list the same way on every server.
    /// </summary>
    public SortedDictionary<string, string> Hardware { get; set; } =
        new(StringComparer.Ordinal);

    public SortedDictionary<string, string> Instance { get; set; } =
        new(StringComparer.Ordinal);

    public List<DriveVolume> Drives { get; set; } = new();

    public List<ConfigOption> Configs { get; set; } = new();

    /// <summary>Database -> its principals.</summary>
    public Dictionary<string, List<DbPrincipalInfo>> DatabaseSecurity { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    public string? Version { get; set; }
    public Dictionary<string, SessionActivity>? Activity { get; set; }
}

/// <summary>One server-level login.</summary>
public sealed class LoginInfo
{
    public string Name { get; set; } = "";
    public byte[]? PasswordHash { get; set; }

    /// <summary>
    /// Null means the value is unknown. It is rendered as an empty field, which stays distinct from
    /// "0".
    /// </summary>
    public bool? CheckPolicy { get; set; }
    public bool? CheckExpiration { get; set; }

    public byte[] Sid { get; set; } = Array.Empty<byte>();
    /// <summary>
    /// The default 'S' makes a fresh login count as a SQL login until Type is set.
    /// </summary>
    public char Type { get; set; } = 'S';
    public bool IsDisabled { get; set; }
    public string? DefaultDatabase { get; set; }

    /// <summary>Server roles held.</summary>
    public List<string> ServerRoles { get; set; } = new();

    /// <summary>
    /// Grants and denials: "CONNECT SQL" denied is not "CONNECT SQL" absent.
    /// </summary>
    public List<PermissionInfo> Permissions { get; set; } = new();

    /// <summary>True only for a SQL login: the one kind that holds a password.</summary>
    public bool IsSql => Type == 'S';

    /// <summary>
    /// Returns the fields compared across servers. The ordinal sort lines keys up between servers.
    /// The "role:" and "perm:" prefixes keep memberships and permissions apart from the fixed keys.
    /// </summary>
    public SortedDictionary<string, string> Fields(bool includeRoles, bool includePermissions)
    {
        var f = new SortedDictionary<string, string>(StringComparer.Ordinal)
        {
            ["type"] = Type.ToString(),
            ["disabled"] = FieldText.Bit(IsDisabled),
            ["defaultDatabase"] = FieldText.Str(DefaultDatabase)
        };
        // Password and password policy are only reported for a SQL login.
        if (IsSql)
        {
            // Upper-case hex, so the bytes 0x01 0xAB read "01AB". A null hash reads as an empty
            // string.
            f["passwordHash"] = PasswordHash is null ? "" : Convert.ToHexString(PasswordHash);
            f["checkPolicy"] = FieldText.Bit(CheckPolicy);
            f["checkExpiration"] = FieldText.Bit(CheckExpiration);
        }
        if (includeRoles)
            foreach (var role in ServerRoles) f["role:" + role] = "member";
        if (includePermissions)
            foreach (var p in Permissions) f["perm:" + p.Permission] = p.State;
        return f;
    }
}

/// <summary>One server-level permission held by a login.</summary>
/// <param name="Permission"> The permission's name. </param>
/// <param name="State"> How it is held, e.g. <c>GRANT</c> or <c>DENY</c>. </param>
public sealed record PermissionInfo(string Permission, string State);

/// <summary>One volume on a server.</summary>
public sealed class DriveVolume
{
    public string MountPoint { get; set; } = "";
    public string? Label { get; set; }
    public string? FileSystem { get; set; }
    public long TotalBytes { get; set; }
    public long FreeBytes { get; set; }

    /// <summary>What lives on the volume.</summary>
    public List<string> Holds { get; set; } = new();

    /// <summary>
    /// Divides by 2^30 and rounds half to even. 9,126,805,504 bytes is 8.5, which gives 8 GB.
    /// </summary>
    public static double Gb(long bytes) => Math.Round(bytes / 1073741824.0);

    /// <summary>
    /// Free space is not a field, so a change in free bytes alone never makes two drives differ.
    /// Holds are sorted, so their order does not matter.
    /// </summary>
    public SortedDictionary<string, string> Fields() => new(StringComparer.Ordinal)
    {
        ["size (GB)"] = Gb(TotalBytes).ToString(System.Globalization.CultureInfo.InvariantCulture),
        ["file system"] = FieldText.Str(FileSystem),
        ["label"] = FieldText.Str(Label),
        ["holds"] = string.Join(", ", Holds.OrderBy(h => h, StringComparer.Ordinal))
    };

    /// <summary>"8 GB free of 60 GB".</summary>
    public string FreeText() => $"{Gb(FreeBytes):0} GB free of {Gb(TotalBytes):0} GB";
}

/// <summary>One permission a database principal holds, on the database or on one securable.</summary>
/// <param name="Class"> The permission class: 0 the database, 3 a schema, any other a securable named by <paramref name="Securable"/>. </param>
/// <param name="Securable"> Null at database level, else the name of the securable. </param>
public sealed record DbPermission(string Permission, string State, int Class,
    string? Securable, string? Column)
{
    /// <summary>
    /// Class 0 gives "SELECT". Class 3 gives "SELECT ON SCHEMA::dbo". Any other class gives "SELECT
    /// ON dbo.T (Col)", and only these other classes carry the column.
    /// </summary>
    public string Key => Class switch
    {
        0 => Permission,
        3 => Permission + " ON SCHEMA::" + Securable,
        _ => Permission + " ON " + Securable + (Column is null ? "" : " (" + Column + ")")
    };
}

/// <summary>
/// One database user or role, with its memberships and permissions.
/// </summary>
public sealed class DbPrincipalInfo
{
    public string Name { get; set; } = "";
    public char Type { get; set; } = 'S';
    public bool IsRole { get; set; }
    public string? DefaultSchema { get; set; }

    /// <summary>Name of the login the principal maps to, if any.</summary>
    public string? LoginName { get; set; }

    /// <summary>Authentication type; INSTANCE without a login means an orphaned user.</summary>
    public string? Authentication { get; set; }

    /// <summary>Role memberships.</summary>
    public List<string> Roles { get; set; } = new();

    /// <summary>Every grant and denial in the database, with its class and securable.</summary>
    public List<DbPermission> Permissions { get; set; } = new();

    public SortedDictionary<string, string> Fields()
    {
        var f = new SortedDictionary<string, string>(StringComparer.Ordinal);
        // A role carries no type, default schema or login fields, only memberships and
        // permissions.
        if (!IsRole)
        {
            f["type"] = Type.ToString();
            f["defaultSchema"] = FieldText.Str(DefaultSchema);
            // With no login, INSTANCE authentication (matched without case) marks the user as
            // orphaned. Any other value reads plain "(none)".
            f["login"] = LoginName ?? (string.Equals(Authentication, "INSTANCE", StringComparison.OrdinalIgnoreCase)
                ? "(none: orphaned)" : "(none)");
        }
        foreach (var role in Roles) f["role:" + role] = "member";
        // Class and securable are part of the key.
        foreach (var p in Permissions) f["perm:" + p.Key] = p.State;
        return f;
    }
}

/// <summary>One server-level setting and the value in use.</summary>
public sealed class ConfigOption
{
    public string Name { get; set; } = "";
    public long ValueInUse { get; set; }
    public bool IsDynamic { get; set; }
    public bool IsAdvanced { get; set; }
}

/// <summary>One agent operator.</summary>
public sealed class OperatorInfo
{
    public string Name { get; set; } = "";
    public bool Enabled { get; set; }

    public string? Email { get; set; }
    public string? Pager { get; set; }
    public string? NetSend { get; set; }

    public int WeekdayPagerStart { get; set; }
    public int WeekdayPagerEnd { get; set; }
    public int SaturdayPagerStart { get; set; }
    public int SaturdayPagerEnd { get; set; }
    public int SundayPagerStart { get; set; }
    public int SundayPagerEnd { get; set; }
    public int PagerDays { get; set; }

    /// <summary>
    /// Every field is always present. Missing text comes out as an empty string.
    /// </summary>
    public SortedDictionary<string, string> Fields() => new(StringComparer.Ordinal)
    {
        ["enabled"] = FieldText.Bit(Enabled),
        ["email"] = FieldText.Str(Email),
        ["pager"] = FieldText.Str(Pager),
        ["netSend"] = FieldText.Str(NetSend),
        ["weekdayPagerStart"] = FieldText.Num(WeekdayPagerStart),
        ["weekdayPagerEnd"] = FieldText.Num(WeekdayPagerEnd),
        ["saturdayPagerStart"] = FieldText.Num(SaturdayPagerStart),
        ["saturdayPagerEnd"] = FieldText.Num(SaturdayPagerEnd),
        ["sundayPagerStart"] = FieldText.Num(SundayPagerStart),
        ["sundayPagerEnd"] = FieldText.Num(SundayPagerEnd),
        ["pagerDays"] = FieldText.Num(PagerDays)
    };
}

/// <summary>
/// Field renderers. Null becomes an empty string, so a null and an empty value compare equal.
/// </summary>
internal static class FieldText
{
    public static string Bit(bool? v) => v is null ? "" : v.Value ? "1" : "0";
    /// <summary>
    /// Uses the invariant culture, so the digits do not depend on the machine's locale.
    /// </summary>
    public static string Num(int? v) => v?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "";
    public static string Str(string? v) => v ?? "";
}
