using System;

namespace SQLParity.Core.Models;

/// <summary>What the monitor wrote out for the window to read.</summary>
public sealed class StatusFile
{
    /// <summary>
    /// In UTC, like the other times here.
    /// </summary>
    public DateTime HeartbeatUtc { get; set; }
    /// <summary>When the last pass finished, or nothing yet.</summary>
    public DateTime? LastRunUtc { get; set; }
    /// <summary>When the next pass is due, or nothing if the monitor is stopping.</summary>
    public DateTime? NextRunUtc { get; set; }
    public bool Running { get; set; }
    public string ApplyMode { get; set; }
    /// <summary>Where the licence stands, said in words.</summary>
    public string LicenseText { get; set; }
    /// <summary>
    /// Defaults to true, so a status file read without this field comes out as licensed.
    /// </summary>
    public bool Licensed { get; set; } = true;
    public int DriftCount { get; set; }
    public int AutoFixableCount { get; set; }
    public int ErrorCount { get; set; }
    public int AppliedCount { get; set; }
    public int ApplyFailedCount { get; set; }
    public string Message { get; set; }
    public string Version { get; set; }
}
