using SQLParity.Core.Config;
using SQLParity.Core.Engine;
using SQLParity.Core.Models;
using SQLParity.Core.Reporting;

namespace SQLParity.UI;

/// <summary>
/// The tray app's status window: the differences found by the last check, one row
/// per issue and one column per server. In Report only mode nothing can be changed;
/// in Manual mode a choice is made per row and carried out with Go. The header and
/// the notice under it always say what the list describes.
/// </summary>
internal sealed class StatusPanel : UserControl
{
    private const string All = "All";
    private static readonly string[] ShowChoices =
        [All, "Fixable", "Not fixable", "Applied OK", "Apply failed", "Missing", "Different", "Extra", "Conflict", "Errors"];

    private readonly System.Windows.Forms.FlowLayoutPanel _choiceBody;
    /// <summary>
    /// One issue per row, with one column per server. Built at runtime because the
    /// number of columns is only known once a check has run.
    /// </summary>
    private readonly DataGridView _grid;
    private readonly SplitContainer _split;
    private readonly Label _header;
    private readonly MultiSelectBox _show;
    private readonly MultiSelectBox _groupFilter;
    private readonly MultiSelectBox _typeFilter;
    private readonly TextBox _search;
    private readonly Label _count;
    private readonly TextBox _detail;
    private readonly Button _checkNow;
    private readonly Button _apply = new() { Text = "Apply ALL fixes..." };
    private readonly Button _copyScript = new() { Text = "Copy fix script" };
    private readonly Label _notice;
    private readonly ProgressBar _progress;
    private readonly System.Windows.Forms.Timer _busyTimer;
    private bool _busy;
    private readonly Panel _modeBar;
    private readonly Label _modeText;
    private readonly LinkLabel _modeChange;
    private readonly ToolTip _tips = new();
    private ApplyMode? _mode;
    private bool _canChange;
    private Action<IReadOnlyList<string>> _recheck = _ => { };

    /// <summary>Raised after 'never report' choices were saved to the settings.</summary>
    public event Action? ExceptionsSaved;

    private RunResult? _run;
    private List<Row> _all = [];
    private List<Row> _rows = [];
    private bool _filling;
    private bool _splitInit;
    private DateTime _groupsStamp = DateTime.MinValue;
    /// <summary>The choice made per issue, keyed by issue key.</summary>
    private readonly Dictionary<string, RowPlan> _plan = new(StringComparer.Ordinal);
    private readonly Panel _planBar = new()
    {
        Dock = DockStyle.Bottom, Height = 42, Padding = new Padding(4, 5, 4, 5),
        BackColor = System.Drawing.Color.FromArgb(236, 242, 250),
    };
    private readonly Label _planText = new()
    {
        Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, AutoEllipsis = true,
        Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold),
    };
    private readonly Button _planGo = new() { Text = "Review and Go...", AutoSize = true, Dock = DockStyle.Right, Enabled = false };
    private readonly Button _planClear = new() { Text = "Clear plan", AutoSize = true, Dock = DockStyle.Right, Enabled = false };
    private Action<IReadOnlyList<ApplyTarget>> _applyMany = _ => { };
    /// <summary>Plans left behind by rows that are no longer in the list.</summary>
    private int _planDropped;
    /// <summary>Rows whose plan was preset rather than chosen by the person.</summary>
    private readonly HashSet<string> _defaulted = new(StringComparer.Ordinal);
    /// <summary>Rows the person explicitly left without a plan, so no preset is put back on them.</summary>
    private readonly HashSet<string> _declined = new(StringComparer.Ordinal);
    /// <summary>
    /// Column positions after the server columns: Your choice, Result, Last seen
    /// and Last used.
    /// </summary>
    private int ColPlan => 2 + _servers.Count;
    private int ColResult => ColPlan + 1;
    private int ColSeen => ColPlan + 2;
    private int ColUsed => ColPlan + 3;
    // The servers that currently have a column in the grid, in column order.
    private List<string> _servers = [];
    private List<string> _allServers = [];

    // The "What to do" tab. The list stays just the list; every choice for a
    // row is made on the tab, not in a column of the grid.
    private readonly DataGridView _cmp = new();
    private readonly Label _cmpHead = new();
    private Dictionary<string, ObjectView> _baseViews = new(StringComparer.Ordinal);
    private List<Row> _choiceRows = [];
    private List<string> _targetServers = [];
    private bool _loadingChoice;

    // Which server each issue is compared against when the person chose one
    // other than the one the check used.
    private readonly Dictionary<string, string> _refOverride = new(StringComparer.Ordinal);

    // The rows the person chose the reference for themselves, as opposed to rows
    // that kept the one the check chose. Going back to automatic reverts only these.
    private readonly HashSet<string> _refExplicit = new(StringComparer.Ordinal);
    private readonly Label _nextRun = new()
    {
        AutoSize = true, ForeColor = System.Drawing.SystemColors.GrayText, Margin = new Padding(14, 8, 0, 0),
    };

    public StatusPanel(Action<IReadOnlyList<string>?> check, Action<ApplyTarget?> apply,
        Action openReport,
        Action<IReadOnlyList<ApplyTarget>> applyMany)
    {
        Dock = DockStyle.Fill;

        _header = new Label { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(4, 8, 4, 4),
            Font = new System.Drawing.Font((System.Drawing.SystemFonts.MessageBoxFont ?? Font), System.Drawing.FontStyle.Bold) };

        // Filters: what to show, the group, the type and a text search.
        var filterRow = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true,
            Padding = new Padding(2, 0, 2, 4) };
        _show = new MultiSelectBox { Width = 130 };
        // "All" is left out; selecting nothing means everything passes the filter.
        _show.SetItems(ShowChoices.Skip(1));
        _groupFilter = new MultiSelectBox { Width = 150 };
        _typeFilter = new MultiSelectBox { Width = 130 };
        _search = new TextBox { Width = 170, PlaceholderText = "Search name or server" };
        _count = new Label { AutoSize = true, ForeColor = System.Drawing.SystemColors.GrayText,
            Margin = new Padding(4, 8, 0, 0) };
        var clear = new Button { Text = "Clear", AutoSize = true, Margin = new Padding(0, 1, 6, 0) };
        clear.Click += (_, _) => { _show.Clear(); _groupFilter.Clear(); _typeFilter.Clear(); _search.Text = ""; };
        _checkNow = new Button { Text = "Check now", AutoSize = true, Margin = new Padding(30, 1, 0, 0) };
        filterRow.Controls.AddRange([
            Labelled("Show", _show), Labelled("Group", _groupFilter), Labelled("Type", _typeFilter),
            Labelled("Search", _search), clear, _count, _checkNow, _nextRun]);
        _show.SelectionChanged += (_, _) => ApplyFilter();
        _groupFilter.SelectionChanged += (_, _) => ApplyFilter();
        _typeFilter.SelectionChanged += (_, _) => ApplyFilter();
        _search.TextChanged += (_, _) => ApplyFilter();

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft,
            Height = 44, Padding = new Padding(4) };
        var openHtml = new Button { Text = "Open HTML report", AutoSize = true };
        openHtml.Click += (_, _) => openReport();
        // An empty group selection is passed as null, which requests a check of every group.
        _checkNow.Click += (_, _) => { check(SelectedGroups() is { Count: > 0 } g ? g : null); AfterRequest(); };
        _apply.AutoSize = true;
        _apply.Click += (_, _) => { apply(null); AfterRequest(); };
        _copyScript.AutoSize = true;
        _copyScript.Click += async (_, _) => await CopyFixScriptAsync();
        _recheck = check;
        buttons.Controls.AddRange([openHtml, _copyScript, _apply]);

        // Built in code, not the Designer: the grid's columns depend on the servers of
        // the last report, so they cannot be laid out ahead of time.
        _grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false,
            AllowUserToDeleteRows = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = true, RowHeadersVisible = false,
            // Fill distributes the width by FillWeight. Colour comes from the
            // cells, set in FillRow.
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            BackgroundColor = System.Drawing.SystemColors.Window };
        BuildColumns([]);
        HookPlanGrid();
        _grid.SelectionChanged += (_, _) => { if (!_filling) { ShowDetail(); LoadChoice(); UpdateButtons(); } };
        _grid.CurrentCellChanged += (_, _) => { if (!_filling) ShowDetail(); };

        _detail = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true,
            ScrollBars = ScrollBars.Vertical, WordWrap = true,
            Font = new System.Drawing.Font("Consolas", 9F) };

        _choiceBody = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown,
            WrapContents = false, AutoScroll = true, Padding = new Padding(8, 4, 8, 4) };
        _choiceHead = new Label { AutoSize = true, MaximumSize = new System.Drawing.Size(900, 0),
            Margin = new Padding(0, 0, 0, 6) };
        _rbCopy = new RadioButton { AutoSize = true, Margin = new Padding(0, 4, 0, 2) };
        _copyBox = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true,
            Margin = new Padding(24, 0, 0, 4),
        };
        _copyFrom = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
        _copyToLabel = new Label { Text = "Put it on / make it the same on these servers (untick the ones to leave alone):",
            AutoSize = true, Margin = new Padding(0, 4, 0, 2) };
        _copyTargets = new CheckedListBox { CheckOnClick = true, Width = 520, IntegralHeight = false,
            BorderStyle = BorderStyle.FixedSingle };
        _neverOnLeft = new CheckBox { Text = "...and stop reporting it as missing on the unticked servers that don't have it",
            AutoSize = true, Margin = new Padding(0, 4, 0, 0) };
        _rbDelete = new RadioButton { AutoSize = true, Margin = new Padding(0, 6, 0, 2),
            Text = "Delete it from every server that has it (asks for administrator approval)" };
        _rbNever = new RadioButton { AutoSize = true, Margin = new Padding(0, 4, 0, 2),
            Text = "Never report it as missing (kept in the settings; you can undo that on the Groups tab)" };
        _rbNone = new RadioButton { AutoSize = true, Margin = new Padding(0, 4, 0, 2),
            Text = "Do nothing about it for now" };
        _refBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
        _refAuto = new Button { Text = "Back to automatic", AutoSize = true, Margin = new Padding(8, 0, 0, 0) };
        _refHint = new Label { AutoSize = true, MaximumSize = new System.Drawing.Size(900, 0),
            ForeColor = System.Drawing.SystemColors.GrayText, Margin = new Padding(0, 0, 0, 8) };

        // The list above, the tabs about the selected row below.
        _split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal,
            FixedPanel = FixedPanel.Panel2, SplitterWidth = 7, Panel1MinSize = 100, Panel2MinSize = 50 };
        _split.Panel1.Controls.Add(_grid);
        var tabs = new TabControl { Dock = DockStyle.Fill };
        tabs.TabPages.AddRange([BuildChoiceTab(), BuildCompareTab(), new TabPage("Details && script") { Controls = { _detail } }]);
        _split.Panel2.Controls.Add(tabs);
        _split.Layout += (_, _) => InitSplit();

        BuildPlanBar(applyMany);

        Controls.Add(_split);
        Controls.Add(_planBar);
        Controls.Add(buttons);
        Controls.Add(filterRow);
        _notice = new Label { Dock = DockStyle.Top, AutoSize = true, MaximumSize = new System.Drawing.Size(880, 0),
            Padding = new Padding(4, 0, 4, 6), Visible = false };
        Controls.Add(_notice);
        _progress = new ProgressBar { Dock = DockStyle.Top, Style = ProgressBarStyle.Marquee,
            MarqueeAnimationSpeed = 30, Height = 6, Visible = false };
        Controls.Add(_progress);
        Controls.Add(_header);
        // The notice keeps at least 200 pixels to wrap in, so a narrow window does not squeeze it
        // to nothing.
        SizeChanged += (_, _) => _notice.MaximumSize = new System.Drawing.Size(
            Math.Max(200, ClientSize.Width - 8), 0);
        _busyTimer = new System.Windows.Forms.Timer { Interval = 1500 };
        // While busy, the report is re-read every 1.5 seconds until the service finishes the
        // check.
        _busyTimer.Tick += (_, _) => Reload();

        // How this machine runs, with a way to change it.
        _modeBar = new Panel { Dock = DockStyle.Top, Height = 40 };
        _modeText = new Label { Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
            Padding = new Padding(10, 0, 0, 0), AutoEllipsis = true,
            Font = new System.Drawing.Font((System.Drawing.SystemFonts.MessageBoxFont ?? Font), System.Drawing.FontStyle.Bold) };
        _modeChange = new LinkLabel { Dock = DockStyle.Right, AutoSize = false, Width = 90, Text = "Change...",
            TextAlign = System.Drawing.ContentAlignment.MiddleCenter };
        _modeChange.LinkClicked += (_, _) => ChangeModeRequested?.Invoke();
        _modeBar.Controls.Add(_modeText);
        _modeBar.Controls.Add(_modeChange);
        Controls.Add(_modeBar);
        RefreshMode();

        static Control Labelled(string text, Control c)
        {
            var p = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(2, 0, 10, 0) };
            p.Controls.Add(new Label { Text = text, AutoSize = true, Margin = new Padding(0, 6, 4, 0) });
            c.Margin = new Padding(0, 2, 0, 0);
            p.Controls.Add(c);
            return p;
        }
    }

    private Label _choiceHead = null!;
    private RadioButton _rbCopy = null!;
    private RadioButton _rbDelete = null!;
    private RadioButton _rbNever = null!;
    private RadioButton _rbNone = null!;
    private ComboBox _refBox = null!;
    private Button _refAuto = null!;
    private Label _refHint = null!;
    private FlowLayoutPanel _copyBox = null!;
    private ComboBox _copyFrom = null!;
    private Label _copyToLabel = null!;
    private CheckedListBox _copyTargets = null!;
    private CheckBox _neverOnLeft = null!;

    /// <summary>
    /// The "What to do" tab: for the selected row - copy / never report / delete /
    /// nothing, with the copy direction and the targets - in one ordinary panel
    /// instead of an editor inside a cell. The copy destination is a list of every
    /// server one scrolls; the rest are radio buttons.
    /// </summary>
    private TabPage BuildChoiceTab()
    {
        _copyBox.Controls.Add(Line("Copy it from:", _copyFrom));
        _copyBox.Controls.Add(_copyToLabel);
        _copyBox.Controls.Add(_copyTargets);
        _copyBox.Controls.Add(_neverOnLeft);

        var refRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
        refRow.Controls.Add(new Label
        {
            Text = "Compare the servers against:",
            AutoSize = true, Margin = new Padding(0, 6, 6, 0),
        });
        refRow.Controls.Add(_refBox);
        refRow.Controls.Add(_refAuto);
        _refBox.SelectionChangeCommitted += (_, _) =>
        {
            if (_refBox.SelectedItem is string server) SetReference(_choiceRows, server);
        };
        _refAuto.Click += (_, _) => SetReference(_choiceRows, null);

        _choiceBody.Controls.AddRange(
        [
            _choiceHead,
            refRow,
            _refHint,
            _rbCopy, _copyBox,
            _rbNone, _rbNever, _rbDelete,
        ]);

        // Every change of the choice is applied at once; there is no Apply
        // button to forget, and switching rows never writes anything.
        foreach (var rb in new[] { _rbCopy, _rbDelete, _rbNever, _rbNone })
        {
            rb.CheckedChanged += (_, _) =>
            {
                if (!rb.Checked) return;
                // Copy settings apply to one row only; with several selected the copy box stays
                // off, and each row copies from its own source.
                _copyBox.Enabled = _rbCopy.Checked && _choiceRows.Count == 1;
                ApplyChoice();
            };
        }
        _copyFrom.SelectedIndexChanged += (_, _) =>
        {
            // The target list and source belong to a single row, so with several rows selected a
            // source change is ignored.
            if (_loadingChoice || _choiceRows.Count != 1) return;
            if (_choiceRows[0].View is { } v && _copyFrom.SelectedItem is string src)
            {
                // A new source rebuilds the targets with the default ticks, because servers marked
                // the same against the old source may differ from the new one.
                PopulateTargets(v, src, null);
                ApplyChoice();
            }
        };
        _copyTargets.ItemCheck += (_, _) =>
        {
            if (_loadingChoice) return;
            // ItemCheck fires before the item's state has updated; commit on the
            // next turn of the UI loop so the read is after the change.
            BeginInvoke(new Action(ApplyChoice));
        };
        // This has no _loadingChoice guard, but ApplyChoice checks the flag itself, so setting the
        // box during LoadChoice stores nothing.
        _neverOnLeft.CheckedChanged += (_, _) => ApplyChoice();

        static Control Line(string text, Control c)
        {
            var p = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
            p.Controls.Add(new Label { Text = text, AutoSize = true, Margin = new Padding(0, 6, 6, 0) });
            p.Controls.Add(c);
            return p;
        }

        var tab = new TabPage("What to do");
        tab.Controls.Add(_choiceBody);
        LoadChoice();
        return tab;
    }

    /// <summary>
    /// An issue as the window presents it: compared against the reference the
    /// person chose for it, if any, otherwise against the one the check used.
    /// </summary>
    private ObjectView Effective(ObjectView v) =>
        _refOverride.TryGetValue(v.Key, out var server) ? v.WithReference(server) : v;

    /// <summary>
    /// Make <paramref name="server"/> the reference for the selected issues, or
    /// go back to the check's own choice with null. The reference decides which
    /// servers show as missing or different and where Copy starts from.
    /// </summary>
    private void SetReference(IReadOnlyList<Row> rows, string? server)
    {
        var names = rows.Where(r => r.View is not null).Select(r => r.Key)
            .ToHashSet(StringComparer.Ordinal);
        foreach (var key in names)
        {
            if (!_baseViews.TryGetValue(key, out var v)) continue;
            if (server is null)
            {
                _refOverride.Remove(key);
                _refExplicit.Remove(key);
                continue;
            }
            // Only a server the object was checked on, and could be read from,
            // can be its reference.
            if (v.Servers.All(s => !s.Equals(server, StringComparison.OrdinalIgnoreCase))
                || v.StateOf(server) == CellState.NotRead)
                continue;
            _refExplicit.Add(key);
            // Picking the check's own reference drops the override but keeps the row as explicit,
            // so Back to automatic still has something to revert and presets treat it as chosen.
            if (server.Equals(v.OriginalReference, StringComparison.OrdinalIgnoreCase)) _refOverride.Remove(key);
            else _refOverride[key] = server;
        }
        // Re-derive the rows from the same check results: the grid, the counts,
        // the comparison and the plan all follow, and nothing is fetched again.
        _all = _all.Select(r => r.View is null || !_baseViews.TryGetValue(r.Key, out var v)
            ? r : r with { View = Effective(v) }).ToList();
        ApplyDefaultPlans();
        ApplyFilter();
        // Select the rows whose reference was just set.
        _grid.ClearSelection();
        // The filter rebuild selects only one row, so every row that was just changed is selected
        // again here.
        foreach (DataGridViewRow gr in _grid.Rows)
            if (gr.Tag is Row r && names.Contains(r.Key)) gr.Selected = true;
    }

    /// <summary>True when the server has the object, the same or different.</summary>
    private static bool Has(CellState s) => s is CellState.Present or CellState.Different;

    /// <summary>What a replica holds for an object, as a plain phrase.</summary>
    private static string StateWords(ObjectView v, string server)
    {
        return v.StateOf(server) switch
        {
            CellState.Present when v.Items.Any(i =>
                    i.Kind == DriftKind.Extra
                    && i.TargetReplica.Equals(server, StringComparison.OrdinalIgnoreCase))
                || server.Equals(v.Reference, StringComparison.OrdinalIgnoreCase) => "has it",
            CellState.Present => "has it (same)",
            CellState.Absent => "does not have it",
            CellState.Different => "has it, but different",
            CellState.Conflict => "has the name, but it is a different thing (fix by hand)",
            _ => "could not be read",
        };
    }

    /// <summary>"Copy from" starts out as the group's own reference, or whichever server has it.</summary>
    private static string? SourceFor(ObjectView v)
    {
        // When the reference itself lacks the object, the first server holding it is the source;
        // if none holds it the result is null and no Copy is offered.
        if (!Has(v.StateOf(v.Reference)))
            return v.Servers.FirstOrDefault(s => Has(v.StateOf(s)));
        return v.Reference;
    }

    /// <summary>
    /// Fill the target list with one row per server that could be given the object:
    /// every server that is not the copy source, not compare-only, and could be read.
    /// Ticked items are the ones to apply; ticked for a server that is already the
    /// same, nothing is done for that server.
    /// </summary>
    private void PopulateTargets(ObjectView v, string? winner, Func<string, bool?>? ticked)
    {
        // The previous flag is put back at the end, since LoadChoice calls this while it is
        // already loading and must not lose its own guard.
        var was = _loadingChoice;
        _loadingChoice = true;
        _targetServers = v.Servers
            .Where(s => !s.Equals(winner, StringComparison.OrdinalIgnoreCase)
                && !v.IsCompareOnly(s)
                && v.StateOf(s) is CellState.Present or CellState.Absent or CellState.Different)
            .ToList();
        _copyTargets.Items.Clear();
        // When the source itself is different from the reference, even servers that are the same
        // still differ from the source, so they are ticked as well.
        var sourceIsChanged = v.StateOf(winner) == CellState.Different;
        foreach (var s in _targetServers)
        {
            var st = v.StateOf(s);
            var differs = st is CellState.Absent or CellState.Different || sourceIsChanged;
            var label = st switch
            {
                CellState.Absent => s + "   (does not have it: it will be created)",
                CellState.Different => s + "   (has it, but different: it will be changed)",
                _ => differs ? s + "   (has it: it will be changed to match " + winner + ")"
                             : s + "   (already the same)",
            };
            // A stored Copy passes false for each server it leaves out and null elsewhere, so
            // those stay unticked and the rest use the default of ticking servers that differ.
            _copyTargets.Items.Add(label, isChecked: ticked?.Invoke(s) ?? differs);
        }
        // About 17 pixels per item plus 6 for the border: 4 servers give 74, and an empty list
        // keeps 24.
        _copyTargets.Height = Math.Max(24, _copyTargets.Items.Count * 17 + 6);
        _loadingChoice = was;
    }

    /// <summary>Show the choices for the selected issues. With one selected, also that issue's state per server.</summary>
    private void LoadChoice()
    {
        _loadingChoice = true;
        try
        {
            _choiceRows = SelectedRows().Where(r => r.View is not null).ToList();
            var many = _choiceRows.Count > 1;
            _copyBox.Visible = _choiceRows.Count == 1;
            // All radio buttons are cleared first so setting one later always raises
            // CheckedChanged; _loadingChoice keeps that from storing anything.
            foreach (var rb in new[] { _rbCopy, _rbDelete, _rbNever, _rbNone })
                rb.Checked = false;

            if (_choiceRows.Count == 0)
            {
                _choiceHead.Text = SelectedRow() is { View: null } er
                    ? "This is an error of the check in group " + er.Group + ", not a difference. Read it on the Details tab."
                    : "Select a row in the list above, then say here what should happen to it. Ctrl/Shift-click selects several rows to give them all the same answer.";
                _rbCopy.Visible = _rbNever.Visible = _rbNone.Visible = _rbDelete.Visible = false;
                _refBox.Items.Clear();
                _refAuto.Enabled = _refBox.Enabled = false;
                _refHint.Text = "";
                return;
            }
            _rbCopy.Visible = _rbNever.Visible = _rbNone.Visible = _rbDelete.Visible = true;
            LoadReferenceBox(_choiceRows);

            if (many)
            {
                _choiceHead.Text = $"{_choiceRows.Count} rows selected. Choose one answer for all of them:";
                _rbCopy.Text = "Copy each one to the servers that don't have it (from the reference server, or from the first server that has it)";
                // With several rows, an answer stays possible if any one row allows it; rows that
                // don't are left alone by ApplyChoice.
                _rbDelete.Enabled = _choiceRows.Any(r => ObjectKinds.CanDelete(r.View!.ObjectType) && r.View.Servers.Any(r.View.ExistsOn));
                _rbNever.Enabled = _choiceRows.Any(r => r.View!.IgnorableServers.Any());
                _rbCopy.Enabled = _choiceRows.Any(r => !r.View!.InfoOnly && SourceFor(r.View!) is not null);
                return;
            }

            var row = _choiceRows[0];
            var v = row.View!;
            _plan.TryGetValue(row.Key, out var p0);
            var plan = p0 ?? RowPlan.None;
            var lines = new List<string> { v.ObjectType + " '" + v.Name + "':" };
            lines.AddRange(v.Servers.Select(s =>
                $"   {s}{(s.Equals(v.Reference, StringComparison.OrdinalIgnoreCase) ? " (reference)" : "")}{(v.IsCompareOnly(s) ? " [compare only here: never changed]" : "")} " + StateWords(v, s)));
            _choiceHead.Text = string.Join(Environment.NewLine, lines);

            var holding = v.Servers.Where(s => Has(v.StateOf(s))).ToList();
            _copyFrom.Items.Clear();
            _copyFrom.Items.AddRange(holding.Cast<object>().ToArray());
            // A stored Copy keeps its own source while that server still has the
            // object; otherwise the group's reference, or the first server that has it.
            var src = plan.Mode == PlanMode.Like && plan.Winner is { } winner
                        && holding.Contains(winner, StringComparer.OrdinalIgnoreCase)
                ? holding.First(h => h.Equals(winner, StringComparison.OrdinalIgnoreCase))
                : SourceFor(v);
            if (src is not null) _copyFrom.SelectedItem = src;
            if (src is not null) PopulateTargets(v, src, plan.Mode == PlanMode.Like
                ? s => plan.LeaveOf(s) is null ? null : false
                : null);
            else { _copyTargets.Items.Clear(); _targetServers = []; }
            _neverOnLeft.Checked = plan.Mode == PlanMode.Like && (plan.Leave?.Values.Contains(LeaveKind.Never) ?? false);

            var infoOnly = v.InfoOnly;
            var isCfg = ObjectKinds.IsConfig(v.ObjectType);
            var canIgnore = ObjectKinds.CanIgnoreDifference(v.ObjectType);
            _rbCopy.Text = isCfg
                ? "Set this server setting on the other servers to the value of the server chosen below (changes their configuration)"
                : holding.Count > 0 ? "Copy it to the other servers, so they all have the same"
                : "Copy it (no server has it)";
            _rbNever.Text = canIgnore
                ? "Never report this difference on the servers where it differs (it is meant to be that way; you can undo that on the Groups tab)"
                : "Never report it as missing (kept in the settings; you can undo that on the Groups tab)";
            _rbCopy.Visible = _copyBox.Visible = !infoOnly;
            _rbDelete.Visible = ObjectKinds.CanDelete(v.ObjectType);
            _rbCopy.Enabled = !infoOnly && src is not null && _targetServers.Count > 0;
            _rbDelete.Enabled = ObjectKinds.CanDelete(v.ObjectType) && v.Servers.Any(s => v.ExistsOn(s) && !v.IsCompareOnly(s));
            _rbNever.Enabled = v.IgnorableServers.Any();

            // A chosen Copy only counts once its source is still a server that
            // has the object.
            var copy = plan.Mode == PlanMode.Like && src is not null && _rbCopy.Enabled;
            _rbCopy.Checked = copy;
            _rbDelete.Checked = plan.Mode == PlanMode.RemoveAll;
            _rbNever.Checked = plan.Mode == PlanMode.NeverReport;
            _rbNone.Checked = !copy && !_rbDelete.Checked && !_rbNever.Checked;
            _copyBox.Enabled = _rbCopy.Checked;
        }
        finally { _loadingChoice = false; }
    }

    /// <summary>Fill the reference box with the servers every selected issue can choose between: those of the first issue also held by all the others and readable on each.</summary>
    private void LoadReferenceBox(List<Row> rows)
    {
        // The first row's servers are the candidates; one missing or unreadable on any other row
        // is left out, so a pick is valid for every selected row.
        var common = rows[0].View!.Servers
            .Where(s => rows.All(r => r.View!.Servers.Any(x => x.Equals(s, StringComparison.OrdinalIgnoreCase))
                && r.View!.StateOf(s) != CellState.NotRead))
            .ToList();
        _refBox.Items.Clear();
        _refBox.Items.AddRange(common.Cast<object>().ToArray());
        // Several rows can be compared against different references; the box
        // then shows none.
        var names = rows.Select(r => r.View!.Reference)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Several rows with different references show no selection, since -1 is the empty state of
        // the box.
        _refBox.SelectedIndex = names.Count == 1
            ? common.FindIndex(s => s.Equals(names[0], StringComparison.OrdinalIgnoreCase)) : -1;
        // With one choice or none there is nothing to pick, so the box stays off.
        _refBox.Enabled = common.Count > 1;
        // Per row: a selection can mix rows corrected by the person and rows
        // that kept the check's own choice, and the reset reverts only the former.
        var chosen = rows.Count(r => _refExplicit.Contains(r.Key));
        _refAuto.Enabled = chosen > 0;
        _refHint.Text = rows.Count == 1
            ? (chosen > 0
                ? "Chosen by you for this row" + (_refOverride.ContainsKey(rows[0].Key)
                    ? " (the check used " + rows[0].View!.OriginalReference + "). "
                    : ". ")
                : "Chosen automatically (a server that is an availability group primary, otherwise the first one listed). ")
              + "It decides which servers show as missing or different, and where Copy starts from. "
              + "(Clicking a server's cell in the list does the same.)"
            : (chosen > 0 ? $"{chosen} of these {rows.Count} rows have a reference chosen by you. " : "")
              + "Picking a server sets it for all the selected rows.";
    }

    /// <summary>
    /// Store the choice for the shown issues. With one issue this is the whole
    /// plan for that issue; with several, the same choice for each that allows it.
    /// </summary>
    private void ApplyChoice()
    {
        if (_loadingChoice || _choiceRows.Count == 0) return;
        // A change that only unchecks a button, during a reload for instance, leaves none checked
        // and stores nothing.
        if (!_rbCopy.Checked && !_rbDelete.Checked && !_rbNever.Checked && !_rbNone.Checked) return;
        if (_choiceRows.Count > 1)
        {
            SetPlans(_choiceRows, r =>
            {
                var v = r.View!;
                if (_rbCopy.Checked) return v.InfoOnly || SourceFor(v) is null ? null : RowPlan.Like(SourceFor(v)!);
                if (_rbDelete.Checked) return !ObjectKinds.CanDelete(v.ObjectType) || !v.Servers.Any(v.ExistsOn) ? null : new RowPlan(PlanMode.RemoveAll);
                if (_rbNever.Checked) return !v.IgnorableServers.Any() ? null : new RowPlan(PlanMode.NeverReport);
                return RowPlan.None;
            });
            return;
        }

        var row0 = _choiceRows[0];
        var v0 = row0.View!;
        var leaveNever = _neverOnLeft.Checked;
        // Unticked targets go into the plan as leave entries; with the box set, one that lacks the
        // object is marked never report and one that has it is left as is.
        if (_rbCopy.Checked && _copyFrom.SelectedItem is string winner)
        {
            var sel = new Dictionary<string, LeaveKind>();
            // The target list and _targetServers are filled in the same order, so index i names
            // the same server in both.
            for (var i = 0; i < _targetServers.Count; i++)
                if (!_copyTargets.GetItemChecked(i))
                    sel[_targetServers[i]] =
                        leaveNever && v0.StateOf(_targetServers[i]) == CellState.Absent
                            ? LeaveKind.Never
                            : LeaveKind.Skip;
            var plan = RowPlan.Like(winner);
            foreach (var kv in sel) plan = plan.WithLeave(kv.Key, kv.Value);
            SetPlans([row0], _ => plan);
            return;
        }

        var p = _rbDelete.Checked
            ? new RowPlan(PlanMode.RemoveAll)
            : _rbNever.Checked
                ? new RowPlan(PlanMode.NeverReport)
                : RowPlan.None;
        SetPlans([row0], _ => p);
    }

    /// <summary>The actions a plan would carry out on the servers, for the Your choice column.</summary>
    private static string DescribePlan(IReadOnlyList<PlanAction> actions)
        => string.Join("; ", actions.Select(a => a.Kind switch
        {
            PlanActionKind.CopyFrom => "Copy from " + a.From + " to " + string.Join(", ", a.Servers),
            PlanActionKind.Remove when a.Servers.Count == 0 => "Delete from every server that has it",
            PlanActionKind.Remove => "Delete from " + string.Join(", ", a.Servers),
            _ => "Never report on " + string.Join(", ", a.Servers),
        }));

    /// <summary>Raised when the person asks to change how it runs.</summary>
    public event Action? ChangeModeRequested;

    /// <summary>
    /// Shows how this machine runs, with a way to change it.
    /// </summary>
    private void RefreshMode()
    {
        SQLParitySettings? settings = null;
        try { settings = SettingsLoader.Load(); }
        // A missing or unreadable file leaves the mode unknown.
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or InvalidDataException or UnauthorizedAccessException) { }

        _mode = settings?.ApplyMode;
        // Only Manual allows changes; an unreadable mode turns them off just as Report only does.
        _canChange = _mode == ApplyMode.Manual;
        var (back, fore, text) = _mode switch
        {
            ApplyMode.ReportOnly => (
                System.Drawing.Color.FromArgb(0xDE, 0xF1, 0xE4), System.Drawing.Color.FromArgb(0x0E, 0x5A, 0x2D),
                "REPORT ONLY: SQLParity only looks. It never changes a server; choices and Go are turned off."),
            ApplyMode.Manual => (
                System.Drawing.Color.FromArgb(0xFF, 0xEE, 0xC8), System.Drawing.Color.FromArgb(0x6E, 0x41, 0x00),
                "MANUAL: nothing changes until you choose what to do on the rows and click Go. SQLParity fixes nothing by itself."),
            _ => (
                System.Drawing.Color.FromArgb(0xE6, 0xE6, 0xE6), System.Drawing.Color.FromArgb(0x3C, 0x3C, 0x3C),
                "HOW IT RUNS: could not be read from the settings."),
        };
        _modeBar.BackColor = _modeText.BackColor = back;
        _modeText.ForeColor = fore;
        _modeChange.BackColor = back;
        _modeChange.LinkColor = _modeChange.ActiveLinkColor = fore;
        _modeText.Text = text;

        _tips.SetToolTip(_apply, _mode == ApplyMode.ReportOnly
            ? "Turned off because 'How it runs' is Report only. Use Change... above to allow it."
            : "");
        UpdateButtons();
    }

    /// <summary>
    /// Enables Apply only when changes are allowed, nothing is running and there
    /// is something to fix.
    /// </summary>
    private void UpdateButtons()
    {
        // Apply needs the mode to allow changes, nothing running, and a loaded report that has
        // something fixable.
        _apply.Enabled = _canChange && !_busy && _run is not null && _run.AutoFixableCount > 0;
        UpdatePlanBar();
    }

    /// <summary>Put the divider near the bottom once the window has its real height.</summary>
    private void InitSplit()
    {
        // Below 300 pixels the window has no real height yet; once it does, the lower panel is
        // given about 420 pixels, kept within both panels' minimum sizes.
        if (_splitInit || _split.Height < 300) return;
        _splitInit = true;
        var distance = _split.Height - 420 - _split.SplitterWidth;
        _split.SplitterDistance = Math.Clamp(distance, _split.Panel1MinSize,
            _split.Height - _split.Panel2MinSize - _split.SplitterWidth);
    }

    private static bool RequestPending()
        => File.Exists(Paths.CheckRequestFile) || File.Exists(Paths.ApplyRequestFile);

    private DateTime? _pendingSince;

    /// <summary>After asking for a check or an apply, refresh now and keep checking the status file until the service picks it up.</summary>
    private void AfterRequest()
    {
        // The time is recorded only when a request file exists, so a click that wrote no request
        // never keeps the window waiting.
        if (RequestPending()) _pendingSince = DateTime.UtcNow;
        Reload();
        // After the reload, a request file that is still there with no busy state means nothing
        // picked it up, so the person is told why nothing happens.
        if (RequestPending() && !_busy)
        {
            _notice.Text = AppMode.IsService
                ? "The SQLParity service is not responding, so nothing will run until it is started."
                : "SQLParity's checker is not responding, so nothing will run until you restart SQLParity.";
            _notice.Visible = true;
        }
    }

    /// <summary>
    /// True when the checker is visibly working on the request this window
    /// asked for. The service stamps the status file while it runs, so a fresh
    /// stamp means it exists and is busy.
    /// </summary>
    private bool ServiceIsChecking()
    {
        var s = StatusStore.Read();
        var age = s is null ? TimeSpan.MaxValue : DateTime.UtcNow - s.HeartbeatUtc;
        // A running flag with a heartbeat under 15 minutes old counts as busy even when this
        // window asked for nothing, so a long check started elsewhere still locks the list.
        if (s is not null && s.Running && age < TimeSpan.FromMinutes(15)) return true;
        // No checker has been seen recently: stop waiting rather than spinning
        // forever at a check nobody will ever pick up.
        if (s is null || age > TimeSpan.FromMinutes(3)) { _pendingSince = null; return false; }
        // The checker is alive but has not started the request yet.
        if (RequestPending()) return true;
        // The service is alive and not busy and no request file remains: it
        // finished (or ignored) that request. Unless this window asked for it and
        // the report it produced has not reached us yet, the busy state is stale.
        if (_pendingSince is not { } since) return false;
        var latest = StatusStore.ReadLatestReport();
        // The request counts as served once a report started at or after the request time is
        // stored, or the checker has beaten since then; either one ends the wait.
        if ((latest is not null && latest.StartedUtc >= since)
            || s.HeartbeatUtc > since)
        { _pendingSince = null; return false; }
        // Alive, idle and no request file, but no newer report yet: stay busy so the old report is
        // not shown as if it were the answer.
        return true;
    }

    /// <summary>Disable the check while the service is working, so the two never race over the files.</summary>
    private void EnterBusy()
    {
        if (!_busy)
        {
            _busy = true;
            // Nothing from the last run may be acted on while this one is on screen,
            // and the list must not still say what was found before it.
            _run = null;
            // The old rows and report are cleared on entering the busy state, so no plan or apply
            // can act on results a running check may overwrite.
            _all = [];
            _rows = [];
            // _filling is set while the rows are cleared, so the selection events do not refill
            // the detail and choice tabs from a list being emptied.
            _filling = true;
            _grid.Rows.Clear();
            _filling = false;
            _detail.Text = "";
            ShowCompare(null);
            _count.Text = "";
            _notice.Visible = false;
            _checkNow.Enabled = false;
            _copyScript.Enabled = false;
            _progress.Visible = true;
            _busyTimer.Start();
        }
        _header.Text = "Checking the servers... the results appear here when the check has finished. "
                       + "Nothing can be applied or removed until then, because the list may no longer be true.";
        _cmpHead.Text = "Check in progress...";
        UpdateButtons();
    }

    private void LeaveBusy()
    {
        _busy = false;
        _busyTimer.Stop();
        _progress.Visible = false;
        _checkNow.Enabled = true;
    }

    /// <summary>Re-reads the report so a window that is open on this tab stays current.</summary>
    public void ReloadIfVisible()
    {
        if (Visible) Reload();
    }

    /// <summary>The groups chosen in the Group box.</summary>
    private IReadOnlyList<string> SelectedGroups()
        => _groupFilter.Selected;

    private static List<string> ConfiguredGroupNames()
    {
        try { return SettingsLoader.Load().Groups.Select(g => g.Name).Where(n => !string.IsNullOrWhiteSpace(n)).ToList(); }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or InvalidDataException or UnauthorizedAccessException) { return []; }
    }

    /// <summary>The servers worth showing columns for: those of the selected groups, or all of them.</summary>
    private List<string> VisibleServers()
    {
        var picked = SelectedGroups();
        // No group chosen means every server from the report gets a column.
        if (picked.Count == 0) return _allServers;
        var names = new List<string>();
        foreach (var group in picked)
        {
            var before = names.Count;
            var g = _run?.Groups.FirstOrDefault(g => g.Name.Equals(group, StringComparison.OrdinalIgnoreCase));
            if (g is not null) names.AddRange(g.Replicas.Select(r => r.Name));
            // Every server an issue of the group was compared on gets a column too.
            foreach (var r in _all.Where(r => r.View is not null && r.Groups.Contains(group, StringComparer.OrdinalIgnoreCase)))
                names.AddRange(r.View!.Servers);
            // A group that adds no server from the report or its rows falls back to the members in
            // the settings, so it still gets columns before its first check.
            if (names.Count == before) // not checked yet: fall back to the configured servers
            {
                try { names.AddRange(SettingsLoader.Load().FindGroup(group)?.Members ?? []); }
                catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or InvalidDataException or UnauthorizedAccessException) { }
            }
        }
        var servers = names.Select(n => n.Trim()).Where(n => n.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        // If even the settings list nobody, all servers are shown rather than a grid with no
        // server columns.
        return servers.Count == 0 ? _allServers : servers;
    }

    private void EnsureColumns()
    {
        var wanted = VisibleServers();
        // Columns are rebuilt only when the server list changes, because rebuilding clears the
        // person's sort and widths.
        if (!wanted.SequenceEqual(_servers, StringComparer.OrdinalIgnoreCase)) BuildColumns(wanted);
    }

    /// <summary>Type and Name, one column per server, then Your choice, Result, Last seen and Last used.</summary>
    private void BuildColumns(List<string> servers)
    {
        _servers = servers;
        _grid.Columns.Clear();
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Type", FillWeight = 7 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Name", FillWeight = 16 });
        foreach (var server in servers)
            _grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = server,
                FillWeight = 15,
                ToolTipText = "Click a cell to compare this row against this server",
            });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Your choice", FillWeight = 14 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Result", FillWeight = 8 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Last seen", FillWeight = 13 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Last used", FillWeight = 12 });
        _grid.Columns[ColSeen].DefaultCellStyle.Format = "g";
    }

    private void UpdateNextRun()
    {
        var status = StatusStore.Read();
        if (status is null || !status.Licensed) { _nextRun.Text = ""; return; }
        if (status.Running) { _nextRun.Text = "Checking now..."; return; }
        if (status.NextRunUtc is not { } next) { _nextRun.Text = ""; return; }
        var left = next - DateTime.UtcNow;
        _nextRun.Text = left.TotalSeconds <= 0 ? "Next automatic check: any moment"
            : left.TotalMinutes < 1 ? "Next automatic check: in under a minute"
            : $"Next automatic check in {(left.TotalMinutes < 120 ? $"{Math.Ceiling(left.TotalMinutes):0} min" : $"{left.TotalHours:0.#} h")} ({next.ToLocalTime():t})";
    }

    /// <summary>The group list comes from the settings too, so a group that has not been checked yet is still something a check can be pinned to.</summary>
    private void RefreshGroupList()
    {
        // The settings file's own timestamp decides when the list has to be
        // filled again.
        var stamp = File.Exists(Paths.ConfigFile) ? File.GetLastWriteTimeUtc(Paths.ConfigFile) : DateTime.MinValue;
        // The list is refilled only when the settings file changes or the list is empty; _filling
        // keeps the refill from rebuilding the grid.
        if (stamp == _groupsStamp && _groupFilter.ItemCount > 0) return;
        _groupsStamp = stamp;
        var was = _filling;
        _filling = true;
        try { FillFilterList(_groupFilter, (_run?.Groups.Select(g => g.Name) ?? []).Concat(ConfiguredGroupNames())); }
        finally { _filling = was; }
    }

    /// <summary>Reload the last saved report. Safe to call repeatedly; does nothing visible before the first report exists.</summary>
    public void Reload()
    {
        UpdateNextRun();
        RefreshMode();
        RefreshGroupList();
        // While the service is working on a check, anything read now is the result
        // of the previous run - and an apply or a deletion acts on the result shown
        // here, so the list must not be usable until the new report is in place.
        if (ServiceIsChecking()) { EnterBusy(); return; }
        if (_busy) LeaveBusy();

        var report = StatusStore.ReadLatestReport();
        // The same report as the one on screen is not rebuilt, so the timer and the visible-tab
        // reload keep the selection and the plan as they are.
        if (report is not null && _run is not null && report.StartedUtc == _run.StartedUtc) return;
        _run = report;
        if (report is null)
        {
            _all = [];
            _rows = [];
            _grid.Rows.Clear();
            _header.Text = SettingsEditor.NeedsSetup
                ? "SQLParity isn't set up yet. Open the Servers tab and choose the servers to watch."
                : "No report yet. Use Check now.";
            _count.Text = "";
            _detail.Text = "";
            ShowCompare(null);
            UpdateButtons();
            _notice.Visible = false;
            _copyScript.Enabled = false;
            return;
        }

        var baseViews = ObjectView.Build(report);
        _baseViews = baseViews.ToDictionary(v => v.Key, StringComparer.Ordinal);
        // A chosen reference for an issue that is no longer reported is dropped.
        foreach (var k in _refOverride.Keys.Where(k => !_baseViews.ContainsKey(k)).ToList())
            _refOverride.Remove(k);
        _refExplicit.IntersectWith(_baseViews.Keys);
        // Overrides are applied after the stale ones are pruned, so every view in the list
        // reflects a reference that still exists.
        baseViews = baseViews.Select(Effective).ToList();
        var serverSet = report.Groups.SelectMany(g => g.Replicas.Select(r => r.Name))
            .Concat(baseViews.SelectMany(v => v.Servers))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        _allServers = serverSet;
        _all = [];
        foreach (var group in report.Groups)
            foreach (var err in group.Errors)
                _all.Add(new Row(null, err, group.Name));
        foreach (var v in baseViews)
            _all.Add(new Row(v, null, ""));
        // Pruning has to come before the presets: ApplyDefaultPlans checks _plan and _declined,
        // and stale keys would stop a preset or leave a plan for a vanished row.
        PrunePlan(); // a plan for a row that is gone is dropped, so Go never queues a fix for it

        ApplyDefaultPlans(); // after _all holds this check's rows
        // The filter lists are refilled with _filling set, so their SelectionChanged events do not
        // rebuild the grid halfway through the reload.
        _filling = true;
        FillFilterList(_groupFilter, report.Groups.Select(g => g.Name).Concat(ConfiguredGroupNames()));
        FillFilterList(_typeFilter, _all.Select(r => r.Type));
        _filling = false;

        _header.Text = Summary(report);
        _notice.Text = report.Message ?? "";
        _notice.Visible = !string.IsNullOrWhiteSpace(report.Message);
        _copyScript.Enabled = report.AutoFixableCount > 0;
        UpdateButtons();
        ApplyFilter();
        if (_all.Count == 0)
        {
            _detail.Text = "Everything in scope matches across the servers of each group.";
            ShowCompare(null);
            _cmpHead.Text = "Everything in scope matches across the servers of each group.";
        }
    }

    /// <summary>
    /// Counts the same way the email report does: an object that appears in more
    /// than one group is one issue, not one row.
    /// </summary>
    private static string Summary(RunResult run)
    {
        int total = run.AllItems.Count();
        var shown = run.AllItems.GroupBy(i => i.InstanceKey).Select(g => g.First()).ToList();
        var fixable = shown.Count(IsFixable);
        // Counts come from one item per instance key, so an object found through two groups on the
        // same servers counts once.
        var applied = shown.Count(i => i.Applied == ApplyStatus.Succeeded);
        var notFixable = shown.Where(i => !i.AutoFixable).ToList();
        var text = $"{shown.Count} difference(s)" + (total > shown.Count ? $" (found {total} times across groups on the same servers)" : "") + $": {fixable} fixable";
        if (applied > 0) text += $", {applied} applied";
        if (notFixable.Count > 0)
        {
            var kinds = string.Join(", ", notFixable.GroupBy(i => i.Kind).OrderBy(k => k.Key)
                .Select(k => $"{k.Count()} {k.Key.ToString().ToLowerInvariant()}"));
            text += $", {notFixable.Count} not auto-fixable ({kinds})";
        }
        // The largest count of any group, not the sum: groups over the same
        // servers hide the same objects.
        int suppressed = run.Groups.Count == 0 ? 0 : run.Groups.Max(g => g.ExceptedCount);
        return text + $"   |   {run.ErrorCount} error(s)" + (suppressed > 0 ? $"   |   {suppressed} hidden by \"never report\" (Groups tab)" : "")
            + $"   |   checked {run.FinishedUtc.ToLocalTime():g}";
    }

    /// <summary>Fixable and not already applied.</summary>
    private static bool IsFixable(DriftItem i) => i.AutoFixable && i.Applied != ApplyStatus.Succeeded;

    private static void FillFilterList(MultiSelectBox box, IEnumerable<string> values)
    {
        box.SetItems(values);
    }

    private bool Passes(Row r)
    {
        var show = _show.Selected;
        if (show is { Count: > 0 } && !show.Any(choice => choice switch
        {
            "Fixable" => r.Items.Any(IsFixable),
            "Not fixable" => r.Items.Any(i => !i.AutoFixable),
            "Applied OK" => r.Items.Any(i => i.Applied == ApplyStatus.Succeeded),
            "Apply failed" => r.Items.Any(i => i.Applied == ApplyStatus.Failed),
            "Missing" => r.Items.Any(i => i.Kind == DriftKind.Missing),
            "Different" => r.Items.Any(i => i.Kind == DriftKind.Different),
            "Extra" => r.Items.Any(i => i.Kind == DriftKind.Extra),
            "Conflict" => r.Items.Any(i => i.Kind == DriftKind.Conflict),
            "Errors" => r.View is null,
            _ => true,
        })) return false;
        var groups = _groupFilter.Selected;
        if (groups is { Count: > 0 } && !groups.Any(g => r.Groups.Contains(g, StringComparer.OrdinalIgnoreCase))) return false;
        var types = _typeFilter.Selected;
        if (types is { Count: > 0 } && !types.Contains(r.Type, StringComparer.OrdinalIgnoreCase)) return false;
        var text = _search.Text.Trim();
        return text.Length == 0 || r.Name.Contains(text, StringComparison.OrdinalIgnoreCase)
               || r.Problems.Contains(text, StringComparison.OrdinalIgnoreCase)
               || r.GroupsText.Contains(text, StringComparison.OrdinalIgnoreCase)
               || (r.Error?.Contains(text, StringComparison.OrdinalIgnoreCase) ?? false);
    }

    /// <summary>The grid is rebuilt from the issues on every change of a box, so the rebuild is guarded against re-entry.</summary>
    private void ApplyFilter()
    {
        if (_filling) return;
        _filling = true;
        try
        {
            // Rebuilding the rows resets the selection, so the selected row is
            // found again afterwards.
            var keep = SelectedRow()?.Key;
            EnsureColumns();
            _grid.Rows.Clear();
            _rows = _all.Where(Passes).ToList();
            foreach (var r in _rows)
            {
                // Each row gets one empty value per column first, and FillRow then sets them,
                // because the column count changes with the servers shown.
                var i = _grid.Rows.Add(new object[_grid.Columns.Count]);
                _grid.Rows[i].Tag = r;
                FillRow(_grid.Rows[i], r);
            }
            // A column the person sorted by stays sorted after a rebuild.
            var sorted = _grid.SortedColumn;
            if (sorted is not null)
                _grid.Sort(sorted, _grid.SortOrder == SortOrder.Descending
                    ? System.ComponentModel.ListSortDirection.Descending
                    : System.ComponentModel.ListSortDirection.Ascending);
            _count.Text = $"Showing {_rows.Count} of {_all.Count}";
            if (_grid.Rows.Count > 0)
            {
                var restore = keep is null ? -1 : _grid.Rows.Cast<DataGridViewRow>()
                    .ToList().FindIndex(gr => (gr.Tag as Row)?.Key == keep);
                if (restore < 0) restore = 0;
                _grid.CurrentCell = _grid.Rows[restore].Cells[0];
                _grid.ClearSelection();
                _grid.Rows[restore].Selected = true;
            }
        }
        finally { _filling = false; }

        var shown = _run;
        if (shown is not null)
        {
            // The same filter as the grid: the summary and the note about what was
            // not checked must not describe a group that is scoped out.
            var chosen = SelectedGroups();
            // With groups chosen, the summary is taken from a copy holding only those groups, so
            // counts and the header match the filtered grid.
            var run = chosen.Count == 0 ? shown
                : new RunResult
                {
                    StartedUtc = shown.StartedUtc,
                    FinishedUtc = shown.FinishedUtc,
                    Groups = shown.Groups.Where(g => chosen.Contains(g.Name, StringComparer.OrdinalIgnoreCase)).ToList(),
                };
            // Chosen groups not in the report have not been checked; the notice names them in
            // place of the report's message.
            var missing = chosen.Where(g => !shown.Groups.Any(x => x.Name.Equals(g, StringComparison.OrdinalIgnoreCase))).ToList();
            _checkNow.Text = chosen.Count == 0 ? "Check now"
                           : chosen.Count == 1 ? "Check this group now"
                           : "Check these groups now";
            _header.Text = chosen.Count > 0 && run.Groups.Count == 0
                ? (chosen.Count == 1 ? $"Group '{chosen[0]}' has not been checked yet." : "These groups have not been checked yet.")
                : Summary(run);
            var notChecked = missing.Count > 0
                ? $"Not checked yet: {string.Join(", ", missing)}. Click \"{_checkNow.Text}\" to check {(missing.Count == 1 ? "it" : "them")}."
                : shown.Message;
            _notice.Text = notChecked ?? "";
            _notice.Visible = !string.IsNullOrWhiteSpace(notChecked);
        }

        if (_rows.Count == 0 && _all.Count > 0)
        {
            _detail.Text = "Nothing matches the current filters. Use Clear to see everything.";
            ShowCompare(null);
        }
        else if (_rows.Count > 0) ShowDetail();
        LoadChoice();
        UpdateButtons();
    }

    /// <summary>
    /// Builds the same fix script the console app writes and puts it on the
    /// clipboard. In process when the check runs as the signed-in user, or
    /// elevated when the service uses a SQL login whose stored password is only
    /// readable by administrators and the service account.
    /// </summary>
    private async Task CopyFixScriptAsync()
    {
        var exe = Path.Combine(AppContext.BaseDirectory, "SQLParity.exe");
        if (!File.Exists(exe))
        {
            MessageBox.Show(this, "SQLParity.exe was not found next to the tray app.", "SQLParity", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        _copyScript.Enabled = false;
        var previous = _header.Text;
        _header.Text = "Building the fix script from the replicas...";
        try
        {
            // Elevation is needed only when the service reads a stored SQL password, which the
            // signed-in user cannot.
            var elevated = AppMode.IsService && UsesSqlLogin();
            // The script is built away from the UI thread, so the window keeps painting during the
            // run or while the elevation prompt is open.
            var (code, script, error) = await Task.Run(() => elevated ? RunScriptElevated(exe) : RunScript(exe));
            if (code != 0 || string.IsNullOrWhiteSpace(script))
            {
                MessageBox.Show(this, "Could not build the script." + Environment.NewLine + Environment.NewLine
                    + (string.IsNullOrWhiteSpace(error) ? $"Exit code {code}." : error.Trim()),
                    "SQLParity", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            Clipboard.SetText(script);
            MessageBox.Show(this, "The fix script is on the clipboard. Paste it into SSMS and run each section on the replica named in its header."
                + Environment.NewLine + Environment.NewLine + "It contains password hashes: paste it, run it, then clear the clipboard and don't save it.",
                "SQLParity", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "SQLParity", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        finally { _header.Text = previous; _copyScript.Enabled = _run is not null && _run.AutoFixableCount > 0; }
    }

    /// <summary>True when any server in the settings authenticates with a SQL login.</summary>
    private static bool UsesSqlLogin()
    {
        try { return SettingsLoader.Load().Servers.Any(s => s.Authentication == AuthMode.Sql); }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidDataException or IOException or UnauthorizedAccessException) { return false; }
    }

    private static (int Code, string Out, string Err) RunScript(string exe)
    {
        using var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe, "script")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8,
            StandardErrorEncoding = System.Text.Encoding.UTF8,
        })!;
        // Standard error is drained on its own task while standard output is read to the end;
        // reading both one after the other could stall once the child fills the pipe buffer of the
        // unread one.
        var errTask = p.StandardError.ReadToEndAsync();
        var stdout = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, stdout, errTask.Result);
    }

    /// <summary>
    /// The elevated helper writes the script to a temporary file and the tray app
    /// reads it back, because an elevated child's output cannot be redirected to
    /// this process. The file is removed again in the finally block.
    /// </summary>
    private static (int Code, string Out, string Err) RunScriptElevated(string exe)
    {
        var file = Path.Combine(Path.GetTempPath(), "sqlparity-fix-" + Guid.NewGuid().ToString("N") + ".sql");
        try
        {
            var info = new System.Diagnostics.ProcessStartInfo(exe, "script --out \"" + file + "\"")
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
            };
            using var p = System.Diagnostics.Process.Start(info)!;
            p.WaitForExit();
            // An elevated child cannot have its output redirected, so the script comes back only
            // through this file; a missing or empty file counts as failure with the message below.
            var script = File.Exists(file) ? File.ReadAllText(file) : "";
            return (p.ExitCode,
                script,
                script.Length == 0 ? "The elevated run produced no script. Check the SQLParity log for the reason." : "");
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return (1, "", "The script needs administrator approval (the stored SQL password is only readable by administrators and the service account).");
        }
        finally
        {
            // The script contains password hashes: overwritten with zeros and
            // then removed, so it does not stay in the temp folder.
            try
            {
                if (File.Exists(file))
                {
                    // The length is read before the write, so the zeros cover exactly the bytes
                    // the helper wrote; the delete follows, and a locked or denied file is left
                    // rather than failing the script copy.
                    File.WriteAllBytes(file, new byte[new FileInfo(file).Length]);
                    File.Delete(file);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    private Row? SelectedRow() => _grid.CurrentRow?.Tag as Row;

    /// <summary>Every issue the person has highlighted, for the choices on the tab.</summary>
    private List<Row> SelectedRows()
        => _grid.SelectedRows.Cast<DataGridViewRow>().Select(r => r.Tag as Row).OfType<Row>().ToList();

    private void ShowDetail()
    {
        var row = SelectedRow();
        if (row is null) return;
        ShowCompare(row);
        var v = row.View;
        if (v is null)
        {
            _detail.Text = $"ERROR in group {row.Group} (this is not a difference; it is a problem the check ran into):" +
                           $"{Environment.NewLine}{Environment.NewLine}{row.Error}";
            return;
        }

        var lines = new List<string> { $"{v.ObjectType} {v.Name}", "  " + row.Problems };
        lines.Add(row.Groups.Count > 1
            ? $"Found through {row.Groups.Count} groups on the same servers ({row.GroupsText})."
            : "Found through group " + row.GroupsText + ".");
        foreach (var item in row.Items)
        {
            lines.Add("");
            lines.Add("-- " + Row.ProblemOf(item));
            if (item.Kind == DriftKind.Different)
                foreach (var d in item.Diffs)
                    lines.Add(d.Field == "passwordHash"
                            ? "   The password is different on this server (password hashes are never shown)."
                            : $"   {d.Field}: {d.Source ?? "(none)"} -> {d.Target ?? "(none)"}" +
                              $"   (reference -> {item.TargetReplica})");
            if (item.Note is not null) lines.Add("Note: " + item.Note);
            if (item.ApplyError is not null) lines.Add("APPLY FAILED: " + item.ApplyError);
            foreach (var m in item.ManualActions)
                lines.Add("MANUAL: " + m);
        }

        var use = row.Items.Select(i => i.Activity).FirstOrDefault(a => a is not null);
        if (use is not null)
        {
            lines.Add("");
            lines.Add("LAST USED");
            lines.AddRange(use.Detail().Split('\n').Select(s => s.TrimEnd('\r')));
        }
        lines.Add("");
        lines.Add("The setting-by-setting comparison is on the Compare tab.");

        // One preview per replica, because each replica gets its own action.
        foreach (var item in row.Items.Where(i => i.PreviewScript.Count > 0))
        {
            lines.Add("");
            lines.Add("-- preview for " + item.TargetReplica + " only, password hashes are hidden here. Use Copy fix script for a runnable one.");
            lines.AddRange(item.PreviewScript.SelectMany(s => s.Split('\n')).Select(s => s.TrimEnd('\r')));
        }
        _detail.Text = string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// The setting-by-setting comparison for the selected issue: the reference
    /// first, then every other server the object was checked against.
    /// </summary>
    private void ShowCompare(Row? row)
    {
        _cmp.Columns.Clear();
        var v = row?.View;
        if (v is null)
        {
            _cmpHead.Text = row is null ? "" : "ERROR in group " + row.Group + ": this is a problem the check ran into, not a difference. See the Details tab.";
            return;
        }
        // This object's own choice and the last login against it, so both sit
        // next to the settings being compared rather than only on the Details tab.
        var info = new List<string> { $"{v.ObjectType} '{v.Name}':  {row!.Problems}" };
        info.Add(_plan.TryGetValue(row.Key, out var planForRow) && !planForRow.IsNone
            ? "YOUR CHOICE: " + string.Join("; ",
                RowPlanner.Actions(v, planForRow).Select(a => a.Describe()).DefaultIfEmpty("nothing to do (everything already matches)"))
            : "Nothing chosen for this row yet. Use the What to do tab to say what should happen to it.");
        var activity = row.Items.Select(i => i.Activity).FirstOrDefault(a => a is not null);
        if (activity is not null) info.Add("LAST USED: " + activity.Short() + "   (details on the Details tab)");
        _cmpHead.Text = string.Join(Environment.NewLine, info);
        // The reference is always the first column, followed by the other servers in their own
        // order.
        var servers = new List<string> { v.Reference };
        servers.AddRange(v.Servers.Where(s => !s.Equals(v.Reference, StringComparison.OrdinalIgnoreCase)));
        _cmp.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Setting", FillWeight = 20 });
        foreach (var s in servers)
            _cmp.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = s + (s.Equals(v.Reference, StringComparison.OrdinalIgnoreCase) ? "  (reference)" : ""),
                FillWeight = 80f / servers.Count,
            });
        var fields = v.Fields;
        foreach (var field in fields)
        {
            var referenceValue = v.ValueOf(v.Reference, field);
            // The same cell colours the list uses.
            var values = servers.Select(s => CompareValue(v, field, s)).ToList();
            var i = _cmp.Rows.Add(new object[] { field }.Concat(values.Select(x => x.Text)).ToArray());
            for (var k = 0; k < values.Count; k++)
            {
                var cell = _cmp.Rows[i].Cells[k + 1];
                cell.Style.ForeColor = System.Drawing.Color.Black;
                cell.Style.BackColor = values[k].State switch
                {
                    CompareState.Absent => Row.Absent,
                    CompareState.NotRead => Row.NotRead,
                    _ => referenceValue is null || values[k].Text == referenceValue ? Row.Present : Row.Changed,
                };
            }
        }
        if (fields.Count == 0)
        {
            // When an Extra item has no fields listed, the note goes in the last column, asking
            // for a new check.
            _cmp.Rows.Add(new[] { "(none listed)" }.Concat(servers.Select((_, k) =>
                k == servers.Count - 1 && row.Items.Any(i => i.Kind == DriftKind.Extra)
                    ? "Run Check now to list this object's settings." : "")).ToArray());
        }
        _cmp.ClearSelection();
    }

    /// <summary>What a single replica holds for one setting, in a form the comparison can set beside the others.</summary>
    private enum CompareState { Value, Absent, NotRead }

    private static (string Text, CompareState State) CompareValue(ObjectView v, string field, string server)
    {
        if (v.StateOf(server) == CellState.NotRead) return ("(not read)", CompareState.NotRead);
        var value = v.ValueOf(server, field);
        return value is null ? ("(absent)", CompareState.Absent) : (value, CompareState.Value);
    }

    // ---- The plan: what Go carries out ----

    private void BuildPlanBar(Action<IReadOnlyList<ApplyTarget>> applyMany)
    {
        _applyMany = applyMany;
        _planBar.Controls.Add(_planText);
        _planBar.Controls.Add(_planClear);
        _planBar.Controls.Add(_planGo);
        _planClear.Click += (_, _) =>
        {
            // Every cleared row is marked declined, so the presets the next reload or reference
            // change would add do not come back on it.
            foreach (var key in _plan.Keys) _declined.Add(key);
            _plan.Clear();
            _defaulted.Clear();
            _planDropped = 0;
            ApplyFilter();
        };
        _planGo.Click += async (_, _) => await GoAsync();
        UpdatePlanBar();
    }

    /// <summary>A left click on a server's cell makes that server the row's reference.</summary>
    private void HookPlanGrid()
    {
        _grid.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
        _grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
        _grid.CellMouseClick += (_, e) =>
        {
            // Clicks are ignored while busy or rebuilding, so a reference cannot be set on a list
            // that is about to be replaced.
            if (e.Button != MouseButtons.Left || e.RowIndex < 0 || _busy || _filling) return;
            // Only the server columns, from index 2 up to the first column after them, set a
            // reference.
            if (e.ColumnIndex < 2 || e.ColumnIndex >= 2 + _servers.Count) return;
            if (_grid.Rows[e.RowIndex].Tag is not Row row || row.View is not { } v) return;
            var server = _servers[e.ColumnIndex - 2];
            // Clicking the reference again does nothing only when the person already chose it; on
            // an automatic reference the click makes that choice explicit.
            if (v.Servers.All(s => !s.Equals(server, StringComparison.OrdinalIgnoreCase))
                || v.StateOf(server) == CellState.NotRead
                || (server.Equals(v.Reference, StringComparison.OrdinalIgnoreCase) && _refExplicit.Contains(row.Key)))
                return;
            // Deferred until the click is handled, because SetReference rebuilds the grid whose
            // cell event is still being raised.
            BeginInvoke(new Action(() => SetReference([row], server)));
        };
    }

    /// <summary>Store the plan <paramref name="make"/> gives for each row; null leaves a row as it was.</summary>
    private void SetPlans(IReadOnlyList<Row> rows, Func<Row, RowPlan?> make)
    {
        foreach (var row in rows.Where(r => r.View is not null))
        {
            var plan = make(row);
            if (plan is null) continue;
            // None removes the plan and marks the row declined; a null plan means this row does
            // not allow the choice and is left as it was.
            if (plan.IsNone)
            {
                _plan.Remove(row.Key);
                _declined.Add(row.Key);
            }
            else
            {
                _plan[row.Key] = plan;
                _declined.Remove(row.Key);
            }
            // Any choice made here, None included, is the person's own, so the row stops counting
            // as preset.
            _defaulted.Remove(row.Key);
        }
        // A fresh choice clears the note about dropped plans, which only describes the last
        // reload.
        _planDropped = 0;
        var keys = rows.Select(r => r.Key).ToHashSet(StringComparer.Ordinal);
        foreach (DataGridViewRow gr in _grid.Rows)
            if (gr.Tag is Row r && keys.Contains(r.Key)) FillRow(gr, r);
        UpdatePlanBar();
        if (SelectedRow() is { } selected && keys.Contains(selected.Key)) ShowCompare(selected);
    }

    /// <summary>A slightly darker colour for a selected cell, so the selection shows without losing the state colour.</summary>
    private static System.Drawing.Color Shade(System.Drawing.Color c)
        => c.IsEmpty ? c : System.Drawing.Color.FromArgb(Math.Max(0, c.R - 28), Math.Max(0, c.G - 28), Math.Max(0, c.B - 28));

    private void FillRow(DataGridViewRow gr, Row r)
    {
        var cells = gr.Cells;
        cells[0].Value = r.Type;
        cells[1].Value = r.Name;
        var plan = _plan.TryGetValue(r.Key, out var stored) ? stored : RowPlan.None;
        for (var i = 0; i < _servers.Count; i++)
        {
            var cell = cells[2 + i];
            var (text, color) = r.Cell(_servers[i]);
            // The note goes only on cells for servers the row was checked on, since an empty
            // colour marks a server outside this row.
            if (r.View is { } v && v.IsCompareOnly(_servers[i]) && !color.IsEmpty)
                text += Environment.NewLine + "(compare only)";
            cell.Value = text;
            cell.Style.BackColor = color;
            cell.Style.ForeColor = System.Drawing.Color.Black;
            // An empty colour falls back to the system highlight; a state colour is darkened by 28
            // per channel, so 0xDE becomes 0xC2.
            cell.Style.SelectionBackColor = color.IsEmpty ? System.Drawing.SystemColors.Highlight : Shade(color);
            cell.Style.SelectionForeColor = color.IsEmpty ? System.Drawing.SystemColors.HighlightText : System.Drawing.Color.Black;
        }
        var actions = r.View is not null && !plan.IsNone ? RowPlanner.Actions(r.View, plan) : new List<PlanAction>();
        cells[ColPlan].Value = plan.IsNone ? "" : actions.Count == 0 ? "(nothing to do)" : DescribePlan(actions);
        cells[ColPlan].Style.BackColor = plan.IsNone ? System.Drawing.Color.Empty : System.Drawing.Color.FromArgb(220, 232, 250);
        cells[ColResult].Value = r.Result;
        cells[ColSeen].Value = r.LastSeen;
        cells[ColUsed].Value = r.LastUsed;
    }

    /// <summary>Drop the plans of rows the new check no longer reports.</summary>
    private void PrunePlan()
    {
        var keys = _all.Select(r => r.Key).ToHashSet(StringComparer.Ordinal);
        var gone = _plan.Keys.Where(k => !keys.Contains(k)).ToList();
        foreach (var key in gone) _plan.Remove(key);
        // This count replaces the last one, and the bar shows it until the next choice is made.
        _planDropped = gone.Count;
        // The preset and declined marks are trimmed to rows that still exist, so the sets never
        // grow across checks.
        _defaulted.IntersectWith(keys);
        _declined.IntersectWith(keys);
    }

    /// <summary>
    /// Preset a plan on every row the person has not decided: a copy from the
    /// reference, or a removal where the person chose a reference that lacks the object.
    /// </summary>
    private void ApplyDefaultPlans()
    {
        foreach (var row in _all.Where(r => r.View is not null))
        {
            var key = row.Key;
            var v = row.View!;
            // Info-only rows and server settings never get a preset; changing a configuration
            // value has to be chosen by hand.
            if (v.InfoOnly || ObjectKinds.IsConfig(v.ObjectType)) continue;
            // A preset row is re-derived every time, since its reference may have changed; a row
            // the person chose or cleared is never touched.
            if (!_defaulted.Contains(key) && (_plan.ContainsKey(key) || _declined.Contains(key))) continue;
            RowPlan? plan;
            // Only a reference picked by the person that lacks the object turns the preset into
            // Delete: the person has said the object should not exist.
            if (_refExplicit.Contains(key) && v.StateOf(v.Reference) == CellState.Absent)
                plan = v.Servers.Any(v.ExistsOn) ? new RowPlan(PlanMode.RemoveAll) : null;
            else
                plan = SourceFor(v) is { } source ? RowPlan.Like(source) : null;
            // A plan that would carry out no action is not stored, so a row whose servers already
            // match shows no choice and does not count towards Go.
            if (plan is not null && RowPlanner.Actions(v, plan).Count > 0)
            {
                _plan[key] = plan;
                _defaulted.Add(key);
            }
            else
            {
                _plan.Remove(key);
                _defaulted.Remove(key);
            }
        }
    }

    /// <summary>Every action the current plan would carry out, with the key of its row.</summary>
    private List<(string Key, PlanAction Action)> CurrentActions()
        => _all.Where(r => r.View is not null && _plan.ContainsKey(r.Key))
            .SelectMany(r => RowPlanner.Actions(r.View!, _plan[r.Key]).Select(a => (Key: r.Key, Action: a)))
            .ToList();

    private void UpdatePlanBar()
    {
        var actions = CurrentActions();
        var preset = actions.Any(x => _defaulted.Contains(x.Key));
        _planText.Text = RowPlanner.BarText(actions.Select(x => x.Action))
            + (preset ? "   (copy is preset on the rows you have not decided; change a row on the What to do tab)" : "")
            + (_planDropped > 0 ? $"   ({_planDropped} earlier choice(s) no longer apply and were dropped)" : "");
        _planBar.BackColor = actions.Count > 0
            ? System.Drawing.Color.FromArgb(255, 238, 200)
            : System.Drawing.Color.FromArgb(236, 242, 250);
        // Go needs a plan with at least one action, changes allowed and nothing running; Clear
        // just needs a stored plan.
        _planGo.Enabled = actions.Count > 0 && _canChange && !_busy;
        _planClear.Enabled = _plan.Count > 0 && !_busy;
        _choiceBody.Enabled = _canChange && !_busy;
        _tips.SetToolTip(_planGo, _canChange ? "" : "Turned off because 'How it runs' is Report only. Use Change... above to allow it.");
    }

    /// <summary>
    /// Carry out the plan after the review dialog: removals first (elevated),
    /// then the 'never report' choices are saved, then the fixes are sent.
    /// </summary>
    private async Task GoAsync()
    {
        var steps = CurrentActions();
        if (steps.Count == 0) return;
        SQLParitySettings settings;
        try { settings = SettingsLoader.Load(); }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or InvalidDataException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, "The settings could not be read: " + ex.Message, "SQLParity", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // The mode is read again from the settings here, because the bar's state came from the
        // last reload and the file may have changed since.
        if (settings.ApplyMode == ApplyMode.ReportOnly)
        {
            MessageBox.Show(this, "Changing servers is turned off: 'How it runs' is set to Report only. Choose Manual first.",
                "SQLParity", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Every removal is checked against the settings before the review dialog opens; one
        // refused removal stops the whole plan, so nothing runs part way.
        var refused = steps.Where(x => x.Action.IsRemoval)
            .Select(x =>
            {
                var group = settings.Groups.FirstOrDefault(g => g.Name.Equals(x.Action.Group, StringComparison.OrdinalIgnoreCase));
                return (x.Action, Reason: group is not null
                    ? ObjectRemover.Refusal(settings, group, x.Action.ObjectType, x.Action.Name)
                    : "group '" + x.Action.Group + "' is no longer in the settings");
            })
            .Where(x => x.Reason is not null)
            .ToList();
        if (refused.Count > 0)
        {
            MessageBox.Show(this, "These removals are not allowed, so nothing was started. Change those rows in the plan:\r\n\r\n"
                + string.Join("\r\n", refused.Select(x => $"{x.Action.ObjectType} '{x.Action.Name}': {x.Reason}")),
                "SQLParity", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        using (var review = new PlanReviewForm(steps.Select(x => x.Action).ToList()))
        {
            if (review.ShowDialog(this) != DialogResult.OK) return;
        }

        var report = new List<string>();
        var previous = _header.Text;
        _header.Text = "Carrying out the plan - this may ask for administrator approval...";
        _planGo.Enabled = false;
        try
        {
            // Removals go first and need approval; if the prompt is declined the method returns
            // before any exception is saved or fix sent, leaving the plan whole.
            var removals = steps.Select(x => x.Action.ToRemoval()).Where(x => x is not null).Select(x => x!).ToList();
            if (removals.Count > 0)
            {
                var (approved, _, text) = await RunRemovalsElevatedAsync(removals);
                if (!approved)
                {
                    MessageBox.Show(this, "Nothing was done: the removals need administrator approval. The plan is unchanged.",
                        "SQLParity", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                report.Add(text);
            }

            // The same exception can come from several actions; the lower-cased type, name and
            // server key keeps one of each, compared without regard to case.
            var exceptions = steps.SelectMany(x => x.Action.ToExceptions())
                .GroupBy(e => $"{e.ObjectType}|{e.Name}|{e.Server}".ToLowerInvariant())
                .Select(g => g.First())
                .ToList();
            if (exceptions.Count > 0)
            {
                if (!SaveExceptions(exceptions))
                {
                    report.Add("The 'never report' choices could not be saved, so the fixes of the plan were not sent. The rest of the plan is still there.");
                    // The removals have already run, so only their rows leave the plan; the copies
                    // and never-report choices stay, to be tried again.
                    ForgetDone(steps.Where(x => x.Action.IsRemoval));
                    MessageBox.Show(this, string.Join("\r\n\r\n", report), "SQLParity - plan", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                report.Add($"Saved {exceptions.Count} 'never report' choice(s).");
                ExceptionsSaved?.Invoke();
            }

            // With no fixes to send, a check of the plan's groups is requested instead, so the
            // removals and exceptions show up in a new report.
            var targets = steps.Select(x => x.Action.ToApply()).Where(x => x is not null).Select(x => x!).ToList();
            if (targets.Count > 0)
            {
                _applyMany(targets);
                report.Add($"Sent {targets.Count} fix(es) to the service; the check that follows shows the result in the Result column.");
            }
            else
            {
                _recheck(steps.Select(x => x.Action.Group).Distinct(StringComparer.OrdinalIgnoreCase).ToList());
            }
            ForgetDone(steps);
            MessageBox.Show(this, string.Join("\r\n\r\n", report), "SQLParity - plan", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        finally
        {
            _header.Text = previous;
            // The finally block still rebuilds the grid and watches for the service after a
            // declined approval or a failed save, so the bar and buttons match what is left of the
            // plan.
            ApplyFilter();
            AfterRequest();
        }
    }

    private void ForgetDone(IEnumerable<(string Key, PlanAction Action)> done)
    {
        foreach (var key in done.Select(x => x.Key).Distinct())
            _plan.Remove(key);
        _planDropped = 0;
    }

    private bool SaveExceptions(List<ExpectedAbsence> add)
    {
        SQLParitySettings settings;
        try { settings = SettingsLoader.Load(); }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or InvalidDataException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, "The settings could not be read: " + ex.Message, "SQLParity", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        foreach (var exception in add)
            if (!settings.HasException(exception)) settings.Exceptions.Add(exception);
        // Exceptions already in the settings are skipped, so saving twice adds nothing; the result
        // tells GoAsync whether the fixes can be sent.
        return ConfigSaver.Save(this, settings, new CredentialChanges());
    }

    /// <summary>Removals run by this process itself, when it runs as the application rather than beside a service.</summary>
    private static async Task<string> RemoveInProcessAsync(IReadOnlyList<RemovalRequest> removals)
    {
        SQLParitySettings settings;
        try { settings = SettingsLoader.Load(); }
        catch (Exception ex) when (ex is FileNotFoundException or System.Text.Json.JsonException or InvalidDataException or IOException)
        {
            return "Not removed: the settings could not be read: " + ex.Message;
        }
        // The mode is checked once more at the moment of removal, because this path skips the
        // elevated helper, which would do its own check.
        if (settings.ApplyMode == ApplyMode.ReportOnly)
            return "Not removed: 'How it runs' is set to Report only, which never changes a server. Choose Manual first.";
        var blocks = new List<string>();
        foreach (var removal in removals)
        {
            var result = await ObjectRemover.RemoveAsync(settings, removal.Group, removal.ObjectType, removal.Name,
                CancellationToken.None, removal.Servers);
            Serilog.Log.Warning("Removal request by {User}: {Result}",
                Environment.UserDomainName + "\\" + Environment.UserName,
                result.ToText().Replace(Environment.NewLine, " / "));
            blocks.Add(result.ToText());
        }
        return string.Join(Environment.NewLine + Environment.NewLine, blocks);
    }

    /// <summary>
    /// Runs the removals through the elevated helper, handing the request and the
    /// result over in temporary files. Approved is false when the person declined
    /// the administrator prompt.
    /// </summary>
    private async Task<(bool Approved, int Code, string Text)> RunRemovalsElevatedAsync(IReadOnlyList<RemovalRequest> removals)
    {
        // Running as the application, there is no service account holding the settings, so
        // removals run in this process without asking for elevation.
        if (AppMode.IsApplication)
            return (true, 0, await RemoveInProcessAsync(removals));
        var exe = Path.Combine(AppContext.BaseDirectory, "SQLParity.exe");
        if (!File.Exists(exe))
            return (true, 2, "SQLParity.exe was not found next to the tray app, so nothing was removed.");
        var id = Guid.NewGuid().ToString("N");
        var request = Path.Combine(Path.GetTempPath(), "sqlparity-remove-" + id + ".json");
        var result = Path.Combine(Path.GetTempPath(), "sqlparity-remove-" + id + ".txt");
        try
        {
            File.WriteAllText(request, System.Text.Json.JsonSerializer.Serialize(removals));
            return await Task.Run(() =>
            {
                try
                {
                    var info = new System.Diagnostics.ProcessStartInfo(exe, $"remove --request \"{request}\" --out \"{result}\"")
                    {
                        UseShellExecute = true,
                        Verb = "runas",
                        WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
                    };
                    using var p = System.Diagnostics.Process.Start(info)!;
                    p.WaitForExit();
                    return (true, p.ExitCode, File.Exists(result)
                        ? File.ReadAllText(result)
                        : "The elevated run produced no result. Check the SQLParity log.");
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    // Approved is false only when the prompt was declined; a helper that ran and
                    // failed still reports approved, with its exit code and whatever text it left.
                    return (false, 0, "");
                }
            });
        }
        finally
        {
            // Both temporary files are removed whether or not the helper ran; a file that is still
            // locked is left behind rather than turning a finished removal into an error.
            foreach (var file in new[] { request, result })
            {
                try { File.Delete(file); }
                catch (IOException) { }
            }
        }
    }

    // ---- Rows, coloured by what each server holds ----

    private sealed record Row(ObjectView? View, string? Error, string ErrorGroup)
    {
        /// <summary>The groups an issue was found through. A group that could not be read belongs to none.</summary>
        public IReadOnlyList<string> Groups => View?.Groups ?? new[] { ErrorGroup };
        public string Group => Groups[0];
        public string GroupsText => string.Join(", ", Groups);
        public IReadOnlyList<DriftItem> Items => View?.Items ?? Array.Empty<DriftItem>();
        public DriftItem? Item => Items.Count > 0 ? Items[0] : null;
        public string Type => View?.ObjectType ?? "Error";
        public string Name => View?.Name ?? FirstLine(Error);
        /// <summary>One row per issue across every group of the report, not one row per group.</summary>
        public string Key => View?.Key ?? "E|" + ErrorGroup + "|" + Error;
        public DateTime? LastSeen => View is not null && View.CheckedUtc != default ? View.CheckedUtc.ToLocalTime() : null;
        public string Result => Items.Any(i => i.Applied == ApplyStatus.Failed) ? "Failed"
            : Items.Any(i => i.Applied == ApplyStatus.Succeeded) ? "Applied" : "";
        public string LastUsed => Items.Select(i => i.Activity).FirstOrDefault(a => a is not null)?.Short() ?? "";
        public string Problems => View?.Problems() ?? "The check failed for this group";

        // Green = present, red = absent, amber = different, grey = not read.
        public static readonly System.Drawing.Color Present = System.Drawing.Color.FromArgb(0xDE, 0xF1, 0xE4);
        public static readonly System.Drawing.Color Absent = System.Drawing.Color.FromArgb(0xFA, 0xD6, 0xD2);
        public static readonly System.Drawing.Color Changed = System.Drawing.Color.FromArgb(0xFF, 0xEC, 0xBE);
        public static readonly System.Drawing.Color NotRead = System.Drawing.Color.FromArgb(0xE6, 0xE6, 0xE6);

        public static string ProblemOf(DriftItem i) => i.Kind switch
        {
            DriftKind.Missing => $"Missing on {i.TargetReplica} (exists on {i.SourceReplica})",
            DriftKind.Different => $"Different on {i.TargetReplica} (compared with {i.SourceReplica})",
            DriftKind.Extra => $"Only on {i.TargetReplica} (not on {i.SourceReplica})",
            DriftKind.Conflict => "Conflict on " + i.TargetReplica + " with " + i.SourceReplica,
            _ => i.Kind.ToString(),
        };

        /// <summary>One server's cell: what is there, coloured green/red/amber.</summary>
        public (string Text, System.Drawing.Color Color) Cell(string server)
        {
            var v = View;
            if (v is null || !v.Servers.Any(s => s.Equals(server, StringComparison.OrdinalIgnoreCase)))
                return ("", System.Drawing.Color.Empty);
            var isReference = server.Equals(v.Reference, StringComparison.OrdinalIgnoreCase);
            // The reference counts as existing unless it is Missing, so an unread or conflicting
            // reference still makes the other servers show as same.
            var refExists = v.StateOf(v.Reference) != CellState.Absent;
            var own = v.OwnItem(server);
            return v.StateOf(server) switch
            {
                CellState.NotRead => ("not read", NotRead),
                CellState.Absent => (isReference ? "MISSING (reference)" : "MISSING", Absent),
                CellState.Different => ("DIFFERENT", Changed),
                CellState.Conflict => ("CONFLICT", Absent),
                _ => (isReference ? "present (reference)"
                    : own?.Applied == ApplyStatus.Succeeded ? "fixed"
                    : refExists ? "same" : "present", Present)
            };
        }
        public static readonly System.Drawing.Color Chosen = System.Drawing.Color.FromArgb(0xBE, 0xDA, 0xFA);

        private static string FirstLine(string? s)
        {
            var line = (s ?? "").Split('\n')[0].Trim();
            // A long first line is cut at 110 characters so an error does not stretch the Name
            // column.
            return line.Length <= 110 ? line : line[..110] + "...";
        }
    }
    /// <summary>
    /// The "Compare" tab: the selected issue's settings side by side, one column
    /// per server.
    /// </summary>
    private TabPage BuildCompareTab()
    {
        var page = new TabPage("Compare");
        _cmp.Dock = DockStyle.Fill;
        _cmp.ReadOnly = true;
        _cmp.AllowUserToAddRows = false;
        _cmp.AllowUserToDeleteRows = false;
        _cmp.RowHeadersVisible = false;
        _cmp.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _cmp.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _cmp.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
        // Wrap the cell text, so a long value grows its own row instead of
        // running under the next server's colour.
        _cmp.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
        _cmp.BackgroundColor = System.Drawing.SystemColors.Window;
        _cmp.Font = new System.Drawing.Font("Consolas", 9F);
        // The name of what is on this tab and what was chosen for it.
        _cmpHead.Dock = DockStyle.Top;
        _cmpHead.AutoSize = true;
        _cmpHead.Padding = new Padding(6, 4, 6, 4);
        page.Controls.Add(_cmp);
        page.Controls.Add(_cmpHead);
        // The heading wraps at the tab's width, so it never pushes the grid's
        // rows out of view.
        page.SizeChanged += (_, _) => _cmpHead.MaximumSize = new System.Drawing.Size(
            Math.Max(120, page.ClientSize.Width), 0);
        return page;
    }
}
