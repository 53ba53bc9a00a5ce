// Stand-in for TallyPrime's XML gateway, for development and tests only: the reports Tally has
// built in, computed from the books.
using System.Text;

namespace TallyGateway;

public static class Reports
{
    /// <summary>
    /// Each group directly under Primary that is not revenue, with its closing balance as a main
    /// amount, then the groups and ledgers right under it with sub amounts: the liabilities, the
    /// profit and loss ledger, then the assets. Balances are signed, debit negative, as at SVTODATE;
    /// Stock-in-Hand holds the closing stock.
    /// </summary>
    public static string BalanceSheet(Books books, Evaluator evaluator)
    {
        var xml = new StringBuilder();
        var closingStock = books.All("StockItem").Sum(s => Evaluator.Stock(s, evaluator.To).Value);
        var tops = Under(books, "Group", "Primary").Where(g => !Evaluator.Truth(evaluator.Get(g, "IsRevenue"))).ToList();
        void Section(Obj top)
        {
            Line(xml, top["Name"], string.Empty, Evaluator.Text(GroupClosing(books, evaluator.LedgerClosing, top, closingStock)));
            foreach (var group in Under(books, "Group", top["Name"]))
                Line(xml, group["Name"], Evaluator.Text(GroupClosing(books, evaluator.LedgerClosing, group, closingStock)), string.Empty);
            foreach (var ledger in Under(books, "Ledger", top["Name"]))
                Line(xml, ledger["Name"], Evaluator.Text(evaluator.LedgerClosing(ledger)), string.Empty);
        }
        foreach (var top in tops.Where(g => !Evaluator.Truth(evaluator.Get(g, "IsDeemedPositive")))) Section(top);
        foreach (var ledger in Under(books, "Ledger", "Primary"))
            Line(xml, ledger["Name"], string.Empty, Evaluator.Text(evaluator.LedgerClosing(ledger)));
        foreach (var top in tops.Where(g => Evaluator.Truth(evaluator.Get(g, "IsDeemedPositive")))) Section(top);
        return xml.ToString();
    }

    /// <summary>
    /// Each group directly under Primary with its closing balance, then the groups and ledgers
    /// right under it; the ledgers directly under Primary; and the opening stock. Revenue lines hold
    /// the period's entries, the Profit &amp; Loss A/c the profit before it (see
    /// <see cref="Evaluator.TrialAmount"/>). Debit balances are written as debit amounts (negative),
    /// credit balances as credit amounts, so the lines add up to nothing.
    /// </summary>
    public static string TrialBalance(Books books, Evaluator evaluator)
    {
        var xml = new StringBuilder();
        foreach (var top in Under(books, "Group", "Primary"))
        {
            Amounts(xml, top["Name"], GroupClosing(books, evaluator.TrialAmount, top, 0m));
            foreach (var group in Under(books, "Group", top["Name"]))
                Amounts(xml, group["Name"], GroupClosing(books, evaluator.TrialAmount, group, 0m));
            foreach (var ledger in Under(books, "Ledger", top["Name"]))
                Amounts(xml, ledger["Name"], evaluator.TrialAmount(ledger));
        }
        foreach (var ledger in Under(books, "Ledger", "Primary"))
            Amounts(xml, ledger["Name"], evaluator.TrialAmount(ledger));
        var openingStock = books.All("StockItem").Sum(s => evaluator.From is { } from
            ? Evaluator.Stock(s, from.AddDays(-1)).Value : Math.Abs(Evaluator.Num(s["OpeningValue"])));
        if (openingStock != 0) Amounts(xml, "Opening Stock", -openingStock);
        return xml.ToString();
    }

    private static void Amounts(StringBuilder xml, string name, decimal closing) =>
        xml.Append("<DSPACCNAME><DSPDISPNAME>").Append(Gateway.Esc(name)).Append("</DSPDISPNAME></DSPACCNAME>")
            .Append("<DSPACCINFO><DSPCLDRAMTA>").Append(closing < 0 ? Evaluator.Text(closing) : string.Empty)
            .Append("</DSPCLDRAMTA><DSPCLCRAMTA>").Append(closing > 0 ? Evaluator.Text(closing) : string.Empty)
            .Append("</DSPCLCRAMTA></DSPACCINFO>");

    private static void Line(StringBuilder xml, string name, string sub, string main) =>
        xml.Append("<DSPDISPNAME>").Append(Gateway.Esc(name)).Append("</DSPDISPNAME>")
            .Append("<BSSUBAMT>").Append(sub).Append("</BSSUBAMT><BSMAINAMT>").Append(main).Append("</BSMAINAMT>");

    private static IEnumerable<Obj> Under(Books books, string type, string parent) => books.All(type)
        .Where(o => o["Parent"].Equals(parent, StringComparison.OrdinalIgnoreCase)
            && !o["Name"].Equals(parent, StringComparison.OrdinalIgnoreCase));

    private static decimal GroupClosing(Books books, Func<Obj, decimal> amount, Obj group, decimal closingStock) =>
        Under(books, "Ledger", group["Name"]).Sum(amount)
        + Under(books, "Group", group["Name"]).Sum(g => GroupClosing(books, amount, g, closingStock))
        - (IsStockInHand(group) ? closingStock : 0m);

    private static bool IsStockInHand(Obj group) =>
        group["Name"].Equals("Stock-in-Hand", StringComparison.OrdinalIgnoreCase)
        || group["ReservedName"].Equals("Stock-in-Hand", StringComparison.OrdinalIgnoreCase);
}
