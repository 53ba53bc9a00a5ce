// SQL Server stand-in over PostgreSQL, for development and tests only: one client connection:
// login, requests, PostgreSQL.
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;

namespace SqlServerStandIn;

/// <summary>
/// One client connection: the pre-login and login, then each request (SQL batch, RPC, transaction
/// manager request, bulk load, attention) answered from a PostgreSQL connection to the database
/// of the same name.
/// </summary>
public sealed partial class Session
{
    private static int s_nextSpid = 51;
    private static long s_nextTx = 1;
    private static readonly ConcurrentDictionary<string, ConcurrentDictionary<string, string>> Spellings = new();

    private readonly TdsStream _tds;
    private readonly Options _options;
    private readonly int _spid = Interlocked.Increment(ref s_nextSpid);
    private NpgsqlConnection _pg = null!;
    private NpgsqlTransaction? _tx;
    private long _txDescriptor;
    private string _database = "master";
    private string _user = "";
    private ConcurrentDictionary<string, string> _names = new(StringComparer.OrdinalIgnoreCase);

    // Batch state.
    private long _rowCount;
    private bool _noCount;
    private BulkTarget? _bulk;

    // Attention handling.
    private readonly object _gate = new();
    private Task? _current;
    private bool _attention;
    private NpgsqlCommand? _running;

    public Session(Stream stream, Options options)
    {
        _tds = new TdsStream(stream);
        _options = options;
    }

    public async Task RunAsync(CancellationToken ct)
    {
        try
        {
            if (!await HandshakeAsync(ct)) return;
            while (true)
            {
                var msg = await _tds.ReadMessageAsync(ct);
                if (msg == null) break;
                var (type, status, payload) = msg.Value;
                if (type == Tds.Attention)
                {
                    bool ackNow;
                    lock (_gate)
                    {
                        ackNow = _current == null || _current.IsCompleted;
                        if (!ackNow)
                        {
                            _attention = true;
                            try { _running?.Cancel(); } catch (Exception) { }
                        }
                    }
                    if (ackNow) await SendAttentionAckAsync();
                    continue;
                }
                if (_current != null) await _current;
                lock (_gate) _current = HandleAsync(type, status, payload);
            }
            if (_current != null) await _current;
        }
        catch (Exception e) when (e is IOException or SocketException or OperationCanceledException or ObjectDisposedException)
        {
        }
        finally
        {
            if (_pg != null) await _pg.DisposeAsync();
        }
    }

    private async Task SendAttentionAckAsync()
    {
        var w = new TokenWriter();
        w.Done(Tds.TokDone, Tds.DoneAttn, 0, 0);
        await _tds.WriteMessageAsync(Tds.TabularResult, w.ToArray());
    }

    private async Task HandleAsync(byte type, byte status, byte[] payload)
    {
        var w = new TokenWriter();
        try
        {
            if ((status & (Tds.StatusResetConnection | Tds.StatusResetConnectionSkipTran)) != 0)
                await ResetAsync((status & Tds.StatusResetConnectionSkipTran) == 0, w);
            switch (type)
            {
                case Tds.SqlBatch: await SqlBatchAsync(payload, w); break;
                case Tds.Rpc: await RpcAsync(payload, w); break;
                case Tds.TransactionManager: await TransactionAsync(payload, w); break;
                case Tds.BulkLoad: await BulkLoadAsync(payload, w); break;
                default: throw SqlError.Unsupported($"TDS message type 0x{type:X2}");
            }
        }
        catch (SqlError e)
        {
            Error(w, e, type == Tds.Rpc ? Tds.TokDoneProc : Tds.TokDone);
        }
        catch (Exception e) when (e is not IOException)
        {
            _options.Log($"[{_spid}] internal error: {e}");
            Error(w, new SqlError(50000, "The SQL Server stand-in failed: " + e.Message), type == Tds.Rpc ? Tds.TokDoneProc : Tds.TokDone);
        }
        bool attention;
        lock (_gate)
        {
            attention = _attention;
            _attention = false;
        }
        if (attention)
        {
            // The cancelled statement was undone alone (its savepoint); a transaction stays open
            // for the client to roll back, as SQL Server leaves it.
            await SendAttentionAckAsync();
            return;
        }
        await _tds.WriteMessageAsync(Tds.TabularResult, w.ToArray());
    }

    private void Error(TokenWriter w, SqlError e, byte doneToken)
    {
        _options.Log($"[{_spid}] error {e.Number}: {e.Message}");
        w.Message(true, e.Number, e.State, e.Class, e.Message);
        w.Done(doneToken, (ushort)(Tds.DoneError | (_tx != null ? Tds.DoneInXact : 0)), 0, 0);
    }

    /// <summary>sp_reset_connection: the pooled connection starts clean (temp tables, options, transaction).</summary>
    private async Task ResetAsync(bool rollback, TokenWriter w)
    {
        // Only NOCOUNT, a pending bulk target, temporary tables and, unless the skip flag is set,
        // the transaction are reset here, while SQL Server's sp_reset_connection also returns the
        // other session settings, such as SET options, to their defaults.
        if (rollback && _tx != null) await RollbackAsync(null);
        _noCount = false;
        _bulk = null;
        await using (var cmd = new NpgsqlCommand("DISCARD TEMP", _pg)) await cmd.ExecuteNonQueryAsync();
        w.EnvChangeBinary(18, [], []);
    }

    // ---------------------------------------------------------------- login

    private async Task<bool> HandshakeAsync(CancellationToken ct)
    {
        var pre = await _tds.ReadMessageAsync(ct);
        if (pre == null || pre.Value.Type != Tds.PreLogin) return false;
        // VERSION 16.0.1000, ENCRYPTION = not supported, INSTOPT = 0, THREADID, MARS = off.
        var options = new (byte Token, byte[] Data)[]
        {
            (0, [16, 0, 0x03, 0xE8, 0, 0]),
            (1, [2]),
            (2, [0]),
            (3, BitConverter.GetBytes(_spid)),
            (4, [0]),
        };
        var w = new TokenWriter();
        int offset = options.Length * 5 + 1;
        foreach (var (token, data) in options)
        {
            w.Byte(token);
            w.Byte((byte)(offset >> 8)); w.Byte((byte)offset);
            w.Byte((byte)(data.Length >> 8)); w.Byte((byte)data.Length);
            offset += data.Length;
        }
        w.Byte(0xFF);
        foreach (var (_, data) in options) w.Bytes(data);
        await _tds.WriteMessageAsync(Tds.TabularResult, w.ToArray(), ct);

        var login = await _tds.ReadMessageAsync(ct);
        if (login == null || login.Value.Type != Tds.Login7) return false;
        var p = login.Value.Payload;
        var r = new PayloadReader(p, 8);
        int packetSize = r.Int();
        string Field(int at, bool password = false)
        {
            var fr = new PayloadReader(p, at);
            int ib = fr.UShort(), cch = fr.UShort();
            if (!password) return Encoding.Unicode.GetString(p, ib, cch * 2);
            var bytes = new byte[cch * 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                byte b = (byte)(p[ib + i] ^ 0xA5);
                bytes[i] = (byte)((b << 4) | (b >> 4));
            }
            return Encoding.Unicode.GetString(bytes);
        }
        _user = Field(40);
        string password = Field(44, password: true);
        string database = Field(68);
        if (string.IsNullOrEmpty(database)) database = "master";

        var reply = new TokenWriter();
        // The only login accepted is the one configured user name and password pair, with the user
        // name compared in exact case. SQL Server checks against its own logins instead. Any
        // mismatch gives error 18456, state 1.
        if (_user != _options.User || password != _options.Password)
        {
            reply.Message(true, 18456, 1, 14, $"Login failed for user '{_user}'.");
            reply.Done(Tds.TokDone, Tds.DoneError, 0, 0);
            await _tds.WriteMessageAsync(Tds.TabularResult, reply.ToArray(), ct);
            return false;
        }
        try
        {
            _pg = new NpgsqlConnection(_options.PgConnectionString(database.ToLowerInvariant()));
            await _pg.OpenAsync(ct);
        }
        catch (PostgresException e) when (e.SqlState == "3D000")
        {
            reply.Message(true, 4060, 1, 11, $"Cannot open database \"{database}\" requested by the login. The login failed.");
            reply.Message(true, 18456, 1, 14, $"Login failed for user '{_user}'.");
            reply.Done(Tds.TokDone, Tds.DoneError, 0, 0);
            await _tds.WriteMessageAsync(Tds.TabularResult, reply.ToArray(), ct);
            return false;
        }
        _database = database;
        await LoadNamesAsync();
        _options.Log($"[{_spid}] login {_user} to {database}");

        _tds.PacketSize = Math.Clamp(packetSize, 512, 32767);
        reply.EnvChange(1, database, "master");
        reply.Message(false, 5701, 2, 0, $"Changed database context to '{database}'.");
        reply.EnvChangeBinary(7, Tds.Collation, []);
        reply.EnvChange(2, "us_english", "");
        reply.Message(false, 5703, 1, 0, "Changed language setting to us_english.");
        reply.WithLength(Tds.TokLoginAck, x =>
        {
            x.Byte(1);
            x.Bytes([0x74, 0x00, 0x00, 0x04]);
            x.BVarChar("Microsoft SQL Server");
            x.Bytes([16, 0, 0x03, 0xE8]);
        });
        reply.EnvChange(4, _tds.PacketSize.ToString(CultureInfo.InvariantCulture), "4096");
        reply.Done(Tds.TokDone, 0, 0, 0);
        await _tds.WriteMessageAsync(Tds.TabularResult, reply.ToArray(), ct);
        return true;
    }

    private async Task LoadNamesAsync()
    {
        _names = Spellings.GetOrAdd(_pg.Database, _ => new(StringComparer.OrdinalIgnoreCase));
        if (!_names.IsEmpty) return;
        try
        {
            await using var cmd = new NpgsqlCommand("SELECT lname, name FROM tsql.names", _pg);
            await using var rd = await cmd.ExecuteReaderAsync();
            while (await rd.ReadAsync()) _names.TryAdd(rd.GetString(0), rd.GetString(1));
        }
        catch (PostgresException)
        {
            // A database without the kit (created outside the stand-in) has no spellings.
        }
    }

    // ---------------------------------------------------------------- requests

    private async Task SqlBatchAsync(byte[] payload, TokenWriter w)
    {
        var r = new PayloadReader(payload);
        r.AllHeaders();
        string text = Encoding.Unicode.GetString(payload, r.Pos, payload.Length - r.Pos);
        _options.Log($"[{_spid}] batch: {Shorten(text, _options.Verbose ? 100000 : 300)}");
        if (text.Contains("sp_tablecollations", StringComparison.OrdinalIgnoreCase))
        {
            await BulkMetadataAsync(text, w);
            return;
        }
        if (Regex.IsMatch(text, @"^\s*insert\s+bulk\s", RegexOptions.IgnoreCase))
        {
            _bulk = ParseInsertBulk(text);
            w.Done(Tds.TokDone, 0, 0, 0);
            return;
        }
        var vars = new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);
        await RunBatchAsync(text, vars, w, inProc: false);
        w.Done(Tds.TokDone, (ushort)(_tx != null ? Tds.DoneInXact : 0), 0, 0);
    }

    private async Task RpcAsync(byte[] payload, TokenWriter w)
    {
        var r = new PayloadReader(payload);
        r.AllHeaders();
        int nameLen = r.UShort();
        string proc = nameLen == 0xFFFF ? r.UShort() switch { 10 => "sp_executesql", var id => "#" + id } : r.Unicode(nameLen);
        r.UShort(); // option flags
        var args = new List<(string Name, SqlValue Value)>();
        while (r.More)
        {
            // A batched RPC request is refused here, while SQL Server runs each call in it in
            // turn.
            if (payload[r.Pos] is 0xFF or 0xFE or 0x80) throw SqlError.Unsupported("batched RPC");
            string name = r.BVarChar();
            r.Byte(); // status flags
            int at = r.Pos;
            var type = TdsTypes.ReadTypeInfo(r);
            try
            {
                args.Add((name, TdsTypes.ToSql(TdsTypes.ReadValue(r, type, inRow: false), type)));
            }
            catch (ArgumentOutOfRangeException)
            {
                _options.Log($"[{_spid}] rpc parameter {name} at {at} of {payload.Length}: {Convert.ToHexString(payload.AsSpan(at, Math.Min(64, payload.Length - at)))}");
                throw;
            }
        }
        // Only sp_executesql is served. A call by name or by procedure ID to any other procedure
        // fails with 2812, even where SQL Server has that procedure.
        if (!proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
            throw new SqlError(2812, $"Could not find stored procedure '{proc}'.", 62);
        string stmt = (string)(args[0].Value.Raw ?? "");
        var vars = new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);
        // Arguments after the first two become variables. The second argument, the parameter
        // declaration list, is never read, so each variable keeps the type its value was sent with
        // rather than the declared type SQL Server would convert it to.
        foreach (var (name, value) in args.Skip(2)) vars[name] = new Variable(value, null);
        _options.Log($"[{_spid}] rpc: {Shorten(stmt)} {string.Join(", ", vars.Select(v => v.Key + "=" + Shorten(v.Value.Value.Literal)))}");
        await RunBatchAsync(stmt, vars, w, inProc: true);
        // The return status is always 0 here, whatever the statement did.
        w.Byte(Tds.TokReturnStatus);
        w.Int(0);
        w.Done(Tds.TokDoneProc, (ushort)(_tx != null ? Tds.DoneInXact : 0), 0xE0, 0);
    }

    private async Task TransactionAsync(byte[] payload, TokenWriter w)
    {
        var r = new PayloadReader(payload);
        r.AllHeaders();
        int request = r.UShort();
        _options.Log($"[{_spid}] transaction request {request}");
        switch (request)
        {
            case 5: // TM_BEGIN_XACT
                await BeginAsync(w);
                break;
            case 7: // TM_COMMIT_XACT
            case 8: // TM_ROLLBACK_XACT
            {
                int nameLen = r.Byte();
                r.Unicode(nameLen);
                bool beginNew = r.More && (r.Byte() & 1) != 0;
                if (request == 7) await CommitAsync(w);
                else await RollbackAsync(w);
                if (beginNew) await BeginAsync(w);
                break;
            }
            case 9: // TM_SAVE_XACT
            {
                string name = r.BVarChar();
                await Pg($"SAVEPOINT {Translator.Quote(name)}");
                break;
            }
            default:
                throw SqlError.Unsupported($"transaction manager request {request}");
        }
        w.Done(Tds.TokDone, (ushort)(_tx != null ? Tds.DoneInXact : 0), 0, 0);
    }

    private async Task BeginAsync(TokenWriter? w)
    {
        if (_tx != null) throw new SqlError(50000, "A transaction is already active on this connection.");
        _tx = await _pg.BeginTransactionAsync();
        _txDescriptor = Interlocked.Increment(ref s_nextTx);
        w?.EnvChangeBinary(8, BitConverter.GetBytes(_txDescriptor), []);
    }

    private async Task CommitAsync(TokenWriter? w)
    {
        if (_tx == null) throw new SqlError(3902, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.");
        try
        {
            await _tx.CommitAsync();
        }
        catch (PostgresException e)
        {
            throw SqlError.From(e);
        }
        finally
        {
            await _tx.DisposeAsync();
            _tx = null;
            w?.EnvChangeBinary(9, [], BitConverter.GetBytes(_txDescriptor));
        }
    }

    private async Task RollbackAsync(TokenWriter? w)
    {
        if (_tx == null) throw new SqlError(3903, "The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.");
        try
        {
            await _tx.RollbackAsync();
        }
        catch (Exception e) when (e is NpgsqlException or InvalidOperationException)
        {
        }
        await _tx.DisposeAsync();
        _tx = null;
        w?.EnvChangeBinary(10, [], BitConverter.GetBytes(_txDescriptor));
    }

    // ---------------------------------------------------------------- PostgreSQL

    /// <summary>Rows of a PostgreSQL statement, with SQL Server column types.</summary>
    public sealed class Rows
    {
        public List<(string Name, TdsType Type)> Columns = [];
        public List<object?[]> Data = [];
        public long Affected;
    }

    private Task<Rows> Pg(string sql) => PgAsync(sql, false);

    /// <summary>Runs one statement; in a transaction a failing statement is undone alone, as in SQL Server.</summary>
    private async Task<Rows> PgAsync(string sql, bool wantRows)
    {
        var result = new Rows();
        bool savepoint = _tx != null;
        await using var cmd = new NpgsqlCommand(sql, _pg) { CommandTimeout = 0 };
        lock (_gate) _running = cmd;
        try
        {
            if (savepoint) await _tx!.SaveAsync("stmt");
            if (wantRows)
            {
                await using var rd = await cmd.ExecuteReaderAsync();
                for (int i = 0; i < rd.FieldCount; i++) result.Columns.Add((rd.GetName(i), TypeOf(rd.GetDataTypeName(i))));
                while (await rd.ReadAsync())
                {
                    var row = new object?[rd.FieldCount];
                    for (int i = 0; i < row.Length; i++) row[i] = rd.IsDBNull(i) ? null : rd.GetValue(i);
                    result.Data.Add(row);
                }
                await rd.CloseAsync();
                result.Affected = rd.RecordsAffected;
                FitTypes(result);
            }
            else result.Affected = await cmd.ExecuteNonQueryAsync();
            if (savepoint) await _tx!.ReleaseAsync("stmt");
            return result;
        }
        catch (Exception e) when (e is NpgsqlException or OperationCanceledException)
        {
            // A cancelled statement (an attention) comes as OperationCanceledException.
            var pe = e as PostgresException ?? e.InnerException as PostgresException;
            if (savepoint && _tx != null)
            {
                try { await _tx.RollbackAsync("stmt"); } catch (NpgsqlException) { }
            }
            _options.Log($"[{_spid}] PostgreSQL {pe?.SqlState}: {pe?.MessageText ?? e.Message} in: {Shorten(sql, 2000)}");
            if (pe != null) throw SqlError.From(pe);
            if (e is OperationCanceledException) throw new SqlError(3617, "The query was cancelled.", 1, 25);
            throw new SqlError(50000, "The stand-in lost its PostgreSQL connection: " + e.Message, 1, 20);
        }
        finally
        {
            lock (_gate) _running = null;
        }
    }

    /// <summary>The SQL Server type a PostgreSQL result column reports as.</summary>
    private static TdsType TypeOf(string pgType)
    {
        var m = Regex.Match(pgType, @"^([a-z ]+?)(?:\((\d+)(?:,\s*(\d+))?\))?( without time zone| with time zone)?$");
        string name = m.Groups[1].Value + m.Groups[4].Value;
        int? a = m.Groups[2].Success ? int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) : null;
        int? b = m.Groups[3].Success ? int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture) : null;
        return name switch
        {
            "boolean" => new TdsType { Type = Tds.BitN, Length = 1 },
            "smallint" => TdsType.Int(2),
            "integer" => TdsType.Int(4),
            "bigint" => TdsType.Int(8),
            "numeric" => a is int p ? TdsType.Decimal((byte)Math.Min(p, 38), (byte)(b ?? 0)) : new TdsType { Type = Tds.DecimalN, Precision = 0 },
            "real" or "double precision" => new TdsType { Type = Tds.FltN, Length = 8 },
            "character varying" or "character" => a is int n ? TdsType.NVarChar(n) : new TdsType { Type = Tds.NVarChar, Length = -1 },
            "date" => new TdsType { Type = Tds.DateN, Length = 3 },
            "timestamp without time zone" => a == 3 ? new TdsType { Type = Tds.DateTimN, Length = 8 } : new TdsType { Type = Tds.DateTime2N, Scale = 7 },
            "timestamp with time zone" => new TdsType { Type = Tds.DateTimeOffsetN, Scale = 7 },
            "time without time zone" => new TdsType { Type = Tds.TimeN, Scale = 7 },
            "uuid" => new TdsType { Type = Tds.Guid, Length = 16 },
            "bytea" => new TdsType { Type = Tds.BigVarBinary, Length = -1 },
            _ => new TdsType { Type = Tds.NVarChar, Length = -1 },
        };
    }

    /// <summary>Sizes the columns PostgreSQL leaves open (text, bytea, numeric) from the rows.</summary>
    private static void FitTypes(Rows rows)
    {
        for (int c = 0; c < rows.Columns.Count; c++)
        {
            var t = rows.Columns[c].Type;
            if (t.Type == Tds.DecimalN && t.Precision == 0)
            {
                int scale = rows.Data.Select(r => r[c] is decimal d ? d.Scale : 0).DefaultIfEmpty(0).Max();
                rows.Columns[c] = (rows.Columns[c].Name, TdsType.Decimal(38, (byte)Math.Min(scale, 28)));
            }
            else if (t.Length == -1)
            {
                int longest = rows.Data.Select(r => r[c] is byte[] b ? b.Length : r[c] is null ? 0 : TdsTypes.Text(r[c]!).Length).DefaultIfEmpty(0).Max();
                t.Length = t.Type == Tds.BigVarBinary ? (longest > 8000 ? 0xFFFF : 8000) : (longest > 4000 ? 0xFFFF : 8000);
            }
        }
    }

    private static string Shorten(string s, int max = 300)
    {
        s = Regex.Replace(s, @"\s+", " ").Trim();
        return s.Length <= max ? s : s[..max] + "...";
    }
}
