// Stand-in for TallyPrime's XML gateway, for development and tests only: answers one posted XML
// request from the company folders under the data folder.
using System.Security;
using System.Text;
using System.Xml.Linq;

namespace TallyGateway;

/// <summary>The named company is not among the folders of the data folder.</summary>
public sealed class NotOpenException(string company) : Exception($"Could not set 'SVCurrentCompany' to '{company}'");

/// <summary>
/// Reads the request, finds the company it names (SVCURRENTCOMPANY) and answers it: a report the
/// request defines itself in TDL (REPORT, FORM, PART, LINE, FIELD, COLLECTION, SYSTEM Formulae),
/// the objects of a collection it defines (TYPE Collection), or a report Tally has built in
/// (Trial Balance, Balance Sheet). The Company collection lists every open company; anything else
/// needs the named company open, or the answer is an error.
/// </summary>
public static class Gateway
{
    public static string Answer(string requestXml, string dataFolder)
    {
        try
        {
            var request = XDocument.Parse(requestXml).Root ?? throw new FormatException("Empty request.");
            var variables = request.Descendants("STATICVARIABLES").Elements()
                .GroupBy(e => e.Name.LocalName, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().Value.Trim(), StringComparer.OrdinalIgnoreCase);
            var companyName = variables.GetValueOrDefault("SVCURRENTCOMPANY", string.Empty);
            var open = Directory.GetDirectories(dataFolder).Select(Books.Load).ToList();
            var books = open.FirstOrDefault(b => b.Name.Equals(companyName, StringComparison.OrdinalIgnoreCase));
            Books Current() => books ?? throw new NotOpenException(companyName);
            var evaluator = new Evaluator(Evaluator.AsDate(variables.GetValueOrDefault("SVFROMDATE", string.Empty)),
                Evaluator.AsDate(variables.GetValueOrDefault("SVTODATE", string.Empty)));

            var header = request.Element("HEADER");
            var id = header?.Element("ID")?.Value.Trim();
            var tdl = request.Descendants("TDLMESSAGE").FirstOrDefault();
            if (id is not null && tdl is not null)
            {
                var report = new TdlReport(tdl, evaluator, type =>
                    type.Equals("Company", StringComparison.OrdinalIgnoreCase)
                        ? open.SelectMany(b => b.All("Company")) : Current().All(type));
                return header?.Element("TYPE")?.Value.Trim() switch
                {
                    "Data" => Envelope(report.Render(id)),
                    "Collection" => Envelope("<BODY><DATA><COLLECTION>" + report.Export(id) + "</COLLECTION></DATA></BODY>"),
                    _ => Refusal,
                };
            }

            return request.Descendants("REPORTNAME").FirstOrDefault()?.Value.Trim() switch
            {
                "Balance Sheet" => Envelope(Reports.BalanceSheet(Current(), evaluator)),
                "Trial Balance" => Envelope(Reports.TrialBalance(Current(), evaluator)),
                { } name => Error($"Could not find Report '{name}'!"),
                null => Refusal,
            };
        }
        catch (NotOpenException ex)
        {
            return Error(ex.Message);
        }
        catch (Exception ex) when (ex is FormatException or System.Xml.XmlException)
        {
            return Error(ex.Message);
        }
    }

    public static string Envelope(string body) => "<ENVELOPE>" + body + "</ENVELOPE>";

    /// <summary>Tally's answer to a request it cannot carry out.</summary>
    public static string Error(string message) =>
        "<ENVELOPE><LINEERROR>" + Esc(message) + "</LINEERROR></ENVELOPE>";

    /// <summary>Tally's answer to a request it does not understand at all.</summary>
    private const string Refusal = "<RESPONSE>Unknown Request, cannot be processed</RESPONSE>";

    public static string Esc(string value) => SecurityElement.Escape(value) ?? string.Empty;
}

/// <summary>
/// Renders a report the request defines: each FORM's PARTs, each PART's LINEs repeated over a
/// collection (one the request defines, of a type of the books, with its filters; or a list of
/// the object in hand), each LINE's FIELDs written under their XMLTAG, and EXPLODE into the next
/// PART for each object.
/// </summary>
public sealed class TdlReport(XElement tdl, Evaluator evaluator, Func<string, IEnumerable<Obj>> collectionOfType)
{
    private readonly Dictionary<string, Node> _formulas = [];
    private readonly StringBuilder _out = new();

    private XElement Definition(string kind, string name) =>
        tdl.Elements(kind).FirstOrDefault(e => string.Equals((string?)e.Attribute("NAME"), name.Trim(), StringComparison.OrdinalIgnoreCase))
        ?? throw new FormatException($"{kind} '{name.Trim()}' is not defined.");

    private static IEnumerable<string> List(XElement definition, string child) =>
        definition.Elements(child).SelectMany(e => e.Value.Split(',')).Select(s => s.Trim()).Where(s => s.Length > 0);

    private Node Formula(string text) =>
        _formulas.TryGetValue(text, out var node) ? node : _formulas[text] = FormulaParser.Parse(text);

    public string Render(string reportName)
    {
        foreach (var form in List(Definition("REPORT", reportName), "FORMS"))
            foreach (var part in List(Definition("FORM", form), "PARTS"))
                Part(part, null);
        return _out.ToString();
    }

    private void Part(string name, Obj? obj)
    {
        var part = Definition("PART", name);
        var repeat = part.Element("REPEAT")?.Value.Split(':', 2).Select(s => s.Trim()).ToArray();
        var lines = List(part, "LINES").ToList();
        if (repeat is not { Length: 2 })
        {
            foreach (var line in lines) Line(line, obj);
            return;
        }
        foreach (var each in Collection(repeat[1], obj))
            foreach (var line in lines)
                Line(line, each);
    }

    /// <summary>
    /// A collection the request defines: the objects of its TYPE, or of its SOURCECOLLECTION, that
    /// pass its FILTERs; with BY, one summary object per distinct key, holding the keys and the
    /// AGGRCOMPUTE values (Sum, Count, Max or Min of a formula). Any other name is a list of the
    /// object in hand.
    /// </summary>
    private IEnumerable<Obj> Collection(string name, Obj? obj)
    {
        var defined = tdl.Elements("COLLECTION").FirstOrDefault(e =>
            string.Equals((string?)e.Attribute("NAME"), name, StringComparison.OrdinalIgnoreCase));
        if (defined is null) return obj?.Kids(name) ?? [];
        var source = defined.Element("SOURCECOLLECTION")?.Value.Trim();
        var type = defined.Element("TYPE")?.Value.Trim();
        var objects = source is { Length: > 0 } ? Collection(source, obj)
            : type is { Length: > 0 } ? collectionOfType(type)
            : throw new FormatException($"Collection '{name}' has no TYPE.");
        var filters = List(defined, "FILTER")
            .Select(f => Formula(Definition("SYSTEM", f).Value)).ToList();
        var kept = objects.Where(o => filters.All(f => evaluator.Test(f, o))).ToList();
        var by = defined.Elements("BY").Select(Pair).ToList();
        if (by.Count == 0) return kept;
        var aggregates = defined.Elements("AGGRCOMPUTE").Select(e => e.Value.Split(':', 3).Select(s => s.Trim()).ToArray()).ToList();
        return kept
            .GroupBy(o => string.Join("\u0001", by.Select(b => Evaluator.Text(evaluator.Eval(b.Formula, o)))))
            .Select(group =>
            {
                var first = group.First();
                var columns = by.ToDictionary(b => b.Name, b => Evaluator.Text(evaluator.Eval(b.Formula, first)), StringComparer.OrdinalIgnoreCase);
                foreach (var a in aggregates)
                {
                    var values = group.Select(o => Evaluator.Num(evaluator.Eval(Formula(a[2]), o))).ToList();
                    columns[a[0]] = Evaluator.Text(a[1].ToLowerInvariant() switch
                    {
                        "sum" => values.Sum(), "count" => (decimal)values.Count,
                        "max" => values.Max(), "min" => values.Min(),
                        _ => throw new FormatException($"Unknown aggregate '{a[1]}'."),
                    });
                }
                return new Obj(first.Books, name, columns, null);
            })
            .ToList();
    }

    /// <summary>"Name : formula", as in BY.</summary>
    private (string Name, Node Formula) Pair(XElement e)
    {
        var parts = e.Value.Split(':', 2);
        if (parts.Length < 2) throw new FormatException($"'{e.Value}' is not 'name : formula'.");
        return (parts[0].Trim(), Formula(parts[1]));
    }

    /// <summary>
    /// Tally's own XML for each object of the collection: an element named after its type, with
    /// its name, and for each FETCH a list (NAME.LIST elements, each with all it holds) or a value.
    /// Dates are written yyyyMMdd.
    /// </summary>
    public string Export(string collectionName)
    {
        var defined = Definition("COLLECTION", collectionName);
        var fetch = List(defined, "FETCH").ToList();
        foreach (var o in Collection(collectionName, null))
        {
            var tag = o.Type.ToUpperInvariant();
            _out.Append('<').Append(tag).Append(" NAME=\"").Append(Gateway.Esc(o["Name"])).Append("\">");
            foreach (var name in fetch)
            {
                if (o.Children.ContainsKey(name)) foreach (var kid in o.Kids(name)) Object(name, kid);
                else Value(name, evaluator.Get(o, name));
            }
            _out.Append("</").Append(tag).Append('>');
        }
        return _out.ToString();
    }

    private void Object(string list, Obj obj)
    {
        _out.Append('<').Append(list.ToUpperInvariant()).Append(".LIST>");
        foreach (var (column, value) in obj.Columns.Where(c => !c.Key.StartsWith('#')))
            Value(column, value);
        foreach (var (name, kids) in obj.Children)
            foreach (var kid in kids) Object(name, kid);
        _out.Append("</").Append(list.ToUpperInvariant()).Append(".LIST>");
    }

    private void Value(string name, string value)
    {
        if (Evaluator.AsDate(value) is { } day && value.Contains('-')) value = Evaluator.Text(day);
        var tag = name.ToUpperInvariant();
        _out.Append('<').Append(tag).Append('>').Append(Gateway.Esc(value)).Append("</").Append(tag).Append('>');
    }

    private void Line(string name, Obj? obj)
    {
        var line = Definition("LINE", name);
        foreach (var fieldName in List(line, "FIELDS"))
        {
            var field = Definition("FIELD", fieldName);
            var tag = field.Element("XMLTAG")?.Value.Trim();
            if (string.IsNullOrEmpty(tag)) continue;
            var set = field.Element("SET")?.Value ?? "\"\"";
            var value = Evaluator.Text(evaluator.Eval(Formula(set), obj));
            _out.Append('<').Append(tag).Append('>').Append(Gateway.Esc(value)).Append("</").Append(tag).Append('>');
        }
        foreach (var part in List(line, "EXPLODE"))
            Part(part, obj);
    }
}
