// SQL Server stand-in over PostgreSQL, for development and tests only: SqlBulkCopy's metadata query
// and bulk loads.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;

namespace SqlServerStandIn;

/// <summary>The table and columns an "insert bulk" statement announced for the rows that follow.</summary>
public sealed record BulkTarget(string Table, List<string> Columns);

public sealed partial class Session
{
    /// <summary>
    /// SqlBulkCopy's first query (@@TRANCOUNT, the destination's columns under FMTONLY, its
    /// collations and, from newer clients, its column aliases), answered from the catalog.
    /// </summary>
    private async Task BulkMetadataAsync(string text, TokenWriter w)
    {
        var m = Regex.Match(text, @"sp_tablecollations_\d+\s+N'((?:[^']|'')*)'", RegexOptions.IgnoreCase);
        if (!m.Success) throw SqlError.Unsupported("this bulk copy query");
        var parts = SplitName(m.Groups[1].Value.Replace("''", "'"));
        string table = parts[^1];
        // A name without a schema goes to dbo, not to the caller's default schema as in SQL
        // Server.
        string schema = parts.Count > 1 && parts[^2].Length > 0 ? parts[^2] : "dbo";
        string rel = table.StartsWith('#') ? "pg_temp." + Translator.Quote(table) : Translator.Quote(schema) + "." + Translator.Quote(table);
        var cols = await PgAsync(
            "SELECT a.attnum, a.attname, format_type(a.atttypid, a.atttypmod), a.attnotnull, a.attidentity <> '' " +
            $"FROM pg_attribute a WHERE a.attrelid = to_regclass({Translator.Literal(rel)}) AND a.attnum > 0 AND NOT a.attisdropped ORDER BY a.attnum", true);
        if (cols.Data.Count == 0) throw new SqlError(208, $"Invalid object name '{m.Groups[1].Value.Replace("''", "'")}'.");

        // 1: @@TRANCOUNT
        w.Byte(Tds.TokColMetadata);
        w.UShort(1);
        w.UInt(0); w.UShort(0x0001); TdsTypes.WriteTypeInfo(w, TdsType.Int(4)); w.BVarChar("");
        w.Byte(Tds.TokRow);
        TdsTypes.WriteValue(w, TdsType.Int(4), _tx != null ? 1L : 0L);
        w.Done(Tds.TokDone, Tds.DoneMore | Tds.DoneCount, Tds.CmdSelect, 1);

        // 2: the table's columns, no rows.
        var types = new List<TdsType>();
        w.Byte(Tds.TokColMetadata);
        w.UShort(cols.Data.Count);
        foreach (var c in cols.Data)
        {
            var type = TypeOf((string)c[2]!);
            if (type.Length == -1) type.Length = 0xFFFF;
            // SqlClient writes a bulk decimal as sign and 16 bytes whatever its precision: the
            // column says so with the longest decimal length.
            if (type.Type == Tds.DecimalN) type.Length = 17;
            // A NOT NULL integer or bit column has the fixed-length type, as SQL Server sends it.
            if ((bool)c[3]!)
                type = type.Type switch
                {
                    Tds.IntN => new TdsType { Type = type.Length switch { 2 => Tds.Int2, 4 => Tds.Int4, _ => Tds.Int8 }, Length = type.Length },
                    Tds.BitN => new TdsType { Type = Tds.Bit, Length = 1 },
                    _ => type,
                };
            types.Add(type);
            int flags = ((bool)c[3]! ? 0 : 0x0001) | 0x0008 | ((bool)c[4]! ? 0x0010 : 0);
            w.UInt(0);
            w.UShort(flags);
            TdsTypes.WriteTypeInfo(w, type);
            w.BVarChar(Spelled((string)c[1]!));
        }
        w.Done(Tds.TokDone, Tds.DoneMore, Tds.CmdSelect, 0);

        // 3: collations, one row per column.
        var nameType = TdsType.NVarChar(128);
        var binType = new TdsType { Type = Tds.BigVarBinary, Length = 5 };
        w.Byte(Tds.TokColMetadata);
        w.UShort(4);
        foreach (var (n, t) in new[] { ("colid", TdsType.Int(4)), ("name", nameType), ("tds_collation_100", binType), ("collation_name", nameType) })
        {
            w.UInt(0); w.UShort(0x0001); TdsTypes.WriteTypeInfo(w, t); w.BVarChar(n);
        }
        // Every string column reports the same fixed collation, whereas SQL Server sends each
        // column's own.
        for (int i = 0; i < cols.Data.Count; i++)
        {
            bool isString = types[i].Type == Tds.NVarChar;
            w.Byte(Tds.TokRow);
            TdsTypes.WriteValue(w, TdsType.Int(4), Convert.ToInt64(cols.Data[i][0], CultureInfo.InvariantCulture));
            TdsTypes.WriteValue(w, nameType, Spelled((string)cols.Data[i][1]!));
            TdsTypes.WriteValue(w, binType, isString ? Tds.Collation : null);
            TdsTypes.WriteValue(w, nameType, isString ? "SQL_Latin1_General_CP1_CI_AS" : null);
        }
        w.Done(Tds.TokDone, Tds.DoneMore | Tds.DoneCount, Tds.CmdSelect, cols.Data.Count);

        // 4: column aliases (graph tables only), none here.
        if (text.Contains("#Column_Aliases", StringComparison.OrdinalIgnoreCase))
        {
            w.Byte(Tds.TokColMetadata);
            w.UShort(2);
            foreach (var n in new[] { "Canonical_Column_Name", "Aliased_Column_Name" })
            {
                w.UInt(0); w.UShort(0x0001); TdsTypes.WriteTypeInfo(w, nameType); w.BVarChar(n);
            }
            w.Done(Tds.TokDone, Tds.DoneMore | Tds.DoneCount, Tds.CmdSelect, 0);
        }
        w.Done(Tds.TokDone, (ushort)(_tx != null ? Tds.DoneInXact : 0), 0, 0);
    }

    private string Spelled(string pgName) => _names.TryGetValue(pgName, out var n) ? n : pgName;

    /// <summary>"[a].[b]" or "a.b" into its unbracketed parts (empty parts kept).</summary>
    private static List<string> SplitName(string name)
    {
        var parts = new List<string>();
        var sb = new StringBuilder();
        for (int i = 0; i < name.Length; i++)
        {
            char c = name[i];
            if (c == '[')
            {
                for (i++; i < name.Length; i++)
                {
                    if (name[i] == ']')
                    {
                        if (i + 1 < name.Length && name[i + 1] == ']') { sb.Append(']'); i++; continue; }
                        break;
                    }
                    sb.Append(name[i]);
                }
            }
            else if (c == '.') { parts.Add(sb.ToString()); sb.Clear(); }
            else sb.Append(c);
        }
        parts.Add(sb.ToString());
        return parts;
    }

    /// <summary>"insert bulk [schema].[table] ([col] Type, ...)": where the next bulk load goes.</summary>
    private static BulkTarget ParseInsertBulk(string text)
    {
        var toks = Lexer.Lex(text);
        int pos = 2, start = pos;
        while (pos < toks.Count && toks[pos].Kind != TokKind.LParen) pos++;
        var parts = new List<string>();
        for (int i = start; i < pos; i++)
            if (toks[i].Kind != TokKind.Dot) parts.Add(toks[i].Value);
            else if (i + 1 < pos && toks[i + 1].Kind == TokKind.Dot) parts.Add("");
        string table = parts[^1].StartsWith('#')
            ? Translator.Quote(parts[^1])
            : Translator.Quote(parts.Count > 1 && parts[^2].Length > 0 ? parts[^2] : "dbo") + "." + Translator.Quote(parts[^1]);
        var columns = new List<string>();
        int depth = 0;
        bool expectName = true;
        for (int i = pos + 1; i < toks.Count; i++)
        {
            var t = toks[i];
            if (t.Kind == TokKind.LParen) depth++;
            else if (t.Kind == TokKind.RParen) { if (depth-- == 0) break; }
            else if (depth == 0 && t.Kind == TokKind.Comma) expectName = true;
            else if (expectName) { columns.Add(Translator.Quote(t.Value)); expectName = false; }
        }
        return new BulkTarget(table, columns);
    }

    /// <summary>The rows of a bulk load (COLMETADATA, ROWs, DONE), copied into PostgreSQL.</summary>
    private async Task BulkLoadAsync(byte[] payload, TokenWriter w)
    {
        var target = _bulk ?? throw SqlError.Unsupported("bulk load without insert bulk");
        _bulk = null;
        var r = new PayloadReader(payload);
        var types = new List<TdsType>();
        var lines = new StringBuilder();
        long count = 0;
        while (r.More)
        {
            byte token = r.Byte();
            if (token == Tds.TokColMetadata)
            {
                int n = r.UShort();
                for (int i = 0; i < n; i++)
                {
                    r.UInt();
                    r.UShort();
                    var t = TdsTypes.ReadTypeInfo(r);
                    if (t.Type is Tds.NText or Tds.Text or Tds.Image)
                    {
                        int partsCount = r.Byte();
                        for (int k = 0; k < partsCount; k++) r.Unicode(r.UShort());
                    }
                    r.BVarChar();
                    types.Add(t);
                }
            }
            else if (token == Tds.TokRow)
            {
                for (int i = 0; i < types.Count; i++)
                {
                    if (i > 0) lines.Append('\t');
                    lines.Append(CopyText(TdsTypes.ReadValue(r, types[i])));
                }
                lines.Append('\n');
                count++;
            }
            else if (token is Tds.TokDone) break;
            else
            {
                _options.Log($"[{_spid}] bulk load payload: {Convert.ToHexString(payload[..Math.Min(payload.Length, 1200)])}");
                throw SqlError.Unsupported($"bulk load token 0x{token:X2}");
            }
        }
        _options.Log($"[{_spid}] bulk load {count} rows into {target.Table}");
        bool savepoint = _tx != null;
        try
        {
            if (savepoint) await _tx!.SaveAsync("bulk");
            await using (var writer = await _pg.BeginTextImportAsync($"COPY {target.Table} ({string.Join(", ", target.Columns)}) FROM STDIN"))
                await writer.WriteAsync(lines.ToString());
            if (savepoint) await _tx!.ReleaseAsync("bulk");
        }
        catch (PostgresException e)
        {
            if (savepoint && _tx != null) await _tx.RollbackAsync("bulk");
            throw SqlError.From(e);
        }
        w.Done(Tds.TokDone, (ushort)(Tds.DoneCount | (_tx != null ? Tds.DoneInXact : 0)), Tds.CmdInsert, count);
    }

    /// <summary>A value in COPY's text format.</summary>
    private static string CopyText(object? v)
    {
        if (v == null) return "\\N";
        string s = v switch
        {
            bool b => b ? "t" : "f",
            DateOnly d => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            DateTime dt => dt.ToString("yyyy-MM-dd HH:mm:ss.ffffff", CultureInfo.InvariantCulture),
            DateTimeOffset dto => dto.ToString("yyyy-MM-dd HH:mm:ss.ffffffzzz", CultureInfo.InvariantCulture),
            byte[] bytes => "\\x" + Convert.ToHexString(bytes),
            double f => f.ToString("R", CultureInfo.InvariantCulture),
            _ => TdsTypes.Text(v),
        };
        return s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");
    }
}
