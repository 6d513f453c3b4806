using System.Text.Json;
using SQLParity.Core.Config;
using SQLParity.Core.Models;

namespace SQLParity.Core.Sql;

/// <summary>
/// When each login was last seen with an open session on each server, kept between checks in a
/// file (by default in the state folder). SQL Server keeps no such record, so this is built up
/// from the sessions that are open whenever SQLParity checks.
/// </summary>
public sealed class LoginActivityHistory
{
    /// <summary>Server → what was seen there.</summary>
    public Dictionary<string, ServerHistory> Servers { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public sealed class ServerHistory
    {
        public DateTime WatchingSinceUtc { get; set; }
        /// <summary>Login → when it was last seen in use.</summary>
        public Dictionary<string, DateTime> LastSeenUtc { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>A missing or unreadable file starts an empty history.</summary>
    public static LoginActivityHistory Load(string? path)
    {
        try
        {
            var file = path ?? Paths.ActivityFile;
            if (!File.Exists(file)) return new();
            var history = JsonSerializer.Deserialize<LoginActivityHistory>(File.ReadAllText(file), SettingsLoader.JsonOptions) ?? new();
            history.Servers = new(history.Servers ?? new(), StringComparer.OrdinalIgnoreCase);
            foreach (var s in history.Servers.Values)
                s.LastSeenUtc = new(s.LastSeenUtc ?? new(), StringComparer.OrdinalIgnoreCase);
            return history;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return new();
        }
    }

    public void Save(string? path)
    {
        try
        {
            var file = path ?? Paths.ActivityFile;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
            File.WriteAllText(file, JsonSerializer.Serialize(this, SettingsLoader.JsonOptions));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Serilog.Log.Warning("Login activity could not be saved: {Error}", ex.Message);
        }
    }

    /// <summary>Notes the sessions of one server as read now. A server whose sessions could not be read adds nothing.</summary>
    public void Record(ServerSnapshot snapshot)
    {
        if (snapshot.Activity is null) return;
        if (!Servers.TryGetValue(snapshot.Replica, out var server))
            Servers[snapshot.Replica] = server = new ServerHistory { WatchingSinceUtc = snapshot.CapturedUtc };
        foreach (var (login, activity) in snapshot.Activity)
        {
            // An open session means "in use now", whatever its last request time says.
            DateTime? seen = activity.OpenSessions > 0 ? snapshot.CapturedUtc : activity.LastActivityUtc;
            if (seen is { } s && (!server.LastSeenUtc.TryGetValue(login, out var before) || s > before))
                server.LastSeenUtc[login] = s;
        }
    }

    /// <summary>What is known of one login's use across the group's servers.</summary>
    public LoginActivity? Describe(string login, char type, List<string> members, List<ServerSnapshot> snapshots)
    {
        // A Windows group never has sessions of its own: its members sign in under their own names.
        if (type == 'G')
            return new LoginActivity { Unavailable = "This is a Windows group: its members sign in under their own names, so its use cannot be seen." };

        var result = new LoginActivity();
        foreach (var member in members)
        {
            var snapshot = snapshots.FirstOrDefault(s => GroupServers.SameServer(s.Replica, member));
            var entry = new ServerLoginActivity { Server = member, Readable = snapshot?.Activity is not null };
            if (entry.Readable)
            {
                var history = Servers.FirstOrDefault(kv => GroupServers.SameServer(kv.Key, snapshot!.Replica)).Value;
                entry.WatchingSinceUtc = history?.WatchingSinceUtc;
                if (history is not null && history.LastSeenUtc.TryGetValue(login, out var seen)) entry.LastSeenUtc = seen;
                entry.OpenSessions = snapshot!.Activity!.TryGetValue(login, out var now) ? now.OpenSessions : 0;
            }
            result.Servers.Add(entry);
        }

        var readable = result.Servers.Where(s => s.Readable).ToList();
        if (readable.Count == 0)
        {
            result.Unavailable = "The sessions could not be read on any server of the group (that needs VIEW SERVER STATE).";
            return result;
        }
        var last = readable.Where(s => s.LastSeenUtc is not null).OrderByDescending(s => s.LastSeenUtc).FirstOrDefault();
        result.LastUsedUtc = last?.LastSeenUtc;
        result.LastUsedOn = last?.Server;
        result.OpenSessions = readable.Sum(s => s.OpenSessions);
        result.WatchingSinceUtc = readable.Min(s => s.WatchingSinceUtc);
        return result;
    }
}
