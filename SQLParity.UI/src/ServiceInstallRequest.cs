/*
 * Holds the settings file, credential changes and the service account with an optional password.
 */
using System.ServiceProcess;
using SQLParity.Core.Config;

namespace SQLParity.UI;

internal sealed class ServiceInstallRequest
{
    public string SettingsFile { get; set; } = "";
    public CredentialChanges Changes { get; set; } = new();
    public string Account { get; set; } = "";
    public string? Password { get; set; }
}
