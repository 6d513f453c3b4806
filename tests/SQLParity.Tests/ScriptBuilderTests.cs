/*
 * Tests the T-SQL that ScriptBuilder writes for logins, Agent jobs, linked servers, login mappings
 * and server configuration against a target snapshot, "B". They also check what it hands to a
 * person instead of scripting. Anything that cannot be scripted, such as a missing role, login or
 * secret, ends up on the DriftItem as a note or manual action.
 */
using SQLParity.Core.Engine;
using SQLParity.Core.Models;
using Xunit;
using static SQLParity.Tests.Build;

namespace SQLParity.Tests;

public class ScriptBuilderTests
{
    /// <summary>
    /// The target has database Sales, server role sysadmin and an existing login joe, so tests can
    /// refer to things that do or do not exist on B.
    /// </summary>
    static ServerSnapshot Target()
    {
        var t = Snap("B");
        t.Databases.Add("Sales");
        t.ServerRoleNames.Add("sysadmin");
        t.Logins.Add(Login("joe", 5));
        return t;
    }

    /// <summary>
    /// A null CheckPolicy gives CHECK_POLICY = OFF, and CHECK_EXPIRATION is ON only when the policy
    /// is on. The default database is kept only when it exists on B. A null database falls back to
    /// master silently, while a missing one, "Gone", falls back with a note.
    /// </summary>
    [Theory]
    [InlineData(true, true, "Sales", "[Sales], CHECK_EXPIRATION = ON, CHECK_POLICY = ON", false)]
    [InlineData(true, false, null, "[master], CHECK_EXPIRATION = OFF, CHECK_POLICY = ON", false)]
    [InlineData(null, true, "Gone", "[master], CHECK_EXPIRATION = OFF, CHECK_POLICY = OFF", true)]
    public void CreateSqlLoginCarriesHashSidAndPolicy(bool? policy, bool expiration, string? db, string tail, bool noted)
    {
        // A SID of 0x61 is written as SID = 0x61 in the statement.
        var l = Login("x", 0x61);
        (l.CheckPolicy, l.CheckExpiration, l.DefaultDatabase) = (policy, expiration, db);
        var item = new DriftItem();
        var s = ScriptBuilder.CreateLogin(l, Target(), item, true, true);
        Assert.Equal("CREATE LOGIN [x] WITH PASSWORD = 0xAB01 HASHED, SID = 0x61, DEFAULT_DATABASE = " + tail, s.Single());
        Assert.Equal(noted ? "Default database 'Gone' does not exist on B; master is used instead." : null, item.Note);
    }

    [Fact]
    public void SqlLoginWithoutHashIsLeftToAPerson()
    {
        // When the password hash is missing, nothing is scripted, not even the server role, and
        // one manual action explains why.
        var l = Login("x", 1);
        (l.PasswordHash, l.ServerRoles) = (null, ["sysadmin"]);
        var item = new DriftItem();
        Assert.Empty(ScriptBuilder.CreateLogin(l, Target(), item, true, true));
        Assert.Contains("password hash could not be read", item.ManualActions.Single());
    }

    [Fact]
    public void WindowsLoginGetsStatusRolesAndPermissions()
    {
        // The 'U' kind makes this a Windows login, so the statement uses FROM WINDOWS and has no
        // password.
        var l = Login("w", 1, 'U');
        l.IsDisabled = true;
        l.ServerRoles.AddRange(["sysadmin", "custom"]);
        l.Permissions.AddRange([new("VIEW SERVER STATE", "DENY"), new("ALTER TRACE", "GRANT_WITH_GRANT_OPTION")]);
        var item = new DriftItem();
        // The order is create, disable, role membership for roles that exist on B, and then
        // permissions. GRANT_WITH_GRANT_OPTION is written as GRANT ... WITH GRANT OPTION.
        Assert.Equal([
            "CREATE LOGIN [w] FROM WINDOWS WITH DEFAULT_DATABASE = [master]", "ALTER LOGIN [w] DISABLE",
            "ALTER SERVER ROLE [sysadmin] ADD MEMBER [w]", "DENY VIEW SERVER STATE TO [w]", "GRANT ALTER TRACE TO [w] WITH GRANT OPTION",
        ], ScriptBuilder.CreateLogin(l, Target(), item, true, true));
        // The role missing on B, "custom", is dropped from the script and becomes the only manual
        // action.
        Assert.StartsWith("Server role custom does not exist on B", item.ManualActions.Single());
    }

    /// <summary>
    /// Turning the policy on sets CHECK_POLICY before CHECK_EXPIRATION. Turning it off sets
    /// expiration OFF first, even when the login wants expiration on. The extra sysadmin role diff
    /// adds no statement here.
    /// </summary>
    [Theory]
    [InlineData(true, true, "CHECK_POLICY = ON|CHECK_EXPIRATION = ON")]
    [InlineData(true, false, "CHECK_POLICY = ON|CHECK_EXPIRATION = OFF")]
    [InlineData(false, true, "CHECK_EXPIRATION = OFF|CHECK_POLICY = OFF")]
    public void AlterLoginOrdersPolicyAndExpiration(bool policy, bool expiration, string expected)
    {
        var l = Login("x", 1);
        (l.CheckPolicy, l.CheckExpiration) = (policy, expiration);
        FieldDiff[] diffs = [new() { Field = "checkPolicy", Direction = DiffDirection.Changed }, new() { Field = "role:sysadmin", Direction = DiffDirection.ExtraOnTarget }];
        var s = ScriptBuilder.AlterLogin(l, diffs, Target(), new DriftItem());
        Assert.Equal(expected, string.Join("|", s.Select(x => x.Replace("ALTER LOGIN [x] WITH ", ""))));
    }

    /// <summary>
    /// Steps are listed out of id order and the start step is 2, so the script has to sort steps
    /// and can only set the start step after both steps exist.
    /// </summary>
    static JobInfo Job() => new()
    {
        Name = "J", StartStepId = 2, Schedules = { new() { Name = "nightly" } },
        Steps = { new() { Id = 2, Name = "two" }, new() { Id = 1, Name = "one" } },
    };

    /// <summary>
    /// Fails unless every part is present and their first occurrences appear in the order given.
    /// </summary>
    static void InOrder(string sql, params string[] parts)
    {
        var at = parts.Select(k => sql.IndexOf(k, StringComparison.Ordinal)).ToList();
        Assert.DoesNotContain(-1, at);
        Assert.Equal(at.OrderBy(i => i), at);
    }

    [Fact]
    public void CreateJobIsOneAtomicBatchInDependencyOrder()
    {
        // The whole job is one transaction with XACT_ABORT, with the owner declared as sa. It runs
        // category, job, steps by ascending id, start step, schedule, job server and then COMMIT.
        var sql = ScriptBuilder.CreateJob(Job(), true, Target());
        Assert.StartsWith("SET XACT_ABORT ON; BEGIN TRAN;", sql);
        Assert.Contains("DECLARE @owner sysname = N'sa';", sql);
        InOrder(sql, "sp_add_category", "sp_add_job ", "@step_id = 1,", "@step_id = 2,", "@start_step_id = 2", "sp_add_jobschedule", "sp_add_jobserver", "COMMIT;");
    }

    /// <summary>
    /// With neither header nor steps requested, only the enabled state is updated. The header alone
    /// sets the start step without re-adding steps. Steps alone leave the description untouched,
    /// and the differing schedule is dropped together with its unused schedule object.
    /// </summary>
    [Theory]
    [InlineData(false, false, "sp_update_job @job_name = N'J', @enabled = 0;", "sp_delete_jobstep")]
    [InlineData(true, false, "@start_step_id = 2;", "sp_add_jobstep")]
    [InlineData(false, true, "@schedule_name = N'old', @delete_unused_schedule = 1;", "@description")]
    public void UpdateJobTouchesHeaderAndStepsOnlyWhenAsked(bool header, bool steps, string present, string absent)
    {
        var existing = Job();
        // The existing copy's schedule is renamed so that it differs from the wanted "nightly"
        // schedule.
        existing.Schedules[0].Name = "old";
        var sql = ScriptBuilder.UpdateJob(Job(), existing, false, header, steps);
        Assert.StartsWith("SET XACT_ABORT ON; BEGIN TRAN;", sql);
        Assert.Contains(present, sql);
        Assert.DoesNotContain(absent, sql);
        // Old steps are deleted before the new ones are added.
        if (steps) InOrder(sql, "sp_delete_jobstep", "sp_add_jobstep");
    }

    [Theory]
    [InlineData("SQL Server", null, "", true)]
    [InlineData("sql server", "SQLNCLI", "l", true)]
    [InlineData("SQL Server", "MSOLEDBSQL", null, false)]
    [InlineData("SQL Server", null, "other.host", false)]
    [InlineData("Oracle", null, null, false)]
    public void LinkedServerShortFormOnlyForPlainSqlServerLinks(string product, string? provider, string? source, bool shortForm)
    {
        var first = ScriptBuilder.CreateLinkedServer(new() { Name = "L", Product = product, Provider = provider, DataSource = source }, Target(), new())[0];
        Assert.Equal(shortForm, first == "EXEC master.dbo.sp_addlinkedserver @server = N'L', @srvproduct = N'SQL Server'");
        Assert.Equal(!shortForm, first.Contains("@provider = "));
    }

    /// <summary>
    /// A mapping with no local login and no self credential scripts explicit NULLs. A self mapping
    /// for joe, who exists on B, scripts useself TRUE. A remote user, which needs a secret, and a
    /// login missing on B both become manual actions and produce no statement.
    /// </summary>
    [Theory]
    [InlineData(null, false, null, "@useself = N'FALSE', @locallogin = NULL, @rmtuser = NULL, @rmtpassword = NULL")]
    [InlineData("joe", true, null, "@useself = N'TRUE', @locallogin = N'joe'")]
    [InlineData("joe", false, "r", "manual: remote user 'r'")]
    [InlineData("ann", true, null, "manual: login ann doesn't exist on B")]
    public void MappingNeedingASecretOrAMissingLoginIsManual(string? local, bool self, string? remote, string expected)
    {
        var item = new DriftItem();
        var m = new LinkedLoginMapping { LocalLogin = local, UsesSelfCredential = self, RemoteName = remote };
        var s = ScriptBuilder.MappingStatements(new() { Name = "L" }, m, Target(), item).ToList();
        Assert.Contains(expected.Replace("manual: ", ""), expected.StartsWith("manual") ? item.ManualActions.Single() : s.Single());
        Assert.Equal(expected.StartsWith("manual") ? 0 : 1, s.Count);
    }

    /// <summary>
    /// Show advanced options is switched on and back off around the change only for an advanced
    /// option while it was off. The quote in the option name is doubled.
    /// </summary>
    [Theory]
    [InlineData(false, false, "EXEC sys.sp_configure N'it''s', 3; RECONFIGURE;")]
    [InlineData(true, true, "EXEC sys.sp_configure N'it''s', 3; RECONFIGURE;")]
    [InlineData(true, false, "EXEC sys.sp_configure N'show advanced options', 1; RECONFIGURE;|EXEC sys.sp_configure N'it''s', 3; RECONFIGURE;|EXEC sys.sp_configure N'show advanced options', 0; RECONFIGURE;")]
    public void SetConfigSwitchesShowAdvancedOnlyWhenNeeded(bool advanced, bool wasOn, string expected)
        => Assert.Equal(expected, string.Join("|", ScriptBuilder.SetConfig("it's", 3, advanced, wasOn)));
}
