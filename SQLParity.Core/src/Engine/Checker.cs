using System.Text.Json;
using SQLParity.Core.Config;
using SQLParity.Core.Licensing;
using SQLParity.Core.Models;
using SQLParity.Core.Reporting;

namespace SQLParity.Core.Engine;

/// <summary>
/// The checker loop, run by the service (or by the window in application mode): a pass on the
/// settings' schedule and whenever a check or apply request file appears. Each pass writes the
/// reports and the status file; a heartbeat keeps the status file fresh in between.
/// </summary>
public sealed class Checker
{
    private static readonly TimeSpan HeartbeatEvery = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan PollEvery = TimeSpan.FromSeconds(2);

    private readonly string _version;
    private readonly object _statusGate = new();
    private StatusFile _status;
    private DateTime _nextRunUtc = DateTime.UtcNow;
    private CancellationTokenSource? _stop;
    private Task? _loop;

    public Checker(string version)
    {
        _version = version;
        _status = StatusStore.Read() ?? new StatusFile { Version = version };
    }

    public void Start()
    {
        _stop = new CancellationTokenSource();
        _loop = Task.Run(() => RunLoopAsync(_stop.Token));
    }

    public void Stop()
    {
        _stop?.Cancel();
        try { _loop?.Wait(TimeSpan.FromSeconds(30)); }
        catch (AggregateException) { }
        UpdateStatus(s => { s.Running = false; s.NextRunUtc = null; });
    }

    public async Task RunLoopAsync(CancellationToken ct)
    {
        using var heartbeat = new Timer(_ => UpdateStatus(_ => { }), null, TimeSpan.Zero, HeartbeatEvery);
        while (!ct.IsCancellationRequested)
        {
            if (File.Exists(Paths.CheckRequestFile) || File.Exists(Paths.ApplyRequestFile) || DateTime.UtcNow >= _nextRunUtc)
            {
                try { await PassAsync(ct); }
                catch (OperationCanceledException) { break; }
                catch (Exception ex)
                {
                    Serilog.Log.Error(ex, "The check failed");
                    UpdateStatus(s => { s.Running = false; s.Message = "The check failed: " + ex.Message; });
                }
            }
            try { await Task.Delay(PollEvery, ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// One pass behind the licence gate: while SQLParity is not licensed nothing is checked or
    /// applied, the request files are removed and the status file says so.
    /// </summary>
    public async Task<RunResult?> PassAsync(CancellationToken ct)
    {
        await AppLicense.RevalidateIfDueAsync();
        if (!AppLicense.IsAllowedToRun)
        {
            TakeRequest(Paths.CheckRequestFile);
            TakeRequest(Paths.ApplyRequestFile);
            _nextRunUtc = DateTime.UtcNow.AddMinutes(1);
            UpdateStatus(s =>
            {
                s.Licensed = false;
                s.LicenseText = AppLicense.StatusText();
                s.Running = false;
                s.NextRunUtc = null;
                s.Message = "SQLParity is not licensed, so nothing was checked: " + s.LicenseText;
            });
            return null;
        }
        var run = await RunPassAsync(ct);
        UpdateStatus(s => { s.Licensed = true; s.LicenseText = AppLicense.StatusText(); });
        return run;
    }

    /// <summary>
    /// The pass itself: takes the request (an apply request before a check request), reloads the
    /// settings, runs SyncRunner, writes the reports and the status file.
    /// </summary>
    public async Task<RunResult?> RunPassAsync(CancellationToken ct)
    {
        var applyText = TakeRequest(Paths.ApplyRequestFile);
        var checkText = applyText is null ? TakeRequest(Paths.CheckRequestFile) : null;

        SQLParitySettings settings;
        try { settings = SettingsLoader.Load(); }
        catch (Exception ex) when (ex is IOException or JsonException or InvalidDataException or UnauthorizedAccessException)
        {
            _nextRunUtc = DateTime.UtcNow.AddMinutes(1);
            UpdateStatus(s => { s.Running = false; s.NextRunUtc = _nextRunUtc; s.Message = "The settings could not be read: " + ex.Message; });
            return null;
        }

        UpdateStatus(s => { s.Running = true; s.ApplyMode = settings.ApplyMode.ToString(); });
        var runner = new SyncRunner(settings);
        RunResult run;
        string? unreadable = null;
        if (applyText is not null)
        {
            var (valid, targets) = ApplyTarget.ParseMany(applyText);
            if (!valid) unreadable = "The apply request could not be read, so nothing was applied.";
            // Text that is not a JSON object asks for every automatic fix.
            run = valid ? await runner.RunAsync(true, ct, targets) : await runner.RunAsync(false, ct);
        }
        else
        {
            var groups = CheckRequest.Parse(checkText).Selected;
            run = await runner.RunAsync(false, ct, null, groups.Count > 0 ? groups : null);
        }
        if (unreadable is not null) run.Message = run.Message is null ? unreadable : unreadable + " " + run.Message;

        ReportWriter.WriteAll(run, settings.ReportRetentionDays);
        _nextRunUtc = DateTime.UtcNow.AddMinutes(Math.Max(1, settings.CheckIntervalMinutes));
        var status = StatusStore.FromRun(run, settings, _nextRunUtc, _version);
        UpdateStatus(s =>
        {
            status.Licensed = s.Licensed;
            status.LicenseText = s.LicenseText;
            return status;
        });
        Serilog.Log.Information("Check finished: {Drift} difference(s), {Errors} error(s), {Applied} applied", run.DriftCount, run.ErrorCount, run.AppliedCount);
        return run;
    }

    /// <summary>Reads and removes a request file; null when there is none.</summary>
    private static string? TakeRequest(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var text = File.ReadAllText(path);
            File.Delete(path);
            return text;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Serilog.Log.Warning("The request {File} could not be taken: {Error}", path, ex.Message);
            return null;
        }
    }

    private void UpdateStatus(Action<StatusFile> change) => UpdateStatus(s => { change(s); return s; });

    private void UpdateStatus(Func<StatusFile, StatusFile> change)
    {
        lock (_statusGate)
        {
            _status = change(_status);
            _status.HeartbeatUtc = DateTime.UtcNow;
            _status.Version = _version;
            try { StatusStore.Write(_status); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Serilog.Log.Warning("The status file could not be written: {Error}", ex.Message);
            }
        }
    }
}
