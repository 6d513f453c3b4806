// STAND-IN for SQL Server used to run SQLParity without a real server: writes the tokens of a TDS answer.
using System.Globalization;
using System.Text;

namespace SqlServerStandIn.Tds;

/// <summary>Builds the payload of one answer (packet headers are added when it is sent).</summary>
internal sealed class TdsWriter
{
    public const byte DoneToken = 0xFD, DoneProcToken = 0xFE, DoneInProcToken = 0xFF;
    public const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
    public const byte EnvDatabase = 1, EnvPacketSize = 4, EnvCollation = 7;
    private const ushort CmdSelect = 0xC1;
    private const string ServerName = "STANDIN";
    // SQL_Latin1_General_CP1_CI_AS: LCID 0x0409, ignore case/kana/width, sort id 52
    private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    private static readonly DateTime SqlEpoch = new(1900, 1, 1);

    private readonly MemoryStream _ms = new();

    public int Length
    {
        get => (int)_ms.Length;
        set { _ms.SetLength(value); _ms.Position = value; }
    }

    public byte[] ToArray() => _ms.ToArray();

    private void U8(int v) => _ms.WriteByte((byte)v);
    private void U16(int v) { U8(v); U8(v >> 8); }
    private void I32(int v) { U16(v); U16(v >> 16); }
    private void I64(long v) { I32((int)v); I32((int)(v >> 32)); }
    private void Raw(byte[] b) => _ms.Write(b, 0, b.Length);
    private void Chars(string s) => Raw(Encoding.Unicode.GetBytes(s));
    private void BVarChar(string s) { s = Cut(s, 255); U8(s.Length); Chars(s); }
    private void UsVarChar(string s) { s = Cut(s, 4000); U16(s.Length); Chars(s); }
    private static string Cut(string s, int max) => s.Length <= max ? s : s.Substring(0, max);

    /// <summary>
    /// The answer takes no input: version 16.0.1000 and encryption not supported are sent whatever
    /// the client asked, whereas SQL Server can negotiate TLS and reports its own build.
    /// </summary>
    public void PreLoginResponse()
    {
        // option table (token, offset, length; big-endian), then the data: VERSION 16.0.1000, ENCRYPTION NOT_SUP, INSTOPT, THREADID, MARS off
        (byte Token, byte[] Data)[] options =
        {
            (0, new byte[] { 16, 0, 0x03, 0xE8, 0, 0 }), (1, new byte[] { 0x02 }), (2, new byte[] { 0 }), (3, new byte[4]), (4, new byte[] { 0 }),
        };
        var offset = options.Length * 5 + 1;
        foreach (var (token, data) in options)
        {
            U8(token); U8(offset >> 8); U8(offset); U8(data.Length >> 8); U8(data.Length);
            offset += data.Length;
        }
        U8(0xFF);
        foreach (var (_, data) in options) Raw(data);
    }

    public void EnvChange(byte type, string newValue, string oldValue)
    {
        newValue = Cut(newValue, 255); oldValue = Cut(oldValue, 255);
        U8(0xE3); U16(3 + 2 * (newValue.Length + oldValue.Length)); U8(type);
        BVarChar(newValue); BVarChar(oldValue);
    }

    /// <summary>
    /// This single fixed collation is sent for the server and for every NVARCHAR column, whereas
    /// SQL Server sends the collation of the database or column actually in use.
    /// </summary>
    public void EnvChangeCollation()
    {
        U8(0xE3); U16(3 + Collation.Length); U8(EnvCollation);
        U8(Collation.Length); Raw(Collation); U8(0);
    }

    public void LoginAck()
    {
        const string program = "Microsoft SQL Server";
        U8(0xAD); U16(1 + 4 + 1 + 2 * program.Length + 4);
        U8(1); // SQL_TSQL
        Raw(new byte[] { 0x74, 0x00, 0x00, 0x04 }); // TDS 7.4
        BVarChar(program);
        Raw(new byte[] { 16, 0, 0x03, 0xE8 }); // 16.0.1000
    }

    /// <summary>ERROR token (INFO for severity 10 and below).</summary>
    public void Error(int number, byte state, byte severity, string message)
    {
        message = Cut(message, 4000);
        U8(severity > 10 ? 0xAA : 0xAB);
        U16(4 + 1 + 1 + 2 + 2 * message.Length + 1 + 2 * ServerName.Length + 1 + 4);
        // The procedure name is always empty and the line number always 1, where SQL Server
        // reports the procedure and line that raised the message.
        I32(number); U8(state); U8(severity); UsVarChar(message); BVarChar(ServerName); BVarChar(""); I32(1);
    }

    public void Done(byte token, ushort status, ushort command, long rowCount)
    {
        U8(token); U16(status); U16(command); I64(rowCount);
    }

    /// <summary>The result sets and counts of one batch, or of one sp_executesql call (ended by RETURNSTATUS and DONEPROC).</summary>
    public void Result(BatchResult result, bool rpc, bool more)
    {
        var sets = result.ResultSets.Where(s => s.Columns.Count > 0).ToList();
        var finalCount = result.RowsAffected >= 0 && (sets.Count == 0 || result.RowsAffected > 0);
        for (var i = 0; i < sets.Count; i++)
        {
            ResultSet(sets[i]);
            var last = !rpc && !more && !finalCount && i == sets.Count - 1;
            Done(rpc ? DoneInProcToken : DoneToken, (ushort)(DoneCount | (last ? 0 : DoneMore)), CmdSelect, sets[i].Rows.Count);
        }
        if (finalCount)
            Done(rpc ? DoneInProcToken : DoneToken, (ushort)(DoneCount | (rpc || more ? DoneMore : 0)), 0, result.RowsAffected);
        else if (sets.Count == 0 && !rpc)
            Done(DoneToken, (ushort)(more ? DoneMore : 0), 0, 0);
        if (!rpc) return;
        U8(0x79); I32(0); // RETURNSTATUS 0
        Done(DoneProcToken, (ushort)(more ? DoneMore : 0), 0, 0);
    }

    private void ResultSet(ResultSet set)
    {
        var columns = set.Columns;
        var plp = new bool[columns.Count];
        for (var c = 0; c < columns.Count; c++)
            plp[c] = set.Rows.Any(row => Value(row, c) is var v && columns[c].Type switch
            {
                ColumnType.NVarChar => v is not null && Text(v).Length > 4000,
                ColumnType.VarBinary => v is byte[] b && b.Length > 8000,
                _ => false,
            });

        U8(0x81); U16(columns.Count); // COLMETADATA
        for (var c = 0; c < columns.Count; c++)
        {
            // Every column is marked nullable and only the seven types of the switch below can be
            // described; SQL Server gives each column its real nullability and supports many more
            // types.
            I32(0); U16(0x0001); // user type, flags: nullable
            switch (columns[c].Type)
            {
                case ColumnType.Int: U8(0x26); U8(4); break;
                case ColumnType.BigInt: U8(0x26); U8(8); break;
                case ColumnType.Bit: U8(0x68); U8(1); break;
                case ColumnType.NVarChar: U8(0xE7); U16(plp[c] ? 0xFFFF : 8000); Raw(Collation); break;
                case ColumnType.VarBinary: U8(0xA5); U16(plp[c] ? 0xFFFF : 8000); break;
                case ColumnType.DateTime: U8(0x6F); U8(8); break;
                case ColumnType.UniqueIdentifier: U8(0x24); U8(16); break;
                default: throw new NotSupportedException($"Column type {columns[c].Type}.");
            }
            BVarChar(Cut(columns[c].Name, 128));
        }

        foreach (var row in set.Rows)
        {
            U8(0xD1); // ROW
            for (var c = 0; c < columns.Count; c++) Cell(columns[c].Type, plp[c], Value(row, c));
        }
    }

    private static object? Value(object?[] row, int c) => c < row.Length && row[c] is not DBNull ? row[c] : null;
    private static string Text(object v) => Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";

    private void Cell(ColumnType type, bool plp, object? v)
    {
        var ic = CultureInfo.InvariantCulture;
        switch (type)
        {
            case ColumnType.Int when v is not null: U8(4); I32(Convert.ToInt32(v, ic)); break;
            case ColumnType.BigInt when v is not null: U8(8); I64(Convert.ToInt64(v, ic)); break;
            case ColumnType.Bit when v is not null: U8(1); U8(Convert.ToBoolean(v, ic) ? 1 : 0); break;
            case ColumnType.UniqueIdentifier when v is not null: U8(16); Raw(v is Guid g ? g.ToByteArray() : Guid.Parse(Text(v)).ToByteArray()); break;
            case ColumnType.DateTime when v is not null:
                var time = Convert.ToDateTime(v, ic);
                var days = (int)(time.Date - SqlEpoch).TotalDays;
                var ticks = (long)Math.Round(time.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond);
                if (ticks >= 300L * 86400) { days++; ticks = 0; }
                U8(8); I32(days); I32((int)ticks);
                break;
            case ColumnType.NVarChar or ColumnType.VarBinary:
                var bytes = v is null ? null : type == ColumnType.NVarChar ? Encoding.Unicode.GetBytes(Text(v)) : (byte[])v;
                if (!plp) { U16(bytes?.Length ?? 0xFFFF); if (bytes != null) Raw(bytes); }
                else if (bytes == null) I64(-1); // PLP_NULL
                else { I64(bytes.Length); if (bytes.Length > 0) { I32(bytes.Length); Raw(bytes); } I32(0); }
                break;
            default: U8(0); break; // null of a fixed-size type
        }
    }
}
