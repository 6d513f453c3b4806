using SQLParity.Core.Models;

namespace SQLParity.Core.Engine;

/// <summary>
/// Ambient knowledge for one comparison — which side is primary and which job enable state
/// that program intends. Threaded into recon not because reconciliation ever reads it (it
/// must not, #54's discipline) but so the agreement model can TAG deliberate differences by
/// their TYPED shape, not by re-reading live values: the same surface-not-suppress decision
/// #61 made, keyed by shape.
/// </summary>
public sealed class ComparisonContext
{
    /// <summary>The side designated primary — obj.Enabled is still read off THAT side. False
    /// when no primary/secondary designation is in play (#68 folds a roles toggle in here).</summary>
    public bool TargetIsPrimary { get; init; }

    /// <summary>Intended job enable state by job NAME — the primary programs' side of the shared
    /// convention (DbaPronto #110). A job absent from the map defers to the instance: only the
    /// side running its intended value gets tagged, and #58's transfer-gate guard keeps the
    /// tagged side's value off the wire.</summary>
    public IReadOnlyDictionary<string, bool> IntendedJobEnabled { get; init; }
        = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
}
