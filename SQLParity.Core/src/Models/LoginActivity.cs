using System.Globalization;
using System.Text;

namespace SQLParity.Core.Models;

/// <summary>When sessions were last active, and how many are open now.</summary>
public sealed record SessionActivity(DateTime? LastActivityUtc, int OpenSessions);

/// <summary>SQLParity's estimate of when one login on one server was last used.</summary>
public sealed class ServerLoginActivity
{
    public string Server { get; set; } = "";
    public bool Readable { get; set; } = true;
    public DateTime? LastSeenUtc { get; set; }
    public int OpenSessions { get; set; }
    public DateTime? WatchingSinceUtc { get; set; }
}

/// <summary>
/// When a login was last observed in use. SQL Server has no built-in "last logged in" record,
/// so this is an estimate; absence of an observation only means "not seen".
/// </summary>
public sealed class LoginActivity
{
    /// <summary>
    /// Shown at the end of Detail so any "not seen" reading is read as an estimate.
    /// </summary>
    public const string Caveat =
        "SQL Server does not record when a login last signed in. SQLParity notes connections " +
        "that are open when it checks, so a login that connects briefly between two checks can " +
        "still be in use even though it shows as not seen.";

    /// <summary>Set, with the reason, when the activity could not be read.</summary>
    public string? Unavailable { get; set; }

    /// <summary>When, and on which server, the login was last seen in use.</summary>
    public DateTime? LastUsedUtc { get; set; }
    public string? LastUsedOn { get; set; }
    public int OpenSessions { get; set; }

    /// <summary>When SQLParity started noting activity for this login.</summary>
    public DateTime? WatchingSinceUtc { get; set; }

    /// <summary>One line: a local date, or why there is none.</summary>
    public string Short()
    {
        // Unavailable takes precedence over any recorded time, so a stale LastUsedUtc is never
        // shown next to an error.
        if (Unavailable is not null)
        {
            return "n/a";
        }

        // Fixed invariant format so the one-line value sorts and compares the same in every
        // culture, e.g. 2024-03-01 14:05 (connected).
        return LastUsedUtc is { } seen
            ? seen.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)
            + (OpenSessions > 0 ? " (connected)" : "")
            : "not seen";
    }

    /// <summary>The detailed view: per-server reading, the watch start, and the caveat.</summary>
    public string Detail()
    {
        var sb = new StringBuilder();
        // Returns the reason alone, without per-server lines or the caveat.
        if (Unavailable is not null)
        {
            return Unavailable;
        }

        if (LastUsedUtc is { } seen)
        {
            sb.AppendLine($"Last seen in use: {Local(seen)} on {LastUsedOn}" +
                          (OpenSessions > 0 ? $"  (connected right now: {OpenSessions} session(s))" : ""));
        }
        else
        {
            // The watch start bounds "not seen": nothing before it was ever observed.
            sb.AppendLine("Not seen in use" + (WatchingSinceUtc is { } since ? $" since SQLParity began watching ({Local(since)})." : "."));
        }

        foreach (var server in Servers)
        {
            sb.Append($"   {server.Server}: ");
            // An unreadable server gets no time at all, so "could not be checked" is not mistaken
            // for "not seen".
            if (!server.Readable)
            {
                sb.AppendLine("could not be checked");
                continue;
            }

            sb.AppendLine(server.LastSeenUtc is { } s
                ? $"last seen {Local(s)}" + (server.OpenSessions > 0 ? $", {server.OpenSessions} open" : "")
                : "not seen" + (server.WatchingSinceUtc is { } w ? $" (watching since {Local(w)})" : ""));
        }

        sb.Append(Caveat);

        return sb.ToString();
    }

    public List<ServerLoginActivity> Servers { get; set; } = [];

    /// <summary>
    /// Detail uses the current culture's short date and time, unlike Short, so it suits reading but
    /// not comparing.
    /// </summary>
    internal static string Local(DateTime utc) => utc.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);
}
