using System;
using System.Collections.Generic;
using System.Linq;
using SQLParity.Core.Config;
using SQLParity.Core.Engine;

namespace SQLParity.Core.Models;

/// <summary>
/// One thing a plan means to do about a row: copy from one server, remove, or never
/// report again.
/// </summary>
public sealed record PlanAction(PlanActionKind Kind, string Group, string ObjectType, string Name,
    string From, IReadOnlyList<string> Servers, IReadOnlyList<string> Groups = null)
{
    /// <summary>The one write this is, or nothing if it is not a write.</summary>
    public ApplyTarget ToApply() => Kind == PlanActionKind.CopyFrom && From != null && Servers.Count > 0
        ? new ApplyTarget(Group, ObjectType, Name, Servers[0], CopyToOthers: false, Reverse: false,
            OnlyTo: Servers.ToList(), CopyFrom: From)
        : null;

    /// <summary>
    /// Name is passed for both name arguments. An empty server list goes on as null, the case
    /// Describe words as every server of the group.
    /// </summary>
    public RemovalRequest ToRemoval()
        => Kind == PlanActionKind.Remove
            ? new RemovalRequest(Group, ObjectType, Name, Name,
                Servers.Count == 0 ? null : Servers.ToList())
            : null;

    /// <summary>
    /// An entry meaning "this is intentional here", one per server and group that is to
    /// be left alone.
    /// </summary>
    public IEnumerable<ExpectedAbsence> ToExceptions()
        => Kind != PlanActionKind.NeverReport ? Array.Empty<ExpectedAbsence>()
            : (Groups is { Count: > 0 } gs ? gs : new[] { Group })
                .SelectMany(g => Servers.Select(s => new ExpectedAbsence
                {
                    ObjectType = ObjectType, Name = Name, Server = s, Group = g
                }));

    /// <summary>Whether this action takes something away.</summary>
    public bool IsRemoval => Kind == PlanActionKind.Remove;

    /// <summary>One line for the pane listing what is about to happen.</summary>
    public string Describe()
    {
        // Only the type is lowered, with the invariant culture so it reads the same everywhere;
        // the name keeps its case. For example, "Procedure" and "dbo.Load" give "procedure
        // 'dbo.Load'".
        var thing = ObjectType.ToLowerInvariant() + " '" + Name + "'";
        // A kind not listed here gives an empty line instead of throwing.
        return Kind switch
        {
            PlanActionKind.CopyFrom =>
                $"Make {thing} on {string.Join(", ", Servers)} like the one on {From} (created where missing, changed where different)",
            PlanActionKind.Remove =>
                Servers.Count == 0
                    ? $"DELETE {thing} from every server of group '{Group}' where it exists"
                    : $"DELETE {thing} from {string.Join(", ", Servers)}",
            PlanActionKind.NeverReport =>
                $"Never report {thing} on {string.Join(", ", Servers)} (it is meant to be that way there)",
            _ => "",
        };
    }
}
