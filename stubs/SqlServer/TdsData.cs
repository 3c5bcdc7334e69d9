// Part of the SQL Server stand-in (see Program.cs): reading and writing the TDS data types and
// tokens that the project's calls use. Not part of the product.
using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace SqlServerStandIn;

/// <summary>Reads a request's payload: little-endian numbers, UCS-2 text and typed RPC values.</summary>
internal sealed class TdsReader(byte[] data)
{
    /// <summary>Day 0 of datetime and smalldatetime.</summary>
    public static readonly DateTime BaseDate = new(1900, 1, 1);
    private int _position;

    public bool AtEnd => _position >= data.Length;

    public byte Byte() => data[_position++];
    public ushort UInt16() => BinaryPrimitives.ReadUInt16LittleEndian(Bytes(2));
    public int Int32() => BinaryPrimitives.ReadInt32LittleEndian(Bytes(4));
    public uint UInt32() => BinaryPrimitives.ReadUInt32LittleEndian(Bytes(4));
    public ulong UInt64() => BinaryPrimitives.ReadUInt64LittleEndian(Bytes(8));
    public string Ucs2(int chars) => Encoding.Unicode.GetString(Bytes(chars * 2));
    public string Rest() => Ucs2((data.Length - _position) / 2);

    public byte[] Bytes(int count)
    {
        var bytes = data.AsSpan(_position, count).ToArray();
        _position += count;
        return bytes;
    }

    /// <summary>ALL_HEADERS opens every batch, RPC and transaction request; its first DWORD is its length.</summary>
    public void SkipAllHeaders()
    {
        var length = (int)UInt32();
        _position += length - 4;
    }

    /// <summary>Reads an RPC parameter's TYPE_INFO and value; null for SQL NULL.</summary>
    public object? Value()
    {
        var type = Byte();
        switch (type)
        {
            case 0x26: // INTN
            case 0x68: // BITN
            case 0x6D: // FLTN
            case 0x6E: // MONEYN
            case 0x6F: // DATETIMN
            {
                Byte(); // maximum length
                var length = Byte();
                if (length == 0) return null;
                return (type, length) switch
                {
                    (0x26, 1) => (long)Byte(),
                    (0x26, 2) => (long)(short)UInt16(),
                    (0x26, 4) => (long)Int32(),
                    (0x26, _) => (long)UInt64(),
                    (0x68, _) => Byte() != 0,
                    (0x6D, 4) => (double)BitConverter.Int32BitsToSingle(Int32()),
                    (0x6D, _) => BitConverter.Int64BitsToDouble((long)UInt64()),
                    (0x6E, 4) => Int32() / 10000m,
                    (0x6E, _) => (((long)Int32() << 32) | UInt32()) / 10000m,
                    (0x6F, 4) => BaseDate.AddDays(UInt16()).AddMinutes(UInt16()),
                    _ => BaseDate.AddDays(Int32()).AddTicks((long)Math.Round(UInt32() * (TimeSpan.TicksPerSecond / 300.0))),
                };
            }
            case 0x6A: // DECIMALN
            case 0x6C: // NUMERICN
            {
                Byte(); // maximum length
                Byte(); // precision
                var scale = Byte();
                var length = Byte();
                if (length == 0) return null;
                var positive = Byte() == 1;
                var magnitude = new byte[16];
                Bytes(length - 1).CopyTo(magnitude, 0);
                return new decimal(
                    BinaryPrimitives.ReadInt32LittleEndian(magnitude),
                    BinaryPrimitives.ReadInt32LittleEndian(magnitude.AsSpan(4)),
                    BinaryPrimitives.ReadInt32LittleEndian(magnitude.AsSpan(8)),
                    !positive, scale);
            }
            case 0xE7: // NVARCHAR
            case 0xEF: // NCHAR
            {
                var maxLength = UInt16();
                Bytes(5); // collation
                var bytes = maxLength == 0xFFFF ? Plp() : ShortLengthBytes();
                return bytes is null ? null : Encoding.Unicode.GetString(bytes);
            }
            case 0x63: // NTEXT, which the client uses for an @stmt of more than 4000 characters
            {
                UInt32(); // maximum length
                Bytes(5); // collation
                var length = UInt32();
                return length == uint.MaxValue ? null : Encoding.Unicode.GetString(Bytes((int)length));
            }
            case 0xA5: // BIGVARBINARY
                return UInt16() == 0xFFFF ? Plp() : ShortLengthBytes();
            default:
                // Other parameter types, date, time and uniqueidentifier among them, fail here,
                // while SQL Server accepts them.
                throw new NotSupportedException($"The stand-in does not read parameters of TDS type 0x{type:X2}.");
        }
    }

    private byte[]? ShortLengthBytes()
    {
        var length = UInt16();
        return length == 0xFFFF ? null : Bytes(length);
    }

    /// <summary>Partially length-prefixed value: total length, then chunks up to a zero-length one.</summary>
    private byte[]? Plp()
    {
        if (UInt64() == ulong.MaxValue) return null;
        var value = new MemoryStream();
        for (var chunk = UInt32(); chunk != 0; chunk = UInt32())
            value.Write(Bytes((int)chunk));
        return value.ToArray();
    }
}

/// <summary>Builds a response's tokens.</summary>
internal sealed class TdsWriter
{
    public const byte Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
    public const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10;
    private const ushort SelectCommand = 0xC1, ChangeCommand = 0xC3;

    /// <summary>SQL_Latin1_General_CP1_CI_AS, sent with nvarchar types and at login.</summary>
    public static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];

    private readonly MemoryStream _buffer = new();

    public byte[] ToArray() => _buffer.ToArray();

    public TdsWriter Byte(byte value) { _buffer.WriteByte(value); return this; }
    public TdsWriter Bytes(ReadOnlySpan<byte> value) { _buffer.Write(value); return this; }
    public TdsWriter UInt16(ushort value) => Number(value, 2);
    public TdsWriter UInt32(uint value) => Number(value, 4);
    public TdsWriter UInt64(ulong value) => Number(value, 8);

    private TdsWriter Number(ulong value, int size)
    {
        for (var i = 0; i < size; i++) _buffer.WriteByte((byte)(value >> (8 * i)));
        return this;
    }

    /// <summary>B_VARCHAR: length in characters as one byte, then UCS-2.</summary>
    public static byte[] BVarchar(string text) => [(byte)text.Length, .. Encoding.Unicode.GetBytes(text)];

    /// <summary>B_VARBYTE: length as one byte, then the bytes.</summary>
    public static byte[] BVarbyte(byte[] bytes) => [(byte)bytes.Length, .. bytes];

    public void EnvChange(byte type, byte[] newValue, byte[] oldValue) =>
        Byte(0xE3).UInt16((ushort)(1 + newValue.Length + oldValue.Length)).Byte(type).Bytes(newValue).Bytes(oldValue);

    public void DoneToken(byte token, ushort status, ushort command, long count) =>
        Byte(token).UInt16(status).UInt16(command).UInt64((ulong)count);

    public void Error(string message, byte token)
    {
        var text = Encoding.Unicode.GetBytes(message);
        var server = BVarchar("standin");
        Byte(0xAA).UInt16((ushort)(4 + 1 + 1 + 2 + text.Length + server.Length + 1 + 4))
            .UInt32(50000).Byte(1).Byte(16)
            .UInt16((ushort)message.Length).Bytes(text)
            .Bytes(server).Byte(0)
            .UInt32(1);
        DoneToken(token, DoneError, 0, 0);
    }

    /// <summary>
    /// Result sets, then the count of changed rows; an RPC's results end in RETURNSTATUS and
    /// DONEPROC.
    /// </summary>
    public void Results(EngineResult result, bool rpc)
    {
        var inner = rpc ? DoneInProc : Done;
        foreach (var set in result.Sets)
        {
            Byte(0x81).UInt16((ushort)set.Types.Length);
            for (var i = 0; i < set.Types.Length; i++)
            {
                // Every column is marked nullable, whatever the table says. SQL Server sets this
                // flag from the column's definition.
                UInt32(0).UInt16(0x0001); // user type; flags: nullable
                TypeInfo(set.Types[i]);
                Bytes(BVarchar(set.Names[i]));
            }
            foreach (var row in set.Rows)
            {
                Byte(0xD1);
                for (var i = 0; i < row.Length; i++)
                    Value(set.Types[i], row[i]);
            }
            DoneToken(inner, DoneMore | DoneCount, SelectCommand, set.Rows.Count);
        }

        var changed = result.RecordsAffected;
        if (!rpc)
        {
            DoneToken(Done, changed >= 0 ? DoneCount : (ushort)0, ChangeCommand, Math.Max(changed, 0));
            return;
        }
        if (changed >= 0)
            DoneToken(DoneInProc, DoneMore | DoneCount, ChangeCommand, changed);
        // The return status is always 0 here. SQL Server sends the value the procedure returned.
        Byte(0x79).UInt32(0); // RETURNSTATUS
        DoneToken(DoneProc, 0, 0, 0);
    }

    private void TypeInfo(SqlType type)
    {
        switch (type.Name)
        {
            case "int": Byte(0x26).Byte(4); break;
            case "bigint": Byte(0x26).Byte(8); break;
            case "bit": Byte(0x68).Byte(1); break;
            case "decimal": Byte(0x6A).Byte(17).Byte(type.Precision).Byte(type.Scale); break;
            case "money": Byte(0x6E).Byte(8); break;
            case "float": Byte(0x6D).Byte(8); break;
            case "datetime": Byte(0x6F).Byte(8); break;
            case "smalldatetime": Byte(0x6F).Byte(4); break;
            case "varbinary": Byte(0xA5).UInt16(0xFFFF); break;
            // Any type not listed goes out as nvarchar with the fixed collation. SQL Server
            // describes each column by its own type.
            default: Byte(0xE7).UInt16(type.IsMax ? (ushort)0xFFFF : (ushort)(type.Size * 2)).Bytes(Collation); break;
        }
    }

    private void Value(SqlType type, object? value)
    {
        var invariant = CultureInfo.InvariantCulture;
        if (value is null)
        {
            if (type.Name is "varbinary" || (type.Name is "nvarchar" && type.IsMax)) UInt64(ulong.MaxValue);
            else if (type.Name is "nvarchar") UInt16(0xFFFF);
            else Byte(0);
            return;
        }

        switch (type.Name)
        {
            case "int": Byte(4).UInt32((uint)Convert.ToInt32(value, invariant)); break;
            case "bigint": Byte(8).UInt64((ulong)Convert.ToInt64(value, invariant)); break;
            case "bit": Byte(1).Byte(Convert.ToInt64(value, invariant) != 0 ? (byte)1 : (byte)0); break;
            case "float": Byte(8).UInt64((ulong)BitConverter.DoubleToInt64Bits(Convert.ToDouble(value, invariant))); break;
            case "money":
            {
                var units = (long)decimal.Round(Convert.ToDecimal(value, invariant) * 10000m);
                Byte(8).UInt32((uint)(units >> 32)).UInt32((uint)units);
                break;
            }
            case "decimal":
            {
                var number = Convert.ToDecimal(value, invariant);
                var unscaled = decimal.Round(Math.Abs(number) * (decimal)Math.Pow(10, type.Scale));
                var bits = decimal.GetBits(unscaled);
                Byte(17).Byte(number < 0 ? (byte)0 : (byte)1)
                    .UInt32((uint)bits[0]).UInt32((uint)bits[1]).UInt32((uint)bits[2]).UInt32(0);
                break;
            }
            case "datetime":
            case "smalldatetime":
            {
                var date = value as DateTime? ?? DateTime.Parse(Convert.ToString(value, invariant)!, invariant);
                var days = (date.Date - TdsReader.BaseDate).Days;
                if (type.Name == "smalldatetime")
                {
                    Byte(4).UInt16((ushort)days).UInt16((ushort)Math.Round(date.TimeOfDay.TotalMinutes));
                    break;
                }
                var ticks = (uint)Math.Min(Math.Round(date.TimeOfDay.Ticks / (TimeSpan.TicksPerSecond / 300.0)), 300 * 86400 - 1);
                Byte(8).UInt32((uint)days).UInt32(ticks);
                break;
            }
            case "varbinary": Plp(value as byte[] ?? Encoding.UTF8.GetBytes(Convert.ToString(value, invariant)!)); break;
            default:
            {
                var text = Encoding.Unicode.GetBytes(Convert.ToString(value, invariant)!);
                if (type.IsMax) Plp(text);
                else UInt16((ushort)text.Length).Bytes(text);
                break;
            }
        }
    }

    private void Plp(byte[] bytes)
    {
        UInt64((ulong)bytes.Length);
        if (bytes.Length > 0) UInt32((uint)bytes.Length).Bytes(bytes);
        UInt32(0);
    }
}
