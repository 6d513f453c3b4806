/*
 * RowPlanner turns one row's chosen plan into work and into text for the screen. Actions builds
 * the PlanAction list for a RemoveAll, NeverReport or Like plan. Effect works through the same
 * cases for one server to label its column. BarText counts actions by kind. In Like, both methods
 * plan nothing when the winner was not read. Both also leave compare-only servers unchanged,
 * except the winner, which Effect still labels.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SQLParity.Core.Models;

/// <summary>Turns a planned mode into concrete actions, and describes a cell's fate.</summary>
public static class RowPlanner
{
    /// <summary>
    /// Only these three states mean the object was read and exists, so Absent and NotRead both
    /// count as not having it.
    /// </summary>
    private static bool Has(CellState s) => s is CellState.Present or CellState.Different or CellState.Conflict;

    public static List<PlanAction> Actions(ObjectView view, RowPlan plan)
    {
        var result = new List<PlanAction>();

        // Every action takes its group, type, name and groups from the view, and the server
        // sequence is copied to a list when the action is built.
        PlanAction Make(PlanActionKind kind, string from, IEnumerable<string> servers) =>
            new(kind, view.Group, view.ObjectType, view.Name, from, servers.ToList(), view.Groups);

        switch (plan.Mode)
        {
            case PlanMode.RemoveAll:
                // A removal is planned only for a deletable type that exists on at least one
                // server that is not compare-only.
                if (ObjectKinds.CanDelete(view.ObjectType)
                    && view.Servers.Any(s => view.ExistsOn(s) && !view.IsCompareOnly(s)))
                {
                    // When a compare-only server also holds the object, the action lists exactly
                    // the changeable holders. When none does, it carries an empty server list.
                    result.Add(Make(PlanActionKind.Remove, null,
                        view.Servers.Any(s => view.ExistsOn(s) && view.IsCompareOnly(s)) ? view.Servers.Where(s => view.ExistsOn(s) && !view.IsCompareOnly(s)) : Array.Empty<string>()));
                }
                break;

            case PlanMode.NeverReport:
                // No action is added when the view has no ignorable servers.
                var never = view.IgnorableServers.ToList();
                if (never.Count > 0) result.Add(Make(PlanActionKind.NeverReport, null, never));
                break;

            case PlanMode.Like:
            {
                // Info-only rows never produce Like actions.
                if (view.InfoOnly) break;
                var winner = plan.Winner;
                // The winner must match one of the view's servers, ignoring case, or nothing is
                // planned.
                if (winner is null || !view.Servers.Any(s => s.Equals(winner, StringComparison.OrdinalIgnoreCase)))
                    break;
                var winnerState = view.StateOf(winner);
                if (winnerState == CellState.NotRead) break; // copy from what we did not read: decline

                var everyoneElse = view.Servers.Where(s => !s.Equals(winner, StringComparison.OrdinalIgnoreCase)).ToList();
                // A server takes part only if the plan does not leave it out, it was read, it is
                // not in conflict and it is not compare-only.
                var copied = everyoneElse.Where(s => !plan.LeaveOf(s).HasValue
                    && view.StateOf(s) != CellState.NotRead && view.StateOf(s) != CellState.Conflict
                    && !view.IsCompareOnly(s)).ToList();
                // Only servers left as Never that lack the object get a NeverReport action. A
                // Never server that holds the object gets no action.
                var left = everyoneElse.Where(s => plan.LeaveOf(s) == LeaveKind.Never && view.StateOf(s) == CellState.Absent).ToList();

                if (Has(winnerState))
                {
                    // Absent and Different servers are always copied to. A Present server is
                    // copied to only when the winner is Different. For example, winner Different
                    // and server Present gives a copy, but winner Present and server Present gives
                    // none.
                    var aligned = copied.Where(s => view.StateOf(s) is CellState.Absent or CellState.Different
                        || (winnerState == CellState.Different && view.StateOf(s) == CellState.Present)).ToList();
                    if (aligned.Count > 0) result.Add(Make(PlanActionKind.CopyFrom, winner, aligned));
                }
                else if (ObjectKinds.CanDelete(view.ObjectType))
                {
                    // The winner lacks it: remove it where it exists.
                    var drop = copied.Where(view.ExistsOn).ToList();
                    if (drop.Count > 0) result.Add(Make(PlanActionKind.Remove, null, drop));
                }

                if (left.Count > 0) result.Add(Make(PlanActionKind.NeverReport, null, left));
                break;
            }
        }
        return result;
    }

    /// <summary>
    /// The short outcome of the plan at one server, for the column under the header.
    /// Null for a server the plan does not touch.
    /// </summary>
    public static string? Effect(ObjectView view, RowPlan plan, string server)
    {
        var state = view.StateOf(server);
        // This check runs before the mode switch, so a compare-only server never shows DELETE or a
        // change.
        if (view.IsCompareOnly(server)
            && (plan.Mode == PlanMode.RemoveAll
                || (plan.Mode == PlanMode.Like && !server.Equals(plan.Winner, StringComparison.OrdinalIgnoreCase))))
            return "compare only: not changed";
        switch (plan.Mode)
        {
            case PlanMode.RemoveAll:
                return ObjectKinds.CanDelete(view.ObjectType) && view.ExistsOn(server) ? "DELETE" : null;
            case PlanMode.NeverReport:
                return view.IgnorableServers.Contains(server, StringComparer.OrdinalIgnoreCase) ? "never report" : null;
            case PlanMode.Like:
            {
                var winner = plan.Winner;
                if (winner is null) return null;
                if (server.Equals(winner, StringComparison.OrdinalIgnoreCase)) return "KEEP (the version to copy)";
                // As in Actions, a winner that was not read plans nothing.
                if (view.StateOf(winner) == CellState.NotRead) return null;
                // Leave choices are checked before NotRead and Conflict, so a left-out server
                // always reads as left.
                if (plan.LeaveOf(server) == LeaveKind.Never)
                    return state == CellState.Absent ? "stays off, never report" : "left as it is";
                if (plan.LeaveOf(server) == LeaveKind.Skip) return "left as it is";
                if (state == CellState.NotRead) return "not read";
                if (state == CellState.Conflict) return "by hand (conflict)";
                var winnerState = view.StateOf(winner);
                if (Has(winnerState))
                    return state switch { CellState.Absent => "<- create", CellState.Different => "<- change",
                        CellState.Present when winnerState == CellState.Different => "<- change", _ => null };
                // Here the winner lacks the object, so a deletable object is shown as deleted
                // wherever it exists.
                return ObjectKinds.CanDelete(view.ObjectType) && view.ExistsOn(server) ? "DELETE" : null;
            }
        }
        return null;
    }

    /// <summary>Phrase for the row banner.</summary>
    public static string Summary(RowPlan plan) => plan.Mode switch
    {
        PlanMode.Like => "Like " + plan.Winner
            + (plan.Leave is { Count: > 0 } ? $" (leaving {plan.Leave.Count} out)" : ""),
        PlanMode.RemoveAll => "Remove from all",
        PlanMode.NeverReport => "Never report",
        _ => ""
    };

    public static string BarText(IEnumerable<PlanAction> actions)
    {
        var list = actions.ToList();
        if (list.Count == 0) return "Plan: nothing chosen yet. Select a row and say what to do with it on the What to do tab.";
        var parts = new List<string>();
        // Zero counts are dropped. For example, two copies, no removals and one never-report give
        // "Plan: 2 add or change, 1 never report".
        void AddPart(int n, string text) { if (n > 0) parts.Add($"{n} {text}"); }
        AddPart(list.Count(a => a.Kind == PlanActionKind.CopyFrom), "add or change");
        AddPart(list.Count(a => a.Kind == PlanActionKind.Remove), "remove");
        AddPart(list.Count(a => a.Kind == PlanActionKind.NeverReport), "never report");
        return "Plan: " + string.Join(", ", parts);
    }
}
