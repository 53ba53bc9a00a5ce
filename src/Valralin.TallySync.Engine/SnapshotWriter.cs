using System.Data;
using System.Globalization;
using System.Xml;
using Microsoft.Data.SqlClient;
using Valralin.TallySync.Tally;

namespace Valralin.TallySync.Engine;

/// <summary>
/// Writes Tally's own figures for one financial year into the snapshot tables: core.LedgerBalance,
/// core.StockBalance, core.TrialBalance, core.ProfitAndLoss and core.BalanceSheet. They come from
/// Tally's reports, not from summing vouchers, so they hold what Tally computes and no voucher
/// carries (forex revaluation, bills to make and to come, closing stock).
/// </summary>
public sealed class SnapshotWriter
{
    private readonly TallyXmlClient _tally;
    private readonly Action<string> _log;

    public SnapshotWriter(TallyXmlClient tally, Action<string> log)
    {
        _tally = tally;
        _log = log;
    }

    /// <summary>
    /// The financial years (1 April to 31 March) that <paramref name="from"/>..<paramref name="to"/>
    /// touches, oldest first. None starts before <paramref name="booksFrom"/>: the year the books
    /// begin in starts on that day. With <paramref name="maxYears"/> only the latest that many are
    /// given, since a change reaches every later year's balances.
    /// </summary>
    public static IEnumerable<(DateOnly From, DateOnly To)> FinancialYears(DateOnly booksFrom, DateOnly from, DateOnly to, int? maxYears = null)
    {
        if (from < booksFrom)
        {
            from = booksFrom;
        }

        var years = new List<(DateOnly From, DateOnly To)>();
        if (from > to)
        {
            return years;
        }

        // Example: books from 2023-06-15 and 2023-05-01..2024-04-10 give 2023-06-15..2024-03-31 and
        // 2024-04-01..2025-03-31.
        for (var start = new DateOnly(from.Month >= 4 ? from.Year : from.Year - 1, 4, 1); start <= to; start = start.AddYears(1))
        {
            years.Add((start < booksFrom ? booksFrom : start, start.AddYears(1).AddDays(-1)));
        }

        return maxYears is { } max && years.Count > max ? years.Skip(years.Count - max) : years;
    }

    /// <summary>
    /// Replaces the company's snapshot rows for <paramref name="from"/>..<paramref name="to"/> with
    /// what Tally reports for that period now; rows of other periods stay. Everything is fetched
    /// from Tally first and written in one transaction, so a failure leaves the old rows whole. A
    /// period that starts before <paramref name="booksFrom"/> is read from the books' start.
    /// </summary>
    public async Task WriteAsync(SqlConnection connection, string companyName, int companyId, DateOnly booksFrom,
        DateOnly from, DateOnly to, CancellationToken ct)
    {
        if (from < booksFrom)
        {
            from = booksFrom;
        }

        var ledgerRows = await FetchAsync(TallyTables.LedgerBalances,
            TallyTables.LedgerBalances.ToRequest(companyName, null, null, null, from, to), ct);
        var stockRows = await FetchAsync(TallyTables.StockValues,
            TallyTables.StockValues.ToRequest(companyName, null, null, null, from, to), ct);
        var trialXml = await FetchXmlAsync("Trial Balance", TallyTables.TrialBalanceRequest(companyName, from, to), ct);
        var sheetXml = await FetchXmlAsync("Balance Sheet", TallyTables.BalanceSheetRequest(companyName, from, to), ct);

        // The report lines name groups and ledgers; core says which is which and where each sits.
        var masters = new Masters(
            await ReadMastersAsync(connection, "SELECT [Name], ParentName, Nature FROM core.AccountGroup WHERE CompanyId = @CompanyId;", companyId, ct),
            await ReadMastersAsync(connection, "SELECT [Name], GroupName, Nature FROM core.Ledger WHERE CompanyId = @CompanyId;", companyId, ct));

        var ledgers = LedgerBalances(ledgerRows, masters);
        var stock = StockBalances(stockRows);
        var trial = TrialBalanceRows(ParseTrialBalance(trialXml), masters);
        var sheet = BalanceSheetRows(BalanceSheetParser.ParseLines(sheetXml), masters);
        var profit = ProfitAndLoss(ledgers, stock, TrialBalanceParser.Parse(trialXml), masters);

        var period = new object[] { companyId, from.ToDateTime(TimeOnly.MinValue), to.ToDateTime(TimeOnly.MinValue) };
        var ledgerTable = NewTable("LedgerBalance", ("LedgerName", typeof(string)), ("GroupName", typeof(string)), ("Nature", typeof(string)),
            ("OpeningBalance", typeof(decimal)), ("ClosingBalance", typeof(decimal)), ("ClosingDebit", typeof(decimal)), ("ClosingCredit", typeof(decimal)));
        foreach (var l in ledgers)
        {
            ledgerTable.Rows.Add([.. period, l.LedgerName, Db(l.GroupName), Db(l.Nature), l.Opening, l.Closing,
                l.Closing < 0 ? -l.Closing : 0m, l.Closing > 0 ? l.Closing : 0m]);
        }

        var stockTable = NewTable("StockBalance", ("StockItemName", typeof(string)), ("OpeningQty", typeof(decimal)), ("OpeningValue", typeof(decimal)),
            ("ClosingQty", typeof(decimal)), ("ClosingRate", typeof(decimal)), ("ClosingValue", typeof(decimal)));
        foreach (var s in stock)
        {
            stockTable.Rows.Add([.. period, s.StockItemName, s.OpeningQty, s.OpeningValue, s.ClosingQty, s.ClosingRate, s.ClosingValue]);
        }

        var trialTable = NewTable("TrialBalance", ("LineNo", typeof(int)), ("Name", typeof(string)), ("LineType", typeof(string)),
            ("ParentName", typeof(string)), ("IsTopLevel", typeof(bool)), ("ClosingDebit", typeof(decimal)), ("ClosingCredit", typeof(decimal)),
            ("ClosingBalance", typeof(decimal)));
        foreach (var t in trial)
        {
            trialTable.Rows.Add([.. period, t.LineNo, t.Name, t.LineType, Db(t.ParentName), t.IsTopLevel,
                t.ClosingBalance < 0 ? -t.ClosingBalance : 0m, t.ClosingBalance > 0 ? t.ClosingBalance : 0m, t.ClosingBalance]);
        }

        var profitTable = NewTable("ProfitAndLoss", ("IncomeLessExpenses", typeof(decimal)), ("OpeningStock", typeof(decimal)),
            ("ClosingStock", typeof(decimal)), ("SalesBillsToMake", typeof(decimal)), ("PurchaseBillsToCome", typeof(decimal)),
            ("UnadjustedForexGainLoss", typeof(decimal)), ("NetProfit", typeof(decimal)), ("TallyNetProfit", typeof(decimal)));
        profitTable.Rows.Add([.. period, profit.IncomeLessExpenses, profit.OpeningStock, profit.ClosingStock, profit.SalesBillsToMake,
            profit.PurchaseBillsToCome, profit.UnadjustedForexGainLoss, profit.NetProfit, Db(profit.TallyNetProfit)]);

        var sheetTable = NewTable("BalanceSheet", ("LineNo", typeof(int)), ("Name", typeof(string)), ("LineType", typeof(string)),
            ("Side", typeof(string)), ("ParentName", typeof(string)), ("IsTopLevel", typeof(bool)), ("SideAmount", typeof(decimal)),
            ("Balance", typeof(decimal)));
        foreach (var b in sheet)
        {
            sheetTable.Rows.Add([.. period, b.LineNo, b.Name, b.LineType, b.Side, Db(b.ParentName), b.IsTopLevel, b.SideAmount, b.Balance]);
        }

        await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(ct);
        await using (var clear = new SqlCommand("""
            DELETE FROM core.LedgerBalance WHERE CompanyId = @CompanyId AND PeriodFrom = @From AND PeriodTo = @To;
            DELETE FROM core.StockBalance WHERE CompanyId = @CompanyId AND PeriodFrom = @From AND PeriodTo = @To;
            DELETE FROM core.TrialBalance WHERE CompanyId = @CompanyId AND PeriodFrom = @From AND PeriodTo = @To;
            DELETE FROM core.ProfitAndLoss WHERE CompanyId = @CompanyId AND PeriodFrom = @From AND PeriodTo = @To;
            DELETE FROM core.BalanceSheet WHERE CompanyId = @CompanyId AND PeriodFrom = @From AND PeriodTo = @To;
            """, connection, tx))
        {
            clear.Parameters.AddWithValue("@CompanyId", companyId);
            clear.Parameters.Add("@From", SqlDbType.Date).Value = from.ToDateTime(TimeOnly.MinValue);
            clear.Parameters.Add("@To", SqlDbType.Date).Value = to.ToDateTime(TimeOnly.MinValue);
            await clear.ExecuteNonQueryAsync(ct);
        }

        foreach (var table in new[] { ledgerTable, stockTable, trialTable, profitTable, sheetTable })
        {
            await BulkInsertAsync(connection, tx, table, ct);
            table.Dispose();
        }

        await tx.CommitAsync(ct);
        _log($"  snapshot {from:yyyy-MM-dd}..{to:yyyy-MM-dd}: {ledgers.Count} ledgers, {stock.Count} stock items, " +
             $"{trial.Count} trial balance and {sheet.Count} balance sheet lines; net profit {profit.NetProfit:N2}.");
    }

    // --- mapping -------------------------------------------------------------------------------

    /// <summary>A group's parent or a ledger's group (null under Primary), and its nature.</summary>
    internal sealed record Master(string? Parent, string? Nature);

    /// <summary>core's groups and ledgers by name; Tally names compare without case.</summary>
    internal sealed record Masters(IReadOnlyDictionary<string, Master> Groups, IReadOnlyDictionary<string, Master> Ledgers);

    internal sealed record LedgerBalanceRow(string LedgerName, string? GroupName, string? Nature, decimal Opening, decimal Closing);

    internal sealed record StockBalanceRow(string StockItemName, decimal OpeningQty, decimal OpeningValue, decimal ClosingQty,
        decimal ClosingRate, decimal ClosingValue);

    internal sealed record TrialBalanceRow(int LineNo, string Name, string LineType, string? ParentName, bool IsTopLevel, decimal ClosingBalance);

    internal sealed record BalanceSheetRow(int LineNo, string Name, string LineType, string Side, string? ParentName, bool IsTopLevel,
        decimal SideAmount, decimal Balance);

    internal sealed record ProfitAndLossRow(decimal IncomeLessExpenses, decimal OpeningStock, decimal ClosingStock, decimal SalesBillsToMake,
        decimal PurchaseBillsToCome, decimal UnadjustedForexGainLoss, decimal? TallyNetProfit)
    {
        /// <summary>Computed the way Tally's Profit &amp; Loss A/c computes it; positive = profit.</summary>
        public decimal NetProfit => IncomeLessExpenses + ClosingStock - OpeningStock + SalesBillsToMake + PurchaseBillsToCome + UnadjustedForexGainLoss;
    }

    /// <summary>
    /// <see cref="TallyTables.LedgerBalances"/> rows (name, opening, closing; debit negative) with
    /// the group and nature core holds. Nameless rows are dropped and a repeated name keeps its
    /// first row, since the table holds one row per ledger and period.
    /// </summary>
    internal static List<LedgerBalanceRow> LedgerBalances(IReadOnlyList<string[]> rows, Masters masters) =>
        rows.Where(r => r[0].Length > 0)
            .DistinctBy(r => r[0], StringComparer.OrdinalIgnoreCase)
            .Select(r =>
            {
                var ledger = masters.Ledgers.GetValueOrDefault(r[0]);
                return new LedgerBalanceRow(r[0], ledger?.Parent, ledger?.Nature, ParseDecimal(r[1]), ParseDecimal(r[2]));
            })
            .ToList();

    /// <summary>
    /// <see cref="TallyTables.StockValues"/> rows. The values come debit-negative, as every amount
    /// does, and are negated so that stock on hand is positive.
    /// </summary>
    internal static List<StockBalanceRow> StockBalances(IReadOnlyList<string[]> rows) =>
        rows.Where(r => r[0].Length > 0)
            .DistinctBy(r => r[0], StringComparer.OrdinalIgnoreCase)
            .Select(r => new StockBalanceRow(r[0], ParseDecimal(r[3]), -ParseDecimal(r[1]), ParseDecimal(r[4]), ParseDecimal(r[5]), -ParseDecimal(r[2])))
            .ToList();

    /// <summary>
    /// The Trial Balance lines in report order: each <c>DSPDISPNAME</c> with the closing debit
    /// (<c>DSPCLDRAMTA</c>) and credit (<c>DSPCLCRAMTA</c>) after it, signed as
    /// <see cref="TrialBalanceParser"/> signs them (debit negative). Unlike that parser, a name that
    /// repeats keeps every line.
    /// </summary>
    internal static List<(string Name, decimal Balance)> ParseTrialBalance(string sanitizedXml)
    {
        var lines = new List<(string Name, decimal Balance)>();
        var current = -1;
        using var reader = new StringReader(sanitizedXml);
        using var xml = TallyXml.CreateReader(reader);
        xml.Read();
        while (!xml.EOF)
        {
            if (xml.NodeType == XmlNodeType.Element && xml.Name == "DSPDISPNAME")
            {
                // Reading the content moves past the end tag, so no further Read here.
                var name = xml.ReadElementContentAsString().Trim();
                lines.Add((name, 0m));
                current = lines.Count - 1;
            }
            else if (xml.NodeType == XmlNodeType.Element && xml.Name is "DSPCLDRAMTA" or "DSPCLCRAMTA")
            {
                var amount = ParseDecimal(xml.ReadElementContentAsString().Trim().Replace("(-)", "-"));
                if (current >= 0)
                {
                    lines[current] = (lines[current].Name, lines[current].Balance + amount);
                }
            }
            else
            {
                xml.Read();
            }
        }

        return lines.Where(l => l.Name.Length > 0).ToList();
    }

    /// <summary>
    /// Types each Trial Balance line from core: a group, a ledger, or Computed when core has no
    /// master of that name (Sales Bills to Make, Diff. in Opening Balances, ...). A line sits under
    /// its group's parent or its ledger's group; lines under Primary and computed lines are the
    /// top-level ones the total is summed over.
    /// </summary>
    internal static List<TrialBalanceRow> TrialBalanceRows(IReadOnlyList<(string Name, decimal Balance)> lines, Masters masters) =>
        lines.Select((l, i) =>
        {
            var (type, master) = masters.Groups.TryGetValue(l.Name, out var g) ? ("Group", g)
                : masters.Ledgers.TryGetValue(l.Name, out var led) ? ("Ledger", led)
                : ("Computed", null);
            var parent = string.IsNullOrEmpty(master?.Parent) ? null : master.Parent;
            return new TrialBalanceRow(i + 1, l.Name, type, parent, parent is null, l.Balance);
        }).ToList();

    /// <summary>
    /// Names and places the Balance Sheet lines. Tally lists the Liabilities side first, then
    /// Assets: a top-level group takes its side from its nature, a computed top-level line (Profit
    /// &amp; Loss A/c, Closing Stock, ...) stays on the side in progress, and a nested line sits on
    /// the side of the top-level line above it. Tally's export leaves out the Diff. in Opening
    /// Balances line, so when the sides' totals differ it is added at the end of the short side.
    /// </summary>
    internal static List<BalanceSheetRow> BalanceSheetRows(IReadOnlyList<BalanceSheetLine> lines, Masters masters)
    {
        var rows = new List<BalanceSheetRow>();
        var side = "Liabilities";
        string? top = null;
        foreach (var line in lines)
        {
            var group = masters.Groups.GetValueOrDefault(line.Name);
            var ledger = masters.Ledgers.GetValueOrDefault(line.Name);
            // A line with neither amount says nothing of its level; core's place for it decides.
            var isTop = line.IsTopLevel ?? string.IsNullOrEmpty((group ?? ledger)?.Parent);
            if (isTop)
            {
                top = line.Name;
                if (group is not null)
                {
                    side = group.Nature == "Assets" ? "Assets" : "Liabilities";
                }
            }

            var type = group is not null ? "Group" : ledger is not null && !isTop ? "Ledger" : "Computed";
            rows.Add(new BalanceSheetRow(0, line.Name, type, side, isTop ? null : top, isTop,
                side == "Liabilities" ? line.Balance : -line.Balance, line.Balance));
        }

        // Balance is credit-positive, so a positive difference is a credit that the Liabilities
        // side lacks, and a negative one a debit that the Assets side lacks.
        var difference = rows.Where(r => r.IsTopLevel).Sum(r => r.Side == "Assets" ? r.SideAmount : -r.SideAmount);
        if (difference != 0)
        {
            var diffSide = difference > 0 ? "Liabilities" : "Assets";
            var at = diffSide == "Liabilities" ? rows.FindIndex(r => r.Side == "Assets") : -1;
            rows.Insert(at < 0 ? rows.Count : at, new BalanceSheetRow(0, "Diff. in Opening Balances", "Computed", diffSide, null, true,
                Math.Abs(difference), difference));
        }

        return rows.Select((r, i) => r with { LineNo = i + 1 }).ToList();
    }

    /// <summary>
    /// The year's profit from its parts, as core.ProfitAndLoss describes them: the revenue ledgers'
    /// closing balances, the stock values, and the Trial Balance's computed lines (the forex line
    /// negated, so a gain is positive). TallyNetProfit is the movement of the ledger under Primary,
    /// Tally's Profit &amp; Loss A/c; null when core has none.
    /// </summary>
    internal static ProfitAndLossRow ProfitAndLoss(IReadOnlyList<LedgerBalanceRow> ledgers, IReadOnlyList<StockBalanceRow> stock,
        IReadOnlyDictionary<string, decimal> trialBalance, Masters masters)
    {
        var profitAndLoss = ledgers.FirstOrDefault(l => masters.Ledgers.TryGetValue(l.LedgerName, out var m) && string.IsNullOrEmpty(m.Parent));
        return new ProfitAndLossRow(
            ledgers.Where(l => l.Nature is "Income" or "Expenses").Sum(l => l.Closing),
            stock.Sum(s => s.OpeningValue),
            stock.Sum(s => s.ClosingValue),
            trialBalance.GetValueOrDefault("Sales Bills to Make"),
            trialBalance.GetValueOrDefault("Purchase Bills to Come"),
            -trialBalance.GetValueOrDefault("Unadjusted Forex Gain/Loss"),
            profitAndLoss is null ? null : profitAndLoss.Closing - profitAndLoss.Opening);
    }

    // --- Tally and SQL -------------------------------------------------------------------------

    private async Task<string> FetchXmlAsync(string name, string request, CancellationToken ct)
    {
        var xml = XmlSanitizer.Sanitize((await _tally.SendAsync(request, ct)).Text).Xml;
        var error = TallyResponseCheck.FindError(xml);
        if (error is not null)
        {
            throw new InvalidOperationException("Tally returned an error for " + name + ": " + error);
        }

        return xml;
    }

    private async Task<IReadOnlyList<string[]>> FetchAsync(FlatTable table, string request, CancellationToken ct)
        => FlatReportParser.Parse(await FetchXmlAsync(table.Name, request, ct), table.Fields.Count);

    private static async Task<Dictionary<string, Master>> ReadMastersAsync(SqlConnection c, string sql, int companyId, CancellationToken ct)
    {
        var result = new Dictionary<string, Master>(StringComparer.OrdinalIgnoreCase);
        await using var cmd = new SqlCommand(sql, c);
        cmd.Parameters.AddWithValue("@CompanyId", companyId);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            result[r.GetString(0)] = new Master(r.IsDBNull(1) ? null : r.GetString(1), r.IsDBNull(2) ? null : r.GetString(2));
        }

        return result;
    }

    /// <summary>A table named after its core table, led by the CompanyId, PeriodFrom and PeriodTo every snapshot row carries.</summary>
    private static DataTable NewTable(string name, params (string Column, Type Type)[] columns)
    {
        var data = new DataTable(name);
        data.Columns.Add("CompanyId", typeof(int));
        data.Columns.Add("PeriodFrom", typeof(DateTime));
        data.Columns.Add("PeriodTo", typeof(DateTime));
        foreach (var (column, type) in columns)
        {
            data.Columns.Add(column, type);
        }

        return data;
    }

    private static async Task BulkInsertAsync(SqlConnection c, SqlTransaction tx, DataTable data, CancellationToken ct)
    {
        if (data.Rows.Count == 0)
        {
            return;
        }

        using var bulk = new SqlBulkCopy(c, SqlBulkCopyOptions.Default, tx)
        {
            DestinationTableName = "core." + data.TableName,
            BulkCopyTimeout = 600,
        };
        // Mapped by name: Id is an identity and SyncedAt takes its default, so neither is sent.
        foreach (DataColumn column in data.Columns)
        {
            bulk.ColumnMappings.Add(column.ColumnName, column.ColumnName);
        }

        await bulk.WriteToServerAsync(data, ct);
    }

    private static object Db(object? value) => value ?? DBNull.Value;

    private static decimal ParseDecimal(string value)
        => decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : 0m;
}
