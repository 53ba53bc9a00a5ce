/*
 * Checks the SnapshotWriter helpers against fixed inputs. One helper splits a period into
 * April-to-March financial years; the others turn parsed trial balance, balance sheet, ledger and
 * stock data into numbered rows, using the shared Books masters. Each test feeds in literal XML or
 * string rows and compares whole records, so any change to row order, numbering, sign or type
 * names fails an equality check.
 */
using Valralin.TallySync.Engine;
using Valralin.TallySync.Tally;
using static Valralin.TallySync.Engine.SnapshotWriter;

namespace Valralin.TallySync.Tests;

public class EngineTests
{
    private static DateOnly D(int y, int m, int d) => new(y, m, d);

    /// <summary>
    /// Groups come in the first case-insensitive map and ledgers in the second, as the Group and
    /// Ledger types in the row tests show. Each Master holds a parent group (null at the top) and a
    /// class. Names missing from both maps, such as Sales Bills to Make or Closing Stock, come out
    /// as Computed rows.
    /// </summary>
    private static readonly Masters Books = new(
        new Dictionary<string, Master>(StringComparer.OrdinalIgnoreCase)
        {
            ["Capital Account"] = new(null, "Liabilities"),
            ["Current Assets"] = new(null, "Assets"),
            ["Bank Accounts"] = new("Current Assets", "Assets"),
            ["Sales Accounts"] = new(null, "Income"),
            ["Indirect Expenses"] = new(null, "Expenses"),
        },
        new Dictionary<string, Master>(StringComparer.OrdinalIgnoreCase)
        {
            ["Owner"] = new("Capital Account", "Liabilities"),
            ["HDFC Bank"] = new("Bank Accounts", "Assets"),
            ["Sales"] = new("Sales Accounts", "Income"),
            ["Rent"] = new("Indirect Expenses", "Expenses"),
            ["Profit & Loss A/c"] = new(null, null),
        });

    [Fact]
    public void A_full_load_gets_every_financial_year_of_its_period_the_first_from_the_books_start()
    {
        // FullLoader's shape: three arguments, element 1 is the period's start.
        var years = new List<(DateOnly, DateOnly)>();
        // The period runs from 2023-05-01 to 2025-01-10, so it touches the years starting April
        // 2023 and April 2024. The first year is clipped to the books' start of 2023-06-15, while
        // the last runs to its full 31 March end rather than stopping at the period end.
        foreach (var (first, last) in SnapshotWriter.FinancialYears(D(2023, 6, 15), D(2023, 5, 1), D(2025, 1, 10)))
        {
            years.Add((first, last));
        }

        Assert.Equal([(D(2023, 6, 15), D(2024, 3, 31)), (D(2024, 4, 1), D(2025, 3, 31))], years);
    }

    [Fact]
    public void An_incremental_sync_gets_at_most_the_latest_years_up_to_today()
    {
        // IncrementalSync's shape: a cap of 5 keeps the years closest to today.
        var years = SnapshotWriter.FinancialYears(D(2015, 4, 1), D(2016, 2, 1), D(2025, 5, 5), 5).ToList();
        // With books from April 2015 and a period from February 2016 to May 2025, eleven years are
        // spanned, 2015-16 to 2025-26. The cap of 5 drops the oldest six, so 2021-22 comes first
        // and the current year last.
        Assert.Equal(5, years.Count);
        Assert.Equal((D(2021, 4, 1), D(2022, 3, 31)), years[0]);
        Assert.Equal((D(2025, 4, 1), D(2026, 3, 31)), years[^1]);
    }

    [Fact]
    public void January_to_March_belong_to_the_year_begun_the_April_before_and_nothing_precedes_the_books()
    {
        // 31 March 2024 still falls in the year begun April 2023, and 1 April 2024 opens the next,
        // so this two-day period yields two years.
        Assert.Equal([(D(2023, 4, 1), D(2024, 3, 31)), (D(2024, 4, 1), D(2025, 3, 31))],
            SnapshotWriter.FinancialYears(D(2000, 4, 1), D(2024, 3, 31), D(2024, 4, 1)));
        // A period that ends before the books start yields no years, and so does one whose start
        // lies after its end.
        Assert.Empty(SnapshotWriter.FinancialYears(D(2024, 6, 1), D(2024, 4, 1), D(2024, 5, 31)));
        Assert.Empty(SnapshotWriter.FinancialYears(D(2020, 4, 1), D(2024, 5, 2), D(2024, 5, 1)));
    }

    [Fact]
    public void Trial_balance_lines_are_typed_and_placed_from_core_so_the_top_level_lines_balance()
    {
        // Builds one line as Tally nests it: a display name, then a closing debit and a closing
        // credit amount, either of which may be blank.
        static string Line(string name, string dr, string cr) =>
            $"<DSPACCNAME><DSPDISPNAME>{name}</DSPDISPNAME></DSPACCNAME><DSPACCINFO><DSPCLDRAMT><DSPCLDRAMTA>{dr}</DSPCLDRAMTA></DSPCLDRAMT>"
            + $"<DSPCLCRAMT><DSPCLCRAMTA>{cr}</DSPCLCRAMTA></DSPCLCRAMT></DSPACCINFO>";
        // Amounts carry thousands separators and come in both the -2,100.00 and (-)2,100.00 forms.
        // The expected rows show that both parse to -2100, with debits negative and credits
        // positive.
        var xml = XmlSanitizer.Sanitize("<ENVELOPE>" + Line("Capital Account", "", "1,000.00") + Line("Owner", "", "1,000.00")
            + Line("Current Assets", "-2,100.00", "") + Line("Bank Accounts", "(-)2,100.00", "") + Line("HDFC Bank", "-2,100.00", "")
            + Line("Sales Accounts", "", "900.00") + Line("Sales", "", "900.00") + Line("Sales Bills to Make", "", "200.00") + "</ENVELOPE>").Xml;

        // Rows keep the input order and are numbered from 1. Sales Bills to Make is in neither
        // master map, so it becomes a top-level Computed row with no parent.
        var rows = TrialBalanceRows(ParseTrialBalance(xml), Books);

        Assert.Equal(
        [
            new(1, "Capital Account", "Group", null, true, 1000m),
            new(2, "Owner", "Ledger", "Capital Account", false, 1000m),
            new(3, "Current Assets", "Group", null, true, -2100m),
            new(4, "Bank Accounts", "Group", "Current Assets", false, -2100m),
            new(5, "HDFC Bank", "Ledger", "Bank Accounts", false, -2100m),
            new(6, "Sales Accounts", "Group", null, true, 900m),
            new(7, "Sales", "Ledger", "Sales Accounts", false, 900m),
            new TrialBalanceRow(8, "Sales Bills to Make", "Computed", null, true, 200m),
        ], rows);
        // Only top-level rows are summed, so nested amounts are not counted twice: 1000 - 2100 +
        // 900 + 200 = 0.
        Assert.Equal(0m, rows.Where(r => r.IsTopLevel).Sum(r => r.ClosingBalance));
    }

    [Fact]
    public void Balance_sheet_lines_get_their_side_and_parent_and_the_missing_opening_difference_is_added()
    {
        static string Line(string name, string sub, string main) =>
            $"<BSNAME><DSPACCNAME><DSPDISPNAME>{name}</DSPDISPNAME></DSPACCNAME></BSNAME><BSAMT><BSSUBAMT>{sub}</BSSUBAMT><BSMAINAMT>{main}</BSMAINAMT></BSAMT>";
        var lines = BalanceSheetParser.ParseLines(XmlSanitizer.Sanitize("<ENVELOPE>" + Line("Capital Account", "", "1,000.00")
            + Line("Owner", "1,000.00", "") + Line("Profit & Loss A/c", "", "1,100.00") + Line("Current Assets", "", "-2,000.00")
            + Line("Bank Accounts", "-2,000.00", "") + Line("Closing Stock", "", "(-)300.00") + "</ENVELOPE>").Xml);

        // The last two fields are the shown amount and a signed one, which is negative on the
        // assets side. The credit P&L A/c lands with liabilities and the (-)300.00 Closing Stock
        // with assets, and the difference row follows the last liabilities row.
        var rows = BalanceSheetRows(lines, Books);

        // Assets 2,300 against liabilities 2,100: the liabilities side is short by 200.
        Assert.Equal(
        [
            new(1, "Capital Account", "Group", "Liabilities", null, true, 1000m, 1000m),
            new(2, "Owner", "Ledger", "Liabilities", "Capital Account", false, 1000m, 1000m),
            new(3, "Profit & Loss A/c", "Computed", "Liabilities", null, true, 1100m, 1100m),
            new(4, "Diff. in Opening Balances", "Computed", "Liabilities", null, true, 200m, 200m),
            new(5, "Current Assets", "Group", "Assets", null, true, 2000m, -2000m),
            new(6, "Bank Accounts", "Group", "Assets", "Current Assets", false, 2000m, -2000m),
            new BalanceSheetRow(7, "Closing Stock", "Computed", "Assets", null, true, 300m, -300m),
        ], rows);

        // A short assets side gets the line last, as a debit.
        var diff = BalanceSheetRows(lines.Where(l => l.Name != "Closing Stock").ToList(), Books)[^1];
        // Without Closing Stock, assets are 2,000 against 2,100 of liabilities, so 100 is added as
        // row 6, shown as 100 and signed as -100.
        Assert.Equal(new BalanceSheetRow(6, "Diff. in Opening Balances", "Computed", "Assets", null, true, 100m, -100m), diff);
    }

    [Fact]
    public void Profit_and_loss_adds_stock_and_tallys_computed_lines_to_the_revenue_ledgers()
    {
        // Each input row is a name, an opening balance and a closing balance. Of the six rows, the
        // blank name and the repeated Sales are dropped, and Sales keeps 900 rather than adding
        // the repeat's 1.
        var ledgers = LedgerBalances(
        [
            ["Sales", "0", "900.00"], ["Rent", "0", "-300.00"], ["Owner", "-5", "-10"],
            ["Profit & Loss A/c", "100.00", "700.00"], ["Sales", "1", "1"], ["", "0", "5"],
        ], Books);
        // The negative stock values -100.00 and -250.00 come back as 100 and 250.
        var stock = StockBalances([["Widget", "-100.00", "-250.00", "10", "25", "10"]]);
        var trialBalance = new Dictionary<string, decimal>
        {
            ["Sales Bills to Make"] = 200m, ["Purchase Bills to Come"] = -50m, ["Unadjusted Forex Gain/Loss"] = -30m,
        };

        var profit = ProfitAndLoss(ledgers, stock, trialBalance, Books);

        Assert.Equal(4, ledgers.Count);
        Assert.Equal(new LedgerBalanceRow("Sales", "Sales Accounts", "Income", 0m, 900m), ledgers[0]);
        Assert.Equal(new StockBalanceRow("Widget", 10m, 100m, 25m, 10m, 250m), stock[0]);
        Assert.Equal(new ProfitAndLossRow(600m, 100m, 250m, 200m, -50m, 30m, 600m), profit);
        // 930 is 600 (Sales 900 less Rent 300), less opening stock 100, plus closing stock 250,
        // plus 200 and -50 from the bills lines, plus the forex line's 30. The Liabilities ledger
        // Owner plays no part.
        Assert.Equal(930m, profit.NetProfit);
        // Sales and Rent alone lack the Profit & Loss ledger, so TallyNetProfit is null.
        Assert.Null(ProfitAndLoss(ledgers.Take(2).ToList(), stock, trialBalance, Books).TallyNetProfit);
    }
}
