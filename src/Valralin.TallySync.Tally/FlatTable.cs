namespace Valralin.TallySync.Tally;

/// <summary>
/// One flat collection export: the collection, its columns, and the fetch list and filters every
/// request for it carries. <see cref="Name"/> is also the name of the staging table.
/// </summary>
public sealed record FlatTable(
    string Name,
    string CollectionPath,
    IReadOnlyList<FlatField> Fields,
    IReadOnlyList<string>? Fetch = null,
    IReadOnlyList<string>? Filters = null)
{
    /// <summary>The staging column names, one per field in field order.</summary>
    public IReadOnlyList<string> Headers => Fields.Select(f => f.Header).ToArray();

    /// <summary>
    /// The request for this table. <paramref name="from"/> and <paramref name="to"/> add an inclusive
    /// filter on <c>$Date</c> (only when both are given) and, unless a period is given, also set the
    /// report period. <paramref name="periodFrom"/> and <paramref name="periodTo"/> set only the period
    /// (SVFROMDATE/SVTODATE), which is what closing balances are computed over.
    /// </summary>
    public string ToRequest(string companyName, DateOnly? from = null, DateOnly? to = null,
        IEnumerable<string>? extraFilters = null, DateOnly? periodFrom = null, DateOnly? periodTo = null)
    {
        List<string> filters = [.. Filters ?? [], .. extraFilters ?? []];
        if (from is { } f && to is { } t)
        {
            filters.Add(FlatReportRequest.DateRangeFilter(f, t));
        }
        return FlatReportRequest.Build(Name, companyName, CollectionPath, Fields, filters, Fetch,
            periodFrom ?? from, periodTo ?? to);
    }
}
