using SQLParity.Core.Models;

namespace SQLParity.Core.Engine;

/// <summary>
/// Ambient knowledge for one comparison — which side is primary and which job enable state
/// that program intends. Threaded into recon not because reconciliation ever reads it (it
/// must not) but so the agreement model can TAG deliberate differences by their TYPED shape,
/// not by re-reading live values.
/// </summary>
public sealed class ComparisonContext
{
    /// <summary>The side designated primary — obj.Enabled is still read off THAT side. False
    /// when no primary/secondary designation is in play.</summary>
    public bool TargetIsPrimary { get; init; }

    /// <summary>Intended job enable state by job NAME — the primary programs' side of the shared
    /// convention (DbaPronto). A job absent from the map defers to the instance: only the
    /// side running its intended value gets tagged, and the transfer-gate guard keeps the
    /// tagged side's value off the wire.</summary>
    public IReadOnlyDictionary<string, bool> IntendedJobEnabled { get; init; }
        = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
}
