/*
 * Tests of the drift comparison: snapshots built with Build's Pair or Snap are passed to Compare,
 * optionally with a SyncScope and target details, and the resulting items are checked through
 * Show, whose text lists each item as name and kind joined by "|". The tests cover the order of
 * kinds, scope flags and wildcard exclusions, login identity conflicts, hidden password hashes,
 * the job enabled policy, the statements that get scripted, and the manual actions left to a
 * person. SyncScope flags and lists are reached by reflection, so one theory covers every property
 * named in its rows.
 */
using SQLParity.Core.Config;
using SQLParity.Core.Engine;
using SQLParity.Core.Models;
using Xunit;
using static SQLParity.Tests.Build;

namespace SQLParity.Tests;

public class DriftEngineTests
{
    /// <summary>
    /// Keeps only the items of one object type, in the order Compare returned them.
    /// </summary>
    static List<DriftItem> Of(string type, List<DriftItem> items) => items.Where(i => i.ObjectType == type).ToList();

    [Theory]
    [InlineData("Operator", "a Missing|b Different|c Extra")]
    [InlineData("Login", "a Missing|b Different|c Extra")]
    [InlineData("LinkedServer", "a Missing|b Different|c Extra")]
    [InlineData("Job", "a Missing|b Different|c Extra")]
    [InlineData("Hardware", "CPU and memory Different")]
    [InlineData("Drive", "a Missing|b Different|c Extra")]
    [InlineData("ServerConfig", "b Different")]
    [InlineData("DbUser", "db: a Missing|db: b Different|db: c Extra")]
    public void EachKindIsMissingDifferentOrExtra(string type, string expected)
    {
        // For most kinds the expected text is "a Missing|b Different|c Extra"; Hardware gives a
        // single combined item, and ServerConfig reports only the option that differs.
        var (a, b) = Pair();
        Assert.Equal(expected, Show(Of(type, Compare(a, b))));
    }

    [Fact]
    public void KindsComeInFixedOrderAndOnlyScriptedFixesAreAutoFixable()
    {
        var (a, b) = Pair();
        var items = Compare(a, b);
        // Distinct keeps the order of first appearance, so this checks that the kinds appear in
        // exactly this order and that no other kind appears.
        Assert.Equal(["Operator", "Login", "LinkedServer", "Job", "Hardware", "Drive", "ServerConfig", "DbUser"], items.Select(i => i.ObjectType).Distinct());
        // AutoFixable must equal exactly "has statements and is not Extra": an item that has
        // statements and is Missing or Different is fixable, while an Extra item never is.
        Assert.All(items, i => Assert.Equal(i.Statements.Count > 0 && i.Kind != DriftKind.Extra, i.AutoFixable));
        Assert.All(items.Where(i => i.ObjectType is "Hardware" or "Drive"), i => Assert.True(i.InfoOnly && i.Statements.Count == 0));
    }

    [Theory]
    [InlineData("Operators", "Operator")]
    [InlineData("Logins", "Login")]
    [InlineData("LinkedServers", "LinkedServer")]
    [InlineData("Jobs", "Job")]
    [InlineData("ServerFacts", "Hardware,Drive")]
    [InlineData("ServerConfiguration", "ServerConfig")]
    [InlineData("DatabasePermissions", "DbUser")]
    public void ScopeFlagOffReadsNothingOfThatKind(string flag, string types)
    {
        var (a, b) = Pair();
        var scope = new SyncScope();
        // Switches off the named flag on a fresh scope; the result must equal the full comparison
        // with that flag's kinds filtered out, for example ServerFacts removes both Hardware and
        // Drive.
        typeof(SyncScope).GetProperty(flag)!.SetValue(scope, false);
        Assert.Equal(Show(Compare(a, b).Where(i => !types.Split(',').Contains(i.ObjectType))), Show(Compare(a, b, scope)));
    }

    [Theory]
    [InlineData("ExcludeLogins", "B*", "Login", "a Missing|c Extra")]
    [InlineData("ExcludeOperators", "?", "Operator", "")]
    [InlineData("ExcludeLinkedServers", "c", "LinkedServer", "a Missing|b Different")]
    [InlineData("ExcludeJobs", "A", "Job", "b Different|c Extra")]
    [InlineData("ExcludeJobCategories", "cat b", "Job", "a Missing|c Extra")]
    [InlineData("ExcludeConfigOptions", "b", "ServerConfig", "")]
    public void ExclusionsMatchWildcardsOnBothSides(string list, string pattern, string type, string expected)
    {
        var (a, b) = Pair();
        var scope = new SyncScope();
        ((List<string>)typeof(SyncScope).GetProperty(list)!.GetValue(scope)!).Add(pattern);
        Assert.Equal(expected, Show(Of(type, Compare(a, b, scope))));
    }

    [Theory]
    [InlineData('S', 1, "y", 'S', 1, "x Conflict|y Extra", "already used on B by login 'y'")]
    [InlineData('S', 1, "x", 'S', 2, "x Conflict", "different SID")]
    [InlineData('S', 1, "x", 'U', 2, "x Conflict", "different kind of login")]
    [InlineData('U', 1, "x", 'U', 2, "", null)]
    public void LoginIdentityConflicts(char type, int sid, string targetName, char targetType, int targetSid, string expected, string? note)
    {
        // Rows: the SID of A's x already belongs to B's y (a conflict for x, and y is Extra); the
        // same name with another SID; another login type; two type 'U' logins with different SIDs,
        // which give no item at all.
        var a = Snap("A"); var b = Snap("B");
        a.Logins.Add(Login("x", sid, type));
        b.Logins.Add(Login(targetName, targetSid, targetType));
        var items = Compare(a, b);
        Assert.Equal(expected, Show(items));
        // Each conflict must carry the note, must not be auto-fixable and must script nothing; in
        // the last row there are no items, so the null note is never used.
        Assert.All(items.Where(i => i.Kind == DriftKind.Conflict), c => Assert.True(c.Note.Contains(note!) && !c.AutoFixable && c.Statements.Count == 0));
    }

    [Fact]
    public void PasswordHashIsHiddenInDiffsAndPreview()
    {
        var a = Snap("A"); var b = Snap("B");
        a.Logins.Add(Login("x", 1));
        // Statements carry the real hash, 0xAB01 as Build.Login sets it, while the diff and the
        // preview show "(hidden)" in its place.
        var create = Compare(a, b).Single();
        Assert.Equal("(hidden)", create.Diffs.Single(d => d.Field == "passwordHash").Source);
        Assert.Contains("PASSWORD = 0xAB01 HASHED", create.Statements[0]);
        Assert.Contains("PASSWORD = (hidden) HASHED", create.PreviewScript[0]);

        // With a different hash on B, both sides of the diff stay hidden and only an ALTER LOGIN
        // is scripted.
        b.Logins.Add(Login("x", 1));
        b.Logins[0].PasswordHash = [0xCD];
        var change = Compare(a, b).Single();
        var d = change.Diffs.Single();
        Assert.Equal(("passwordHash", "(hidden)", "(hidden, different)"), (d.Field, d.Source, d.Target));
        Assert.Equal("ALTER LOGIN [x] WITH PASSWORD = 0xAB01 HASHED", change.Statements.Single());
    }

    [Theory]
    [InlineData(JobEnabledPolicy.MirrorSource, false, true, false, 0, null)]
    [InlineData(JobEnabledPolicy.MirrorSource, true, null, true, 1, null)]
    [InlineData(JobEnabledPolicy.PrimaryOnly, false, null, true, 0, "disabled on B (secondary)")]
    [InlineData(JobEnabledPolicy.PrimaryOnly, true, true, false, 1, "enabled on B (current primary)")]
    [InlineData(JobEnabledPolicy.PrimaryOnly, true, false, true, 0, "disabled")]
    [InlineData(JobEnabledPolicy.PrimaryOnly, true, null, true, 1, "enabled")]
    public void JobEnabledStateFollowsThePolicy(JobEnabledPolicy policy, bool primary, bool? intended, bool sourceEnabled, int expected, string? note)
    {
        var a = Snap("A"); var b = Snap("B");
        a.Jobs.Add(new JobInfo { Name = "J", Enabled = sourceEnabled });
        // B always starts in the state opposite to the expected one, so there is exactly one diff
        // and its Source is the value that gets set.
        b.Jobs.Add(new JobInfo { Name = "J", Enabled = expected == 0 });
        var map = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        // The map ignores case, so the key "j" still matches the job "J".
        if (intended is { } i) map["j"] = i;
        // Rows: MirrorSource copies A's state whatever the other values are; PrimaryOnly disables
        // the job on a secondary, and on the primary uses the intended state when one is given
        // (true gives 1 even though A has it off) and A's state otherwise.
        var item = Compare(a, b, new() { JobEnabledPolicy = policy }, new() { TargetIsPrimary = primary, IntendedJobEnabled = map }).Single();
        Assert.Equal(expected.ToString(), item.Diffs.Single().Source);
        Assert.Contains($"@enabled = {expected};", item.Statements.Single());
        // A note must be present exactly when the row expects one.
        Assert.Equal(note is null, item.Note is null);
        if (note != null) Assert.Contains(note, item.Note);
    }

    [Fact]
    public void IntendedJobStateIsOnWhereAnyServerRunsItUnderPrimaryOnly()
    {
        var a = Snap("A"); var b = Snap("B");
        a.Jobs.AddRange([new() { Name = "J", Enabled = true }, new() { Name = "K" }]);
        b.Jobs.AddRange([new() { Name = "j" }, new() { Name = "K" }]);
        // The default scope gives an empty map; under PrimaryOnly J maps to true because A enables
        // it, and K, whose Enabled is left unset on both servers, maps to false.
        Assert.Empty(SyncRunner.ComputeIntendedJobState([a, b], new SyncScope()));
        var intended = SyncRunner.ComputeIntendedJobState([a, b], new SyncScope { JobEnabledPolicy = JobEnabledPolicy.PrimaryOnly });
        Assert.True(intended["J"] && !intended["K"]);
    }

    /// <summary>
    /// A job whose single step runs under proxy P, so the proxy can be checked when steps are
    /// rescripted.
    /// </summary>
    static JobInfo Job() => new() { Name = "J", Enabled = true, Owner = "bob", Steps = { new() { Id = 1, Name = "s", Proxy = "P" } } };

    [Fact]
    public void ChangedJobScriptsOnlyWhatDiffers()
    {
        var a = Snap("A"); var b = Snap("B");
        a.Jobs.Add(Job()); b.Jobs.Add(Job());
        (b.Jobs[0].Enabled, b.Jobs[0].Owner) = (false, "alice"); // owner is ignored while B has no login bob
        var item = Compare(a, b).Single();
        Assert.Equal("enabled", item.Diffs.Single().Field);
        // Only the enabled flag differs, so the one statement ends with a single sp_update_job
        // followed by COMMIT, each line ending in Environment.NewLine.
        Assert.EndsWith("sp_update_job @job_name = N'J', @enabled = 1;" + Environment.NewLine + "COMMIT;" + Environment.NewLine, item.Statements.Single());

        // Once B has a login named bob, the owner difference counts as well; the job is updated
        // with @start_step_id while its steps stay untouched, so no manual action arises.
        b.Logins.Add(Login("bob", 9));
        item = Of("Job", Compare(a, b)).Single();
        Assert.Contains(item.Diffs, d => d.Field == "owner");
        Assert.Contains("@start_step_id = 1;", item.Statements.Single());
        Assert.DoesNotContain("sp_delete_jobstep", item.Statements[0]);
        Assert.Empty(item.ManualActions);

        // A changed step command makes the steps be deleted and written again, and recreating the
        // step that uses proxy P then needs a manual action.
        b.Jobs[0].Steps[0].Command = "SELECT 2";
        item = Of("Job", Compare(a, b)).Single();
        Assert.Contains("sp_delete_jobstep", item.Statements.Single());
        Assert.Contains("proxy 'P'", item.ManualActions.Single());
    }

    [Theory]
    [InlineData(true, true, false, 3)]
    [InlineData(true, true, true, 1)]
    [InlineData(false, true, false, 0)]
    public void ServerConfigIsExplicitAndRestartOnlyOptionsAreManual(bool dynamic, bool advanced, bool showAdvancedOn, int statements)
    {
        var a = Snap("A"); var b = Snap("B");
        a.Configs.AddRange([new() { Name = "show advanced options" }, new() { Name = "opt", ValueInUse = 5 }]);
        b.Configs.AddRange([new() { Name = "show advanced options", ValueInUse = showAdvancedOn ? 1 : 0 },
            new() { Name = "opt", ValueInUse = 4, IsDynamic = dynamic, IsAdvanced = advanced }]);
        var item = Compare(a, b).Single();
        Assert.True(item.ExplicitOnly);
        Assert.Equal((statements, dynamic, dynamic ? 0 : 1), (item.Statements.Count, item.AutoFixable, item.ManualActions.Count));
        Assert.Contains("EXEC sys.sp_configure N'opt', 5; RECONFIGURE;", dynamic ? item.Statements[statements / 2] : item.ManualActions[0]);
    }

    [Fact]
    public void LinkedServerScriptsOptionsAndLeavesTheRestToAPerson()
    {
        var a = Snap("A"); var b = Snap("B");
        a.LinkedServers.Add(new()
        {
            Name = "L", Catalog = "one", RpcOut = true,
            Mappings = { new() { UsesSelfCredential = true }, new() { LocalLogin = "app", RemoteName = "r" }, new() { LocalLogin = "joe", UsesSelfCredential = true } },
        });
        b.LinkedServers.Add(new() { Name = "L", Catalog = "two", Mappings = { new() { LocalLogin = "joe", RemoteName = "q" } } });
        // Only the rpc out option and A's default self mapping (no local login, so @locallogin =
        // NULL) are scripted; the mapping with remote user r, the joe mapping that differs from
        // B's, and the catalog difference become manual actions, in that order.
        var item = Compare(a, b).Single();
        Assert.Equal(2, item.Statements.Count);
        Assert.EndsWith("@optname = N'rpc out', @optvalue = N'true'", item.Statements[0]);
        Assert.EndsWith("@useself = N'TRUE', @locallogin = NULL", item.Statements[1]);
        Assert.Collection(item.ManualActions, m => Assert.Contains("remote user 'r'", m),
            m => Assert.Contains("mapping for 'joe' differs", m), m => Assert.Contains("definition differs (catalog)", m));
    }

    [Fact]
    public void FactsOfAnUnreadableSideAreNotCompared()
    {
        var a = Snap("A"); var b = Snap("B");
        a.Hardware["cpus"] = "4";
        // B has no hardware facts, so A's cpus value is not compared and nothing drifts.
        Assert.Empty(Compare(a, b));
    }

    [Theory]
    [InlineData(DriftKind.Missing, true)]
    [InlineData(DriftKind.Different, true)]
    [InlineData(DriftKind.Extra, false)]
    [InlineData(DriftKind.Conflict, false)]
    public void SealMakesOnlyMissingAndDifferentFixable(DriftKind kind, bool fixable)
    {
        // With a statement, only Missing and Different become fixable after Seal; without
        // statements, no kind does.
        Assert.Equal(fixable, new DriftItem { Kind = kind, Statements = ["GO"] }.Seal().AutoFixable);
        Assert.False(new DriftItem { Kind = kind }.Seal().AutoFixable);
    }
}
