/*
 * Builds T-SQL text that brings a target server in line with a source snapshot, for database users
 * and roles, sp_configure options, logins, Agent operators and jobs, and linked servers. Each
 * public method takes the source object, often the target's ServerSnapshot, and the DriftItem
 * being fixed, and returns statements in the order they must run. Anything that can't be scripted
 * becomes a line in item.ManualActions, and caveats are appended to item.Note, so callers should
 * read both after building. Job methods return one transactional batch; the others return separate
 * statements.
 */
using System.Text;
using SQLParity.Core.Models;
using SQLParity.Core.Util;

namespace SQLParity.Core.Engine;

/// <summary>Turns a drift item into the T-SQL statements that reconcile it.</summary>
public static class ScriptBuilder
{
    /// <summary>
    /// Every database-level statement carries its own USE prefix, so each string selects its
    /// database by itself instead of depending on a statement run before it.
    /// </summary>
    private static string Use(string db) => $"USE {SqlText.Id(db)};\n";

    // ---- database-level principals (users and roles) ------------------

    public static List<string> CreateDbPrincipal(string db, DbPrincipalInfo p, ServerSnapshot target, DriftItem item)
    {
        // Statement order matters: the principal is created first, then its role memberships and
        // permissions, which both need the principal to exist.
        var s = new List<string>();
        if (p.IsRole)
        {
            s.Add(Use(db) + $"CREATE ROLE {SqlText.Id(p.Name)}");
        }
        else
        {
            // A user with no login can't be scripted with FOR LOGIN. The early return also skips
            // its roles and permissions, so the caller gets an empty list and one manual action.
            if (p.LoginName == null)
            {
                item.ManualActions.Add(
                    $"Database {db}: user {p.Name} has no login on the source (it is a contained or orphaned user); create it by hand on {target.Replica}.");
                return s;
            }
            // A missing login only adds a note; CREATE USER is still emitted and will fail unless
            // the login is created earlier in the same run. Note texts are joined with a single
            // space.
            if (!target.Logins.Any(l => l.Name.Equals(p.LoginName, StringComparison.OrdinalIgnoreCase)))
            {
                item.Note = (item.Note == null ? "" : item.Note + " ")
                    + $"The login {p.LoginName} does not exist on {target.Replica} yet; it is created first when the logins are applied too.";
            }
            // DEFAULT_SCHEMA is added only for a non-empty schema. For example, user app with
            // schema sales gives CREATE USER ... FOR LOGIN ... WITH DEFAULT_SCHEMA = sales.
            s.Add(Use(db) + $"CREATE USER {SqlText.Id(p.Name)} FOR LOGIN {SqlText.Id(p.LoginName)}"
                + (string.IsNullOrEmpty(p.DefaultSchema) ? "" : $" WITH DEFAULT_SCHEMA = {SqlText.Id(p.DefaultSchema!)}"));
        }
        // A user with two roles and one permission yields four statements: the CREATE, two ALTER
        // ROLE, and one GRANT or DENY.
        foreach (var role in p.Roles)
            s.Add(Use(db) + $"ALTER ROLE {SqlText.Id(role)} ADD MEMBER {SqlText.Id(p.Name)}");
        foreach (var perm in p.Permissions)
            s.Add(Use(db) + DbPermissionSql(perm, p.Name));
        return s;
    }

    /// <summary>
    /// Maps each field difference to at most one statement. Differences that exist only on the
    /// target are never removed, so extra memberships and permissions stay in place.
    /// </summary>
    public static List<string> AlterDbPrincipal(string db, DbPrincipalInfo source,
        IReadOnlyCollection<FieldDiff> diffs, ServerSnapshot target, DriftItem item)
    {
        var s = new List<string>();
        foreach (var d in diffs)
        {
            if (d.Direction == DiffDirection.ExtraOnTarget) continue;   // left alone, like logins
            // If the source has no default schema, a defaultSchema difference produces nothing.
            // The same holds for a login difference when the source user has no login.
            if (d.Field == "defaultSchema" && !string.IsNullOrEmpty(source.DefaultSchema))
                s.Add(Use(db) + $"ALTER USER {SqlText.Id(source.Name)} WITH DEFAULT_SCHEMA = {SqlText.Id(source.DefaultSchema!)}");
            else if (d.Field == "login" && source.LoginName != null)
                s.Add(Use(db) + $"ALTER USER {SqlText.Id(source.Name)} WITH LOGIN = {SqlText.Id(source.LoginName)}");
            else if (d.Field == "type")
                item.ManualActions.Add($"Database {db}: user {source.Name} is a different kind of user on {target.Replica} (SQL / Windows / external); recreate it by hand.");
            else if (d.Field.StartsWith("role:", StringComparison.Ordinal))
                s.Add(Use(db) + $"ALTER ROLE {SqlText.Id(d.Field[5..])} ADD MEMBER {SqlText.Id(source.Name)}");
            else if (d.Field.StartsWith("perm:", StringComparison.Ordinal))
            {
                // Field names carry a five-character prefix, so "perm:X" is looked up by Key X. If
                // no source permission has that key, the difference emits nothing.
                var perm = source.Permissions.FirstOrDefault(p => p.Key == d.Field[5..]);
                if (perm != null) s.Add(Use(db) + DbPermissionSql(perm, source.Name));
            }
        }
        return s;
    }

    /// <summary>GRANT/DENY sub-statement for a database-level permission row.</summary>
    private static string DbPermissionSql(DbPermission perm, string grantee)
    {
        // Any state starting with DENY becomes DENY and everything else becomes GRANT. A state
        // containing GRANT_OPTION adds WITH GRANT OPTION; for example, GRANT_WITH_GRANT_OPTION
        // gives GRANT ... WITH GRANT OPTION.
        var verb = perm.State.StartsWith("DENY", StringComparison.OrdinalIgnoreCase) ? "DENY" : "GRANT";
        var withGrant = perm.State.Contains("GRANT_OPTION", StringComparison.OrdinalIgnoreCase)
            ? " WITH GRANT OPTION" : "";
        // Class 0 is a database-wide permission and needs no ON clause. Class 3 is a schema, so
        // SELECT on schema sales for grantee app becomes GRANT SELECT ON SCHEMA::sales TO app. Any
        // other class uses the securable text as it stands, plus an optional column list.
        var on = perm.Class switch
        {
            0 => "",
            3 => $" ON SCHEMA::{perm.Securable}",
            _ => $" ON {perm.Securable}" + (perm.Column == null ? "" : $" ({SqlText.Id(perm.Column)})")
        };
        return $"{verb} {perm.Permission}{on} TO {SqlText.Id(grantee)}{withGrant}";
    }

    // ---- server configuration -----------------------------------------

    /// <summary>
    /// Builds the sp_configure batch for one option. Options flagged advanced
    /// need "show advanced options" enabled around them; when it was off, the
    /// switch is flipped off again afterwards.
    /// </summary>
    public static List<string> SetConfig(string name, long value, bool advanced, bool showAdvancedWasOn)
    {
        // Doubling single quotes keeps the option name valid inside the N'...' literal. The value
        // is a long, so it is written without quotes.
        var escaped = name.Replace("'", "''");
        var script = new List<string>();
        // For an advanced option while the switch is off, the result has three statements: switch
        // on, set the option, switch off. In every other case it has just the one sp_configure
        // call.
        if (advanced && !showAdvancedWasOn)
            script.Add("EXEC sys.sp_configure N'show advanced options', 1; RECONFIGURE;");
        script.Add($"EXEC sys.sp_configure N'{escaped}', {value}; RECONFIGURE;");
        if (advanced && !showAdvancedWasOn)
            script.Add("EXEC sys.sp_configure N'show advanced options', 0; RECONFIGURE;");
        return script;
    }

    // ---- logins -------------------------------------------------------

    /// <summary>
    /// Creates a login (SQL logins with their hashed password and SID, or
    /// from Windows), then its account status, its membership in
    /// server-level roles and its server-level permissions.
    /// </summary>
    public static List<string> CreateLogin(LoginInfo l, ServerSnapshot target, DriftItem item,
        bool includeRoles, bool includePermissions)
    {
        var s = new List<string>();
        // The default database is resolved first, so its fallback note is recorded even when a SQL
        // login later returns early with a manual action.
        var defaultDb = ResolveDatabase(l.DefaultDatabase, target, item);

        if (l.IsSql)
        {
            // Without the source hash no CREATE LOGIN can reproduce the password. The empty list
            // also skips the disable step, roles and permissions.
            if (l.PasswordHash == null)
            {
                item.ManualActions.Add($"Create SQL login {l.Name} manually: the password hash could not be read from the source.");
                return s;
            }
            // A null CheckPolicy counts as off. Expiration is turned on only when policy is on
            // too, because SQL Server rejects CHECK_EXPIRATION = ON together with CHECK_POLICY =
            // OFF.
            var enforce = l.CheckPolicy == true;
            var enforceExpire = enforce && l.CheckExpiration == true;
            s.Add($"CREATE LOGIN {SqlText.Id(l.Name)} WITH PASSWORD = {SqlText.Hex(l.PasswordHash)} HASHED, " +
                  $"SID = {SqlText.Hex(l.Sid)}, DEFAULT_DATABASE = {SqlText.Id(defaultDb)}, " +
                  $"CHECK_EXPIRATION = {(enforceExpire ? "ON" : "OFF")}, CHECK_POLICY = {(enforce ? "ON" : "OFF")}");
        }
        else
        {
            // Windows logins need no password or SID, only the resolved default database.
            s.Add($"CREATE LOGIN {SqlText.Id(l.Name)} FROM WINDOWS WITH DEFAULT_DATABASE = {SqlText.Id(defaultDb)}");
        }
        // A new login is enabled by default, so a disabled source login needs this extra ALTER.
        if (l.IsDisabled) s.Add($"ALTER LOGIN {SqlText.Id(l.Name)} DISABLE");

        // RoleGrants is lazy, but AddRange enumerates it right away, so manual actions for missing
        // roles are recorded before this method returns.
        if (includeRoles) s.AddRange(RoleGrants(l, l.ServerRoles, target, item));
        if (includePermissions)
            s.AddRange(l.Permissions.Select(p => Permission(l.Name, p)));
        return s;
    }

    public static List<string> AlterLogin(LoginInfo source, IReadOnlyCollection<FieldDiff> diffs, ServerSnapshot target, DriftItem item)
    {
        var s = new List<string>();
        var id = SqlText.Id(source.Name);
        // Differences that exist only on the target are dropped here, so they never produce a
        // statement. A set makes each field trigger at most once.
        var fields = diffs.Where(d => d.Direction != DiffDirection.ExtraOnTarget).Select(d => d.Field).ToHashSet();

        // Each difference is emitted (and applied) as its own ALTER LOGIN.
        if (fields.Contains("passwordHash") && source.PasswordHash != null)
            s.Add($"ALTER LOGIN {id} WITH PASSWORD = {SqlText.Hex(source.PasswordHash)} HASHED");
        if (fields.Contains("defaultDatabase"))
            s.Add($"ALTER LOGIN {id} WITH DEFAULT_DATABASE = {SqlText.Id(ResolveDatabase(source.DefaultDatabase, target, item))}");
        // Order matters here. When turning policy on, CHECK_POLICY goes first; when turning it
        // off, CHECK_EXPIRATION = OFF goes first. Either way the login is never left with
        // expiration on while policy is off.
        if (fields.Contains("checkPolicy") || fields.Contains("checkExpiration"))
        {
            var policyOn = source.CheckPolicy == true;
            var expireOn = policyOn && source.CheckExpiration == true;
            if (policyOn)
            {
                s.Add($"ALTER LOGIN {id} WITH CHECK_POLICY = ON");
                s.Add($"ALTER LOGIN {id} WITH CHECK_EXPIRATION = {(expireOn ? "ON" : "OFF")}");
            }
            else
            {
                s.Add($"ALTER LOGIN {id} WITH CHECK_EXPIRATION = OFF");
                s.Add($"ALTER LOGIN {id} WITH CHECK_POLICY = OFF");
            }
        }
        if (fields.Contains("disabled"))
            s.Add($"ALTER LOGIN {id} {(source.IsDisabled ? "DISABLE" : "ENABLE")}");

        // Only memberships missing on the target are granted; memberships extra on the target are
        // left alone. "role:sysadmin" becomes sysadmin once the five-character prefix is cut.
        var missingRoles = diffs.Where(d => d.Field.StartsWith("role:") && d.Direction == DiffDirection.MissingOnTarget)
                                .Select(d => d.Field[5..]).ToList();
        s.AddRange(RoleGrants(source, missingRoles, target, item));

        foreach (var d in diffs.Where(d => d.Field.StartsWith("perm:") && d.Direction != DiffDirection.ExtraOnTarget))
        {
            // Server permission differences are matched on the permission name after the "perm:"
            // prefix. When none matches, nothing is emitted.
            var p = source.Permissions.FirstOrDefault(p => p.Permission == d.Field[5..]);
            if (p != null) s.Add(Permission(source.Name, p));
        }
        return s;
    }

    /// <summary>
    /// Yields one ALTER SERVER ROLE per role that exists on the target; each missing role becomes a
    /// manual action instead. The side effects happen only while the result is enumerated.
    /// </summary>
    private static IEnumerable<string> RoleGrants(LoginInfo l, IEnumerable<string> roles, ServerSnapshot target, DriftItem item)
    {
        foreach (var role in roles)
        {
            // A role missing on the target has to be created by hand first.
            if (!target.ServerRoleNames.Contains(role))
                item.ManualActions.Add($"Server role {role} does not exist on {target.Replica}; create it, then add {l.Name} to it.");
            else
                yield return $"ALTER SERVER ROLE {SqlText.Id(role)} ADD MEMBER {SqlText.Id(l.Name)}";
        }
    }

    /// <summary>
    /// Exact state strings choose the verb: DENY and GRANT_WITH_GRANT_OPTION are special cases, and
    /// any other state, including plain GRANT, gives a plain GRANT.
    /// </summary>
    private static string Permission(string login, PermissionInfo p) =>
        p.State switch
        {
            "DENY" => $"DENY {p.Permission} TO {SqlText.Id(login)}",
            "GRANT_WITH_GRANT_OPTION" => $"GRANT {p.Permission} TO {SqlText.Id(login)} WITH GRANT OPTION",
            _ => $"GRANT {p.Permission} TO {SqlText.Id(login)}"
        };

    /// <summary>A default database that doesn't exist on the target falls back to master.</summary>
    private static string ResolveDatabase(string? db, ServerSnapshot target, DriftItem item)
    {
        // A null or empty default database silently becomes master. Only a named database missing
        // from the target adds a note.
        if (string.IsNullOrEmpty(db)) return "master";
        if (target.Databases.Contains(db)) return db;
        item.Note = (item.Note == null ? "" : item.Note + " ") + $"Default database '{db}' does not exist on {target.Replica}; master is used instead.";
        return "master";
    }

    // ---- operators and jobs -------------------------------------------

    /// <summary>
    /// Creates or updates an operator with msdb.dbo.sp_add_operator /
    /// sp_update_operator.
    /// </summary>
    public static List<string> UpsertOperator(OperatorInfo o, bool existing)
    {
        // The same argument list serves both procedures, so an update resends every field. Pager
        // times and days are numbers and go in unquoted.
        var procedure = existing ? "sp_update_operator" : "sp_add_operator";
        return [
            $"EXEC msdb.dbo.{procedure} @name = {SqlText.Lit(o.Name)}, @enabled = {SqlText.Bit(o.Enabled)}, " +
            $"@email_address = {SqlText.Lit(o.Email)}, @pager_address = {SqlText.Lit(o.Pager)}, @netsend_address = {SqlText.Lit(o.NetSend)}, " +
            $"@weekday_pager_start_time = {o.WeekdayPagerStart}, @weekday_pager_end_time = {o.WeekdayPagerEnd}, " +
            $"@saturday_pager_start_time = {o.SaturdayPagerStart}, @saturday_pager_end_time = {o.SaturdayPagerEnd}, " +
            $"@sunday_pager_start_time = {o.SundayPagerStart}, @sunday_pager_end_time = {o.SundayPagerEnd}, @pager_days = {o.PagerDays}"
        ];
    }

    /// <summary>
    /// Creates a job in one transaction: its category if missing, an owner
    /// that falls back to sa when the login doesn't exist, the job with its
    /// notifications, its steps, start step and schedules, then the job server.
    /// </summary>
    public static string CreateJob(JobInfo j, bool enabled, ServerSnapshot target)
    {
        // XACT_ABORT ON makes any failing call roll back the whole transaction, so a half-built
        // job isn't left behind.
        var sb = new StringBuilder();
        sb.AppendLine("SET XACT_ABORT ON; BEGIN TRAN;");
        // The category and the @owner variable must come before sp_add_job, which references both.
        AppendCategory(sb, j.Category);
        AppendOwner(sb, j.Owner);
        sb.AppendLine($"EXEC msdb.dbo.sp_add_job @job_name = {SqlText.Lit(j.Name)}, @enabled = {SqlText.Bit(enabled)}, @description = {SqlText.Lit(j.Description)}, " +
                      $"@category_name = {SqlText.Lit(j.Category)}, @owner_login_name = @owner, {NotifyArgs(j)}, @delete_level = {j.DeleteLevel};");
        // A null target job means nothing is deleted first; the source's steps, start step and
        // schedules are simply added.
        AppendChildren(sb, j, null);
        // Registering the job on (local) targets it at the server the batch runs on.
        sb.AppendLine($"EXEC msdb.dbo.sp_add_jobserver @job_name = {SqlText.Lit(j.Name)}, @server_name = N'(local)';");
        sb.AppendLine("COMMIT;");
        return sb.ToString();
    }

    /// <summary>
    /// Alters an existing job on the target so it matches the source. Steps
    /// and schedules are rebuilt wholesale: the old ones are removed and the
    /// source's added, which keeps relative jump targets valid even when the
    /// two servers ended up with different step ids. Without the header flag
    /// only the enabled state of the job is updated.
    /// </summary>
    public static string UpdateJob(JobInfo j, JobInfo? existingOnTarget, bool enabled, bool updateHeader, bool replaceSteps)
    {
        // Steps are replaced only when existingOnTarget is given; with null, AppendChildren adds
        // the source's steps and schedules without removing anything.
        var sb = new StringBuilder();
        sb.AppendLine("SET XACT_ABORT ON; BEGIN TRAN;");
        if (replaceSteps) AppendChildren(sb, j, existingOnTarget);
        // @start_step_id rides along on the header call so the remove/re-add
        // above can't leave the job pointing at a step that's gone.
        if (updateHeader)
        {
            AppendCategory(sb, j.Category);
            AppendOwner(sb, j.Owner);
            sb.AppendLine($"EXEC msdb.dbo.sp_update_job @job_name = {SqlText.Lit(j.Name)}, @enabled = {SqlText.Bit(enabled)}, @description = {SqlText.Lit(j.Description)}, " +
                          $"@category_name = {SqlText.Lit(j.Category)}, @owner_login_name = @owner, {NotifyArgs(j)}, @delete_level = {j.DeleteLevel}, " +
                          $"@start_step_id = {j.StartStepId};");
        }
        else
        {
            // Without the header flag, only the enabled state changes; description, owner,
            // category and notifications keep their target values.
            sb.AppendLine($"EXEC msdb.dbo.sp_update_job @job_name = {SqlText.Lit(j.Name)}, @enabled = {SqlText.Bit(enabled)};");
        }
        sb.AppendLine("COMMIT;");
        return sb.ToString();
    }

    /// <summary>
    /// Shared by create and update so both send the same notification settings. Levels are numbers;
    /// operator names go through the literal helper.
    /// </summary>
    private static string NotifyArgs(JobInfo j) =>
        $"@notify_level_eventlog = {j.NotifyEventLog}, @notify_level_email = {j.NotifyEmail}, @notify_level_netsend = {j.NotifyNetSend}, " +
        $"@notify_level_page = {j.NotifyPage}, @notify_email_operator_name = {SqlText.Lit(j.EmailOperator)}, " +
        $"@notify_page_operator_name = {SqlText.Lit(j.PageOperator)}, @notify_netsend_operator_name = {SqlText.Lit(j.NetSendOperator)}";

    /// <summary>
    /// Category class 1 is the job class. The existence guard lets the same batch run whether or
    /// not the category is already there.
    /// </summary>
    private static void AppendCategory(StringBuilder sb, string category) =>
        sb.AppendLine($"IF NOT EXISTS (SELECT 1 FROM msdb.dbo.syscategories WHERE name = {SqlText.Lit(category)} AND category_class = 1) " +
                      $"EXEC msdb.dbo.sp_add_category @class = N'JOB', @type = N'LOCAL', @name = {SqlText.Lit(category)};");

    private static void AppendOwner(StringBuilder sb, string? owner) =>
        sb.AppendLine(owner == null ? "DECLARE @owner sysname = N'sa';" :
            $"DECLARE @owner sysname = CASE WHEN SUSER_ID({SqlText.Lit(owner)}) IS NOT NULL THEN {SqlText.Lit(owner)} ELSE N'sa' END;");

    private static void AppendChildren(StringBuilder sb, JobInfo j, JobInfo? existingOnTarget)
    {
        // Step id 0 deletes every step of the job. Each schedule on the target is then detached by
        // name, and @delete_unused_schedule = 1 removes it when no other job uses it.
        if (existingOnTarget != null)
        {
            sb.AppendLine($"EXEC msdb.dbo.sp_delete_jobstep @job_name = {SqlText.Lit(j.Name)}, @step_id = 0;");
            foreach (var sch in existingOnTarget.Schedules)
                sb.AppendLine($"EXEC msdb.dbo.sp_detach_schedule @job_name = {SqlText.Lit(j.Name)}, @schedule_name = {SqlText.Lit(sch.Name)}, @delete_unused_schedule = 1;");
        }
        // Steps are added in ascending id order so each explicit @step_id lands next in sequence
        // and the source's jump targets keep pointing at the same steps.
        foreach (var st in j.Steps.OrderBy(x => x.Id))
        {
            sb.AppendLine($"EXEC msdb.dbo.sp_add_jobstep @job_name = {SqlText.Lit(j.Name)}, @step_id = {st.Id}, @step_name = {SqlText.Lit(st.Name)}, " +
                          $"@subsystem = {SqlText.Lit(st.Subsystem)}, @command = {SqlText.Lit(st.Command)}, @additional_parameters = {SqlText.Lit(st.AdditionalParameters)}, " +
                          $"@cmdexec_success_code = {st.CmdExecSuccessCode}, @on_success_action = {st.OnSuccessAction}, @on_success_step_id = {st.OnSuccessStep}, " +
                          $"@on_fail_action = {st.OnFailAction}, @on_fail_step_id = {st.OnFailStep}, @server = {SqlText.Lit(st.Server)}, " +
                          $"@database_name = {SqlText.Lit(st.DatabaseName)}, @database_user_name = {SqlText.Lit(st.DatabaseUser)}, @retry_attempts = {st.RetryAttempts}, " +
                          $"@retry_interval = {st.RetryInterval}, @os_run_priority = {st.OsRunPriority}, @output_file_name = {SqlText.Lit(st.OutputFile)}, " +
                          $"@flags = {st.Flags}, @proxy_name = {SqlText.Lit(st.Proxy)};");
        }
        // A new job starts at step 1 by default, so only another start step needs an explicit
        // update.
        if (j.StartStepId != 1)
            sb.AppendLine($"EXEC msdb.dbo.sp_update_job @job_name = {SqlText.Lit(j.Name)}, @start_step_id = {j.StartStepId};");
        // Every source schedule is added as a new schedule under its own name; none are shared
        // with schedules already on the target.
        foreach (var sch in j.Schedules)
            sb.AppendLine($"EXEC msdb.dbo.sp_add_jobschedule @job_name = {SqlText.Lit(j.Name)}, @name = {SqlText.Lit(sch.Name)}, @enabled = {SqlText.Bit(sch.Enabled)}, " +
                          $"@freq_type = {sch.FreqType}, @freq_interval = {sch.FreqInterval}, @freq_subday_type = {sch.FreqSubdayType}, @freq_subday_interval = {sch.FreqSubdayInterval}, " +
                          $"@freq_relative_interval = {sch.FreqRelativeInterval}, @freq_recurrence_factor = {sch.FreqRecurrenceFactor}, @active_start_date = {sch.ActiveStartDate}, @active_end_date = {sch.ActiveEndDate}, " +
                          $"@active_start_time = {sch.ActiveStartTime}, @active_end_time = {sch.ActiveEndTime};");
    }

    // ---- linked servers ------------------------------------------------

    /// <summary>
    /// Recreates a linked server: the definition, each scalar option, then
    /// the login mappings. A plain SQL Server link named after its data
    /// source is added with the short form; any other product/provider gets
    /// its full definition.
    /// </summary>
    public static List<string> CreateLinkedServer(LinkedServerInfo ls, ServerSnapshot target, DriftItem item)
    {
        var s = new List<string>();
        // The short form is used only when the product is SQL Server, the provider is empty or
        // SQLNCLI, and the data source is empty or equals the name. For example, REPORTS with data
        // source reports qualifies, but data source REPORTS2 needs the full definition.
        var sqlToSql = string.Equals(ls.Product, "SQL Server", StringComparison.OrdinalIgnoreCase)
                       && (string.IsNullOrEmpty(ls.Provider) || string.Equals(ls.Provider, "SQLNCLI", StringComparison.OrdinalIgnoreCase))
                       && (string.IsNullOrEmpty(ls.DataSource) || string.Equals(ls.DataSource, ls.Name, StringComparison.OrdinalIgnoreCase));
        if (sqlToSql)
        {
            s.Add($"EXEC master.dbo.sp_addlinkedserver @server = {SqlText.Lit(ls.Name)}, @srvproduct = N'SQL Server'");
        }
        else
        {
            // A null product is sent as an empty literal, because the full form always passes
            // @srvproduct.
            s.Add($"EXEC master.dbo.sp_addlinkedserver @server = {SqlText.Lit(ls.Name)}, @srvproduct = {SqlText.Lit(ls.Product ?? "")}, @provider = {SqlText.Lit(ls.Provider)}, " +
                  $"@datasrc = {SqlText.Lit(ls.DataSource)}, @location = {SqlText.Lit(ls.Location)}, @provstr = {SqlText.Lit(ls.ProviderString)}, @catalog = {SqlText.Lit(ls.Catalog)}");
        }
        // Every known option of the source link is scripted, not just the ones that differ, so the
        // new link matches the source fully.
        s.AddRange(OptionStatements(ls, ls.OptionFields().Keys));
        // The default mapping for all logins is dropped; the source's mappings follow.
        s.Add($"EXEC master.dbo.sp_droplinkedsrvlogin @rmtsrvname = {SqlText.Lit(ls.Name)}, @locallogin = NULL");
        // Each mapping yields zero or one statement; skipped ones show up as manual actions on the
        // same item.
        s.AddRange(ls.Mappings.SelectMany(m => MappingStatements(ls, m, target, item)));
        return s;
    }

    /// <summary>
    /// One sp_serveroption per scalar link property (an empty collation name
    /// or an unknown option is skipped).
    /// </summary>
    public static IEnumerable<string> OptionStatements(LinkedServerInfo ls, IEnumerable<string> optionFields)
    {
        foreach (var field in optionFields)
        {
            // Field names start with the seven-character "option:" prefix; "option:rpc out" gives
            // rpc out.
            var option = field["option:".Length..];
            // Timeouts become decimal strings and flags become true or false. Unknown options and
            // an empty collation name become null, so no statement is emitted for them.
            var value = option switch
            {
                "connect timeout" => ls.ConnectTimeout.ToString(),
                "query timeout" => ls.QueryTimeout.ToString(),
                "data access" => Tf(ls.DataAccess),
                "rpc" => Tf(ls.Rpc),
                "rpc out" => Tf(ls.RpcOut),
                "collation compatible" => Tf(ls.CollationCompatible),
                "use remote collation" => Tf(ls.UseRemoteCollation),
                "collation name" => string.IsNullOrEmpty(ls.CollationName) ? null : ls.CollationName,
                "lazy schema validation" => Tf(ls.LazySchemaValidation),
                _ => null
            };
            if (value != null)
                yield return $"EXEC master.dbo.sp_serveroption @server = {SqlText.Lit(ls.Name)}, @optname = {SqlText.Lit(option)}, @optvalue = {SqlText.Lit(value)}";
        }
    }

    /// <summary>
    /// One login mapping. A mapping that needs its remote password, which
    /// can't be read from the source, is reported as a manual action instead
    /// of emitting something that would fail; so is a mapping whose local
    /// login is missing on the target.
    /// </summary>
    public static IEnumerable<string> MappingStatements(LinkedServerInfo ls, LinkedLoginMapping m, ServerSnapshot target, DriftItem item)
    {
        // A mapping whose remote password is needed yields no statement, only a manual action. A
        // null local login describes the mapping for all other logins.
        if (m.NeedsSecret)
        {
            item.ManualActions.Add(
                $"Linked server {ls.Name}: map {(m.LocalLogin == null ? "all other logins" : "login " + m.LocalLogin)} to remote user '{m.RemoteName}' " +
                $"(the remote password can't be read from the source, so enter it with sp_addlinkedsrvlogin).");
            yield break;
        }
        // The login check is case-insensitive and applies only to named local logins; the
        // all-logins mapping (null local login) is never skipped here.
        if (m.LocalLogin != null && !target.Logins.Any(l => string.Equals(l.Name, m.LocalLogin, StringComparison.OrdinalIgnoreCase)))
        {
            item.ManualActions.Add($"Linked server {ls.Name}: login {m.LocalLogin} doesn't exist on {target.Replica}, so its mapping was skipped.");
            yield break;
        }
        // A self-credential mapping passes @useself TRUE and nothing more. Otherwise the remote
        // user and password are sent as NULL.
        yield return $"EXEC master.dbo.sp_addlinkedsrvlogin @rmtsrvname = {SqlText.Lit(ls.Name)}, " +
                     $"@useself = {SqlText.Lit(m.UsesSelfCredential ? "TRUE" : "FALSE")}, @locallogin = {SqlText.Lit(m.LocalLogin)}" +
                     (m.UsesSelfCredential ? "" : ", @rmtuser = NULL, @rmtpassword = NULL");
    }

    // sp_serveroption takes 'true'/'false' strings
    private static string Tf(bool v) => v ? "true" : "false";
}
