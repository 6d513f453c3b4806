/*
 * Builds the tray app's main window and a checkbox dropdown picker used by its panels. MainForm
 * puts the Drift status panel, every settings page and the License panel into one tab control,
 * with a footer that shows service or application status and holds Save and Close. Settings edits
 * raise events whose refreshes are merged into one deferred banner update. Save writes through the
 * settings editor, tells the owner, then reloads the settings from disk to list reasons checks
 * cannot run and picks a tab from them. A user close is cancelled and the window hidden, after an
 * offer to save. MultiSelectBox keeps "All" at list index 0 and uses a _loading flag so its own
 * programmatic ticks do not re-enter its ItemCheck handler.
 */
using SQLParity.Core.Config;
using SQLParity.Core.Models;
using System.ServiceProcess;

namespace SQLParity.UI;

/// <summary>
/// The main window: the Drift tab (the status pane), the settings tabs and the License tab.
/// Closing the window hides it to the tray. The service keeps checking either way.
/// </summary>
internal sealed class MainForm : Form
{
    /// <summary>
    /// Holds, in order, the Drift page, every page from the settings editor, then the License page.
    /// </summary>
    private readonly TabControl _tabs;
    private readonly TabPage _driftPage;
    private readonly TabPage _licensePage;
    private readonly TabPage _serversPage;
    private readonly StatusPanel _status;
    private readonly LicensePanel _license;
    private readonly SettingsEditor _settings;
    private readonly Button _save;
    private readonly Panel _unsaved;
    private readonly Label _unsavedText;
    private readonly Button _close;
    private readonly Label _version;
    private readonly LinkLabel _startService;
    private readonly LinkLabel _modeLink;
    private readonly ToolTip _tips;
    /// <summary>
    /// Owner callback: called with true after a successful save and with false when the license
    /// changes.
    /// </summary>
    private readonly Action<bool> _onChanged;
    /// <summary>
    /// True while a deferred UpdateUnsavedWarning is queued, so a burst of editor events produces
    /// one refresh.
    /// </summary>
    private bool _warningPending;

    public MainForm(
        Action<IReadOnlyList<string>> check,
        Action<ApplyTarget> apply,
        Action openReport,
        Action<bool> onChanged,
        Action<IReadOnlyList<ApplyTarget>> applyMany)
    {
        _tabs = new TabControl { Dock = DockStyle.Fill };
        _driftPage = new TabPage("Drift") { Padding = new Padding(8) };
        _licensePage = new TabPage("License");
        _license = new LicensePanel();
        _settings = new SettingsEditor();
        _save = new Button { Text = "Save settings", AutoSize = true };
        // Banner docked at the top; it stays hidden until UpdateUnsavedWarning finds real changes.
        _unsaved = new Panel
        {
            Dock = DockStyle.Top,
            Height = 34,
            Visible = false,
            BackColor = Color.FromArgb(255, 224, 150),
        };
        _unsavedText = new Label
        {
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(10, 0, 0, 0),
            ForeColor = Color.FromArgb(110, 55, 0),
            Text = "You have changes that are NOT saved yet. Click \"Save settings\" (bottom right, from any tab): it saves everything and checks the servers again.",
        };
        _close = new Button { Text = "Close", AutoSize = true };
        _version = new Label { AutoSize = true, Anchor = AnchorStyles.Left };
        _startService = new LinkLabel
        {
            AutoSize = true,
            Text = "Start the service...",
            Visible = false,
            Margin = new Padding(12, 9, 0, 0),
        };
        _modeLink = new LinkLabel
        {
            AutoSize = true,
            Visible = false,
            Margin = new Padding(14, 9, 0, 0),
        };
        _tips = new ToolTip();
        _onChanged = onChanged;

        ScreenFit.Init(this, false);
        Text = "SQLParity";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(940, 660);
        MinimumSize = new Size(780, 520);
        // MessageBoxFont can be null, so the form's current font is kept in that case.
        Font = SystemFonts.MessageBoxFont ?? Font;
        Icon = TrayApplicationContext.AppIcon;
        _settings.Host = this;

        _status = new StatusPanel(check, apply, openReport, applyMany);
        _status.ExceptionsSaved += _settings.MergeExceptionsFromDisk;
        _status.ChangeModeRequested += () =>
        {
            // First throws if no settings page is titled exactly "How it runs", so this depends on
            // that tab text.
            _tabs.SelectedTab = _settings.Pages.First(p => p.Text == "How it runs");
        };
        _driftPage.Controls.Add(_status);
        _licensePage.Controls.Add(_license);

        _tabs.TabPages.Add(_driftPage);
        _tabs.TabPages.AddRange(_settings.Pages);
        _tabs.TabPages.Add(_licensePage);
        // The first settings page is treated as the Servers page by Save and by
        // ShowTab(MainTab.Servers).
        _serversPage = _settings.Pages[0];

        // Column 0 takes all spare width for the status row; column 1 sizes itself to the Save and
        // Close buttons.
        var footer = new TableLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 46,
            ColumnCount = 2,
            Padding = new Padding(10, 8, 10, 8),
        };
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        var actions = new FlowLayoutPanel
        {
            AutoSize = true,
            Margin = new Padding(0),
            WrapContents = false,
        };
        actions.Controls.AddRange(new Control[] { _save, _close });
        var statusRow = new FlowLayoutPanel
        {
            AutoSize = true,
            WrapContents = false,
            Margin = new Padding(0),
        };
        statusRow.Controls.AddRange(new Control[] { _version, _startService, _modeLink });
        _modeLink.LinkClicked += (_, _) => SwitchMode();
        footer.Controls.Add(statusRow, 0, 0);
        _startService.LinkClicked += (_, _) => StartService();
        footer.Controls.Add(actions, 1, 0);

        _version.Margin = new Padding(0, 8, 0, 0);
        _version.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
        _version.Text = "SQLParity: checking...";

        // _tabs is added first so it fills only what the bottom footer and top banner leave;
        // WinForms docks controls from the back of the collection forward.
        Controls.Add(_tabs);
        Controls.Add(footer);

        _unsavedText.Font = new Font(SystemFonts.MessageBoxFont ?? Font, FontStyle.Bold);
        _unsaved.Controls.Add(_unsavedText);
        Controls.Add(_unsaved);

        _save.Click += (_, _) => Save();
        _close.Click += (_, _) => Close();
        // Both editor events share the same deferred refresh, so either one can show or hide the
        // banner.
        _settings.DirtyChanged += ScheduleUnsavedWarning;
        _settings.Edited += ScheduleUnsavedWarning;
        _license.LicenseChanged += () => onChanged(false);
        _tabs.SelectedIndexChanged += (_, _) => TabChanged();
        FormClosing += OnFormClosing;
        // The Drift page is selected at start, so this first call reloads the status panel.
        TabChanged();
    }

    /// <summary>
    /// Saves and then says whether the checks can work. Settings that cannot run checks
    /// still save (they are often saved on purpose), with the reason stated.
    /// </summary>
    private bool Save()
    {
        // A failed editor save stops here and returns false, which OnFormClosing uses to ask
        // whether to close anyway.
        if (!_settings.Save()) return false;
        // The owner is told before validation, so it hears of the save even when checks cannot run
        // yet.
        _onChanged(true);
        // Problems come from the settings reloaded from disk, not from the editor, so what was
        // written is what gets checked.
        List<string> problems = ReadyProblems();
        // A servers problem that names groups belongs to the Groups tab; anything else
        // goes to the first settings tab.
        if (problems.Count > 0)
        {
            // "roup" matches both "Group" and "group". Example: problems that name a group but
            // none containing "No servers" open the Groups tab; if any entry contains "No
            // servers", the Servers page wins even when another names a group.
            TabPage destination = (problems.Any(p => p.Contains("roup", StringComparison.Ordinal)) &&
                                   !problems.Any(p => p.Contains("No servers", StringComparison.Ordinal)))
                ? _settings.Pages.First(p => p.Text == "Groups")
                : _serversPage;
            _tabs.SelectedTab = destination;
            MessageBox.Show(
                this,
                "Your settings are saved, but SQLParity cannot check anything yet:\n\n" + string.Join("\n", problems),
                "SQLParity",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            // Still true: the settings were saved even though they cannot run checks.
            return true;
        }
        _tabs.SelectedTab = _driftPage;
        return true;
    }

    private static List<string> ReadyProblems()
    {
        // A read or parse failure gives an empty list, so Save treats it as no problems and shows
        // the Drift tab.
        try { return SettingsLoader.Load(null).Validate(true); }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or IOException or InvalidDataException or UnauthorizedAccessException)
        {
            return new List<string>();
        }
    }

    /// <summary>Install or remove the background service, then restart in the new mode.</summary>
    private void SwitchMode()
    {
        // Dirty alone does not block the switch; HasChanges must also report a difference.
        if (_settings.Dirty && _settings.HasChanges())
        {
            MessageBox.Show(this, "Save your changes first (Save settings), then switch.", "SQLParity",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // In application mode the link installs the service; in service mode it removes it.
        bool installing = AppMode.IsApplication;
        string message = installing
            ? "Install the SQLParity background service?\n\nThe checks then keep running when nobody is signed in, under the account you choose. Your settings and saved SQL passwords are copied for it. SQLParity restarts afterwards."
            : "Remove the SQLParity service and run as an application only?\n\nChecks then happen only while SQLParity is open. Your settings are kept; saved SQL passwords belonged to the service, so you enter them again. SQLParity restarts afterwards.";
        // The default button is Cancel, so pressing Enter does not change mode.
        if (MessageBox.Show(this, message, "SQLParity", MessageBoxButtons.OKCancel,
                MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.OK) return;

        // If Install or Remove reports failure, the app neither restarts nor exits.
        bool done = installing ? ServiceSetup.Install(this) : ServiceSetup.Remove(this);
        if (!done) return;
        MessageBox.Show(this, "Done. SQLParity restarts now to work in its new mode.", "SQLParity",
            MessageBoxButtons.OK, MessageBoxIcon.Information);
        Program.Restart();
        Application.Exit();
    }

    private void ScheduleUnsavedWarning()
    {
        // BeginInvoke throws before the window handle exists, so the banner is updated at once
        // instead.
        if (!IsHandleCreated)
        {
            UpdateUnsavedWarning();
            return;
        }
        // A refresh is already queued and will read the latest editor state when it runs.
        if (_warningPending) return;

        _warningPending = true;
        BeginInvoke(new Action(() =>
        {
            _warningPending = false;
            UpdateUnsavedWarning();
        }));
    }

    private void UpdateUnsavedWarning()
    {
        // The banner needs both the Dirty flag and an actual difference from HasChanges.
        bool hasChanges = _settings.Dirty && _settings.HasChanges();
        _unsaved.Visible = hasChanges;
        _save.Text = hasChanges ? "Save settings *" : "Save settings";
        _save.Font = new Font(Font, hasChanges ? FontStyle.Bold : FontStyle.Regular);
        // Visual-style colouring must be off for the orange BackColor to show; it is turned back
        // on when nothing is unsaved.
        _save.UseVisualStyleBackColor = !hasChanges;
        _save.BackColor = hasChanges ? Color.FromArgb(255, 200, 80) : SystemColors.Control;
    }

    private void TabChanged()
    {
        // Save stays enabled on every tab, matching the banner text "from any tab".
        _save.Enabled = true;
        // Only the panel on the selected tab reloads; the other refreshes when its tab is chosen.
        if (_tabs.SelectedTab == _driftPage) _status.Reload();
        if (_tabs.SelectedTab == _licensePage) _license.RefreshState();
    }

    /// <summary>Pick a tab (Drift, Servers or License), as a tray menu item asks for.</summary>
    public void ShowTab(MainTab tab)
    {
        // Any MainTab value other than Servers or License selects the Drift tab.
        _tabs.SelectedTab = tab switch
        {
            MainTab.Servers => _serversPage,
            MainTab.License => _licensePage,
            _ => _driftPage,
        };
        // Shows the window, restores it if minimised and brings it forward, then refreshes the
        // selected panel and the footer status.
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
        TabChanged();
        UpdateServiceStatus();
    }

    /// <summary>
    /// Whether the background service is running, on its version, shown as words so the
    /// user does not have to read a colour.
    /// </summary>
    private void UpdateServiceStatus()
    {
        // In service mode both the service and UI executable versions are shown; otherwise only
        // the UI version.
        string versions = AppMode.IsService
            ? $"   (Svc {AppInfo.ExeVersion("SQLParity.exe")} · UI {AppInfo.ExeVersion("SQLParity_UI.exe")})"
            : "   (version " + AppInfo.ExeVersion("SQLParity_UI.exe") + ")";
        // Application-only mode is a deliberate setup, not an alarming one.
        if (AppMode.IsApplication)
        {
            _version.Text = "SQLParity: running as an application (no service)" + versions;
            _version.ForeColor = Color.DarkGreen;
            _startService.Visible = false;
            _modeLink.Text = "Install the background service...";
            _modeLink.Visible = true;
            _tips.SetToolTip(_version, "Checks run while SQLParity is open (it starts with Windows). Install the background service to keep them running when nobody is signed in.");
            return;
        }
        _modeLink.Text = "Switch to application only...";
        _modeLink.Visible = true;
        // Reading Status throws InvalidOperationException when no service of that name exists,
        // which is reported as Not Installed.
        try
        {
            using var service = new ServiceController("SQLParity");
            ServiceControllerStatus state = service.Status;
            string error = "";
            string explanation = "";
            // Exit codes are read only for a stopped service; a non-zero code is added as
            // "(Windows error N)" and its explanation becomes the tooltip. In other states the
            // tooltip is set to an empty string.
            if (state == ServiceControllerStatus.Stopped)
            {
                (int code, int serviceSpecific) = ServiceHelp.ExitCodes();
                if (code != 0) error = $" (Windows error {code})";
                explanation = ServiceHelp.Explain(code, serviceSpecific);
            }
            _version.Text = $"SQLParity: {state}{error}{versions}";
            _version.ForeColor = state == ServiceControllerStatus.Running ? Color.DarkGreen : Color.DarkRed;
            // The start link appears only for a Stopped or Paused service.
            _startService.Visible = state == ServiceControllerStatus.Stopped || state == ServiceControllerStatus.Paused;
            _tips.SetToolTip(_version, explanation);
        }
        catch (InvalidOperationException)
        {
            _startService.Visible = false;
            _version.Text = "SQLParity: Not Installed" + versions;
            _version.ForeColor = SystemColors.GrayText;
        }
        catch (Exception ex)
        {
            _version.Text = "SQLParity: " + ex.Message + versions;
            _version.ForeColor = SystemColors.GrayText;
        }
    }

    /// <summary>The status file changed: refresh what the user can see.</summary>
    public void UpdateFrom(StatusFile status)
    {
        // A hidden window skips the refresh; ShowTab refreshes everything when it is shown again.
        if (!Visible) return;
        UpdateServiceStatus();
        if (_tabs.SelectedTab == _driftPage) _status.Reload();
        if (_tabs.SelectedTab == _licensePage) _license.RefreshState();
    }

    /// <summary>Start the background service, elevated.</summary>
    private async void StartService()
    {
        // The link is disabled and a wait cursor shown until the elevated start finishes, so it
        // cannot be clicked twice.
        _startService.Enabled = false;
        UseWaitCursor = true;
        (bool ok, string message) = await ServiceHelp.StartElevatedAsync();
        UseWaitCursor = false;
        _startService.Enabled = true;
        // Status is refreshed whether or not the start worked; only a failure shows a message.
        UpdateServiceStatus();
        if (!ok) MessageBox.Show(this, message, "SQLParity service", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    /// <summary>Closing the window hides it to the tray; the service keeps working.</summary>
    private void OnFormClosing(object? sender, FormClosingEventArgs e)
    {
        // Only closes started by the user are turned into a hide; for example Application.Exit in
        // SwitchMode closes the form normally.
        if (e.CloseReason != CloseReason.UserClosing) return;
        // Cancelled first, so every early return below leaves the window open.
        e.Cancel = true;
        if (_settings.Dirty && _settings.HasChanges())
        {
            DialogResult answer = MessageBox.Show(
                this,
                "You have changed settings that are not saved.\n\nSave them now? (Saving also checks the servers again.)",
                "SQLParity",
                MessageBoxButtons.YesNoCancel,
                MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button1);
            // Cancel keeps the window open with the edits intact.
            if (answer == DialogResult.Cancel) return;
            // No skips saving and hides. Yes with a failed save asks again; a save that succeeds
            // but lists problems still hides.
            if (answer == DialogResult.Yes && !Save())
            {
                if (MessageBox.Show(
                        this,
                        "The settings could not be saved, so closing now would throw those changes away.\n\nClose anyway?",
                        "SQLParity",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question,
                        MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            }
        }
        // Reset runs after every hide, including when the user chose No and the edits were not
        // saved.
        Hide();
        _settings.Reset();
    }
}

/// <summary>
/// A value picker that opens as a dropdown list with checkboxes.
/// "All" replaces the rest; ticking something clears "All".
/// </summary>
internal sealed class MultiSelectBox : Button
{
    /// <summary>
    /// Index 0 of the list always holds this text; the values start at index 1.
    /// </summary>
    private const string AllText = "All";

    private readonly CheckedListBox _list;
    private readonly ToolStripDropDown _drop;
    private readonly ToolStripControlHost _host;
    private readonly ToolTip _tip;
    /// <summary>
    /// Set while the code itself ticks items, so OnItemCheck ignores those ticks and SetItemChecked
    /// inside the handler cannot recurse.
    /// </summary>
    private bool _loading;

    /// <summary>Fires when the user changes the selection, not when items are replaced.</summary>
    public event EventHandler? SelectionChanged;

    public MultiSelectBox()
    {
        _list = new CheckedListBox
        {
            CheckOnClick = true,
            BorderStyle = BorderStyle.None,
            IntegralHeight = false,
        };
        _drop = new ToolStripDropDown { AutoClose = true, Padding = Padding.Empty };
        _tip = new ToolTip();
        TextAlign = ContentAlignment.MiddleLeft;
        // Ellipsis when the selected values do not fit the box.
        AutoEllipsis = true;
        UseVisualStyleBackColor = true;

        // AutoSize is off so the size ShowList sets on the host is kept.
        _host = new ToolStripControlHost(_list) { Margin = Padding.Empty, Padding = Padding.Empty, AutoSize = false };
        _drop.Items.Add(_host);

        _list.ItemCheck += (_, e) => OnItemCheck(e);
        Click += (_, _) => ShowList();

        // Adding the ticked "All" item runs under _loading so OnItemCheck ignores it.
        _loading = true;
        _list.Items.Add(AllText, true);
        _loading = false;
        UpdateText();
    }

    /// <summary>The ticked values, in list order. Empty means all.</summary>
    public IReadOnlyList<string> Selected
    {
        get
        {
            var selected = new List<string>();
            // Starts at 1 to skip "All"; with only "All" ticked the result is empty, which means
            // every value.
            for (int i = 1; i < _list.Items.Count; i++)
                if (_list.GetItemChecked(i)) selected.Add((string)_list.Items[i]);
            return selected;
        }
    }

    /// <summary>
    /// Counts the values only, not "All".
    /// </summary>
    public int ItemCount => Math.Max(0, _list.Items.Count - 1);

    /// <summary>Offer these values, keeping whatever is ticked that still exists.</summary>
    public void SetItems(IEnumerable<string> items)
    {
        // Read before the list is cleared; matching ignores case.
        var previous = Selected.ToHashSet(StringComparer.OrdinalIgnoreCase);
        _loading = true;
        try
        {
            _list.Items.Clear();
            // Example: items "b", "A", "a" keep "b" and "A" (first of each case-insensitive
            // group), ordered "A", "b"; if "a" was ticked before, "A" comes back ticked.
            var ordered = items.Distinct(StringComparer.OrdinalIgnoreCase)
                               .OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
                               .ToList();
            var keep = ordered.Where(previous.Contains).ToList();
            // "All" is ticked only when no earlier selection survives.
            _list.Items.Add(AllText, keep.Count == 0);
            foreach (string item in ordered) _list.Items.Add(item, keep.Contains(item, StringComparer.OrdinalIgnoreCase));
        }
        finally
        {
            _loading = false;
        }
        UpdateText();
    }

    /// <summary>Clear the selection (back to "All").</summary>
    public void Clear()
    {
        // Already at "All": no change and no SelectionChanged event.
        if (Selected.Count == 0) return;
        _loading = true;
        try
        {
            for (int i = 1; i < _list.Items.Count; i++) _list.SetItemChecked(i, false);
            _list.SetItemChecked(0, true);
        }
        finally
        {
            _loading = false;
        }
        UpdateText();
        // Unlike SetItems, Clear raises SelectionChanged.
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    private void OnItemCheck(ItemCheckEventArgs e)
    {
        if (_loading) return;
        _loading = true;
        try
        {
            // Forcing Checked means clicking a ticked "All" cannot untick it; it only clears by
            // ticking a value.
            if (e.Index == 0)
            {
                // "All" was ticked: everything else goes.
                e.NewValue = CheckState.Checked;
                for (int i = 1; i < _list.Items.Count; i++) _list.SetItemChecked(i, false);
            }
            else
            {
                // A value was ticked: "All" is no longer implied.
                bool anyChecked = Enumerable.Range(1, _list.Items.Count - 1)
                                            .Any(i => i != e.Index && _list.GetItemChecked(i));
                _list.SetItemChecked(0, !anyChecked && e.NewValue != CheckState.Checked);
            }
        }
        finally
        {
            _loading = false;
        }
        // The checked state flips after ItemCheck returns, so count on the next tick.
        if (IsHandleCreated) BeginInvoke(new Action(() => { UpdateText(); SelectionChanged?.Invoke(this, EventArgs.Empty); }));
        else { UpdateText(); SelectionChanged?.Invoke(this, EventArgs.Empty); }
    }

    private void UpdateText()
    {
        IReadOnlyList<string> selected = Selected;
        // Example: "Alpha, Bravo, Charlie" is 21 characters, so the box shows "3 selected"; the
        // tooltip still lists every value.
        string text = selected.Count == 0 ? AllText : string.Join(", ", selected);
        if (text.Length > 20) text = $"{selected.Count} selected";
        Text = text + "  ▾";
        _tip.SetToolTip(this, selected.Count == 0 ? "All (click to choose)" : string.Join(", ", selected));
    }

    private void ShowList()
    {
        // 18 pixels per item plus 6, for at least one item and at most 320; at least 220 wide.
        // Example: 5 items give 96, while 20 items give 366, capped at 320.
        var size = new Size(Math.Max(Width, 220), Math.Min(Math.Max(1, _list.Items.Count) * 18 + 6, 320));
        _list.Size = size;
        _host.Size = size;
        // Opens just below the button, at its left edge.
        _drop.Show(this, new Point(0, Height));
    }

    protected override void Dispose(bool disposing)
    {
        // The dropdown, list and tooltip are not in the button's Controls collection, so they are
        // disposed here.
        if (disposing)
        {
            _drop.Dispose();
            _list.Dispose();
            _tip.Dispose();
        }
        base.Dispose(disposing);
    }
}
