/*
 * Asks which account the background service runs as: Local System (the default) or a named account
 * with an optional password. The caller reads Account and Password after OK. An empty Account
 * means Local System. Password is null when Local System is chosen or the password box is left
 * empty. Validate keeps the install button disabled while the named option is chosen and the
 * account box is blank or only spaces. It runs once at construction and again on every change to
 * the named option or the account text.
 */
namespace SQLParity.UI;

/// <summary>
/// Which account the background service should run as.
///
/// The default, Local System, reaches the servers as this computer's own
/// account. A named (domain or group managed) account can be given
/// instead; its password may be left empty for a group managed account.
/// </summary>
internal sealed class ServiceAccountForm : System.Windows.Forms.Form
{
    private readonly System.Windows.Forms.RadioButton _system;
    private readonly System.Windows.Forms.RadioButton _named;
    private readonly System.Windows.Forms.TextBox _account;
    private readonly System.Windows.Forms.TextBox _password;
    private readonly System.Windows.Forms.Button _ok;

    /// <summary>
    /// The account is trimmed, and is empty whenever Local System is chosen, whatever the box still
    /// holds.
    /// </summary>
    public string Account => _named.Checked ? _account.Text.Trim() : "";
    /// <summary>
    /// The password is not trimmed. An empty box gives null, as it does for a group managed
    /// account.
    /// </summary>
    public string? Password => _named.Checked && _password.Text.Length > 0 ? _password.Text : null;

    public ServiceAccountForm()
    {
        ScreenFit.Init(this);
        _system = new System.Windows.Forms.RadioButton
        {
            Text = "Local System (simplest: the servers see this computer's own account)",
            AutoSize = true, Checked = true
        };
        // Both radio buttons sit in the same panel, so checking one unchecks the other.
        _named = new System.Windows.Forms.RadioButton { Text = "This account:", AutoSize = true };

        _account = new System.Windows.Forms.TextBox
        {
            Width = 300, Enabled = false,
            PlaceholderText = @"DOMAIN\name or DOMAIN\name$"
        };
        _password = new System.Windows.Forms.TextBox
        {
            Width = 300, Enabled = false, UseSystemPasswordChar = true,
            PlaceholderText = "(leave empty for a group managed service account)"
        };

        _ok = new System.Windows.Forms.Button
        {
            Text = "Install the service", AutoSize = true,
            DialogResult = System.Windows.Forms.DialogResult.OK
        };

        Text = "SQLParity - install the background service";
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = false;
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        ClientSize = new System.Drawing.Size(560, 330);
        Font = System.Drawing.SystemFonts.MessageBoxFont ?? Font;
        Icon = TrayApplicationContext.AppIcon;

        var blurb = new System.Windows.Forms.Label
        {
            Text =
                "The service keeps checking your servers when nobody is signed in. Your settings and " +
                "saved SQL passwords are copied over for it, and SQLParity restarts to use it. " +
                "Windows asks for administrator approval once.\r\n\r\n" +
                "Which account should the service run as? With Windows sign-in to the servers, " +
                "that account needs sysadmin on each of them, and the \"Log on as a service\" right on this computer.",
            AutoSize = false, Dock = System.Windows.Forms.DockStyle.Top, Height = 110,
            Padding = new System.Windows.Forms.Padding(12, 12, 12, 0)
        };

        var options = new System.Windows.Forms.FlowLayoutPanel
        {
            Dock = System.Windows.Forms.DockStyle.Fill,
            FlowDirection = System.Windows.Forms.FlowDirection.TopDown,
            WrapContents = false,
            Padding = new System.Windows.Forms.Padding(24, 8, 12, 0)
        };
        _account.Margin = new System.Windows.Forms.Padding(24, 0, 0, 4);
        _password.Margin = new System.Windows.Forms.Padding(24, 0, 0, 0);
        options.Controls.AddRange(new System.Windows.Forms.Control[] { _system, _named, _account, _password });

        var bar = new System.Windows.Forms.FlowLayoutPanel
        {
            Dock = System.Windows.Forms.DockStyle.Bottom, FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft,
            Height = 52, Padding = new System.Windows.Forms.Padding(10)
        };
        var cancel = new System.Windows.Forms.Button { Text = "Cancel", AutoSize = true, DialogResult = System.Windows.Forms.DialogResult.Cancel };
        bar.Controls.Add(cancel);
        bar.Controls.Add(_ok);

        // Only _named is handled, because checking _system unchecks _named and fires this too.
        // Both boxes are enabled or disabled together, then the OK state is rechecked.
        _named.CheckedChanged += (_, _) => { _account.Enabled = _password.Enabled = _named.Checked; Validate(); };
        _account.TextChanged += (_, _) => Validate();

        // The fill panel is added first so the bottom bar and top blurb take their edges and the
        // options get the space left between them.
        Controls.Add(options);
        Controls.Add(bar);
        Controls.Add(blurb);
        AcceptButton = _ok;
        CancelButton = cancel;
        Validate();
    }

    /// <summary>
    /// Example: with "This account" chosen and "   " typed, the trimmed length is 0, so the button
    /// stays disabled. With Local System chosen it is always enabled.
    /// </summary>
    private void Validate() => _ok.Enabled = !_named.Checked || _account.Text.Trim().Length > 0;
}
