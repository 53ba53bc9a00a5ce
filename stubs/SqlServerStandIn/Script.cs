// SQL Server stand-in over PostgreSQL, for development and tests only: splits a batch into
// statements and its IF/ELSE, BEGIN...END and RETURN.
namespace SqlServerStandIn;

/// <summary>A parsed batch: plain statements and the control flow (IF/ELSE, BEGIN...END, RETURN) around them.</summary>
public abstract record Stmt;

/// <summary>One T-SQL statement, translated and run on its own.</summary>
public sealed record SqlStmt(List<Tok> Toks) : Stmt;

/// <summary>IF condition, with its THEN and optional ELSE statement.</summary>
public sealed record IfStmt(List<Tok> Cond, Stmt Then, Stmt? Else) : Stmt;

/// <summary>A BEGIN...END block.</summary>
public sealed record BlockStmt(List<Stmt> Body) : Stmt;

/// <summary>RETURN: ends the batch (or procedure) without an error.</summary>
public sealed record ReturnStmt : Stmt;

/// <summary>
/// Splits a batch's tokens into statements. Statements end at a semicolon, at the ELSE or END of
/// the block around them, or where a new statement plainly begins.
/// </summary>
public static class Script
{
    private static readonly string[] Starters =
    [
        "SELECT", "INSERT", "UPDATE", "DELETE", "MERGE", "CREATE", "DROP", "ALTER", "EXEC", "EXECUTE",
        "DECLARE", "SET", "IF", "BEGIN", "RETURN", "PRINT", "WITH", "COMMIT", "ROLLBACK", "TRUNCATE",
        "RAISERROR", "THROW", "USE", "SAVE", "WHILE",
    ];

    /// <summary>Keywords a DML statement may contain at its own level (MERGE's INSERT, UPDATE's SET...).</summary>
    private static readonly string[] DmlInner = ["SELECT", "INSERT", "UPDATE", "DELETE", "SET", "WITH"];

    public static List<Stmt> Parse(List<Tok> toks)
    {
        int pos = 0;
        var list = new List<Stmt>();
        while (true)
        {
            while (pos < toks.Count && toks[pos].Kind == TokKind.Semi) pos++;
            if (pos >= toks.Count) break;
            list.Add(ParseOne(toks, ref pos));
        }
        return list;
    }

    private static Stmt ParseOne(List<Tok> toks, ref int pos)
    {
        while (pos < toks.Count && toks[pos].Kind == TokKind.Semi) pos++;
        if (pos >= toks.Count) return new BlockStmt([]);
        var t = toks[pos];
        if (t.Is("IF"))
        {
            pos++;
            int start = pos, depth = 0;
            while (pos < toks.Count)
            {
                var c = toks[pos];
                if (c.Kind == TokKind.LParen) depth++;
                else if (c.Kind == TokKind.RParen) depth--;
                else if (depth == 0 && c.Kind == TokKind.Word && Starters.Any(s => c.Is(s))) break;
                pos++;
            }
            var cond = toks.GetRange(start, pos - start);
            var then = ParseOne(toks, ref pos);
            int save = pos;
            while (pos < toks.Count && toks[pos].Kind == TokKind.Semi) pos++;
            Stmt? els = null;
            if (pos < toks.Count && toks[pos].Is("ELSE"))
            {
                pos++;
                els = ParseOne(toks, ref pos);
            }
            else pos = save;
            return new IfStmt(cond, then, els);
        }
        if (t.Is("BEGIN") && !(pos + 1 < toks.Count && toks[pos + 1].IsAny("TRAN", "TRANSACTION", "TRY", "CATCH", "DISTRIBUTED")))
        {
            pos++;
            var body = new List<Stmt>();
            while (true)
            {
                while (pos < toks.Count && toks[pos].Kind == TokKind.Semi) pos++;
                if (pos >= toks.Count) break;
                if (toks[pos].Is("END")) { pos++; break; }
                body.Add(ParseOne(toks, ref pos));
            }
            return new BlockStmt(body);
        }
        if (t.Is("RETURN"))
        {
            pos++;
            return new ReturnStmt();
        }
        return new SqlStmt(ReadSimple(toks, ref pos));
    }

    private static List<Tok> ReadSimple(List<Tok> toks, ref int pos)
    {
        int start = pos, depth = 0, cases = 0;
        bool dml = toks[pos].IsAny("SELECT", "INSERT", "UPDATE", "DELETE", "MERGE", "WITH");
        bool first = true;
        while (pos < toks.Count)
        {
            var c = toks[pos];
            if (c.Kind == TokKind.LParen) depth++;
            else if (c.Kind == TokKind.RParen) depth--;
            else if (depth == 0)
            {
                if (c.Kind == TokKind.Semi) break;
                if (c.Is("CASE")) cases++;
                else if (c.Is("END"))
                {
                    if (cases == 0) break;
                    cases--;
                }
                else if (c.Is("ELSE") && cases == 0) break;
                else if (!first && c.Kind == TokKind.Word && Starters.Any(s => c.Is(s))
                         && !(dml && DmlInner.Any(s => c.Is(s)))
                         && !IsContinuation(toks, start, pos))
                    break;
            }
            first = false;
            pos++;
        }
        return toks.GetRange(start, pos - start);
    }

    /// <summary>Starter words that continue the statement: SET after UPDATE's target, EXEC's first word...</summary>
    private static bool IsContinuation(List<Tok> toks, int start, int pos)
    {
        var head = toks[start];
        var prev = toks[pos - 1];
        var c = toks[pos];
        // "SET x = 1" is its own statement, but "DECLARE @x int = 1" is not split at anything inside.
        if (c.Is("SET") && head.Is("UPDATE")) return true;
        // INSERT ... EXEC, CREATE ... WITH, ALTER TABLE ... WITH CHECK, DROP ... IF EXISTS.
        if (c.Is("EXEC") || c.Is("EXECUTE")) return head.Is("INSERT");
        if (c.Is("WITH")) return !head.Is("EXEC") && !head.Is("EXECUTE") && !head.Is("SET") && !head.Is("DECLARE");
        if (c.Is("IF")) return prev.IsAny("DROP", "TABLE", "INDEX", "SCHEMA", "DATABASE", "VIEW", "COLUMN", "CONSTRAINT");
        // ON DELETE CASCADE, ON UPDATE SET NULL in a foreign key.
        if (prev.Is("ON") && (c.Is("DELETE") || c.Is("UPDATE"))) return true;
        if (c.Is("SET") && (prev.Is("DELETE") || prev.Is("UPDATE"))) return true;
        if (c.Is("SELECT") && (head.Is("CREATE") || head.Is("INSERT")) ) return true;
        return false;
    }
}
