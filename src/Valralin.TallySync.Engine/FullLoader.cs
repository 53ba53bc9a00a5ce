/*
 * Runs a full load of one Tally company into SQL Server for a date range. It reads the company
 * header from Tally and records a run in ctl.SyncRun, then stages every master, voucher and GST
 * table. Inside one transaction it rebuilds the core tables for the period, along with the
 * watermarks and the sync state. Vouchers are fetched in date batches planned from Tally's
 * per-date voucher counts, or in calendar months when those counts fail. After the commit it
 * clears staging, writes balance snapshots per financial year and reconciles ledger closing
 * balances against Tally's own figures. The run id also serves as the load batch id, so the staged
 * rows and core refreshes of one run share it.
 */
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Xml;
using Valralin.TallySync.Data;
using Valralin.TallySync.Tally;
using Microsoft.Data.SqlClient;

namespace Valralin.TallySync.Engine;

/// <summary>
/// Holds only the Tally client, the connection string and the log sink. Each RunAsync call opens
/// its own connection, so no state is kept from one run to the next.
/// </summary>
public sealed class FullLoader
{
    /// <summary>Vouchers are fetched at most this many at a time.</summary>
    public const int VoucherBatchSize = 5000;

    private readonly TallyXmlClient _tally;
    private readonly string _connectionString;
    /// <summary>
    /// Receives every progress line and warning the loader emits, including the per-batch and
    /// per-table lines.
    /// </summary>
    private readonly Action<string> _log;

    /// <summary>Scalar masters, master details, then vouchers.</summary>
    private static List<FlatTable> AllTables =>
        [.. TallyTables.Masters, .. TallyTables.MasterDetails, .. TallyTables.VoucherTables];

    /// <summary>Parents before children; vouchers last.</summary>
    private static List<string> LoadOrder
    {
        get
        {
            // Rebuilt on every access. Step 2 stages tables in this order and step 3 refreshes
            // core in the same order, and the per-table results are matched to names by position,
            // so both loops must walk the same list.
            var order = new List<string>();
            order.AddRange(TallyTables.Masters.Select(t => t.Name));
            order.AddRange(TallyTables.MasterDetails.Select(t => t.Name));
            // StockItemGstRate is not a FlatTable in AllTables. RunAsync recognises it by name and
            // stages it through GstExtract, after the stock items and before any voucher table.
            order.Add("StockItemGstRate");
            order.AddRange(TallyTables.VoucherTables.Select(t => t.Name));
            // The GST voucher table names are also absent from AllTables, so flatTables yields
            // null for them and they are staged through GstExtract, batch by batch.
            order.AddRange(GstExtract.VoucherTables);
            return order;
        }
    }

    /// <summary>Tables loaded by a run, in load order -- the denominator of "loaded n of m".</summary>
    public static int TableCount => LoadOrder.Count;

    public FullLoader(TallyXmlClient tally, string connectionString, Action<string> log)
    {
        _tally = tally;
        _connectionString = connectionString;
        _log = log;
    }

    /// <summary>Fetches <paramref name="from"/>..<paramref name="to"/> (inclusive) and loads it into core.</summary>
    public async Task<LoadResult> RunAsync(string companyName, DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        // 1 -- company and counters.
        var companyTable = TallyTables.CompanyInfo(companyName);
        // Columns read from row 0: 0 is the name, 1 the GUID, 2 and 3 the master and voucher alter
        // counters, 4 the books-from date as yyyy-MM-dd, and 6 the base currency when present. No
        // row at all raises TallyCompanyNotOpenException before anything touches the database.
        var companyRow = await FetchAsync(companyTable, companyTable.ToRequest(companyName), ct);
        if (companyRow.Count == 0)
        {
            throw new TallyCompanyNotOpenException(companyName);
        }

        // Unparseable counters become 0 and an unparseable date becomes null, so a malformed
        // header does not stop the load. A null booksFrom later falls back to the load start.
        var (tallyName, tallyGuid, altMstId, altVchId, booksFrom) = (
            companyRow[0][0], companyRow[0][1], ParseLong(companyRow[0][2]), ParseLong(companyRow[0][3]),
            ParseDate(companyRow[0][4]));
        var baseCurrency = companyRow[0].Length > 6 ? companyRow[0][6] : string.Empty;

        // This one connection serves staging, the transaction, snapshots and reconciliation, and
        // it stays open until RunAsync returns.
        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync(ct);

        // The company is matched on its Tally GUID, not its name, so a renamed company keeps its
        // CompanyId.
        var companyId = await UpsertCompanyAsync(connection, tallyGuid, tallyName, booksFrom, baseCurrency, ct);

        var startedAt = DateTime.UtcNow;
        // The run row is written outside any transaction, so it survives a rollback and can still
        // be marked Failed. Its id becomes loadBatchId, which tags this run's staging rows.
        var runId = await StartRunAsync(connection, companyId, ct);
        var loadBatchId = runId;
        _log($"Company \"{tallyName}\" = CompanyId {companyId}; run {runId}.");

        // 2 -- all tables into staging, so one transaction can clear and repopulate and roll back whole.
        var tables = new List<TableLoadResult>();
        var loadOrder = LoadOrder;
        var flatTables = AllTables.ToDictionary(t => t.Name);
        var gst = new GstExtract(FetchAsync, FetchXmlAsync, _log);

        try
        {
            // Batches are planned once, before any table is staged, and every voucher table, the
            // GST ones included, reuses the same date ranges.
            var batches = await PlanVoucherBatchesAsync(companyName, from, to, ct);

            foreach (var name in loadOrder)
            {
                // Voucher tables, including the GST ones, are fetched batch by batch.
                var isVoucherGst = GstExtract.VoucherTables.Contains(name);
                var table = flatTables.GetValueOrDefault(name);
                // && binds tighter than ||. A name is batched when it is a GST voucher table, or
                // when it is a FlatTable listed in TallyTables.VoucherTables.
                var batched = isVoucherGst || table != null && TallyTables.VoucherTables.Contains(table);
                var timer = Stopwatch.StartNew();
                var rowCount = 0;

                if (name == "StockItemGstRate")
                {
                    rowCount = await gst.StageStockItemRatesAsync(connection, companyName, loadBatchId, ct);
                }
                else if (!batched)
                {
                    // table is non-null here, because the only names missing from AllTables are
                    // StockItemGstRate and the GST voucher tables, and other branches handle both.
                    // Masters are fetched whole, with no date range.
                    var rows = await FetchAsync(table!, table!.ToRequest(companyName), ct);
                    await StagingWriter.BulkLoadAsync(connection, name, table!.Headers, rows, loadBatchId, ct);
                    rowCount = rows.Count;
                }
                else
                {
                    for (var i = 0; i < batches.Count; i++)
                    {
                        var (batchFrom, batchTo, vouchers) = batches[i];
                        int added;
                        if (isVoucherGst)
                        {
                            // Passes rowCount + 1, one past the rows already staged for this table
                            // by earlier batches; the BulkLoadAsync call below does the same.
                            added = await gst.StageVoucherTableAsync(connection, name, companyName, loadBatchId,
                                batchFrom, batchTo, null, rowCount + 1, ct);
                            // Once GstExtract reports the table skipped, its remaining batches are
                            // not fetched, and step 3 leaves out its core refresh too.
                            if (gst.IsSkipped(name))
                            {
                                break;
                            }
                        }
                        else
                        {
                            var rows = await FetchAsync(table!, table!.ToRequest(companyName, batchFrom, batchTo), ct);
                            await StagingWriter.BulkLoadAsync(connection, name, table!.Headers, rows, loadBatchId,
                                ct, rowCount + 1);
                            added = rows.Count;
                        }

                        rowCount += added;

                        if (batches.Count > 1)
                        {
                            _log($"  batch {i + 1}/{batches.Count} {name} {batchFrom:yyyy-MM-dd}..{batchTo:yyyy-MM-dd}: {vouchers} vouchers, {added} rows");
                        }
                    }
                }

                // Loaded stays 0 until step 3. tables gets exactly one entry per name in
                // loadOrder, so in step 3 tables[i] belongs to loadOrder[i].
                tables.Add(new TableLoadResult(name, rowCount, 0, timer.Elapsed.TotalSeconds));
                _log($"  fetched {name,-22} {rowCount,7} rows  {timer.Elapsed.TotalSeconds,6:F2} s");
            }

            // 3 -- transactional core refresh for the period.
            var totalLoaded = 0;
            // The core refreshes, base types, watermarks and sync state all commit together. An
            // exception before CommitAsync leaves the transaction uncommitted, and disposing it
            // then rolls everything back.
            var tx = (SqlTransaction)await connection.BeginTransactionAsync(ct);
            try
            {
                for (var i = 0; i < loadOrder.Count; i++)
                {
                    var name = loadOrder[i];
                    if (gst.IsSkipped(name))
                    {
                        continue;
                    }

                    // Each FullRefresh script gets @CompanyId, @LoadBatchId, @From and @To. The
                    // appended SELECT @@ROWCOUNT makes the scalar the row count of the script's
                    // last statement, which is recorded as that table's Loaded figure and added to
                    // the total.
                    var loaded = await ExecuteScalarIntAsync(connection, tx, CoreTransforms.FullRefresh[name] + "\nSELECT @@ROWCOUNT;",
                        companyId, loadBatchId, from, to, ct);
                    tables[i] = tables[i] with { Loaded = loaded };
                    totalLoaded += loaded;

                    // Resolve each voucher type's parent chain to its root base type, once the core
                    // table holds all of it.
                    if (name == "VoucherType")
                    {
                        // Walks each type's ParentName links upward, stopping at a null parent, at
                        // a type that names itself, or at depth 20. The deepest name reached
                        // becomes BaseType, cut to 50 characters. For example, a chain "Sales GST"
                        // → "Sales Local" → "Sales" (no parent) yields rows at depths 0, 1 and 2,
                        // so BaseType is "Sales". A type whose parent is missing from the table
                        // keeps its own name. This must run after the VoucherType refresh, because
                        // the chain reads the freshly loaded rows.
                        await ExecuteAsync(connection, tx, """
                            WITH chain AS (
                                SELECT Id, Name AS Cur, ParentName AS Par, 0 AS Depth
                                FROM core.VoucherType WHERE CompanyId = @CompanyId
                                UNION ALL
                                SELECT c.Id, p.Name, p.ParentName, c.Depth + 1
                                FROM chain c
                                JOIN core.VoucherType p ON p.CompanyId = @CompanyId AND p.Name = c.Par
                                WHERE c.Par IS NOT NULL AND c.Par <> c.Cur AND c.Depth < 20
                            )
                            UPDATE vt SET BaseType = LEFT(b.Cur, 50)
                            FROM core.VoucherType vt
                            CROSS APPLY (SELECT TOP 1 ch.Cur FROM chain ch WHERE ch.Id = vt.Id ORDER BY ch.Depth DESC) b
                            WHERE vt.CompanyId = @CompanyId
                            OPTION (MAXRECURSION 25);
                            """,
                            companyId, loadBatchId, from, to, ct);
                    }
                }

                // Runs after the loop, once every VoucherType row has its BaseType. It touches
                // only vouchers dated within the period, and a voucher whose type name matches no
                // VoucherType row keeps its current value.
                await ExecuteAsync(connection, tx, """
                    UPDATE v SET BaseVoucherType = vt.BaseType
                    FROM core.Voucher v
                    JOIN core.VoucherType vt ON vt.CompanyId = v.CompanyId AND vt.Name = v.VoucherTypeName
                    WHERE v.CompanyId = @CompanyId AND v.[Date] BETWEEN @From AND @To;
                    """, companyId, loadBatchId, from, to, ct);

                // Highest AlterId = the high-water mark for incremental sync. Taken from the whole
                // table, not just the loaded period: AlterIds are company-wide and a row outside the
                // period must not be fetched again by the next incremental run.
                await ExecuteAsync(connection, tx, """
                    MERGE ctl.SyncWatermark AS t
                    USING (
                        SELECT N'AccountGroup' AS Entity, MAX(AlterId) AS LastAlterId FROM core.AccountGroup WHERE CompanyId = @CompanyId
                        UNION ALL SELECT N'Ledger', MAX(AlterId) FROM core.Ledger WHERE CompanyId = @CompanyId
                        UNION ALL SELECT N'VoucherType', MAX(AlterId) FROM core.VoucherType WHERE CompanyId = @CompanyId
                        UNION ALL SELECT N'Currency', MAX(AlterId) FROM core.Currency WHERE CompanyId = @CompanyId
                        UNION ALL SELECT N'CostCategory', MAX(AlterId) FROM core.CostCategory WHERE CompanyId = @CompanyId
                        UNION ALL SELECT N'CostCentre', MAX(AlterId) FROM core.CostCentre WHERE CompanyId = @CompanyId
                        UNION ALL SELECT N'Unit', MAX(AlterId) FROM core.Unit WHERE CompanyId = @CompanyId
                        UNION ALL SELECT N'Godown', MAX(AlterId) FROM core.Godown WHERE CompanyId = @CompanyId
                        UNION ALL SELECT N'StockGroup', MAX(AlterId) FROM core.StockGroup WHERE CompanyId = @CompanyId
                        UNION ALL SELECT N'StockCategory', MAX(AlterId) FROM core.StockCategory WHERE CompanyId = @CompanyId
                        UNION ALL SELECT N'StockItem', MAX(AlterId) FROM core.StockItem WHERE CompanyId = @CompanyId
                        UNION ALL SELECT N'Voucher', MAX(AlterId) FROM core.Voucher WHERE CompanyId = @CompanyId
                    ) AS s ON t.CompanyId = @CompanyId AND t.Entity = s.Entity
                    WHEN MATCHED THEN UPDATE SET LastAlterId = ISNULL(s.LastAlterId, 0), UpdatedAt = SYSUTCDATETIME()
                    WHEN NOT MATCHED THEN INSERT (CompanyId, Entity, LastAlterId) VALUES (@CompanyId, s.Entity, ISNULL(s.LastAlterId, 0));
                    """, companyId, loadBatchId, from, to, ct);

                // Stores altMstId and altVchId as they were read from Tally before anything was
                // fetched, with startedAt from before staging began.
                await UpsertSyncStateAsync(connection, tx, companyId, altMstId, altVchId, startedAt, ct);
                await tx.CommitAsync(ct);
            }
            finally
            {
                await tx.DisposeAsync();
            }

            // Staging is cleared after the commit. A failure from here on is a warning, not a
            // failed run: core data and sync state are already committed.
            try
            {
                // Removes the rows tagged with this run's batch id for every table in loadOrder,
                // then lets GstExtract update the company row.
                await StagingWriter.ClearAsync(connection, loadOrder, loadBatchId, ct);

                await gst.UpdateCompanyGstinAsync(connection, companyName, companyId, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _log($"  WARNING clean-up after the commit failed: {ex.Message}");
            }

            // totalLoaded is the sum of the per-table Loaded counts from step 3; tables that
            // GstExtract skipped add nothing.
            await FinishRunAsync(connection, runId, "Succeeded", totalLoaded, null, ct);
            _log($"Loaded {totalLoaded} rows into core.");
        }
        catch (Exception ex)
        {
            // Uses CancellationToken.None so that a cancelled run is still recorded as Failed with
            // its message. The original exception is then rethrown.
            await FinishRunAsync(connection, runId, "Failed", 0, ex.Message, CancellationToken.None);
            throw;
        }

        // Balance snapshots, one per financial year from BooksFrom.
        // Failures here are warnings, not failures: the picture is already loaded.
        var snapshots = new SnapshotWriter(_tally, _log);
        // Runs only after the run is recorded Succeeded. The periods start at booksFrom, or at the
        // load start when Tally gave no books date. Each period is tried on its own, so one
        // failure does not skip the rest, but cancellation still ends the loop.
        foreach (var (snapshotFrom, snapshotTo) in SnapshotWriter.FinancialYears(booksFrom ?? from, from, to))
        {
            try
            {
                await snapshots.WriteAsync(connection, companyName, companyId, booksFrom ?? from, snapshotFrom, snapshotTo, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _log($"  WARNING snapshot {snapshotFrom:yyyy-MM-dd}..{snapshotTo:yyyy-MM-dd} failed: {ex.Message}");
            }
        }

        // 4 -- reconcile the loaded period against Tally's own numbers: per-ledger closing balances and
        // Profit & Loss over the period.
        var reconciliation = await ReconcileAsync(connection, companyName, companyId, booksFrom ?? from, from, to, baseCurrency, ct);

        return new LoadResult(companyId, runId, altMstId, altVchId, tables, reconciliation);
    }

    /// <summary>
    /// Compares the loaded data against Tally: per-ledger closing balances up to <paramref name="to"/>,
    /// with the stock values and trial-balance figures that make up Profit & Loss.
    /// </summary>
    private async Task<ReconciliationResult> ReconcileAsync(SqlConnection connection, string companyName, int companyId,
        DateOnly booksFrom, DateOnly loadFrom, DateOnly to, string baseCurrency, CancellationToken ct)
    {
        // Tally's balances are requested from booksFrom, not from the load start, so Tally's
        // closing figures cover all vouchers since the books began.
        var ledgerRequest = TallyTables.LedgerBalances.ToRequest(companyName, null, null, null, booksFrom, to);
        var ledgerRows = await FetchAsync(TallyTables.LedgerBalances, ledgerRequest, ct);
        // Rows with an empty ledger name are dropped. For duplicate names the first row's column 2
        // is kept, and an unparseable amount counts as 0.
        var tallyClosing = ledgerRows
            .Where(r => r[0].Length > 0)
            .GroupBy(r => r[0])
            .ToDictionary(g => g.Key, g => ParseDecimal(g.First()[2]));

        // Opening and closing stock values from Tally for the whole picture.
        var stockRequest = TallyTables.StockValues.ToRequest(companyName, null, null, null, booksFrom, to);
        var stockRows = await FetchAsync(TallyTables.StockValues, stockRequest, ct);
        // Each is the negated sum, over all stock rows, of column 1 and column 2 respectively.
        var openingStock = -stockRows.Sum(r => ParseDecimal(r[1]));
        var closingStock = -stockRows.Sum(r => ParseDecimal(r[2]));

        // Tally's trial balance supplies the pending bills and the unadjusted forex revaluation.
        var trialBalance = TrialBalanceParser.Parse(XmlSanitizer.Sanitize(
            (await _tally.SendAsync(TallyTables.TrialBalanceRequest(companyName, booksFrom, to), ct)).Text).Xml);
        // Heads missing from the trial balance default to 0. The forex figure is negated before
        // use.
        var billsToMake = trialBalance.GetValueOrDefault("Sales Bills to Make");
        var billsToCome = trialBalance.GetValueOrDefault("Purchase Bills to Come");
        var forexAdjustment = -trialBalance.GetValueOrDefault("Unadjusted Forex Gain/Loss");

        var sqlClosing = new Dictionary<string, decimal>();
        var revenueNet = 0m;

        // Ledger closing balances from core: opening balance plus non-optional vouchers up to @To.
        // Ledgers without a group also take the net revenue and the stock change.
        const string sql = """
            WITH bal AS (
                SELECT l.Name, l.GroupName, l.OpeningBalance + ISNULL(SUM(e.Amount), 0) AS Closing
                FROM core.Ledger l
                LEFT JOIN (core.VoucherLedgerEntry e
                           JOIN core.Voucher v ON v.VoucherId = e.VoucherId AND v.IsOptional = 0 AND v.[Date] <= @To)
                    ON v.CompanyId = l.CompanyId AND e.LedgerName = l.Name
                WHERE l.CompanyId = @CompanyId
                GROUP BY l.Name, l.GroupName, l.OpeningBalance
            ),
            revenue AS (
                SELECT ISNULL(SUM(b.Closing), 0) AS Net
                FROM bal b
                JOIN core.AccountGroup g ON g.CompanyId = @CompanyId AND g.Name = b.GroupName AND g.IsRevenue = 1
            )
            SELECT b.Name,
                   b.Closing + CASE WHEN b.GroupName IS NULL THEN r.Net + @StockChange ELSE 0 END AS ClosingBalance,
                   r.Net AS RevenueNet
            FROM bal b CROSS JOIN revenue r;
            """;
        // Returns one row per core ledger of the company. RevenueNet is identical on every row
        // because of the CROSS JOIN, so the repeated assignment keeps the same value; it stays 0
        // when the company has no ledgers.
        await using (var command = new SqlCommand(sql, connection) { CommandTimeout = 600 })
        {
            command.Parameters.AddWithValue("@CompanyId", companyId);
            command.Parameters.AddWithValue("@To", to.ToDateTime(TimeOnly.MinValue));
            // Example: opening stock 1000, closing 1500, bills to make 200, bills to come -50 and
            // forex 30 give 500 + 200 - 50 + 30 = 680. The SQL adds this, plus RevenueNet, to each
            // ledger whose GroupName is NULL.
            command.Parameters.AddWithValue("@StockChange", closingStock - openingStock + billsToMake + billsToCome + forexAdjustment);
            await using var reader = await command.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                sqlClosing[reader.GetString(0)] = reader.GetDecimal(1);
                revenueNet = reader.GetDecimal(2);
            }
        }

        var lines = new List<ReconciliationLine>();
        // A ledger known on only one side still gets a line, with null on the other side. Names
        // are sorted case-insensitively.
        foreach (var name in tallyClosing.Keys.Union(sqlClosing.Keys).OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
        {
            var tally = tallyClosing.TryGetValue(name, out var t) ? t : (decimal?)null;
            var sqlValue = sqlClosing.TryGetValue(name, out var s) ? s : (decimal?)null;
            lines.Add(new ReconciliationLine(name, tally, sqlValue, null));
        }

        // Differences that add up to Tally's forex revaluation are attributed to it: first those of
        // the foreign-currency ledgers, otherwise those of all balance-sheet ledgers.
        var ledgerCurrency = await ReadLedgerCurrenciesAsync(connection, companyId, ct);
        var ledgerGroups = await ReadLedgerGroupsAsync(connection, companyId, ct);
        // With no base currency from Tally, the currency shared by the most ledgers is used, and
        // null counts as "". For example, 30 ledgers with no currency and 4 in a currency named X
        // give a base of "".
        var baseUsed = string.IsNullOrWhiteSpace(baseCurrency)
            ? ledgerCurrency.Values
                .GroupBy(c => c ?? "")
                .OrderByDescending(g => g.Count())
                .Select(g => g.Key)
                .FirstOrDefault() ?? ""
            : baseCurrency;
        // Only lines not reported as matching, with values on both sides, whose ledger has a
        // currency entry in core that differs from the base. Ledgers absent from core are left
        // out.
        var mismatches = lines
            .Where(l => !l.Matches && l.Tally is not null && l.Sql is not null
                && ledgerCurrency.TryGetValue(l.Ledger, out var c) && (c ?? "") != baseUsed)
            .ToList();
        // Difference is Tally minus SQL, summed over those lines, and compared below with
        // forexAdjustment.
        var difference = mismatches.Sum(l => l.Tally!.Value - l.Sql!.Value);

        var foreignLedgers = ledgerCurrency.Where(kv => (kv.Value ?? "") != baseUsed).Select(kv => kv.Key).ToList();
        // Names at most ten foreign ledgers, while the count covers all of them.
        var foreignExplanation = $"Base currency '{baseUsed}' ({(string.IsNullOrWhiteSpace(baseCurrency) ? "inferred from ledgers" : "from Tally")}); " +
            $"{foreignLedgers.Count} foreign-currency ledger(s){(foreignLedgers.Count > 0 ? ": " + string.Join(", ", foreignLedgers.Take(10)) : "")}; " +
            $"their differences {difference:N2} vs Tally's revaluation {forexAdjustment:N2}.";

        string? attribution = null;
        var forexLines = new List<ReconciliationLine>();
        // Attribution is tried only when Tally reports a revaluation. A sum counts as equal within
        // 0.01: with forexAdjustment 150.00, differences of 100 and 50.005 sum to 150.005 and
        // qualify.
        if (forexAdjustment != 0)
        {
            if (mismatches.Count > 0 && Math.Abs(difference - forexAdjustment) < 0.01m)
            {
                forexLines = mismatches;
                attribution = "foreign-currency ledgers";
            }
            else
            {
                // Fallback: every mismatched line with both values whose ledger is not a P&L
                // ledger by IsProfitAndLoss, whatever its currency.
                var scheduled = lines
                    .Where(l => !l.Matches && l.Tally is not null && l.Sql is not null
                        && !IsProfitAndLoss(l.Ledger, ledgerGroups))
                    .ToList();
                var scheduledDiff = scheduled.Sum(l => l.Tally!.Value - l.Sql!.Value);
                if (scheduled.Count > 0 && Math.Abs(scheduledDiff - forexAdjustment) < 0.01m)
                {
                    forexLines = scheduled;
                    attribution = "differences add up exactly to Tally's revaluation";
                }
            }
        }
        if (forexLines.Count > 0)
        {
            // Only the explanation changes. Each line's Tally and SQL values stay as computed.
            for (var i = 0; i < lines.Count; i++)
            {
                if (forexLines.Contains(lines[i]))
                {
                    lines[i] = lines[i] with
                    {
                        Explanation = "forex revaluation (Tally-computed, not in any voucher; " + attribution + ")"
                    };
                }
            }
        }

        // The note is set only when loading started after the books began.
        var note = loadFrom > booksFrom
            ? $"Vouchers were loaded from {loadFrom:yyyy-MM-dd}, but books start {booksFrom:yyyy-MM-dd}: earlier vouchers are missing, so differences are expected."
            : null;

        var profit = new ProfitBreakdown(revenueNet, openingStock, closingStock, billsToMake, billsToCome, forexAdjustment);
        return new ReconciliationResult(to, lines, note, profit, foreignExplanation);
    }

    /// <summary>
    /// True only for a ledger present in core whose group is null or empty. A ledger unknown to
    /// core counts as balance-sheet.
    /// </summary>
    private static bool IsProfitAndLoss(string ledger, IReadOnlyDictionary<string, string?> groups)
        => groups.TryGetValue(ledger, out var group) && string.IsNullOrEmpty(group);

    /// <summary>Every ledger's parent group, to tell P&L ledgers (no parent) from balance-sheet ledgers.</summary>
    private static async Task<Dictionary<string, string?>> ReadLedgerGroupsAsync(SqlConnection c, int companyId, CancellationToken ct)
    {
        // A repeated ledger name keeps the last row read.
        var result = new Dictionary<string, string?>();
        await using var cmd = new SqlCommand("SELECT Name, GroupName FROM core.Ledger WHERE CompanyId = @CompanyId;", c);
        cmd.Parameters.AddWithValue("@CompanyId", companyId);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) result[r.GetString(0)] = r.IsDBNull(1) ? null : r.GetString(1);
        return result;
    }

    /// <summary>
    /// Ledger name to currency name, with NULL kept as null; callers compare it as "".
    /// </summary>
    private static async Task<Dictionary<string, string?>> ReadLedgerCurrenciesAsync(SqlConnection c, int companyId, CancellationToken ct)
    {
        var result = new Dictionary<string, string?>();
        await using var cmd = new SqlCommand("SELECT Name, CurrencyName FROM core.Ledger WHERE CompanyId = @CompanyId;", c);
        cmd.Parameters.AddWithValue("@CompanyId", companyId);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) result[r.GetString(0)] = r.IsDBNull(1) ? null : r.GetString(1);
        return result;
    }

    /// <summary>
    /// Plans voucher batches of up to <see cref="VoucherBatchSize"/> from Tally's voucher counts per
    /// date. Falls back to month batches when the counts are not available or empty.
    /// </summary>
    private async Task<IReadOnlyList<(DateOnly From, DateOnly To, int Vouchers)>> PlanVoucherBatchesAsync(
        string companyName, DateOnly from, DateOnly to, CancellationToken ct)
    {
        IReadOnlyList<(DateOnly Start, int Count)> counts;
        // An HTTP failure, malformed XML or a client-side timeout (a TaskCanceledException while
        // ct is not cancelled) switches to month batches. A real cancellation propagates.
        try
        {
            counts = VoucherDateCounts.Parse(XmlSanitizer.Sanitize(
                (await _tally.SendAsync(VoucherDateCounts.Request(companyName, from, to), ct)).Text).Xml);
        }
        catch (Exception ex) when (ex is HttpRequestException or XmlException
                                       || ex is TaskCanceledException && !ct.IsCancellationRequested)
        {
            _log("  voucher counts not available (" + ex.Message + "); loading vouchers month by month.");
            return Months(from, to);
        }

        // total is summed over every returned count, before the filter to from..to below.
        var total = counts.Sum(c => c.Count);
        if (total == 0)
        {
            _log("  no voucher counts for the period; loading vouchers month by month.");
            return Months(from, to);
        }

        List<(DateOnly From, DateOnly To, int Vouchers)> batches = VoucherDateCounts.PlanBatches(
            counts.Where(c => c.Start >= from && c.Start <= to).ToList(),
            VoucherBatchSize).ToList();

        // When planning yields nothing, one batch covers the whole period.
        if (batches.Count == 0)
        {
            return [(from, to, total)];
        }

        // Stretch the batches so that together they cover the whole period without gaps.
        for (var i = 0; i < batches.Count; i++)
        {
            var start = i == 0 ? from : batches[i - 1].To.AddDays(1);
            var end = i == batches.Count - 1 ? to : batches[i].To;
            batches[i] = (start, end, batches[i].Vouchers);
        }

        _log($"  {total} vouchers in the period: loading them in {batches.Count} batch{(batches.Count == 1 ? "" : "es")} of up to {VoucherBatchSize}.");
        return batches;
    }

    /// <summary>
    /// Splits at calendar month boundaries, clipping the first batch at from and the last at to.
    /// From the 15th of one month to the 10th two months later gives three batches: the 15th to
    /// month end, the whole middle month, and the 1st to the 10th. Voucher counts are 0 because
    /// none are known.
    /// </summary>
    private static IReadOnlyList<(DateOnly From, DateOnly To, int Vouchers)> Months(DateOnly from, DateOnly to)
    {
        var months = new List<(DateOnly From, DateOnly To, int Vouchers)>();
        for (var start = from; start <= to;)
        {
            // The first day of the following month, which becomes the next batch's start.
            var next = new DateOnly(start.Year, start.Month, 1).AddMonths(1);
            var end = next.AddDays(-1) < to ? next.AddDays(-1) : to;
            months.Add((start, end, 0));
            start = next;
        }

        return months;
    }

    /// <summary>Sends a request and returns the sanitized reply, failing on a Tally error.</summary>
    private async Task<string> FetchXmlAsync(string name, string request, CancellationToken ct)
    {
        // Handed to GstExtract, which gets raw XML this way and parsed rows through FetchAsync.
        // Both check the reply for a Tally error first.
        var xml = XmlSanitizer.Sanitize((await _tally.SendAsync(request, ct)).Text).Xml;
        var error = TallyResponseCheck.FindError(xml);
        if (error is not null)
        {
            throw new InvalidOperationException("Tally returned an error for " + name + ": " + error);
        }

        return xml;
    }

    private async Task<IReadOnlyList<string[]>> FetchAsync(FlatTable table, string request, CancellationToken ct)
    {
        var xml = XmlSanitizer.Sanitize((await _tally.SendAsync(request, ct)).Text).Xml;
        var error = TallyResponseCheck.FindError(xml);
        if (error is not null)
        {
            throw new InvalidOperationException("Tally returned an error for " + table.Name + ": " + error);
        }

        // Parses the reply into rows of table.Fields.Count values each, the shape that
        // StagingWriter.BulkLoadAsync receives together with table.Headers.
        return FlatReportParser.Parse(xml, table.Fields.Count);
    }

    // --- core ----------------------------------------------------------------------------------

    private static async Task<int> UpsertCompanyAsync(SqlConnection connection, string guid, string name, DateOnly? booksFrom, string baseCurrency, CancellationToken ct)
    {
        // The SELECT after the MERGE returns CompanyId whether the row was just inserted or
        // updated. A new company with an empty base currency stores NULL.
        await using var command = new SqlCommand("""
            MERGE core.Company AS t
            USING (SELECT @Guid AS TallyGuid) AS s ON t.TallyGuid = s.TallyGuid
            WHEN MATCHED THEN UPDATE SET Name = @Name, BooksFrom = @BooksFrom,
                BaseCurrency = CASE WHEN DATALENGTH(@BaseCurrency) > 0 THEN @BaseCurrency ELSE t.BaseCurrency END
            WHEN NOT MATCHED THEN INSERT (TallyGuid, Name, BooksFrom, BaseCurrency)
                VALUES (@Guid, @Name, @BooksFrom, CASE WHEN DATALENGTH(@BaseCurrency) > 0 THEN @BaseCurrency END);
            SELECT CompanyId FROM core.Company WHERE TallyGuid = @Guid;
            """, connection);
        command.Parameters.AddWithValue("@Guid", guid);
        command.Parameters.AddWithValue("@Name", name);
        // A null booksFrom is sent as DBNull, which clears BooksFrom on an existing company.
        command.Parameters.AddWithValue("@BooksFrom", booksFrom is null ? DBNull.Value : booksFrom.Value.ToDateTime(TimeOnly.MinValue));
        // An empty base currency keeps the company's stored one instead of wiping it.
        command.Parameters.AddWithValue("@BaseCurrency", baseCurrency.Trim());
        var result = await command.ExecuteScalarAsync(ct);
        return Convert.ToInt32(result, CultureInfo.InvariantCulture);
    }

    // --- ctl -----------------------------------------------------------------------------------

    private static async Task<long> StartRunAsync(SqlConnection connection, int companyId, CancellationToken ct)
    {
        // Inserts a Migration run in Running state; OUTPUT hands back the new RunId as the scalar.
        await using var command = new SqlCommand("""
            INSERT INTO ctl.SyncRun (CompanyId, RunType, Status) OUTPUT INSERTED.RunId VALUES (@CompanyId, N'Migration', N'Running');
            """, connection);
        command.Parameters.AddWithValue("@CompanyId", companyId);
        var result = await command.ExecuteScalarAsync(ct);
        return Convert.ToInt64(result, CultureInfo.InvariantCulture);
    }

    private static async Task FinishRunAsync(SqlConnection connection, long runId, string status, int rowsInserted, string? error, CancellationToken ct)
    {
        await using var command = new SqlCommand("""
            UPDATE ctl.SyncRun SET CompletedAt = SYSUTCDATETIME(), Status = @Status, RowsInserted = @Rows, ErrorMessage = @Error WHERE RunId = @RunId;
            """, connection);
        command.Parameters.AddWithValue("@RunId", runId);
        command.Parameters.AddWithValue("@Status", status);
        command.Parameters.AddWithValue("@Rows", rowsInserted);
        // A null error is stored as SQL NULL.
        command.Parameters.AddWithValue("@Error", (object?)error ?? DBNull.Value);
        await command.ExecuteNonQueryAsync(ct);
    }

    private static async Task UpsertSyncStateAsync(SqlConnection connection, SqlTransaction tx, int companyId, long altMstId, long altVchId, DateTime startedAt, CancellationToken ct)
    {
        // A full load also resets the watermarks, so an incremental run can resume from here.
        await using var command = new SqlCommand("""
            MERGE ctl.SyncState AS t
            USING (SELECT @CompanyId AS CompanyId) AS s ON t.CompanyId = s.CompanyId
            WHEN MATCHED THEN UPDATE SET
                LastAltMstId = @AltMstId, LastAltVchId = @AltVchId,
                LastSyncStartedAt = @StartedAt, LastSyncCompletedAt = SYSUTCDATETIME(), LastSyncStatus = N'Succeeded'
            WHEN NOT MATCHED THEN INSERT (CompanyId, LastAltMstId, LastAltVchId, LastSyncStartedAt, LastSyncCompletedAt, LastSyncStatus)
                VALUES (@CompanyId, @AltMstId, @AltVchId, @StartedAt, SYSUTCDATETIME(), N'Succeeded');
            """, connection, tx);
        command.Parameters.AddWithValue("@CompanyId", companyId);
        command.Parameters.AddWithValue("@AltMstId", altMstId);
        command.Parameters.AddWithValue("@AltVchId", altVchId);
        command.Parameters.AddWithValue("@StartedAt", startedAt);
        await command.ExecuteNonQueryAsync(ct);
    }

    // --- helpers -------------------------------------------------------------------------------

    private static async Task<int> ExecuteScalarIntAsync(SqlConnection connection, SqlTransaction tx, string sql,
        int companyId, long loadBatchId, DateOnly from, DateOnly to, CancellationToken ct)
    {
        // A null or DBNull scalar becomes 0.
        await using var command = CreateCommand(connection, tx, sql, companyId, loadBatchId, from, to);
        var result = await command.ExecuteScalarAsync(ct);
        return result is null or DBNull ? 0 : Convert.ToInt32(result, CultureInfo.InvariantCulture);
    }

    private static async Task ExecuteAsync(SqlConnection connection, SqlTransaction tx, string sql,
        int companyId, long loadBatchId, DateOnly from, DateOnly to, CancellationToken ct)
    {
        await using var command = CreateCommand(connection, tx, sql, companyId, loadBatchId, from, to);
        await command.ExecuteNonQueryAsync(ct);
    }

    private static SqlCommand CreateCommand(SqlConnection connection, SqlTransaction tx, string sql,
        int companyId, long loadBatchId, DateOnly from, DateOnly to)
    {
        // Every command gets all four parameters whether or not its script uses them, and a
        // 600-second timeout. @From and @To are typed Date, so no time part reaches SQL.
        var command = new SqlCommand(sql, connection, tx) { CommandTimeout = 600 };
        command.Parameters.AddWithValue("@CompanyId", companyId);
        command.Parameters.AddWithValue("@LoadBatchId", loadBatchId);
        command.Parameters.Add("@From", SqlDbType.Date).Value = from.ToDateTime(TimeOnly.MinValue);
        command.Parameters.Add("@To", SqlDbType.Date).Value = to.ToDateTime(TimeOnly.MinValue);
        return command;
    }

    /// <summary>
    /// Accepts thousands separators and decimals: "1,234.9" becomes 1234, because the cast
    /// truncates toward zero. Anything unparseable becomes 0.
    /// </summary>
    private static long ParseLong(string value)
        => decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? (long)d : 0;

    /// <summary>
    /// Same parsing as ParseLong, without truncation; unparseable text becomes 0.
    /// </summary>
    private static decimal ParseDecimal(string value)
        => decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : 0m;

    /// <summary>
    /// Only the exact yyyy-MM-dd form parses. Anything else, including an empty string, gives null.
    /// </summary>
    private static DateOnly? ParseDate(string value)
        => DateOnly.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;
}
