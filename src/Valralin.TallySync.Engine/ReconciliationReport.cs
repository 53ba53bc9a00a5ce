namespace Valralin.TallySync.Engine;

/// <summary>
/// One total to reconcile — a closing balance, net profit, or an MIS figure —
/// with its Tally value, its SQL value, and an explanation when the pair is not
/// expected to agree (reconciliation explains; it does not fail).
/// Either value can be absent (<c>null</c>) when that side was not computed;
/// a line with an absent side never counts as a match.
/// </summary>
public sealed record ReconciliationLine(
    string Ledger,
    decimal? Tally,
    decimal? Sql,
    string? Explanation = null)
{
    /// <summary>Difference, SQL − Tally, with a missing side counted as 0.</summary>
    public decimal Difference => (Sql ?? 0m) - (Tally ?? 0m);

    /// <summary>
    /// True when the line exists on both sides and agrees within 1 paisa;
    /// false whenever a side is missing. This is the count behind "N reconciled".
    /// </summary>
    public bool Matches => Tally is not null && Sql is not null && System.Math.Abs(Difference) < 0.01m;

    /// <summary>
    /// True when the line <see cref="Matches"/> or carries an explanation.
    /// A mismatch with no explanation is not accounted for.
    /// </summary>
    public bool AccountedFor => Matches || Explanation is not null;
}

/// <summary>
/// From-scratch net profit for the period: revenue ledgers net +
/// closing stock − opening stock + bills still to raise + bills still to come
/// + unadjusted forex.
/// </summary>
public sealed record ProfitBreakdown(
    decimal RevenueLedgersNet,
    decimal OpeningStock,
    decimal ClosingStock,
    decimal SalesBillsToMake,
    decimal PurchaseBillsToCome,
    decimal UnadjustedForex)
{
    /// <summary>The from-scratch net profit figure.</summary>
    public decimal NetProfit =>
        RevenueLedgersNet + ClosingStock - OpeningStock + SalesBillsToMake + PurchaseBillsToCome
        + UnadjustedForex;
}

/// <summary>
/// The books reconciliation for one completed load: the lines to show plus the
/// summary counts.
/// </summary>
public sealed record ReconciliationResult(
    DateOnly AsOf,
    IReadOnlyList<ReconciliationLine> Lines,
    string? Note,
    ProfitBreakdown Profit,
    string? ForexInfo)
{
    /// <summary>
    /// Counts only lines with both sides present and within 0.01, so a line missing one side is
    /// never counted here, even when its Difference is 0.
    /// </summary>
    public int Matched => Lines.Count(l => l.Matches);
    /// <summary>Not matched, but shown with its explanation.</summary>
    public int Explained => Lines.Count(l => !l.Matches && l.Explanation is not null);
    /// <summary>
    /// Always equals Matched plus Explained: a matching line that also carries an explanation is
    /// counted once, under Matched.
    /// </summary>
    public int AccountedFor => Lines.Count(l => l.AccountedFor);

    /// <summary>
    /// Lines neither matching nor explained; empty exactly when AccountedFor equals Lines.Count. A
    /// new list is built on each read.
    /// </summary>
    public IReadOnlyList<ReconciliationLine> Mismatches => Lines.Where(l => !l.AccountedFor).ToList();
    /// <summary>
    /// Uses the same filter as Explained, so its Count always equals Explained.
    /// </summary>
    public IReadOnlyList<ReconciliationLine> ExplainedLines => Lines.Where(l => !l.Matches && l.Explanation is not null).ToList();
}
