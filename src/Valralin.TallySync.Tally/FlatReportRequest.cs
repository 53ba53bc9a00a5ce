using System.Globalization;
using System.Security;
using System.Text;

namespace Valralin.TallySync.Tally;

/// <summary>
/// Builds the inline TDL that makes Tally itself emit one flat XML record per object,
/// with one numbered element per requested field.
/// </summary>
public static class FlatReportRequest
{
    /// <param name="collectionPath">
    /// Dotted collection hierarchy, root first — e.g. <c>"StockItem"</c> or
    /// <c>"StockItem.BatchAllocations"</c>. The root names the collection type; each further
    /// segment is exploded beneath the level above it.
    /// </param>
    /// <param name="filters">Filter expressions applied to the root collection.</param>
    /// <param name="periodFrom">Optional inclusive window start.</param>
    public static string Build(
        string reportId,
        string companyName,
        string collectionPath,
        IReadOnlyList<FlatField> fields,
        IReadOnlyList<string>? filters = null,
        IReadOnlyList<string>? fetch = null,
        DateOnly? periodFrom = null,
        DateOnly? periodTo = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(reportId);
        ArgumentException.ThrowIfNullOrWhiteSpace(companyName);
        ArgumentException.ThrowIfNullOrWhiteSpace(collectionPath);
        if (fields.Count == 0)
        {
            throw new ArgumentException("At least one field is required.", nameof(fields));
        }

        // A path made only of dots and spaces leaves no segments, and hierarchy[0] then throws.
        var hierarchy = collectionPath.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var rootType = hierarchy[0];
        // The root level always refers to the collection defined below, whose TYPE is the first
        // path segment. Deeper levels repeat over the remaining segments by name. For example,
        // "StockItem.BatchAllocations" gives ["ValralinColl", "BatchAllocations"] with depth 2.
        var levels = new List<string> { "ValralinColl" };
        levels.AddRange(hierarchy.Skip(1));
        var depth = levels.Count;

        var xml = new StringBuilder();
        xml.Append("<ENVELOPE><HEADER><VERSION>1</VERSION><TALLYREQUEST>Export</TALLYREQUEST><TYPE>Data</TYPE>");
        xml.Append("<ID>").Append(Esc(reportId)).Append("</ID></HEADER>");
        xml.Append("<BODY><DESC><STATICVARIABLES>");
        xml.Append("<SVEXPORTFORMAT>XML (Data Interchange)</SVEXPORTFORMAT>");
        xml.Append("<SVCURRENTCOMPANY>").Append(Esc(companyName)).Append("</SVCURRENTCOMPANY>");
        // These static variables are set only when a bound is given. Row filtering by date is done
        // separately through DateRangeFilter.
        if (periodFrom is { } from)
        {
            xml.Append("<SVFROMDATE>").Append(Dmy(from)).Append("</SVFROMDATE>");
        }
        if (periodTo is { } to)
        {
            xml.Append("<SVTODATE>").Append(Dmy(to)).Append("</SVTODATE>");
        }
        xml.Append("</STATICVARIABLES><TDL><TDLMESSAGE>");

        xml.Append("<REPORT NAME=\"").Append(Esc(reportId)).Append("\"><FORMS>ValralinForm</FORMS></REPORT>");
        xml.Append("<FORM NAME=\"ValralinForm\"><PARTS>ValralinPart01</PARTS></FORM>");

        for (var level = 0; level < depth; level++)
        {
            // Level 0 must produce "ValralinPart01", the part named in the FORM. Each non-deepest
            // line explodes into the part numbered one higher.
            var part = $"ValralinPart{level + 1:00}";
            var line = $"ValralinLine{level + 1:00}";
            xml.Append($"<PART NAME=\"{part}\"><LINES>{line}</LINES><REPEAT>{line} : {Esc(levels[level])}</REPEAT><SCROLLED>Vertical</SCROLLED></PART>");
        }

        // Every level but the deepest explodes into the level below it and emits no cells of
        // its own; the deepest level emits the fields.
        for (var level = 0; level < depth - 1; level++)
        {
            xml.Append($"<LINE NAME=\"ValralinLine{level + 1:00}\"><FIELDS>ValralinBlank</FIELDS><EXPLODE>ValralinPart{level + 2:00}</EXPLODE></LINE>");
        }
        xml.Append($"<LINE NAME=\"ValralinLine{depth:00}\"><FIELDS>");
        xml.Append(string.Join(",", Enumerable.Range(1, fields.Count).Select(n => $"ValralinFld{n:00}")));
        xml.Append("</FIELDS></LINE>");

        for (var i = 0; i < fields.Count; i++)
        {
            // Tags follow declaration order (F01, F02, …). FlatReportParser treats F01 as the
            // start of a record, so field 1 must stay first.
            xml.Append($"<FIELD NAME=\"ValralinFld{i + 1:00}\"><SET>{Esc(fields[i].Expression)}</SET><XMLTAG>F{i + 1:00}</XMLTAG></FIELD>");
        }
        // Always declared, and only used by non-deepest lines. With depth 1 it goes unused.
        xml.Append("<FIELD NAME=\"ValralinBlank\"><SET>\"\"</SET></FIELD>");

        xml.Append("<COLLECTION NAME=\"ValralinColl\"><TYPE>").Append(Esc(rootType)).Append("</TYPE>");
        if (fetch is { Count: > 0 })
        {
            xml.Append("<FETCH>").Append(Esc(string.Join(",", fetch))).Append("</FETCH>");
        }
        if (filters is { Count: > 0 })
        {
            // These names must match the SYSTEM Formulae definitions below, which use the same
            // 1-based two-digit numbering.
            xml.Append("<FILTER>").Append(string.Join(",", Enumerable.Range(1, filters.Count).Select(n => $"ValralinFltr{n:00}"))).Append("</FILTER>");
        }
        xml.Append("</COLLECTION>");

        if (filters is { Count: > 0 })
        {
            for (var i = 0; i < filters.Count; i++)
            {
                xml.Append($"<SYSTEM TYPE=\"Formulae\" NAME=\"ValralinFltr{i + 1:00}\">{Esc(filters[i])}</SYSTEM>");
            }
        }

        xml.Append("</TDLMESSAGE></TDL></DESC></BODY></ENVELOPE>");
        return xml.ToString();
    }

    /// <summary>Inclusive window check on <c>$Date</c>.</summary>
    public static string DateRangeFilter(DateOnly from, DateOnly to) =>
        $"$Date >= $$Date:\"{Dmy(from)}\" AND $Date <= $$Date:\"{Dmy(to)}\"";

    /// <summary>Exact company-name match against <c>$Name</c>.</summary>
    public static string CompanyNameFilter(string companyName) =>
        "$$IsEqual:\"" + companyName.Replace("\"", "\"\"") + "\":$Name";

    /// <summary>
    /// Formats a date as <c>d-MMM-yyyy</c> (e.g. <c>1-Apr-2025</c>), the form used for filter
    /// literals (<c>$$Date:"…"</c>) and the <c>SVFROMDATE</c>/<c>SVTODATE</c> static variables.
    /// </summary>
    public static string FormatDmy(DateOnly date) => Dmy(date);

    /// <summary>
    /// InvariantCulture keeps English month abbreviations whatever the thread culture, e.g.
    /// 2025-04-01 becomes "1-Apr-2025".
    /// </summary>
    private static string Dmy(DateOnly date) =>
        date.ToString("d-MMM-yyyy", CultureInfo.InvariantCulture);

    /// <summary>
    /// Escape also encodes quotes, so the result can go inside the NAME attribute as well as
    /// element text.
    /// </summary>
    private static string Esc(string value) => SecurityElement.Escape(value) ?? string.Empty;
}
