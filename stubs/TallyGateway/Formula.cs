// Stand-in for TallyPrime's XML gateway, for development and tests only: the formula language
// of the requests it is sent, parsed and evaluated against the books.
using System.Globalization;

namespace TallyGateway;

/// <summary>A parsed formula.</summary>
public abstract record Node;

public sealed record Literal(object Value) : Node;

/// <summary>A bare word: a system name (<c>Primary</c>) or a collection name.</summary>
public sealed record Word(string Text) : Node;

/// <summary>
/// <c>$Name</c>, <c>$..Name</c> (the owner's), <c>$List[1].Name</c> / <c>$List[Last].Name</c> (a
/// sub-object's), or <c>$Name:Type:key</c> (the master of that type named by key).
/// </summary>
public sealed record MethodRef(int Up, string Name, string? Index, string? Sub, string? Type, Node? Key) : Node;

public sealed record Call(string Function, IReadOnlyList<Node> Args) : Node;

public sealed record Unary(string Op, Node Arg) : Node;

public sealed record Binary(string Op, Node Left, Node Right) : Node;

public sealed record Conditional(Node Test, Node Then, Node Else) : Node;

/// <summary>Parses one formula; a formula it cannot read throws <see cref="FormatException"/>.</summary>
public sealed class FormulaParser
{
    /// <summary>How many arguments each function may take (it takes fewer when no ':' follows).</summary>
    private static readonly Dictionary<string, int> Arity = new(StringComparer.OrdinalIgnoreCase)
    {
        ["IsEmpty"] = 1, ["IsEqual"] = 2, ["SysName"] = 1, ["PyrlYYYYMMDDFormat"] = 2,
        ["StringFindAndReplace"] = 3, ["IsDebit"] = 1, ["NumValue"] = 1, ["Number"] = 1, ["String"] = 2,
        ["IsInwards"] = 1, ["ForexValue"] = 1, ["Currency"] = 1, ["IsAccountingVch"] = 1,
        ["IsInventoryVch"] = 1, ["IsOrderVch"] = 1, ["FullList"] = 2, ["NumItems"] = 1,
        ["IsNotApplicable"] = 1, ["Date"] = 1,
    };

    private static readonly string[] Keywords = ["if", "then", "else", "and", "or", "not"];

    private readonly List<(char Kind, string Text)> _tokens;
    private int _at;

    private FormulaParser(string text) => _tokens = Tokenize(text);

    public static Node Parse(string text)
    {
        var parser = new FormulaParser(text);
        var node = parser.Expression();
        if (parser._at < parser._tokens.Count)
            throw new FormatException($"Unexpected '{parser._tokens[parser._at].Text}' in formula: {text}");
        return node;
    }

    // Kinds: s string, n number, m method ($...), f function ($$...), w word, o operator.
    private static List<(char, string)> Tokenize(string text)
    {
        var tokens = new List<(char, string)>();
        var i = 0;
        while (i < text.Length)
        {
            var c = text[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '"')
            {
                var value = new System.Text.StringBuilder();
                for (i++; ; i++)
                {
                    if (i >= text.Length) throw new FormatException("Unclosed string in formula: " + text);
                    if (text[i] == '"' && i + 1 < text.Length && text[i + 1] == '"') { value.Append('"'); i++; continue; }
                    if (text[i] == '"') { i++; break; }
                    value.Append(text[i]);
                }
                tokens.Add(('s', value.ToString()));
            }
            else if (char.IsDigit(c))
            {
                var start = i;
                while (i < text.Length && (char.IsDigit(text[i]) || text[i] == '.')) i++;
                tokens.Add(('n', text[start..i]));
            }
            else if (c == '$' && i + 1 < text.Length && text[i + 1] == '$')
            {
                var start = i += 2;
                while (i < text.Length && IsNameChar(text[i])) i++;
                tokens.Add(('f', text[start..i]));
            }
            else if (c == '$')
            {
                // $..Name, $Name, $List[1].Name
                var start = ++i;
                while (i < text.Length && text[i] == '.') i++;
                while (i < text.Length && IsNameChar(text[i])) i++;
                if (i < text.Length && text[i] == '[')
                {
                    var close = text.IndexOf(']', i);
                    if (close < 0) throw new FormatException("Unclosed [ in formula: " + text);
                    i = close + 1;
                    if (i < text.Length && text[i] == '.')
                        for (i++; i < text.Length && IsNameChar(text[i]); i++) { }
                }
                tokens.Add(('m', text[start..i]));
            }
            else if (IsNameChar(c))
            {
                var start = i;
                while (i < text.Length && IsNameChar(text[i])) i++;
                tokens.Add(('w', text[start..i]));
            }
            else
            {
                var two = i + 1 < text.Length ? text.Substring(i, 2) : string.Empty;
                if (two is ">=" or "<=" or "<>") { tokens.Add(('o', two)); i += 2; }
                else if ("():+-*/<>=,".Contains(c)) { tokens.Add(('o', c.ToString())); i++; }
                else throw new FormatException($"Unexpected '{c}' in formula: {text}");
            }
        }
        return tokens;
    }

    private static bool IsNameChar(char c) => char.IsLetterOrDigit(c) || c == '_';

    private bool Next(char kind, string? text = null, int ahead = 0) =>
        _at + ahead < _tokens.Count && _tokens[_at + ahead].Kind == kind
        && (text is null || string.Equals(_tokens[_at + ahead].Text, text, StringComparison.OrdinalIgnoreCase));

    private bool Keyword(string word) => Next('w', word);

    private void Expect(char kind, string text)
    {
        if (!Next(kind, text)) throw new FormatException($"Expected '{text}' in formula.");
        _at++;
    }

    private Node Expression()
    {
        if (!Keyword("if")) return Or();
        _at++;
        var test = Expression();
        Expect('w', "then");
        var then = Expression();
        Expect('w', "else");
        return new Conditional(test, then, Expression());
    }

    private Node Or()
    {
        var left = And();
        while (Keyword("or")) { _at++; left = new Binary("or", left, And()); }
        return left;
    }

    private Node And()
    {
        var left = Not();
        while (Keyword("and")) { _at++; left = new Binary("and", left, Not()); }
        return left;
    }

    private Node Not()
    {
        if (!Keyword("not")) return Comparison();
        _at++;
        return new Unary("not", Not());
    }

    private Node Comparison()
    {
        var left = Sum();
        if (_at < _tokens.Count && _tokens[_at] is ('o', ">" or "<" or ">=" or "<=" or "=" or "<>"))
        {
            var op = _tokens[_at++].Text;
            return new Binary(op, left, Sum());
        }
        return left;
    }

    private Node Sum()
    {
        var left = Signed();
        while (Next('o', "+") || Next('o', "-"))
        {
            var op = _tokens[_at++].Text;
            left = new Binary(op, left, Signed());
        }
        return left;
    }

    private Node Signed()
    {
        if (!Next('o', "-")) return Primary();
        _at++;
        return new Unary("-", Signed());
    }

    private Node Primary()
    {
        if (_at >= _tokens.Count) throw new FormatException("The formula ends too soon.");
        var (kind, text) = _tokens[_at++];
        switch (kind)
        {
            case 's': return new Literal(text);
            case 'n': return new Literal(decimal.Parse(text, CultureInfo.InvariantCulture));
            case 'w' when !Keywords.Contains(text, StringComparer.OrdinalIgnoreCase): return new Word(text);
            case 'o' when text == "(":
                var inner = Expression();
                Expect('o', ")");
                return inner;
            case 'f':
                // A function missing from Arity throws FormatException here. TallyPrime's TDL has
                // many more built-in functions than this table, so a formula Tally accepts can
                // fail to parse in this stub.
                if (!Arity.TryGetValue(text, out var max)) throw new FormatException($"Unknown function $${text}.");
                var args = new List<Node>();
                while (args.Count < max && Next('o', ":")) { _at++; args.Add(Signed()); }
                return new Call(text, args);
            case 'm':
                return Method(text);
        }
        throw new FormatException($"Unexpected '{text}' in formula.");
    }

    private Node Method(string text)
    {
        var up = 0;
        while (text.StartsWith("..", StringComparison.Ordinal)) { up++; text = text[2..]; }
        string? index = null, sub = null;
        var open = text.IndexOf('[');
        if (open >= 0)
        {
            var close = text.IndexOf(']');
            index = text[(open + 1)..close].Trim();
            sub = close + 2 <= text.Length ? text[(close + 2)..] : null;
            text = text[..open];
        }
        // $Name:Type:key reads the Name of the Type master that key names.
        if (index is null && Next('o', ":") && Next('w', null, 1) && Next('o', ":", 2))
        {
            var type = _tokens[_at + 1].Text;
            _at += 3;
            return new MethodRef(up, text, null, null, type, Signed());
        }
        return new MethodRef(up, text, index, sub, null, null);
    }
}
