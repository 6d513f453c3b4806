// STAND-IN for SQL Server (see README): what one instance holds, read from and written back to
// its JSON state file.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SqlServerStandIn;

public sealed class InstanceState
{
    public string ServerName { get; set; } = "STANDIN";
    /// <summary>
    /// These version and edition strings are fixed defaults that only the state file can change,
    /// whereas SQL Server reports the build and edition actually installed.
    /// </summary>
    public string Version { get; set; } = "Microsoft SQL Server 2022 (stand-in)";
    public string ProductVersion { get; set; } = "16.0.1000.6";
    public string ProductLevel { get; set; } = "RTM";
    public string Edition { get; set; } = "Developer Edition (64-bit)";
    public string Collation { get; set; } = "SQL_Latin1_General_CP1_CI_AS";
    public bool IsClustered { get; set; }
    public bool IsHadrEnabled { get; set; }
    /// <summary>PRIMARY or SECONDARY when the instance is an availability group replica.</summary>
    public string? AgRole { get; set; }
    public HardwareState Hardware { get; set; } = new();
    public List<DriveState> Drives { get; set; } = new();
    public List<string> ServerRoles { get; set; } = new();
    public List<LoginState> Logins { get; set; } = new();
    public List<DatabaseState> Databases { get; set; } = new();
    public List<OperatorState> Operators { get; set; } = new();
    public List<string> JobCategories { get; set; } = new();
    public List<string> Proxies { get; set; } = new();
    public List<JobState> Jobs { get; set; } = new();
    public List<LinkedServerState> LinkedServers { get; set; } = new();
    public List<ConfigState> Configurations { get; set; } = new();
    /// <summary>Login names with a session open on the instance.</summary>
    public List<string> Sessions { get; set; } = new();

    public static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new HexConverter() },
    };

    public static InstanceState Load(string path)
        => JsonSerializer.Deserialize<InstanceState>(File.ReadAllText(path), Json) ?? new InstanceState();

    public void Save(string path)
    {
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
        File.Copy(tmp, path, true);
        File.Delete(tmp);
    }

    public InstanceState Clone() => JsonSerializer.Deserialize<InstanceState>(JsonSerializer.Serialize(this, Json), Json)!;
}

/// <summary>Binary values (SIDs, password hashes) are written as 0x… hex.</summary>
public sealed class HexConverter : JsonConverter<byte[]>
{
    public override byte[]? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var s = reader.GetString();
        if (s is null) return null;
        if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) s = s.Substring(2);
        return Enumerable.Range(0, s.Length / 2).Select(i => Convert.ToByte(s.Substring(i * 2, 2), 16)).ToArray();
    }

    public override void Write(Utf8JsonWriter writer, byte[] value, JsonSerializerOptions options)
        => writer.WriteStringValue("0x" + string.Concat(value.Select(b => b.ToString("X2"))));
}

public sealed class HardwareState
{
    public int CpuCount { get; set; } = 4;
    public int HyperthreadRatio { get; set; } = 1;
    public long PhysicalMemoryKb { get; set; } = 8L * 1024 * 1024;
}

public sealed class DriveState
{
    public string MountPoint { get; set; } = "C:\\";
    public string? Label { get; set; }
    public string FileSystem { get; set; } = "NTFS";
    public long TotalBytes { get; set; }
    public long FreeBytes { get; set; }
}

public sealed class PermissionState
{
    public string Permission { get; set; } = "";
    /// <summary>GRANT, DENY or GRANT_WITH_GRANT_OPTION.</summary>
    public string State { get; set; } = "GRANT";
    /// <summary>Database permissions: 0 the database, 1 an object, 3 a schema.</summary>
    public int Class { get; set; }
    /// <summary>The schema (class 3) or schema.object (class 1).</summary>
    public string? Securable { get; set; }
    public string? Column { get; set; }
}

public sealed class LoginState
{
    public string Name { get; set; } = "";
    public byte[] Sid { get; set; } = Array.Empty<byte>();
    /// <summary>S SQL login, U Windows login, G Windows group.</summary>
    public string Type { get; set; } = "S";
    public bool Disabled { get; set; }
    public string DefaultDatabase { get; set; } = "master";
    /// <summary>SQL Server's own password hash (0x0200, a 4-byte salt, SHA-512 of the UTF-16 password and the salt).</summary>
    public byte[]? PasswordHash { get; set; }
    public bool CheckPolicy { get; set; } = true;
    public bool CheckExpiration { get; set; }
    public List<string> ServerRoles { get; set; } = new();
    public List<PermissionState> Permissions { get; set; } = new();
}

public sealed class DatabaseState
{
    public string Name { get; set; } = "";
    public string State { get; set; } = "ONLINE";
    /// <summary>The drives its data and log files are on.</summary>
    public string DataDrive { get; set; } = "C:\\";
    /// <summary>
    /// A database here has one data drive and one log drive, whereas SQL Server lets a database
    /// spread its data and log files over several drives.
    /// </summary>
    public string LogDrive { get; set; } = "C:\\";
    public List<DbPrincipalState> Users { get; set; } = new();
    public List<DbPrincipalState> Roles { get; set; } = new();
    public List<DbObjectState> Objects { get; set; } = new();
}

public sealed class DbPrincipalState
{
    public string Name { get; set; } = "";
    /// <summary>Users: S SQL user, U Windows user, G Windows group.</summary>
    public string Type { get; set; } = "S";
    public string? DefaultSchema { get; set; }
    /// <summary>The login the user is for; null for a user without a login.</summary>
    public string? Login { get; set; }
    public List<string> Roles { get; set; } = new();
    public List<PermissionState> Permissions { get; set; } = new();
}

public sealed class DbObjectState
{
    public string Schema { get; set; } = "dbo";
    public string Name { get; set; } = "";
    public List<string> Columns { get; set; } = new();
}

public sealed class OperatorState
{
    public string Name { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public string? Email { get; set; }
    public string? Pager { get; set; }
    public string? NetSend { get; set; }
    public int WeekdayPagerStart { get; set; } = 90000;
    public int WeekdayPagerEnd { get; set; } = 180000;
    public int SaturdayPagerStart { get; set; } = 90000;
    public int SaturdayPagerEnd { get; set; } = 180000;
    public int SundayPagerStart { get; set; } = 90000;
    public int SundayPagerEnd { get; set; } = 180000;
    public int PagerDays { get; set; }
}

public sealed class JobState
{
    public string Name { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public string? Description { get; set; }
    public string Owner { get; set; } = "sa";
    public string Category { get; set; } = "[Uncategorized (Local)]";
    public int StartStepId { get; set; } = 1;
    public int NotifyEventLog { get; set; } = 2;
    public int NotifyEmail { get; set; }
    public int NotifyNetSend { get; set; }
    public int NotifyPage { get; set; }
    public int DeleteLevel { get; set; }
    public string? EmailOperator { get; set; }
    public string? PageOperator { get; set; }
    public string? NetSendOperator { get; set; }
    public bool HasJobServer { get; set; } = true;
    public List<StepState> Steps { get; set; } = new();
    public List<ScheduleState> Schedules { get; set; } = new();
}

public sealed class StepState
{
    public int Id { get; set; } = 1;
    public string Name { get; set; } = "";
    public string Subsystem { get; set; } = "TSQL";
    public string? Command { get; set; }
    public int Flags { get; set; }
    public string? AdditionalParameters { get; set; }
    public int CmdExecSuccessCode { get; set; }
    public int OnSuccessAction { get; set; } = 1;
    public int OnSuccessStep { get; set; }
    public int OnFailAction { get; set; } = 2;
    public int OnFailStep { get; set; }
    public string? Server { get; set; }
    public string? DatabaseName { get; set; } = "master";
    public string? DatabaseUser { get; set; }
    public int RetryAttempts { get; set; }
    public int RetryInterval { get; set; }
    public int OsRunPriority { get; set; }
    public string? OutputFile { get; set; }
    public string? Proxy { get; set; }
}

public sealed class ScheduleState
{
    public string Name { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public int FreqType { get; set; } = 4;
    public int FreqInterval { get; set; } = 1;
    public int FreqSubdayType { get; set; } = 1;
    public int FreqSubdayInterval { get; set; }
    public int FreqRelativeInterval { get; set; }
    public int FreqRecurrenceFactor { get; set; }
    public int ActiveStartDate { get; set; } = 20240101;
    public int ActiveEndDate { get; set; } = 99991231;
    public int ActiveStartTime { get; set; }
    public int ActiveEndTime { get; set; } = 235959;
}

public sealed class LinkedServerState
{
    public string Name { get; set; } = "";
    public string Product { get; set; } = "SQL Server";
    public string? Provider { get; set; } = "SQLNCLI";
    public string? DataSource { get; set; }
    public string? Location { get; set; }
    public string? ProviderString { get; set; }
    public string? Catalog { get; set; }
    public int ConnectTimeout { get; set; }
    public int QueryTimeout { get; set; }
    public bool DataAccess { get; set; } = true;
    public bool Rpc { get; set; }
    public bool RpcOut { get; set; }
    public bool CollationCompatible { get; set; }
    public bool UseRemoteCollation { get; set; } = true;
    public string? CollationName { get; set; }
    public bool LazySchemaValidation { get; set; }
    public List<LinkedLoginState> Logins { get; set; } = new();
}

public sealed class LinkedLoginState
{
    /// <summary>Null maps every login without a mapping of its own.</summary>
    public string? LocalLogin { get; set; }
    public bool UseSelf { get; set; } = true;
    public string? RemoteName { get; set; }
}

public sealed class ConfigState
{
    public string Name { get; set; } = "";
    public long Value { get; set; }
    public bool IsDynamic { get; set; } = true;
    public bool IsAdvanced { get; set; }
}
