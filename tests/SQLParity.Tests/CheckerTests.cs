using System.Diagnostics;
using SQLParity.Core.Config;
using SQLParity.Core.Engine;
using SQLParity.Core.Models;
using SQLParity.Core.Reporting;
using Xunit;

namespace SQLParity.Tests;

/// <summary>The checker's passes and the back end's commands, against three stand-in servers.</summary>
public class CheckerTests
{
    [Fact]
    public async Task A_check_request_is_answered_with_a_report_and_a_status_file()
    {
        using var s = new StandIns();
        Paths.EnsureAll();
        File.WriteAllText(Paths.CheckRequestFile, CheckRequest.For([StandIns.Group]).Serialize());
        var run = await new Checker("9.9.9").RunPassAsync(CancellationToken.None);

        Assert.False(File.Exists(Paths.CheckRequestFile));
        Assert.Equal(run!.StartedUtc, StatusStore.ReadLatestReport()!.StartedUtc);
        Assert.True(File.Exists(Paths.LatestReportHtml));
        var status = StatusStore.Read()!;
        Assert.False(status.Running);
        Assert.Equal(run.DriftCount, status.DriftCount);
        Assert.Equal("9.9.9", status.Version);
        // UtcNow is read after the pass has finished, so this requires the next run to be
        // scheduled more than 59 minutes after the assertion itself.
        Assert.True(status.NextRunUtc > DateTime.UtcNow.AddMinutes(59));
    }

    [Fact]
    public async Task An_apply_request_applies_and_the_report_shows_it()
    {
        using var s = new StandIns();
        Paths.EnsureAll();
        File.WriteAllText(Paths.ApplyRequestFile, new ApplyTarget(StandIns.Group, "Login", "report_reader", s.Names[2]).Serialize());
        await new Checker("1").RunPassAsync(CancellationToken.None);

        var item = StatusStore.ReadLatestReport()!.AllItems.Single(i => i.Name == "report_reader" && i.ObjectType == "Login");
        Assert.Equal(ApplyStatus.Succeeded, item.Applied);
        Assert.Contains(s.States[2].Logins, l => l.Name == "report_reader");
        Assert.Equal(1, StatusStore.Read()!.AppliedCount);
    }

    [Fact]
    public async Task An_unreadable_apply_request_applies_nothing()
    {
        using var s = new StandIns();
        Paths.EnsureAll();
        // This JSON text is cut off after its first key, so it cannot be parsed; the pass must
        // still finish, set ApplyPerformed to false and put the failure at the start of the status
        // message.
        File.WriteAllText(Paths.ApplyRequestFile, "{ \"Group\": ");
        var run = await new Checker("1").RunPassAsync(CancellationToken.None);

        Assert.False(run!.ApplyPerformed);
        Assert.StartsWith("The apply request could not be read", StatusStore.Read()!.Message);
        Assert.DoesNotContain(s.States[2].Logins, l => l.Name == "report_reader");
    }

    [Fact]
    public async Task The_licence_gate_stops_a_pass_and_the_commands_while_not_licensed()
    {
        using var s = new StandIns();
        Paths.EnsureAll();
        File.WriteAllText(Paths.CheckRequestFile, "now");
        // PassAsync is expected to return null while unlicensed, yet still to remove the check
        // request, write no report, and record the unlicensed state in the status file.
        Assert.Null(await new Checker("1").PassAsync(CancellationToken.None));
        Assert.False(File.Exists(Paths.CheckRequestFile));
        Assert.Null(StatusStore.ReadLatestReport());
        var status = StatusStore.Read()!;
        Assert.False(status.Licensed);
        Assert.StartsWith("Not licensed", status.LicenseText);

        // SQLParity.exe script, run as the window runs it, refuses too.
        var start = new ProcessStartInfo("mono", $"\"{Path.Combine(AppContext.BaseDirectory, "SQLParity.exe")}\" script")
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        start.EnvironmentVariables["XDG_DATA_HOME"] = s.Root;
        using var p = Process.Start(start)!;
        // Standard error is read to its end before waiting, so the child cannot stall on a full
        // pipe; exit code 3, the refusal text and empty standard output are then required.
        var error = p.StandardError.ReadToEnd();
        Assert.True(p.WaitForExit(60000));
        Assert.Equal(3, p.ExitCode);
        Assert.Contains("SQLParity is not licensed", error);
        Assert.Equal("", p.StandardOutput.ReadToEnd());
    }

    [Fact]
    public async Task The_fix_script_has_a_section_per_server_with_the_real_statements()
    {
        using var s = new StandIns();
        var script = await SQLParity.Commands.ScriptAsync(SettingsLoader.Load(), CancellationToken.None);
        // The third server must have its own section (an index above 0) and the first server,
        // whose login hash the script copies, must have none.
        var sql03 = script.IndexOf($"-- Run this section on {s.Names[2]}", StringComparison.Ordinal);
        Assert.True(sql03 > 0);
        Assert.DoesNotContain($"-- Run this section on {s.Names[0]}", script);
        // Builds the expected hex literal from the first server's stored hash: for example the
        // bytes 0xAB, 0x01 give "0xAB01", which must appear in the CREATE LOGIN line after the
        // third server's section header.
        var hash = "0x" + string.Concat(s.States[0].Logins.Single(l => l.Name == "report_reader").PasswordHash!.Select(b => b.ToString("X2")));
        Assert.True(script.IndexOf($"CREATE LOGIN [report_reader] WITH PASSWORD = {hash} HASHED", StringComparison.Ordinal) > sql03);
        // The script must carry real hashes rather than the "(hidden)" placeholder, and no
        // statement for the max degree of parallelism option.
        Assert.DoesNotContain("(hidden)", script);
        Assert.DoesNotContain("max degree of parallelism", script);
    }

    [Fact]
    public async Task Remove_writes_what_happened_and_refuses_in_report_only()
    {
        using var s = new StandIns();
        var removal = new List<RemovalRequest> { new(StandIns.Group, "Job", "Old cleanup", "Old cleanup", null) };
        Assert.Contains($"{s.Names[1]}: removed", await SQLParity.Commands.RemoveAsync(removal, CancellationToken.None));

        var settings = SettingsLoader.Load();
        // Report only mode is saved, and the job is added again on the third server so there is
        // something left to remove; the command must refuse and the job must still be there.
        settings.ApplyMode = ApplyMode.ReportOnly;
        s.Save(settings);
        s.States[2].Jobs.Add(new SqlServerStandIn.JobState { Name = "Old cleanup" });
        Assert.StartsWith("Not removed: 'How it runs' is set to Report only", await SQLParity.Commands.RemoveAsync(removal, CancellationToken.None));
        Assert.Contains(s.States[2].Jobs, j => j.Name == "Old cleanup");
    }
}
