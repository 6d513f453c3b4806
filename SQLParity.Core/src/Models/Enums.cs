namespace SQLParity.Core.Models;

/// <summary>How an object on a compared server stands against the reference.</summary>
public enum DriftKind
{
    /// <summary>The reference has it, the compared server does not.</summary>
    Missing,
    /// <summary>Both have it, with different settings.</summary>
    Different,
    /// <summary>The compared server has it, the reference does not.</summary>
    Extra,
    /// <summary>Both claim it, but as things that cannot be made alike by a script.</summary>
    Conflict,
}

/// <summary>What became of a fix. The default means no fix was attempted.</summary>
public enum ApplyStatus
{
    NotApplied,
    Succeeded,
    Failed,
}

/// <summary>The availability group role a server held when it was read.</summary>
public enum ReplicaRole
{
    /// <summary>Not part of an availability group.</summary>
    Standalone,
    Primary,
    Secondary,
}

/// <summary>What one server holds of one object, against the reference.</summary>
public enum CellState
{
    Present,
    Different,
    Absent,
    Conflict,
    NotRead,
}

/// <summary>What the person chose to do about a row.</summary>
public enum PlanMode
{
    None,
    Like,
    RemoveAll,
    NeverReport,
}

/// <summary>How an unticked server is left under a Like plan.</summary>
public enum LeaveKind
{
    /// <summary>Left without the object, and never reported again.</summary>
    Never,
    /// <summary>Left as it is.</summary>
    Skip,
}

/// <summary>One kind of step in a plan.</summary>
public enum PlanActionKind
{
    CopyFrom,
    Remove,
    NeverReport,
}
