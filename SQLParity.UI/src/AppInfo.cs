using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace SQLParity.UI;

/// <summary>
/// The copy of the application being run for the user, and of the service it is talking to.
/// Versions that are not shown become very hard to debug over the phone.
/// </summary>
internal static class AppInfo
{
    /// <summary>The version stamped into this assembly when it was built, e.g. 1.2.1 (without any build metadata).</summary>
    public static string Version { get; } =
        (typeof(AppInfo).Assembly
                 .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
         ?? typeof(AppInfo).Assembly.GetName().Version?.ToString(3)
         ?? "?")
        .Split('+')[0];

    /// <summary>
    /// Version of another file that ships in the same folder, read straight from the file on
    /// disk so it reflects what is actually installed rather than what this copy embeds.
    /// Used for the service, which can be updated independently.
    /// </summary>
    public static string ExeVersion(string exeFileName)
    {
        // Any failure reading the file ends as "unknown", so the caller always gets text to show.
        // A file that is simply absent is reported as "not found" instead.
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, exeFileName);
            // FileVersion is null when the file carries no version resource, which is also shown
            // as "unknown".
            return !File.Exists(path) ? "not found" : FileVersionInfo.GetVersionInfo(path).FileVersion ?? "unknown";
        }
        catch
        {
            return "unknown";
        }
    }

    /// <summary>A small "SQLParity x  |  service y" label.</summary>
    public static Label VersionLabel(string? serviceVersion = null) => new()
    {
        Text = VersionText(serviceVersion),
        AutoSize = true,
        ForeColor = SystemColors.GrayText,
        Margin = new Padding(3, 8, 12, 3)
    };

    /// <summary>The "SQLParity x  |  service y" text used by <see cref="VersionLabel"/>.</summary>
    public static string VersionText(string? serviceVersion = null) =>
        string.IsNullOrWhiteSpace(serviceVersion)
            ? $"SQLParity {Version}"
            : $"SQLParity {Version}  |  service {serviceVersion}";
}
