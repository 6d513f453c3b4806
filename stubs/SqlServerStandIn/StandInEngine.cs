// STAND-IN for SQL Server (see README): one instance, answering from its state and writing every
// change back to the state file.
using SqlServerStandIn.Sql;

namespace SqlServerStandIn;

public sealed class StandInEngine : IEngine
{
    private readonly object _gate = new();
    private readonly string? _stateFile;
    private InstanceState _state;

    public StandInEngine(InstanceState state, string? stateFile = null)
    {
        _state = state;
        _stateFile = stateFile;
        if (!_state.JobCategories.Contains("[Uncategorized (Local)]")) _state.JobCategories.Insert(0, "[Uncategorized (Local)]");
    }

    public static StandInEngine FromFile(string stateFile) => new(InstanceState.Load(stateFile), stateFile);

    /// <summary>A SQL login signs in with the password its stored hash was made from; a disabled login never does.</summary>
    public string? Login(string user, string password)
    {
        lock (_gate)
        {
            var login = _state.Logins.FirstOrDefault(l => l.Name.Equals(user, StringComparison.OrdinalIgnoreCase));
            if (login is null) return $"Login failed for user '{user}'. Reason: Could not find a login matching the name provided.";
            if (login.Type != "S") return $"Login failed for user '{user}'. Reason: only SQL logins can sign in to the stand-in.";
            if (login.Disabled) return $"Login failed for user '{user}'. Reason: The account is disabled.";
            return PasswordHash.Verify(password, login.PasswordHash) ? null : $"Login failed for user '{user}'. Reason: Password did not match that for the login provided.";
        }
    }

    public BatchResult Execute(Session session, string sql, IReadOnlyDictionary<string, object?> parameters)
    {
        lock (_gate)
        {
            InstanceState? beforeTransaction = null;
            var interpreter = new Interpreter(_state, session, parameters, () => beforeTransaction ??= _state.Clone());
            try
            {
                return interpreter.Run(sql);
            }
            catch (StandInSqlException) when (beforeTransaction is not null)
            {
                // XACT_ABORT: an error inside the transaction undoes the whole of it.
                _state = beforeTransaction;
                throw;
            }
            finally
            {
                if (interpreter.Changed && _stateFile is not null) _state.Save(_stateFile);
            }
        }
    }
}
