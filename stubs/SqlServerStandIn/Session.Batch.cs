// SQL Server stand-in over PostgreSQL, for development and tests only: a batch run statement by
// statement, with variables, IF and EXEC.
using System.Globalization;
using Npgsql;

namespace SqlServerStandIn;

/// <summary>A T-SQL variable or parameter: its value and, when declared, its PostgreSQL type.</summary>
public sealed record Variable(SqlValue Value, string? PgType);

public sealed partial class Session
{
    private sealed class ReturnSignal : Exception;

    /// <summary>Runs a batch's statements, writing each one's results and DONE tokens.</summary>
    private async Task RunBatchAsync(string text, Dictionary<string, Variable> vars, TokenWriter w, bool inProc)
    {
        var stmts = Script.Parse(Lexer.Lex(text));
        try
        {
            foreach (var s in stmts) await RunAsync(s, vars, w, inProc);
        }
        catch (ReturnSignal)
        {
        }
    }

    private async Task RunAsync(Stmt stmt, Dictionary<string, Variable> vars, TokenWriter w, bool inProc)
    {
        switch (stmt)
        {
            case ReturnStmt:
                throw new ReturnSignal();
            case BlockStmt b:
                foreach (var s in b.Body) await RunAsync(s, vars, w, inProc);
                return;
            case IfStmt i:
            {
                var tr = NewTranslator(vars);
                string cond = tr.Expression(i.Cond);
                var rows = await PgAsync($"SELECT CASE WHEN {cond} THEN 1 ELSE 0 END", true);
                _rowCount = 0;
                var branch = Convert.ToInt32(rows.Data[0][0], CultureInfo.InvariantCulture) == 1 ? i.Then : i.Else;
                if (branch != null) await RunAsync(branch, vars, w, inProc);
                return;
            }
            case SqlStmt s:
                await StatementAsync(s.Toks, vars, w, inProc);
                return;
        }
    }

    private Translator NewTranslator(Dictionary<string, Variable> vars) => new(name =>
    {
        if (vars.TryGetValue(name, out var v)) return v.Value;
        // @@TRANCOUNT here is only 1 or 0, where SQL Server counts each nested BEGIN TRANSACTION;
        // @@ERROR is always 0, where SQL Server gives the error number of the last statement.
        return name.ToUpperInvariant() switch
        {
            "@@ROWCOUNT" => new SqlValue(_rowCount.ToString(CultureInfo.InvariantCulture), false),
            "@@TRANCOUNT" => new SqlValue(_tx != null ? "1" : "0", false),
            "@@SPID" => new SqlValue(_spid.ToString(CultureInfo.InvariantCulture), false),
            "@@ERROR" => new SqlValue("0", false),
            "@@VERSION" => new SqlValue("'Microsoft SQL Server 2022 (stand-in over PostgreSQL)'", true),
            "@@SERVERNAME" => new SqlValue("'standin'", true),
            _ => null,
        };
    });

    private async Task StatementAsync(List<Tok> toks, Dictionary<string, Variable> vars, TokenWriter w, bool inProc)
    {
        var head = toks[0];
        byte done = inProc ? Tds.TokDoneInProc : Tds.TokDone;
        ushort inTx() => (ushort)(_tx != null ? Tds.DoneInXact : 0);

        if (head.Is("SET")) { await SetAsync(toks, vars); return; }
        if (head.Is("DECLARE")) { await DeclareAsync(toks, vars); return; }
        if (head.Is("PRINT"))
        {
            var value = await EvalAsync(toks.GetRange(1, toks.Count - 1), vars);
            w.Message(false, 0, 1, 0, value == null ? "" : TdsTypes.Text(value));
            return;
        }
        // Both always end the batch with an error. RAISERROR of severity 10 or less, which SQL
        // Server only sends as a message, throws here too. RAISERROR always uses number 50000,
        // even when it is given a message id, and %-style arguments are not put into its text. A
        // THROW without arguments, which SQL Server uses to rethrow inside CATCH, gives 50000 with
        // an empty message.
        if (head.Is("RAISERROR") || head.Is("THROW"))
        {
            var args = toks.Skip(1).Where(t => t.Kind is TokKind.String or TokKind.Number).ToList();
            string message = args.FirstOrDefault(t => t.Kind == TokKind.String)?.Value ?? "";
            throw new SqlError(head.Is("THROW") && args.Count > 0 ? int.Parse(args[0].Value, CultureInfo.InvariantCulture) : 50000, message);
        }
        if (head.IsAny("BEGIN", "COMMIT", "ROLLBACK", "SAVE") && (toks.Count == 1 || toks[1].IsAny("TRAN", "TRANSACTION", "WORK") || !head.Is("BEGIN")))
        {
            if (head.Is("BEGIN")) await BeginAsync(w);
            else if (head.Is("COMMIT")) await CommitAsync(w);
            else if (head.Is("ROLLBACK")) await RollbackAsync(w);
            else await Pg("SAVEPOINT " + Translator.Quote(toks[^1].Value));
            _rowCount = 0;
            return;
        }
        if (head.IsAny("EXEC", "EXECUTE")) { await ExecAsync(toks, vars, w, inProc); return; }
        if (head.Is("CREATE") && toks.Count > 2 && toks[1].Is("DATABASE"))
        {
            if (_tx != null) throw new SqlError(226, "CREATE DATABASE statement not allowed within multi-statement transaction.", 6);
            string name = toks[2].Value;
            var exists = await PgAsync($"SELECT 1 FROM pg_database WHERE datname = {Translator.Literal(name.ToLowerInvariant())}", true);
            if (exists.Data.Count > 0) throw new SqlError(1801, $"Database '{name}' already exists. Choose a different database name.", 3);
            await Pg($"CREATE DATABASE {Translator.Quote(name)} TEMPLATE template1");
            w.Done(done, (ushort)(Tds.DoneMore | inTx()), Tds.CmdCreate, 0);
            return;
        }
        // SQL Server fails when the database does not exist or is still in use; this stub drops it
        // with IF EXISTS and forces other connections off.
        if (head.Is("DROP") && toks.Count > 2 && toks[1].Is("DATABASE"))
        {
            string name = toks[^1].Value;
            await Pg($"DROP DATABASE IF EXISTS {Translator.Quote(name)} WITH (FORCE)");
            Spellings.TryRemove(name.ToLowerInvariant(), out _);
            w.Done(done, (ushort)(Tds.DoneMore | inTx()), Tds.CmdDrop, 0);
            return;
        }
        if (head.Is("USE"))
        {
            string name = toks[1].Value;
            var pg = new NpgsqlConnection(_options.PgConnectionString(name.ToLowerInvariant()));
            try
            {
                await pg.OpenAsync();
            }
            catch (PostgresException e) when (e.SqlState == "3D000")
            {
                await pg.DisposeAsync();
                throw new SqlError(911, $"Database '{name}' does not exist. Make sure that the name is entered correctly.");
            }
            // An open transaction is rolled back before the switch, whereas SQL Server keeps it
            // open across USE.
            if (_tx != null) await RollbackAsync(w);
            await _pg.DisposeAsync();
            _pg = pg;
            w.EnvChange(1, name, _database);
            _database = name;
            await LoadNamesAsync();
            _rowCount = 0;
            return;
        }
        if (head.Is("SELECT") && toks.Count > 2 && toks[1].Kind == TokKind.Var && !toks[1].Value.StartsWith("@@") && toks[2].Text == "=")
        {
            await SelectAssignAsync(toks, vars);
            return;
        }

        var tr = NewTranslator(vars).Translate(toks);
        if (tr.Sql.Length == 0) return;
        var rows = await PgAsync(tr.Sql, tr.ReturnsRows || tr.CountRow);
        if (tr.Spellings.Count > 0) await RecordSpellingsAsync(tr.Spellings);
        ushort status = (ushort)(Tds.DoneMore | inTx());
        if (tr.ReturnsRows)
        {
            WriteRows(w, rows, tr.ColumnNames, toks);
            _rowCount = rows.Data.Count;
            w.Done(done, (ushort)(status | (_noCount ? 0 : Tds.DoneCount)), tr.Command, rows.Data.Count);
            return;
        }
        _rowCount = tr.CountRow ? Convert.ToInt64(rows.Data[0][0], CultureInfo.InvariantCulture) : tr.Counts ? rows.Affected : 0;
        w.Done(done, (ushort)(status | (tr.Counts && !_noCount ? Tds.DoneCount : 0)), tr.Command, tr.Counts ? _rowCount : 0);
    }

    /// <summary>COLMETADATA and ROW tokens, with names as the statement (or the DDL before it) spelled them.</summary>
    private void WriteRows(TokenWriter w, Rows rows, string[]? names, List<Tok> toks)
    {
        var spelled = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var t in toks)
            if (t.IsName && !spelled.ContainsKey(t.Value)) spelled[t.Value] = t.Value;
        w.Byte(Tds.TokColMetadata);
        w.UShort(rows.Columns.Count);
        for (int i = 0; i < rows.Columns.Count; i++)
        {
            var (pgName, type) = rows.Columns[i];
            string name = names != null && i < names.Length && names[i].Length > 0 ? names[i]
                : pgName == "?column?" ? ""
                : spelled.TryGetValue(pgName, out var s) ? s
                : _names.TryGetValue(pgName, out var n) ? n : pgName;
            w.UInt(0);
            w.UShort(0x0001 | 0x0008);
            TdsTypes.WriteTypeInfo(w, type);
            w.BVarChar(name);
        }
        foreach (var row in rows.Data)
        {
            w.Byte(Tds.TokRow);
            for (int i = 0; i < row.Length; i++) TdsTypes.WriteValue(w, rows.Columns[i].Type, row[i]);
        }
    }

    private async Task RecordSpellingsAsync(IEnumerable<string> names)
    {
        var fresh = names.Where(n => n.Length > 0 && n.ToLowerInvariant() != n && !_names.ContainsKey(n.ToLowerInvariant()))
            .DistinctBy(n => n.ToLowerInvariant(), StringComparer.Ordinal).ToList();
        if (fresh.Count == 0) return;
        string values = string.Join(", ", fresh.Select(n => $"({Translator.Literal(n.ToLowerInvariant().Length > 63 ? n.ToLowerInvariant()[..63] : n.ToLowerInvariant())}, {Translator.Literal(n)})"));
        await Pg($"INSERT INTO tsql.names (lname, name) VALUES {values} ON CONFLICT DO NOTHING");
        foreach (var n in fresh)
        {
            string lname = n.ToLowerInvariant();
            _names.TryAdd(lname.Length > 63 ? lname[..63] : lname, n);
        }
    }

    // ---------------------------------------------------------------- SET, DECLARE, variables

    private async Task SetAsync(List<Tok> toks, Dictionary<string, Variable> vars)
    {
        if (toks.Count > 2 && toks[1].Kind == TokKind.Var)
        {
            string name = toks[1].Value;
            if (!vars.TryGetValue(name, out var v)) throw SqlError.MustDeclare(name);
            var expr = toks.GetRange(3, toks.Count - 3);
            string op = toks[2].Text;
            if (op != "=") expr = [toks[1], new Tok(TokKind.Op, op[..^1], op[..^1]), new Tok(TokKind.LParen, "(", "("), .. expr, new Tok(TokKind.RParen, ")", ")")];
            vars[name] = v with { Value = await EvalToValueAsync(expr, vars, v.PgType) };
            _rowCount = 0;
            return;
        }
        if (toks.Count > 2 && toks[1].Is("NOCOUNT")) _noCount = toks[2].Is("ON");
        // Other SET options (XACT_ABORT, ANSI_*, isolation level, FMTONLY...) change nothing here.
        _rowCount = 0;
    }

    private async Task DeclareAsync(List<Tok> toks, Dictionary<string, Variable> vars)
    {
        int pos = 1;
        while (pos < toks.Count)
        {
            string name = toks[pos++].Value;
            if (toks[pos].Is("AS")) pos++;
            int typeStart = pos++;
            if (pos < toks.Count && toks[pos].Kind == TokKind.LParen)
                while (toks[pos++].Kind != TokKind.RParen) { }
            var args = toks.GetRange(typeStart + 1, pos - typeStart - 1)
                .Where(t => t.Kind is TokKind.Number or TokKind.Word).Select(t => t.Value.ToLowerInvariant()).ToList();
            var (pgType, isString) = Translator.MapType(toks[typeStart].Value.ToLowerInvariant(), args);
            var value = new SqlValue("NULL", isString);
            if (pos < toks.Count && toks[pos].Text == "=")
            {
                int depth = 0, end = pos + 1;
                while (end < toks.Count && !(depth == 0 && toks[end].Kind == TokKind.Comma))
                {
                    if (toks[end].Kind == TokKind.LParen) depth++;
                    else if (toks[end].Kind == TokKind.RParen) depth--;
                    end++;
                }
                value = await EvalToValueAsync(toks.GetRange(pos + 1, end - pos - 1), vars, pgType);
                pos = end;
            }
            vars[name] = new Variable(value, pgType);
            if (pos < toks.Count && toks[pos].Kind == TokKind.Comma) pos++;
        }
    }

    /// <summary>SELECT @a = x, @b = y [FROM ...]: the last row's values go into the variables.</summary>
    private async Task SelectAssignAsync(List<Tok> toks, Dictionary<string, Variable> vars)
    {
        var targets = new List<string>();
        var rewritten = new List<Tok> { toks[0] };
        int depth = 0;
        for (int i = 1; i < toks.Count; i++)
        {
            var t = toks[i];
            bool itemStart = depth == 0 && (i == 1 || toks[i - 1].Kind == TokKind.Comma);
            if (itemStart && t.Kind == TokKind.Var && i + 1 < toks.Count && toks[i + 1].Text == "=")
            {
                targets.Add(t.Value);
                i++;
                continue;
            }
            if (t.Kind == TokKind.LParen) depth++;
            else if (t.Kind == TokKind.RParen) depth--;
            rewritten.Add(t);
        }
        var tr = NewTranslator(vars).Translate(rewritten);
        var rows = await PgAsync(tr.Sql, true);
        _rowCount = rows.Data.Count;
        if (rows.Data.Count == 0) return;
        var last = rows.Data[^1];
        for (int i = 0; i < targets.Count; i++)
        {
            if (!vars.TryGetValue(targets[i], out var v)) throw SqlError.MustDeclare(targets[i]);
            vars[targets[i]] = v with { Value = FromClr(last[i], v.Value.IsString) };
        }
    }

    private async Task<object?> EvalAsync(List<Tok> expr, Dictionary<string, Variable> vars, string? pgType = null)
    {
        if (expr.Count == 1 && expr[0].Kind == TokKind.String && pgType == null) return expr[0].Value;
        if (expr.Count == 1 && expr[0].Kind == TokKind.Var && vars.TryGetValue(expr[0].Value, out var v) && pgType == null)
            return v.Value.Raw;
        string sql = NewTranslator(vars).Expression(expr);
        var rows = await PgAsync(pgType == null ? $"SELECT {sql}" : $"SELECT CAST(({sql}) AS {pgType})", true);
        return rows.Data[0][0];
    }

    private async Task<SqlValue> EvalToValueAsync(List<Tok> expr, Dictionary<string, Variable> vars, string? pgType)
    {
        bool isString = pgType == null ? expr.Count == 1 && expr[0].Kind == TokKind.String
            : pgType.StartsWith("varchar", StringComparison.Ordinal) || pgType == "text";
        return FromClr(await EvalAsync(expr, vars, pgType), isString);
    }

    private static SqlValue FromClr(object? v, bool isString) => v switch
    {
        null => new SqlValue("NULL", isString),
        string s => new SqlValue(Translator.Literal(s), true, s),
        short or int => new SqlValue(Convert.ToInt64(v, CultureInfo.InvariantCulture) is var l && l < 0 ? $"({l})" : v.ToString()!, false, Convert.ToInt64(v, CultureInfo.InvariantCulture)),
        long l => TdsTypes.ToSql(l, TdsType.Int(8)),
        _ => TdsTypes.ToSql(v, new TdsType()),
    };

    // ---------------------------------------------------------------- EXEC

    private async Task ExecAsync(List<Tok> toks, Dictionary<string, Variable> vars, TokenWriter w, bool inProc)
    {
        // EXEC (string expression): dynamic SQL in its own scope.
        if (toks[1].Kind == TokKind.LParen)
        {
            var text = await EvalAsync(toks.GetRange(2, toks.Count - 3), vars);
            await RunBatchAsync(TdsTypes.Text(text!), new(StringComparer.OrdinalIgnoreCase), w, inProc);
            return;
        }
        int pos = 1;
        string? resultVar = null;
        if (toks[pos].Kind == TokKind.Var && toks[pos + 1].Text == "=") { resultVar = toks[pos].Value; pos += 2; }
        int nameStart = pos;
        while (pos < toks.Count && (toks[pos].IsName || toks[pos].Kind == TokKind.Dot)) pos++;
        string proc = toks[pos - 1].Value.ToLowerInvariant();
        // Arguments: positional or @name = value, each a literal, a variable or an expression.
        var args = new List<(string? Name, List<Tok> Expr)>();
        int depth = 0, start = pos;
        for (int i = pos; i <= toks.Count; i++)
        {
            if (i < toks.Count && toks[i].Kind == TokKind.LParen) depth++;
            else if (i < toks.Count && toks[i].Kind == TokKind.RParen) depth--;
            else if (i == toks.Count || depth == 0 && toks[i].Kind == TokKind.Comma)
            {
                if (i > start)
                {
                    var part = toks.GetRange(start, i - start);
                    if (part.Count > 0 && part[^1].IsAny("OUTPUT", "OUT")) part.RemoveAt(part.Count - 1);
                    if (part.Count > 2 && part[0].Kind == TokKind.Var && part[1].Text == "=")
                        args.Add((part[0].Value, part.GetRange(2, part.Count - 2)));
                    else args.Add((null, part));
                }
                start = i + 1;
            }
        }
        switch (proc)
        {
            case "sp_executesql":
            {
                string stmt = TdsTypes.Text((await EvalAsync(args[0].Expr, vars))!);
                // The second argument, the parameter definition string, is never read, so each
                // named argument becomes an untyped variable. OUTPUT parameters are not copied
                // back to the caller as they are in SQL Server.
                var inner = new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);
                foreach (var (name, expr) in args.Skip(2))
                    if (name != null) inner[name] = new Variable(FromClr(await EvalAsync(expr, vars), false), null);
                await RunBatchAsync(stmt, inner, w, true);
                break;
            }
            case "sp_addextendedproperty":
            case "sp_updateextendedproperty":
            case "sp_dropextendedproperty":
            {
                var values = new List<string?>();
                foreach (var (_, expr) in args) values.Add(await EvalAsync(expr, vars) is { } o ? TdsTypes.Text(o) : null);
                await ExtendedPropertyAsync(proc, values);
                break;
            }
            // These take and release no lock, whereas SQL Server grants a real application lock.
            // An EXEC @r = on them still sets @r to 0 below.
            case "sp_getapplock":
            case "sp_releaseapplock":
                break;
            // Any other procedure fails with error 2812, including user-defined ones that SQL
            // Server would run.
            default:
                throw new SqlError(2812, $"Could not find stored procedure '{string.Concat(toks.GetRange(nameStart, pos - nameStart).Select(t => t.Value))}'.", 62);
        }
        if (resultVar != null && vars.TryGetValue(resultVar, out var rv)) vars[resultVar] = rv with { Value = new SqlValue("0", false, 0L) };
        _rowCount = 0;
    }

    /// <summary>MS_Description extended properties, kept as PostgreSQL comments.</summary>
    private async Task ExtendedPropertyAsync(string proc, List<string?> a)
    {
        string? name = a.ElementAtOrDefault(0);
        bool drop = proc == "sp_dropextendedproperty";
        string? text = drop ? null : a.ElementAtOrDefault(1);
        var levels = a.Skip(drop ? 1 : 2).ToList();
        // Only MS_Description on a schema, table or column is kept. SQL Server accepts any
        // property name and other object levels.
        if (!"MS_Description".Equals(name, StringComparison.OrdinalIgnoreCase))
            throw SqlError.Unsupported("extended properties other than MS_Description");
        string? schema = null, table = null, column = null;
        for (int i = 0; i + 1 < levels.Count; i += 2)
        {
            switch (levels[i]?.ToUpperInvariant())
            {
                case "SCHEMA": schema = levels[i + 1]; break;
                case "TABLE": table = levels[i + 1]; break;
                case "COLUMN": column = levels[i + 1]; break;
                case null: break;
                default: throw SqlError.Unsupported("extended property level " + levels[i]);
            }
        }
        if (schema == null) throw SqlError.Unsupported("database-level extended properties");
        string target = table == null ? "SCHEMA " + Translator.Quote(schema)
            : column == null ? $"TABLE {Translator.Quote(schema)}.{Translator.Quote(table)}"
            : $"COLUMN {Translator.Quote(schema)}.{Translator.Quote(table)}.{Translator.Quote(column)}";
        string objectName = string.Join(".", new[] { schema, table, column }.Where(x => x != null));
        string exists = table == null
            ? $"SELECT 1 FROM pg_description d JOIN pg_namespace n ON d.classoid = 'pg_namespace'::regclass AND d.objoid = n.oid WHERE n.nspname = {Translator.Literal(schema.ToLowerInvariant())}"
            : $"SELECT 1 FROM pg_description d WHERE d.classoid = 'pg_class'::regclass AND d.objoid = tsql.object_id({Translator.Literal(schema + "." + table)})::oid " +
              $"AND d.objsubid = COALESCE((SELECT attnum FROM pg_attribute WHERE attrelid = d.objoid AND attname = {Translator.Literal((column ?? "").ToLowerInvariant())}), 0)";
        bool has = (await PgAsync(exists, true)).Data.Count > 0;
        if (proc == "sp_addextendedproperty" && has)
            throw new SqlError(15233, $"Property cannot be added. Property 'MS_Description' already exists for '{objectName}'.");
        if (proc != "sp_addextendedproperty" && !has)
            throw new SqlError(15217, $"Property cannot be updated or deleted. Property 'MS_Description' does not exist for '{objectName}'.");
        await Pg($"COMMENT ON {target} IS {(text == null ? "NULL" : Translator.Literal(text))}");
    }
}
