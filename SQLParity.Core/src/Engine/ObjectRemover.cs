using Microsoft.Data.SqlClient;
using SQLParity.Core.Config;
using SQLParity.Core.Sql;
using SQLParity.Core.Util;

namespace SQLParity.Core.Engine;

/// <summary>
/// Removes one object (a login, job, operator or linked server) from the servers of a group, on
/// request. Compare-only servers are never changed, and some objects are never removed at all.
/// </summary>
public static class ObjectRemover
{
    /// <summary>How each removable type is found and dropped. The name goes in as @name where T-SQL allows it.</summary>
    private static readonly Dictionary<string, (string Find, Func<string, string> Drop)> Kinds = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Login"] = ("SELECT name FROM sys.server_principals WHERE name = @name", n => "DROP LOGIN " + SqlText.Id(n)),
        ["Job"] = ("SELECT name FROM msdb.dbo.sysjobs WHERE name = @name", _ => "EXEC msdb.dbo.sp_delete_job @job_name = @name"),
        ["Operator"] = ("SELECT name FROM msdb.dbo.sysoperators WHERE name = @name", _ => "EXEC msdb.dbo.sp_delete_operator @name = @name"),
        ["LinkedServer"] = ("SELECT name FROM sys.servers WHERE name = @name AND is_linked = 1", _ => "EXEC master.dbo.sp_dropserver @server = @name, @droplogins = N'droplogins'"),
    };

    /// <summary>Why this object may not be removed in this group, or null when it may.</summary>
    public static string? Refusal(SQLParitySettings settings, SyncGroupSettings group, string objectType, string name)
    {
        if (!Kinds.ContainsKey(objectType))
            return "SQLParity removes only logins, jobs, operators and linked servers.";
        if (objectType.Equals("Login", StringComparison.OrdinalIgnoreCase))
        {
            if (name.Equals("sa", StringComparison.OrdinalIgnoreCase) || name.StartsWith("##", StringComparison.Ordinal)
                || name.StartsWith(@"NT SERVICE\", StringComparison.OrdinalIgnoreCase) || name.StartsWith(@"NT AUTHORITY\", StringComparison.OrdinalIgnoreCase))
                return "it is a built-in login that SQL Server itself needs.";
            if (group.Members.Select(settings.FindServer).Any(s => s is { Authentication: AuthMode.Sql }
                    && string.Equals(s.SqlUser?.Trim(), name, StringComparison.OrdinalIgnoreCase)))
                return "SQLParity signs in with this login.";
        }
        var scope = settings.ScopeFor(group);
        var excluded = objectType.ToLowerInvariant() switch
        {
            "login" => scope.ExcludeLogins,
            "job" => scope.ExcludeJobs,
            "operator" => scope.ExcludeOperators,
            _ => scope.ExcludeLinkedServers,
        };
        return Wildcard.IsMatchAny(excluded, name) ? "it is left out of the comparison in this group's settings." : null;
    }

    /// <summary>
    /// Removes the object from <paramref name="servers"/>, or from every server of the group when
    /// null. Only members of the group are touched. The result says what happened on each server.
    /// </summary>
    public static async Task<RemovalResult> RemoveAsync(SQLParitySettings settings, string group, string objectType, string name,
        CancellationToken ct, List<string>? servers = null)
    {
        var result = new RemovalResult { Group = group, ObjectType = objectType, Name = name };
        var g = settings.FindGroup(group);
        if (g is null) { result.Refused = $"group '{group}' is not in the settings."; return result; }
        if (Refusal(settings, g, objectType, name) is { } reason) { result.Refused = reason; return result; }
        var (credentials, error) = ServerSignIn.ForGroup(settings, g);
        if (error is not null) { result.Refused = error; return result; }

        var (find, drop) = Kinds[objectType];
        foreach (var target in servers ?? g.Members)
        {
            var member = g.Members.FirstOrDefault(m => GroupServers.SameServer(m, target))?.Trim();
            if (member is null) { result.Servers.Add((target, "not a server of this group, not changed")); continue; }
            if (g.IsCompareOnly(member)) { result.Servers.Add((member, "compare-only in this group, not changed")); continue; }
            try
            {
                using var connection = new SqlConnection(SnapshotReader.ConnectionString(member, settings, credentials[member]));
                await connection.OpenAsync(ct);
                if (await RunAsync(connection, find, name, settings, ct, scalar: true) is null)
                {
                    result.Servers.Add((member, "not there, nothing to remove"));
                    continue;
                }
                await RunAsync(connection, drop(name), name, settings, ct, scalar: false);
                result.Servers.Add((member, "removed"));
                Serilog.Log.Warning("Removed {Type} {Name} from {Server} (group {Group})", objectType, name, member, group);
            }
            catch (Exception ex) when (ex is SqlException or InvalidOperationException or TimeoutException)
            {
                result.Servers.Add((member, "FAILED: " + ex.Message));
                Serilog.Log.Error("Removing {Type} {Name} from {Server} failed: {Error}", objectType, name, member, ex.Message);
            }
        }
        return result;
    }

    private static async Task<object?> RunAsync(SqlConnection connection, string sql, string name, SQLParitySettings settings,
        CancellationToken ct, bool scalar)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        cmd.CommandTimeout = settings.CommandTimeoutSeconds;
        if (sql.Contains("@name")) cmd.Parameters.AddWithValue("@name", name);
        if (scalar) return await cmd.ExecuteScalarAsync(ct);
        await cmd.ExecuteNonQueryAsync(ct);
        return null;
    }
}

/// <summary>What one removal did, server by server.</summary>
public sealed class RemovalResult
{
    public string Group { get; set; } = "";
    public string ObjectType { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>Why nothing was tried at all, or null.</summary>
    public string? Refused { get; set; }
    public List<(string Server, string Outcome)> Servers { get; } = new();

    public string ToText()
    {
        var head = $"Remove {ObjectType.ToLowerInvariant()} '{Name}' (group '{Group}')";
        return Refused is not null
            ? $"{head}: not done, {Refused}"
            : head + ":" + string.Concat(Servers.Select(s => Environment.NewLine + $"   {s.Server}: {s.Outcome}"));
    }
}
