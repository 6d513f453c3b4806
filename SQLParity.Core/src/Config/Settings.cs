using SQLParity.Core.Sql;

namespace SQLParity.Core.Config;

/// <summary>How SQLParity signs in to a server.</summary>
public enum AuthMode
{
    /// <summary>The Windows account SQLParity runs under.</summary>
    Windows,
    /// <summary>A SQL login with a stored password.</summary>
    Sql,
}

/// <summary>Whether SQLParity may change servers.</summary>
public enum ApplyMode
{
    /// <summary>It only looks and reports.</summary>
    ReportOnly,
    /// <summary>It changes servers only when a person chooses the fix.</summary>
    Manual,
}

/// <summary>Which enabled state a job should have on each server.</summary>
public enum JobEnabledPolicy
{
    /// <summary>The same as on the reference server.</summary>
    MirrorSource,
    /// <summary>Enabled only on the availability group primary.</summary>
    PrimaryOnly,
}

/// <summary>Who runs the checker: the signed-in user's application, or the Windows service.</summary>
public enum RunMode
{
    User,
    Service,
}

/// <summary>Everything SQLParity is told: the servers, the groups, what to compare and how it runs.</summary>
public sealed class SQLParitySettings
{
    public List<ServerSettings> Servers { get; set; } = new();
    public List<SyncGroupSettings> Groups { get; set; } = new();
    /// <summary>"Never report" choices: objects meant to be absent (or different) on a server.</summary>
    public List<ExpectedAbsence> Exceptions { get; set; } = new();
    public ApplyMode ApplyMode { get; set; } = ApplyMode.ReportOnly;
    /// <summary>What is compared, unless a group has its own scope.</summary>
    public SyncScope Scope { get; set; } = new();
    public int CommandTimeoutSeconds { get; set; } = 60;
    public int ConnectTimeoutSeconds { get; set; } = 15;
    /// <summary>How often the checker runs on its own.</summary>
    public int CheckIntervalMinutes { get; set; } = 60;
    /// <summary>How many days the dated reports are kept.</summary>
    public int ReportRetentionDays { get; set; } = 30;

    public ServerSettings? FindServer(string name)
        => Servers.FirstOrDefault(s => GroupServers.SameServer(s.Name, name));

    public SyncGroupSettings? FindGroup(string name)
        => Groups.FirstOrDefault(g => g.Name.Trim().Equals(name?.Trim(), StringComparison.OrdinalIgnoreCase));

    public SyncScope ScopeFor(SyncGroupSettings group) => group.Scope ?? Scope;

    public SyncScope ScopeFor(string groupName) => FindGroup(groupName) is { } g ? ScopeFor(g) : Scope;

    /// <summary>
    /// Whether a "never report" choice covers this object on this server. A choice without a group
    /// holds in every group.
    /// </summary>
    public bool IsExpectedAbsent(string objectType, string name, string server, string? group)
        => Exceptions.Any(e => e.ObjectType.Equals(objectType, StringComparison.OrdinalIgnoreCase)
                               && e.Name.Equals(name, StringComparison.OrdinalIgnoreCase)
                               && GroupServers.SameServer(e.Server, server)
                               && (string.IsNullOrWhiteSpace(e.Group) || group is null
                                   || e.Group!.Equals(group, StringComparison.OrdinalIgnoreCase)));

    public bool HasException(ExpectedAbsence exception)
        => Exceptions.Any(e => e.ObjectType.Equals(exception.ObjectType, StringComparison.OrdinalIgnoreCase)
                               && e.Name.Equals(exception.Name, StringComparison.OrdinalIgnoreCase)
                               && GroupServers.SameServer(e.Server, exception.Server)
                               && string.Equals(e.Group ?? "", exception.Group ?? "", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The values that are refused. With <paramref name="forChecks"/> it also names what still
    /// stops a check from running (no servers, no groups, a missing password), which does not stop
    /// the settings from being saved.
    /// </summary>
    public List<string> Validate(bool forChecks = false)
    {
        var problems = new List<string>();
        foreach (var s in Servers)
        {
            if (string.IsNullOrWhiteSpace(s.Name)) { problems.Add("A server has no name."); continue; }
            if (Servers.Count(o => GroupServers.SameServer(o.Name, s.Name)) > 1 && FindServer(s.Name) == s)
                problems.Add($"The server '{s.Name}' is listed more than once.");
            if (s.Authentication == AuthMode.Sql && string.IsNullOrWhiteSpace(s.SqlUser))
                problems.Add($"Server '{s.Name}' signs in with a SQL login but no user name is set.");
            else if (forChecks && s.Authentication == AuthMode.Sql && !s.SqlPasswordSet)
                problems.Add($"Server '{s.Name}' signs in with a SQL login but no password is saved for it.");
        }
        foreach (var g in Groups)
        {
            if (string.IsNullOrWhiteSpace(g.Name)) { problems.Add("A group has no name."); continue; }
            if (Groups.Count(o => o.Name.Trim().Equals(g.Name.Trim(), StringComparison.OrdinalIgnoreCase)) > 1 && FindGroup(g.Name) == g)
                problems.Add($"The group '{g.Name}' is listed more than once.");
            foreach (var m in g.Members.Where(m => FindServer(m) is null))
                problems.Add($"Group '{g.Name}' lists '{m}', which is not one of the servers.");
            foreach (var c in g.CompareOnly.Where(c => !string.IsNullOrWhiteSpace(c) && !g.Members.Any(m => GroupServers.SameServer(m, c))))
                problems.Add($"Group '{g.Name}' has '{c}' as compare-only, but it is not a member.");
            if (!string.IsNullOrWhiteSpace(g.Reference) && !g.Members.Any(m => GroupServers.SameServer(m, g.Reference)))
                problems.Add($"Group '{g.Name}' has '{g.Reference}' as its reference server, but it is not a member.");
            if (forChecks && g.Members.Count(m => !string.IsNullOrWhiteSpace(m)) < 2)
                problems.Add($"Group '{g.Name}' has fewer than two servers, so there is nothing to compare.");
        }
        if (CommandTimeoutSeconds < 1 || ConnectTimeoutSeconds < 1)
            problems.Add("The timeouts must be at least one second.");
        if (CheckIntervalMinutes < 1)
            problems.Add("The checker must run at least every so many minutes (1 or more).");
        if (forChecks && Servers.Count == 0)
            problems.Add("No servers are set up yet: add them on the Servers tab.");
        else if (forChecks && Groups.Count == 0)
            problems.Add("No group is set up yet: a group says which servers are compared with each other.");
        return problems;
    }
}

/// <summary>One SQL Server instance, by the name the client connects to.</summary>
public sealed class ServerSettings
{
    public string Name { get; set; } = "";
    public AuthMode Authentication { get; set; } = AuthMode.Windows;
    public string? SqlUser { get; set; }
    /// <summary>Whether a password for this server is in the credential store. The password itself is never here.</summary>
    public bool SqlPasswordSet { get; set; }
}

/// <summary>Servers that are kept alike, compared against one reference.</summary>
public sealed class SyncGroupSettings
{
    public string Name { get; set; } = "";
    public List<string> Members { get; set; } = new();
    /// <summary>Members that are compared but never changed.</summary>
    public List<string> CompareOnly { get; set; } = new();
    /// <summary>The server the others are compared against; when empty, the primary or the first member.</summary>
    public string? Reference { get; set; }
    /// <summary>The group's own scope; null means the settings' default scope.</summary>
    public SyncScope? Scope { get; set; }

    public bool IsCompareOnly(string server) => CompareOnly.Any(c => GroupServers.SameServer(c, server));
}

/// <summary>What is compared, and what is left out by name (wildcards * and ?).</summary>
public sealed class SyncScope
{
    public bool Logins { get; set; } = true;
    public bool ServerRoles { get; set; } = true;
    public bool ServerPermissions { get; set; } = true;
    public bool Operators { get; set; } = true;
    public bool Jobs { get; set; } = true;
    public bool LinkedServers { get; set; } = true;
    public bool ServerFacts { get; set; } = true;
    public bool ServerConfiguration { get; set; } = true;
    public bool DatabasePermissions { get; set; } = true;
    public JobEnabledPolicy JobEnabledPolicy { get; set; } = JobEnabledPolicy.MirrorSource;
    public List<string> ExcludeLogins { get; set; } = new();
    public List<string> ExcludeOperators { get; set; } = new();
    public List<string> ExcludeLinkedServers { get; set; } = new();
    public List<string> ExcludeConfigOptions { get; set; } = new();
    public List<string> ExcludeJobs { get; set; } = new();
    public List<string> ExcludeJobCategories { get; set; } = new();
}

/// <summary>A "never report" choice: this object is meant to be missing (or different) on this server.</summary>
public sealed class ExpectedAbsence
{
    public string ObjectType { get; set; } = "";
    public string Name { get; set; } = "";
    public string Server { get; set; } = "";
    /// <summary>The group it holds in; empty means every group.</summary>
    public string? Group { get; set; }
}

/// <summary>
/// Remove one object from the servers of a group. A null server list means every server of the
/// group that has it.
/// </summary>
public sealed record RemovalRequest(string Group, string ObjectType, string Name, string DisplayName, List<string>? Servers);
