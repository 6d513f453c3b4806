// STAND-IN for SQL Server used to run SQLParity without a real server: reads a client message and RPC parameter values.
using System.Data.SqlTypes;
using System.Text;

namespace SqlServerStandIn.Tds;

/// <summary>Reads little-endian TDS data from the payload of one client message.</summary>
internal sealed class TdsReader
{
    private static readonly DateTime SqlEpoch = new(1900, 1, 1);
    private static readonly Encoding Ansi = AnsiEncoding();
    private readonly byte[] _b;
    private int _pos;

    public TdsReader(byte[] payload) => _b = payload;

    public int Remaining => _b.Length - _pos;
    public byte Peek() => _b[_pos];
    public byte U8() => _b[_pos++];
    public ushort U16() { var v = BitConverter.ToUInt16(_b, _pos); _pos += 2; return v; }
    public int I32() { var v = BitConverter.ToInt32(_b, _pos); _pos += 4; return v; }
    public long I64() { var v = BitConverter.ToInt64(_b, _pos); _pos += 8; return v; }
    public string Chars(int count) { var s = Encoding.Unicode.GetString(_b, _pos, count * 2); _pos += count * 2; return s; }
    public string BVarChar() => Chars(U8());

    public byte[] Bytes(int count)
    {
        if (count < 0 || count > Remaining) throw new InvalidDataException("TDS value runs past the end of the message.");
        var bytes = new byte[count];
        Buffer.BlockCopy(_b, _pos, bytes, 0, count);
        _pos += count;
        return bytes;
    }

    /// <summary>Skips ALL_HEADERS (its first DWORD is its total length, itself included).</summary>
    public void SkipAllHeaders()
    {
        if (Remaining < 4) return;
        var total = BitConverter.ToInt32(_b, _pos);
        if (total >= 4 && total <= Remaining) _pos += total;
    }

    /// <summary>TYPE_INFO and value of one RPC parameter, as the .NET value (null for NULL).</summary>
    public object? ParameterValue()
    {
        var type = U8();
        switch (type)
        {
            case 0x1F: return null; // NULLTYPE
            case 0x30: return U8(); // INT1
            case 0x32: return U8() != 0; // BIT
            case 0x34: return (short)U16(); // INT2
            case 0x38: return I32(); // INT4
            case 0x7F: return I64(); // INT8
            case 0x3B: return BitConverter.ToSingle(Bytes(4), 0); // FLT4
            case 0x3E: return BitConverter.ToDouble(Bytes(8), 0); // FLT8
            case 0x3C: return Money(8); // MONEY
            case 0x7A: return Money(4); // MONEY4
            case 0x3D: return DateTimeValue(8); // DATETIME
            case 0x3A: return DateTimeValue(4); // DATETIM4
            case 0x26 or 0x68 or 0x6D or 0x6E or 0x6F or 0x24: // INTN BITN FLTN MONEYN DATETIMN GUID
            {
                U8(); // max length
                var length = U8();
                if (length == 0) return null;
                return type switch
                {
                    0x26 => length switch { 1 => U8(), 2 => (short)U16(), 4 => I32(), _ => (object)I64() },
                    0x68 => U8() != 0,
                    0x6D => length == 4 ? BitConverter.ToSingle(Bytes(4), 0) : BitConverter.ToDouble(Bytes(8), 0),
                    0x6E => Money(length),
                    0x6F => DateTimeValue(length),
                    _ => new Guid(Bytes(16)),
                };
            }
            case 0x6A or 0x6C: // DECIMALN NUMERICN
            {
                U8();
                byte precision = U8(), scale = U8(), length = U8();
                if (length == 0) return null;
                var positive = U8() == 1;
                var magnitude = new byte[16];
                Buffer.BlockCopy(Bytes(length - 1), 0, magnitude, 0, length - 1);
                var parts = Enumerable.Range(0, 4).Select(i => BitConverter.ToInt32(magnitude, i * 4)).ToArray();
                return new SqlDecimal(precision, scale, positive, parts).Value;
            }
            case 0x28: // DATEN
                return U8() == 0 ? null : Date();
            case 0x29 or 0x2A or 0x2B: // TIMEN DATETIME2N DATETIMEOFFSETN
            {
                var scale = U8();
                var length = U8();
                if (length == 0) return null;
                var time = TimeTicks(length - (type == 0x29 ? 0 : type == 0x2A ? 3 : 5), scale);
                if (type == 0x29) return TimeSpan.FromTicks(time);
                var moment = Date().AddTicks(time);
                if (type == 0x2A) return moment;
                var offset = TimeSpan.FromMinutes((short)U16());
                return new DateTimeOffset(moment.Ticks, TimeSpan.Zero).ToOffset(offset);
            }
            case 0xA5 or 0xA7 or 0xAD or 0xAF or 0xE7 or 0xEF: // BIGVARBINARY BIGVARCHAR BIGBINARY BIGCHAR NVARCHAR NCHAR
            {
                var max = U16();
                // The collation is skipped, so ANSI text is always decoded with code page 1252 (or
                // Latin-1), where SQL Server uses the code page of the collation sent.
                if (type is 0xA7 or 0xAF or 0xE7 or 0xEF) Bytes(5); // collation
                byte[]? data;
                if (max == 0xFFFF) data = Plp();
                else { var length = U16(); data = length == 0xFFFF ? null : Bytes(length); }
                return Decode(type, data);
            }
            case 0x22 or 0x23 or 0x63: // IMAGE TEXT NTEXT
            {
                I32(); // max length
                if (type != 0x22) Bytes(5); // collation
                var length = I32();
                return Decode(type, length == -1 ? null : Bytes(length));
            }
            default:
                // XML, sql_variant and table-valued parameters end up here and are refused, though
                // SQL Server accepts them.
                throw new NotSupportedException($"The SQL Server stand-in does not read parameters of TDS type 0x{type:X2}.");
        }
    }

    private static object? Decode(byte type, byte[]? data) => data == null ? null : type switch
    {
        0xE7 or 0xEF or 0x63 => Encoding.Unicode.GetString(data),
        0xA7 or 0xAF or 0x23 => Ansi.GetString(data),
        _ => data,
    };

    /// <summary>A PLP value: total length (all ones for NULL), then chunks each led by its length, ended by a zero length.</summary>
    private byte[]? Plp()
    {
        if (I64() == -1) return null;
        var data = new MemoryStream();
        for (var chunk = I32(); chunk != 0; chunk = I32()) data.Write(Bytes(chunk), 0, chunk);
        return data.ToArray();
    }

    private decimal Money(int length) => (length == 4 ? I32() : ((long)I32() << 32) | (uint)I32()) / 10000m;

    private DateTime DateTimeValue(int length) => length == 4
        ? SqlEpoch.AddDays(U16()).AddMinutes(U16())
        : SqlEpoch.AddDays(I32()).AddMilliseconds((int)((uint)I32() / 0.3 + 0.5));

    private DateTime Date() { var d = Bytes(3); return new DateTime(1, 1, 1).AddDays(d[0] | (d[1] << 8) | (d[2] << 16)); }

    private long TimeTicks(int length, int scale)
    {
        long units = 0;
        var bytes = Bytes(length);
        for (var i = length - 1; i >= 0; i--) units = (units << 8) | bytes[i];
        for (; scale < 7; scale++) units *= 10;
        return units;
    }

    private static Encoding AnsiEncoding()
    {
        try { return Encoding.GetEncoding(1252); }
        catch (Exception) { return Encoding.GetEncoding(28591); }
    }
}
