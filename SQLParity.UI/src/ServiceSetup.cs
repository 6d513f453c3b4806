using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using SQLParity.Core.Config;

namespace SQLParity.UI;

/// Setting SQLParity up to run as a Windows service, and taking it down again.
///
/// The work is done by a second copy of the program, started elevated, rather than by the window itself. The two are handed over as
/// a request file under the user's temp directory, written out and deleted again inside one sitting.
internal static class ServiceSetup
{
    public const string InstallSwitch = "--install-service";
    public const string RemoveSwitch = "--remove-service";

    private const string ServiceName = "SQLParity";

    // Exit codes of that second copy. Zero is the only good one; everything else says which step stopped and why.
    public const int ExitOk = 0;
    public const int ExitInvalid = 1;
    public const int ExitWriteFailed = 2;
    public const int ExitCreateFailed = 3;
    public const int ExitAlreadyThere = 4;
    public const int ExitNotThere = 5;

    public static bool Install(IWin32Window owner)
    {
        if (AppMode.IsService) return false;

        SQLParitySettings settings;
        try { settings = File.Exists(Paths.ConfigFile) ? SettingsLoader.Load() : new(); }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or InvalidDataException or UnauthorizedAccessException)
        {
            MessageBox.Show(owner, "The settings could not be read: " + ex.Message, ServiceName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        using var form = new ServiceAccountForm();
        if (form.ShowDialog(owner) != DialogResult.OK) return false;

        // What the machine already has is handed over too: this delivers one configuration, so without this anything a config file
        // applied earlier would be thrown away.
        var changes = new CredentialChanges();
        try { foreach (var (host, protectedPassword) in CredentialStore.Load()) changes.Set[host] = protectedPassword; }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or CryptographicException or UnauthorizedAccessException)
        {
            MessageBox.Show(owner, "The saved SQL passwords could not be read, so they are not carried over (enter them again afterwards): " + ex.Message,
                ServiceName, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        var id        = Guid.NewGuid().ToString("N");
        var tempFile  = Path.Combine(Path.GetTempPath(), "sqlparity-settings-" + id + ".json");
        var requestFile = Path.Combine(Path.GetTempPath(), "sqlparity-service-" + id + ".json");

        try
        {
            File.WriteAllText(tempFile, SettingsLoader.Serialize(settings));
            File.WriteAllText(requestFile, JsonSerializer.Serialize(new ServiceInstallRequest
            {
                SettingsFile = tempFile,
                Changes      = changes,
                Account      = form.Account,
                Password     = form.Password,
            }));

            var psi = new ProcessStartInfo(Environment.ProcessPath!, InstallSwitch + " \"" + requestFile + "\"")
            {
                UseShellExecute = true,
                Verb            = "runas",
            };
            using var process = Process.Start(psi);   // verb runas elevates; declining earns a Win32Exception instead of an exit code
            process?.WaitForExit();
            switch (process?.ExitCode)
            {
                case ExitOk:
                    return true;
                case ExitAlreadyThere:
                    MessageBox.Show(owner, "The SQLParity service is already installed.", ServiceName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return true;
                case ExitInvalid:
                    MessageBox.Show(owner, "The settings were not accepted, so the service was not set up. Check the settings and try again.",
                        ServiceName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                case ExitCreateFailed:
                    MessageBox.Show(owner, "Windows would not create the service. Check the account name and password, and that the account may log on as a service.",
                        ServiceName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
            }
            MessageBox.Show(owner, "The service could not be set up. Nothing was changed in your settings.", ServiceName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            MessageBox.Show(owner, "Installing the service needs administrator approval, and it was not given.", ServiceName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }
        finally
        {
            try { File.Delete(tempFile); } catch (IOException) { }
            WipeAndDelete(requestFile);
        }
    }

    public static bool Remove(IWin32Window owner)
    {
        if (!AppMode.IsService) return false;

        // The service keeps its own copy of the settings, because its account cannot see the owner's profile. Taking that copy before
        // anything is removed is what lets the settings come back afterwards.
        var returnTo = Path.Combine(Path.GetTempPath(), $"sqlparity-config-{Guid.NewGuid():N}.json");

        try
        {
            var psi = new ProcessStartInfo(Environment.ProcessPath!, RemoveSwitch + " \"" + returnTo + "\"")
            {
                UseShellExecute = true,
                Verb            = "runas",
            };
            using var process = Process.Start(psi);
            process?.WaitForExit();
            var done = process?.ExitCode is ExitOk or ExitNotThere;
            if (!done)
            {
                MessageBox.Show(owner, "The service could not be removed.", ServiceName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            if (File.Exists(returnTo))
            {
                var carried = SettingsLoader.Load(returnTo);

                // The saved SQL passwords belonged to the service and cannot be used here, so they are marked as not set and the owner
                // enters them again afterwards.
                foreach (var server in carried.Servers.Where(s => s.Authentication == AuthMode.Sql)) server.SqlPasswordSet = false;

                SettingsLoader.Save(carried, Path.Combine(Paths.RootFor(RunMode.User), "Configs", "SQLParity.json"));
                if (carried.Servers.Exists(s => s.Authentication == AuthMode.Sql))
                    MessageBox.Show(owner, "Your settings were kept. The saved SQL passwords belonged to the service, so open the Servers tab and enter them again.",
                        ServiceName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            return true;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            MessageBox.Show(owner, "Removing the service needs administrator approval, and it was not given.", ServiceName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or InvalidDataException or UnauthorizedAccessException)
        {
            // The service went, which is the point; its settings could not be brought back.
            MessageBox.Show(owner, "The service was removed, but the settings could not be copied back: " + ex.Message, ServiceName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return true;
        }
        finally
        {
            try { File.Delete(returnTo); } catch (IOException) { }
        }
    }

    /// <summary>The elevated install, run by the second copy of the program.</summary>
    public static int RunInstall(string requestFile)
    {
        var created = false;
        try
        {
            AppMode.Force(RunMode.Service);
            if (ServiceIdentity.RawAccount() is not null) return ExitAlreadyThere;

            var request = JsonSerializer.Deserialize<ServiceInstallRequest>(File.ReadAllText(requestFile))
                          ?? throw new InvalidDataException("empty request");
            var settings = SettingsLoader.Load(request.SettingsFile);
            if (settings.Validate().Count > 0) return ExitInvalid;

            var executable = Path.Combine(AppContext.BaseDirectory, "SQLParity.exe");
            if (!File.Exists(executable)) return ExitCreateFailed;

            // binPath is quoted, since the install directory may contain spaces.
            var create = new List<string>
            {
                "create", ServiceName, "binPath=", "\"" + executable + "\"", "start=", "auto", "DisplayName=", ServiceName,
            };
            if (string.IsNullOrWhiteSpace(request.Account))
            {
                create.AddRange(["obj=", "LocalSystem"]);
            }
            else
            {
                create.AddRange(["obj=", request.Account.Trim()]);
                if (!string.IsNullOrEmpty(request.Password)) create.AddRange(["password=", request.Password]);
            }
            if (Run("sc.exe", create) != 0) return ExitCreateFailed;
            created = true;   // a later step that fails deletes the service again, so a retry does not find it already there

            Paths.EnsureAll();   // the folders exist first, so the permissions below land where the service will actually write

            // Local users may modify the state and licence folders.
            // The account the service runs under gets the log and report folders.
            // ICACLS's machine-independent names, so the service also runs on a Windows in another language.
            const string users = "*S-1-5-32-545";   // BUILTIN\Users
            Run("icacls.exe", [Paths.StateDir, "/grant", users + ":(OI)(CI)M"]);
            Run("icacls.exe", [Paths.LicenseDir, "/grant", users + ":(OI)(CI)M"]);
            if (!string.IsNullOrWhiteSpace(request.Account))
            {
                foreach (var dir in (string[]) [Paths.LogDir, Paths.ReportDir])
                    Run("icacls.exe", [dir, "/grant", request.Account.Trim() + ":(OI)(CI)M"]);
            }

            // Only after the service exists: the stored passwords are tied to the account that just changed, so handing them over any
            // earlier would produce decrypt failures that look like anything but what they are.
            if (ConfigInstaller.Install(settings, request.Changes).Count > 0)
            {
                Run("sc.exe", ["delete", ServiceName]);
                return ExitInvalid;
            }

            Run("sc.exe", ["description", ServiceName, "Keeps logins, Agent jobs, operators and linked servers the same across SQL Server instances (availability group replicas, DR pairs, any set of servers)."]);
            Run("sc.exe", ["failure", ServiceName, "reset=", "86400", "actions=", "restart/60000/restart/60000/restart/60000"]);
            Run("sc.exe", ["start", ServiceName]);
            return ExitOk;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or
                                          System.Text.Json.JsonException or InvalidDataException or CryptographicException)
        {
            if (created) Run("sc.exe", ["delete", ServiceName]);
            return ExitWriteFailed;
        }
    }

    public static int RunRemove(string copyConfigTo)
    {
        try
        {
            AppMode.Force(RunMode.Service);
            if (ServiceIdentity.RawAccount() is null) return ExitNotThere;

            // Taken while it still exists, so the settings in it are not gone before anyone had a chance to see them.
            if (File.Exists(Paths.ConfigFile)) File.Copy(Paths.ConfigFile, copyConfigTo, true);

            // Waiting first is the part that is easy to skip and that sc delete then fights with: the record survives until the process
            // that was just asked to stop has actually gone.
            Run("sc.exe", ["stop", ServiceName]);
            for (var i = 0; i < 30; i++)
            {
                using var svc = new System.ServiceProcess.ServiceController(ServiceName);
                if (svc.Status == System.ServiceProcess.ServiceControllerStatus.Stopped) break;
                Thread.Sleep(500);
            }

            return Run("sc.exe", ["delete", ServiceName]) == 0 ? ExitOk : ExitWriteFailed;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or InvalidOperationException)
        {
            return ExitWriteFailed;
        }
    }

    private static int Run(string file, IEnumerable<string> arguments)
    {
        var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, file))
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        foreach (var a in arguments) psi.ArgumentList.Add(a);
        using var process = Process.Start(psi)!;
        process.StandardOutput.ReadToEnd();
        process.StandardError.ReadToEnd();
        process.WaitForExit();
        return process.ExitCode;
    }

    /// <summary>Overwrite before deleting: the file holds passwords, and a delete that is never reached would otherwise leave them in
    /// the temp folder.</summary>
    private static void WipeAndDelete(string path)
    {
        try
        {
            if (!File.Exists(path)) return;
            File.WriteAllBytes(path, new byte[new FileInfo(path).Length]);
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
