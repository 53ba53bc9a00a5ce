// Stand-in for TallyPrime's XML gateway, for development and tests only: answers one posted XML
// request from the company folders under the data folder.
using System.Security;
using System.Text;
using System.Xml.Linq;

namespace TallyGateway;

/// <summary>The named company is not among the folders of the data folder.</summary>
public sealed class NotOpenException(string company) : Exception($"Company '{company}' is not open.");

/// <summary>
/// Reads the request, finds the company it names (SVCURRENTCOMPANY) and answers it: a report the
/// request defines itself in TDL (REPORT, FORM, PART, LINE, FIELD, COLLECTION, SYSTEM Formulae),
/// or a report Tally has built in (Trial Balance, Balance Sheet).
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
            var evaluator = new Evaluator(Evaluator.AsDate(variables.GetValueOrDefault("SVTODATE", string.Empty)));

            var id = request.Element("HEADER")?.Element("ID")?.Value.Trim();
            var tdl = request.Descendants("TDLMESSAGE").FirstOrDefault();
            if (id is not null && tdl is not null)
                return Envelope(new TdlReport(tdl, evaluator, type =>
                    type.Equals("Company", StringComparison.OrdinalIgnoreCase)
                        ? open.SelectMany(b => b.All("Company")) : Current().All(type)).Render(id));

            var reportName = request.Descendants("REPORTNAME").FirstOrDefault()?.Value.Trim();
            return reportName switch
            {
                "Balance Sheet" => Envelope(Reports.BalanceSheet(Current(), evaluator)),
                "Trial Balance" => Envelope(Reports.TrialBalance(Current(), evaluator)),
                _ => Error($"Report '{reportName ?? id}' is not known."),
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
        "<RESPONSE><LINEERROR>" + Esc(message) + "</LINEERROR></RESPONSE>";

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

    private IEnumerable<Obj> Collection(string name, Obj? obj)
    {
        var defined = tdl.Elements("COLLECTION").FirstOrDefault(e =>
            string.Equals((string?)e.Attribute("NAME"), name, StringComparison.OrdinalIgnoreCase));
        if (defined is null) return obj?.Kids(name) ?? [];
        var type = defined.Element("TYPE")?.Value.Trim() ?? throw new FormatException($"Collection '{name}' has no TYPE.");
        var filters = List(defined, "FILTER")
            .Select(f => Formula(Definition("SYSTEM", f).Value)).ToList();
        return collectionOfType(type).Where(o => filters.All(f => evaluator.Test(f, o))).ToList();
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
