// SQL Server stand-in over PostgreSQL, for development and tests only: the T-SQL tokenizer.
using System.Text;

namespace SqlServerStandIn;

/// <summary>The kinds of T-SQL token the translator tells apart.</summary>
public enum TokKind { Word, Ident, String, Number, Var, Temp, Op, LParen, RParen, Comma, Semi, Dot, Binary }

/// <summary>
/// One T-SQL token. <see cref="Text"/> is what the statement said; <see cref="Value"/> is the name
/// without brackets for identifiers, the content for strings, and the text otherwise.
/// </summary>
public sealed record Tok(TokKind Kind, string Text, string Value)
{
    /// <summary>True for a bare word equal (case-insensitively) to <paramref name="word"/>.</summary>
    public bool Is(string word) => Kind == TokKind.Word && Value.Equals(word, StringComparison.OrdinalIgnoreCase);

    /// <summary>True for a bare word among <paramref name="words"/>.</summary>
    public bool IsAny(params string[] words) => Kind == TokKind.Word && words.Any(w => Value.Equals(w, StringComparison.OrdinalIgnoreCase));

    /// <summary>A name: a bare word or a [bracketed]/"quoted" identifier.</summary>
    public bool IsName => Kind is TokKind.Word or TokKind.Ident;

    public override string ToString() => Text;
}

/// <summary>Splits T-SQL text into tokens, dropping whitespace and comments.</summary>
public static class Lexer
{
    public static List<Tok> Lex(string sql)
    {
        var toks = new List<Tok>();
        int i = 0, n = sql.Length;
        while (i < n)
        {
            char c = sql[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '-' && i + 1 < n && sql[i + 1] == '-')
            {
                while (i < n && sql[i] != '\n') i++;
                continue;
            }
            if (c == '/' && i + 1 < n && sql[i + 1] == '*')
            {
                // T-SQL block comments nest.
                int depth = 0;
                // An unclosed block comment here silently swallows the rest of the text, unlike
                // SQL Server, which rejects the batch with a missing end comment mark error.
                do
                {
                    if (sql[i] == '/' && i + 1 < n && sql[i + 1] == '*') { depth++; i += 2; }
                    else if (sql[i] == '*' && i + 1 < n && sql[i + 1] == '/') { depth--; i += 2; }
                    else i++;
                } while (i < n && depth > 0);
                continue;
            }
            int start = i;
            if ((c == 'N' || c == 'n') && i + 1 < n && sql[i + 1] == '\'')
            {
                i++;
                toks.Add(ReadString(sql, ref i, start));
                continue;
            }
            if (c == '\'') { toks.Add(ReadString(sql, ref i, start)); continue; }
            if (c == '[')
            {
                var sb = new StringBuilder();
                i++;
                while (i < n)
                {
                    if (sql[i] == ']')
                    {
                        if (i + 1 < n && sql[i + 1] == ']') { sb.Append(']'); i += 2; continue; }
                        i++;
                        break;
                    }
                    sb.Append(sql[i++]);
                }
                toks.Add(new Tok(TokKind.Ident, sql[start..i], sb.ToString()));
                continue;
            }
            if (c == '"')
            {
                var sb = new StringBuilder();
                i++;
                while (i < n)
                {
                    if (sql[i] == '"')
                    {
                        if (i + 1 < n && sql[i + 1] == '"') { sb.Append('"'); i += 2; continue; }
                        i++;
                        break;
                    }
                    sb.Append(sql[i++]);
                }
                toks.Add(new Tok(TokKind.Ident, sql[start..i], sb.ToString()));
                continue;
            }
            if (c == '0' && i + 1 < n && (sql[i + 1] == 'x' || sql[i + 1] == 'X'))
            {
                i += 2;
                while (i < n && Uri.IsHexDigit(sql[i])) i++;
                toks.Add(new Tok(TokKind.Binary, sql[start..i], sql[(start + 2)..i]));
                continue;
            }
            if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(sql[i + 1])))
            {
                while (i < n && (char.IsDigit(sql[i]) || sql[i] == '.')) i++;
                if (i < n && (sql[i] == 'e' || sql[i] == 'E') && i + 1 < n && (char.IsDigit(sql[i + 1]) || sql[i + 1] is '+' or '-'))
                {
                    i += 2;
                    while (i < n && char.IsDigit(sql[i])) i++;
                }
                toks.Add(new Tok(TokKind.Number, sql[start..i], sql[start..i]));
                continue;
            }
            if (c == '@' || c == '#' || c == '$' || char.IsLetter(c) || c == '_')
            {
                i++;
                if (c == '@' && i < n && sql[i] == '@') i++;
                if (c == '#' && i < n && sql[i] == '#') i++;
                while (i < n && (char.IsLetterOrDigit(sql[i]) || sql[i] is '_' or '$' or '@' or '#')) i++;
                string text = sql[start..i];
                var kind = c switch { '@' => TokKind.Var, '#' => TokKind.Temp, _ => TokKind.Word };
                toks.Add(new Tok(kind, text, text));
                continue;
            }
            i++;
            switch (c)
            {
                case '(': toks.Add(new Tok(TokKind.LParen, "(", "(")); break;
                case ')': toks.Add(new Tok(TokKind.RParen, ")", ")")); break;
                case ',': toks.Add(new Tok(TokKind.Comma, ",", ",")); break;
                case ';': toks.Add(new Tok(TokKind.Semi, ";", ";")); break;
                case '.': toks.Add(new Tok(TokKind.Dot, ".", ".")); break;
                default:
                    // Two-character operators: <> != <= >= !< !> and the compound assignments.
                    if (i < n && ((c is '<' or '>' or '!') && sql[i] is '=' or '>' or '<' || (c is '+' or '-' or '*' or '/' or '%' or '&' or '|' or '^') && sql[i] == '='))
                    {
                        if (!(c == '>' && sql[i] == '<') && !(c == '>' && sql[i] == '>') && !(c == '<' && sql[i] == '<'))
                            i++;
                    }
                    string op = sql[start..i];
                    toks.Add(new Tok(TokKind.Op, op, op));
                    break;
            }
        }
        return toks;
    }

    /// <summary>
    /// A string with no closing quote takes the rest of the text as its content without error,
    /// unlike SQL Server, which rejects it as an unclosed quotation mark.
    /// </summary>
    private static Tok ReadString(string sql, ref int i, int start)
    {
        var sb = new StringBuilder();
        i++; // opening quote
        while (i < sql.Length)
        {
            if (sql[i] == '\'')
            {
                if (i + 1 < sql.Length && sql[i + 1] == '\'') { sb.Append('\''); i += 2; continue; }
                i++;
                break;
            }
            sb.Append(sql[i++]);
        }
        return new Tok(TokKind.String, sql[start..i], sb.ToString());
    }
}
