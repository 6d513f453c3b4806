/*
 * Runs whole checks, applies and removals through SyncRunner and ObjectRemover, then asserts both
 * on the returned RunResult and on the per-server state objects in s.States. Each test creates its
 * own StandIns in a using block and only then loads settings, so the servers and their files last
 * only for that test. Several tests edit s.States between two runs: a new SyncRunner sees those
 * edits, and an apply writes its changes into the same objects. s.Names[0] is the group's
 * reference server throughout, and the other two are the targets being compared.
 */
using SQLParity.Core.Config;
using SQLParity.Core.Engine;
using SQLParity.Core.Models;
using SQLParity.Core.Sql;
using Xunit;

namespace SQLParity.Tests;

/// <summary>The check, apply and remove jobs through SyncRunner and ObjectRemover, against three stand-in servers.</summary>
public class EndToEndTests
{
    /// <summary>
    /// Finds one drift item by type, name and target server in the run's only group. Single throws
    /// if there is more than one group, or if the item is missing or repeated, so a bad lookup
    /// fails the test.
    /// </summary>
    private static DriftItem Item(RunResult run, string type, string name, string server)
        => run.Groups.Single().Items.Single(i => i.ObjectType == type && i.Name == name && i.TargetReplica == server);

    /// <summary>
    /// Ignores the target server, so this is true while any server still shows drift for that type
    /// and name.
    /// </summary>
    private static bool Has(RunResult run, string type, string name)
        => run.Groups.Single().Items.Any(i => i.ObjectType == type && i.Name == name);

    [Fact]
    public async Task A_check_finds_each_kind_of_difference_across_three_servers()
    {
        using var s = new StandIns();
        // false only checks; the same call with true also applies fixes.
        var run = await new SyncRunner(SettingsLoader.Load()).RunAsync(false, CancellationToken.None);
        var g = run.Groups.Single();
        Assert.Empty(g.Errors);
        // Every item is compared against this first server.
        Assert.Equal(s.Names[0], g.SourceReplica);
        var (sql02, sql03) = (s.Names[1], s.Names[2]);
        Assert.Equal(DriftKind.Missing, Item(run, "Login", "report_reader", sql03).Kind);
        // A differing password hash is reported with this marker text, not its bytes.
        Assert.Contains(Item(run, "Login", "app_user", sql03).Diffs, d => d.Field == "passwordHash" && d.Target == "(hidden, different)");
        Assert.Equal(DriftKind.Extra, Item(run, "Job", "Old cleanup", sql02).Kind);
        Assert.Contains(Item(run, "Operator", "DBA Team", sql03).Diffs, d => d.Target == "dba-oncall@corp.example");
        // ExplicitOnly marks a server setting that Apply ALL leaves alone, as the next test shows.
        Assert.True(Item(run, "ServerConfig", "max degree of parallelism", sql03).ExplicitOnly);
        Assert.Equal(DriftKind.Missing, Item(run, "DbUser", "Sales: report_reader", sql03).Kind);
        Assert.Contains(Item(run, "DbUser", "Sales: app_user", sql03).Diffs, d => d.Field == "role:db_datawriter");
        Assert.True(Item(run, "Hardware", "CPU and memory", sql03).InfoOnly);
        // All three servers must be reachable and report the same version string.
        Assert.Equal(3, g.Replicas.Count(r => r.Reachable && r.Version == "16.0.4125.3 RTM"));
    }

    [Fact]
    public async Task Applying_all_fixes_leaves_only_what_is_never_applied_on_its_own()
    {
        using var s = new StandIns();
        var settings = SettingsLoader.Load();
        // With no list of picks, true applies every auto-fixable item in one pass.
        var applied = await new SyncRunner(settings).RunAsync(true, CancellationToken.None);
        Assert.True(applied.ApplyPerformed);
        Assert.Equal(0, applied.ApplyFailedCount);
        // The login missing on the third server was created by the apply.
        Assert.Equal(ApplyStatus.Succeeded, Item(applied, "Login", "report_reader", s.Names[2]).Applied);

        // A fresh runner with the same settings re-reads the servers, so what it finds is what the
        // apply left unchanged.
        var after = await new SyncRunner(settings).RunAsync(false, CancellationToken.None);
        Assert.Empty(after.Groups.Single().Errors);
        Assert.DoesNotContain(after.Groups.Single().Items, i => i.ObjectType is "Login" or "Operator" or "DbUser");
        // Extra objects, server settings and hardware facts are never applied by Apply ALL.
        Assert.True(Has(after, "Job", "Old cleanup") && Has(after, "ServerConfig", "max degree of parallelism"));
        // Nothing that remains is auto-fixable, so another Apply ALL would do nothing.
        Assert.Equal(0, after.AutoFixableCount);
        // The stand-in wrote the fixes back to its state file.
        Assert.Contains("report_reader", File.ReadAllText(Path.Combine(s.Root, "sql03.json")));
    }

    [Fact]
    public async Task The_chosen_ways_of_fixing_one_object()
    {
        using var s = new StandIns();
        var settings = SettingsLoader.Load();
        var (sql01, sql02, sql03) = (s.Names[0], s.Names[1], s.Names[2]);
        // SQL03 already has the same job as SQL02.
        s.States[2].Jobs.Add(SqlServerStandIn.InstanceState.Load(Path.Combine(s.Root, "sql02.json")).Jobs.Single(j => j.Name == "Old cleanup"));
        // Each ApplyTarget names the group, the type and name, the item's target server, and how
        // to fix it.
        var picks = new List<ApplyTarget>
        {
            // Copy from a server to named servers: SQL01 and SQL02 take SQL03's operator.
            new(StandIns.Group, "Operator", "DBA Team", sql03, OnlyTo: [sql01, sql02], CopyFrom: sql03),
            // Copy to the other servers: the job only SQL02 has.
            new(StandIns.Group, "Job", "Old cleanup", sql02, CopyToOthers: true),
            // Make the reference match: SQL01 takes SQL03's server setting.
            new(StandIns.Group, "ServerConfig", "max degree of parallelism", sql03, Reverse: true),
        };
        // Passing picks limits the apply to these items instead of every auto-fixable one.
        var run = await new SyncRunner(settings).RunAsync(true, CancellationToken.None, picks);
        Assert.Null(run.Message);
        Assert.Equal(ApplyStatus.Succeeded, Item(run, "Job", "Old cleanup", sql02).Applied);
        Assert.Equal("dba-oncall@corp.example", s.States[0].Operators.Single().Email);
        Assert.Equal("dba-oncall@corp.example", s.States[1].Operators.Single().Email);
        Assert.All(s.States, st => Assert.Contains(st.Jobs, j => j.Name == "Old cleanup"));
        // Reverse copied the third server's value onto the reference, so its value is now 8.
        Assert.Equal(8, s.States[0].Configurations.Single(c => c.Name == "max degree of parallelism").Value);
        // Nothing else was touched.
        Assert.DoesNotContain(s.States[2].Logins, l => l.Name == "report_reader");

        // A new check finds no remaining drift for the operator or the job on any server.
        var after = await new SyncRunner(settings).RunAsync(false, CancellationToken.None);
        Assert.False(Has(after, "Operator", "DBA Team") || Has(after, "Job", "Old cleanup"));

        // Copying to the others leaves a copy that another server already has, and that differs, as it is.
        s.States[0].Jobs.RemoveAll(j => j.Name == "Old cleanup");
        // SQL03 keeps its copy of the job but with a changed description, so that copy now differs
        // from SQL02's.
        s.States[2].Jobs.Single(j => j.Name == "Old cleanup").Description = "kept on SQL03";
        // Reuses only the job pick from the list above.
        await new SyncRunner(settings).RunAsync(true, CancellationToken.None, [picks[1]]);
        Assert.Contains(s.States[0].Jobs, j => j.Name == "Old cleanup");
        Assert.Equal("kept on SQL03", s.States[2].Jobs.Single(j => j.Name == "Old cleanup").Description);
    }

    [Fact]
    public async Task A_removal_and_its_refusals()
    {
        using var s = new StandIns();
        var settings = SettingsLoader.Load();
        // RemoveAsync works on every server in the group and returns a per-server outcome instead
        // of throwing.
        var result = await ObjectRemover.RemoveAsync(settings, StandIns.Group, "Job", "Old cleanup", CancellationToken.None);
        Assert.DoesNotContain(s.States[1].Jobs, j => j.Name == "Old cleanup");
        // ToText has one line per server, in the form "name: removed" or "name: not there".
        Assert.Contains($"{s.Names[1]}: removed", result.ToText());
        Assert.Contains($"{s.Names[0]}: not there", result.ToText());

        var group = settings.FindGroup(StandIns.Group)!;
        // Refusal returns a reason text when a removal is not allowed; this login is the one the
        // settings connect as.
        Assert.Contains("signs in with this login", ObjectRemover.Refusal(settings, group, "Login", "sqlparity"));
        // sa and a database user are refused too; only the refusal itself is checked here.
        Assert.NotNull(ObjectRemover.Refusal(settings, group, "Login", "sa"));
        Assert.NotNull(ObjectRemover.Refusal(settings, group, "DbUser", "Sales: app_user"));
        // The * in the exclusion pattern matches the rest of the name, so "Nightly backup" falls
        // under it.
        settings.Scope.ExcludeJobs.Add("Nightly*");
        var refused = await ObjectRemover.RemoveAsync(settings, StandIns.Group, "Job", "Nightly backup", CancellationToken.None);
        // A refused removal reports "not done" and leaves the job on every server.
        Assert.Contains("not done", refused.ToText());
        Assert.All(s.States, st => Assert.Contains(st.Jobs, j => j.Name == "Nightly backup"));

        // A login with a session open cannot be dropped: the server's error is reported, not thrown.
        var failed = await ObjectRemover.RemoveAsync(settings, StandIns.Group, "Login", "app_user", CancellationToken.None, [s.Names[0]]);
        // The last argument limits the removal to the first server, and that server's error
        // message appears in the text.
        Assert.Contains("FAILED: Could not drop login 'app_user'", failed.ToText());
    }

    [Fact]
    public async Task An_unreachable_server_and_a_wrong_password_end_in_the_groups_errors()
    {
        using var s = new StandIns();
        var settings = s.Settings();
        // A short timeout keeps the unreachable server from stalling the test.
        settings.ConnectTimeoutSeconds = 3;
        // Starting and stopping a listener on port 0 gives a loopback port that was just free, so
        // nothing is listening there when the run connects.
        var closed = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        closed.Start();
        var nobody = "127.0.0.1," + ((System.Net.IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        // The extra server uses SQL authentication like the others and is added to the group's
        // members, so the run tries to reach it.
        settings.Servers.Add(new ServerSettings { Name = nobody, Authentication = AuthMode.Sql, SqlUser = "sqlparity" });
        settings.Groups[0].Members.Add(nobody);
        // s.Save writes the settings and returns the object handed to the runner.
        var run = await new SyncRunner(s.Save(settings)).RunAsync(false, CancellationToken.None);
        Assert.Contains(run.Groups.Single().Errors, e => e.StartsWith($"Server {nobody} is unreachable"));
        // One unreachable member becomes a group error, while the reachable servers are still
        // compared.
        Assert.NotEmpty(run.Groups.Single().Items);

        // The second argument of Save sets the password, here a wrong one, so the servers refuse
        // the login.
        var wrong = await new SyncRunner(s.Save(s.Settings(), "not the password")).RunAsync(false, CancellationToken.None);
        var errors = wrong.Groups.Single().Errors;
        Assert.Contains(errors, e => e.Contains("Login failed for user 'sqlparity'"));
        // Because no server could be read, the group also carries this error in place of a
        // comparison.
        Assert.Contains("Fewer than two servers could be read, so there is nothing to compare.", errors);
    }

    [Fact]
    public async Task Login_activity_is_remembered_between_checks()
    {
        using var s = new StandIns();
        var settings = SettingsLoader.Load();
        var first = await new SyncRunner(settings).RunAsync(false, CancellationToken.None);
        // Activity on the missing item records where the login was last used and how many sessions
        // it has open; here that is SQL02 with one session.
        var seen = Item(first, "Login", "report_reader", s.Names[2]).Activity!;
        Assert.Equal(s.Names[1], seen.LastUsedOn);
        Assert.Equal(1, seen.OpenSessions);

        // Clearing the second server's sessions removes the live evidence, so the next check has
        // only what was stored.
        s.States[1].Sessions.Clear();
        var second = await new SyncRunner(settings).RunAsync(false, CancellationToken.None);
        var remembered = Item(second, "Login", "report_reader", s.Names[2]).Activity!;
        // The last-used time carries over from the first check while the open-session count drops
        // to 0; Paths.ActivityFile holds that time between runs.
        Assert.Equal(seen.LastUsedUtc, remembered.LastUsedUtc);
        Assert.Equal(0, remembered.OpenSessions);
        Assert.True(File.Exists(Paths.ActivityFile));
    }

    [Fact]
    public async Task The_reader_skips_what_the_scope_switches_off_and_warns_about_what_it_cannot_read()
    {
        using var s = new StandIns();
        var settings = SettingsLoader.Load();
        // With jobs, operators and server facts switched off, the reader leaves those lists empty
        // and gives no warnings.
        var scope = new SyncScope { Jobs = false, Operators = false, ServerFacts = false };
        // ReadAsync reads one server directly, with explicit credentials and scope, without going
        // through a SyncRunner.
        var snap = await SnapshotReader.ReadAsync("one", s.Names[0], null, settings, CancellationToken.None,
            new SqlCredentialInfo("sqlparity", "Parity#2026"), scope);
        Assert.Empty(snap.Jobs);
        Assert.Empty(snap.Operators);
        Assert.Empty(snap.Hardware);
        Assert.Empty(snap.Warnings);
        // The first server has five logins; with full rights the reader also gets their password
        // hashes.
        Assert.Equal(5, snap.Logins.Count);
        Assert.NotNull(snap.Logins.Single(l => l.Name == "app_user").PasswordHash);
        // DatabaseSecurity is keyed by database name, and each principal's permissions are keyed
        // by text such as this one.
        Assert.Contains(snap.DatabaseSecurity["Sales"], p => p.Name == "report_reader" && p.Permissions.Any(x => x.Key == "SELECT ON [dbo].[Orders]"));

        // A login without VIEW SERVER STATE or access to every database still reads, with warnings.
        var limited = await SnapshotReader.ReadAsync("one", s.Names[0], null, settings, CancellationToken.None,
            new SqlCredentialInfo("report_reader", "Reports#1"), new SyncScope());
        // Missing rights become warnings and null values: no hardware, no activity and no password
        // hashes, and a warning for each database it cannot enter, while a readable one such as
        // Sales still appears.
        Assert.Contains(limited.Warnings, w => w.StartsWith("The hardware could not be read"));
        Assert.Contains(limited.Warnings, w => w.StartsWith("The users and roles of database model"));
        Assert.Null(limited.Activity);
        Assert.Null(limited.Logins.Single(l => l.Name == "app_user").PasswordHash);
        Assert.True(limited.DatabaseSecurity.ContainsKey("Sales"));
    }
}
