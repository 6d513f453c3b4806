/*
 * Reads one server over a single open connection, running its queries one after another and
 * building a ServerSnapshot as it goes. ReadAsync sets the order: server properties, the
 * availability group role, the database list, facts and drives, logins, operators, jobs, linked
 * servers, settings, database security and sessions. Lookups filled early are handed to the later
 * helpers so ids and SIDs become names: principal ids, login SIDs, operator ids and database ids.
 * Row and QueryAsync carry every result as name-keyed values, and only reads wrapped in Optional
 * turn a SqlException into a warning.
 */
using Microsoft.Data.SqlClient;
using SQLParity.Core.Config;
using SQLParity.Core.Models;
using SQLParity.Core.Util;

namespace SQLParity.Core.Sql;

/// <summary>
/// Reads one server into a <see cref="ServerSnapshot"/>: plain SELECTs of named columns from one
/// catalog view (or msdb table) each, joined here. What the scope switches off is not read.
/// The objects that are compared (logins, operators, jobs, linked servers, settings) must read in
/// full or the read fails; facts, sessions, the availability group role and each database's
/// security are read where they can be, and what could not be read goes into Warnings.
/// </summary>
public static class SnapshotReader
{
    /// <summary>
    /// One result row keyed by column name, ignoring case. QueryAsync stores DBNull as null, and
    /// each accessor turns null into 0, false or null rather than throwing. Asking for a column the
    /// query did not select throws KeyNotFoundException.
    /// </summary>
    private sealed class Row : Dictionary<string, object?>
    {
        public Row() : base(StringComparer.OrdinalIgnoreCase) { }
        public string? Str(string c) => this[c]?.ToString();
        /// <summary>
        /// Convert widens whatever SQL type arrives, such as tinyint, smallint or bit, so a bit
        /// true reads as 1.
        /// </summary>
        public int Int(string c) => this[c] is null ? 0 : Convert.ToInt32(this[c], System.Globalization.CultureInfo.InvariantCulture);
        public long Long(string c) => this[c] is null ? 0 : Convert.ToInt64(this[c], System.Globalization.CultureInfo.InvariantCulture);
        public bool Bool(string c) => this[c] is not null && Convert.ToBoolean(this[c], System.Globalization.CultureInfo.InvariantCulture);
        /// <summary>
        /// Keeps null apart from false, so an unset flag stays unknown instead of reading as off.
        /// </summary>
        public bool? NBool(string c) => this[c] is null ? null : Bool(c);
        /// <summary>
        /// Any value that is not a byte array, null included, gives null.
        /// </summary>
        public byte[]? Bytes(string c) => this[c] as byte[];
    }

    /// <summary>
    /// Always connects to master, so the catalog views and msdb are reached by name, and timeouts
    /// come from the settings.
    /// </summary>
    public static string ConnectionString(string connectionTarget, SQLParitySettings settings, SqlCredentialInfo? credential)
    {
        var b = new SqlConnectionStringBuilder
        {
            DataSource = connectionTarget.Trim(),
            InitialCatalog = "master",
            ApplicationName = "SQLParity",
            Encrypt = false,
            TrustServerCertificate = true,
            ConnectTimeout = settings.ConnectTimeoutSeconds,
            CommandTimeout = settings.CommandTimeoutSeconds,
        };
        // With no credential the connection uses the Windows identity of the running process;
        // otherwise it signs in with the SQL login given.
        if (credential is null) b.IntegratedSecurity = true;
        else { b.UserID = credential.User; b.Password = credential.Password; }
        return b.ConnectionString;
    }

    /// <summary>Reads the server. <paramref name="database"/> limits the database security read to one database; null reads every online database.</summary>
    public static async Task<ServerSnapshot> ReadAsync(string replica, string connectionTarget, string? database,
        SQLParitySettings settings, CancellationToken ct, SqlCredentialInfo? credential, SyncScope scope)
    {
        // The snapshot carries the replica name the caller gave, not the connection target;
        // LoginActivityHistory files activity under this name.
        var snap = new ServerSnapshot { Replica = replica };
        using var c = new SqlConnection(ConnectionString(connectionTarget, settings, credential));
        // A failure to connect is not caught here, so the whole read fails.
        await c.OpenAsync(ct);

        // Every query shares the one connection. QueryAsync disposes its reader before returning,
        // which lets the next command run on the same connection.
        async Task<List<Row>> Q(string sql) => await QueryAsync(c, sql, settings.CommandTimeoutSeconds, ct);
        // Only SqlException becomes a warning; any other exception ends the read. Anything a read
        // stored before it failed stays in the snapshot.
        async Task Optional(string what, Func<Task> read)
        {
            try { await read(); }
            catch (SqlException ex) { snap.Warnings.Add($"{what} could not be read: {ex.Message}"); }
        }

        // SERVERPROPERTY returns sql_variant, so each value is cast to a plain type the reader can
        // convert.
        var server = (await Q("SELECT @@VERSION AS version, CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(128)) AS product_version, " +
                              "CAST(SERVERPROPERTY('ProductLevel') AS nvarchar(128)) AS product_level, CAST(SERVERPROPERTY('Edition') AS nvarchar(128)) AS edition, " +
                              "CAST(SERVERPROPERTY('Collation') AS nvarchar(128)) AS collation, CAST(SERVERPROPERTY('IsClustered') AS int) AS is_clustered, " +
                              "CAST(SERVERPROPERTY('IsHadrEnabled') AS int) AS is_hadr_enabled")).FirstOrDefault() ?? new Row();
        // For example, product version 15.0.2000.5 and level RTM give "15.0.2000.5 RTM". A null
        // level leaves a trailing space that Trim removes, and a null product version falls back
        // to the full @@VERSION text.
        snap.Version = server.Str("product_version") is { } pv ? $"{pv} {server.Str("product_level")}".Trim() : server.Str("version");

        // With HADR off this is not queried and Role keeps its default, Standalone.
        if (server.Int("is_hadr_enabled") == 1)
            await Optional("The availability group role", async () =>
            {
                // Only rows for the local replica count. If it is primary in any group it reads as
                // Primary, then Secondary; with no local row it stays Standalone.
                var roles = (await Q("SELECT role_desc, is_local FROM sys.dm_hadr_availability_replica_states")).Where(r => r.Bool("is_local")).ToList();
                snap.Role = roles.Any(r => r.Str("role_desc") == "PRIMARY") ? ReplicaRole.Primary
                    : roles.Any(r => r.Str("role_desc") == "SECONDARY") ? ReplicaRole.Secondary : ReplicaRole.Standalone;
            });

        // Database id to name, used to label the files on each drive.
        var databaseIds = new Dictionary<int, string>();
        // Every database, whatever its state. The rows are kept so the security read can pick the
        // online ones later.
        var databaseRows = await Q("SELECT database_id, name, state_desc FROM sys.databases");
        foreach (var r in databaseRows)
        {
            snap.Databases.Add(r.Str("name")!);
            databaseIds[r.Int("database_id")] = r.Str("name")!;
        }

        if (scope.ServerFacts)
        {
            snap.Instance["edition"] = server.Str("edition") ?? "";
            snap.Instance["version"] = server.Str("product_version") ?? "";
            snap.Instance["level"] = server.Str("product_level") ?? "";
            snap.Instance["collation"] = server.Str("collation") ?? "";
            // Flags are stored as "0" or "1" text, so they compare like the other instance facts.
            snap.Instance["clustered"] = server.Int("is_clustered").ToString(System.Globalization.CultureInfo.InvariantCulture);
            snap.Instance["availability groups"] = server.Int("is_hadr_enabled").ToString(System.Globalization.CultureInfo.InvariantCulture);
            await Optional("The hardware", async () =>
            {
                var hw = (await Q("SELECT cpu_count, hyperthread_ratio, physical_memory_kb FROM sys.dm_os_sys_info")).FirstOrDefault();
                if (hw is null) return;
                snap.Hardware["logical CPUs"] = hw.Int("cpu_count").ToString(System.Globalization.CultureInfo.InvariantCulture);
                snap.Hardware["hyperthread ratio"] = hw.Int("hyperthread_ratio").ToString(System.Globalization.CultureInfo.InvariantCulture);
                // 1048576 KB is one GB. For example, 33554432 KB gives 32, and Math.Round sends a
                // midpoint such as 16.5 to the even 16.
                snap.Hardware["memory (GB)"] = Math.Round(hw.Long("physical_memory_kb") / 1048576.0).ToString(System.Globalization.CultureInfo.InvariantCulture);
            });
            // Takes the connection directly because its per-file query needs parameters, which Q
            // cannot pass.
            await Optional("The drives", () => ReadDrivesAsync(c, settings, ct, snap, databaseIds));
        }

        // Logins are needed by more than their own comparison: job owners, link mappings and
        // database users are checked against them.
        var principals = new Dictionary<int, string>();
        // Login name keyed by the hex text of its SID. Job owners and database users store SIDs,
        // and this is how they are named.
        var bySid = new Dictionary<string, string>(StringComparer.Ordinal);
        // Logins are read whenever any scope that resolves names through principals or bySid is
        // on, even with the login comparison itself off.
        if (scope.Logins || scope.Jobs || scope.LinkedServers || scope.DatabasePermissions)
            await ReadLoginsAsync(Q, scope, snap, principals, bySid);

        // Operator id to name, so job notification ids can be named.
        var operators = new Dictionary<int, string>();
        if (scope.Operators || scope.Jobs)
            foreach (var r in await Q("SELECT id, name, enabled, email_address, pager_address, netsend_address, weekday_pager_start_time, weekday_pager_end_time, " +
                                      "saturday_pager_start_time, saturday_pager_end_time, sunday_pager_start_time, sunday_pager_end_time, pager_days FROM msdb.dbo.sysoperators"))
            {
                // Filled whenever jobs are read, even when operators themselves are not compared.
                operators[r.Int("id")] = r.Str("name")!;
                if (scope.Operators)
                    snap.Operators.Add(new OperatorInfo
                    {
                        Name = r.Str("name")!, Enabled = r.Bool("enabled"), Email = r.Str("email_address"), Pager = r.Str("pager_address"),
                        NetSend = r.Str("netsend_address"), WeekdayPagerStart = r.Int("weekday_pager_start_time"), WeekdayPagerEnd = r.Int("weekday_pager_end_time"),
                        SaturdayPagerStart = r.Int("saturday_pager_start_time"), SaturdayPagerEnd = r.Int("saturday_pager_end_time"),
                        SundayPagerStart = r.Int("sunday_pager_start_time"), SundayPagerEnd = r.Int("sunday_pager_end_time"), PagerDays = r.Int("pager_days"),
                    });
            }

        // Must come after logins and operators, whose maps it reads.
        if (scope.Jobs) await ReadJobsAsync(Q, snap, operators, bySid);
        if (scope.LinkedServers) await ReadLinkedServersAsync(Q, snap, principals);

        // value_in_use is sql_variant, so it is cast to bigint for Long.
        if (scope.ServerConfiguration)
            foreach (var r in await Q("SELECT name, CAST(value_in_use AS bigint) AS value_in_use, is_dynamic, is_advanced FROM sys.configurations"))
                snap.Configs.Add(new ConfigOption { Name = r.Str("name")!, ValueInUse = r.Long("value_in_use"), IsDynamic = r.Bool("is_dynamic"), IsAdvanced = r.Bool("is_advanced") });

        if (scope.DatabasePermissions)
        {
            // Online databases other than tempdb, narrowed to the one named database when given
            // (ignoring case). A name that matches none reads nothing.
            var online = databaseRows
                .Where(r => r.Str("state_desc") == "ONLINE" && r.Str("name") != "tempdb").Select(r => r.Str("name")!)
                .Where(n => database is null || n.Equals(database, StringComparison.OrdinalIgnoreCase));
            // Each database is read on its own, so one that fails leaves a warning and no entry
            // while the others are still read. The entry is stored only after its whole read
            // finishes.
            foreach (var db in online)
                await Optional($"The users and roles of database {db}", async () => snap.DatabaseSecurity[db] = await ReadDatabaseAsync(Q, db, bySid));
        }

        if (scope.Logins)
            await Optional("The open sessions (login activity)", async () =>
            {
                // Counts open user sessions per login. Each entry carries no last-activity time
                // and a count of at least one, so LoginActivityHistory.Record marks each such
                // login as seen at the capture time. If this read fails, Activity stays null and
                // Record adds nothing for the server.
                var sessions = await Q("SELECT login_name, is_user_process FROM sys.dm_exec_sessions");
                snap.Activity = sessions.Where(r => r.Bool("is_user_process") && !string.IsNullOrEmpty(r.Str("login_name")))
                    .GroupBy(r => r.Str("login_name")!, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => new SessionActivity(null, g.Count()), StringComparer.OrdinalIgnoreCase);
            });

        return snap;
    }

    /// <summary>
    /// Fills three things from sys.server_principals: principals, which holds every server
    /// principal including roles, bySid, and the LoginInfo list. When only jobs, linked servers or
    /// database security asked for logins, Logins is still filled, but without hashes, roles or
    /// permissions.
    /// </summary>
    private static async Task ReadLoginsAsync(Func<string, Task<List<Row>>> q, SyncScope scope, ServerSnapshot snap,
        Dictionary<int, string> principals, Dictionary<string, string> bySid)
    {
        var logins = new Dictionary<int, LoginInfo>();
        foreach (var r in await q("SELECT principal_id, name, sid, type, is_disabled, default_database_name FROM sys.server_principals"))
        {
            var id = r.Int("principal_id");
            var name = r.Str("name")!;
            // A null type is read as "S". Type[0] keeps one letter, such as 'G' for a Windows
            // group, which LoginActivityHistory.Describe tests.
            var type = (r.Str("type") ?? "S").Trim();
            principals[id] = name;
            // Principals without a SID are not mapped; if two share a SID, the later row's name
            // wins.
            if (r.Bytes("sid") is { } sid) bySid[Convert.ToHexString(sid)] = name;
            if (type == "R") { snap.ServerRoleNames.Add(name); continue; }
            // Logins mapped to certificates and keys are internal to the server.
            if (type is "C" or "K") continue;
            logins[id] = new LoginInfo
            {
                Name = name, Sid = r.Bytes("sid") ?? Array.Empty<byte>(), Type = type[0], IsDisabled = r.Bool("is_disabled"),
                DefaultDatabase = r.Str("default_database_name"),
            };
        }
        if (scope.Logins)
        {
            // Only SQL logins have rows here, so other logins keep null hash and policy flags.
            foreach (var r in await q("SELECT principal_id, password_hash, is_policy_checked, is_expiration_checked FROM sys.sql_logins"))
                if (logins.TryGetValue(r.Int("principal_id"), out var l))
                {
                    l.PasswordHash = r.Bytes("password_hash");
                    l.CheckPolicy = r.NBool("is_policy_checked");
                    l.CheckExpiration = r.NBool("is_expiration_checked");
                }
            // The role is named through principals. Members that are themselves roles are not in
            // logins, so role-in-role memberships are dropped.
            if (scope.ServerRoles)
                foreach (var r in await q("SELECT role_principal_id, member_principal_id FROM sys.server_role_members"))
                    if (logins.TryGetValue(r.Int("member_principal_id"), out var l) && principals.TryGetValue(r.Int("role_principal_id"), out var role))
                        l.ServerRoles.Add(role);
            if (scope.ServerPermissions)
                foreach (var r in await q("SELECT grantee_principal_id, class, permission_name, state_desc FROM sys.server_permissions"))
                    if (r.Int("class") == 100 && logins.TryGetValue(r.Int("grantee_principal_id"), out var l))
                        l.Permissions.Add(new PermissionInfo(r.Str("permission_name")!, r.Str("state_desc")!));
        }
        snap.Logins = logins.Values.ToList();
    }

    private static async Task ReadJobsAsync(Func<string, Task<List<Row>>> q, ServerSnapshot snap,
        Dictionary<int, string> operators, Dictionary<string, string> bySid)
    {
        // Category id to name. A job whose category id has no row falls back to the
        // "[Uncategorized (Local)]" name.
        var categories = (await q("SELECT category_id, name, category_class FROM msdb.dbo.syscategories"))
            .ToDictionary(r => r.Int("category_id"), r => r.Str("name")!);
        var proxies = new Dictionary<int, string>();
        foreach (var r in await q("SELECT proxy_id, name FROM msdb.dbo.sysproxies"))
        {
            proxies[r.Int("proxy_id")] = r.Str("name")!;
            // Proxy names are also kept on the snapshot, apart from the step references.
            snap.Proxies.Add(r.Str("name")!);
        }
        // Id 0 or any id not in operators names no operator and gives null.
        string? Operator(Row r, string c) => operators.TryGetValue(r.Int(c), out var n) ? n : null;

        // Keyed by job_id text, which the step and schedule rows use to find their job.
        var jobs = new Dictionary<string, JobInfo>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in await q("SELECT job_id, name, enabled, description, owner_sid, category_id, start_step_id, notify_level_eventlog, notify_level_email, " +
                                  "notify_level_netsend, notify_level_page, notify_email_operator_id, notify_page_operator_id, notify_netsend_operator_id, delete_level FROM msdb.dbo.sysjobs"))
            jobs[r.Str("job_id")!] = new JobInfo
            {
                Name = r.Str("name")!, Enabled = r.Bool("enabled"), Description = r.Str("description"),
                Owner = r.Bytes("owner_sid") is { } sid && bySid.TryGetValue(Convert.ToHexString(sid), out var owner) ? owner : null,
                Category = categories.TryGetValue(r.Int("category_id"), out var cat) ? cat : "[Uncategorized (Local)]",
                StartStepId = r.Int("start_step_id"), NotifyEventLog = r.Int("notify_level_eventlog"), NotifyEmail = r.Int("notify_level_email"),
                NotifyNetSend = r.Int("notify_level_netsend"), NotifyPage = r.Int("notify_level_page"), DeleteLevel = r.Int("delete_level"),
                EmailOperator = Operator(r, "notify_email_operator_id"), PageOperator = Operator(r, "notify_page_operator_id"),
                NetSendOperator = Operator(r, "notify_netsend_operator_id"),
            };

        // Steps are attached in the order the server returns them, as there is no ORDER BY. A step
        // whose job_id matches no job is dropped.
        foreach (var r in await q("SELECT job_id, step_id, step_name, subsystem, command, flags, additional_parameters, cmdexec_success_code, on_success_action, " +
                                  "on_success_step_id, on_fail_action, on_fail_step_id, server, database_name, database_user_name, retry_attempts, retry_interval, " +
                                  "os_run_priority, output_file_name, proxy_id FROM msdb.dbo.sysjobsteps"))
            if (jobs.TryGetValue(r.Str("job_id")!, out var job))
                job.Steps.Add(new JobStepInfo
                {
                    Id = r.Int("step_id"), Name = r.Str("step_name")!, Subsystem = r.Str("subsystem")!, Command = r.Str("command"), Flags = r.Int("flags"),
                    AdditionalParameters = r.Str("additional_parameters"), CmdExecSuccessCode = r.Int("cmdexec_success_code"),
                    OnSuccessAction = r.Int("on_success_action"), OnSuccessStep = r.Int("on_success_step_id"), OnFailAction = r.Int("on_fail_action"),
                    OnFailStep = r.Int("on_fail_step_id"), Server = r.Str("server"), DatabaseName = r.Str("database_name"), DatabaseUser = r.Str("database_user_name"),
                    RetryAttempts = r.Int("retry_attempts"), RetryInterval = r.Int("retry_interval"), OsRunPriority = r.Int("os_run_priority"),
                    OutputFile = r.Str("output_file_name"), Proxy = proxies.TryGetValue(r.Int("proxy_id"), out var p) ? p : null,
                });

        // Schedule rows by id. A schedule shared by several jobs becomes its own JobScheduleInfo
        // under each of them.
        var schedules = (await q("SELECT schedule_id, name, enabled, freq_type, freq_interval, freq_subday_type, freq_subday_interval, freq_relative_interval, " +
                                 "freq_recurrence_factor, active_start_date, active_end_date, active_start_time, active_end_time FROM msdb.dbo.sysschedules"))
            .ToDictionary(r => r.Int("schedule_id"));
        foreach (var r in await q("SELECT job_id, schedule_id FROM msdb.dbo.sysjobschedules"))
            if (jobs.TryGetValue(r.Str("job_id")!, out var job) && schedules.TryGetValue(r.Int("schedule_id"), out var s))
                job.Schedules.Add(new JobScheduleInfo
                {
                    Name = s.Str("name")!, Enabled = s.Bool("enabled"), FreqType = s.Int("freq_type"), FreqInterval = s.Int("freq_interval"),
                    FreqSubdayType = s.Int("freq_subday_type"), FreqSubdayInterval = s.Int("freq_subday_interval"),
                    FreqRelativeInterval = s.Int("freq_relative_interval"), FreqRecurrenceFactor = s.Int("freq_recurrence_factor"),
                    ActiveStartDate = s.Int("active_start_date"), ActiveEndDate = s.Int("active_end_date"),
                    ActiveStartTime = s.Int("active_start_time"), ActiveEndTime = s.Int("active_end_time"),
                });
        snap.Jobs = jobs.Values.ToList();
    }

    /// <summary>
    /// Keyed by server_id so the login mappings read next can find their link.
    /// </summary>
    private static async Task ReadLinkedServersAsync(Func<string, Task<List<Row>>> q, ServerSnapshot snap, Dictionary<int, string> principals)
    {
        var links = new Dictionary<int, LinkedServerInfo>();
        foreach (var r in await q("SELECT server_id, name, product, provider, data_source, location, provider_string, catalog, connect_timeout, query_timeout, " +
                                  "is_linked, is_data_access_enabled, is_remote_login_enabled, is_rpc_out_enabled, is_collation_compatible, uses_remote_collation, " +
                                  "collation_name, lazy_schema_validation FROM sys.servers"))
        {
            // Server 0 is the server itself; remote (not linked) servers are not compared.
            if (r.Int("server_id") == 0 || !r.Bool("is_linked")) continue;
            links[r.Int("server_id")] = new LinkedServerInfo
            {
                Name = r.Str("name")!, Product = r.Str("product"), Provider = r.Str("provider"), DataSource = r.Str("data_source"),
                Location = r.Str("location"), ProviderString = r.Str("provider_string"), Catalog = r.Str("catalog"),
                ConnectTimeout = r.Int("connect_timeout"), QueryTimeout = r.Int("query_timeout"), DataAccess = r.Bool("is_data_access_enabled"),
                Rpc = r.Bool("is_remote_login_enabled"), RpcOut = r.Bool("is_rpc_out_enabled"), CollationCompatible = r.Bool("is_collation_compatible"),
                UseRemoteCollation = r.Bool("uses_remote_collation"), CollationName = r.Str("collation_name"), LazySchemaValidation = r.Bool("lazy_schema_validation"),
            };
        }
        // A mapping whose server_id is not a kept link, such as one for server 0 or a remote
        // server, is dropped.
        foreach (var r in await q("SELECT server_id, local_principal_id, uses_self_credential, remote_name FROM sys.linked_logins"))
            if (links.TryGetValue(r.Int("server_id"), out var link))
                link.Mappings.Add(new LinkedLoginMapping
                {
                    // Principal 0 is the mapping for every login without its own.
                    LocalLogin = r.Int("local_principal_id") == 0 ? null : principals.TryGetValue(r.Int("local_principal_id"), out var n) ? n : null,
                    UsesSelfCredential = r.Bool("uses_self_credential"), RemoteName = r.Str("remote_name"),
                });
        snap.LinkedServers = links.Values.ToList();
    }

    /// <summary>
    /// Reads one database's principals, role memberships and permissions through three-part names.
    /// The name is passed through SqlText.Id before it goes into the SQL text.
    /// </summary>
    private static async Task<List<DbPrincipalInfo>> ReadDatabaseAsync(Func<string, Task<List<Row>>> q, string db, Dictionary<string, string> bySid)
    {
        var d = SqlText.Id(db);
        // Holds every principal's name, the skipped ones too, so membership in a fixed role such
        // as db_owner still resolves to a name.
        var all = new Dictionary<int, string>();
        var principals = new Dictionary<int, DbPrincipalInfo>();
        foreach (var r in await q($"SELECT principal_id, name, type, default_schema_name, sid, authentication_type_desc, is_fixed_role FROM {d}.sys.database_principals"))
        {
            var id = r.Int("principal_id");
            all[id] = r.Str("name")!;
            // public, dbo, guest, INFORMATION_SCHEMA and sys (ids 0 to 4), the fixed roles and
            // application roles are the same everywhere or not principals SQLParity copies.
            var type = (r.Str("type") ?? "S").Trim();
            // For example, dbo (id 1), db_datareader (fixed role) and an application role (type A)
            // are all skipped.
            if (id <= 4 || r.Bool("is_fixed_role") || type == "A") continue;
            principals[id] = new DbPrincipalInfo
            {
                Name = r.Str("name")!, Type = type[0], IsRole = type == "R", DefaultSchema = r.Str("default_schema_name"),
                LoginName = type != "R" && r.Bytes("sid") is { } sid && bySid.TryGetValue(Convert.ToHexString(sid), out var login) ? login : null,
                Authentication = r.Str("authentication_type_desc"),
            };
        }
        foreach (var r in await q($"SELECT role_principal_id, member_principal_id FROM {d}.sys.database_role_members"))
            if (principals.TryGetValue(r.Int("member_principal_id"), out var p) && all.TryGetValue(r.Int("role_principal_id"), out var role))
                p.Roles.Add(role);

        // Class 0 is the database, 1 an object or column, and 3 a schema. Grants to skipped
        // principals are dropped here, which also makes the later lookup by grantee safe.
        var grants = (await q($"SELECT class, major_id, minor_id, grantee_principal_id, permission_name, state_desc FROM {d}.sys.database_permissions"))
            .Where(r => r.Int("class") is 0 or 1 or 3 && principals.ContainsKey(r.Int("grantee_principal_id"))).ToList();
        var schemas = new Dictionary<int, string>();
        var objects = new Dictionary<int, (int Schema, string Name)>();
        var columns = new Dictionary<(int, int), string>();
        // Name tables are read only when a grant needs them. A database whose only grants are at
        // database level, such as CONNECT, reads no schemas, objects or columns. Object names need
        // schemas too, so schemas are read for classes 1 and 3.
        if (grants.Any(r => r.Int("class") != 0))
        {
            foreach (var r in await q($"SELECT schema_id, name FROM {d}.sys.schemas")) schemas[r.Int("schema_id")] = r.Str("name")!;
            if (grants.Any(r => r.Int("class") == 1))
                foreach (var r in await q($"SELECT object_id, schema_id, name FROM {d}.sys.objects")) objects[r.Int("object_id")] = (r.Int("schema_id"), r.Str("name")!);
            if (grants.Any(r => r.Int("class") == 1 && r.Int("minor_id") > 0))
                foreach (var r in await q($"SELECT object_id, column_id, name FROM {d}.sys.columns")) columns[(r.Int("object_id"), r.Int("column_id"))] = r.Str("name")!;
        }
        foreach (var r in grants)
        {
            var cls = r.Int("class");
            string? securable = null, column = null;
            // Each part passes through SqlText.Id; an object whose schema id has no row is named
            // by its object part alone.
            if (cls == 3) securable = schemas.TryGetValue(r.Int("major_id"), out var s) ? SqlText.Id(s) : null;
            if (cls == 1 && objects.TryGetValue(r.Int("major_id"), out var o))
            {
                securable = (schemas.TryGetValue(o.Schema, out var s2) ? SqlText.Id(s2) + "." : "") + SqlText.Id(o.Name);
                // A minor_id above 0 marks a column grant. If the column has no row, the grant is
                // kept at object level.
                column = r.Int("minor_id") > 0 && columns.TryGetValue((r.Int("major_id"), r.Int("minor_id")), out var col) ? col : null;
            }
            // A schema or object grant whose id names nothing is dropped rather than kept without
            // a target.
            if (cls != 0 && securable is null) continue;
            principals[r.Int("grantee_principal_id")].Permissions.Add(new DbPermission(r.Str("permission_name")!, r.Str("state_desc")!, cls, securable, column));
        }
        return principals.Values.ToList();
    }

    /// <summary>
    /// Runs sys.dm_os_volume_stats once per database file and groups the files by mount point,
    /// ignoring case. The first file seen on a volume sets its label and sizes, and each volume
    /// lists what it holds. For example, master's data file gives "master data"; a database id with
    /// no name gives "database 7 log".
    /// </summary>
    private static async Task ReadDrivesAsync(SqlConnection c, SQLParitySettings settings, CancellationToken ct, ServerSnapshot snap, Dictionary<int, string> databases)
    {
        var volumes = new Dictionary<string, DriveVolume>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in await QueryAsync(c, "SELECT database_id, file_id, type_desc FROM sys.master_files", settings.CommandTimeoutSeconds, ct))
        {
            var v = (await QueryAsync(c, "SELECT volume_mount_point, logical_volume_name, file_system_type, total_bytes, available_bytes FROM sys.dm_os_volume_stats(@database_id, @file_id)",
                settings.CommandTimeoutSeconds, ct, ("@database_id", f.Int("database_id")), ("@file_id", f.Int("file_id")))).FirstOrDefault();
            // A file that has no volume row is left out.
            if (v is null) continue;
            var mount = v.Str("volume_mount_point")!;
            if (!volumes.TryGetValue(mount, out var drive))
                volumes[mount] = drive = new DriveVolume
                {
                    MountPoint = mount, Label = v.Str("logical_volume_name"), FileSystem = v.Str("file_system_type"),
                    TotalBytes = v.Long("total_bytes"), FreeBytes = v.Long("available_bytes"),
                };
            var holds = (databases.TryGetValue(f.Int("database_id"), out var db) ? db : "database " + f.Int("database_id"))
                        + (f.Str("type_desc") == "LOG" ? " log" : " data");
            // Several files of one database on one volume add a single entry.
            if (!drive.Holds.Contains(holds)) drive.Holds.Add(holds);
        }
        snap.Drives = volumes.Values.ToList();
    }

    /// <summary>
    /// Runs one command and reads every row into memory before returning. Parameters are added with
    /// AddWithValue, whose SQL type follows the CLR value, such as int for the file ids.
    /// </summary>
    private static async Task<List<Row>> QueryAsync(SqlConnection c, string sql, int timeout, CancellationToken ct, params (string Name, object Value)[] parameters)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        cmd.CommandTimeout = timeout;
        foreach (var (name, value) in parameters) cmd.Parameters.AddWithValue(name, value);
        var rows = new List<Row>();
        using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            var row = new Row();
            for (var i = 0; i < reader.FieldCount; i++)
                row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            rows.Add(row);
        }
        return rows;
    }
}
