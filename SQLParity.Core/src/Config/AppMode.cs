namespace SQLParity.Core.Config;

/// <summary>
/// Whether SQLParity runs as the Windows service or as the signed-in user's application. It is the
/// service as soon as the service is installed, unless a program forces its mode.
/// </summary>
public static class AppMode
{
    private static RunMode? _mode;

    public static RunMode Mode => _mode ??= ServiceIdentity.RawAccount() is null ? RunMode.User : RunMode.Service;

    public static bool IsService => Mode == RunMode.Service;

    /// <summary>No service is installed: the window's own process runs the checker.</summary>
    public static bool IsApplication => !IsService;

    public static void Force(RunMode mode) => _mode = mode;
}

/// <summary>The Windows service record of SQLParity.</summary>
public static class ServiceIdentity
{
    /// <summary>The account the SQLParity service logs on as, or null when no service is installed.</summary>
    public static string? RawAccount()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\SQLParity");
            return key?.GetValue("ObjectName") as string ?? (key is null ? null : "LocalSystem");
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }
}
