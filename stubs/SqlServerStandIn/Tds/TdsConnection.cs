// STAND-IN for SQL Server used to run SQLParity without a real server: one TDS connection (pre-login, login, batches, RPC).
using System.Text;

namespace SqlServerStandIn.Tds;

/// <summary>Reads the client's messages, asks the engine and answers, until the client goes away.</summary>
internal sealed class TdsConnection
{
    private const byte SqlBatch = 1, Rpc = 3, Reply = 4, Attention = 6, Login7 = 16, PreLogin = 18;
    private const int StatusEom = 0x01, StatusResetConnection = 0x08 | 0x10; // RESETCONNECTION, RESETCONNECTIONSKIPTRAN
    private const int DefaultPacketSize = 4096;
    private static readonly IReadOnlyDictionary<string, object?> NoParameters = new Dictionary<string, object?>();

    private readonly IEngine _engine;
    private readonly Stream _stream;
    private int _packetSize = DefaultPacketSize;
    private Session? _session;
    private string _loginDatabase = "master";

    public TdsConnection(IEngine engine, Stream stream, int spid)
    {
        _engine = engine;
        _stream = stream;
        Spid = spid;
    }

    public int Spid { get; }

    public void Run()
    {
        while (ReadMessage() is { } message)
        {
            var (type, status, payload) = message;
            // A connection reset here only puts the session back in its login database; SQL
            // Server's reset also clears temporary tables, SET options and other session state.
            if ((status & StatusResetConnection) != 0 && _session != null) _session.Database = _loginDatabase;
            var w = new TdsWriter();
            switch (type)
            {
                case PreLogin:
                    w.PreLoginResponse();
                    break;
                case Login7:
                    var packetSize = Login(payload, w);
                    Send(w); // the login answer itself still goes in 4096-byte packets
                    if (packetSize == 0) return;
                    _packetSize = packetSize;
                    continue;
                case SqlBatch when _session != null:
                    var batch = new TdsReader(payload);
                    batch.SkipAllHeaders();
                    Execute(w, batch.Chars(batch.Remaining / 2), NoParameters, rpc: false, more: false);
                    break;
                case Rpc when _session != null:
                    RunRpc(payload, w);
                    break;
                case Attention:
                    w.Done(TdsWriter.DoneToken, TdsWriter.DoneAttention, 0, 0);
                    break;
                default:
                    w.Error(50000, 1, 16, $"The SQL Server stand-in does not handle TDS message type {type}.");
                    w.Done(TdsWriter.DoneToken, TdsWriter.DoneError, 0, 0);
                    if (_session == null) { Send(w); return; }
                    break;
            }
            Send(w);
        }
    }

    /// <summary>Answers LOGIN7; gives the negotiated packet size, or 0 when the login is refused.</summary>
    private int Login(byte[] p, TdsWriter w)
    {
        string Field(int at, bool password = false)
        {
            int offset = BitConverter.ToUInt16(p, at), chars = BitConverter.ToUInt16(p, at + 2);
            if (chars == 0 || offset + chars * 2 > p.Length) return "";
            var bytes = new byte[chars * 2];
            Buffer.BlockCopy(p, offset, bytes, 0, bytes.Length);
            if (password) // undo the obfuscation: XOR 0xA5, then swap the nibbles
                for (var i = 0; i < bytes.Length; i++) { var b = bytes[i] ^ 0xA5; bytes[i] = (byte)(((b & 0x0F) << 4) | (b >> 4)); }
            return Encoding.Unicode.GetString(bytes);
        }

        // Only the user name, password and database are read, so integrated Windows sign-in, which
        // SQL Server accepts through SSPI, cannot log in here.
        string user = Field(40), password = Field(44, password: true), database = Field(68);
        var refusal = _engine.Login(user, password);
        if (refusal != null)
        {
            var message = refusal.StartsWith("Login failed", StringComparison.OrdinalIgnoreCase) ? refusal
                : $"Login failed for user '{user}'." + (string.IsNullOrWhiteSpace(refusal) ? "" : " Reason: " + refusal);
            w.Error(18456, 1, 14, message);
            w.Done(TdsWriter.DoneToken, TdsWriter.DoneError, 0, 0);
            return 0;
        }
        _loginDatabase = database.Length == 0 ? "master" : database;
        _session = new Session { User = user, Database = _loginDatabase };
        var requested = BitConverter.ToInt32(p, 8);
        var packetSize = requested == 0 ? DefaultPacketSize : Math.Min(32767, Math.Max(512, requested));
        w.EnvChange(TdsWriter.EnvDatabase, _loginDatabase, "master");
        w.EnvChangeCollation();
        w.LoginAck();
        w.EnvChange(TdsWriter.EnvPacketSize, packetSize.ToString(), DefaultPacketSize.ToString());
        w.Done(TdsWriter.DoneToken, 0, 0, 0);
        return packetSize;
    }

    private void RunRpc(byte[] payload, TdsWriter w)
    {
        var r = new TdsReader(payload);
        r.SkipAllHeaders();
        var calls = new List<(string Name, List<(string Name, object? Value)> Parameters)>();
        try
        {
            while (r.Remaining > 0)
            {
                var nameLength = r.U16();
                var name = nameLength != 0xFFFF ? r.Chars(nameLength) : r.U16() is var id && id == 10 ? "sp_executesql" : $"procedure id {id}";
                r.U16(); // option flags
                var parameters = new List<(string, object?)>();
                while (r.Remaining > 0 && r.Peek() is not (0xFF or 0xFE))
                {
                    var parameterName = r.BVarChar();
                    r.U8(); // status flags (output parameters get no value back)
                    parameters.Add((parameterName, r.ParameterValue()));
                }
                if (r.Remaining > 0) r.U8(); // batch separator
                calls.Add((name, parameters));
            }
        }
        catch (Exception e)
        {
            w.Error(50000, 1, 16, "The SQL Server stand-in could not read the RPC request: " + e.Message);
            w.Done(TdsWriter.DoneProcToken, TdsWriter.DoneError, 0, 0);
            return;
        }
        for (var i = 0; i < calls.Count; i++)
        {
            var (name, parameters) = calls[i];
            var more = i < calls.Count - 1;
            var bare = name.Substring(name.LastIndexOf('.') + 1).Trim('[', ']');
            // Only sp_executesql runs here; any other procedure name, including system procedures
            // that SQL Server would run, gets error 2812.
            if (!bare.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) || parameters.Count == 0 || parameters[0].Value is not string sql)
            {
                w.Error(2812, 62, 16, $"Could not find stored procedure '{name}'.");
                w.Done(TdsWriter.DoneProcToken, (ushort)(TdsWriter.DoneError | (more ? TdsWriter.DoneMore : 0)), 0, 0);
                continue;
            }
            var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            // The declaration string in the second argument is skipped, so values are bound by
            // name without the type checks and conversions SQL Server applies from it.
            foreach (var (parameterName, value) in parameters.Skip(2))
                values[parameterName.StartsWith("@") ? parameterName : "@" + parameterName] = value;
            Execute(w, sql, values, rpc: true, more);
        }
    }

    private void Execute(TdsWriter w, string sql, IReadOnlyDictionary<string, object?> parameters, bool rpc, bool more)
    {
        var session = _session!;
        var databaseBefore = session.Database;
        var start = w.Length;
        try
        {
            var result = _engine.Execute(session, sql, parameters);
            if (session.Database != databaseBefore) w.EnvChange(TdsWriter.EnvDatabase, session.Database, databaseBefore);
            w.Result(result, rpc, more);
        }
        catch (Exception e)
        {
            // Unlike SQL Server, which has already streamed the results of statements that ran
            // before the error, the client here gets only the error.
            w.Length = start; // drop whatever part of an answer was written
            if (e is StandInSqlException s) w.Error(s.Number, s.State, s.Severity, s.Message);
            else w.Error(50000, 1, 16, e.Message);
            w.Done(rpc ? TdsWriter.DoneProcToken : TdsWriter.DoneToken, (ushort)(TdsWriter.DoneError | (more ? TdsWriter.DoneMore : 0)), 0, 0);
        }
    }

    /// <summary>One whole client message (packets joined up to the one with EOM), or null when the client has gone.</summary>
    private (byte Type, byte Status, byte[] Payload)? ReadMessage()
    {
        var header = new byte[8];
        var body = new MemoryStream();
        byte type = 0, status = 0;
        for (var first = true; ; first = false)
        {
            if (!ReadExactly(header)) return null;
            if (first) (type, status) = (header[0], header[1]);
            var length = (header[2] << 8) | header[3];
            if (length < 8) throw new InvalidDataException($"TDS packet length {length}.");
            var data = new byte[length - 8];
            if (!ReadExactly(data)) return null;
            body.Write(data, 0, data.Length);
            if ((header[1] & StatusEom) != 0) return (type, status, body.ToArray());
        }
    }

    private bool ReadExactly(byte[] buffer)
    {
        for (var read = 0; read < buffer.Length;)
        {
            var n = _stream.Read(buffer, read, buffer.Length - read);
            if (n == 0) return false;
            read += n;
        }
        return true;
    }

    /// <summary>Sends the answer as one message split into packets of the negotiated size.</summary>
    private void Send(TdsWriter w)
    {
        var data = w.ToArray();
        var chunk = _packetSize - 8;
        var output = new MemoryStream(data.Length + (data.Length / chunk + 1) * 8);
        byte packetId = 1;
        var offset = 0;
        do
        {
            var n = Math.Min(chunk, data.Length - offset);
            var last = offset + n == data.Length;
            var length = n + 8;
            output.Write(new byte[] { Reply, (byte)(last ? StatusEom : 0), (byte)(length >> 8), (byte)length, (byte)(Spid >> 8), (byte)Spid, packetId++, 0 }, 0, 8);
            output.Write(data, offset, n);
            offset += n;
        } while (offset < data.Length);
        output.WriteTo(_stream);
        _stream.Flush();
    }
}
