// SQL Server stand-in over PostgreSQL, for development and tests only: TDS packets and tokens (MS-
// TDS).
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn;

/// <summary>TDS 7.4 constants (MS-TDS) the stand-in uses.</summary>
public static class Tds
{
    // Packet types.
    public const byte SqlBatch = 0x01, Rpc = 0x03, TabularResult = 0x04, Attention = 0x06, BulkLoad = 0x07,
        TransactionManager = 0x0E, Login7 = 0x10, PreLogin = 0x12;

    // Packet status bits.
    public const byte StatusEom = 0x01, StatusResetConnection = 0x08, StatusResetConnectionSkipTran = 0x10;

    // Tokens.
    public const byte TokReturnStatus = 0x79, TokColMetadata = 0x81, TokError = 0xAA, TokInfo = 0xAB,
        TokLoginAck = 0xAD, TokFeatureExtAck = 0xAE, TokRow = 0xD1, TokEnvChange = 0xE3, TokDone = 0xFD,
        TokDoneProc = 0xFE, TokDoneInProc = 0xFF;

    // DONE status bits.
    public const ushort DoneFinal = 0x00, DoneMore = 0x01, DoneError = 0x02, DoneInXact = 0x04, DoneCount = 0x10,
        DoneAttn = 0x20;

    // CurCmd values of DONE tokens.
    public const ushort CmdSelect = 0xC1, CmdInsert = 0xC3, CmdDelete = 0xC4, CmdUpdate = 0xC5, CmdCreate = 0xC6,
        CmdDrop = 0xC8, CmdAlter = 0xCA, CmdMerge = 0x117, CmdOther = 0x00;

    // Data types (TYPE_INFO).
    public const byte Guid = 0x24, IntN = 0x26, DateN = 0x28, TimeN = 0x29, DateTime2N = 0x2A, DateTimeOffsetN = 0x2B,
        Int1 = 0x30, Bit = 0x32, Int2 = 0x34, Int4 = 0x38, DateTim4 = 0x3A, Flt4 = 0x3B, Money = 0x3C, DateTime = 0x3D,
        Flt8 = 0x3E, Int8 = 0x7F, BitN = 0x68, DecimalN = 0x6A, NumericN = 0x6C, FltN = 0x6D, MoneyN = 0x6E,
        DateTimN = 0x6F, BigVarBinary = 0xA5, BigVarChar = 0xA7, BigBinary = 0xAD, BigChar = 0xAF,
        NVarChar = 0xE7, NChar = 0xEF, NText = 0x63, Text = 0x23, Image = 0x22;

    /// <summary>SQL_Latin1_General_CP1_CI_AS, the collation every string column reports.</summary>
    public static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];
}

/// <summary>Reads and writes TDS packets on one client socket.</summary>
public sealed class TdsStream
{
    private readonly Stream _stream;
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    public int PacketSize = 4096;

    public TdsStream(Stream stream) => _stream = stream;

    /// <summary>One whole message (packets up to EOM): its type, first packet's status and payload.</summary>
    public async Task<(byte Type, byte Status, byte[] Payload)?> ReadMessageAsync(CancellationToken ct)
    {
        var payload = new MemoryStream();
        byte type = 0, status = 0;
        bool first = true;
        var header = new byte[8];
        while (true)
        {
            if (!await ReadExactAsync(header, ct)) return null;
            int length = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2));
            var body = new byte[length - 8];
            if (!await ReadExactAsync(body, ct)) return null;
            if (first) { type = header[0]; status = header[1]; first = false; }
            payload.Write(body);
            if ((header[1] & Tds.StatusEom) != 0) return (type, status, payload.ToArray());
        }
    }

    private async Task<bool> ReadExactAsync(byte[] buffer, CancellationToken ct)
    {
        int read = 0;
        while (read < buffer.Length)
        {
            int n = await _stream.ReadAsync(buffer.AsMemory(read), ct);
            if (n == 0) return false;
            read += n;
        }
        return true;
    }

    /// <summary>Sends a message split into packets of the negotiated size.</summary>
    public async Task WriteMessageAsync(byte type, byte[] payload, CancellationToken ct = default)
    {
        await _writeLock.WaitAsync(ct);
        try
        {
            int max = PacketSize - 8, offset = 0;
            byte packetId = 1;
            do
            {
                int n = Math.Min(max, payload.Length - offset);
                var packet = new byte[n + 8];
                packet[0] = type;
                packet[1] = offset + n >= payload.Length ? Tds.StatusEom : (byte)0;
                BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)(n + 8));
                packet[4] = 0;
                // Every packet carries this one fixed session id, whatever the connection. SQL
                // Server puts the session's own server process id in these header bytes.
                packet[5] = 0x33; // SPID
                packet[6] = packetId++;
                Buffer.BlockCopy(payload, offset, packet, 8, n);
                await _stream.WriteAsync(packet, ct);
                offset += n;
            } while (offset < payload.Length);
            await _stream.FlushAsync(ct);
        }
        finally
        {
            _writeLock.Release();
        }
    }
}

/// <summary>Builds a token stream (little-endian, UCS-2 strings).</summary>
public sealed class TokenWriter
{
    private readonly MemoryStream _ms = new();

    public int Length => (int)_ms.Length;
    public byte[] ToArray() => _ms.ToArray();

    public void Byte(byte b) => _ms.WriteByte(b);
    public void Bytes(ReadOnlySpan<byte> b) => _ms.Write(b);
    public void UShort(int v) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(b, (ushort)v); _ms.Write(b); }
    public void Int(int v) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(b, v); _ms.Write(b); }
    public void UInt(uint v) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteUInt32LittleEndian(b, v); _ms.Write(b); }
    public void Long(long v) { Span<byte> b = stackalloc byte[8]; BinaryPrimitives.WriteInt64LittleEndian(b, v); _ms.Write(b); }
    public void ULong(ulong v) { Span<byte> b = stackalloc byte[8]; BinaryPrimitives.WriteUInt64LittleEndian(b, v); _ms.Write(b); }
    public void Unicode(string s) => _ms.Write(Encoding.Unicode.GetBytes(s));

    /// <summary>B_VARCHAR: a length in characters (one byte), then UCS-2.</summary>
    public void BVarChar(string s) { Byte((byte)s.Length); Unicode(s); }

    /// <summary>US_VARCHAR: a length in characters (two bytes), then UCS-2.</summary>
    public void UsVarChar(string s) { UShort(s.Length); Unicode(s); }

    /// <summary>A token with a two-byte length prefix filled in afterwards.</summary>
    public void WithLength(byte token, Action<TokenWriter> body)
    {
        var inner = new TokenWriter();
        body(inner);
        Byte(token);
        UShort(inner.Length);
        Bytes(inner.ToArray());
    }

    public void Done(byte token, ushort status, ushort cmd, long rows)
    {
        Byte(token);
        UShort(status);
        UShort(cmd);
        Long(rows);
    }

    public void Message(bool error, int number, byte state, byte severity, string text, int line = 1) =>
        WithLength(error ? Tds.TokError : Tds.TokInfo, w =>
        {
            w.Int(number);
            w.Byte(state);
            w.Byte(severity);
            w.UsVarChar(text);
            // The server name is always the fixed text standin and the procedure name is always
            // empty. The line is 1 unless the caller passes one. SQL Server sends its own server
            // name and, for a message raised inside a stored procedure, that procedure's name and
            // line.
            w.BVarChar("standin");
            w.BVarChar("");
            w.Int(line);
        });

    public void EnvChange(byte type, string newValue, string oldValue) =>
        WithLength(Tds.TokEnvChange, w => { w.Byte(type); w.BVarChar(newValue); w.BVarChar(oldValue); });

    public void EnvChangeBinary(byte type, byte[] newValue, byte[] oldValue) =>
        WithLength(Tds.TokEnvChange, w =>
        {
            w.Byte(type);
            w.Byte((byte)newValue.Length); w.Bytes(newValue);
            w.Byte((byte)oldValue.Length); w.Bytes(oldValue);
        });
}

/// <summary>Reads little-endian values from a message payload.</summary>
public sealed class PayloadReader
{
    private readonly byte[] _b;
    public int Pos;

    public PayloadReader(byte[] b, int pos = 0) { _b = b; Pos = pos; }

    public bool More => Pos < _b.Length;
    public byte Byte() => _b[Pos++];
    public ushort UShort() { var v = BinaryPrimitives.ReadUInt16LittleEndian(_b.AsSpan(Pos)); Pos += 2; return v; }
    public int Int() { var v = BinaryPrimitives.ReadInt32LittleEndian(_b.AsSpan(Pos)); Pos += 4; return v; }
    public uint UInt() { var v = BinaryPrimitives.ReadUInt32LittleEndian(_b.AsSpan(Pos)); Pos += 4; return v; }
    public long Long() { var v = BinaryPrimitives.ReadInt64LittleEndian(_b.AsSpan(Pos)); Pos += 8; return v; }
    public ulong ULong() { var v = BinaryPrimitives.ReadUInt64LittleEndian(_b.AsSpan(Pos)); Pos += 8; return v; }
    public byte[] Bytes(int n) { var v = _b.AsSpan(Pos, n).ToArray(); Pos += n; return v; }
    public string Unicode(int chars) { var v = Encoding.Unicode.GetString(_b, Pos, chars * 2); Pos += chars * 2; return v; }
    public string BVarChar() => Unicode(Byte());
    public byte[] Rest() => Bytes(_b.Length - Pos);

    /// <summary>Skips ALL_HEADERS, returning the transaction descriptor it carries (0 if none).</summary>
    public long AllHeaders()
    {
        int start = Pos;
        int total = Int();
        long descriptor = 0;
        while (Pos < start + total)
        {
            int len = Int();
            int type = UShort();
            // Only the transaction descriptor header is read. Other headers, such as a query
            // notification request, are stepped over and have no effect. SQL Server acts on a
            // query notification header by registering the notification.
            if (type == 2) descriptor = BinaryPrimitives.ReadInt64LittleEndian(_b.AsSpan(Pos));
            Pos += len - 6;
        }
        Pos = start + total;
        return descriptor;
    }
}
