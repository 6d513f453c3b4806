using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using SQLParity.Core.Config;

namespace SQLParity.UI;

/// <summary>
/// Saves the settings file (SQLParity.json) and the credential store from the UI.
///
/// Writes **directly** when the account running it can - that is the normal case, because
/// the default locations are under %ProgramData%. When they are not (the shared UI on a
/// terminal server, a standalone client in %LOCALAPPDATA%, or a non-administrator who uses a
/// fallback location) it asks Windows for approval and has the same UI exe save the form's
/// settings from an elevated process.
///
/// It has to be the SAME exe: the credential store encrypts with DPAPI, which is bound to the
/// Windows account, so an elevated process runs as the administrator - not as the user whose
/// settings are being saved - and could neither read a password the user had typed nor store
/// one they can read.
/// </summary>
internal static class ConfigSaver
{
    /// <summary>
    /// Saves the form's settings.
    /// </summary>
    /// <param name="owner">The window the prompt is centred on.</param>
    /// <param name="changes">Credentials the UI prompted for. <c>Set</c> keys are stored in the
    /// protected store; <c>RenamedFrom</c> maps a fresh settings key to the literal title that a
    /// prompt-created server block was saved under, so its stored credentials stay reachable.
    /// Passwords never travel as command-line arguments: the JSON is written to a temp file first.</param>
    public static bool Save(Control owner, SQLParitySettings settings, CredentialChanges changes)
    {
        try
        {
            // Rejected values come back as a list and are shown here, not retried elevated. Only a
            // refused write (UnauthorizedAccessException) goes on to ask for approval.
            List<string> problems = ConfigInstaller.Install(settings, changes, null, null, true);
            if (problems.Count > 0)
            {
                MessageBox.Show(owner, string.Join(Environment.NewLine, problems),
                    "SQLParity - check the settings", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            return true;
        }
        catch (UnauthorizedAccessException) { return SaveElevated(owner, settings, changes); }
        catch (Exception ex) when (ex is IOException or System.Security.Cryptography.CryptographicException)
        {
            // Only I/O and cryptography failures are reported here; any other exception reaches
            // the caller.
            MessageBox.Show(owner, $"The settings could not be saved: {ex.Message}",
                "SQLParity", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
    }

    /// <summary>
    /// Hands the settings and any password changes to an elevated copy of this program. The
    /// password travels as a file rather than a command-line argument, which would appear in
    /// process listings. The file is wiped and deleted whatever happens.
    /// </summary>
    private static bool SaveElevated(Control owner, SQLParitySettings settings, CredentialChanges changes)
    {
        // 32 hex characters, so neither name is guessable.
        var guid = Guid.NewGuid().ToString("N");
        var settingsFile = Path.Combine(Path.GetTempPath(), $"sqlparity-settings-{guid}.json");
        var credentialsFile = Path.Combine(Path.GetTempPath(), $"sqlparity-pw-{guid}.json");
        // The credentials file is written and passed only when something is set or renamed.
        // Otherwise the elevated copy receives the settings path alone.
        var hasCredentialWork = changes.Set.Count > 0 || changes.RenamedFrom.Count > 0;
        try
        {
            File.WriteAllText(settingsFile, SettingsLoader.Serialize(settings));
            if (hasCredentialWork)
            {
                File.WriteAllText(credentialsFile, JsonSerializer.Serialize(changes));
            }

            var exe = Environment.ProcessPath
                      ?? throw new InvalidOperationException("Cannot find the SQLParity_UI executable.");
            // Verb "runas" takes effect only with UseShellExecute true; that is what raises the
            // Windows approval prompt.
            var startInfo = new ProcessStartInfo(exe)
            {
                UseShellExecute = true,
                Verb = "runas"
            };
            // Both paths are quoted because the temp folder can contain spaces.
            startInfo.Arguments = $"--install-config \"{settingsFile}\"" +
                                  (hasCredentialWork ? $" \"{credentialsFile}\"" : "");
            using var process = Process.Start(startInfo);
            // This blocks the calling thread until the elevated copy exits.
            process?.WaitForExit();
            // Exit code 0 means saved and 2 means the values were refused. Anything else is
            // treated as a failed write, including a null when Process.Start returned no process.
            switch (process?.ExitCode)
            {
                case 0: return true;
                case 2:
                    // The elevated copy answered in full: it would not accept these values.
                    MessageBox.Show(owner, "The settings were not accepted. Check the server names and try again.",
                        "SQLParity", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                default:
                    MessageBox.Show(owner, $"The settings could not be written to {Paths.ConfigFile}",
                        "SQLParity", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
            }
        }
        catch (System.ComponentModel.Win32Exception) // the administrator said no to the prompt
        {
            MessageBox.Show(owner, "Not saved: changing the SQLParity settings needs administrator approval.",
                "SQLParity", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }
        finally
        {
            // The settings file holds no passwords, so a plain delete is enough. A failed delete
            // is ignored so it cannot replace the save result.
            try { File.Delete(settingsFile); } catch (IOException) { }

            // Overwrite before delete so the credential file does not linger recoverably on disk.
            WipeAndDelete(credentialsFile);
        }
    }

    /// <summary>
    /// A missing file is a no-op, which covers saves that had no credential work.
    /// </summary>
    private static void WipeAndDelete(string path)
    {
        try
        {
            if (!File.Exists(path)) { return; }
            // Zeroes the file at its current length before deleting it. If either step fails the
            // file is left behind and the user is not told.
            File.WriteAllBytes(path, new byte[new FileInfo(path).Length]);
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
