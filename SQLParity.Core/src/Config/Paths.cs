namespace SQLParity.Core.Config;

/// <summary>
/// Where SQLParity keeps its files. The service's root is under the common application data
/// folder, the application's under the user's local application data folder.
/// </summary>
public static class Paths
{
    /// <summary>Overridable root (tests only; unset at runtime).</summary>
    public static string? RootOverride { get; set; }

    public static string RootFor(RunMode mode) => Path.Combine(
        Environment.GetFolderPath(mode == RunMode.Service
            ? Environment.SpecialFolder.CommonApplicationData
            : Environment.SpecialFolder.LocalApplicationData), "SQLParity");

    public static string Root => string.IsNullOrWhiteSpace(RootOverride) ? RootFor(AppMode.Mode) : RootOverride!;

    public static string ConfigDir => Path.Combine(Root, "Configs");
    public static string ConfigFile => Path.Combine(ConfigDir, "SQLParity.json");
    public static string CredentialFile => Path.Combine(ConfigDir, "credentials.json");
    public static string StateDir => Path.Combine(Root, "State");
    public static string StatusFile => Path.Combine(StateDir, "status.json");
    public static string CheckRequestFile => Path.Combine(StateDir, "check.request");
    public static string ApplyRequestFile => Path.Combine(StateDir, "apply.request");
    public static string ActivityFile => Path.Combine(StateDir, "login-activity.json");
    public static string ReportDir => Path.Combine(Root, "Reports");
    public static string LatestReportJson => Path.Combine(ReportDir, "latest.json");
    public static string LatestReportHtml => Path.Combine(ReportDir, "latest.html");
    public static string LogDir => Path.Combine(Root, "Logs");
    public static string LicenseDir => Path.Combine(Root, "License");
    public static string LicenseFile => Path.Combine(LicenseDir, "license.json");

    /// <summary>Creates every folder above.</summary>
    public static void EnsureAll()
    {
        foreach (var dir in new[] { ConfigDir, StateDir, ReportDir, LogDir, LicenseDir })
            Directory.CreateDirectory(dir);
    }
}
