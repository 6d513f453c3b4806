/*
 * Shows a plan's actions as read-only text in three headed sections and closes with OK from Go or
 * Cancel from Cancel. If any step is a removal, Go starts disabled and red, and a text box appears
 * beside it. Go is enabled only while that box holds exactly RemoveWord. Describe builds the
 * section text once, in the constructor.
 */
using System.Text;
using SQLParity.Core.Models;

namespace SQLParity.UI;

/// <summary>
/// Shows exactly what a plan will do, in words, before anything runs.
/// Cancel changes nothing. A plan that deletes things only enables Go
/// once the user has typed the confirmation word.
/// </summary>
internal sealed class PlanReviewForm : Form
{
    private readonly TextBox _typed;
    private readonly Button _go;
    /// <summary>
    /// Set once from the steps; every later choice between the plain and the confirm-to-delete
    /// layout reads it.
    /// </summary>
    private readonly bool _hasRemovals;

    public PlanReviewForm(IReadOnlyList<PlanAction> steps)
    {
        ScreenFit.Init(this);
        Text = "SQLParity - review the plan";
        FormBorderStyle = FormBorderStyle.Sizable;
        MinimizeBox = MaximizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(720, 460);
        MinimumSize = new Size(560, 360);
        Font = SystemFonts.MessageBoxFont ?? Font;
        Icon = TrayApplicationContext.AppIcon;
        // An empty step list gives false, so Go is enabled at once and no confirmation box is
        // shown.
        _hasRemovals = steps.Any(s => s.IsRemoval);

        var head = new Label
        {
            Dock = DockStyle.Top, AutoSize = false, Height = 54,
            Padding = new Padding(12, 10, 12, 0),
            Text = RowPlanner.BarText(steps) + Environment.NewLine +
                "Nothing happens until you click Go. Each action is carried out once; one that fails " +
                "does not stop the others."
        };

        var body = new TextBox
        {
            Dock = DockStyle.Fill, Multiline = true, ReadOnly = true,
            ScrollBars = ScrollBars.Vertical, WordWrap = true,
            Font = new Font("Consolas", 9f), BackColor = SystemColors.Window,
            Text = Describe(steps)
        };

        _typed = new TextBox { Width = 160 };
        var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
        _go = new Button { Text = "Go", AutoSize = true, DialogResult = DialogResult.OK };

        // RightToLeft puts the first control added at the right edge: Cancel, then Go, then the
        // text box and label when they are added.
        var bar = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft,
            Height = 52, Padding = new Padding(10, 10, 10, 8)
        };
        bar.Controls.Add(cancel);
        bar.Controls.Add(_go);

        if (_hasRemovals)
        {
            _go.ForeColor = Color.Firebrick;
            _go.Enabled = false;
            bar.Controls.Add(_typed);
            bar.Controls.Add(new Label
            {
                Text = "This plan DELETES things. Type REMOVE to allow it:",
                AutoSize = true, Margin = new Padding(0, 6, 8, 0), ForeColor = Color.Firebrick
            });
            // The comparison is ordinal and exact: "remove" or "REMOVE " with a trailing space
            // keeps Go disabled. Clearing the box disables Go again.
            _typed.TextChanged += (_, _) => _go.Enabled = string.Equals(_typed.Text, RemoveWord, StringComparison.Ordinal);
        }

        // The fill text box is added first so that, under WinForms docking, the top label and
        // bottom bar take their edges and the body gets only the space left between them.
        Controls.Add(body);
        Controls.Add(bar);
        Controls.Add(head);
        // With no AcceptButton, pressing Enter never clicks Go; the user must click it.
        AcceptButton = null;
        CancelButton = cancel;
        // Focus starts in the confirmation box when one is shown, otherwise on Cancel rather than
        // Go.
        ActiveControl = _hasRemovals ? _typed : cancel;
    }

    /// <summary>
    /// Writes one section per filter, in a fixed order: create or change, never report, then
    /// delete. Each section has a title line and one "  - " line per matching step, and is followed
    /// by a blank line.
    /// </summary>
    private static string Describe(IReadOnlyList<PlanAction> steps)
    {
        var sb = new StringBuilder();
        void Section(string title, IEnumerable<PlanAction> items)
        {
            var list = items.ToList();
            // A section with no matching steps writes neither its title nor its blank line.
            if (list.Count == 0) return;
            sb.AppendLine(title);
            foreach (var s in list) sb.AppendLine("  - " + s.Describe());
            sb.AppendLine();
        }
        Section("CREATE OR CHANGE (nothing is deleted):",
            steps.Where(s => s.Kind == PlanActionKind.CopyFrom));
        Section("NEVER REPORT (stored in the settings; remove them on the Groups tab to see the difference again):",
            steps.Where(s => s.Kind == PlanActionKind.NeverReport));
        Section("DELETE (cannot be undone; asks for administrator approval):",
            steps.Where(s => s.IsRemoval));
        // TrimEnd drops the blank line after the last section. With no steps at all the result is
        // an empty string.
        return sb.ToString().TrimEnd();
    }

    public const string RemoveWord = "REMOVE";
}
