// STAND-IN for SQL Server (see README): carries out the T-SQL that SQLParity sends (its catalog
// SELECTs and the statements of its fixes and removals) against the instance's state. Anything
// else is an error to the client.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace SqlServerStandIn.Sql;

public sealed class Interpreter
{
    private delegate object? Expr(Dictionary<string, object?>? row);

    private readonly InstanceState _s;
    private readonly Session _session;
    private readonly Catalog _cat;
    private readonly Action _beginTransaction;
    private readonly Dictionary<string, object?> _vars = new(StringComparer.OrdinalIgnoreCase);
    private readonly BatchResult _result = new();
    private List<Token> _t = new();
    private int _p;

    /// <summary>Whether a statement changed the state.</summary>
    public bool Changed { get; private set; }

    public Interpreter(InstanceState state, Session session, IReadOnlyDictionary<string, object?> parameters, Action beginTransaction)
    {
        _s = state;
        _session = session;
        _cat = new Catalog(state, session);
        _beginTransaction = beginTransaction;
        foreach (var kv in parameters) _vars[kv.Key] = kv.Value;
    }

    public BatchResult Run(string sql)
    {
        _t = Lexer.Tokenize(sql);
        _p = 0;
        while (Peek.Kind != TokenKind.End)
        {
            if (Accept(";")) continue;
            Statement();
        }
        return _result;
    }

    // ---- tokens ----
    private Token Peek => _t[_p];
    private Token Next() => _t[_p++];
    private bool Accept(string symbolOrWord)
    {
        if (Peek.IsSymbol(symbolOrWord) || Peek.Is(symbolOrWord)) { _p++; return true; }
        return false;
    }
    private void Expect(string s)
    {
        if (!Accept(s)) throw Syntax();
    }
    private StandInSqlException Syntax() => new(102, Peek.Kind == TokenKind.End ? "Incorrect syntax near the end of the batch." : $"Incorrect syntax near '{Peek.Text}'.", 15);
    private string Name()
    {
        if (!Peek.IsName) throw Syntax();
        return Next().Text;
    }
    private static readonly HashSet<string> StatementWords = new(StringComparer.OrdinalIgnoreCase)
        { "SELECT", "EXEC", "EXECUTE", "IF", "DECLARE", "SET", "BEGIN", "COMMIT", "USE", "CREATE", "ALTER", "DROP", "GRANT", "DENY", "REVOKE", "RECONFIGURE" };
    private bool AtStatementEnd => Peek.Kind == TokenKind.End || Peek.IsSymbol(";") || (Peek.Kind == TokenKind.Word && StatementWords.Contains(Peek.Text));

    private void Statement()
    {
        var t = Next();
        switch (t.Text.ToUpperInvariant())
        {
            case "SELECT" when t.Kind == TokenKind.Word: _result.ResultSets.Add(Select()); break;
            case "USE": var db = Name(); _cat.Database(db); _session.Database = _s.Databases.First(d => d.Name.Equals(db, StringComparison.OrdinalIgnoreCase)).Name; break;
            // SET reads one name and then either ON/OFF or a value, and discards them all, whereas
            // SQL Server applies the session option.
            case "SET": Name(); if (Peek.Is("ON") || Peek.Is("OFF")) Next(); else Value(); break;
            // BEGIN must be followed by TRAN or TRANSACTION here, so a BEGIN ... END block, which
            // SQL Server accepts, is a syntax error.
            case "BEGIN": if (!Accept("TRAN")) Expect("TRANSACTION"); _beginTransaction(); break;
            // COMMIT only consumes its keywords and changes nothing, whereas SQL Server commits
            // the open transaction.
            case "COMMIT": if (!Accept("TRAN")) Accept("TRANSACTION"); break;
            // RECONFIGURE does nothing here because sp_configure already stores the new value. In
            // SQL Server, sp_configure sets only the configured value, and RECONFIGURE makes it
            // the running value.
            case "RECONFIGURE": if (Accept("WITH")) Expect("OVERRIDE"); break;
            case "DECLARE": Declare(); break;
            case "IF": If(); break;
            case "EXEC" or "EXECUTE": Exec(); break;
            case "CREATE": Change(); Create(); break;
            case "ALTER": Change(); Alter(); break;
            case "DROP": Change(); Drop(); break;
            case "GRANT" or "DENY": Change(); Grant(t.Text.ToUpperInvariant()); break;
            default:
                _p--;
                throw new StandInSqlException(50000, $"The SQL Server stand-in cannot carry out this statement (near '{t.Text}').", 16);
        }
    }

    /// <summary>Only a sysadmin changes the instance.</summary>
    private void Change()
    {
        // Every change needs sysadmin membership here. SQL Server also accepts narrower rights,
        // such as the ALTER ANY LOGIN permission or membership in securityadmin for logins.
        if (!_cat.IsSysadmin(_session.User))
            throw new StandInSqlException(15247, "User does not have permission to perform this action.", 16);
        Changed = true;
    }

    // ---- expressions ----
    private object? Value() => Expression()(null);

    private Expr Expression()
    {
        if (Accept("-")) { var inner = Expression(); return r => inner(r) switch { int i => -i, long l => -l, var v => v }; }
        var t = Next();
        switch (t.Kind)
        {
            case TokenKind.String: return _ => t.Text;
            case TokenKind.Number:
                if (int.TryParse(t.Text, NumberStyles.None, CultureInfo.InvariantCulture, out var i)) return _ => i;
                if (long.TryParse(t.Text, NumberStyles.None, CultureInfo.InvariantCulture, out var l)) return _ => l;
                var d = decimal.Parse(t.Text, CultureInfo.InvariantCulture);
                return _ => d;
            case TokenKind.Hex: var bytes = Hex(t.Text); return _ => bytes;
            case TokenKind.Variable:
                if (t.Text.Equals("@@VERSION", StringComparison.OrdinalIgnoreCase)) return _ => _s.Version;
                if (t.Text.Equals("@@SERVERNAME", StringComparison.OrdinalIgnoreCase)) return _ => _s.ServerName;
                if (!_vars.ContainsKey(t.Text)) throw new StandInSqlException(137, $"Must declare the scalar variable \"{t.Text}\".", 15);
                return _ => _vars[t.Text];
        }
        if (t.Is("NULL")) return _ => null;
        if (t.Is("CASE"))
        {
            var whens = new List<(Func<Dictionary<string, object?>?, bool> When, Expr Then)>();
            while (Accept("WHEN")) { var c = Condition(); Expect("THEN"); whens.Add((c, Expression())); }
            Expr otherwise = Accept("ELSE") ? Expression() : _ => null;
            Expect("END");
            // Only the searched form CASE WHEN condition THEN ... is read. The simple form CASE
            // input WHEN value THEN ..., which SQL Server accepts, is a syntax error here.
            return r => (whens.FirstOrDefault(w => w.When(r)).Then ?? otherwise)(r);
        }
        if (t.Kind == TokenKind.Word && Peek.IsSymbol("("))
        {
            Next();
            var arg = Expression();
            switch (t.Text.ToUpperInvariant())
            {
                case "CAST":
                    Expect("AS");
                    var type = Name();
                    // The length in a type such as nvarchar(n) is skipped, so a CAST never
                    // shortens a value. In SQL Server, CAST('abcdef' AS nvarchar(3)) gives 'abc'.
                    if (Accept("(")) { Next(); Expect(")"); }
                    Expect(")");
                    return r => Cast(arg(r), type);
                case "SUSER_ID": Expect(")"); return r => _cat.Login(arg(r) as string) is { } l ? _cat.LoginId(l) : null;
                case "SERVERPROPERTY": Expect(")"); return r => ServerProperty(arg(r) as string);
                default: throw new StandInSqlException(195, $"'{t.Text}' is not a recognized built-in function name.", 15);
            }
        }
        if (t.IsName)
        {
            var column = t.Text;
            while (Accept(".")) column = Name();
            return r => r is null ? throw new StandInSqlException(207, $"Invalid column name '{column}'.")
                : r.TryGetValue(column, out var v) ? v : throw new StandInSqlException(207, $"Invalid column name '{column}'.");
        }
        _p--;
        throw Syntax();
    }

    private Func<Dictionary<string, object?>?, bool> Condition()
    {
        var left = Expression();
        if (Accept("IS"))
        {
            var not = Accept("NOT");
            Expect("NULL");
            return r => (left(r) is null) != not;
        }
        var op = Next();
        if (!(op.IsSymbol("=") || op.IsSymbol("<>") || op.IsSymbol("!="))) { _p--; throw Syntax(); }
        var right = Expression();
        // A NULL on either side makes Same false, so "x <> NULL" and "NULL <> 1" come out true
        // here. In SQL Server such comparisons are unknown and filter the row out.
        return r => Same(left(r), right(r)) == op.IsSymbol("=");
    }

    /// <summary>
    /// Strings always compare ignoring case, whatever the collation. SQL Server follows the
    /// collation of the values being compared.
    /// </summary>
    private static bool Same(object? a, object? b) => (a, b) switch
    {
        (null, _) or (_, null) => false,
        (string x, string y) => x.Equals(y, StringComparison.OrdinalIgnoreCase),
        (byte[] x, byte[] y) => x.SequenceEqual(y),
        (bool x, _) => Same(x ? 1 : 0, b),
        (_, bool y) => Same(a, y ? 1 : 0),
        _ when IsNumber(a) && IsNumber(b) => Convert.ToDecimal(a, CultureInfo.InvariantCulture) == Convert.ToDecimal(b, CultureInfo.InvariantCulture),
        _ => Equals(a.ToString(), b.ToString()),
    };

    private static bool IsNumber(object v) => v is int or long or decimal or short or byte;

    /// <summary>
    /// Convert.ToInt32 rounds a decimal to the nearest even integer, so 2.7 becomes 3, whereas SQL
    /// Server's CAST to int truncates it to 2. A string that is not a number throws a .NET
    /// FormatException rather than a SQL error.
    /// </summary>
    private static object? Cast(object? v, string type) => v is null ? null : type.ToLowerInvariant() switch
    {
        "int" => Convert.ToInt32(v is bool b ? (b ? 1 : 0) : v, CultureInfo.InvariantCulture),
        "bigint" => Convert.ToInt64(v is bool b ? (b ? 1 : 0) : v, CultureInfo.InvariantCulture),
        "bit" => Convert.ToBoolean(v, CultureInfo.InvariantCulture),
        "nvarchar" or "varchar" or "sysname" => Convert.ToString(v, CultureInfo.InvariantCulture),
        _ => throw new StandInSqlException(243, $"Type {type} is not a defined system type.", 16),
    };

    private object? ServerProperty(string? name) => name?.ToLowerInvariant() switch
    {
        "productversion" => _s.ProductVersion,
        "productlevel" => _s.ProductLevel,
        "edition" => _s.Edition,
        "collation" => _s.Collation,
        "isclustered" => _s.IsClustered ? 1 : 0,
        "ishadrenabled" => _s.IsHadrEnabled ? 1 : 0,
        "servername" or "machinename" => _s.ServerName,
        _ => null,
    };

    private static byte[] Hex(string text)
    {
        var s = text.Substring(2);
        if (s.Length % 2 == 1) s = "0" + s;
        return Enumerable.Range(0, s.Length / 2).Select(i => Convert.ToByte(s.Substring(i * 2, 2), 16)).ToArray();
    }

    // ---- SELECT ----
    private ResultSet Select()
    {
        // TOP and its count are read and ignored, so every matching row is returned. SQL Server
        // limits the result to that many rows.
        if (Accept("TOP")) { var paren = Accept("("); Next(); if (paren) Expect(")"); }
        var items = new List<(string Name, Expr Value, ColumnType? Type)>();
        do
        {
            var start = _p;
            var value = Expression();
            ColumnType? type = _t[start].Is("CAST") ? TypeOf(CastTypeName(start)) : null;
            var name = _t[start].IsName && _p == start + 1 ? _t[start].Text : "";
            if (Accept("AS") || (Peek.IsName && !Peek.Is("FROM") && !Peek.Is("WHERE"))) name = Name();
            items.Add((name, value, type));
        } while (Accept(","));

        var rows = new List<Dictionary<string, object?>?> { null };
        if (Accept("FROM"))
        {
            var parts = new List<string> { Name() };
            while (Accept(".")) parts.Add(Name());
            var args = new List<object?>();
            if (Accept("(")) { if (!Accept(")")) { do args.Add(Value()); while (Accept(",")); Expect(")"); } }
            if (parts.Count < 2) throw new StandInSqlException(208, $"Invalid object name '{parts[0]}'.");
            var table = _cat.Read(parts.Count > 2 ? parts[parts.Count - 3] : null, parts[parts.Count - 2], parts[parts.Count - 1], args);
            rows = table.Rows.Cast<Dictionary<string, object?>?>().ToList();
        }
        if (Accept("WHERE"))
        {
            var conditions = new List<Func<Dictionary<string, object?>?, bool>> { Condition() };
            while (Accept("AND")) conditions.Add(Condition());
            rows = rows.Where(r => conditions.All(c => c(r))).ToList();
        }

        var set = new ResultSet();
        var values = rows.Select(r => items.Select(i => i.Value(r)).ToArray()).ToList();
        for (var c = 0; c < items.Count; c++)
            set.Columns.Add(new Column(items[c].Name, items[c].Type ?? Infer(values.Select(v => v[c]))));
        set.Rows.AddRange(values);
        return set;
    }

    private string CastTypeName(int start)
    {
        // CAST ( expression AS type ): the type is the word after the last AS before the closing parenthesis.
        var depth = 0;
        string type = "";
        for (var i = start + 1; i < _t.Count; i++)
        {
            if (_t[i].IsSymbol("(")) depth++;
            else if (_t[i].IsSymbol(")") && --depth == 0) break;
            else if (depth == 1 && _t[i].Is("AS")) type = _t[i + 1].Text;
        }
        return type;
    }

    private static ColumnType? TypeOf(string sqlType) => sqlType.ToLowerInvariant() switch
    {
        "int" => ColumnType.Int,
        "bigint" => ColumnType.BigInt,
        "bit" => ColumnType.Bit,
        "nvarchar" or "varchar" or "sysname" => ColumnType.NVarChar,
        _ => null,
    };

    private static ColumnType Infer(IEnumerable<object?> values) => values.FirstOrDefault(v => v is not null) switch
    {
        int or short or byte => ColumnType.Int,
        long => ColumnType.BigInt,
        bool => ColumnType.Bit,
        byte[] => ColumnType.VarBinary,
        DateTime => ColumnType.DateTime,
        Guid => ColumnType.UniqueIdentifier,
        _ => ColumnType.NVarChar,
    };

    // ---- control ----
    private void Declare()
    {
        var name = Next();
        if (name.Kind != TokenKind.Variable) { _p--; throw Syntax(); }
        Name();
        if (Accept("(")) { Next(); Expect(")"); }
        _vars[name.Text] = Accept("=") ? Value() : null;
    }

    /// <summary>
    /// Only IF [NOT] EXISTS (SELECT ...) followed by one statement is understood, with no ELSE. SQL
    /// Server accepts any boolean condition, an ELSE branch and BEGIN ... END blocks.
    /// </summary>
    private void If()
    {
        var not = Accept("NOT");
        Expect("EXISTS");
        Expect("(");
        Expect("SELECT");
        var found = Select().Rows.Count > 0;
        Expect(")");
        if (found != not) { Statement(); return; }
        // Skip the statement without running it.
        while (!(Peek.Kind == TokenKind.End || Peek.IsSymbol(";"))) Next();
    }

    // ---- procedures ----
    private sealed class Args
    {
        public readonly Dictionary<string, object?> Named = new(StringComparer.OrdinalIgnoreCase);
        public readonly List<object?> Positional = new();
        public bool Has(string n) => Named.ContainsKey(n);
        public string? Str(string n) => Named.TryGetValue(n, out var v) ? v switch { null => null, bool b => b ? "1" : "0", _ => Convert.ToString(v, CultureInfo.InvariantCulture) } : null;
        public string Req(string n) => Str(n) ?? throw new StandInSqlException(14234, $"The specified '{n}' is invalid.");
        public int Int(string n, int otherwise = 0) => Named.TryGetValue(n, out var v) && v is not null ? Convert.ToInt32(v, CultureInfo.InvariantCulture) : otherwise;
        public bool Bool(string n, bool otherwise = false) => Named.TryGetValue(n, out var v) && v is not null
            ? v is string s ? s.Equals("true", StringComparison.OrdinalIgnoreCase) || s == "1" : Convert.ToInt32(v, CultureInfo.InvariantCulture) != 0
            : otherwise;
    }

    private void Exec()
    {
        var parts = new List<string> { Name() };
        while (Accept(".")) parts.Add(Name());
        var proc = parts[parts.Count - 1].ToLowerInvariant();
        var a = new Args();
        while (!AtStatementEnd)
        {
            if (Peek.Kind == TokenKind.Variable && _t[_p + 1].IsSymbol("=")) { var n = Next().Text; Next(); a.Named[n] = Value(); }
            else a.Positional.Add(Value());
            if (!Accept(",")) break;
        }
        if (proc != "sp_help") Change();
        switch (proc)
        {
            case "sp_configure": Configure(a); break;
            case "sp_add_operator" or "sp_update_operator": Operator(a, proc == "sp_add_operator"); break;
            case "sp_delete_operator": _s.Operators.Remove(FindOperator(a.Req("@name"))); break;
            case "sp_add_category":
                if (_s.JobCategories.Contains(a.Req("@name"), StringComparer.OrdinalIgnoreCase))
                    throw new StandInSqlException(14261, $"The specified @name ('{a.Req("@name")}') already exists.");
                _s.JobCategories.Add(a.Req("@name"));
                break;
            case "sp_add_job" or "sp_update_job": Job(a, proc == "sp_add_job"); break;
            case "sp_delete_job": _s.Jobs.Remove(FindJob(a.Req("@job_name"))); break;
            case "sp_add_jobstep": AddStep(a); break;
            case "sp_delete_jobstep": DeleteStep(a); break;
            case "sp_add_jobschedule": AddSchedule(a); break;
            case "sp_detach_schedule":
                var job = FindJob(a.Req("@job_name"));
                var sch = job.Schedules.FirstOrDefault(s => s.Name.Equals(a.Req("@schedule_name"), StringComparison.OrdinalIgnoreCase))
                          ?? throw new StandInSqlException(14262, $"The specified @schedule_name ('{a.Req("@schedule_name")}') does not exist.");
                job.Schedules.Remove(sch);
                break;
            case "sp_add_jobserver":
                var target = FindJob(a.Req("@job_name"));
                if (target.HasJobServer) throw new StandInSqlException(14269, $"Job '{target.Name}' is already targeted at server '{_s.ServerName}'.");
                target.HasJobServer = true;
                break;
            case "sp_addlinkedserver": AddLinkedServer(a); break;
            case "sp_serveroption": ServerOption(a); break;
            case "sp_addlinkedsrvlogin": AddLinkedLogin(a); break;
            case "sp_droplinkedsrvlogin": DropLinkedLogin(a); break;
            case "sp_dropserver":
                var link = FindLinked(a.Req("@server"));
                if (link.Logins.Count > 0 && !string.Equals(a.Str("@droplogins"), "droplogins", StringComparison.OrdinalIgnoreCase))
                    throw new StandInSqlException(15190, $"There are still remote logins or linked logins for the server '{link.Name}'.");
                _s.LinkedServers.Remove(link);
                break;
            default: throw new StandInSqlException(2812, $"Could not find stored procedure '{string.Join(".", parts)}'.");
        }
    }

    private void Configure(Args a)
    {
        var name = a.Positional.ElementAtOrDefault(0) as string ?? a.Str("@configname") ?? throw Syntax();
        var option = _s.Configurations.FirstOrDefault(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        var showAdvanced = _s.Configurations.FirstOrDefault(c => c.Name == "show advanced options")?.Value == 1;
        if (option is null || (option.IsAdvanced && !showAdvanced))
            throw new StandInSqlException(15123, $"The configuration option '{name}' does not exist, or it may be an advanced option.");
        // The value is stored at once as the option's only value. SQL Server keeps it as the
        // configured value until RECONFIGURE runs.
        option.Value = Convert.ToInt64(a.Positional.ElementAtOrDefault(1) ?? a.Named.GetValueOrDefault("@configvalue") ?? option.Value, CultureInfo.InvariantCulture);
    }

    private OperatorState FindOperator(string name)
        => FindOperatorOrNull(name) ?? throw new StandInSqlException(14262, $"The specified @name ('{name}') does not exist.");

    private void Operator(Args a, bool add)
    {
        var name = a.Req("@name");
        OperatorState o;
        if (add)
        {
            if (FindOperatorOrNull(name) is not null)
                throw new StandInSqlException(14261, $"The specified @name ('{name}') already exists.");
            _s.Operators.Add(o = new OperatorState { Name = name });
        }
        else o = FindOperator(name);
        if (a.Has("@enabled")) o.Enabled = a.Bool("@enabled");
        if (a.Has("@email_address")) o.Email = a.Str("@email_address");
        if (a.Has("@pager_address")) o.Pager = a.Str("@pager_address");
        if (a.Has("@netsend_address")) o.NetSend = a.Str("@netsend_address");
        o.WeekdayPagerStart = a.Int("@weekday_pager_start_time", o.WeekdayPagerStart);
        o.WeekdayPagerEnd = a.Int("@weekday_pager_end_time", o.WeekdayPagerEnd);
        o.SaturdayPagerStart = a.Int("@saturday_pager_start_time", o.SaturdayPagerStart);
        o.SaturdayPagerEnd = a.Int("@saturday_pager_end_time", o.SaturdayPagerEnd);
        o.SundayPagerStart = a.Int("@sunday_pager_start_time", o.SundayPagerStart);
        o.SundayPagerEnd = a.Int("@sunday_pager_end_time", o.SundayPagerEnd);
        o.PagerDays = a.Int("@pager_days", o.PagerDays);
    }

    private JobState FindJob(string name)
        => _s.Jobs.FirstOrDefault(j => j.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
           ?? throw new StandInSqlException(14262, $"The specified @job_name ('{name}') does not exist.");

    private string? OperatorName(Args a, string parameter)
    {
        var name = a.Str(parameter);
        if (name is null) return null;
        return FindOperatorOrNull(name)?.Name ?? throw new StandInSqlException(14234, $"The specified '{parameter}' is invalid (operator '{name}' does not exist).");
    }

    private OperatorState? FindOperatorOrNull(string name) => _s.Operators.FirstOrDefault(o => o.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    private void Job(Args a, bool add)
    {
        var name = a.Req("@job_name");
        JobState j;
        if (add)
        {
            if (_s.Jobs.Any(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                throw new StandInSqlException(14261, $"The specified @job_name ('{name}') already exists.");
            j = new JobState { Name = name, HasJobServer = false };
        }
        else j = FindJob(name);
        if (a.Str("@category_name") is { } category)
            j.Category = _s.JobCategories.FirstOrDefault(c => c.Equals(category, StringComparison.OrdinalIgnoreCase))
                         ?? throw new StandInSqlException(14234, $"The specified '@category_name' is invalid (category '{category}' does not exist).");
        if (a.Str("@owner_login_name") is { } owner)
            j.Owner = _cat.Login(owner)?.Name ?? throw new StandInSqlException(14262, $"The specified @owner_login_name ('{owner}') does not exist.");
        if (a.Has("@enabled")) j.Enabled = a.Bool("@enabled");
        if (a.Has("@description")) j.Description = a.Str("@description");
        j.NotifyEventLog = a.Int("@notify_level_eventlog", j.NotifyEventLog);
        j.NotifyEmail = a.Int("@notify_level_email", j.NotifyEmail);
        j.NotifyNetSend = a.Int("@notify_level_netsend", j.NotifyNetSend);
        j.NotifyPage = a.Int("@notify_level_page", j.NotifyPage);
        j.DeleteLevel = a.Int("@delete_level", j.DeleteLevel);
        if (a.Has("@notify_email_operator_name")) j.EmailOperator = OperatorName(a, "@notify_email_operator_name");
        if (a.Has("@notify_page_operator_name")) j.PageOperator = OperatorName(a, "@notify_page_operator_name");
        if (a.Has("@notify_netsend_operator_name")) j.NetSendOperator = OperatorName(a, "@notify_netsend_operator_name");
        if (a.Has("@start_step_id"))
        {
            var start = a.Int("@start_step_id");
            if (!j.Steps.Any(s => s.Id == start) && !(add && start == 1))
                throw new StandInSqlException(14262, $"The specified @start_step_id ('{start}') does not exist.");
            j.StartStepId = start;
        }
        if (add) _s.Jobs.Add(j);
    }

    private void AddStep(Args a)
    {
        var j = FindJob(a.Req("@job_name"));
        var id = a.Int("@step_id", j.Steps.Count + 1);
        if (id < 1 || id > j.Steps.Count + 1)
            throw new StandInSqlException(14266, $"The specified '@step_id' is invalid (valid values are: {string.Join(", ", Enumerable.Range(1, j.Steps.Count + 1))}).");
        var proxy = a.Str("@proxy_name");
        if (proxy is not null && !_s.Proxies.Contains(proxy, StringComparer.OrdinalIgnoreCase))
            throw new StandInSqlException(14262, $"The specified @proxy_name ('{proxy}') does not exist.");
        foreach (var later in j.Steps.Where(s => s.Id >= id)) later.Id++;
        j.Steps.Add(new StepState
        {
            Id = id, Name = a.Req("@step_name"), Subsystem = a.Str("@subsystem") ?? "TSQL", Command = a.Str("@command"), Flags = a.Int("@flags"),
            AdditionalParameters = a.Str("@additional_parameters"), CmdExecSuccessCode = a.Int("@cmdexec_success_code"),
            OnSuccessAction = a.Int("@on_success_action", 1), OnSuccessStep = a.Int("@on_success_step_id"), OnFailAction = a.Int("@on_fail_action", 2),
            OnFailStep = a.Int("@on_fail_step_id"), Server = a.Str("@server"), DatabaseName = a.Str("@database_name"), DatabaseUser = a.Str("@database_user_name"),
            RetryAttempts = a.Int("@retry_attempts"), RetryInterval = a.Int("@retry_interval"), OsRunPriority = a.Int("@os_run_priority"),
            OutputFile = a.Str("@output_file_name"), Proxy = proxy,
        });
        j.Steps.Sort((x, y) => x.Id.CompareTo(y.Id));
    }

    private void DeleteStep(Args a)
    {
        var j = FindJob(a.Req("@job_name"));
        var id = a.Int("@step_id");
        if (id == 0) { j.Steps.Clear(); return; }
        if (j.Steps.RemoveAll(s => s.Id == id) == 0) throw new StandInSqlException(14262, $"The specified @step_id ('{id}') does not exist.");
        foreach (var later in j.Steps.Where(s => s.Id > id)) later.Id--;
    }

    private void AddSchedule(Args a)
    {
        var j = FindJob(a.Req("@job_name"));
        j.Schedules.Add(new ScheduleState
        {
            Name = a.Req("@name"), Enabled = a.Bool("@enabled", true), FreqType = a.Int("@freq_type", 1), FreqInterval = a.Int("@freq_interval"),
            FreqSubdayType = a.Int("@freq_subday_type"), FreqSubdayInterval = a.Int("@freq_subday_interval"),
            FreqRelativeInterval = a.Int("@freq_relative_interval"), FreqRecurrenceFactor = a.Int("@freq_recurrence_factor"),
            ActiveStartDate = a.Int("@active_start_date"), ActiveEndDate = a.Int("@active_end_date", 99991231),
            ActiveStartTime = a.Int("@active_start_time"), ActiveEndTime = a.Int("@active_end_time", 235959),
        });
    }

    private LinkedServerState FindLinked(string name)
        => _s.LinkedServers.FirstOrDefault(l => l.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
           ?? throw new StandInSqlException(15015, $"The server '{name}' does not exist. Use sp_helpserver to show available servers.");

    private void AddLinkedServer(Args a)
    {
        var name = a.Req("@server");
        if (_s.LinkedServers.Any(l => l.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            throw new StandInSqlException(15028, $"The server '{name}' already exists.");
        var product = a.Str("@srvproduct") ?? "";
        var plain = product.Equals("SQL Server", StringComparison.OrdinalIgnoreCase) && !a.Has("@provider");
        // A new linked server maps every login to itself until told otherwise.
        _s.LinkedServers.Add(new LinkedServerState
        {
            Name = name, Product = product, Provider = plain ? "SQLNCLI" : a.Str("@provider"), DataSource = plain ? name : a.Str("@datasrc"),
            Location = a.Str("@location"), ProviderString = a.Str("@provstr"), Catalog = a.Str("@catalog"),
            Logins = { new LinkedLoginState { LocalLogin = null, UseSelf = true } },
        });
    }

    private void ServerOption(Args a)
    {
        var l = FindLinked(a.Req("@server"));
        var value = a.Req("@optvalue");
        bool On() => value.Equals("true", StringComparison.OrdinalIgnoreCase) || value == "1";
        switch (a.Req("@optname").ToLowerInvariant())
        {
            case "connect timeout": l.ConnectTimeout = int.Parse(value, CultureInfo.InvariantCulture); break;
            case "query timeout": l.QueryTimeout = int.Parse(value, CultureInfo.InvariantCulture); break;
            case "data access": l.DataAccess = On(); break;
            case "rpc": l.Rpc = On(); break;
            case "rpc out": l.RpcOut = On(); break;
            case "collation compatible": l.CollationCompatible = On(); break;
            case "use remote collation": l.UseRemoteCollation = On(); break;
            case "collation name": l.CollationName = value; break;
            case "lazy schema validation": l.LazySchemaValidation = On(); break;
            default: throw new StandInSqlException(15600, $"An invalid parameter or option was specified for procedure 'sys.sp_serveroption' ({a.Req("@optname")}).");
        }
    }

    private void AddLinkedLogin(Args a)
    {
        var l = FindLinked(a.Req("@rmtsrvname"));
        var local = a.Str("@locallogin");
        if (local is not null && _cat.Login(local) is null)
            throw new StandInSqlException(15007, $"'{local}' is not a valid login or you do not have permission.");
        l.Logins.RemoveAll(m => string.Equals(m.LocalLogin, local, StringComparison.OrdinalIgnoreCase));
        var self = a.Str("@useself") ?? "TRUE";
        l.Logins.Add(new LinkedLoginState
        {
            LocalLogin = _cat.Login(local)?.Name, UseSelf = self.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || self == "1",
            RemoteName = a.Str("@rmtuser"),
        });
    }

    private void DropLinkedLogin(Args a)
    {
        var l = FindLinked(a.Req("@rmtsrvname"));
        var local = a.Str("@locallogin");
        if (l.Logins.RemoveAll(m => string.Equals(m.LocalLogin, local, StringComparison.OrdinalIgnoreCase)) == 0)
            throw new StandInSqlException(15185, $"There is no remote user '(null)' mapped to local user '{local ?? "(null)"}' from the remote server '{l.Name}'.");
    }

    // ---- logins, users, roles, permissions ----
    private Dictionary<string, (object? Value, bool Hashed)> Options()
    {
        var options = new Dictionary<string, (object?, bool)>(StringComparer.OrdinalIgnoreCase);
        do
        {
            var key = Name();
            Expect("=");
            var value = Peek.Is("ON") || Peek.Is("OFF") ? Next().Text.ToUpperInvariant() : Peek.IsName ? Name() : Value();
            options[key] = (value, Accept("HASHED"));
        } while (Accept(","));
        return options;
    }

    private LoginState FindLogin(string name, string verb)
        => _cat.Login(name) ?? throw new StandInSqlException(15151, $"Cannot {verb} the login '{name}', because it does not exist or you do not have permission.");

    private DatabaseState CurrentDatabase => _cat.Database(_session.Database);

    private void Create()
    {
        var what = Name().ToUpperInvariant();
        var name = Name();
        switch (what)
        {
            case "LOGIN":
            {
                if (_cat.Login(name) is not null) throw new StandInSqlException(15025, $"The server principal '{name}' already exists.");
                var login = new LoginState { Name = name };
                if (Accept("FROM"))
                {
                    Expect("WINDOWS");
                    // A Windows login is only checked for a backslash in its name. SQL Server
                    // looks the account up in Windows and refuses one that does not exist.
                    if (!name.Contains('\\')) throw new StandInSqlException(15401, $"Windows NT user or group '{name}' not found. Check the name again.");
                    login.Type = "U";
                    login.CheckPolicy = false;
                }
                var o = Accept("WITH") ? Options() : new();
                if (login.Type == "S")
                {
                    if (!o.TryGetValue("PASSWORD", out var pw)) throw Syntax();
                    login.PasswordHash = pw.Hashed ? (byte[])pw.Value! : PasswordHash.Create((string)pw.Value!);
                }
                // Without a SID option, a Windows login gets 16 random bytes here. SQL Server uses
                // the account's Windows SID.
                login.Sid = o.TryGetValue("SID", out var sid) ? (byte[])sid.Value! : Guid.NewGuid().ToByteArray();
                if (_s.Logins.Any(l => l.Sid.SequenceEqual(login.Sid))) throw new StandInSqlException(15433, "Supplied parameter sid is in use.");
                ApplyLoginOptions(login, o);
                _s.Logins.Add(login);
                break;
            }
            case "USER":
            {
                var db = CurrentDatabase;
                if (db.Users.Concat(db.Roles).Any(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                    throw new StandInSqlException(15023, $"User, group, or role '{name}' already exists in the current database.");
                var user = new DbPrincipalState { Name = name };
                if (Accept("FOR") || Accept("FROM"))
                {
                    Expect("LOGIN");
                    var login = _cat.Login(Name()) ?? throw new StandInSqlException(15007, $"'{_t[_p - 1].Text}' is not a valid login or you do not have permission.");
                    if (db.Users.Any(u => string.Equals(u.Login, login.Name, StringComparison.OrdinalIgnoreCase)))
                        throw new StandInSqlException(15063, "The login already has an account under a different user name.");
                    user.Login = login.Name;
                    user.Type = login.Type;
                }
                else if (Accept("WITHOUT")) Expect("LOGIN");
                if (Accept("WITH") && Options().TryGetValue("DEFAULT_SCHEMA", out var schema)) user.DefaultSchema = schema.Value as string;
                db.Users.Add(user);
                break;
            }
            case "ROLE":
            {
                var db = CurrentDatabase;
                if (db.Users.Concat(db.Roles).Any(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) || Catalog.PrincipalId(db, name) is not null)
                    throw new StandInSqlException(15023, $"User, group, or role '{name}' already exists in the current database.");
                // The AUTHORIZATION owner is read and dropped, so the new role records no owner,
                // whereas SQL Server makes that principal the role's owner.
                if (Accept("AUTHORIZATION")) Name();
                db.Roles.Add(new DbPrincipalState { Name = name, Type = "R" });
                break;
            }
            default: throw new StandInSqlException(50000, $"The SQL Server stand-in cannot carry out CREATE {what}.");
        }
    }

    private void ApplyLoginOptions(LoginState login, Dictionary<string, (object? Value, bool Hashed)> o)
    {
        foreach (var (key, (value, hashed)) in o)
            switch (key.ToUpperInvariant())
            {
                case "PASSWORD": login.PasswordHash = hashed ? (byte[])value! : PasswordHash.Create((string)value!); break;
                case "DEFAULT_DATABASE":
                    login.DefaultDatabase = _s.Databases.FirstOrDefault(d => d.Name.Equals((string)value!, StringComparison.OrdinalIgnoreCase))?.Name
                                            ?? throw new StandInSqlException(15010, $"The database '{value}' does not exist. Supply a valid database name.");
                    break;
                case "CHECK_POLICY": login.CheckPolicy = (string)value! == "ON"; break;
                case "CHECK_EXPIRATION": login.CheckExpiration = (string)value! == "ON"; break;
                case "SID": break;
                default: throw new StandInSqlException(50000, $"The SQL Server stand-in does not know the login option {key}.");
            }
        if (login.CheckExpiration && !login.CheckPolicy)
            throw new StandInSqlException(15122, "The CHECK_EXPIRATION option cannot be used when CHECK_POLICY is OFF.");
    }

    private void Alter()
    {
        if (Accept("SERVER"))
        {
            Expect("ROLE");
            var role = Name();
            if (!_s.ServerRoles.Contains(role, StringComparer.OrdinalIgnoreCase))
                throw new StandInSqlException(15151, $"Cannot alter the server role '{role}', because it does not exist or you do not have permission.");
            var add = Accept("ADD");
            if (!add) Expect("DROP");
            Expect("MEMBER");
            var login = FindLogin(Name(), "alter");
            if (add && !login.ServerRoles.Contains(role, StringComparer.OrdinalIgnoreCase)) login.ServerRoles.Add(_s.ServerRoles.First(r => r.Equals(role, StringComparison.OrdinalIgnoreCase)));
            if (!add) login.ServerRoles.RemoveAll(r => r.Equals(role, StringComparison.OrdinalIgnoreCase));
            return;
        }
        var what = Name().ToUpperInvariant();
        var name = Name();
        switch (what)
        {
            case "LOGIN":
            {
                var login = FindLogin(name, "alter");
                if (Accept("ENABLE")) { login.Disabled = false; return; }
                if (Accept("DISABLE")) { login.Disabled = true; return; }
                Expect("WITH");
                var o = Options();
                if (o.TryGetValue("CHECK_POLICY", out var p) && (string)p.Value! == "OFF" && login.CheckExpiration && !o.ContainsKey("CHECK_EXPIRATION"))
                    throw new StandInSqlException(15128, "The CHECK_POLICY and CHECK_EXPIRATION options cannot be turned OFF while CHECK_EXPIRATION is ON.");
                // Options are applied to a copy, so a refused option leaves the login as it was.
                var copy = System.Text.Json.JsonSerializer.Deserialize<LoginState>(System.Text.Json.JsonSerializer.Serialize(login, InstanceState.Json), InstanceState.Json)!;
                ApplyLoginOptions(copy, o);
                _s.Logins[_s.Logins.IndexOf(login)] = copy;
                return;
            }
            case "USER":
            {
                var db = CurrentDatabase;
                var user = db.Users.FirstOrDefault(u => u.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                           ?? throw new StandInSqlException(15151, $"Cannot alter the user '{name}', because it does not exist or you do not have permission.");
                Expect("WITH");
                foreach (var (key, (value, _)) in Options())
                    if (key.Equals("DEFAULT_SCHEMA", StringComparison.OrdinalIgnoreCase)) user.DefaultSchema = (string)value!;
                    else if (key.Equals("LOGIN", StringComparison.OrdinalIgnoreCase))
                        user.Login = _cat.Login((string)value!)?.Name ?? throw new StandInSqlException(15007, $"'{value}' is not a valid login or you do not have permission.");
                    else throw new StandInSqlException(50000, $"The SQL Server stand-in does not know the user option {key}.");
                return;
            }
            case "ROLE":
            {
                var db = CurrentDatabase;
                if (Catalog.PrincipalId(db, name) is null || db.Users.Any(u => u.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                    throw new StandInSqlException(15151, $"Cannot alter the role '{name}', because it does not exist or you do not have permission.");
                var add = Accept("ADD");
                if (!add) Expect("DROP");
                Expect("MEMBER");
                var memberName = Name();
                var member = db.Users.Concat(db.Roles).FirstOrDefault(u => u.Name.Equals(memberName, StringComparison.OrdinalIgnoreCase))
                             ?? throw new StandInSqlException(15151, $"Cannot add the principal '{memberName}', because it does not exist or you do not have permission.");
                if (add && !member.Roles.Contains(name, StringComparer.OrdinalIgnoreCase)) member.Roles.Add(name);
                if (!add) member.Roles.RemoveAll(r => r.Equals(name, StringComparison.OrdinalIgnoreCase));
                return;
            }
            default: throw new StandInSqlException(50000, $"The SQL Server stand-in cannot carry out ALTER {what}.");
        }
    }

    private void Drop()
    {
        // Only DROP LOGIN is understood. DROP USER, DROP ROLE and other DROP statements, which SQL
        // Server carries out, give a syntax error here.
        Expect("LOGIN");
        var login = FindLogin(Name(), "drop");
        if (_s.Sessions.Contains(login.Name, StringComparer.OrdinalIgnoreCase) || login.Name.Equals(_session.User, StringComparison.OrdinalIgnoreCase))
            throw new StandInSqlException(15434, $"Could not drop login '{login.Name}' as the user is currently logged in.");
        _s.Logins.Remove(login);
    }

    private void Grant(string verb)
    {
        var words = new List<string>();
        while (!Peek.Is("ON") && !Peek.Is("TO")) words.Add(Name().ToUpperInvariant());
        var permission = string.Join(" ", words);
        int cls = 0;
        string? securable = null, column = null;
        if (Accept("ON"))
        {
            var first = Name();
            if (Accept("::")) { cls = 3; securable = Name(); if (!first.Equals("SCHEMA", StringComparison.OrdinalIgnoreCase)) throw Syntax(); }
            else
            {
                cls = 1;
                securable = Accept(".") ? first + "." + Name() : "dbo." + first;
                if (Accept("(")) { column = Name(); Expect(")"); }
            }
        }
        Expect("TO");
        var grantee = Name();
        var state = verb == "DENY" ? "DENY" : "GRANT";
        if (verb != "DENY" && Accept("WITH")) { Expect("GRANT"); Expect("OPTION"); state = "GRANT_WITH_GRANT_OPTION"; }
        var entry = new PermissionState { Permission = permission, State = state, Class = cls, Securable = securable, Column = column };

        var db = _session.Database.Equals("master", StringComparison.OrdinalIgnoreCase) && cls == 0 && _cat.Login(grantee) is { } login ? null : CurrentDatabase;
        List<PermissionState> target;
        if (db is null) target = _cat.Login(grantee)!.Permissions;
        else
        {
            target = (db.Users.Concat(db.Roles).FirstOrDefault(p => p.Name.Equals(grantee, StringComparison.OrdinalIgnoreCase))
                      ?? throw new StandInSqlException(15151, $"Cannot find the user '{grantee}', because it does not exist or you do not have permission.")).Permissions;
            if (cls == 3 && !Catalog.SchemaNames(db).Contains(securable!, StringComparer.OrdinalIgnoreCase))
                throw new StandInSqlException(15151, $"Cannot find the schema '{securable}', because it does not exist or you do not have permission.");
            if (cls == 1)
            {
                var o = db.Objects.FirstOrDefault(x => (x.Schema + "." + x.Name).Equals(securable, StringComparison.OrdinalIgnoreCase))
                        ?? throw new StandInSqlException(15151, $"Cannot find the object '{securable}', because it does not exist or you do not have permission.");
                if (column is not null && !o.Columns.Contains(column, StringComparer.OrdinalIgnoreCase))
                    throw new StandInSqlException(4924, $"Column '{column}' does not exist in '{securable}'.");
                entry.Securable = o.Schema + "." + o.Name;
            }
        }
        target.RemoveAll(p => p.Permission == permission && p.Class == cls && string.Equals(p.Securable, entry.Securable, StringComparison.OrdinalIgnoreCase)
                              && string.Equals(p.Column, column, StringComparison.OrdinalIgnoreCase));
        target.Add(entry);
    }
}

/// <summary>SQL Server's own password hash: 0x0200, a 4-byte salt, then SHA-512 of the UTF-16 password followed by the salt.</summary>
public static class PasswordHash
{
    public static byte[] Create(string password)
    {
        var salt = new byte[4];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(salt);
        return Compute(password, salt);
    }

    public static bool Verify(string password, byte[]? hash)
        => hash is { Length: 70 } && hash[0] == 2 && hash[1] == 0 && Compute(password, hash.Skip(2).Take(4).ToArray()).SequenceEqual(hash);

    private static byte[] Compute(string password, byte[] salt)
    {
        using var sha = SHA512.Create();
        var digest = sha.ComputeHash(Encoding.Unicode.GetBytes(password).Concat(salt).ToArray());
        return new byte[] { 2, 0 }.Concat(salt).Concat(digest).ToArray();
    }
}
