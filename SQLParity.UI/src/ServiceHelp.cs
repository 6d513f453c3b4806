using System.Diagnostics;
using System.ServiceProcess;
using System.Text.RegularExpressions;

namespace SQLParity.UI;

/// <summary>
/// What to do when the service will not start, told to a technician
/// rather than a programmer.
///
/// When the service's log-on account, its program file, or the account's
/// right to log on as a service is wrong, Windows only gives codes; this
/// class turns those codes into plain advice.
/// </summary>
internal static class ServiceHelp
{
    private const string Name = "SQLParity";

    /// <summary>Win32 exit code, then the service's own code, as reported by
    /// <c>sc queryex</c> (WIN32_EXIT_CODE, SERVICE_EXIT_CODE).</summary>
    public static (int win32, int specific) ExitCodes()
    {
        try
        {
            // sc.exe is taken from the system directory by full path rather than found on the
            // search path.
            using var p = Process.Start(new ProcessStartInfo(
                Path.Combine(Environment.SystemDirectory, "sc.exe"), $"queryex {Name}")
            {
                RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true
            })!;
            var text = p.StandardOutput.ReadToEnd();
            // Output was already read to the end, so this wait only bounds how long a hung sc.exe
            // can hold the call.
            p.WaitForExit(5000);
            return (Number(text, "WIN32_EXIT_CODE"), Number(text, "SERVICE_EXIT_CODE"));
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception
                                     or InvalidOperationException or IOException)
        {
            // When sc.exe cannot be run, zeros come back, which Explain reads as a clean stop.
            return (0, 0);
        }
    }

    internal static int Number(string text, string key)
    {
        // Takes the first decimal number after the key; no match or an overflowing value yields 0.
        var m = Regex.Match(text, key + @"\s*:\s*(\d+)");
        return m.Success && int.TryParse(m.Groups[1].Value, out var n) ? n : 0;
    }

    public static string Explain(int win32, int specific)
    {
        const string logs = @"C:\ProgramData\SQLParity\Logs";
        // Only the Win32 code picks the advice; the service's own code is shown only for 1066.
        return win32 switch
        {
            // ERROR_SERVICE_LOGON_FAILED
            1069 =>
                "Windows refused to start the service with the account it is set to run as: " +
                "the password is wrong, or that account does not have the \"Log on as a service\" " +
                "right on this computer.\r\n\r\n" +
                "Fix: open services.msc, SQLParity > Properties > Log On, and re-enter the account " +
                "(a gMSA ends in $ and needs no password); then give the account the right in " +
                "Local Security Policy > Local Policies > User Rights Assignment > Log on as a service. " +
                "Or choose Local System there.",

            // ERROR_SERVICE_REQUEST_TIMEOUT
            1053 =>
                $"The service did not answer Windows in time. Look at the newest file in {logs} " +
                "for the reason.",

            // ERROR_FILE_NOT_FOUND / PATH_NOT_FOUND / BAD_EXE / SERVICE_NOT_FOUND
            2 or 3 or 193 or 1058 =>
                "The SQLParity program file is missing or cannot run. Run the installer again.",

            5 =>
                "Access was denied. The account the service runs as cannot read the installed " +
                "program; run the installer again or check the account in services.msc.",

            // ERROR_PROCESS_ABORTED: it started but died without answering
            1067 =>
                $"The service process ended unexpectedly. Look at the newest file in {logs} for the reason.",

            // ERROR_SERVICE_SPECIFIC_ERROR
            1066 =>
                $"The service stopped with its own error {specific}. Look at the newest file in {logs}.",

            // A clean exit: it ran and then stopped without an error
            0 =>
                "The service is stopped without an error: someone stopped it, or it ended by itself. " +
                $"Starting it again is safe; if it stops again, look in {logs}.",

            _ => $"Windows reported error {win32} when the service last stopped. Look in {logs}, " +
                 "and in Event Viewer > Windows Logs > System."
        };
    }

    /// <summary>
    /// Starts the service through an elevated <c>sc start</c>, which makes
    /// Windows show the UAC prompt, then waits for it to be running.
    /// </summary>
    public static async Task<(bool started, string detail)> StartElevatedAsync()
    {
        try
        {
            // Runs on a worker thread so waiting for sc.exe does not freeze the window.
            await Task.Run(() =>
            {
                var info = new ProcessStartInfo(
                    Path.Combine(Environment.SystemDirectory, "sc.exe"), $"start {Name}")
                {
                    UseShellExecute = true, Verb = "runas",
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                using var p = Process.Start(info)!;
                p.WaitForExit();
            });
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return (false, "Starting the service needs administrator approval, and it was not given.");
        }

        try
        {
            using var sc = new ServiceController(Name);
            // Waits up to 20 seconds for Running; a timeout or a missing service falls to the
            // explanation below.
            sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(20));
            return (true, "The service is running.");
        }
        catch (Exception ex) when (ex is System.ServiceProcess.TimeoutException
                                     or System.TimeoutException or System.InvalidOperationException)
        {
            // Reads the codes Windows recorded for the last stop so the user gets advice rather
            // than a bare timeout.
            var (win32, specific) = ExitCodes();
            return (false, "The service did not start.\r\n\r\n" + Explain(win32, specific));
        }
    }
}
