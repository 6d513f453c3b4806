namespace SQLParity.UI;

/// <summary>
/// Keeps a window on screen at any scaling.
///
/// Forms are scaled by DPI from a 96-dpi design. Once a form is shown (and
/// again after a DPI change), a form larger than the working area is shrunk
/// to fit - optionally letting its content scroll at the original size -
/// and moved so that it lies wholly on the screen.
/// </summary>
internal static class ScreenFit
{
    public static void Init(System.Windows.Forms.Form form, bool scrollContent = false)
    {
        // Design sizes are in 96-dpi units; Dpi mode scales them to the monitor.
        form.AutoScaleDimensions = new System.Drawing.SizeF(96f, 96f);
        form.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;

        System.Drawing.Size? designClient = null;
        form.Shown += (_, _) =>
        {
            // The first client size seen is kept as the design size; later DPI changes must not
            // overwrite it with an already shrunk size.
            designClient ??= form.ClientSize;
            Apply(form, scrollContent, designClient.Value);
        };

        // Deferred with BeginInvoke so the fit runs after WinForms finishes its own rescale for
        // the new DPI. Mono's Windows Forms has no DpiChanged, so it is hooked only where it exists.
        if (typeof(System.Windows.Forms.Form).GetEvent("DpiChanged") is not null) HookDpiChanged();
        void HookDpiChanged() => form.DpiChanged += (_, _) => form.BeginInvoke(new Action(() =>
        {
            designClient ??= form.ClientSize;
            Apply(form, scrollContent, designClient.Value);
        }));
    }

    private static void Apply(System.Windows.Forms.Form form, bool scrollContent, System.Drawing.Size designClient)
    {
        // Minimized or maximized windows are left alone; only a normal window is resized or moved.
        if (form.WindowState != System.Windows.Forms.FormWindowState.Normal) return;

        var work = System.Windows.Forms.Screen.FromControl(form).WorkingArea;

        // A minimum size larger than the screen would block the shrink below, so it is capped to
        // the working area first.
        form.MinimumSize = new System.Drawing.Size(
            Math.Min(form.MinimumSize.Width, work.Width),
            Math.Min(form.MinimumSize.Height, work.Height));

        if (form.Width > work.Width || form.Height > work.Height)
        {
            if (scrollContent)
            {
                form.AutoScroll = true;
                // Content keeps its design size and scrolls, instead of being squeezed with the
                // window.
                form.AutoScrollMinSize = designClient;
            }
            form.Size = new System.Drawing.Size(Math.Min(form.Width, work.Width), Math.Min(form.Height, work.Height));
        }

        // Clamps the window inside the working area; e.g. left 1800, width 400, right edge 1920
        // gives left 1520.
        form.Location = new System.Drawing.Point(
            Math.Max(work.Left, Math.Min(form.Left, work.Right - form.Width)),
            Math.Max(work.Top, Math.Min(form.Top, work.Bottom - form.Height)));
    }
}
