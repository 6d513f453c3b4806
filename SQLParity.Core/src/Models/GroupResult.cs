using System;
using System.Collections.Generic;
using System.Linq;

namespace SQLParity.Core.Models;

/// <summary>The result of checking one group of instances.</summary>
public sealed class GroupResult
{
    /// <summary>
    /// Empty rather than null until set, so it can be shown or compared without a null check.
    /// </summary>
    public string Name { get; set; } = "";
    /// <summary>The object types that took part.</summary>
    public List<string> CompareOnly { get; set; } = new();
    /// <summary>
    /// Held in UTC; stays at the default DateTime until the check fills it in.
    /// </summary>
    public DateTime CheckedUtc { get; set; }
    /// <summary>The replica that everything else was held up against.</summary>
    public string SourceReplica { get; set; }
    /// <summary>The replicas and what could be reached of them.</summary>
    public List<ReplicaStatus> Replicas { get; set; } = new();
    /// <summary>The mismatches, already worked out as actions.</summary>
    public List<DriftItem> Items { get; set; } = new();
    /// <summary>How many things the configuration said to leave alone here.</summary>
    public int ExceptedCount { get; set; }
    /// <summary>Other things that went wrong while checking this group.</summary>
    public List<string> Errors { get; set; } = new();

    /// <summary>How many mismatches were found.</summary>
    public int DriftCount => Items.Count;
    /// <summary>How many of those could be fixed from here automatically.</summary>
    public int AutoFixableCount => Items.Count(i => i.AutoFixable && !i.ExplicitOnly && i.Applied != ApplyStatus.Succeeded);
}
