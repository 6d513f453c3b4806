using SQLParity.Core.Config;
using SGU.Tools;

namespace SQLParity.Core.Licensing;

/// <summary>
/// SQL Parity's entitlement, via the shared SGU.Tools licensing client library:
/// signed token, pinned public key, revalidation every 12 hours. Uses the primary
/// licensing host with failover to a fallback host.
/// </summary>
public static class AppLicense
{
    public const string ProductKey = "SQLParity";
    public const string PurchaseUrl = "https://www.vendor.example/products_services";

    private const string PrimaryUrl = "https://licensing.vendor.example";
    private const string FallbackUrl = "https://licensing-backup.vendor.example";
    /// <summary>
    /// The URL is static and shared by all calls. After a successful failover it stays on the
    /// fallback host for the rest of the process.
    /// </summary>
    private static string _baseUrl = PrimaryUrl;

    /// <summary>Retry cadence when the licensing server reports the license isn't valid for
    /// another few seconds ("not yet valid"): the server sometimes stamps a license's issue
    /// time a hair in the future, and a machine whose clock runs behind the server's needs
    /// to wait out the difference. 8 retries x 1.5s rides out a 10s fast-forward — bounded,
    /// so a genuinely skewed clock (hours, days) still fails and gets the advisory below.
    /// Tests override with TimeSpan.Zero.</summary>
    public static TimeSpan ClockRetryDelay { get; set; } = TimeSpan.FromSeconds(1.5);
    /// <summary>
    /// With the default delay, 8 retries wait at most 8 × 1.5s = 12s after the first attempt.
    /// </summary>
    private const int ClockRetries = 8;

    /// <summary>
    /// Compiled-in public keys, keyed by kid → SPKI PEM. Same value as the server's
    /// LicenseSigning:PublicKeySpkiPem — keep the two in lockstep through rollover. The
    /// private half lives only on the license server.
    /// </summary>
    public static Dictionary<string, string> PinnedKeys { get; } =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["e14684fd80d744ab"] = """
                -----BEGIN PUBLIC KEY-----
                MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEWXzLvKbVszT/z2Q0CcCvLvxQQsD7puwkseZJOLSW
                0eTCiLu1jAVvyJ45+gk7ZB9hNUMcMlz5wn1HKheHeI1Q9Q==
                -----END PUBLIC KEY-----
                """,
        };

    /// <summary>
    /// When this is set it overrides the library: IsAllowedToRun is false, and Status reports
    /// Missing whatever the library holds.
    /// </summary>
    private static bool _pinRejected;

    private static readonly object Gate = new();
    private static DateTime _lastRevalidateUtc = DateTime.MinValue;

    /// <summary>Overridable store path (tests only; unset at runtime in production).</summary>
    public static string? LicenseFilePathOverride { get; set; }

    public static string LicenseFilePath =>
        string.IsNullOrWhiteSpace(LicenseFilePathOverride) ? Paths.LicenseFile : LicenseFilePathOverride;

    public static bool IsAllowedToRun => !_pinRejected &&
        (LicenseManager.IsLicensed || LicenseManager.IsTrialActive);

    public static LicenseStatus Status => _pinRejected ? LicenseStatus.Missing : LicenseManager.Status;

    public static void Initialize()
    {
        // The lock serialises initialisation and the pin check. An await is not allowed inside a
        // lock, which is why the async init is blocked on.
        lock (Gate)
        {
            try
            {
                // The store directory must exist before the library tries to write its file there.
                Directory.CreateDirectory(Path.GetDirectoryName(LicenseFilePath)!);
                LicenseManager.InitializeAsync(BuildConfig()).GetAwaiter().GetResult();
            }
            catch { /* caller surfaces connectivity */ }
            // This runs even when init threw, so a stale or forged cached file is still rejected
            // offline.
            CheckPinnedKey();
        }
    }

    public static async Task RevalidateIfDueAsync()
    {
        // DateTime.MinValue makes the first call always due.
        if (DateTime.UtcNow - _lastRevalidateUtc < TimeSpan.FromHours(12)) return;
        if (!LicenseManager.IsLicensed && !LicenseManager.IsTrialActive) return;
        // The timestamp is set before the call, so a failed or thrown revalidation still waits 12
        // hours before the next attempt.
        _lastRevalidateUtc = DateTime.UtcNow;
        try { await LicenseManager.RevalidateAsync(); } catch { }
    }

    /// <summary>
    /// Closes a gap: the shared library trusts whatever public key the signed
    /// token carries. A token whose kid differs from the one clients ship is a
    /// substituted/forged key — rejected outright, no matter how valid its signature.
    /// </summary>
    private static void CheckPinnedKey()
    {
        _pinRejected = false;
        // An empty pin set turns the check off. With no license present there is no file to
        // inspect.
        if (PinnedKeys.Count == 0 || LicenseManager.Status == LicenseStatus.Missing) return;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(LicenseFilePath));
            // A missing "kid" or "publicKeyPem" property throws, and the catch below turns that
            // into a rejection.
            var kid = doc.RootElement.GetProperty("kid").GetString() ?? "";
            var pem = doc.RootElement.GetProperty("publicKeyPem").GetString() ?? "";
            // Both the kid and the key must match. The kid lookup ignores case through the
            // dictionary comparer, and the PEMs are compared with all whitespace removed.
            _pinRejected = !PinnedKeys.TryGetValue(kid, out var pinned) || !SameKey(pinned, pem);
        }
        catch { _pinRejected = true; }
    }

    private static bool SameKey(string a, string b)
        => Strip(a) == Strip(b);

    private static string Strip(string pem) => new string(pem.Where(c => !char.IsWhiteSpace(c)).ToArray());

    public static async Task<(bool Ok, string Message)> ActivateAsync(string licenseKey, string email,
        Action<string>? progress = null)
        => await WithFallbackAsync(() => LicenseManager.ActivateAsync(licenseKey, email), progress);

    /// <summary>Offline counterpart: imports a signed license-instructions.json directly — no
    /// licensing-server round-trip. On failure the previous store is left exactly as it
    /// was. Messages carry no vendor names — this one is surfaced through the product UI.</summary>
    public static async Task<(bool Ok, string Message)> ImportLicenseFileAsync(string path)
    {
        string? previous = null;
        // This snapshots the current store for rollback. If it is absent or unreadable, the value
        // stays null and rollback deletes the file instead.
        try { if (File.Exists(LicenseFilePath)) previous = File.ReadAllText(LicenseFilePath); } catch { }

        try
        {
            Initialize();
            var result = await LicenseManager.ImportLicenseFileAsync(path);
            if (!result.Success)
                return (false, CleanError(result.Error));

            // The pin can only be checked after the library has written the imported file to the
            // store.
            CheckPinnedKey();
            if (_pinRejected)
            {
                // This restores the previous bytes, or deletes the file if there were none.
                // Initialize then reloads the library so its state matches the restored file.
                try { if (previous != null) File.WriteAllText(LicenseFilePath, previous); else File.Delete(LicenseFilePath); }
                catch { /* restore is best-effort second; bad state is cleaned up below */ }
                Initialize();
                return (false, "The license file could not be verified (unrecognized signing key). Please contact support.");
            }

            return (true, "");
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    public static async Task<(bool Ok, string Message)> StartTrialAsync(string email,
        Action<string>? progress = null)
    {
        // The install id must be on disk before the trial request.
        EnsureInstallId();
        return await WithFallbackAsync(() => LicenseManager.StartOrCheckTrialAsync(email.Trim()), progress);
    }

    /// <summary>
    /// The trial email must be a real address: trial abuse resistance rides on the
    /// (install_id, email) pairing, and server-side uniqueness only holds against a
    /// syntactically genuine address — placeholders like "user@example.com" would
    /// otherwise mint unlimited distinct trials, one per install id.
    /// </summary>
    public static bool IsValidEmail(string email)
    {
        if (string.IsNullOrWhiteSpace(email)) return false;
        var v = email.Trim();
        return v.Length <= 254
            && System.Net.Mail.MailAddress.TryCreate(v, out var addr)
            && addr.Address == v
            && addr.Host.Contains('.')
            && !addr.Host.StartsWith('.') && !addr.Host.EndsWith('.');
    }

    /// <summary>The library only persists the install id on a successful activation response,
    /// so pre-persist it first — the API rejects activations against a self-issued id, and it
    /// keeps the id stable from a first-run read through every later activation attempt.</summary>
    private static void EnsureInstallId()
    {
        try
        {
            if (File.Exists(LicenseFilePath))
            {
                try
                {
                    using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(LicenseFilePath));
                    // A non-empty token means a real license is cached, so the file is left
                    // untouched.
                    if (!string.IsNullOrEmpty(doc.RootElement.GetProperty("token").GetString())) return;
                }
                catch (Exception ex) when (ex is System.Text.Json.JsonException or KeyNotFoundException or InvalidOperationException)
                {
                    // Corrupt or stale cache — fall through and rewrite it.
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(LicenseFilePath)!);
            // This writes a placeholder whose token, kid and key are empty. Those empty values are
            // what the library reads for the install id.
            File.WriteAllText(LicenseFilePath, System.Text.Json.JsonSerializer.Serialize(new Dictionary<string, object?>
            {
                ["appName"] = ProductKey,
                ["installId"] = MachineInstallId(),
                ["licenseType"] = "Trial",
                ["token"] = "",
                ["kid"] = "",
                ["publicKeyPem"] = "",
                ["cachedAt"] = DateTimeOffset.UtcNow,
            }));
        }
        catch { }
    }

    /// <summary>Stable per computer, portable (no P/Invoke): SHA-256 of the Windows
    /// MachineGuid, falling back to a transient random id where the registry is locked
    /// down.</summary>
    public static string MachineInstallId()
    {
        string? machineGuid = null;
        // The registry lookup throws off Windows or when access is denied. The catch leaves
        // machineGuid null.
        try { machineGuid ??= Microsoft.Win32.Registry.LocalMachine
            .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")?.GetValue("MachineGuid") as string; }
        catch { }

        if (string.IsNullOrWhiteSpace(machineGuid))
            return Guid.NewGuid().ToString("N"); // transient identity; never persisted

        // Trimming and lower-casing first make differently cased GUIDs hash alike. The product
        // prefix keeps this id distinct from other products' hashes of the same GUID.
        var hash = System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes($"SQLParity|{machineGuid.Trim().ToLowerInvariant()}"));
        // Only the first 16 of the 32 hash bytes are used, giving 32 lowercase hex characters.
        return Convert.ToHexString(hash, 0, 16).ToLowerInvariant();
    }

    public static DateTimeOffset? ExpiresUtc()
    {
        try
        {
            if (!File.Exists(LicenseFilePath)) return null;
            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(LicenseFilePath));
            // The token has the form header.payload.signature, and index 1 is the payload. An
            // empty token has no index 1, so it throws and returns null.
            var token = doc.RootElement.GetProperty("token").GetString()?.Split('.')[1];
            if (token == null) return null;
            // This converts base64url to standard base64.
            var b64 = token.Replace('-', '+').Replace('_', '/');
            // Pads to a multiple of 4: a length of 22 gets "==" to reach 24, and a length of 24
            // gets nothing.
            b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
            using var claims = System.Text.Json.JsonDocument.Parse(
                System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(b64)));
            // expUtc is read as Unix seconds.
            return DateTimeOffset.FromUnixTimeSeconds(claims.RootElement.GetProperty("expUtc").GetInt64());
        }
        catch { return null; }
    }

    /// <summary>
    /// The ceiling rounds partial days up, so 0.2 days left shows as 1. Max clamps a past expiry to
    /// 0.
    /// </summary>
    public static int? FullLicenseDaysRemaining()
        => LicenseManager.IsLicensed && ExpiresUtc() is { } exp
            ? Math.Max(0, (int)Math.Ceiling((exp - DateTimeOffset.UtcNow).TotalDays))
            : null;

    /// <summary>
    /// Pin rejection wins over every library status. For the fallback case, the text depends on
    /// whether a cached expiry is already in the past.
    /// </summary>
    public static string StatusText() => _pinRejected
        ? "Not licensed - the license file's signing key is not recognized"
        : LicenseManager.Status switch
        {
            LicenseStatus.Licensed => ExpiresUtc() is { } ex
                ? $"Licensed - expires {ex.ToLocalTime():d} ({FullLicenseDaysRemaining()} days left)"
                : "Licensed",
            LicenseStatus.Trial =>
                $"Trial - {LicenseManager.TrialDaysRemaining.GetValueOrDefault()} day{(LicenseManager.TrialDaysRemaining.GetValueOrDefault() == 1 ? "" : "s")} remaining",
            LicenseStatus.TrialExpired => "Trial expired - purchase a license to keep using SQLParity",
            _ => ExpiresUtc() is { } e && e < DateTimeOffset.UtcNow
                ? $"License expired {e.ToLocalTime():d} - renew to keep using SQLParity"
                : "Not licensed - start a free trial or activate a license",
        };

    public static string? ExpiryWarning()
    {
        // The trial warning starts at 3 days or fewer and takes precedence over the license
        // warning.
        if (LicenseManager.IsTrialActive &&
            LicenseManager.TrialDaysRemaining is { } trialDays && trialDays <= 3)
            return $"Your trial ends in {trialDays} day{(trialDays == 1 ? "" : "s")}.";
        var licenseDays = FullLicenseDaysRemaining();
        // The 30-day window includes 0, which is an expired full license.
        return licenseDays is { } full && full <= 30
            ? $"Your license expires in {licenseDays} day{(licenseDays == 1 ? "" : "s")}."
            : null;
    }

    private static LicenseManagerConfig BuildConfig() => new()
    {
        AppName = ProductKey,
        ApiBaseUrl = BaseUrl(),
        ApiKey = string.Empty, // production clients no longer carry the licensing API key
        LicenseFilePath = LicenseFilePath,
    };

    private static string BaseUrl() => _baseUrl;

    /// <summary>Runs the call against the current base URL; when it fails with the
    /// unreachable error and the base URL is the primary host, reinitializes once
    /// against the fallback host before reporting failure. The
    /// working URL sticks for the session (and for every later activation attempt).</summary>
    /// <param name="progress">Optional sink for one-line status updates while retrying —
    /// drives the personality tips' "waiting for the clock" notice.</param>
    private static async Task<(bool Ok, string Message)> WithFallbackAsync(
        Func<Task<LicenseActivationResult>> call, Action<string>? progress)
    {
        try
        {
            Initialize();
            var result = await call();
            // Failover happens only once, only from the primary host, and only on the unreachable
            // error.
            if (!result.Success && IsUnreachable(result.Error) && _baseUrl == PrimaryUrl)
            {
                _baseUrl = FallbackUrl;
                Initialize();
                result = await call();
                // If the fallback is unreachable too, the next attempt starts again at the primary
                // host.
                if (!result.Success && IsUnreachable(result.Error)) _baseUrl = PrimaryUrl;
            }

            // The clock retries run after failover, against whichever host answered last.
            for (var i = 0; !result.Success && IsNotYetValid(result.Error) && i < ClockRetries; i++)
            {
                progress?.Invoke("Waiting for this computer's clock to catch up with the licensing server...");
                await Task.Delay(ClockRetryDelay);
                result = await call();
            }

            // Styled advisory (starts with "This computer's" so the UI's message-type client
            // classifies it as a notice, not a technical failure — see IsActivationNotice).
            if (!result.Success && IsNotYetValid(result.Error))
                return (false, "This computer's clock is behind the licensing server's, so the new license isn't valid yet. "
                    + "Turn on automatic time in Windows (Settings > Time & language > Date & time), then try again.");

            if (!result.Success) return (false, CleanError(result.Error));
            // The pin is checked only after a successful call, because that is when a new token
            // has been stored.
            CheckPinnedKey();
            return _pinRejected
                ? (false, "The license could not be verified (unrecognized signing key). Please contact support.")
                : (true, "");
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    private static bool IsNotYetValid(string? error)
        => error != null && error.Contains("not yet valid", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// This is an ordinal prefix match on the library's exact message text.
    /// </summary>
    private static bool IsUnreachable(string? error)
        => error != null && error.StartsWith("Unable to reach the licensing server", StringComparison.Ordinal);

    /// <summary>DRF errors arrive as JSON: {"error":"..."}, {"message":"..."}.</summary>
    private static string CleanError(string? error)
    {
        // A null or blank error becomes a generic message.
        if (string.IsNullOrWhiteSpace(error)) return "Activation failed.";
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(error);
            // The first string-valued key in this order wins, so {"detail":"x","error":"y"} yields
            // "y".
            if (doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object)
                foreach (var key in new[] { "error", "message", "title", "detail" })
                    if (doc.RootElement.TryGetProperty(key, out var v) &&
                        v.ValueKind == System.Text.Json.JsonValueKind.String)
                        return v.GetString()!;
            // A bare JSON string is unwrapped.
            if (doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.String)
                return doc.RootElement.GetString()!;
        }
        catch (System.Text.Json.JsonException) { /* not JSON — return as-is below */ }
        // Text that is not JSON comes back trimmed, with surrounding quotes removed.
        return error.Trim().Trim('"');
    }
}
