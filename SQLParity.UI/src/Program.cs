using Serilog;
using SQLParity.Core.Config;
using SQLParity.Core.Licensing;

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
    /// The elevated saves and service set-up run by a second copy of this program, then the tray
    /// application itself.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        string? Arg(int i) => args.Length > i ? args[i] : null;
        switch (Arg(0))
        {
            case InstallConfigSwitch when Arg(1) is { } settings: return InstallConfig(settings, Arg(2) ?? "");
            case ServiceSetup.InstallSwitch when Arg(1) is { } request: return ServiceSetup.RunInstall(request);
            case ServiceSetup.RemoveSwitch when Arg(1) is { } returnTo: return ServiceSetup.RunRemove(returnTo);
            case RestartedSwitch when int.TryParse(Arg(1), out var pid): WaitForExit(pid); break;
        }
        Log.Logger = new LoggerConfiguration()
            .WriteTo.File(Path.Combine(Paths.LogDir, "sqlparity-ui-.log"), rollingInterval: RollingInterval.Day, retainedFileCountLimit: 30)
            .CreateLogger();
        AppLicense.Initialize();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new TrayApplicationContext());
        Log.CloseAndFlush();
        return 0;
    }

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
