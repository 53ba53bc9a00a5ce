// SQL Server stand-in over PostgreSQL, for development and tests only: TDS data types: parameters
// and bulk rows read, result values written.
using System.Globalization;
using System.Numerics;
using System.Text;

namespace SqlServerStandIn;

/// <summary>A column's or parameter's TYPE_INFO.</summary>
public sealed class TdsType
{
    public byte Type;
    /// <summary>Byte length for fixed and variable types; 0xFFFF for (max).</summary>
    public int Length;
    public byte Precision, Scale;

    public bool IsPlp => Length == 0xFFFF && Type is Tds.NVarChar or Tds.BigVarChar or Tds.BigVarBinary;
    public bool IsString => Type is Tds.NVarChar or Tds.NChar or Tds.BigVarChar or Tds.BigChar or Tds.NText or Tds.Text;

    public static TdsType Int(int bytes) => new() { Type = Tds.IntN, Length = bytes };
    public static TdsType NVarChar(int chars) => new() { Type = Tds.NVarChar, Length = chars > 4000 ? 0xFFFF : chars * 2 };
    public static TdsType Decimal(byte precision, byte scale) =>
        new() { Type = Tds.DecimalN, Precision = precision, Scale = scale, Length = DecimalLength(precision) };

    public static int DecimalLength(int precision) => precision <= 9 ? 5 : precision <= 19 ? 9 : precision <= 28 ? 13 : 17;
}

/// <summary>Reads and writes TDS values (MS-TDS 2.2.5.4-2.2.5.5).</summary>
public static class TdsTypes
{
    private static readonly DateTime Epoch1900 = new(1900, 1, 1);

    public static TdsType ReadTypeInfo(PayloadReader r)
    {
        var t = new TdsType { Type = r.Byte() };
        switch (t.Type)
        {
            case Tds.Int1: t.Length = 1; break;
            case Tds.Bit: t.Length = 1; break;
            case Tds.Int2: t.Length = 2; break;
            case Tds.Int4: case Tds.DateTim4: case Tds.Flt4: t.Length = 4; break;
            case Tds.Int8: case Tds.DateTime: case Tds.Flt8: case Tds.Money: t.Length = 8; break;
            case Tds.IntN: case Tds.BitN: case Tds.FltN: case Tds.DateTimN: case Tds.MoneyN: case Tds.Guid:
                t.Length = r.Byte(); break;
            case Tds.DecimalN: case Tds.NumericN:
                t.Length = r.Byte(); t.Precision = r.Byte(); t.Scale = r.Byte(); break;
            case Tds.DateN: t.Length = 3; break;
            case Tds.TimeN: case Tds.DateTime2N: case Tds.DateTimeOffsetN:
                t.Scale = r.Byte(); break;
            case Tds.NVarChar: case Tds.NChar: case Tds.BigVarChar: case Tds.BigChar:
                t.Length = r.UShort(); r.Bytes(5); break;
            case Tds.BigVarBinary: case Tds.BigBinary:
                t.Length = r.UShort(); break;
            case Tds.NText: case Tds.Text:
                t.Length = r.Int(); r.Bytes(5); break;
            case Tds.Image:
                t.Length = r.Int(); break;
            default:
                throw SqlError.Unsupported($"TDS type 0x{t.Type:X2}");
        }
        return t;
    }

    /// <summary>A value as .NET: long, bool, decimal (or string beyond decimal), double, string,
    /// DateOnly, DateTime, DateTimeOffset, TimeSpan, Guid, byte[]; null for NULL.</summary>
    public static object? ReadValue(PayloadReader r, TdsType t, bool inRow = true)
    {
        switch (t.Type)
        {
            case Tds.Int1: return (long)r.Byte();
            case Tds.Bit: return r.Byte() != 0;
            case Tds.Int2: return (long)(short)r.UShort();
            case Tds.Int4: return (long)r.Int();
            case Tds.Int8: return r.Long();
            case Tds.Flt4: return (double)BitConverter.Int32BitsToSingle(r.Int());
            case Tds.Flt8: return BitConverter.Int64BitsToDouble(r.Long());
            case Tds.DateTime: return ReadDateTime8(r);
            case Tds.DateTim4: { int days = r.UShort(); int mins = r.UShort(); return Epoch1900.AddDays(days).AddMinutes(mins); }
        }
        if (t.Type is Tds.NVarChar or Tds.NChar or Tds.BigVarChar or Tds.BigChar or Tds.BigVarBinary or Tds.BigBinary)
        {
            byte[]? bytes;
            if (t.Length == 0xFFFF) bytes = ReadPlp(r);
            else
            {
                int len = r.UShort();
                bytes = len == 0xFFFF ? null : r.Bytes(len);
            }
            if (bytes == null) return null;
            return t.Type switch
            {
                Tds.NVarChar or Tds.NChar => Encoding.Unicode.GetString(bytes),
                Tds.BigVarChar or Tds.BigChar => Encoding.Latin1.GetString(bytes),
                _ => bytes,
            };
        }
        if (t.Type is Tds.NText or Tds.Text or Tds.Image)
        {
            // In a row the value follows a text pointer and timestamp; as a parameter it does not.
            if (inRow)
            {
                int ptr = r.Byte();
                if (ptr == 0) return null;
                r.Bytes(ptr + 8);
            }
            int len = r.Int();
            if (len == -1) return null;
            var bytes = r.Bytes(len);
            return t.Type == Tds.NText ? Encoding.Unicode.GetString(bytes) : t.Type == Tds.Text ? Encoding.Latin1.GetString(bytes) : bytes;
        }
        int n = r.Byte();
        if (n == 0) return null;
        switch (t.Type)
        {
            case Tds.IntN:
                return n switch { 1 => (long)r.Byte(), 2 => (long)(short)r.UShort(), 4 => (long)r.Int(), _ => r.Long() };
            case Tds.BitN: return r.Byte() != 0;
            case Tds.FltN: return n == 4 ? BitConverter.Int32BitsToSingle(r.Int()) : BitConverter.Int64BitsToDouble(r.Long());
            case Tds.MoneyN:
                if (n == 4) return r.Int() / 10000m;
                { long hi = r.Int(); long lo = r.UInt(); return ((hi << 32) | lo) / 10000m; }
            case Tds.DateTimN:
                if (n == 4) { int days = r.UShort(); int mins = r.UShort(); return Epoch1900.AddDays(days).AddMinutes(mins); }
                return ReadDateTime8(r);
            case Tds.Guid: return new Guid(r.Bytes(16));
            case Tds.DecimalN:
            case Tds.NumericN:
            {
                bool positive = r.Byte() == 1;
                var mag = new BigInteger(r.Bytes(n - 1), isUnsigned: true, isBigEndian: false);
                if (!positive) mag = -mag;
                return DecimalText(mag, t.Scale);
            }
            case Tds.DateN:
                return DateOnly.FromDayNumber(Read3(r));
            case Tds.TimeN:
                return ReadTime(r, n, t.Scale);
            case Tds.DateTime2N:
            {
                var time = ReadTime(r, n - 3, t.Scale);
                return DateOnly.FromDayNumber(Read3(r)).ToDateTime(TimeOnly.MinValue).Add(time);
            }
            case Tds.DateTimeOffsetN:
            {
                var time = ReadTime(r, n - 5, t.Scale);
                var utc = DateOnly.FromDayNumber(Read3(r)).ToDateTime(TimeOnly.MinValue).Add(time);
                short offset = (short)r.UShort();
                return new DateTimeOffset(utc.AddMinutes(offset), TimeSpan.FromMinutes(offset));
            }
        }
        throw SqlError.Unsupported($"TDS type 0x{t.Type:X2}");
    }

    private static DateTime ReadDateTime8(PayloadReader r)
    {
        int days = r.Int();
        uint ticks = r.UInt();
        return Epoch1900.AddDays(days).AddTicks((long)Math.Round(ticks * 10000000.0 / 300));
    }

    private static int Read3(PayloadReader r) => r.Byte() | (r.Byte() << 8) | (r.Byte() << 16);

    private static TimeSpan ReadTime(PayloadReader r, int bytes, int scale)
    {
        ulong v = 0;
        for (int i = 0; i < bytes; i++) v |= (ulong)r.Byte() << (8 * i);
        return TimeSpan.FromTicks((long)(v * (ulong)Math.Pow(10, 7 - scale)));
    }

    private static byte[]? ReadPlp(PayloadReader r)
    {
        ulong total = r.ULong();
        if (total == ulong.MaxValue) return null;
        var ms = new MemoryStream();
        while (true)
        {
            uint chunk = r.UInt();
            if (chunk == 0) break;
            ms.Write(r.Bytes((int)chunk));
        }
        return ms.ToArray();
    }

    /// <summary>A decimal held as text (a decimal's scale and precision can pass .NET's).</summary>
    private static object DecimalText(BigInteger unscaled, int scale)
    {
        string digits = BigInteger.Abs(unscaled).ToString(CultureInfo.InvariantCulture).PadLeft(scale + 1, '0');
        string text = (unscaled.Sign < 0 ? "-" : "") + (scale == 0 ? digits : digits[..^scale] + "." + digits[^scale..]);
        return decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : text;
    }

    // ---------------------------------------------------------------- writing

    public static void WriteTypeInfo(TokenWriter w, TdsType t)
    {
        w.Byte(t.Type);
        switch (t.Type)
        {
            case Tds.IntN: case Tds.BitN: case Tds.FltN: case Tds.DateTimN: case Tds.Guid:
                w.Byte((byte)t.Length); break;
            case Tds.DecimalN: case Tds.NumericN:
                w.Byte((byte)t.Length); w.Byte(t.Precision); w.Byte(t.Scale); break;
            case Tds.DateN: case Tds.Int2: case Tds.Int4: case Tds.Int8: case Tds.Bit: break;
            case Tds.TimeN: case Tds.DateTime2N: case Tds.DateTimeOffsetN:
                w.Byte(t.Scale); break;
            case Tds.NVarChar: case Tds.BigVarChar:
                // Every string column is described with the one fixed collation, whatever the
                // column was declared with. SQL Server reports each column's own collation.
                w.UShort(t.Length); w.Bytes(Tds.Collation); break;
            case Tds.BigVarBinary:
                w.UShort(t.Length); break;
            default:
                throw SqlError.Unsupported($"TDS type 0x{t.Type:X2}");
        }
    }

    public static void WriteValue(TokenWriter w, TdsType t, object? v)
    {
        if (t.Type is Tds.NVarChar or Tds.BigVarBinary)
        {
            byte[]? bytes = v == null ? null : t.Type == Tds.NVarChar ? Encoding.Unicode.GetBytes(Text(v)) : (byte[])v;
            if (t.Length == 0xFFFF)
            {
                if (bytes == null) { w.ULong(ulong.MaxValue); return; }
                w.ULong((ulong)bytes.Length);
                if (bytes.Length > 0) { w.UInt((uint)bytes.Length); w.Bytes(bytes); }
                w.UInt(0);
                return;
            }
            if (bytes == null) { w.UShort(0xFFFF); return; }
            w.UShort(bytes.Length);
            w.Bytes(bytes);
            return;
        }
        if (v == null) { w.Byte(0); return; }
        switch (t.Type)
        {
            case Tds.IntN:
                long l = Convert.ToInt64(v, CultureInfo.InvariantCulture);
                w.Byte((byte)t.Length);
                if (t.Length == 1) w.Byte((byte)l);
                else if (t.Length == 2) w.UShort((ushort)(short)l);
                else if (t.Length == 4) w.Int((int)l);
                else w.Long(l);
                return;
            case Tds.BitN:
                w.Byte(1); w.Byte((bool)v ? (byte)1 : (byte)0); return;
            case Tds.FltN:
                // Floats always go out as eight bytes, whatever length the type info gave. SQL
                // Server sends a real column's values in four bytes.
                w.Byte(8); w.Long(BitConverter.DoubleToInt64Bits(Convert.ToDouble(v, CultureInfo.InvariantCulture))); return;
            case Tds.Guid:
                w.Byte(16); w.Bytes(((Guid)v).ToByteArray()); return;
            case Tds.DecimalN:
            {
                decimal d = Math.Round(Convert.ToDecimal(v, CultureInfo.InvariantCulture), t.Scale, MidpointRounding.AwayFromZero);
                var unscaled = BigInteger.Parse(Math.Abs(d).ToString("F" + t.Scale, CultureInfo.InvariantCulture).Replace(".", ""), CultureInfo.InvariantCulture);
                var bytes = new byte[t.Length - 1];
                unscaled.TryWriteBytes(bytes, out _, isUnsigned: true, isBigEndian: false);
                w.Byte((byte)t.Length);
                w.Byte(d < 0 ? (byte)0 : (byte)1);
                w.Bytes(bytes);
                return;
            }
            case Tds.DateN:
                w.Byte(3); Write3(w, ToDate(v).DayNumber); return;
            case Tds.DateTimN:
            {
                var dt = (DateTime)v;
                // This is always the eight-byte datetime form. SQL Server sends smalldatetime
                // values as four bytes of days and minutes.
                w.Byte(8);
                w.Int((int)(dt.Date - Epoch1900).TotalDays);
                w.UInt((uint)Math.Round(dt.TimeOfDay.Ticks * 300.0 / 10000000));
                return;
            }
            case Tds.DateTime2N:
            {
                var dt = (DateTime)v;
                w.Byte(8);
                WriteTime(w, dt.TimeOfDay.Ticks);
                Write3(w, DateOnly.FromDateTime(dt).DayNumber);
                return;
            }
            case Tds.TimeN:
                w.Byte(5); WriteTime(w, ((TimeSpan)v).Ticks); return;
            case Tds.DateTimeOffsetN:
            {
                var dto = v is DateTime dtu ? new DateTimeOffset(DateTime.SpecifyKind(dtu, DateTimeKind.Utc)) : (DateTimeOffset)v;
                var utc = dto.UtcDateTime;
                w.Byte(10);
                WriteTime(w, utc.TimeOfDay.Ticks);
                Write3(w, DateOnly.FromDateTime(utc).DayNumber);
                w.UShort((ushort)(short)dto.Offset.TotalMinutes);
                return;
            }
        }
        throw SqlError.Unsupported($"TDS type 0x{t.Type:X2}");
    }

    private static DateOnly ToDate(object v) => v switch
    {
        DateOnly d => d,
        DateTime dt => DateOnly.FromDateTime(dt),
        _ => DateOnly.Parse(v.ToString()!, CultureInfo.InvariantCulture),
    };

    private static void Write3(TokenWriter w, int v) { w.Byte((byte)v); w.Byte((byte)(v >> 8)); w.Byte((byte)(v >> 16)); }

    private static void WriteTime(TokenWriter w, long ticks)
    {
        // This always writes five bytes of 100-nanosecond ticks, the scale-7 form, for time,
        // datetime2 and datetimeoffset alike, whatever scale the type info carries. SQL Server
        // counts time in units of the declared scale and sends three to five bytes accordingly.
        for (int i = 0; i < 5; i++) w.Byte((byte)(ticks >> (8 * i)));
    }

    /// <summary>Text of a value for nvarchar columns.</summary>
    public static string Text(object v) => v switch
    {
        string s => s,
        bool b => b ? "1" : "0",
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => v.ToString() ?? "",
    };

    /// <summary>A parameter or variable's value as a PostgreSQL literal.</summary>
    public static SqlValue ToSql(object? v, TdsType t)
    {
        // A typed NULL keeps its type through CASE and the like (a datetime2 NULL into a datetime2
        // column); a string NULL stays untyped, as SQL Server converts it to any type.
        if (v == null)
            return new SqlValue(t.Type switch
            {
                Tds.IntN when t.Length == 8 => "CAST(NULL AS bigint)",
                Tds.IntN or Tds.Int4 => "CAST(NULL AS integer)",
                Tds.Int8 => "CAST(NULL AS bigint)",
                Tds.BitN or Tds.Bit => "CAST(NULL AS boolean)",
                Tds.DecimalN or Tds.NumericN or Tds.MoneyN => "CAST(NULL AS numeric)",
                Tds.FltN => "CAST(NULL AS double precision)",
                Tds.DateN => "CAST(NULL AS date)",
                Tds.DateTimN or Tds.DateTime2N => "CAST(NULL AS timestamp)",
                Tds.DateTimeOffsetN => "CAST(NULL AS timestamptz)",
                Tds.TimeN => "CAST(NULL AS time)",
                Tds.Guid => "CAST(NULL AS uuid)",
                Tds.BigVarBinary or Tds.BigBinary or Tds.Image => "CAST(NULL AS bytea)",
                _ => "NULL",
            }, t.IsString);
        return v switch
        {
            string s => new SqlValue(Translator.Literal(s), true, s),
            bool b => new SqlValue(b ? "true" : "false", false, b),
            long l => new SqlValue(t.Length == 8 || t.Type == Tds.Int8 ? $"CAST({l} AS bigint)" : l < 0 ? $"({l})" : l.ToString(CultureInfo.InvariantCulture), false, l),
            decimal d => new SqlValue(d < 0 ? $"({d.ToString(CultureInfo.InvariantCulture)})" : d.ToString(CultureInfo.InvariantCulture), false, d),
            double f => new SqlValue($"CAST({f.ToString("R", CultureInfo.InvariantCulture)} AS double precision)", false, f),
            float f => new SqlValue($"CAST({f.ToString("R", CultureInfo.InvariantCulture)} AS real)", false, f),
            DateOnly d => new SqlValue($"DATE '{d:yyyy-MM-dd}'", false, d),
            DateTime dt => new SqlValue($"TIMESTAMP '{dt:yyyy-MM-dd HH:mm:ss.fffffff}'", false, dt),
            DateTimeOffset dto => new SqlValue($"TIMESTAMPTZ '{dto:yyyy-MM-dd HH:mm:ss.fffffffzzz}'", false, dto),
            TimeSpan ts => new SqlValue($"TIME '{ts:hh\\:mm\\:ss\\.fffffff}'", false, ts),
            Guid g => new SqlValue($"UUID '{g}'", false, g),
            byte[] b => new SqlValue($"'\\x{Convert.ToHexString(b)}'::bytea", false, b),
            _ => new SqlValue(Translator.Literal(v.ToString()!), true, v),
        };
    }
}
