// SQL Server stand-in over PostgreSQL, for development and tests only: rewrites each T-SQL
// statement as PostgreSQL.
using System.Globalization;
using System.Text;

namespace SqlServerStandIn;

/// <summary>A value a variable or parameter stands for, written as a PostgreSQL literal.</summary>
public sealed record SqlValue(string Literal, bool IsString, object? Raw = null)
{
    public static readonly SqlValue Null = new("NULL", false);
}

/// <summary>What one T-SQL statement becomes.</summary>
public sealed class Translation
{
    public string Sql = "";
    /// <summary>The statement returns a result set (a SELECT, or DML with OUTPUT).</summary>
    public bool ReturnsRows;
    /// <summary>The PostgreSQL statement returns one row holding the affected-row count (MERGE).</summary>
    public bool CountRow;
    /// <summary>Result column names as SQL Server would give them, where PostgreSQL's would differ.</summary>
    public string[]? ColumnNames;
    /// <summary>TDS CurCmd for the DONE token.</summary>
    public ushort Command = Tds.CmdSelect;
    /// <summary>DML whose count SQL Server reports.</summary>
    public bool Counts;
    /// <summary>Names a DDL statement spelled, to keep their case.</summary>
    public List<string> Spellings = [];
}

/// <summary>
/// Rewrites T-SQL statements into PostgreSQL: names, literals, variables and functions inside
/// expressions, and the statement forms PostgreSQL spells differently (UPDATE/DELETE with FROM,
/// INSERT ... OUTPUT, MERGE with OUTPUT, TOP, CROSS APPLY, CREATE TABLE and index DDL).
/// </summary>
public sealed class Translator
{
    private readonly Func<string, SqlValue?> _lookup;
    private List<Tok> _t = [];

    public Translator(Func<string, SqlValue?> lookup) => _lookup = lookup;

    /// <summary>Throws <see cref="SqlError"/> for what the stand-in does not support.</summary>
    public Translation Translate(List<Tok> toks)
    {
        _t = toks;
        int end = toks.Count;
        // OPTION (...) query hints: PostgreSQL plans on its own.
        int opt = FindTop(0, end, t => t.Is("OPTION"));
        if (opt >= 0 && opt + 1 < end && toks[opt + 1].Kind == TokKind.LParen) end = opt;
        var head = toks[0];
        if (head.Is("WITH")) return TranslateWith(end);
        if (head.Is("SELECT")) return new Translation { Sql = Render(0, end), ReturnsRows = true, Command = Tds.CmdSelect };
        if (head.Is("INSERT")) return TranslateInsert(0, end, "");
        if (head.Is("UPDATE")) return TranslateUpdate(0, end, "");
        if (head.Is("DELETE")) return TranslateDelete(0, end, "");
        if (head.Is("MERGE")) return TranslateMerge(0, end);
        if (head.Is("CREATE")) return TranslateCreate(end);
        if (head.Is("ALTER") && toks.Count > 1 && toks[1].Is("TABLE")) return TranslateAlterTable(end);
        if (head.Is("DROP")) return TranslateDrop(end);
        // TRUNCATE is passed through as is. PostgreSQL's TRUNCATE lets identity columns keep
        // counting unless RESTART IDENTITY is given, whereas SQL Server's TRUNCATE TABLE resets
        // the identity to its seed.
        if (head.Is("TRUNCATE")) return new Translation { Sql = Render(0, end), Command = Tds.CmdDelete };
        throw SqlError.Syntax(head.Text);
    }

    /// <summary>An expression on its own, as PostgreSQL text (IF conditions, SET @v = ...).</summary>
    public string Expression(List<Tok> toks)
    {
        _t = toks;
        return Render(0, toks.Count);
    }

    // ---------------------------------------------------------------- statements

    private Translation TranslateWith(int end)
    {
        // WITH name [(cols)] AS (body) [, ...] then the statement they serve.
        int pos = 1;
        var ctes = new StringBuilder();
        bool recursive = false;
        while (pos < end)
        {
            string name = _t[pos].Value;
            int nameAt = pos++;
            if (_t[pos].Kind == TokKind.LParen) pos = Match(pos) + 1;
            if (!_t[pos].Is("AS")) throw SqlError.Syntax(_t[pos].Text);
            int open = pos + 1, close = Match(open);
            for (int i = open + 1; i < close; i++)
                if (_t[i].IsName && _t[i].Value.Equals(name, StringComparison.OrdinalIgnoreCase)) recursive = true;
            if (ctes.Length > 0) ctes.Append(", ");
            ctes.Append(Render(nameAt, open)).Append(" (").Append(Render(open + 1, close)).Append(')');
            pos = close + 1;
            if (pos < end && _t[pos].Kind == TokKind.Comma) { pos++; continue; }
            break;
        }
        string prefix = "WITH " + (recursive ? "RECURSIVE " : "") + ctes + " ";
        var head = _t[pos];
        if (head.Is("SELECT")) return new Translation { Sql = prefix + Render(pos, end), ReturnsRows = true };
        if (head.Is("INSERT")) return TranslateInsert(pos, end, prefix);
        if (head.Is("UPDATE")) return TranslateUpdate(pos, end, prefix);
        if (head.Is("DELETE")) return TranslateDelete(pos, end, prefix);
        throw SqlError.Syntax(head.Text);
    }

    private Translation TranslateInsert(int start, int end, string prefix)
    {
        int pos = start + 1;
        if (_t[pos].Is("INTO")) pos++;
        int target = pos;
        pos = SkipName(pos);
        var sb = new StringBuilder(prefix).Append("INSERT INTO ").Append(Render(target, pos));
        if (pos < end && _t[pos].Kind == TokKind.LParen)
        {
            int close = Match(pos);
            sb.Append(' ').Append(Render(pos, close + 1));
            pos = close + 1;
        }
        string? returning = null;
        string[]? names = null;
        if (pos < end && _t[pos].Is("OUTPUT"))
        {
            int outEnd = FindTop(pos + 1, end, t => t.IsAny("VALUES", "SELECT", "DEFAULT", "EXEC", "EXECUTE", "WITH"));
            (returning, names) = Output(pos + 1, outEnd, null, null);
            pos = outEnd;
        }
        sb.Append(' ').Append(Render(pos, end));
        if (returning != null) sb.Append(" RETURNING ").Append(returning);
        return new Translation
        {
            Sql = sb.ToString(), ReturnsRows = returning != null, ColumnNames = names,
            Command = Tds.CmdInsert, Counts = true,
        };
    }

    private Translation TranslateUpdate(int start, int end, string prefix)
    {
        int pos = start + 1;
        if (_t[pos].Is("TOP")) throw SqlError.Unsupported("UPDATE TOP");
        int target = pos;
        pos = SkipName(pos);
        if (pos < end && _t[pos].Is("WITH") && pos + 1 < end && _t[pos + 1].Kind == TokKind.LParen) pos = Match(pos + 1) + 1;
        if (!_t[pos].Is("SET")) throw SqlError.Syntax(_t[pos].Text);
        int setStart = pos + 1;
        int from = FindTop(setStart, end, t => t.Is("FROM"));
        int where = FindTop(setStart, end, t => t.Is("WHERE"));
        if (FindTop(setStart, end, t => t.Is("OUTPUT")) >= 0) throw SqlError.Unsupported("UPDATE ... OUTPUT");
        int setEnd = from >= 0 ? from : where >= 0 ? where : end;
        string sets = Assignments(setStart, setEnd);
        var sb = new StringBuilder(prefix).Append("UPDATE ");
        if (from < 0)
        {
            sb.Append(Render(target, SkipName(target))).Append(" SET ").Append(sets);
            if (where >= 0) sb.Append(' ').Append(Render(where, end));
        }
        else
        {
            int fromEnd = where >= 0 ? where : end;
            var (table, alias) = ResolveTarget(target, from + 1, fromEnd);
            sb.Append(table).Append(" AS __t SET ").Append(sets).Append(" FROM ").Append(Render(from + 1, fromEnd))
              .Append(" WHERE __t.ctid = ").Append(alias).Append(".ctid");
            if (where >= 0) sb.Append(" AND (").Append(Render(where + 1, end)).Append(')');
        }
        return new Translation { Sql = sb.ToString(), Command = Tds.CmdUpdate, Counts = true };
    }

    private Translation TranslateDelete(int start, int end, string prefix)
    {
        int pos = start + 1;
        if (_t[pos].Is("TOP")) throw SqlError.Unsupported("DELETE TOP");
        if (_t[pos].Is("FROM")) pos++;
        int target = pos;
        pos = SkipName(pos);
        int from = pos < end && _t[pos].Is("FROM") ? pos : -1;
        if (FindTop(pos, end, t => t.Is("OUTPUT")) >= 0) throw SqlError.Unsupported("DELETE ... OUTPUT");
        int where = FindTop(pos, end, t => t.Is("WHERE"));
        var sb = new StringBuilder(prefix).Append("DELETE FROM ");
        if (from < 0)
        {
            sb.Append(Render(target, end));
        }
        else
        {
            int fromEnd = where >= 0 ? where : end;
            var (table, alias) = ResolveTarget(target, from + 1, fromEnd);
            bool single = FindTop(from + 1, fromEnd, t => t.Kind == TokKind.Comma || t.IsAny("JOIN", "APPLY")) < 0;
            if (single)
            {
                sb.Append(table).Append(" AS ").Append(alias);
                if (where >= 0) sb.Append(' ').Append(Render(where, end));
            }
            else
            {
                sb.Append(table).Append(" AS __t USING ").Append(Render(from + 1, fromEnd))
                  .Append(" WHERE __t.ctid = ").Append(alias).Append(".ctid");
                if (where >= 0) sb.Append(" AND (").Append(Render(where + 1, end)).Append(')');
            }
        }
        return new Translation { Sql = sb.ToString(), Command = Tds.CmdDelete, Counts = true };
    }

    /// <summary>
    /// MERGE, run as one PostgreSQL statement of data-modifying CTEs: an UPDATE that self-joins the
    /// target to return the old values (deleted.*), an INSERT of the unmatched source rows (all
    /// judged against the table as it was before the statement), and their RETURNING rows as the
    /// OUTPUT, with $action. Without OUTPUT it returns the count of rows touched.
    /// </summary>
    private Translation TranslateMerge(int start, int end)
    {
        int pos = start + 1;
        if (_t[pos].Is("TOP")) throw SqlError.Unsupported("MERGE TOP");
        if (_t[pos].Is("INTO")) pos++;
        int targetAt = pos;
        pos = SkipName(pos);
        string table = Render(targetAt, pos);
        string alias = _t[pos - 1].Value;
        if (_t[pos].Is("WITH") && _t[pos + 1].Kind == TokKind.LParen) pos = Match(pos + 1) + 1;
        if (_t[pos].Is("AS")) pos++;
        if (!_t[pos].Is("USING")) { alias = _t[pos].Value; pos++; }
        alias = Quote(alias);
        if (!_t[pos].Is("USING")) throw SqlError.Syntax(_t[pos].Text);
        pos++;
        int srcStart = pos;
        pos = _t[pos].Kind == TokKind.LParen ? Match(pos) + 1 : SkipName(pos);
        string source = Render(srcStart, pos);
        if (_t[pos].Is("AS")) pos++;
        string srcAlias = Quote(_t[pos].Value);
        pos++;
        if (_t[pos].Kind == TokKind.LParen) pos = Match(pos) + 1; // column aliases are not used here
        if (!_t[pos].Is("ON")) throw SqlError.Syntax(_t[pos].Text);
        int onStart = pos + 1;
        int firstWhen = FindWhen(onStart, end);
        string on = Render(onStart, firstWhen);
        int outAt = FindTop(firstWhen, end, t => t.Is("OUTPUT"));
        int whenEnd = outAt >= 0 ? outAt : end;

        var ctes = new List<string>();
        string? outUpd = null, outIns = null;
        string[]? names = null;
        if (outAt >= 0)
        {
            (outUpd, names) = Output(outAt + 1, end, alias, "__old", "'UPDATE'");
            outIns = Output(outAt + 1, end, alias, null, "'INSERT'").Sql;
        }
        // WHEN clauses.
        int w = firstWhen;
        // Each WHEN clause becomes its own statement, judged only by the ON condition and its own
        // AND condition. So a row meeting two WHEN MATCHED clauses is not held to the first, as
        // SQL Server holds it. Nothing here raises SQL Server's error for a target row matched by
        // more than one source row.
        while (w >= 0 && w < whenEnd)
        {
            int next = FindWhen(w + 1, whenEnd);
            int clauseEnd = next >= 0 ? next : whenEnd;
            int p = w + 1;
            bool matched = true, bySource = false;
            if (_t[p].Is("NOT")) { matched = false; p++; }
            if (!_t[p].Is("MATCHED")) throw SqlError.Syntax(_t[p].Text);
            p++;
            if (_t[p].Is("BY"))
            {
                bySource = _t[p + 1].Is("SOURCE");
                p += 2;
            }
            if (bySource) throw SqlError.Unsupported("MERGE ... WHEN NOT MATCHED BY SOURCE");
            string? extra = null;
            int then = FindTop(p, clauseEnd, t => t.Is("THEN"));
            if (_t[p].Is("AND")) extra = Render(p + 1, then);
            p = then + 1;
            if (matched && _t[p].Is("UPDATE"))
            {
                string sets = Assignments(p + 2, clauseEnd);
                ctes.Add($"UPDATE {table} AS {alias} SET {sets} FROM {source} AS {srcAlias}, {table} AS __old " +
                         $"WHERE ({on}){(extra != null ? $" AND ({extra})" : "")} AND __old.ctid = {alias}.ctid " +
                         $"RETURNING {outUpd ?? "1"}");
            }
            else if (matched && _t[p].Is("DELETE"))
            {
                if (outAt >= 0) throw SqlError.Unsupported("MERGE ... THEN DELETE with OUTPUT");
                ctes.Add($"DELETE FROM {table} AS {alias} USING {source} AS {srcAlias} " +
                         $"WHERE ({on}){(extra != null ? $" AND ({extra})" : "")} RETURNING 1");
            }
            else if (!matched && _t[p].Is("INSERT"))
            {
                p++;
                string cols = "";
                if (_t[p].Kind == TokKind.LParen)
                {
                    int close = Match(p);
                    cols = Render(p, close + 1);
                    p = close + 1;
                }
                if (!_t[p].Is("VALUES")) throw SqlError.Unsupported("MERGE ... INSERT without VALUES");
                int vOpen = p + 1, vClose = Match(vOpen);
                string values = Render(vOpen + 1, vClose);
                ctes.Add($"INSERT INTO {table} AS {alias} {cols} SELECT {values} FROM {source} AS {srcAlias} " +
                         $"WHERE NOT EXISTS (SELECT 1 FROM {table} AS {alias} WHERE {on})" +
                         $"{(extra != null ? $" AND ({extra})" : "")} RETURNING {outIns ?? "1"}");
            }
            else throw SqlError.Syntax(_t[p].Text);
            w = next;
        }
        var sb = new StringBuilder("WITH ");
        for (int i = 0; i < ctes.Count; i++)
            sb.Append(i > 0 ? ", " : "").Append($"__m{i} AS (").Append(ctes[i]).Append(')');
        string union = string.Join(" UNION ALL ", ctes.Select((_, i) => $"SELECT * FROM __m{i}"));
        if (outAt >= 0)
        {
            sb.Append(' ').Append(union);
            return new Translation { Sql = sb.ToString(), ReturnsRows = true, ColumnNames = names, Command = Tds.CmdMerge, Counts = true };
        }
        sb.Append(" SELECT CAST(count(*) AS integer) FROM (").Append(union).Append(") __n");
        return new Translation { Sql = sb.ToString(), CountRow = true, Command = Tds.CmdMerge, Counts = true };
    }

    /// <summary>An OUTPUT list: INSERTED.x as the row after, DELETED.x as <paramref name="deleted"/>.x (or NULL).</summary>
    private (string Sql, string[] Names) Output(int start, int end, string? into, string? deleted, string action = "'?'")
    {
        if (FindTop(start, end, t => t.Is("INTO")) >= 0) throw SqlError.Unsupported("OUTPUT ... INTO");
        var items = SplitTop(start, end);
        var sql = new List<string>();
        var names = new List<string>();
        foreach (var (s, e) in items)
        {
            int asAt = FindTop(s, e, t => t.Is("AS"));
            int exprEnd = asAt >= 0 ? asAt : e;
            string name = asAt >= 0 ? _t[asAt + 1].Value : _t[exprEnd - 1].Value;
            if (_t[s].Is("$action")) { sql.Add(action + "::varchar"); names.Add("$action"); continue; }
            var sb = new StringBuilder();
            for (int i = s; i < exprEnd; i++)
            {
                if (_t[i].IsName && i + 1 < exprEnd && _t[i + 1].Kind == TokKind.Dot
                    && (_t[i].Value.Equals("INSERTED", StringComparison.OrdinalIgnoreCase) || _t[i].Value.Equals("DELETED", StringComparison.OrdinalIgnoreCase)))
                {
                    bool isDeleted = _t[i].Value.Equals("DELETED", StringComparison.OrdinalIgnoreCase);
                    string col = Render(i + 2, i + 3);
                    sb.Append(isDeleted ? deleted == null ? "NULL" : $"{deleted}.{col}" : into == null ? col : $"{into}.{col}").Append(' ');
                    i += 2;
                    continue;
                }
                sb.Append(Render(i, i + 1)).Append(' ');
            }
            sql.Add(sb.ToString().Trim());
            names.Add(name == "*" ? "" : name);
        }
        return (string.Join(", ", sql), names.ToArray());
    }

    /// <summary>"a = x, t.b = y" as PostgreSQL SET assignments: unqualified targets, += spelled out.</summary>
    private string Assignments(int start, int end)
    {
        var parts = new List<string>();
        foreach (var (s, e) in SplitTop(start, end))
        {
            int eq = s;
            while (eq < e && _t[eq].Kind != TokKind.Op) eq++;
            if (eq >= e) throw SqlError.Syntax(_t[s].Text);
            string col = Render(eq - 1, eq);
            string op = _t[eq].Text;
            string value = Render(eq + 1, e);
            parts.Add(op == "=" ? $"{col} = {value}" : $"{col} = {col} {op[..^1]} ({value})");
        }
        return string.Join(", ", parts);
    }

    /// <summary>The table an UPDATE/DELETE alias names in its FROM list, and the alias to join on.</summary>
    private (string Table, string Alias) ResolveTarget(int target, int fromStart, int fromEnd)
    {
        int targetEnd = SkipName(target);
        string name = _t[targetEnd - 1].Value;
        for (int i = fromStart; i < fromEnd; i++)
        {
            if (!_t[i].IsName && _t[i].Kind != TokKind.Temp) continue;
            if (i > fromStart && _t[i - 1].Kind == TokKind.Dot) continue;
            int nameEnd = SkipName(i);
            int a = nameEnd;
            if (a < fromEnd && _t[a].Is("AS")) a++;
            bool hasAlias = a < fromEnd && _t[a].IsName && !IsClauseWord(_t[a]);
            string alias = hasAlias ? _t[a].Value : _t[nameEnd - 1].Value;
            if (alias.Equals(name, StringComparison.OrdinalIgnoreCase))
                return (Render(i, nameEnd), Quote(alias));
            i = nameEnd - 1;
        }
        if (targetEnd - target > 1 || _t[target].Kind == TokKind.Temp)
            return (Render(target, targetEnd), Render(targetEnd - 1, targetEnd));
        throw SqlError.Syntax(name);
    }

    private static bool IsClauseWord(Tok t) =>
        t.IsAny("JOIN", "INNER", "LEFT", "RIGHT", "FULL", "CROSS", "OUTER", "ON", "WHERE", "WITH", "GROUP", "ORDER", "OPTION", "SET", "UNION");

    private Translation TranslateCreate(int end)
    {
        int pos = 1;
        bool unique = false;
        // CLUSTERED and NONCLUSTERED are dropped, so a clustered index becomes an ordinary
        // PostgreSQL index. SQL Server stores a table's rows in its clustered index's key order.
        while (_t[pos].IsAny("UNIQUE", "CLUSTERED", "NONCLUSTERED"))
        {
            unique |= _t[pos].Is("UNIQUE");
            pos++;
        }
        var tr = new Translation { Command = Tds.CmdCreate };
        if (_t[pos].Is("TABLE")) return CreateTable(pos + 1, end, tr);
        if (_t[pos].Is("INDEX"))
        {
            // CREATE [UNIQUE] INDEX name ON table (cols) [INCLUDE (...)] [WHERE ...] [WITH (...)] [ON filegroup]
            int nameAt = pos + 1;
            int on = nameAt + 1;
            int tableEnd = SkipName(on + 1);
            int cols = tableEnd, colsEnd = Match(cols);
            var sb = new StringBuilder("CREATE ").Append(unique ? "UNIQUE " : "").Append("INDEX ")
                .Append(Render(nameAt, nameAt + 1)).Append(" ON ").Append(Render(on + 1, tableEnd))
                .Append(" (").Append(Render(cols + 1, colsEnd)).Append(')');
            int p = colsEnd + 1;
            // Index options in WITH (...) and an ON filegroup or partition scheme are read past
            // and dropped. SQL Server applies them when it builds the index.
            while (p < end)
            {
                if (_t[p].Is("INCLUDE")) { int c = Match(p + 1); sb.Append(" INCLUDE ").Append(Render(p + 1, c + 1)); p = c + 1; }
                else if (_t[p].Is("WHERE"))
                {
                    int stop = FindTop(p + 1, end, t => t.IsAny("WITH", "ON"));
                    if (stop < 0) stop = end;
                    sb.Append(' ').Append(Render(p, stop));
                    p = stop;
                }
                else if (_t[p].Is("WITH") && p + 1 < end && _t[p + 1].Kind == TokKind.LParen) p = Match(p + 1) + 1;
                else if (_t[p].Is("ON")) p = end;
                else throw SqlError.Syntax(_t[p].Text);
            }
            tr.Sql = sb.ToString();
            tr.Spellings.AddRange(Names(1, end));
            return tr;
        }
        if (_t[pos].Is("SCHEMA"))
        {
            // Only the schema name is kept. An AUTHORIZATION owner, or the statements SQL Server
            // lets CREATE SCHEMA carry, are not rendered.
            tr.Sql = "CREATE SCHEMA " + Render(pos + 1, pos + 2);
            tr.Spellings.AddRange(Names(pos + 1, pos + 2));
            return tr;
        }
        throw SqlError.Unsupported("CREATE " + _t[pos].Text);
    }

    private Translation CreateTable(int pos, int end, Translation tr)
    {
        int nameEnd = SkipName(pos);
        bool temp = _t[nameEnd - 1].Kind == TokKind.Temp;
        int open = nameEnd, close = Match(open);
        var sb = new StringBuilder(temp ? "CREATE TEMP TABLE " : "CREATE TABLE ").Append(Render(pos, nameEnd)).Append(" (");
        var elements = SplitTop(open + 1, close);
        for (int i = 0; i < elements.Count; i++)
        {
            if (i > 0) sb.Append(", ");
            sb.Append(TableElement(elements[i].Start, elements[i].End));
        }
        sb.Append(')');
        tr.Sql = sb.ToString();
        tr.Spellings.AddRange(Names(pos, close));
        return tr;
    }

    private static readonly string[] ConstraintWords = ["CONSTRAINT", "PRIMARY", "UNIQUE", "FOREIGN", "CHECK", "INDEX"];

    /// <summary>A column definition or table constraint of CREATE TABLE / ALTER TABLE ADD.</summary>
    private string TableElement(int s, int e)
    {
        if (_t[s].Kind == TokKind.Word && _t[s].IsAny(ConstraintWords))
        {
            if (_t[s].Is("INDEX")) throw SqlError.Unsupported("inline INDEX");
            return Constraint(s, e);
        }
        // name type [(n)] then options.
        var sb = new StringBuilder(Render(s, s + 1)).Append(' ');
        int p = s + 1;
        int typeEnd = p + 1;
        if (typeEnd < e && _t[typeEnd].Kind == TokKind.LParen) typeEnd = Match(typeEnd) + 1;
        var (type, isString) = MapType(p, typeEnd);
        sb.Append(type);
        if (isString) sb.Append(" COLLATE tsql.ci");
        p = typeEnd;
        while (p < e)
        {
            var t = _t[p];
            if (t.Is("IDENTITY"))
            {
                p++;
                string seed = "1", step = "1";
                if (p < e && _t[p].Kind == TokKind.LParen)
                {
                    int c = Match(p);
                    var args = SplitTop(p + 1, c);
                    seed = Render(args[0].Start, args[0].End);
                    step = Render(args[1].Start, args[1].End);
                    p = c + 1;
                }
                // Identity becomes GENERATED BY DEFAULT, so an INSERT may give the column an
                // explicit value at any time. SQL Server refuses one unless IDENTITY_INSERT is on
                // for the table.
                sb.Append(" GENERATED BY DEFAULT AS IDENTITY");
                if (seed != "1" || step != "1") sb.Append($" (START WITH {seed} INCREMENT BY {step})");
            }
            else if (t.IsAny("CLUSTERED", "NONCLUSTERED", "ROWGUIDCOL", "SPARSE")) p++;
            else if (t.Is("COLLATE")) p += 2;
            else if (t.Is("DEFAULT"))
            {
                int stop = p + 1;
                int depth = 0;
                while (stop < e)
                {
                    if (_t[stop].Kind == TokKind.LParen) depth++;
                    else if (_t[stop].Kind == TokKind.RParen) depth--;
                    else if (depth == 0 && _t[stop].IsAny("NOT", "NULL", "CONSTRAINT", "PRIMARY", "UNIQUE", "REFERENCES", "CHECK", "IDENTITY", "COLLATE", "FOREIGN", "WITH")) break;
                    stop++;
                }
                sb.Append(" DEFAULT ").Append(Render(p + 1, stop));
                p = stop;
            }
            else if (t.Is("PRIMARY") || t.Is("UNIQUE"))
            {
                sb.Append(t.Is("PRIMARY") ? " PRIMARY KEY" : " UNIQUE");
                p += t.Is("PRIMARY") ? 2 : 1;
            }
            else if (t.Is("CHECK") || t.Is("REFERENCES"))
            {
                int stop = p + 1;
                if (t.Is("REFERENCES")) stop = SkipName(stop);
                if (stop < e && _t[stop].Kind == TokKind.LParen) stop = Match(stop) + 1;
                while (stop < e && _t[stop].Is("ON")) stop += _t[stop + 2].IsAny("NO", "SET") ? 4 : 3;
                sb.Append(' ').Append(Render(p, stop));
                p = stop;
            }
            else if (t.Is("CONSTRAINT")) { sb.Append(' ').Append(Render(p, p + 2)); p += 2; }
            else if (t.Is("NOT") || t.Is("NULL")) { sb.Append(' ').Append(t.Text.ToUpperInvariant()); p++; }
            else throw SqlError.Syntax(t.Text);
        }
        return sb.ToString();
    }

    /// <summary>A table constraint, without CLUSTERED and the sort order SQL Server allows in keys.</summary>
    private string Constraint(int s, int e)
    {
        var sb = new StringBuilder();
        for (int p = s; p < e; p++)
        {
            var t = _t[p];
            if (t.IsAny("CLUSTERED", "NONCLUSTERED")) continue;
            if (t.Is("WITH") && p + 1 < e && _t[p + 1].Kind == TokKind.LParen) { p = Match(p + 1); continue; }
            if (t.Kind == TokKind.LParen && p > s && _t[p - 1].IsAny("KEY", "UNIQUE", "CLUSTERED", "NONCLUSTERED"))
            {
                int c = Match(p);
                var cols = SplitTop(p + 1, c).Select(r => Render(r.Start, r.Start + 1));
                sb.Append(" (").Append(string.Join(", ", cols)).Append(')');
                p = c;
                continue;
            }
            if (t.Kind == TokKind.LParen || t.Is("CHECK") && p + 1 < e)
            {
                int open = t.Kind == TokKind.LParen ? p : p + 1;
                int c = Match(open);
                sb.Append(' ').Append(Render(p, c + 1));
                p = c;
                continue;
            }
            int next = t.IsName ? SkipName(p) : p + 1;
            sb.Append(' ').Append(Render(p, next));
            p = next - 1;
        }
        return sb.ToString().Trim();
    }

    private Translation TranslateAlterTable(int end)
    {
        int nameEnd = SkipName(2);
        var tr = new Translation { Command = Tds.CmdAlter };
        string table = Render(2, nameEnd);
        int p = nameEnd;
        if (_t[p].Is("WITH") && _t[p + 1].IsAny("CHECK", "NOCHECK")) p += 2;
        // Enabling or disabling a constraint becomes an empty statement, so checking goes on
        // unchanged. SQL Server stops checking a constraint set to NOCHECK until it is checked
        // again.
        if (_t[p].IsAny("CHECK", "NOCHECK") && _t[p + 1].Is("CONSTRAINT")) { tr.Sql = ""; return tr; }
        tr.Spellings.AddRange(Names(2, end));
        if (_t[p].Is("ADD"))
        {
            var parts = SplitTop(p + 1, end).Select(r =>
                (_t[r.Start].IsAny(ConstraintWords) ? "ADD " : "ADD COLUMN ") + TableElement(r.Start, r.End));
            tr.Sql = $"ALTER TABLE {table} " + string.Join(", ", parts);
            return tr;
        }
        if (_t[p].Is("DROP"))
        {
            bool column = _t[p + 1].Is("COLUMN");
            int q = p + 2;
            if (_t[q].Is("IF") && _t[q + 1].Is("EXISTS")) q += 2;
            var names = SplitTop(q, end).Select(r => Render(r.Start, r.End));
            tr.Sql = $"ALTER TABLE {table} " + string.Join(", ", names.Select(n => (column ? "DROP COLUMN " : "DROP CONSTRAINT ") + n));
            return tr;
        }
        if (_t[p].Is("ALTER") && _t[p + 1].Is("COLUMN"))
        {
            string col = Render(p + 2, p + 3);
            int typeEnd = p + 4;
            if (typeEnd < end && _t[typeEnd].Kind == TokKind.LParen) typeEnd = Match(typeEnd) + 1;
            var (type, isString) = MapType(p + 3, typeEnd);
            var sql = $"ALTER TABLE {table} ALTER COLUMN {col} TYPE {type}{(isString ? " COLLATE tsql.ci" : "")}";
            if (typeEnd < end && _t[typeEnd].Is("NOT")) sql += $", ALTER COLUMN {col} SET NOT NULL";
            else if (typeEnd < end && _t[typeEnd].Is("NULL")) sql += $", ALTER COLUMN {col} DROP NOT NULL";
            tr.Sql = sql;
            return tr;
        }
        throw SqlError.Unsupported("ALTER TABLE " + _t[p].Text);
    }

    private Translation TranslateDrop(int end)
    {
        var tr = new Translation { Command = Tds.CmdDrop };
        if (_t[1].Is("INDEX"))
        {
            // DROP INDEX name ON table: PostgreSQL names the index in the table's schema.
            int on = FindTop(2, end, t => t.Is("ON"));
            if (on < 0) { tr.Sql = "DROP INDEX " + Render(2, end); return tr; }
            int tableEnd = SkipName(on + 1);
            string schema = tableEnd - (on + 1) >= 3 ? Render(on + 1, on + 2) + "." : "";
            tr.Sql = "DROP INDEX " + schema + Render(on - 1, on);
            return tr;
        }
        tr.Sql = Render(0, end);
        return tr;
    }

    // ---------------------------------------------------------------- types

    /// <summary>A SQL Server type (tokens from..to) as a PostgreSQL type; whether it holds text.</summary>
    private (string Type, bool IsString) MapType(int from, int to)
    {
        string name = _t[from].Value.ToLowerInvariant();
        var args = new List<string>();
        if (from + 1 < to && _t[from + 1].Kind == TokKind.LParen)
            args = SplitTop(from + 2, Match(from + 1)).Select(r => _t[r.Start].Value.ToLowerInvariant()).ToList();
        return MapType(name, args);
    }

    public static (string Type, bool IsString) MapType(string name, IReadOnlyList<string> args)
    {
        // A string type without a length gets 30 characters. That matches SQL Server inside CAST
        // and CONVERT, but SQL Server gives 1 in a column or variable declaration. char and nchar
        // also become varchar, so values are not padded with spaces to the declared length as SQL
        // Server pads them.
        string Len(string dflt) => args.Count == 0 ? $"varchar({dflt})" : args[0] == "max" ? "text" : $"varchar({args[0]})";
        // datetime2 and time keep microseconds and ignore a declared precision, against SQL
        // Server's default of 100 nanoseconds. float ignores a precision, which in SQL Server
        // makes float(24) a four-byte real. tinyint becomes smallint, which takes negatives and
        // values above 255. datetime keeps whole milliseconds rather than SQL Server's
        // 1/300-second steps, and smalldatetime keeps seconds that SQL Server rounds to the
        // minute. datetimeoffset becomes timestamptz, which keeps the instant but not the offset.
        // rowversion is a plain bytea that nothing fills, whereas SQL Server sets a new value on
        // each insert and update.
        return name switch
        {
            "int" or "integer" => ("integer", false),
            "bigint" => ("bigint", false),
            "smallint" or "tinyint" => ("smallint", false),
            "bit" => ("boolean", false),
            "decimal" or "numeric" => (args.Count == 0 ? "numeric(18,0)" : $"numeric({args[0]},{(args.Count > 1 ? args[1] : "0")})", false),
            "money" => ("numeric(19,4)", false),
            "smallmoney" => ("numeric(10,4)", false),
            "float" => ("double precision", false),
            "real" => ("real", false),
            "nvarchar" or "varchar" or "nchar" or "char" => (Len("30"), true),
            "sysname" => ("varchar(128)", true),
            "ntext" or "text" or "xml" => ("text", true),
            "date" => ("date", false),
            "datetime" => ("timestamp(3)", false),
            "smalldatetime" => ("timestamp(0)", false),
            "datetime2" => ("timestamp(6)", false),
            "datetimeoffset" => ("timestamptz", false),
            "time" => ("time", false),
            "uniqueidentifier" => ("uuid", false),
            "varbinary" or "binary" or "image" or "rowversion" or "timestamp" => ("bytea", false),
            _ => throw SqlError.Unsupported("type " + name),
        };
    }

    // ---------------------------------------------------------------- expressions

    private static readonly string[] TableHints =
        ["NOLOCK", "UPDLOCK", "ROWLOCK", "HOLDLOCK", "READPAST", "TABLOCK", "TABLOCKX", "XLOCK", "PAGLOCK", "READCOMMITTED", "SERIALIZABLE", "INDEX", "FORCESEEK"];

    /// <summary>Renders tokens [from, to) as PostgreSQL, rewriting what differs.</summary>
    private string Render(int from, int to)
    {
        var sb = new StringBuilder();
        string? limit = null;
        for (int i = from; i < to; i++)
        {
            var t = _t[i];
            string piece;
            if ((t.IsName || t.Kind == TokKind.Temp) && i + 1 < to && _t[i + 1].Kind == TokKind.Dot)
            {
                i = NameChain(sb, i, to);
                continue;
            }
            switch (t.Kind)
            {
                case TokKind.Word:
                    if (t.Is("SELECT") && i + 1 < to)
                    {
                        int j = i + 1;
                        if (_t[j].IsAny("DISTINCT", "ALL")) j++;
                        if (j < to && _t[j].Is("TOP"))
                        {
                            int k = j + 1;
                            if (_t[k].Kind == TokKind.LParen) { int c = Match(k); limit = Render(k + 1, c); k = c + 1; }
                            else { limit = Render(k, k + 1); k++; }
                            if (k < to && _t[k].Is("PERCENT")) throw SqlError.Unsupported("TOP PERCENT");
                            // WITH TIES is dropped and the count becomes a plain LIMIT, so rows
                            // tied with the last one on the ORDER BY are cut off. SQL Server
                            // returns them too.
                            if (k + 1 < to && _t[k].Is("WITH") && _t[k + 1].Is("TIES")) k += 2;
                            Append(sb, "SELECT" + (j > i + 1 ? " " + _t[i + 1].Text : ""));
                            i = k - 1;
                            continue;
                        }
                    }
                    if ((t.Is("CROSS") || t.Is("OUTER")) && i + 1 < to && _t[i + 1].Is("APPLY"))
                    {
                        bool outer = t.Is("OUTER");
                        Append(sb, outer ? "LEFT JOIN LATERAL" : "CROSS JOIN LATERAL");
                        int open = i + 2, close = Match(open);
                        Append(sb, "(" + Render(open + 1, close) + ")");
                        i = close;
                        if (i + 1 < to && _t[i + 1].Is("AS")) i++;
                        if (i + 1 < to && _t[i + 1].IsName && !IsClauseWord(_t[i + 1])) { Append(sb, Render(i + 1, i + 2)); i++; }
                        if (outer) Append(sb, "ON true");
                        continue;
                    }
                    // Table hints are dropped. NOLOCK no longer reads uncommitted rows, since
                    // PostgreSQL never does. UPDLOCK, HOLDLOCK and the like no longer hold locks
                    // to the end of the transaction as SQL Server does.
                    if (t.Is("WITH") && i + 1 < to && _t[i + 1].Kind == TokKind.LParen && i + 2 < to && _t[i + 2].IsAny(TableHints))
                    {
                        i = Match(i + 1);
                        continue;
                    }
                    if (i + 1 < to && _t[i + 1].Kind == TokKind.LParen && !IsKeywordBeforeParen(t))
                    {
                        int close = Match(i + 1);
                        piece = Function(t, i + 1, close, ref close, to);
                        Append(sb, piece);
                        i = close;
                        continue;
                    }
                    if (t.Value.StartsWith('$')) throw SqlError.Syntax(t.Text);
                    // The pattern passes through unchanged. SQL Server's [ ] character ranges in a
                    // LIKE pattern therefore reach PostgreSQL, whose LIKE knows only % and _ as
                    // wildcards and matches brackets as plain characters.
                    if (t.Is("LIKE") && i + 1 < to && (i + 2 >= to || _t[i + 2].Kind != TokKind.Op))
                    {
                        // LIKE ignores case as SQL Server's collation does; PostgreSQL's case-insensitive
                        // collation cannot match patterns, so the pattern takes the default one.
                        Append(sb, "ILIKE " + Render(i + 1, i + 2) + " COLLATE \"default\"");
                        i++;
                        continue;
                    }
                    else piece = t.Text;
                    break;
                case TokKind.Ident:
                    piece = Quote(t.Value);
                    break;
                case TokKind.Temp:
                    piece = Quote(t.Value);
                    break;
                case TokKind.String:
                    piece = Literal(t.Value);
                    break;
                case TokKind.Number:
                    piece = t.Text;
                    break;
                case TokKind.Binary:
                    piece = $"'\\x{t.Value}'::bytea";
                    break;
                case TokKind.Var:
                    piece = (_lookup(t.Value) ?? throw SqlError.MustDeclare(t.Value)).Literal;
                    break;
                case TokKind.Dot:
                    sb.Append('.');
                    continue;
                case TokKind.Op:
                    // + becomes || only when the token just before or after it is a string literal
                    // or a variable holding a string. Between two string columns or other
                    // expressions it stays +, which SQL Server reads as concatenation but
                    // PostgreSQL does not accept for text.
                    piece = t.Text switch
                    {
                        "+" when IsStringAt(i - 1) || IsStringAt(i + 1) => "||",
                        "!<" => ">=",
                        "!>" => "<=",
                        "==" => "=",
                        _ => t.Text,
                    };
                    break;
                case TokKind.LParen:
                {
                    int close = Match(i);
                    Append(sb, "(" + Render(i + 1, close) + ")");
                    i = close;
                    continue;
                }
                default:
                    piece = t.Text;
                    break;
            }
            Append(sb, piece);
        }
        if (limit != null) Append(sb, "LIMIT " + limit);
        return sb.ToString();
    }

    /// <summary>
    /// A dotted name from <paramref name="i"/>: a database part and empty parts (db..table) are
    /// dropped, a #temp table stands alone, INFORMATION_SCHEMA is the kit's tsql_is. Returns the
    /// index of its last token.
    /// </summary>
    private int NameChain(StringBuilder sb, int i, int to)
    {
        var parts = new List<Tok?>();
        int j = i;
        while (j < to)
        {
            if (_t[j].IsName || _t[j].Kind == TokKind.Temp) { parts.Add(_t[j]); j++; }
            else break;
            if (j < to && _t[j].Kind == TokKind.Dot)
            {
                j++;
                while (j < to && _t[j].Kind == TokKind.Dot) { parts.Add(null); j++; }
                if (j < to && _t[j].Kind == TokKind.Op && _t[j].Text == "*") { parts.Add(_t[j]); j++; break; }
            }
            else break;
        }
        var temp = parts.LastOrDefault(p => p?.Kind == TokKind.Temp);
        if (temp != null) parts = [temp];
        else if (parts.Count >= 3) parts.RemoveRange(0, parts.Count - 2);
        parts.RemoveAll(p => p == null);
        string Part(Tok p) => p.Kind == TokKind.Op ? "*"
            : p.Value.Equals("INFORMATION_SCHEMA", StringComparison.OrdinalIgnoreCase) ? "tsql_is"
            : p.Kind == TokKind.Word ? p.Text : Quote(p.Value);
        string text = string.Join(".", parts.Select(p => Part(p!)));
        if (j < to && _t[j].Kind == TokKind.LParen && parts.Count > 0)
        {
            int close = Match(j);
            text += "(" + Render(j + 1, close) + ")";
            j = close + 1;
        }
        Append(sb, text);
        return j - 1;
    }

    private static bool IsKeywordBeforeParen(Tok t) =>
        t.IsAny("IN", "EXISTS", "AS", "ON", "AND", "OR", "NOT", "SELECT", "FROM", "JOIN", "VALUES", "WHERE", "THEN", "ELSE",
            "WHEN", "OVER", "USING", "INTO", "TABLE", "KEY", "REFERENCES", "RETURNING", "UNION", "ALL", "ANY", "SOME",
            "CHECK", "DEFAULT", "INCLUDE", "BY", "IS", "RECURSIVE", "LATERAL", "CASE", "END", "WITH", "SET", "EXCEPT",
            "INTERSECT", "BETWEEN", "LIKE", "TOP", "OUTPUT", "UPDATE", "DELETE", "INSERT", "MERGE", "APPLY", "PARTITION",
            "DISTINCT", "UNIQUE", "EXEC", "EXECUTE");

    /// <summary>A function call: name at <paramref name="open"/>-1, arguments up to <paramref name="close"/>.</summary>
    private string Function(Tok name, int open, int close, ref int last, int to)
    {
        string inner() => Render(open + 1, close);
        var args = SplitTop(open + 1, close);
        string arg(int k) => Render(args[k].Start, args[k].End);
        switch (name.Value.ToUpperInvariant())
        {
            case "ISNULL":
                // COALESCE takes the common type of its arguments, while SQL Server's ISNULL
                // converts the result to the first argument's type. So ISNULL of a varchar(3)
                // column and 'long text' is cut to three characters there but not here.
                return $"COALESCE({inner()})";
            case "COUNT":
                if (close + 1 < to && _t[close + 1].Is("OVER"))
                {
                    int oc = Match(close + 2);
                    last = oc;
                    return $"CAST(count({inner()}) OVER {Render(close + 2, oc + 1)} AS integer)";
                }
                return $"CAST(count({inner()}) AS integer)";
            case "COUNT_BIG":
                return $"count({inner()})";
            case "LEN":
                return $"char_length(rtrim({inner()}))";
            case "IIF":
                return $"CASE WHEN {arg(0)} THEN {arg(1)} ELSE {arg(2)} END";
            case "CAST":
            case "TRY_CAST":
            {
                int asAt = FindTop(open + 1, close, t => t.Is("AS"));
                var (type, _) = MapType(asAt + 1, close);
                string value = Render(open + 1, asAt);
                return name.Value.Equals("CAST", StringComparison.OrdinalIgnoreCase)
                    ? $"CAST({value} AS {type})" : TryConvert(type, value, null);
            }
            case "CONVERT":
            case "TRY_CONVERT":
            {
                var (type, _) = MapType(args[0].Start, args[0].End);
                string value = arg(1);
                string? style = args.Count > 2 ? arg(2) : null;
                // CONVERT ignores its style argument, so the date and number formats a style
                // selects in SQL Server have no effect. Only TRY_CONVERT to date passes the style
                // on.
                return name.Value.Equals("CONVERT", StringComparison.OrdinalIgnoreCase)
                    ? $"CAST({value} AS {type})" : TryConvert(type, value, style);
            }
            case "CHARINDEX":
                return $"tsql.charindex({arg(0)}, {arg(1)})";
            case "SCOPE_IDENTITY":
                // lastval() gives the value most recently drawn from any sequence in the session,
                // wherever drawn, and raises an error when none has been drawn yet. SQL Server's
                // SCOPE_IDENTITY is limited to the current scope and gives NULL when nothing was
                // inserted there.
                return "lastval()";
            case "DATEADD":
                // Adding an interval to a date yields a timestamp in PostgreSQL. So DATEADD on a
                // date value returns a timestamp here, where SQL Server returns a date.
                return $"({arg(2)} + ({arg(1)}) * interval '1 {DatePart(args[0].Start)}')";
            case "DATEDIFF":
            {
                string part = DatePart(args[0].Start);
                // For hour, minute and second the result is the elapsed time in whole seconds,
                // whatever part was named: 10:59 to 11:01 gives 120 for hour. SQL Server counts
                // the boundaries of the named part crossed, which gives 1 there.
                return part switch
                {
                    "day" => $"(CAST({arg(2)} AS date) - CAST({arg(1)} AS date))",
                    "month" => $"((EXTRACT(year FROM {arg(2)}) - EXTRACT(year FROM {arg(1)})) * 12 + EXTRACT(month FROM {arg(2)}) - EXTRACT(month FROM {arg(1)}))::integer",
                    "year" => $"(EXTRACT(year FROM {arg(2)}) - EXTRACT(year FROM {arg(1)}))::integer",
                    _ => $"CAST(EXTRACT(epoch FROM ({arg(2)})::timestamp - ({arg(1)})::timestamp) AS integer)",
                };
            }
            case "YEAR": case "MONTH": case "DAY":
                return $"CAST(EXTRACT({name.Value.ToLowerInvariant()} FROM {inner()}) AS integer)";
            case "DATEFROMPARTS":
                return $"make_date({inner()})";
            case "EOMONTH":
                // A second argument, the months SQL Server adds before taking the month's end, is
                // ignored here.
                return $"CAST(date_trunc('month', {arg(0)}) + interval '1 month' - interval '1 day' AS date)";
            default:
                return (name.Kind == TokKind.Ident ? Quote(name.Value) : name.Text) + "(" + inner() + ")";
        }
    }

    private string DatePart(int at) => _t[at].Value.ToLowerInvariant() switch
    {
        "dd" or "d" or "day" => "day",
        "mm" or "m" or "month" => "month",
        "yy" or "yyyy" or "year" => "year",
        "hh" or "hour" => "hour",
        "mi" or "n" or "minute" => "minute",
        "ss" or "s" or "second" => "second",
        var p => throw SqlError.Unsupported("date part " + p),
    };

    private static string TryConvert(string type, string value, string? style)
    {
        if (type == "bigint") return $"tsql.try_bigint({value})";
        if (type == "integer" || type == "smallint") return $"tsql.try_int({value})";
        if (type.StartsWith("numeric(", StringComparison.Ordinal))
        {
            string ps = type[8..^1];
            return $"CAST(tsql.try_numeric({value}, {ps}) AS {type})";
        }
        if (type == "date") return style == null ? $"tsql.try_date({value})" : $"tsql.try_date({value}, {style})";
        // For any other target type, TRY_CAST and TRY_CONVERT become a plain CAST, which raises an
        // error on a value that will not convert. SQL Server returns NULL instead.
        return $"CAST({value} AS {type})";
    }

    private bool IsStringAt(int i)
    {
        if (i < 0 || i >= _t.Count) return false;
        var t = _t[i];
        if (t.Kind == TokKind.String) return true;
        if (t.Kind == TokKind.Var) return _lookup(t.Value)?.IsString == true;
        return false;
    }

    // ---------------------------------------------------------------- helpers

    /// <summary>Double-quoted lower-case name: how PostgreSQL holds an unquoted name.</summary>
    public static string Quote(string name) => "\"" + name.ToLowerInvariant().Replace("\"", "\"\"") + "\"";

    public static string Literal(string s) => "'" + s.Replace("'", "''") + "'";

    private static void Append(StringBuilder sb, string piece)
    {
        if (sb.Length > 0 && sb[^1] != '.' && sb[^1] != '(' && piece != ")" && piece != "," ) sb.Append(' ');
        sb.Append(piece);
    }

    /// <summary>Past a (possibly multi-part) name starting at <paramref name="pos"/>.</summary>
    private int SkipName(int pos)
    {
        pos++;
        while (pos < _t.Count && _t[pos].Kind == TokKind.Dot)
        {
            pos++;
            if (pos < _t.Count && _t[pos].Kind == TokKind.Dot) continue;
            pos++;
        }
        return pos;
    }

    private int Match(int open)
    {
        int depth = 0;
        for (int i = open; i < _t.Count; i++)
        {
            if (_t[i].Kind == TokKind.LParen) depth++;
            else if (_t[i].Kind == TokKind.RParen && --depth == 0) return i;
        }
        throw SqlError.Syntax("(");
    }

    private int FindTop(int from, int to, Func<Tok, bool> pred)
    {
        int depth = 0;
        for (int i = from; i < to; i++)
        {
            var t = _t[i];
            if (t.Kind == TokKind.LParen) depth++;
            else if (t.Kind == TokKind.RParen) depth--;
            else if (depth == 0 && pred(t)) return i;
        }
        return -1;
    }

    /// <summary>The next WHEN of a MERGE, past any CASE ... WHEN ... END.</summary>
    private int FindWhen(int from, int to)
    {
        int depth = 0, cases = 0;
        for (int i = from; i < to; i++)
        {
            var t = _t[i];
            if (t.Kind == TokKind.LParen) depth++;
            else if (t.Kind == TokKind.RParen) depth--;
            else if (depth == 0 && t.Is("CASE")) cases++;
            else if (depth == 0 && t.Is("END")) cases--;
            else if (depth == 0 && cases == 0 && t.Is("WHEN")) return i;
        }
        return -1;
    }

    private List<(int Start, int End)> SplitTop(int from, int to)
    {
        var parts = new List<(int, int)>();
        int depth = 0, start = from;
        for (int i = from; i < to; i++)
        {
            var t = _t[i];
            if (t.Kind == TokKind.LParen) depth++;
            else if (t.Kind == TokKind.RParen) depth--;
            else if (depth == 0 && t.Kind == TokKind.Comma) { parts.Add((start, i)); start = i + 1; }
        }
        if (to > start) parts.Add((start, to));
        return parts;
    }

    private static readonly HashSet<string> NotNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "CREATE", "TABLE", "INDEX", "UNIQUE", "CLUSTERED", "NONCLUSTERED", "ON", "NOT", "NULL", "PRIMARY", "KEY",
        "CONSTRAINT", "DEFAULT", "IDENTITY", "REFERENCES", "FOREIGN", "CHECK", "ASC", "DESC", "ALTER", "ADD",
        "COLUMN", "DROP", "WHERE", "IS", "AND", "OR", "IN", "INCLUDE", "WITH", "SCHEMA", "DELETE", "UPDATE",
        "CASCADE", "NO", "ACTION", "SET", "INT", "INTEGER", "BIGINT", "SMALLINT", "TINYINT", "BIT", "DECIMAL",
        "NUMERIC", "MONEY", "FLOAT", "REAL", "NVARCHAR", "VARCHAR", "NCHAR", "CHAR", "SYSNAME", "NTEXT", "TEXT",
        "DATE", "DATETIME", "DATETIME2", "DATETIMEOFFSET", "SMALLDATETIME", "TIME", "UNIQUEIDENTIFIER",
        "VARBINARY", "BINARY", "IMAGE", "MAX", "XML", "COLLATE", "ROWGUIDCOL",
    };

    /// <summary>The names a DDL statement spells (to keep their case).</summary>
    private IEnumerable<string> Names(int from, int to)
    {
        for (int i = from; i < to; i++)
        {
            var t = _t[i];
            if (t.Kind is TokKind.Ident or TokKind.Temp) yield return t.Value;
            else if (t.Kind == TokKind.Word && !NotNames.Contains(t.Value) && !(i + 1 < to && _t[i + 1].Kind == TokKind.LParen && i > from && _t[i - 1].Is("DEFAULT")))
                yield return t.Value;
        }
    }
}
