/*
 * Checks the validation of trial e-mail addresses, and checks that a licensing server refusing
 * every request leaves the app unlicensed. The constructor points the license file into the test's
 * temporary root and removes the retry delay. Dispose clears that override before the base class
 * restores the root and deletes the folder.
 */
using SQLParity.Core.Licensing;
using Xunit;

namespace SQLParity.Tests;

public class LicenseTests : TempRoot
{
    /// <summary>
    /// Start of the message a refused trial returns; activation is expected to return the same
    /// message.
    /// </summary>
    const string Refused = "The licensing server refused the request";

    public LicenseTests()
    {
        AppLicense.LicenseFilePathOverride = Path.Combine(Root, "License", "license.json");
        // A zero delay keeps clock retries from slowing the test.
        AppLicense.ClockRetryDelay = TimeSpan.Zero;
    }

    public override void Dispose()
    {
        AppLicense.LicenseFilePathOverride = null;
        base.Dispose();
    }

    /// <summary>
    /// Surrounding spaces are accepted; a host without a dot, a trailing dot, the display-name form
    /// and blank text are not.
    /// </summary>
    [Theory]
    [InlineData("dba@corp.example", true)]
    [InlineData("  dba@corp.example ", true)]
    [InlineData("dba@localhost", false)]
    [InlineData("dba@corp.example.", false)]
    [InlineData("Dba <dba@corp.example>", false)]
    [InlineData("not an address", false)]
    [InlineData(" ", false)]
    public void TrialEmailMustBeARealAddress(string email, bool valid)
        => Assert.Equal(valid, AppLicense.IsValidEmail(email));

    [Fact]
    public async Task RefusingServerLeavesTheAppUnlicensed()
    {
        var trial = await AppLicense.StartTrialAsync(" dba@corp.example ");
        Assert.False(trial.Ok);
        Assert.StartsWith(Refused, trial.Message);
        Assert.True(File.Exists(AppLicense.LicenseFilePath)); // the install id is kept before asking

        var activate = await AppLicense.ActivateAsync("KEY", "dba@corp.example");
        // Activation fails with exactly the trial's refusal message.
        Assert.Equal((false, trial.Message), activate);

        var missing = Path.Combine(Root, "none.json");
        Assert.Equal((false, "The license file was not found: " + missing), await AppLicense.ImportLicenseFileAsync(missing));
        var before = File.ReadAllText(AppLicense.LicenseFilePath);
        // Importing the license file onto itself is rejected and leaves its content unchanged.
        Assert.False((await AppLicense.ImportLicenseFileAsync(AppLicense.LicenseFilePath)).Ok);
        Assert.Equal(before, File.ReadAllText(AppLicense.LicenseFilePath));

        // With no accepted trial or key, the app may not run and shows no expiry warning.
        Assert.False(AppLicense.IsAllowedToRun);
        Assert.StartsWith("Not licensed", AppLicense.StatusText());
        Assert.Null(AppLicense.ExpiryWarning());
    }
}
