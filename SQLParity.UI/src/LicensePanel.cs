/*
 * Builds the licensing screen: a trial box, a key-activation box with a licence-file import, an
 * optional purchase button and two text lines, all stacked in one scrolling top-down layout. Each
 * action button runs an async handler that checks its input, disables the controls through
 * SetBusy, and awaits the matching AppLicense call. The handler then re-enables the controls,
 * refreshes the status and shows the outcome in the message line. Progress text from the licensing
 * call is routed into that same line while it runs. On success the handler raises LicenseChanged,
 * and RefreshState enables the trial controls only while the licence status is Missing.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using SGU.Tools;
using SQLParity.Core.Licensing;

namespace SQLParity.UI;

/// <summary>
/// Shown until the installation is licensed or a free trial (or a trial extension) has been
/// obtained. <see cref="LicenseChanged"/> fires once it is.
///
/// Every licensing call blocks on an HTTPS round trip to the licensing server, so they all run
/// in the background and report to the status line; the window stays movable while it waits.
/// </summary>
internal sealed class LicensePanel : UserControl
{
    /// <summary>
    /// The purchase button is added to the layout only when this is not blank, so its click handler
    /// can only fire with a non-blank URL.
    /// </summary>
    private const string BuyUrl = AppLicense.PurchaseUrl;

    private readonly Label _status;
    private readonly Label _message;
    private readonly TextBox _trialEmail;
    private readonly TextBox _key;
    private readonly TextBox _email;
    private readonly Button _activate;
    private readonly Button _import;
    private readonly Button _trial;
    private readonly Button _buy;

    /// <summary>The licence changed - the host should re-check access and move on.</summary>
    public event Action? LicenseChanged;

    public LicensePanel()
    {
        // A MaximumSize of width 480 and height 0 lets the AutoSize label wrap at 480 pixels while
        // growing in height as needed; the message label below uses the same limit.
        _status = new Label
        {
            AutoSize = true,
            Font = new Font(SystemFonts.MessageBoxFont!, FontStyle.Bold),
            MaximumSize = new Size(480, 0)
        };
        _message = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(480, 0),
            Margin = new Padding(0, 8, 0, 0)
        };
        _trialEmail = new TextBox { Width = 300 };
        _key = new TextBox { Width = 300 };
        _email = new TextBox { Width = 300 };
        _activate = new Button { Text = "Activate", AutoSize = true };
        _import = new Button { Text = "Import license file...", AutoSize = true };
        _trial = new Button { Text = "Start free 7-day trial", AutoSize = true };
        _buy = new Button { Text = "Buy a license...", AutoSize = true };
        Dock = DockStyle.Fill;

        var trialNote = new Label
        {
            Text = "Your email is required to start a trial. We'll also use it to send you news and " +
                   "offers about SQLParity - you can unsubscribe at any time.",
            AutoSize = true,
            MaximumSize = new Size(450, 0),
            ForeColor = SystemColors.GrayText,
            Margin = new Padding(0, 2, 0, 6)
        };
        var trialGroup = Group("Try it free for 7 days", Row("Your email", _trialEmail), trialNote, _trial);

        var perSite = new Label
        {
            Text = "A license covers the computer that runs the SQLParity service. It is bound to " +
                   "the first computer that activates it. Each purchase includes " +
                   "2 licenses - one for the primary site, one for the DR site.",
            AutoSize = true,
            MaximumSize = new Size(450, 0),
            ForeColor = SystemColors.GrayText,
            Margin = new Padding(0, 6, 0, 2)
        };
        var isolatedNote = new Label
        {
            Text = "No internet on this computer? Download a license file from your account on the " +
                   "Northpeak website, then import it here.",
            AutoSize = true,
            MaximumSize = new Size(450, 0),
            ForeColor = SystemColors.GrayText,
            Margin = new Padding(0, 6, 0, 2)
        };
        var buyGroup = Group("Have a license key?",
            Row("License key", _key), Row("Email used to purchase", _email), _activate, perSite,
            isolatedNote, _import);

        var layout = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            AutoScroll = true,
            WrapContents = false,
            Padding = new Padding(14)
        };
        // The order here fixes the on-screen order from top to bottom: status, trial group, key
        // group, then the optional buy button, and the message line last.
        layout.Controls.AddRange([_status, trialGroup, buyGroup]);
        if (!string.IsNullOrWhiteSpace(BuyUrl))
        {
            layout.Controls.Add(_buy);
        }

        layout.Controls.Add(_message);
        trialGroup.Margin = new Padding(0, 10, 0, 6);
        _buy.Margin = new Padding(0, 6, 0, 0);
        Controls.Add(layout);

        // Every licensing call is a blocking HTTPS round trip, so each handler awaits it off the
        // UI thread. .Wait() here would freeze the whole window.
        _activate.Click += async (_, _) => await ActivateAsync();
        _trial.Click += async (_, _) => await StartTrialAsync();
        _import.Click += async (_, _) => await ImportAsync();
        // UseShellExecute hands the URL to the shell, which opens it with the default handler
        // instead of trying to run it as a program.
        _buy.Click += (_, _) =>
            Process.Start(new ProcessStartInfo(BuyUrl) { UseShellExecute = true });
        // Called last so the status text and the trial controls match the current licence on first
        // display.
        RefreshState();
    }

    /// <summary>
    /// The inner panel fills the box, and the box has a fixed width of 490 while AutoSize lets its
    /// height follow the children.
    /// </summary>
    private static GroupBox Group(string title, params Control[] children)
    {
        var inner = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            AutoSize = true,
            Dock = DockStyle.Fill,
            WrapContents = false
        };
        inner.Controls.AddRange(children);
        var box = new GroupBox { Text = title, AutoSize = true, Width = 490, Padding = new Padding(10) };
        box.Controls.Add(inner);
        return box;
    }

    /// <summary>
    /// The caption has a fixed width of 150, so text boxes in different rows line up in one column.
    /// </summary>
    private static FlowLayoutPanel Row(string caption, TextBox box)
    {
        var row = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            Margin = new Padding(0, 3, 0, 3)
        };
        row.Controls.Add(new Label { Text = caption, Width = 150, TextAlign = ContentAlignment.MiddleLeft, Height = 24 });
        row.Controls.Add(box);
        return row;
    }

    /// <summary>
    /// The status is green when AppLicense allows the program to run and red otherwise, so a trial
    /// in progress and a full licence both show green.
    /// </summary>
    public void RefreshState()
    {
        _status.Text = AppLicense.StatusText();
        _status.ForeColor = AppLicense.IsAllowedToRun ? Color.DarkGreen : Color.DarkRed;
        var canTrial = AppLicense.Status == LicenseStatus.Missing;
        _trial.Enabled = canTrial;
        _trialEmail.Enabled = canTrial;
    }

    private void SetBusy(bool busy)
    {
        _activate.Enabled = !busy;
        _import.Enabled = !busy;
        // Trial controls need both "not busy" and a Missing status, so clearing busy after a
        // successful activation leaves them disabled. The key and email text boxes are not touched
        // here.
        var canTrial = !busy && AppLicense.Status == LicenseStatus.Missing;
        _trial.Enabled = canTrial;
        _trialEmail.Enabled = canTrial;
        _buy.Enabled = !busy;
        UseWaitCursor = busy;
    }

    private void ShowMessage(string text, bool ok)
    {
        _message.Text = text;
        _message.ForeColor = ok ? Color.DarkGreen : Color.DarkRed;
    }

    private async Task ActivateAsync()
    {
        // Both fields are trimmed first, so input that is only spaces counts as empty and stops
        // here without contacting the server.
        var key = _key.Text.Trim();
        var email = _email.Text.Trim();
        if (key.Length == 0 || email.Length == 0)
        {
            ShowMessage("Enter both the license key and the email address you purchased with.", ok: false);
            return;
        }

        SetBusy(true);
        ShowMessage("Contacting the licensing server...", ok: true);
        // The callback lets AppLicense replace the "Contacting..." text with its own progress; on
        // failure the returned detail becomes the final message.
        var (activated, detail) = await AppLicense.ActivateAsync(key, email, text => ShowMessage(text, ok: true));
        // SetBusy runs before RefreshState, so the trial controls are re-evaluated against the
        // licence status after the call has finished.
        SetBusy(false);
        RefreshState();
        ShowMessage(activated ? "License activated. Thank you!" : detail, activated);
        if (activated) { LicenseChanged?.Invoke(); }
    }

    private async Task ImportAsync()
    {
        using var dialog = new OpenFileDialog
        {
            Title = "Import license file",
            Filter = "License files (*.lic)|*.lic|All files (*.*)|*.*"
        };
        // Cancelling the dialog returns before SetBusy, so nothing on the screen changes.
        if (dialog.ShowDialog(this) != DialogResult.OK) { return; }

        SetBusy(true);
        // Unlike activation and trial, no progress callback is passed here; the message line keeps
        // its earlier text until the result arrives.
        var (imported, detail) = await AppLicense.ImportLicenseFileAsync(dialog.FileName);
        SetBusy(false);
        RefreshState();
        ShowMessage(imported ? "License imported. Thank you!" : detail, imported);
        if (imported) { LicenseChanged?.Invoke(); }
    }

    private async Task StartTrialAsync()
    {
        var email = _trialEmail.Text.Trim();
        // The address is checked locally first; a rejected address puts focus back in the box and
        // makes no server call.
        if (!AppLicense.IsValidEmail(email))
        {
            ShowMessage("Enter a valid email address to start your free trial.", ok: false);
            _trialEmail.Focus();
            return;
        }

        SetBusy(true);
        ShowMessage("Contacting the licensing server...", ok: true);
        var (started, detail) = await AppLicense.StartTrialAsync(email, text => ShowMessage(text, ok: true));
        SetBusy(false);
        RefreshState();
        ShowMessage(started ? "Your free trial has started." : detail, started);
        if (started) { LicenseChanged?.Invoke(); }
    }
}
