using Serilog;
using SQLParity.Core.Config;

namespace SQLParity.UI;

/// <summary>
/// The interactive application.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Startup switch used to install copied settings.
    /// </summary>
    public const string InstallConfigSwitch = "--install-config";

    /// <summary>
    /// Startup switch passed to a relaunched copy of this app, together
    /// with the process id of the copy that started it.
    /// </summary>
    public const string RestartedSwitch = "--restarted";

    /// <summary>
    /// The new copy gets this process id so it can wait for this one to exit before taking over.
    /// </summary>
    public static void Restart()
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                Environment.ProcessPath!, $"{RestartedSwitch} {Environment.ProcessId}")
            {
                UseShellExecute = false
            });
        }
        catch (System.ComponentModel.Win32Exception)
        {
        }
    }

    private static void WaitForExit(int pid)
    {
        try
        {
            using var p = System.Diagnostics.Process.GetProcessById(pid);
            // Waits at most 20 seconds; after that the new copy goes on even if the old one is
            // still alive.
            p.WaitForExit(20000);
        }
        catch (ArgumentException) { }   // already gone
    }

    private static int InstallConfig(string source, string changes)
    {
        try
        {
            // Exit code 0 when the installer returns nothing, 2 when it returns any items.
            return ConfigInstaller.InstallFrom(source, changes).Count == 0 ? 0 : 2;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException
                                     or System.Security.Cryptography.CryptographicException)
        {
            // Access, file or decryption failures give exit code 3 instead of an unhandled crash.
            return 3;
        }
    }
}
