using SQLParity.Core.Util;

namespace SQLParity.Core.Models;

public enum DiffDirection
{
    Match,      // Present on both, no difference
    Changed,    // Present on both, different
    MissingOnTarget,
    ExtraOnTarget
}

public sealed class FieldDiff
{
    public string Field { get; set; } = "";
    public string? Source { get; set; }
    public string? Target { get; set; }
    public DiffDirection Direction { get; set; }
}

public sealed class DriftItem
{
    public DriftKind Kind { get; set; }
    public string ObjectType { get; set; } = "";
    public string Name { get; set; } = "";
    public string SourceReplica { get; set; } = "";
    public string TargetReplica { get; set; } = "";
    public List<FieldDiff> Diffs { get; set; } = new();
    public string? Note { get; set; }
    public bool AutoFixable { get; set; }
    public bool InfoOnly { get; set; }
    /// <summary>True for items that apply only as a deliberate, opted-in action.</summary>
    public bool ExplicitOnly { get; set; }
    /// <summary>Set after an apply run.</summary>
    public ApplyStatus Applied { get; set; }
    public string? ApplyError { get; set; }
    /// <summary>Login activity where it was checked; null otherwise.</summary>
    public LoginActivity? Activity { get; set; }

    /// <summary>Fix statements the engine executes. Deliberately not serialized.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public List<string> Statements { get; set; } = new();

    /// <summary>Redacted copy of Statements (see Seal). Unlike Statements it is
    /// serialized, so secrets never reach the stored run result.</summary>
    public List<string> PreviewScript { get; set; } = new();

    /// <summary>Actions to be taken by hand; they do not make the item
    /// auto-fixable.</summary>
    public List<string> ManualActions { get; set; } = new();

    /// <summary>Seal the item once its Statements and Kind are final: decides
    /// fixability and builds the redacted preview copy.</summary>
    public DriftItem Seal()
    {
        // Conflict and Extra items are never auto-fixable, even when they carry statements. Any
        // other kind is auto-fixable as soon as it has at least one statement.
        AutoFixable = Statements.Count > 0 && Kind is not (DriftKind.Conflict or DriftKind.Extra);
        // The preview is rebuilt on every call. Call Seal again after any later change to
        // Statements, or the stored preview goes stale.
        PreviewScript = Statements.Select(SqlText.RedactSecrets).ToList();
        return this;
    }

    /// <summary>
    /// The key is lowercased, so items differing only in case collide. ObjectView.Build sorts these
    /// keys into its merge key.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string InstanceKey =>
        $"{ObjectType}|{Name}|{TargetReplica}|{Kind}|{SourceReplica}".ToLowerInvariant();

    public string Describe() => $"{ObjectType} '{Name}' on {TargetReplica}: {Kind}";
}

public sealed class ReplicaStatus
{
    public string Name { get; set; } = "";
    public ReplicaRole Role { get; set; }
    public string ConnectionTarget { get; set; } = "";
    public bool Reachable { get; set; }
    public string? Version { get; set; }
    public string? Error { get; set; }
    public List<string> Warnings { get; set; } = new();
}
