// STAND-IN for the SGU.Tools licensing client library, which no package registry serves.
// It has only the members SQLParity calls. Its "licensing server" always refuses: no trial,
// activation or imported licence file ever succeeds, and nothing makes it report licensed.
namespace SGU.Tools;

/// <summary>Where the licence stands.</summary>
public enum LicenseStatus
{
    Missing,
    Licensed,
    Trial,
    TrialExpired,
}

/// <summary>How the client is set up: the product, the licensing server and the local store.</summary>
public sealed class LicenseManagerConfig
{
    public string AppName { get; set; } = "";
    public string ApiBaseUrl { get; set; } = "";
    public string ApiKey { get; set; } = "";
    public string LicenseFilePath { get; set; } = "";
}

/// <summary>The answer to an activation, trial or import.</summary>
public sealed class LicenseActivationResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
}

/// <summary>The licensing client. This stand-in's server refuses every request.</summary>
public static class LicenseManager
{
    private const string Refused =
        "The licensing server refused the request (this is a stand-in licensing server, which never grants a licence).";

    private static LicenseManagerConfig? _config;

    public static bool IsLicensed => false;
    public static bool IsTrialActive => false;
    public static LicenseStatus Status => LicenseStatus.Missing;
    public static int? TrialDaysRemaining => null;

    public static Task InitializeAsync(LicenseManagerConfig config)
    {
        _config = config;
        return Task.CompletedTask;
    }

    public static Task RevalidateAsync() => Task.CompletedTask;

    public static Task<LicenseActivationResult> ActivateAsync(string licenseKey, string email)
        => Task.FromResult(Refuse());

    public static Task<LicenseActivationResult> StartOrCheckTrialAsync(string email)
        => Task.FromResult(Refuse());

    public static Task<LicenseActivationResult> ImportLicenseFileAsync(string path)
        => Task.FromResult(File.Exists(path)
            ? new LicenseActivationResult { Error = "The license file could not be verified." }
            : new LicenseActivationResult { Error = "The license file was not found: " + path });

    private static LicenseActivationResult Refuse() => new()
    {
        Error = _config is null ? "The licensing client is not initialised." : Refused,
    };
}
