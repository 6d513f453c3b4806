using System;
using System.Collections.Generic;
using System.Linq;

namespace SQLParity.Core.Models;

/// <summary>
/// What to do about one row where the servers do not agree.
/// </summary>
public sealed record RowPlan(PlanMode Mode, string Winner = null, IReadOnlyDictionary<string, LeaveKind> Leave = null)
{
    public static readonly RowPlan None = new(PlanMode.None);

    public PlanMode Mode { get; init; } = Mode;

    /// <summary>The server reporting name to use, where the plan names one.</summary>
    public string Winner { get; init; } = Winner;

    /// <summary>How each server should come out. Keyed by server name, which is matched
    /// without respect to upper and lower case.</summary>
    public IReadOnlyDictionary<string, LeaveKind> Leave { get; init; } = Leave;

    public bool IsNone => Mode == PlanMode.None;

    public static RowPlan Like(string winner) => new(PlanMode.Like, winner);

    /// <summary>
    /// Scans ignoring case, since a Leave given to the constructor may use any comparer. With no
    /// match, the default pair has a null key, so the result is null rather than the first
    /// LeaveKind.
    /// </summary>
    public LeaveKind? LeaveOf(string server)
        => Leave?.FirstOrDefault(kv => kv.Key.Equals(server, StringComparison.OrdinalIgnoreCase)) is { Key: not null } kv
            ? kv.Value : null;

    public RowPlan WithLeave(string server, LeaveKind kind)
    {
        // Works on a copy with a case-insensitive comparer, so this plan is never changed and
        // callers get a new one.
        var m = (Leave ?? new Dictionary<string, LeaveKind>()).ToDictionary(kv => kv.Key, kv => kv.Value,
            StringComparer.OrdinalIgnoreCase);
        // Replaces any entry for this server whatever its case.
        m[server] = kind;
        return this with { Leave = m };
    }

    public RowPlan WithoutLeave(string server)
    {
        var m = (Leave ?? new Dictionary<string, LeaveKind>()).ToDictionary(kv => kv.Key, kv => kv.Value,
            StringComparer.OrdinalIgnoreCase);
        // Removing a server that is not there does nothing, but a new plan is still returned.
        m.Remove(server);
        return this with { Leave = m };
    }
}
