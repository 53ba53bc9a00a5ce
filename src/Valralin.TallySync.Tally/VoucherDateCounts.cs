using System.Globalization;
using System.Security;

namespace Valralin.TallySync.Tally;

/// <summary>
/// Tally's own count of vouchers per voucher date, summarised inside Tally so that the reply has
/// one line per date instead of one per voucher, and a planner that turns those counts into
/// voucher batches.
/// </summary>
public static class VoucherDateCounts
{
    /// <summary>
    /// The vouchers dated <paramref name="from"/>..<paramref name="to"/> (inclusive, also the report
    /// period), grouped by <c>$Date</c>. Each line comes back as <c>F01</c> = date (yyyy-MM-dd) and
    /// <c>F02</c> = the number of vouchers on it, like the flat reports.
    /// </summary>
    public static string Request(string companyName, DateOnly from, DateOnly to) =>
        "<ENVELOPE><HEADER><VERSION>1</VERSION><TALLYREQUEST>Export</TALLYREQUEST><TYPE>Data</TYPE><ID>ValralinVoucherDateCounts</ID></HEADER>"
        + "<BODY><DESC><STATICVARIABLES><SVEXPORTFORMAT>XML (Data Interchange)</SVEXPORTFORMAT>"
        + $"<SVCURRENTCOMPANY>{SecurityElement.Escape(companyName)}</SVCURRENTCOMPANY>"
        + $"<SVFROMDATE>{FlatReportRequest.FormatDmy(from)}</SVFROMDATE><SVTODATE>{FlatReportRequest.FormatDmy(to)}</SVTODATE>"
        + "</STATICVARIABLES><TDL><TDLMESSAGE>"
        + "<REPORT NAME=\"ValralinVoucherDateCounts\"><FORMS>ValralinForm</FORMS></REPORT>"
        + "<FORM NAME=\"ValralinForm\"><PARTS>ValralinPart01</PARTS></FORM>"
        + "<PART NAME=\"ValralinPart01\"><LINES>ValralinLine01</LINES><REPEAT>ValralinLine01 : ValralinDates</REPEAT><SCROLLED>Vertical</SCROLLED></PART>"
        + "<LINE NAME=\"ValralinLine01\"><FIELDS>ValralinFld01,ValralinFld02</FIELDS></LINE>"
        + "<FIELD NAME=\"ValralinFld01\"><SET>$$PyrlYYYYMMDDFormat:$VchDate:\"-\"</SET><XMLTAG>F01</XMLTAG></FIELD>"
        + "<FIELD NAME=\"ValralinFld02\"><SET>$$String:$VchCount</SET><XMLTAG>F02</XMLTAG></FIELD>"
        + "<COLLECTION NAME=\"ValralinVouchers\"><TYPE>Voucher</TYPE><FETCH>Date</FETCH><FILTER>ValralinFltr01</FILTER></COLLECTION>"
        + "<COLLECTION NAME=\"ValralinDates\"><SOURCECOLLECTION>ValralinVouchers</SOURCECOLLECTION>"
        + "<BY>VchDate : $Date</BY><AGGRCOMPUTE>VchCount : Sum : 1</AGGRCOMPUTE></COLLECTION>"
        + $"<SYSTEM TYPE=\"Formulae\" NAME=\"ValralinFltr01\">{SecurityElement.Escape(FlatReportRequest.DateRangeFilter(from, to))}</SYSTEM>"
        + "</TDLMESSAGE></TDL></DESC></BODY></ENVELOPE>";

    /// <returns>
    /// One entry per date, ascending. Lines whose date does not parse are dropped, an unparsable
    /// count counts as 0, and a date that comes back twice has its counts added.
    /// </returns>
    public static IReadOnlyList<(DateOnly Start, int Count)> Parse(string sanitizedXml) =>
        FlatReportParser.Parse(sanitizedXml, 2)
            .Select(r => (Ok: DateOnly.TryParseExact(r[0], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day),
                Day: day,
                Count: decimal.TryParse(r[1], NumberStyles.Number, CultureInfo.InvariantCulture, out var n) ? (int)n : 0))
            .Where(r => r.Ok)
            .GroupBy(r => r.Day, (day, lines) => (Start: day, Count: lines.Sum(l => l.Count)))
            .OrderBy(r => r.Start)
            .ToList();

    /// <summary>
    /// Cuts the dates into consecutive batches of at most <paramref name="max"/> vouchers, in
    /// ascending order. A batch ends on the last date it holds, and the next one starts the day
    /// after, so together they cover the first to the last date with no gap or overlap. A date is
    /// never split: one with more than <paramref name="max"/> vouchers is a batch of its own. Dates
    /// without vouchers do not start a batch.
    /// </summary>
    public static IEnumerable<(DateOnly From, DateOnly To, int Vouchers)> PlanBatches(
        IReadOnlyList<(DateOnly Start, int Count)> counts, int max)
    {
        DateOnly? from = null;
        var to = default(DateOnly);
        var vouchers = 0;
        var days = counts
            .Where(c => c.Count > 0)
            .GroupBy(c => c.Start, (day, lines) => (Day: day, Count: lines.Sum(l => l.Count)))
            .OrderBy(c => c.Day);
        foreach (var (day, count) in days)
        {
            if (from is not null && vouchers + count > max)
            {
                yield return (from.Value, to, vouchers);
                from = to.AddDays(1);
                vouchers = 0;
            }
            from ??= day;
            to = day;
            vouchers += count;
        }
        if (from is not null)
        {
            yield return (from.Value, to, vouchers);
        }
    }
}
