// STAND-IN for SQL Server (see README): the contract between the TDS front end (Tds/) and the
// engine that answers from the instance's state.
namespace SqlServerStandIn;

/// <summary>The column types the stand-in sends.</summary>
public enum ColumnType { Int, BigInt, Bit, NVarChar, VarBinary, DateTime, UniqueIdentifier }

public sealed record Column(string Name, ColumnType Type);

/// <summary>One result set: its columns and rows (values are int, long, bool, string, byte[], DateTime, Guid or null).</summary>
public sealed class ResultSet
{
    public List<Column> Columns { get; } = new();
    public List<object?[]> Rows { get; } = new();
}

/// <summary>What a batch or RPC produced.</summary>
public sealed class BatchResult
{
    public List<ResultSet> ResultSets { get; } = new();
    public int RowsAffected { get; set; }
}

/// <summary>An error that reaches the client as SqlException with this number, severity and message.</summary>
public sealed class StandInSqlException : Exception
{
    public StandInSqlException(int number, string message, byte severity = 16, byte state = 1) : base(message)
    {
        Number = number;
        Severity = severity;
        State = state;
    }

    public int Number { get; }
    public byte Severity { get; }
    public byte State { get; }
}

/// <summary>One client connection.</summary>
public sealed class Session
{
    public string User { get; set; } = "";
    public string Database { get; set; } = "master";
}

public interface IEngine
{
    /// <summary>Null when the login may sign in, otherwise the reason (it reaches the client as error 18456).</summary>
    string? Login(string user, string password);

    /// <summary>Runs a SQL batch, or the statement of an sp_executesql call with its parameters (names with their @).</summary>
    BatchResult Execute(Session session, string sql, IReadOnlyDictionary<string, object?> parameters);
}
