using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace SQLParity.Core.Models;

/// <summary>What one pass found, and what was done about it.</summary>
public sealed class RunResult
{
    public DateTime StartedUtc { get; set; }
    public DateTime FinishedUtc { get; set; }
    /// <summary>Whether the pass was asked to remove or copy anything.</summary>
    public bool ApplyRequested { get; set; }
    public bool ApplyPerformed { get; set; }
    public string Message { get; set; }
    public List<GroupResult> Groups { get; set; } = new();

    /// <summary>
    /// AllItems only flattens Groups, so leaving it out of the JSON keeps each item from being
    /// written twice.
    /// </summary>
    [JsonIgnore]
    public IEnumerable<DriftItem> AllItems => Groups.SelectMany(g => g.Items);

    /// <summary>How many things did not match.</summary>
    public int DriftCount => AllItems.Select(i => i.InstanceKey).Distinct().Count();
    /// <summary>
    /// Counts only the error strings of each group; a failed write on an item shows in
    /// ApplyFailedCount instead.
    /// </summary>
    public int ErrorCount => Groups.Sum(g => g.Errors.Count);
    /// <summary>How many things were fixed in this pass.</summary>
    public int AppliedCount => AllItems.Where(i => i.Applied == ApplyStatus.Succeeded)
        .Select(i => i.InstanceKey).Distinct().Count();

    /// <summary>
    /// Counted by distinct InstanceKey, so two failed items sharing one key count as 1.
    /// </summary>
    public int ApplyFailedCount => AllItems.Where(i => i.Applied == ApplyStatus.Failed)
        .Select(i => i.InstanceKey).Distinct().Count();

    /// <summary>How many things could be fixed from here automatically.</summary>
    public int AutoFixableCount => AllItems
        .Where(i => i.AutoFixable && !i.ExplicitOnly && i.Applied != ApplyStatus.Succeeded)
        .Select(i => i.InstanceKey).Distinct().Count();
}
