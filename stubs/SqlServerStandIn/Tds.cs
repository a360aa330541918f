// Stand-in for SQL Server, not the real server: the TDS 7.4 tokens and values that System.Data.SqlClient
// reads and writes (MS-TDS).
using System.Globalization;
using System.Text;

namespace SqlServerStandIn;

/// <summary>
/// A result column or returned parameter. Kind: 'i' integer of Size bytes, 'b' bit, 'f' float,
/// 'd' decimal, 't' datetime, 's' nvarchar, 'x' varbinary; Size -1 is MAX.
/// </summary>
sealed class Column
{
    public string Name = "";
    public char Kind = 's';
    public int Size;
    public byte Precision = 38, Scale;

    static readonly DateTime Epoch = new DateTime(1900, 1, 1);
    public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    public void WriteType(TdsWriter w)
    {
        switch (Kind)
        {
            case 'i': w.Byte(0x26); w.Byte(Size); break;
            case 'b': w.Byte(0x68); w.Byte(1); break;
            case 'f': w.Byte(0x6D); w.Byte(8); break;
            // Decimals are always described with 17 bytes of storage, whatever the precision,
            // where SQL Server sends 5, 9, 13 or 17 according to the precision.
            case 'd': w.Byte(0x6A); w.Byte(17); w.Byte(Precision); w.Byte(Scale); break;
            case 't': w.Byte(0x6F); w.Byte(8); break;
            // Every string column is described as nvarchar of 8000 bytes or MAX with one fixed
            // collation, whatever its declared length, unlike SQL Server, which sends each
            // column's own length and collation.
            case 's': w.Byte(0xE7); w.UShort(Size < 0 ? 0xFFFF : 8000); w.Bytes(Collation); break;
            default: w.Byte(0xA5); w.UShort(Size < 0 ? 0xFFFF : 8000); break;
        }
    }

    public void WriteValue(TdsWriter w, object value)
    {
        if (value == null || value is DBNull)
        {
            if (Kind is 's' or 'x')
            {
                if (Size < 0) w.Long(-1); else w.UShort(0xFFFF);
            }
            else w.Byte(0);
            return;
        }
        var inv = CultureInfo.InvariantCulture;
        switch (Kind)
        {
            case 'i':
                long n = Convert.ToInt64(value, inv);
                w.Byte(Size);
                for (int i = 0; i < Size; i++) w.Byte((int)(n >> (8 * i)));
                break;
            case 'b': w.Byte(1); w.Byte(Convert.ToBoolean(value is string s ? long.Parse(s, inv) : value, inv) ? 1 : 0); break;
            case 'f': w.Byte(8); w.Double(Convert.ToDouble(value, inv)); break;
            case 'd':
                decimal d = Math.Round(Convert.ToDecimal(value, inv), Scale);
                int[] bits = decimal.GetBits(decimal.Truncate(Math.Abs(d) * Pow10(Scale)));
                w.Byte(17); w.Byte(d < 0 ? 0 : 1);
                w.Int(bits[0]); w.Int(bits[1]); w.Int(bits[2]); w.Int(0);
                break;
            case 't':
                DateTime t = value is DateTime dt ? dt : DateTime.Parse(Convert.ToString(value, inv), inv);
                w.Byte(8); w.Int((t.Date - Epoch).Days);
                w.Int((int)Math.Round(t.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond));
                break;
            default:
                byte[] data = Kind == 's' ? Encoding.Unicode.GetBytes(Convert.ToString(value, inv))
                    : value as byte[] ?? Encoding.UTF8.GetBytes(Convert.ToString(value, inv));
                if (Size >= 0) { w.UShort(data.Length); w.Bytes(data); break; }
                w.Long(data.Length);
                if (data.Length > 0) { w.Int(data.Length); w.Bytes(data); }
                w.Int(0);
                break;
        }
    }

    static decimal Pow10(int n)
    {
        decimal p = 1;
        while (n-- > 0) p *= 10;
        return p;
    }

    /// <summary>
    /// Reads the TYPE_INFO of an RPC parameter; the returned column reads its value and describes
    /// it when it goes back as an output value.
    /// </summary>
    public static Column ReadType(TdsReader r)
    {
        var c = new Column { Tds = r.Byte() };
        switch (c.Tds)
        {
            case 0x26: c.Kind = 'i'; c.Size = r.Byte(); break;
            case 0x68: c.Kind = 'b'; r.Byte(); break;
            case 0x6D: c.Kind = 'f'; c.Size = r.Byte(); break;
            case 0x6A: case 0x6C: c.Kind = 'd'; r.Byte(); c.Precision = (byte)r.Byte(); c.Scale = (byte)r.Byte(); break;
            case 0x6E: c.Kind = 'd'; c.Size = r.Byte(); c.Precision = 19; c.Scale = 4; break;
            case 0x6F: c.Kind = 't'; c.Size = r.Byte(); break;
            case 0x28: c.Kind = 't'; break;
            case 0x29: case 0x2A: c.Kind = 't'; c.Scale = (byte)r.Byte(); break;
            case 0x24: c.Kind = 's'; r.Byte(); break;
            case 0xE7: case 0xEF: case 0xA7: case 0xAF:
                c.Kind = 's'; c.Size = r.UShort() == 0xFFFF ? -1 : 0; r.Bytes(5); break;
            case 0xA5: case 0xAD: c.Kind = 'x'; c.Size = r.UShort() == 0xFFFF ? -1 : 0; break;
            // Types outside this list, such as sql_variant or table-valued parameters, raise error
            // 8180 here, while SQL Server accepts them.
            default: throw new StandInException(8180, $"The stand-in reads no parameter of TDS type 0x{c.Tds:X2}.");
        }
        return c;
    }

    /// <summary>TDS type byte of a parameter read by ReadType.</summary>
    public int Tds;

    /// <summary>Reads an RPC parameter value of this type as a value SQLite binds.</summary>
    public object ReadValue(TdsReader r)
    {
        byte[] data;
        if (Size < 0 && Kind is 's' or 'x')
        {
            long total = r.Long();
            if (total == -1) return null;
            var plp = new List<byte>();
            for (int chunk = r.Int(); chunk > 0; chunk = r.Int()) plp.AddRange(r.Bytes(chunk));
            data = plp.ToArray();
        }
        else if (Kind is 's' or 'x')
        {
            int len = Tds == 0x24 ? r.Byte() : r.UShort();
            if (len == 0xFFFF || (Tds == 0x24 && len == 0)) return null;
            data = r.Bytes(len);
        }
        else
        {
            int len = r.Byte();
            if (len == 0) return null;
            data = r.Bytes(len);
        }
        switch (Tds)
        {
            case 0x26: return data.Length switch { 1 => data[0], 2 => BitConverter.ToInt16(data), 4 => BitConverter.ToInt32(data), _ => BitConverter.ToInt64(data) };
            case 0x68: return data[0] != 0 ? 1L : 0L;
            case 0x6D: return data.Length == 4 ? BitConverter.ToSingle(data) : BitConverter.ToDouble(data);
            case 0x6A: case 0x6C:
                var mag = new byte[16];
                Array.Copy(data, 1, mag, 0, data.Length - 1);
                return (double)new decimal(BitConverter.ToInt32(mag, 0), BitConverter.ToInt32(mag, 4), BitConverter.ToInt32(mag, 8), data[0] == 0, Scale);
            case 0x6E:
                long money = data.Length == 4 ? BitConverter.ToInt32(data) : ((long)BitConverter.ToInt32(data, 0) << 32) | BitConverter.ToUInt32(data, 4);
                return (double)(money / 10000m);
            case 0x6F:
                return Text(data.Length == 4
                    ? Epoch.AddDays(BitConverter.ToUInt16(data)).AddMinutes(BitConverter.ToUInt16(data, 2))
                    : Epoch.AddDays(BitConverter.ToInt32(data)).AddTicks((long)Math.Round(BitConverter.ToUInt32(data, 4) * (double)TimeSpan.TicksPerSecond / 300)));
            case 0x28: case 0x29: case 0x2A:
                DateTime t = DateTime.MinValue;
                int timeLen = Tds == 0x28 ? 0 : Tds == 0x29 ? data.Length : data.Length - 3;
                if (Tds != 0x29) t = t.AddDays(data[timeLen] | data[timeLen + 1] << 8 | data[timeLen + 2] << 16);
                long units = 0;
                for (int i = timeLen - 1; i >= 0; i--) units = (units << 8) | data[i];
                for (int i = Scale; i < 7; i++) units *= 10;
                return Text(t.AddTicks(units));
            case 0x24: return new Guid(data).ToString().ToUpperInvariant();
            case 0xA7: case 0xAF: return Encoding.Latin1.GetString(data);
            case 0xE7: case 0xEF: return Encoding.Unicode.GetString(data);
            default: return data;
        }
    }

    /// <summary>Dates are kept in SQLite as text in this form.</summary>
    public static string Text(DateTime t) => t.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
}

/// <summary>An error the stand-in answers with SQL Server's number.</summary>
sealed class StandInException(int number, string message) : Exception(message)
{
    public int Number { get; } = number;
}

/// <summary>Reads the payload of one request message.</summary>
sealed class TdsReader(byte[] data, int position = 0)
{
    public int Position = position;
    public bool More => Position < data.Length;
    public int Byte() => data[Position++];
    public int UShort() { Position += 2; return BitConverter.ToUInt16(data, Position - 2); }
    public int Int() { Position += 4; return BitConverter.ToInt32(data, Position - 4); }
    public long Long() { Position += 8; return BitConverter.ToInt64(data, Position - 8); }
    public byte[] Bytes(int n) { Position += n; return data[(Position - n)..Position]; }
    public string Unicode(int chars) => Encoding.Unicode.GetString(Bytes(chars * 2));
    public string BVarChar() => Unicode(Byte());
}

/// <summary>Builds the token stream of one reply and sends it cut into packets.</summary>
sealed class TdsWriter
{
    readonly MemoryStream m_Stream = new();
    readonly BinaryWriter m_Writer;

    public TdsWriter() { m_Writer = new BinaryWriter(m_Stream); }

    public void Byte(int b) => m_Writer.Write((byte)b);
    public void UShort(int v) => m_Writer.Write((ushort)v);
    public void Int(int v) => m_Writer.Write(v);
    public void Long(long v) => m_Writer.Write(v);
    public void Double(double v) => m_Writer.Write(v);
    public void Bytes(byte[] b) => m_Writer.Write(b);
    public void BVarChar(string s) { Byte(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

    /// <summary>Writes a token whose body starts with its own 2-byte length.</summary>
    public void Sized(int token, Action<TdsWriter> body)
    {
        var inner = new TdsWriter();
        body(inner);
        byte[] bytes = inner.m_Stream.ToArray();
        Byte(token); UShort(bytes.Length); Bytes(bytes);
    }

    public void EnvChange(int type, byte[] newValue, byte[] oldValue) => Sized(0xE3, w =>
    {
        w.Byte(type);
        w.Byte(newValue.Length); w.Bytes(newValue);
        w.Byte(oldValue.Length); w.Bytes(oldValue);
    });

    public void EnvChange(int type, string newValue, string oldValue) => Sized(0xE3, w =>
    {
        w.Byte(type); w.BVarChar(newValue); w.BVarChar(oldValue);
    });

    public void Error(int number, string message) => Sized(0xAA, w =>
    {
        w.Int(number); w.Byte(1); w.Byte(16);
        w.UShort(message.Length); w.Bytes(Encoding.Unicode.GetBytes(message));
        w.BVarChar("STANDIN"); w.BVarChar(""); w.Int(1);
    });

    /// <summary>DONE (0xFD), DONEPROC (0xFE) or DONEINPROC (0xFF).</summary>
    public void Done(int token, int status, int command, long count)
    {
        Byte(token); UShort(status); UShort(command); Long(count);
    }

    public void Columns(IList<Column> columns)
    {
        Byte(0x81); UShort(columns.Count);
        foreach (var c in columns)
        {
            // Each column gets user type 0 and flags 1, marking it only as nullable, unlike SQL
            // Server, which reports the column's real nullability and other flags.
            Int(0); UShort(1);
            c.WriteType(this);
            BVarChar(c.Name);
        }
    }

    public void Row(IList<Column> columns, object[] values)
    {
        Byte(0xD1);
        for (int i = 0; i < columns.Count; i++) columns[i].WriteValue(this, values[i]);
    }

    public void ReturnValue(int ordinal, Column column, object value)
    {
        Byte(0xAC); UShort(ordinal); BVarChar(column.Name); Byte(1); Int(0); UShort(1);
        column.WriteType(this);
        column.WriteValue(this, value);
    }

    /// <summary>Sends what was written as a reply (type 4), in packets of the given size.</summary>
    public void Send(Stream stream, int packetSize)
    {
        byte[] data = m_Stream.ToArray();
        int offset = 0, id = 1;
        do
        {
            int len = Math.Min(packetSize - 8, data.Length - offset);
            bool last = offset + len >= data.Length;
            // Bytes 4 and 5 hold the SPID, which is 51 for every connection, unlike SQL Server,
            // which gives each session its own.
            byte[] header = { 4, (byte)(last ? 1 : 0), (byte)((len + 8) >> 8), (byte)(len + 8), 0, 51, (byte)id++, 0 };
            stream.Write(header);
            stream.Write(data, offset, len);
            offset += len;
        } while (offset < data.Length);
        stream.Flush();
        m_Stream.SetLength(0);
    }
}
