/*
 * Holds counts gathered from parsed Tally XML and derives lookups and a date-range summary from
 * them.
 */
using System.Diagnostics.CodeAnalysis;

namespace Valralin.TallySync.Tally;

public sealed record XmlStatsResult(
    IReadOnlyDictionary<string, int> ElementCounts,
    IReadOnlyDictionary<string, int> VoucherTypes,
    IReadOnlyList<DateOnly> VoucherDates,
    int MaxDepth,
    string? ParseError)
{
    /// <summary>
    /// Returns 0 for an element name that was never counted.
    /// </summary>
    public int Count(string elementName) =>
        ElementCounts.GetValueOrDefault(elementName);

    public string DescribeDates(DateOnly from, DateOnly to)
    {
        // Min and Max below would throw on an empty list.
        if (VoucherDates.Count == 0)
            return "-";
        // Both bounds are inclusive, so dates 1, 5 and 9 May with a 1–5 May range give 2 in range
        // and 1 outside.
        var inRange = VoucherDates.Count(d => d >= from && d <= to);
        var outside = VoucherDates.Count - inRange;
        return $"{inRange} in range, {outside} outside ({VoucherDates.Min():yyyy-MM-dd} to {VoucherDates.Max():yyyy-MM-dd})";
    }
}
