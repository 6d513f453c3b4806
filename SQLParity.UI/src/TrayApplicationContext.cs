using System.Diagnostics;
using SQLParity.Core.Config;
using SQLParity.Core.Engine;
using SQLParity.Core.Licensing;
using SQLParity.Core.Models;
using SQLParity.Core.Reporting;

namespace SQLParity.UI;

/// <summary>The tabs the tray menu can open.</summary>
public enum MainTab
{
    Drift,
    Servers,
    License,
}

/// <summary>
/// The tray application: the icon and its menu, the main window and what its buttons ask for.
/// Requests go to the checker as files; in application mode (no service installed) this process
/// runs the checker itself. The status file is watched and the window refreshed from it.
/// </summary>
public sealed class TrayApplicationContext : ApplicationContext
{
    /// <summary>The program's icon. The art is missing, so it is a blank placeholder.</summary>
    public static Icon AppIcon { get; } = BlankIcon();

    private readonly MainForm _form;
    private readonly NotifyIcon _tray;
    private readonly System.Windows.Forms.Timer _watch = new() { Interval = 3000 };
    private readonly Checker? _checker;
    private DateTime _lastHeartbeat;

    public TrayApplicationContext()
    {
        _form = new MainForm(RequestCheck, RequestApply, OpenReport, Changed, RequestApplyMany);
        var menu = new ContextMenuStrip();
        menu.Items.Add("Drift", null, (_, _) => _form.ShowTab(MainTab.Drift));
        menu.Items.Add("Servers", null, (_, _) => _form.ShowTab(MainTab.Servers));
        menu.Items.Add("License", null, (_, _) => _form.ShowTab(MainTab.License));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Exit", null, (_, _) => Exit());
        _tray = new NotifyIcon { Icon = AppIcon, Text = "SQLParity", ContextMenuStrip = menu, Visible = true };
        _tray.DoubleClick += (_, _) => _form.ShowTab(MainTab.Drift);

        if (AppMode.IsApplication)
        {
            _checker = new Checker(AppInfo.Version);
            _checker.Start();
        }
        _watch.Tick += (_, _) => Watch();
        _watch.Start();

        if (AppLicense.ExpiryWarning() is { } expiring) _tray.ShowBalloonTip(10000, "SQLParity", expiring, ToolTipIcon.Warning);
        _form.ShowTab(!AppLicense.IsAllowedToRun ? MainTab.License : SettingsEditor.NeedsSetup ? MainTab.Servers : MainTab.Drift);
    }

    /// <summary>Asks for a check of these groups, or of every group.</summary>
    public static void RequestCheck(IReadOnlyList<string>? groups) => Request(Paths.CheckRequestFile, CheckRequest.For(groups).Serialize());

    /// <summary>Asks for one fix, or with null for every automatic fix (any text that is not a JSON object).</summary>
    public static void RequestApply(ApplyTarget? target) => Request(Paths.ApplyRequestFile, target?.Serialize() ?? DateTime.UtcNow.ToString("o"));

    public static void RequestApplyMany(IReadOnlyList<ApplyTarget> targets) => Request(Paths.ApplyRequestFile, ApplyTarget.SerializeMany(targets));

    private static void Request(string file, string text)
    {
        Paths.EnsureAll();
        File.WriteAllText(file, text);
    }

    private void OpenReport()
    {
        if (!File.Exists(Paths.LatestReportHtml))
        {
            MessageBox.Show(_form, "There is no report yet. Use Check now first.", "SQLParity", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        try { Process.Start(new ProcessStartInfo(Paths.LatestReportHtml) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            MessageBox.Show(_form, "The report could not be opened: " + ex.Message + Environment.NewLine + Paths.LatestReportHtml,
                "SQLParity", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>After a save a new check is asked for; after a licence change the licence is read again first.</summary>
    private void Changed(bool settingsSaved)
    {
        if (!settingsSaved) AppLicense.Initialize();
        RequestCheck(null);
    }

    private void Watch()
    {
        var status = StatusStore.Read();
        if (status is null || status.HeartbeatUtc == _lastHeartbeat) return;
        _lastHeartbeat = status.HeartbeatUtc;
        _form.UpdateFrom(status);
    }

    private void Exit()
    {
        _watch.Stop();
        _checker?.Stop();
        _tray.Visible = false;
        _tray.Dispose();
        Application.Exit();
    }

    private static Icon BlankIcon()
    {
        using var bitmap = new Bitmap(32, 32);
        return Icon.FromHandle(bitmap.GetHicon());
    }
}
