using SQLParity.Core.Engine;
using SQLParity.Core.Models;
using SQLParity.UI;
using Xunit;

namespace SQLParity.Tests;

/// <summary>What the window's buttons ask for reaches the checker as the same request.</summary>
public class WindowTests
{
    [Fact]
    public async Task The_request_files_the_window_writes_are_read_back_by_the_checker_as_the_same_request()
    {
        using var s = new StandIns();
        var checker = new Checker("1");

        // Naming a group that does not exist leads to a pass with no groups. A null request then
        // checks every group, and only Production is configured.
        TrayApplicationContext.RequestCheck(["Elsewhere"]);
        Assert.Empty((await checker.RunPassAsync(CancellationToken.None))!.Groups);
        TrayApplicationContext.RequestCheck(null);
        Assert.Equal(StandIns.Group, (await checker.RunPassAsync(CancellationToken.None))!.Groups.Single().Name);

        // Two chosen fixes, then every automatic fix ("Apply ALL fixes").
        TrayApplicationContext.RequestApplyMany([
            new ApplyTarget(StandIns.Group, "Login", "report_reader", s.Names[2]),
            new ApplyTarget(StandIns.Group, "Operator", "DBA Team", s.Names[2])]);
        var chosen = (await checker.RunPassAsync(CancellationToken.None))!;
        Assert.Equal(2, chosen.AppliedCount);
        Assert.Contains(s.States[2].Logins, l => l.Name == "report_reader");

        // A null target asks for every automatic fix, which includes the app_user login.
        TrayApplicationContext.RequestApply(null);
        var all = (await checker.RunPassAsync(CancellationToken.None))!;
        Assert.True(all.ApplyPerformed);
        Assert.Equal(ApplyStatus.Succeeded, all.AllItems.Single(i => i.Name == "app_user" && i.ObjectType == "Login").Applied);
    }
}
