using SQLParity.Core.Engine;

namespace SQLParity.Core.Models;

/// <summary>
/// SQL Agent job header properties — the object-level diff target. Parity scope:
/// enabled flag, description, owner, category name, start step, email/page operators and
/// notify flags. Jobs live in msdb, which both recon and the script generator touch, and
/// every DBA runs the jobs relevant to them.
/// </summary>
public sealed class JobInfo
{
    /// <summary>
    /// Name is not emitted as a field by HeaderFields, and neither is Enabled, so neither appears
    /// in the header comparison.
    /// </summary>
    public string Name { get; set; } = "";
    public bool Enabled { get; set; }          // obj.Enabled
    public string? Description { get; set; }
    public string? Owner { get; set; }
    public string Category { get; set; } = "[Uncategorized (Local)]";
    public int StartStepId { get; set; } = 1;

    public int NotifyEventLog { get; set; }     // 0 never, 1 success, 2 failure, 3 always
    public int NotifyEmail { get; set; }
    public int NotifyNetSend { get; set; }
    public int NotifyPage { get; set; }
    public int DeleteLevel { get; set; }        // AUTO_DELETE_LEVEL: 0 never, 1 success, 2 failure, 3 always
    public string? EmailOperator { get; set; }
    public string? PageOperator { get; set; }
    public string? NetSendOperator { get; set; }

    public List<JobStepInfo> Steps { get; set; } = new();
    /// <summary>Attached schedules. Matched by NAME; schedules are not order-significant.</summary>
    public List<JobScheduleInfo> Schedules { get; set; } = new();

    /// <summary>The header properties as named fields (owner only when comparing on the
    /// same host — msdb.dbo.sp_help_job reports the last modifier, so it cannot be matched
    /// fixed-side against apply-side).</summary>
    public SortedDictionary<string, string> HeaderFields(bool includeOwner)
    {
        // The ordinal comparer keeps key order independent of culture, so both sides list their
        // fields in the same order.
        var f = new SortedDictionary<string, string>(StringComparer.Ordinal)
        {
            ["description"] = FieldText.Str(Description), ["category"] = Category, ["startStepId"] = FieldText.Num(StartStepId),
            ["notifyEventLog"] = FieldText.Num(NotifyEventLog), ["notifyEmail"] = FieldText.Num(NotifyEmail),
            ["notifyNetSend"] = FieldText.Num(NotifyNetSend), ["notifyPage"] = FieldText.Num(NotifyPage),
            ["deleteLevel"] = FieldText.Num(DeleteLevel), ["emailOperator"] = FieldText.Str(EmailOperator),
            ["pageOperator"] = FieldText.Str(PageOperator), ["netSendOperator"] = FieldText.Str(NetSendOperator),
        };
        // When includeOwner is false, the "owner" key is left out entirely rather than set to an
        // empty value, so no owner row appears at all.
        if (includeOwner) f["owner"] = FieldText.Str(Owner);
        return f;
    }

    /// <summary>Child structures — steps and schedules — as drill-down fields.</summary>
    public SortedDictionary<string, string> ChildFields()
    {
        var f = new SortedDictionary<string, string>(StringComparer.Ordinal);
        // The step Id goes into the key, and Fields() adds the name. Ids are not zero-padded, so
        // "step[10]" sorts before "step[2]". If two steps share an Id, the later one overwrites
        // the earlier one.
        foreach (var s in Steps)
            foreach (var kv in s.Fields()) f[$"step[{s.Id}].{kv.Key}"] = kv.Value;
        // Keying by Name makes list order irrelevant, because the same schedules in any order give
        // the same dictionary. If two schedules share a name, they collapse into one entry and the
        // last one wins.
        foreach (var s in Schedules)
            foreach (var kv in s.Fields()) f[$"schedule[{s.Name}].{kv.Key}"] = kv.Value;
        return f;
    }
}

/// <summary>
/// A job step. SUBSYSTEM makes sp_add_job + sp_add_jobstep script back as the documented
/// T-SQL subsystem path, so subsystem parameter shapes are not needed. on-success /
/// on-fail actions and the OUTPUT FILE can both reference other paths (a destination-side
/// backup drive letter) and are logged rather than auto-aligned.
/// </summary>
public sealed class JobStepInfo
{
    public int Id { get; set; }                 // step_id — execution order within the job
    public string Name { get; set; } = "";
    public string Subsystem { get; set; } = "TSQL";
    public string? Command { get; set; }
    public int Flags { get; set; }              // bit-stored retry/output actions (logged, manual)
    public string? AdditionalParameters { get; set; }
    public int CmdExecSuccessCode { get; set; }
    public int OnSuccessAction { get; set; } = 1;   // 1 quit reporting success, 3 goto next step
    public int OnSuccessStep { get; set; }
    public int OnFailAction { get; set; } = 2;      // 2 quit reporting failure, 4 goto step
    public int OnFailStep { get; set; }
    public string? Server { get; set; }
    public string? DatabaseName { get; set; }
    public string? DatabaseUser { get; set; }
    public int RetryAttempts { get; set; }
    public int RetryInterval { get; set; }       // minutes
    public int OsRunPriority { get; set; }       // CmdExec CPU priority, -15..15
    public string? OutputFile { get; set; }      // may reference another path (logged/manual)
    public string? Proxy { get; set; }

    /// <summary>
    /// Id is not among these fields because ChildFields carries it in the "step[Id]." prefix.
    /// </summary>
    public SortedDictionary<string, string> Fields() => new(StringComparer.Ordinal)
    {
        ["name"] = Name, ["subsystem"] = Subsystem, ["command"] = FieldText.Str(Command),
        ["flags"] = FieldText.Num(Flags), ["additionalParameters"] = FieldText.Str(AdditionalParameters),
        ["cmdExecSuccessCode"] = FieldText.Num(CmdExecSuccessCode), ["onSuccessAction"] = FieldText.Num(OnSuccessAction),
        ["onSuccessStep"] = FieldText.Num(OnSuccessStep), ["onFailAction"] = FieldText.Num(OnFailAction),
        ["onFailStep"] = FieldText.Num(OnFailStep), ["server"] = FieldText.Str(Server),
        ["database"] = FieldText.Str(DatabaseName), ["databaseUser"] = FieldText.Str(DatabaseUser),
        ["retryAttempts"] = FieldText.Num(RetryAttempts), ["retryInterval"] = FieldText.Num(RetryInterval),
        ["osRunPriority"] = FieldText.Num(OsRunPriority), ["outputFile"] = FieldText.Str(OutputFile),
        ["proxy"] = FieldText.Str(Proxy),
    };
}

/// <summary>The schedule columns that determine WHEN the job runs. Like steps, schedules are
/// reported and drill-downable but do not gate the job's overall verdict.</summary>
public sealed class JobScheduleInfo
{
    public string Name { get; set; } = "";
    public bool Enabled { get; set; }
    public int FreqType { get; set; }
    public int FreqInterval { get; set; }
    public int FreqSubdayType { get; set; }
    public int FreqSubdayInterval { get; set; }
    public int FreqRelativeInterval { get; set; }
    public int FreqRecurrenceFactor { get; set; }
    /// <summary>
    /// Agent stores start and end dates as integer dates. Start and end times are integers in
    /// HHmmss form, so 93000 means 09:30:00.
    /// </summary>
    public int ActiveStartDate { get; set; }
    public int ActiveEndDate { get; set; }
    public int ActiveStartTime { get; set; }
    public int ActiveEndTime { get; set; }

    /// <summary>
    /// Name is left out here because ChildFields puts it in the "schedule[Name]." prefix.
    /// </summary>
    public SortedDictionary<string, string> Fields() => new(StringComparer.Ordinal)
    {
        ["enabled"] = FieldText.Bit(Enabled), ["freqType"] = FieldText.Num(FreqType), ["freqInterval"] = FieldText.Num(FreqInterval),
        ["freqSubdayType"] = FieldText.Num(FreqSubdayType), ["freqSubdayInterval"] = FieldText.Num(FreqSubdayInterval),
        ["freqRelativeInterval"] = FieldText.Num(FreqRelativeInterval), ["freqRecurrenceFactor"] = FieldText.Num(FreqRecurrenceFactor),
        ["activeStartDate"] = FieldText.Num(ActiveStartDate), ["activeEndDate"] = FieldText.Num(ActiveEndDate),
        ["activeStartTime"] = FieldText.Num(ActiveStartTime), ["activeEndTime"] = FieldText.Num(ActiveEndTime),
    };
}
