/*
 * Asks the user to confirm a permanent removal by typing the object's name. The "Remove
 * permanently" button starts disabled and is enabled only while the typed text equals the name
 * exactly; it closes the form with OK, and Cancel closes it with Cancel. When login activity is
 * passed, a further label shows its details and the form grows taller to hold it. That label turns
 * red when the login was used in the last 14 days or has open sessions.
 */
using SQLParity.Core.Models;

namespace SQLParity.UI;

/// <summary>
/// Confirms a removal by making the user type the name. Removal deletes
/// an object from every server of the group, cannot be undone, and
/// anything that depended on it (database users, jobs, permissions) is
/// gone with it - so it must never be one click.
/// </summary>
internal sealed class RemoveConfirmForm : System.Windows.Forms.Form
{
    private readonly System.Windows.Forms.TextBox _typed;
    private readonly System.Windows.Forms.Button _remove;
    /// <summary>
    /// Compared ordinally with the typed text, so case and surrounding spaces must match.
    /// </summary>
    private readonly string _name;

    public RemoveConfirmForm(string objectType, string name, IReadOnlyList<string> servers, string group, LoginActivity? activity = null)
    {
        ScreenFit.Init(this);
        _name = name;

        Text = "SQLParity - remove from all servers";
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        // The extra 150 pixels match the height of the activity label added below.
        ClientSize = new System.Drawing.Size(560, activity == null ? 250 : 400);
        Font = System.Drawing.SystemFonts.MessageBoxFont ?? Font;
        Icon = TrayApplicationContext.AppIcon;

        // An empty server list is shown as a general phrase instead of an empty line.
        var named = servers.Count > 0 ? string.Join(", ", servers) : "every server of the group";
        var body = new System.Windows.Forms.Label
        {
            Dock = System.Windows.Forms.DockStyle.Top,
            AutoSize = false,
            Height = 150,
            Padding = new System.Windows.Forms.Padding(12, 12, 12, 0),
            Text =
                $"This permanently deletes the {objectType.ToLowerInvariant()}  \"{name}\"  from every server where it exists:\r\n\r\n" +
                $"    {named}\r\n\r\n" +
                $"It can't be undone, and anything that depends on it (database users, jobs, permissions) is affected. Only this one item is touched; nothing else is removed.   (group {group})"
        };

        var prompt = new System.Windows.Forms.Label
        {
            Dock = System.Windows.Forms.DockStyle.Top,
            AutoSize = true,
            Padding = new System.Windows.Forms.Padding(12, 6, 12, 4),
            Text = "To confirm, type the name exactly:  " + name
        };

        _typed = new System.Windows.Forms.TextBox
        {
            Dock = System.Windows.Forms.DockStyle.Top
        };

        var cancel = new System.Windows.Forms.Button { Text = "Cancel", AutoSize = true, DialogResult = System.Windows.Forms.DialogResult.Cancel };
        _remove = new System.Windows.Forms.Button { Text = "Remove permanently", AutoSize = true, Enabled = false, DialogResult = System.Windows.Forms.DialogResult.OK };

        var inputPanel = new System.Windows.Forms.Panel
        {
            Dock = System.Windows.Forms.DockStyle.Top,
            Height = 34,
            Padding = new System.Windows.Forms.Padding(12, 0, 12, 0)
        };
        inputPanel.Controls.Add(_typed);

        var buttonBar = new System.Windows.Forms.FlowLayoutPanel
        {
            Dock = System.Windows.Forms.DockStyle.Bottom,
            FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft,
            Height = 46,
            Padding = new System.Windows.Forms.Padding(10, 8, 10, 8)
        };
        buttonBar.Controls.Add(cancel);
        buttonBar.Controls.Add(_remove);

        // Top-docked controls are added in reverse of their order on screen. The result, from the
        // top, is body, then activity, then prompt, then input box, with the button bar docked at
        // the bottom.
        Controls.Add(buttonBar);
        Controls.Add(inputPanel);
        Controls.Add(prompt);
        if (activity is not null)
        {
            // Example: last used 10 days ago is hot. Last used 20 days ago with no open sessions
            // is not. No last-use time with 1 open session is hot.
            var hot = (activity.LastUsedUtc is { } u && u > DateTime.UtcNow.AddDays(-14)) || activity.OpenSessions > 0;
            Controls.Add(new System.Windows.Forms.Label
            {
                Dock = System.Windows.Forms.DockStyle.Top,
                AutoSize = false,
                Height = 150,
                Padding = new System.Windows.Forms.Padding(12, 6, 12, 6),
                ForeColor = hot ? System.Drawing.Color.Firebrick : System.Drawing.SystemColors.ControlText,
                Text = (hot ? "THIS LOGIN WAS USED RECENTLY.\r\n" : "") + activity.Detail()
            });
        }
        Controls.Add(body);

        _remove.ForeColor = System.Drawing.Color.Firebrick;
        // Example: with the name "Sales", typing "sales" leaves the button disabled. Only "Sales"
        // enables it.
        _typed.TextChanged += (_, _) => _remove.Enabled = string.Equals(_typed.Text, _name, StringComparison.Ordinal);

        // No AcceptButton, so Enter in the text box doesn't fire Remove - the user still has to mean it.
        AcceptButton = null;
        CancelButton = cancel;
        // Focus starts in the text box so the user can type the name straight away.
        ActiveControl = _typed;
    }
}
