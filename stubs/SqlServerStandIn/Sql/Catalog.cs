// STAND-IN for SQL Server (see README): the catalog views and msdb tables, computed from the
// instance's state at the moment they are read.
using System.Security.Cryptography;
using System.Text;

namespace SqlServerStandIn.Sql;

/// <summary>Rows of named values; a view's answer before the SELECT list picks its columns.</summary>
public sealed class Table
{
    public List<Dictionary<string, object?>> Rows { get; } = new();

    public Table Add(params (string Column, object? Value)[] values)
    {
        var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var (c, v) in values) row[c] = v;
        Rows.Add(row);
        return this;
    }
}

public sealed class Catalog
{
    private static readonly string[] FixedDbRoles =
        ["db_owner", "db_accessadmin", "db_securityadmin", "db_ddladmin", "db_backupoperator", "db_datareader", "db_datawriter", "db_denydatareader", "db_denydatawriter"];
    private static readonly string[] BuiltInSchemas = ["dbo", "guest", "INFORMATION_SCHEMA", "sys"];

    private readonly InstanceState _s;
    private readonly Session _session;

    public Catalog(InstanceState state, Session session)
    {
        _s = state;
        _session = session;
    }

    // ---- ids: derived from the state's order, stable while the state does not change ----
    public int LoginId(LoginState l) => 256 + _s.Logins.IndexOf(l);
    public int RoleId(string role) => 3 + _s.ServerRoles.FindIndex(r => r.Equals(role, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// A real server gives a job a new id when the job is created; this stub hashes the lower-cased
    /// name, so the same name always gives the same job_id, even after the job is dropped and made
    /// again.
    /// </summary>
    public static Guid JobId(string name) => new(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(name.ToLowerInvariant())));
    public LoginState? Login(string? name) => _s.Logins.FirstOrDefault(l => l.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    public bool IsSysadmin(string user) => Login(user)?.ServerRoles.Contains("sysadmin", StringComparer.OrdinalIgnoreCase) ?? false;

    private bool HasServerPermission(string permission)
        => IsSysadmin(_session.User) || (Login(_session.User)?.Permissions.Any(p => p.Class == 0
               && p.Permission.Equals(permission, StringComparison.OrdinalIgnoreCase) && !p.State.StartsWith("DENY")) ?? false);

    private void NeedViewServerState()
    {
        if (!HasServerPermission("VIEW SERVER STATE"))
            throw new StandInSqlException(300, "VIEW SERVER STATE permission was denied on object 'server', database 'master'.", 14);
    }

    public DatabaseState Database(string name)
    {
        var db = _s.Databases.FirstOrDefault(d => d.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                 ?? throw new StandInSqlException(911, $"Database '{name}' does not exist. Make sure that the name is entered correctly.");
        if (db.State != "ONLINE")
            throw new StandInSqlException(942, $"Database '{db.Name}' cannot be opened because it is offline.", 14);
        if (!IsSysadmin(_session.User) && !db.Users.Any(u => u.Login?.Equals(_session.User, StringComparison.OrdinalIgnoreCase) == true)
            && db.Name is not ("master" or "msdb" or "tempdb"))
            throw new StandInSqlException(916, $"The server principal \"{_session.User}\" is not able to access the database \"{db.Name}\" under the current security context.", 14);
        return db;
    }

    /// <summary>The view or table named by <paramref name="parts"/> (database, schema, name), with the arguments of a table function.</summary>
    public Table Read(string? database, string schema, string name, IReadOnlyList<object?> args)
    {
        var db = database ?? _session.Database;
        var key = (schema.ToLowerInvariant(), name.ToLowerInvariant());
        if (key.Item1 == "dbo" && !db.Equals("msdb", StringComparison.OrdinalIgnoreCase))
            throw new StandInSqlException(208, $"Invalid object name '{name}'.");
        return key switch
        {
            ("sys", "databases") => Databases(),
            ("sys", "master_files") => MasterFiles(),
            ("sys", "dm_os_volume_stats") => VolumeStats(args),
            ("sys", "dm_os_sys_info") => SysInfo(),
            ("sys", "dm_hadr_availability_replica_states") => ReplicaStates(),
            ("sys", "dm_exec_sessions") => Sessions(),
            ("sys", "server_principals") => ServerPrincipals(),
            ("sys", "sql_logins") => SqlLogins(),
            ("sys", "server_role_members") => ServerRoleMembers(),
            ("sys", "server_permissions") => ServerPermissions(),
            ("sys", "servers") => Servers(),
            ("sys", "linked_logins") => LinkedLogins(),
            ("sys", "configurations") => Configurations(),
            ("sys", "database_principals") => DbPrincipals(Database(db)),
            ("sys", "database_role_members") => DbRoleMembers(Database(db)),
            ("sys", "database_permissions") => DbPermissions(Database(db)),
            ("sys", "schemas") => Schemas(Database(db)),
            ("sys", "objects") => Objects(Database(db)),
            ("sys", "columns") => Columns(Database(db)),
            ("dbo", "sysoperators") => Operators(),
            ("dbo", "syscategories") => Categories(),
            ("dbo", "sysproxies") => Proxies(),
            ("dbo", "sysjobs") => Jobs(),
            ("dbo", "sysjobsteps") => JobSteps(),
            ("dbo", "sysschedules") => Schedules(),
            ("dbo", "sysjobschedules") => JobSchedules(),
            _ => throw new StandInSqlException(208, $"Invalid object name '{schema}.{name}'."),
        };
    }

    private Table Databases()
    {
        var t = new Table();
        for (var i = 0; i < _s.Databases.Count; i++)
            t.Add(("database_id", i + 1), ("name", _s.Databases[i].Name), ("state_desc", _s.Databases[i].State));
        return t;
    }

    private Table MasterFiles()
    {
        var t = new Table();
        for (var i = 0; i < _s.Databases.Count; i++)
        {
            t.Add(("database_id", i + 1), ("file_id", 1), ("type_desc", "ROWS"), ("name", _s.Databases[i].Name));
            t.Add(("database_id", i + 1), ("file_id", 2), ("type_desc", "LOG"), ("name", _s.Databases[i].Name + "_log"));
        }
        return t;
    }

    private Table VolumeStats(IReadOnlyList<object?> args)
    {
        NeedViewServerState();
        var t = new Table();
        if (args.Count != 2) throw new StandInSqlException(216, "Parameters were not supplied for the function 'sys.dm_os_volume_stats'.");
        var dbIndex = Convert.ToInt32(args[0]) - 1;
        if (dbIndex < 0 || dbIndex >= _s.Databases.Count) return t;
        var db = _s.Databases[dbIndex];
        var mount = Convert.ToInt32(args[1]) == 2 ? db.LogDrive : db.DataDrive;
        foreach (var d in _s.Drives.Where(d => d.MountPoint.Equals(mount, StringComparison.OrdinalIgnoreCase)))
            t.Add(("volume_mount_point", d.MountPoint), ("logical_volume_name", d.Label), ("file_system_type", d.FileSystem),
                ("total_bytes", d.TotalBytes), ("available_bytes", d.FreeBytes));
        return t;
    }

    private Table SysInfo()
    {
        NeedViewServerState();
        return new Table().Add(("cpu_count", _s.Hardware.CpuCount), ("hyperthread_ratio", _s.Hardware.HyperthreadRatio),
            ("physical_memory_kb", _s.Hardware.PhysicalMemoryKb));
    }

    private Table ReplicaStates()
    {
        NeedViewServerState();
        var t = new Table();
        if (_s.IsHadrEnabled && _s.AgRole is not null) t.Add(("role_desc", _s.AgRole), ("is_local", true));
        return t;
    }

    private Table Sessions()
    {
        NeedViewServerState();
        var t = new Table().Add(("session_id", 1), ("login_name", "sa"), ("is_user_process", false));
        for (var i = 0; i < _s.Sessions.Count; i++)
            t.Add(("session_id", 51 + i), ("login_name", _s.Sessions[i]), ("is_user_process", true));
        return t;
    }

    private Table ServerPrincipals()
    {
        var t = new Table();
        foreach (var r in _s.ServerRoles)
            t.Add(("principal_id", RoleId(r)), ("name", r), ("sid", BitConverter.GetBytes(RoleId(r))), ("type", "R"),
                ("type_desc", "SERVER_ROLE"), ("is_disabled", false), ("default_database_name", null));
        foreach (var l in _s.Logins)
            t.Add(("principal_id", LoginId(l)), ("name", l.Name), ("sid", l.Sid), ("type", l.Type),
                ("type_desc", l.Type switch { "S" => "SQL_LOGIN", "G" => "WINDOWS_GROUP", _ => "WINDOWS_LOGIN" }),
                ("is_disabled", l.Disabled), ("default_database_name", l.DefaultDatabase));
        return t;
    }

    private Table SqlLogins()
    {
        // Only a sysadmin sees the password hashes; everyone else reads NULL, as on a real server.
        var hashes = IsSysadmin(_session.User);
        var t = new Table();
        // On a real server CONTROL SERVER is enough to read password_hash; this stub checks
        // sysadmin only, so a login with CONTROL SERVER alone reads NULL.
        foreach (var l in _s.Logins.Where(l => l.Type == "S"))
            t.Add(("principal_id", LoginId(l)), ("name", l.Name), ("password_hash", hashes ? l.PasswordHash : null),
                ("is_policy_checked", l.CheckPolicy), ("is_expiration_checked", l.CheckExpiration));
        return t;
    }

    private Table ServerRoleMembers()
    {
        var t = new Table();
        foreach (var l in _s.Logins)
            foreach (var r in l.ServerRoles)
                t.Add(("role_principal_id", RoleId(r)), ("member_principal_id", LoginId(l)));
        return t;
    }

    private Table ServerPermissions()
    {
        var t = new Table();
        foreach (var l in _s.Logins)
        {
            t.Add(("grantee_principal_id", LoginId(l)), ("class", 100), ("permission_name", "CONNECT SQL"), ("state_desc", "GRANT"));
            foreach (var p in l.Permissions.Where(p => !p.Permission.Equals("CONNECT SQL", StringComparison.OrdinalIgnoreCase)))
                t.Add(("grantee_principal_id", LoginId(l)), ("class", 100), ("permission_name", p.Permission), ("state_desc", p.State));
        }
        return t;
    }

    private Table Servers()
    {
        var t = new Table();
        var self = new LinkedServerState { Name = _s.ServerName, DataSource = _s.ServerName };
        foreach (var (l, i) in new[] { self }.Concat(_s.LinkedServers).Select((l, i) => (l, i)))
            t.Add(("server_id", i), ("name", l.Name), ("product", l.Product), ("provider", l.Provider), ("data_source", l.DataSource),
                ("location", l.Location), ("provider_string", l.ProviderString), ("catalog", l.Catalog), ("connect_timeout", l.ConnectTimeout),
                ("query_timeout", l.QueryTimeout), ("is_linked", i > 0), ("is_data_access_enabled", l.DataAccess),
                ("is_remote_login_enabled", l.Rpc), ("is_rpc_out_enabled", l.RpcOut), ("is_collation_compatible", l.CollationCompatible),
                ("uses_remote_collation", l.UseRemoteCollation), ("collation_name", l.CollationName), ("lazy_schema_validation", l.LazySchemaValidation));
        return t;
    }

    private Table LinkedLogins()
    {
        var t = new Table();
        for (var i = 0; i < _s.LinkedServers.Count; i++)
            foreach (var m in _s.LinkedServers[i].Logins)
                t.Add(("server_id", i + 1), ("local_principal_id", m.LocalLogin is null ? 0 : Login(m.LocalLogin) is { } l ? LoginId(l) : -1),
                    ("uses_self_credential", m.UseSelf), ("remote_name", m.RemoteName));
        return t;
    }

    private Table Configurations()
    {
        var t = new Table();
        // value_in_use always equals value here; on a real server a changed option keeps its old
        // value_in_use until RECONFIGURE runs (or, for a static option, until a restart).
        foreach (var c in _s.Configurations)
            t.Add(("name", c.Name), ("value", c.Value), ("value_in_use", c.Value), ("is_dynamic", c.IsDynamic), ("is_advanced", c.IsAdvanced));
        return t;
    }

    // ---- one database ----
    private static int UserId(DatabaseState db, DbPrincipalState p) => db.Users.Contains(p) ? 5 + db.Users.IndexOf(p) : 10000 + db.Roles.IndexOf(p);

    public static int? PrincipalId(DatabaseState db, string name)
    {
        var own = db.Users.Concat(db.Roles).FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (own is not null) return UserId(db, own);
        var fixedRole = Array.FindIndex(FixedDbRoles, r => r.Equals(name, StringComparison.OrdinalIgnoreCase));
        return fixedRole >= 0 ? 16384 + fixedRole : name.Equals("public", StringComparison.OrdinalIgnoreCase) ? 0 : null;
    }

    private Table DbPrincipals(DatabaseState db)
    {
        var t = new Table()
            .Add(("principal_id", 0), ("name", "public"), ("type", "R"), ("default_schema_name", null), ("sid", null), ("authentication_type_desc", "NONE"), ("is_fixed_role", false))
            .Add(("principal_id", 1), ("name", "dbo"), ("type", "S"), ("default_schema_name", "dbo"), ("sid", new byte[] { 1 }), ("authentication_type_desc", "INSTANCE"), ("is_fixed_role", false));
        for (var i = 0; i < FixedDbRoles.Length; i++)
            t.Add(("principal_id", 16384 + i), ("name", FixedDbRoles[i]), ("type", "R"), ("default_schema_name", null), ("sid", null),
                ("authentication_type_desc", "NONE"), ("is_fixed_role", true));
        foreach (var u in db.Users)
            t.Add(("principal_id", UserId(db, u)), ("name", u.Name), ("type", u.Type), ("default_schema_name", u.DefaultSchema),
                ("sid", Login(u.Login)?.Sid), ("authentication_type_desc", u.Login is null ? "NONE" : u.Type == "S" ? "INSTANCE" : "WINDOWS"),
                ("is_fixed_role", false));
        foreach (var r in db.Roles)
            t.Add(("principal_id", UserId(db, r)), ("name", r.Name), ("type", "R"), ("default_schema_name", null), ("sid", null),
                ("authentication_type_desc", "NONE"), ("is_fixed_role", false));
        return t;
    }

    private static Table DbRoleMembers(DatabaseState db)
    {
        var t = new Table();
        foreach (var p in db.Users.Concat(db.Roles))
            foreach (var r in p.Roles)
                if (PrincipalId(db, r) is { } role)
                    t.Add(("role_principal_id", role), ("member_principal_id", UserId(db, p)));
        return t;
    }

    public static List<string> SchemaNames(DatabaseState db)
        => BuiltInSchemas.Concat(db.Objects.Select(o => o.Schema))
            .Concat(db.Users.Concat(db.Roles).SelectMany(p => p.Permissions).Where(p => p.Class == 3).Select(p => p.Securable!))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    private static Table Schemas(DatabaseState db)
    {
        var t = new Table();
        var names = SchemaNames(db);
        for (var i = 0; i < names.Count; i++) t.Add(("schema_id", i + 1), ("name", names[i]));
        return t;
    }

    private static Table Objects(DatabaseState db)
    {
        var t = new Table();
        var schemas = SchemaNames(db);
        for (var i = 0; i < db.Objects.Count; i++)
            t.Add(("object_id", 1000 + i), ("schema_id", schemas.FindIndex(s => s.Equals(db.Objects[i].Schema, StringComparison.OrdinalIgnoreCase)) + 1),
                ("name", db.Objects[i].Name));
        return t;
    }

    private static Table Columns(DatabaseState db)
    {
        var t = new Table();
        for (var i = 0; i < db.Objects.Count; i++)
            for (var c = 0; c < db.Objects[i].Columns.Count; c++)
                t.Add(("object_id", 1000 + i), ("column_id", c + 1), ("name", db.Objects[i].Columns[c]));
        return t;
    }

    private static Table DbPermissions(DatabaseState db)
    {
        var t = new Table();
        var schemas = SchemaNames(db);
        foreach (var p in db.Users.Concat(db.Roles))
        {
            if (db.Users.Contains(p)) t.Add(("class", 0), ("major_id", 0), ("minor_id", 0), ("grantee_principal_id", UserId(db, p)), ("permission_name", "CONNECT"), ("state_desc", "GRANT"));
            foreach (var g in p.Permissions)
            {
                int major = 0, minor = 0;
                if (g.Class == 3) major = schemas.FindIndex(s => s.Equals(g.Securable, StringComparison.OrdinalIgnoreCase)) + 1;
                if (g.Class == 1)
                {
                    var o = db.Objects.FindIndex(o => (o.Schema + "." + o.Name).Equals(g.Securable, StringComparison.OrdinalIgnoreCase));
                    major = 1000 + o;
                    if (g.Column is not null && o >= 0) minor = db.Objects[o].Columns.FindIndex(c => c.Equals(g.Column, StringComparison.OrdinalIgnoreCase)) + 1;
                }
                t.Add(("class", g.Class), ("major_id", major), ("minor_id", minor), ("grantee_principal_id", UserId(db, p)),
                    ("permission_name", g.Permission), ("state_desc", g.State));
            }
        }
        return t;
    }

    // ---- msdb ----
    private Table Operators()
    {
        var t = new Table();
        for (var i = 0; i < _s.Operators.Count; i++)
        {
            var o = _s.Operators[i];
            t.Add(("id", i + 1), ("name", o.Name), ("enabled", o.Enabled), ("email_address", o.Email), ("pager_address", o.Pager),
                ("netsend_address", o.NetSend), ("weekday_pager_start_time", o.WeekdayPagerStart), ("weekday_pager_end_time", o.WeekdayPagerEnd),
                ("saturday_pager_start_time", o.SaturdayPagerStart), ("saturday_pager_end_time", o.SaturdayPagerEnd),
                ("sunday_pager_start_time", o.SundayPagerStart), ("sunday_pager_end_time", o.SundayPagerEnd), ("pager_days", o.PagerDays));
        }
        return t;
    }

    private Table Categories()
    {
        var t = new Table();
        for (var i = 0; i < _s.JobCategories.Count; i++)
            t.Add(("category_id", i + 1), ("name", _s.JobCategories[i]), ("category_class", 1));
        return t;
    }

    private Table Proxies()
    {
        var t = new Table();
        for (var i = 0; i < _s.Proxies.Count; i++) t.Add(("proxy_id", i + 1), ("name", _s.Proxies[i]));
        return t;
    }

    private static int OperatorId(List<OperatorState> ops, string? name) => ops.FindIndex(o => o.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) + 1;

    private Table Jobs()
    {
        var t = new Table();
        foreach (var j in _s.Jobs)
            t.Add(("job_id", JobId(j.Name)), ("name", j.Name), ("enabled", j.Enabled), ("description", j.Description),
                ("owner_sid", Login(j.Owner)?.Sid), ("category_id", _s.JobCategories.FindIndex(c => c.Equals(j.Category, StringComparison.OrdinalIgnoreCase)) + 1),
                ("start_step_id", j.StartStepId), ("notify_level_eventlog", j.NotifyEventLog), ("notify_level_email", j.NotifyEmail),
                ("notify_level_netsend", j.NotifyNetSend), ("notify_level_page", j.NotifyPage),
                ("notify_email_operator_id", OperatorId(_s.Operators, j.EmailOperator)), ("notify_page_operator_id", OperatorId(_s.Operators, j.PageOperator)),
                ("notify_netsend_operator_id", OperatorId(_s.Operators, j.NetSendOperator)), ("delete_level", j.DeleteLevel));
        return t;
    }

    private Table JobSteps()
    {
        var t = new Table();
        foreach (var j in _s.Jobs)
            foreach (var s in j.Steps)
                t.Add(("job_id", JobId(j.Name)), ("step_id", s.Id), ("step_name", s.Name), ("subsystem", s.Subsystem), ("command", s.Command),
                    ("flags", s.Flags), ("additional_parameters", s.AdditionalParameters), ("cmdexec_success_code", s.CmdExecSuccessCode),
                    ("on_success_action", s.OnSuccessAction), ("on_success_step_id", s.OnSuccessStep), ("on_fail_action", s.OnFailAction),
                    ("on_fail_step_id", s.OnFailStep), ("server", s.Server), ("database_name", s.DatabaseName), ("database_user_name", s.DatabaseUser),
                    ("retry_attempts", s.RetryAttempts), ("retry_interval", s.RetryInterval), ("os_run_priority", s.OsRunPriority),
                    ("output_file_name", s.OutputFile), ("proxy_id", s.Proxy is null ? null : _s.Proxies.FindIndex(p => p.Equals(s.Proxy, StringComparison.OrdinalIgnoreCase)) + 1));
        return t;
    }

    /// <summary>Every job's schedules, numbered in order.</summary>
    private IEnumerable<(int Id, JobState Job, ScheduleState Schedule)> AllSchedules()
        => _s.Jobs.SelectMany(j => j.Schedules.Select(s => (j, s))).Select((x, i) => (i + 1, x.j, x.s));

    private Table Schedules()
    {
        var t = new Table();
        foreach (var (id, _, s) in AllSchedules())
            t.Add(("schedule_id", id), ("name", s.Name), ("enabled", s.Enabled), ("freq_type", s.FreqType), ("freq_interval", s.FreqInterval),
                ("freq_subday_type", s.FreqSubdayType), ("freq_subday_interval", s.FreqSubdayInterval), ("freq_relative_interval", s.FreqRelativeInterval),
                ("freq_recurrence_factor", s.FreqRecurrenceFactor), ("active_start_date", s.ActiveStartDate), ("active_end_date", s.ActiveEndDate),
                ("active_start_time", s.ActiveStartTime), ("active_end_time", s.ActiveEndTime));
        return t;
    }

    private Table JobSchedules()
    {
        var t = new Table();
        foreach (var (id, job, _) in AllSchedules()) t.Add(("job_id", JobId(job.Name)), ("schedule_id", id));
        return t;
    }
}
