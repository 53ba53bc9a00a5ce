/*
 * Brings one Tally company's SQL copy up to date by comparing Tally's master and voucher counters
 * with those stored from the previous run, then staging only the newer rows and merging them.
 * SyncOnceAsync drives the whole path: it reads the company's counters from Tally, stages changed
 * masters, details, GST rows and voucher identities into stg tables tagged with the run id, and
 * applies merges, renames and deletions inside one SQL transaction. Once that transaction commits,
 * it clears staging, refreshes the company's GST details and rewrites affected snapshots, where
 * failures are only logged. The private helpers share the one open connection, so temp tables such
 * as #covered and #keep live for the session.
 */
using System.Globalization;
using System.Text;
using System.Xml;

using Microsoft.Data.SqlClient;

using Valralin.TallySync.Data;
using Valralin.TallySync.Tally;

namespace Valralin.TallySync.Engine;

/// <summary>
/// Picks the day's changes up from Tally and writes them into SQL Server.
///
/// Tally gives every master and every voucher a number (AlterID) that goes up each
/// time the record is saved. The utility remembers, per company, the highest one it has
/// seen. On the next run it asks Tally for AlterID &gt; remembered, stages those rows, and
/// merges them, so an unchanged record is not written at all.
///
/// Deletions: masters are compared against Tally's full list of master GUIDs. Vouchers
/// are compared against Tally's voucher identities from the earliest changed voucher's
/// date onwards, plus every date where Tally's own per-day voucher count differs from
/// what SQL will hold. Such a date is only pruned when the identity list fetched for it
/// has exactly as many vouchers as Tally's count.
/// </summary>
public sealed class IncrementalSync
{
    /// <summary>
    /// Sends every request to Tally; also handed to SnapshotWriter for the snapshot pass.
    /// </summary>
    private readonly TallyXmlClient _tally;
    private readonly string _connectionString;
    /// <summary>
    /// Receives every progress and warning line; GstExtract and SnapshotWriter write through it
    /// too.
    /// </summary>
    private readonly Action<string> _log;

    /// <summary>
    /// Stores the collaborators only; no connection is opened until SyncOnceAsync runs.
    /// </summary>
    public IncrementalSync(TallyXmlClient tally, string connectionString, Action<string> log)
    {
        _tally = tally;
        _connectionString = connectionString;
        _log = log;
    }

    /// <summary>
    /// Runs one pass for the named company and reports NeedsFullLoad, NoChange or Changed. With
    /// fullDeleteCheck set, the master and voucher deletion passes run even when neither counter
    /// moved, and the voucher window is widened to the company's books-start. A ctl.SyncRun row is
    /// written only once a change or a delete check is known to be needed. Any exception after that
    /// marks the run and the company as Failed and is rethrown.
    /// </summary>
    public async Task<SyncResult> SyncOnceAsync(string companyName, bool fullDeleteCheck = false, CancellationToken ct = default)
    {
        // --- Tally side: current counters and the company's books-start ----------
        var companyTable = TallyTables.CompanyInfo(companyName);
        // The company row is read by position: column 1 is the company GUID, columns 2 and 3 the
        // master and voucher counters, column 4 the books-start date.
        var companyRow = await FetchAsync(companyTable, companyTable.ToRequest(companyName), ct);
        // An empty reply is taken to mean Tally does not have this company open, so nothing in SQL
        // is touched.
        if (companyRow.Count == 0)
            throw new TallyCompanyNotOpenException(companyName);

        string guid = companyRow[0][1];
        // ParseLong turns an unparsable counter into 0, which then compares as lower than any
        // stored counter above 0.
        long altMst = ParseLong(companyRow[0][2]);
        long altVch = ParseLong(companyRow[0][3]);
        var booksFrom = ParseDate(companyRow[0][4]) ?? new DateOnly(2000, 4, 1);  // books-start, fallback for Tally not reporting it

        await using var c = new SqlConnection(_connectionString);
        await c.OpenAsync(ct);

        // The SQL company is found through the Tally GUID, not the display name, so a renamed
        // company still matches its earlier load.
        var state = await ReadStateAsync(c, guid, ct);
        if (state == null)
        {
            string message = "No previous load found for this company. Run \"Load Tally to SQL\" first.";
            return SyncResult.NeedsFullLoad(message);
        }

        // Either counter being lower than the stored one ends the pass before any staging, and the
        // company is flagged ResyncRequired. Example: stored vouchers 5120, Tally now 4980, so the
        // pass stops.
        if (altMst < state.LastAltMstId || altVch < state.LastAltVchId)
        {
            await SetStatusAsync(c, state.CompanyId, "ResyncRequired", ct);
            string message = $"Tally's counters went backwards (masters {state.LastAltMstId} -> {altMst}, " +
                          $"vouchers {state.LastAltVchId} -> {altVch}). The company was probably restored from a backup. " +
                          $"Run a full load to resync.";
            return SyncResult.NeedsFullLoad(message);
        }

        bool mastersChanged = altMst > state.LastAltMstId;
        bool vouchersChanged = altVch > state.LastAltVchId;

        // With both counters equal and no delete check requested, only the status and completion
        // time are refreshed and no run row is written.
        if (!(mastersChanged || vouchersChanged || fullDeleteCheck))
        {
            await SetStatusAsync(c, state.CompanyId, "Succeeded", ct);
            _log($"No change in Tally (masters {altMst}, vouchers {altVch}).");
            return SyncResult.NoChange(state.CompanyId);
        }

        _log(mastersChanged || vouchersChanged
            ? $"Change detected: masters {state.LastAltMstId} -> {altMst}, vouchers {state.LastAltVchId} -> {altVch}."
            : $"Full delete check (no change in Tally's counters: masters {altMst}, vouchers {altVch}).");

        int companyId = state.CompanyId;
        // Per-entity watermarks, keyed by table name, decide the AlterID floor for each master and
        // for "Voucher"; an entity with no row reads as 0, so all of its rows are fetched.
        var previousMarks = await ReadWatermarksAsync(c, companyId, ct);
        var startedAt = DateTime.UtcNow;
        // The run id doubles as the LoadBatchId, so every staged row of this pass can be found and
        // later cleared by it.
        long runId = await StartRunAsync(c, companyId, fullDeleteCheck ? "DeleteCheck" : "Sync", ct);
        long batch = runId;
        var counts = new SyncCounts();
        var stagedTables = new List<string>();
        // GstExtract is given this class's fetch methods, so its Tally calls go through the same
        // sanitising and error check.
        var gst = new GstExtract(FetchAsync, FetchXmlAsync, _log);

        try
        {
            // --- Stage the changed rows ------------------------------------------
            // The masters are only pulled when masters really changed; their full
            // GUID lists are pulled for every deletion pass.
            var liveGuids = new Dictionary<string, IReadOnlyList<string[]>>();
            // Set only when master-detail tables were staged; the full-refresh step later depends
            // on it because those tables are rebuilt wholesale.
            bool detailsStaged = false;
            // Starts at today and is only moved earlier, by the earliest changed voucher date, the
            // earliest count mismatch, or books-start on a delete check; it marks where snapshot
            // rewriting begins.
            var earliestAffected = DateOnly.FromDateTime(DateTime.Today);

            if (mastersChanged || fullDeleteCheck)
            {
                // Each master's GUID list is fetched whether or not its rows changed, because the
                // deletion pass below needs the complete live list for every master.
                foreach (var t in TallyTables.Masters)
                {
                    if (mastersChanged)
                    {
                        // Only rows with an AlterID above this master's own watermark are fetched,
                        // not above the company-wide counter.
                        var rows = await FetchAsync(t, t.ToRequest(companyName, extraFilters: [TallyTables.AlterIdAbove(previousMarks.GetValueOrDefault(t.Name))]), ct);
                        await StagingWriter.BulkLoadAsync(c, t.Name, t.Headers, rows, batch, ct);
                        stagedTables.Add(t.Name);
                        if (rows.Count > 0)
                            _log($"  {t.Name,-22} {rows.Count,6} changed");
                    }

                    // The GUID list is a separate, narrower request built from the master's table
                    // definition.
                    var guids = TallyTables.MasterGuids(t);
                    liveGuids[t.Name] = await FetchAsync(guids, guids.ToRequest(companyName), ct);
                }

                if (mastersChanged)
                {
                    foreach (var t in TallyTables.MasterDetails)
                    {
                        // Detail tables take no AlterID filter: they are fetched in full because
                        // they are rebuilt from scratch rather than merged.
                        var rows = await FetchAsync(t, t.ToRequest(companyName), ct);
                        await StagingWriter.BulkLoadAsync(c, t.Name, t.Headers, rows, batch, ct);
                        stagedTables.Add(t.Name);
                        detailsStaged = true;
                    }

                    // --- StockItemGstRate ----------------------------------------
                    await gst.StageStockItemRatesAsync(c, companyName, batch, ct);
                    stagedTables.Add("StockItemGstRate");
                }
            }

            // These start empty so that a run with no voucher work carries none of them into the
            // apply step.
            IReadOnlyList<string[]> voucherIds = Array.Empty<string[]>();
            // The identity window starts at books-start and is narrowed below by the earliest
            // changed voucher's date.
            DateOnly windowFrom = booksFrom;
            var changedDates = new List<DateOnly>();
            var changedDateCounts = new Dictionary<DateOnly, int>();
            int totalChangedVoucherRows = 0;

            if (vouchersChanged || fullDeleteCheck)
            {
                // The voucher floor comes from the "Voucher" watermark, i.e. the highest AlterID
                // already in core.Voucher, and the same filter is reused for every voucher child
                // table and every GST voucher table.
                long previousVoucherMark = previousMarks.GetValueOrDefault("Voucher");
                string[] changedVoucherFilter = [TallyTables.AlterIdAbove(previousVoucherMark)];

                if (vouchersChanged)
                {
                    foreach (var t in TallyTables.VoucherTables)
                    {
                        var rows = await FetchAsync(t, t.ToRequest(companyName, extraFilters: changedVoucherFilter), ct);
                        await StagingWriter.BulkLoadAsync(c, t.Name, t.Headers, rows, batch, ct);
                        stagedTables.Add(t.Name);
                        if (rows.Count > 0)
                            _log($"  {t.Name,-22} {rows.Count,6} rows for changed vouchers");

                        // Only the main voucher table's row count is kept; child tables can have
                        // many rows per voucher.
                        if (t.Name == "Voucher")
                            totalChangedVoucherRows = rows.Count;

                        if (t.Name == "Voucher" && rows.Count > 0)
                        {
                            int dateCol = t.Headers.ToList().IndexOf("Date");
                            // Min over nullable dates ignores nulls, so unparsable dates are
                            // skipped; if none parse, the window falls back to books-start.
                            var earliest = rows.Select(r => ParseDate(r[dateCol])).Where(d => d != null).Min();
                            var earliestDay = earliest ?? booksFrom;
                            // Keeps the later of the two dates, so the window never starts before
                            // books-start. Example: books-start 2023-04-01 and earliest change
                            // 2024-06-10 give 2024-06-10; an earliest change of 2022-01-05 leaves
                            // 2023-04-01.
                            windowFrom = earliestDay < windowFrom ? windowFrom : earliestDay;
                            if (earliestDay < earliestAffected) earliestAffected = earliestDay;
                        }
                    }

                    // GST voucher rows are staged only when at least one voucher was staged.
                    if (totalChangedVoucherRows > 0)
                    {
                        foreach (string table in GstExtract.VoucherTables)
                        {
                            int staged = await gst.StageVoucherTableAsync(c, table, companyName, batch, null, null, changedVoucherFilter, 1, ct);
                            stagedTables.Add(table);
                            if (staged > 0)
                                _log($"  {table,-22} {staged,6} rows for changed vouchers");
                        }
                    }
                }

                // DateOnly.MaxValue means no identity window: no window fetch is made and the
                // window branch of the delete cannot match any voucher.
                if (totalChangedVoucherRows == 0)
                    windowFrom = DateOnly.MaxValue;
                // A delete check overrides both cases above and covers every voucher from
                // books-start.
                if (fullDeleteCheck)
                    windowFrom = booksFrom;

                // The window's end lies five years past today, so vouchers dated in the future are
                // still covered.
                var windowTo = DateOnly.FromDateTime(DateTime.Today).AddYears(5);

                // Tally's own per-day voucher counts, compared against what core.Voucher
                // will hold once the staged vouchers are merged. Only dates before the
                // identity window need this check.
                if (!fullDeleteCheck)
                {
                    // Tally's per-day counts run from books-start to windowTo, but only dates
                    // before windowFrom are compared below, since later dates are already covered
                    // by the identity window.
                    var response = await _tally.SendAsync(VoucherDateCounts.Request(companyName, booksFrom, windowTo), ct);
                    var tallyCounts = VoucherDateCounts.Parse(XmlSanitizer.Sanitize(response.Text).Xml)
                        .ToDictionary(x => x.Start, x => x.Count);
                    // Read before the merge: it counts the SQL vouchers not being restaged plus
                    // the staged ones, so it predicts the count after the merge.
                    var sqlCounts = await ReadExpectedCountsAsync(c, companyId, batch, ct);

                    // A date that appears on only one side counts as 0 on the other. Example:
                    // Tally reports 0 on a date where SQL will hold 2, so that date is checked,
                    // and pruned if the identity fetch for it also finds 0.
                    foreach (var d in tallyCounts.Keys.Union(sqlCounts.Keys).Where(d => d < windowFrom).OrderBy(d => d))
                    {
                        int tallyCount = tallyCounts.GetValueOrDefault(d);
                        int sql = sqlCounts.GetValueOrDefault(d);
                        if (tallyCount != sql)
                        {
                            changedDates.Add(d);
                            // Tally's own count is kept per date; the delete step prunes that date
                            // only if exactly this many identities were fetched for it.
                            changedDateCounts[d] = tallyCount;
                            // When Tally has more vouchers than SQL will, deleting cannot close
                            // the gap, so a warning is logged instead; the date is still listed.
                            if (tallyCount > sql)
                                _log($"  WARNING {d:yyyy-MM-dd}: Tally has {tallyCount} vouchers, SQL will have {sql}. " +
                                     "Some vouchers were not picked up; run a resync for this date.");
                        }
                    }

                    if (changedDates.Count > 0)
                    {
                        _log($"  voucher counts differ on {changedDates.Count} date(s): " +
                             $"{string.Join(", ", changedDates.Select(d => d.ToString("yyyy-MM-dd")))}");
                        // A mismatched date earlier than any changed voucher pulls the snapshot
                        // start back to it.
                        var earliestMismatch = changedDates.Min();
                        if (earliestMismatch < earliestAffected) earliestAffected = earliestMismatch;
                    }
                }
                else
                {
                    // A delete check can remove vouchers from any date, so snapshots are rewritten
                    // from books-start.
                    earliestAffected = booksFrom;
                }

                var fetchedIds = new List<string[]>();
                if (windowFrom != DateOnly.MaxValue)
                {
                    fetchedIds.AddRange(await FetchAsync(
                        TallyTables.VoucherIdentity,
                        TallyTables.VoucherIdentity.ToRequest(companyName, windowFrom, windowTo), ct));
                }

                // Consecutive mismatched dates are merged into one request per run of days rather
                // than one request per date.
                foreach (var (from, to) in ToRanges(changedDates))
                {
                    fetchedIds.AddRange(await FetchAsync(
                        TallyTables.VoucherIdentity,
                        TallyTables.VoucherIdentity.ToRequest(companyName, from, to), ct));
                }

                // Identities are keyed by their first column, the Tally GUID, and only the first
                // row per GUID is kept, so an identity returned by more than one fetch is staged
                // once.
                voucherIds = fetchedIds.GroupBy(r => r[0]).Select(g => g.First()).ToList();

                // The header list fixes the staging column order; the fetched rows must carry
                // their values in this same order.
                await StagingWriter.BulkLoadAsync(
                    c, "VoucherIds", ["TallyGuid", "AlterId", "Date", "VoucherNumber"],
                    voucherIds, batch, ct);
                stagedTables.Add("VoucherIds");

                // Only shapes the log line below; "none" means no window fetch was made.
                string boundary = windowFrom == DateOnly.MaxValue
                    ? "none"
                    : $"from {windowFrom:yyyy-MM-dd}";
                _log($"  identity list ({boundary}, plus {changedDates.Count} mismatched date(s)): {voucherIds.Count} vouchers in Tally");
            }

            // --- Apply to SQL: one transaction for the whole batch --------------
            await using (var sqlTx = (SqlTransaction)await c.BeginTransactionAsync(ct))
            {
                if (mastersChanged)
                {
                    foreach (var t in TallyTables.Masters)
                    {
                        // The incremental SQL for each master is looked up by table name and
                        // returns one row per affected record, which MergeAsync tallies.
                        var result = await MergeAsync(c, sqlTx, CoreTransforms.Incremental[t.Name], companyId, batch, ct);
                        counts.Inserted += result.Item1;
                        counts.Updated += result.Item2;
                        var renames = result.Item3;

                        // Each rename found by the merge is pushed into every column that stores
                        // that master's name, inside the same transaction.
                        foreach (var (oldName, newName) in renames)
                        {
                            int refs = await CascadeRenameAsync(c, sqlTx, t.Name, oldName, newName, companyId, ct);
                            counts.Renamed++;
                            _log($"  renamed {t.Name} \"{oldName}\" -> \"{newName}\" ({refs} references updated)");
                        }

                        // A voucher type's base type is the name at the top of its parent chain.
                        if (t.Name == "VoucherType")
                        {
                            // The recursive CTE walks ParentName up from each voucher type and
                            // keeps the name reached at the greatest depth. It stops on a
                            // self-parent or at depth 20, under a MAXRECURSION of 25.
                            await ExecAsync(c, sqlTx, """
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
                                """, companyId, batch, ct);
                        }
                    }
                }

                // --- Deletions are for master lists ------------------------------
                if (mastersChanged || fullDeleteCheck)
                {
                    // liveGuids holds every master here, since it was filled under this same
                    // condition.
                    foreach (var t in TallyTables.Masters)
                        counts.Deleted += await DeleteMissingMastersAsync(c, sqlTx, t.Name, companyId,
                            liveGuids[t.Name], ct);
                }

                // Full-refresh tables: rebuilt wholesale from what was staged.
                if (detailsStaged)
                {
                    // Full-refresh SQL rebuilds each detail table from this batch's staged rows.
                    foreach (var t in TallyTables.MasterDetails)
                        await ExecAsync(c, sqlTx, CoreTransforms.FullRefresh[t.Name], companyId, batch, ct);

                    // GST rates are refreshed only when GstExtract did not mark their staging as
                    // skipped.
                    if (!gst.IsSkipped("StockItemGstRate"))
                        await ExecAsync(c, sqlTx, CoreTransforms.FullRefresh["StockItemGstRate"], companyId, batch, ct);
                }

                // --- Vouchers: merge the ones that changed ------------------------
                if (vouchersChanged)
                {
                    // Counted before the merge runs, while core.Voucher still holds only
                    // pre-existing copies of the staged GUIDs; after the merge this count would
                    // include the new ones too.
                    int alreadyThere = await ExecAsync(c, sqlTx, """
                        SELECT COUNT(*) FROM core.Voucher v
                        WHERE v.CompanyId = @CompanyId
                          AND v.TallyGuid IN (SELECT LTRIM(RTRIM(s.TallyGuid)) FROM stg.Voucher s WHERE s.LoadBatchId = @LoadBatchId);
                        """, companyId, batch, ct, scalar: true);

                    // @@ROWCOUNT after the merge gives the rows it affected. Example: 12 replaced
                    // with 5 already present gives 5 altered and 7 new.
                    int replaced = await ExecAsync(c, sqlTx, CoreTransforms.Incremental["Voucher"] + "\nSELECT @@ROWCOUNT;",
                        companyId, batch, ct, scalar: true);
                    counts.VouchersReplaced = replaced;
                    counts.VouchersAltered = alreadyThere;
                    counts.VouchersNew = replaced - alreadyThere;

                    // The first voucher table has already been merged above, so only the tables
                    // after it are merged here.
                    foreach (var t in TallyTables.VoucherTables.Skip(1))
                        await ExecAsync(c, sqlTx, CoreTransforms.Incremental[t.Name], companyId, batch, ct);

                    // GST voucher tables that GstExtract skipped are not merged, which leaves
                    // their core rows as they were.
                    foreach (string child in GstExtract.VoucherTables.Where(t => !gst.IsSkipped(t)))
                        await ExecAsync(c, sqlTx, CoreTransforms.Incremental[child], companyId, batch, ct);

                    // Depends on the VoucherType merge and the BaseType update above having run
                    // first in this transaction when masters also changed.
                    await ExecAsync(c, sqlTx, """
                        UPDATE v SET BaseVoucherType = vt.BaseType
                        FROM core.Voucher v
                        JOIN core.VoucherType vt ON vt.CompanyId = v.CompanyId AND vt.Name = v.VoucherTypeName
                        WHERE v.CompanyId = @CompanyId
                          AND v.TallyGuid IN (SELECT LTRIM(RTRIM(s.TallyGuid)) FROM stg.Voucher s WHERE s.LoadBatchId = @LoadBatchId);
                        """, companyId, batch, ct);
                }

                // --- Deletions are for vouchers -------------------------------
                if (vouchersChanged || fullDeleteCheck)
                {
                    // Voucher numbers are compared after trimming and cutting to 100 characters,
                    // with NULL treated as empty, so only a real change counts as renumbered.
                    counts.Renumbered = await ExecAsync(c, sqlTx, """
                        UPDATE v SET VoucherNumber = LEFT(LTRIM(RTRIM(i.VoucherNumber)), 100), SyncedAt = SYSUTCDATETIME()
                        FROM core.Voucher v
                        JOIN stg.VoucherIds i ON i.LoadBatchId = @LoadBatchId AND LTRIM(RTRIM(i.TallyGuid)) = v.TallyGuid
                        WHERE v.CompanyId = @CompanyId
                          AND ISNULL(v.VoucherNumber, N'') <> ISNULL(LEFT(LTRIM(RTRIM(i.VoucherNumber)), 100), N'');
                        SELECT @@ROWCOUNT;
                        """, companyId, batch, ct, scalar: true);

                    // #covered must exist on this session before the delete statement refers to
                    // it. Example: for a date with Tally count 4, four fetched identities let the
                    // SQL vouchers there that are not among them be deleted, while three fetched
                    // identities leave the date untouched.
                    await LoadCoveredDatesAsync(c, sqlTx, changedDateCounts, ct);

                    // A voucher missing from stg.VoucherIds is deleted only under one of two
                    // guards. Inside the window it needs a non-empty identity list for the window
                    // (identities dated in it; a mismatched date lies before it), so an empty
                    // Tally reply cannot wipe the window. On a count-mismatch date the
                    // fetched identities for that date must number exactly Tally's own count. When
                    // windowFrom is DateOnly.MaxValue the first branch never matches.
                    counts.VouchersDeleted = await ExecAsync(c, sqlTx, """
                        DELETE v FROM core.Voucher v
                        WHERE v.CompanyId = @CompanyId
                          AND NOT EXISTS (SELECT 1 FROM stg.VoucherIds i WHERE i.LoadBatchId = @LoadBatchId AND LTRIM(RTRIM(i.TallyGuid)) = v.TallyGuid)
                          AND (
                                -- window from the earliest changed voucher: only if a non-empty identity list was fetched for it
                                (v.[Date] >= @WindowFrom AND EXISTS (SELECT 1 FROM stg.VoucherIds i WHERE i.LoadBatchId = @LoadBatchId
                                                                     AND TRY_CONVERT(date, NULLIF(LTRIM(RTRIM(i.[Date])), N''), 23) >= @WindowFrom))
                                -- count-mismatch dates: only if the fetched list has exactly as many vouchers as Tally's count
                             OR v.[Date] IN (
                                    SELECT c.[Date] FROM #covered c
                                    WHERE c.TallyCount = (SELECT COUNT(*) FROM stg.VoucherIds i
                                                          WHERE i.LoadBatchId = @LoadBatchId
                                                            AND TRY_CONVERT(date, NULLIF(LTRIM(RTRIM(i.[Date])), N''), 23) = c.[Date]))
                              );
                        SELECT @@ROWCOUNT;
                        """, companyId, batch, ct, scalar: true, windowFrom: windowFrom);

                    // The overall deleted total combines master and voucher deletions;
                    // VouchersDeleted alone also decides whether snapshots are rewritten.
                    counts.Deleted += counts.VouchersDeleted;
                }

                // --- Watermark moves forward only on success -----------------------
                await ExecAsync(c, sqlTx, """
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
                    """, companyId, batch, ct);

                // A single MERGE keeps the state table correct without a read-modify-write.
                var markCmd = new SqlCommand("""
                    MERGE ctl.SyncState AS t
                    USING (SELECT @CompanyId AS CompanyId) AS s ON t.CompanyId = s.CompanyId
                    WHEN MATCHED THEN UPDATE SET
                        LastAltMstId = @AltMstId, LastAltVchId = @AltVchId,
                        LastSyncStartedAt = @StartedAt, LastSyncCompletedAt = SYSUTCDATETIME(), LastSyncStatus = N'Succeeded'
                    WHEN NOT MATCHED THEN INSERT (CompanyId, LastAltMstId, LastAltVchId, LastSyncStartedAt, LastSyncCompletedAt, LastSyncStatus)
                        VALUES (@CompanyId, @AltMstId, @AltVchId, @StartedAt, SYSUTCDATETIME(), N'Succeeded');
                    """, c, sqlTx);
                // SyncState stores Tally's company counters from the start of this pass, while the
                // watermark MERGE above stores the MAX(AlterId) actually present in each core
                // table, with an empty table recorded as 0.
                try
                {
                    markCmd.Parameters.AddWithValue("@CompanyId", companyId);
                    markCmd.Parameters.AddWithValue("@AltMstId", altMst);
                    markCmd.Parameters.AddWithValue("@AltVchId", altVch);
                    markCmd.Parameters.AddWithValue("@StartedAt", startedAt);
                    await markCmd.ExecuteNonQueryAsync(ct);
                }
                finally
                {
                    await markCmd.DisposeAsync();
                }

                // The run is marked Succeeded inside the transaction, so a failed commit cannot
                // leave it recorded as a success.
                await FinishRunAsync(c, sqlTx, runId, "Succeeded", counts, null, ct);
                await sqlTx.CommitAsync(ct);
            }

            // --- Staging is cleared after a successful sync -------------------
            // The run is committed as Succeeded, so a failure from here on is a warning.
            try
            {
                // Distinct guards against clearing the same staging table twice; only rows of this
                // batch are removed.
                await StagingWriter.ClearAsync(c, stagedTables.Distinct(), batch, ct);

                // --- Tax treatment -----------------------------------------------
                // Runs outside the merge transaction, so a failure here cannot roll
                // back the day's data.
                if (mastersChanged)
                    await gst.UpdateCompanyGstinAsync(c, companyName, companyId, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Cancellation is not caught here, so it still reaches the outer handler and marks
                // the run Failed.
                _log($"  WARNING clean-up after the commit failed: {ex.Message}");
            }

            // --- Snapshots: kept current only when something could have changed
            // historical data - a master or a voucher arrived, or a deletion changed
            // what is there. An untouched day leaves every snapshot alone. The
            // affected range starts at the earliest changed or mismatched voucher date.
            if (mastersChanged || vouchersChanged || counts.VouchersDeleted > 0)
            {
                // Each financial-year range is written on its own; one failing range is logged and
                // the rest still run.
                var writer = new SnapshotWriter(_tally, _log);
                // The ranges are worked out from books-start, the earliest affected date and
                // today; an unchanged earliestAffected of today limits the rewrite to recent
                // years.
                foreach ((var snapshotFrom, var snapshotTo) in SnapshotWriter.FinancialYears(booksFrom, earliestAffected, DateOnly.FromDateTime(DateTime.Today), 5))
                {
                    try
                    {
                        await writer.WriteAsync(c, companyName, companyId, booksFrom, snapshotFrom, snapshotTo, ct);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        _log($"  WARNING snapshot {snapshotFrom:yyyy-MM-dd}..{snapshotTo:yyyy-MM-dd} failed: {ex.Message}");
                    }
                }
            }

            _log($"Done: masters {counts.Inserted} inserted, {counts.Updated} updated, {counts.Renamed} renamed; " +
                 $"vouchers {counts.VouchersNew} new, {counts.VouchersAltered} altered, {counts.VouchersDeleted} deleted, {counts.Renumbered} renumbered; {counts.Deleted} rows deleted in total.");
            // The counts returned are the same ones already written to ctl.SyncRun in the
            // transaction.
            return SyncResult.Changed(companyId, runId, counts);
        }
        catch (Exception ex)
        {
            // CancellationToken.None lets the failure still be recorded when the pass itself was
            // cancelled; no transaction is passed because any open one has already been disposed.
            await FinishRunAsync(c, null, runId, "Failed", counts, ex.Message, CancellationToken.None);
            await SetStatusAsync(c, companyId, "Failed", CancellationToken.None);
            throw;
        }
    }

    /// <summary>
    /// Returns the whole sanitised XML reply for callers such as GstExtract that parse it
    /// themselves; the name only labels the error message.
    /// </summary>
    private async Task<string> FetchXmlAsync(string name, string request, CancellationToken ct)
    {
        var response = await _tally.SendAsync(request, ct);
        string xml = XmlSanitizer.Sanitize(response.Text).Xml;

        string? error = TallyResponseCheck.FindError(xml);
        if (error != null)
            throw new InvalidOperationException($"Tally returned an error for {name}: {error}");

        return xml;
    }

    /// <summary>
    /// Tally can report an error inside an otherwise normal reply, so each response is checked
    /// before parsing, and the parser splits rows into as many columns as the table defines.
    /// </summary>
    private async Task<IReadOnlyList<string[]>> FetchAsync(FlatTable table, string request, CancellationToken ct)
    {
        var response = await _tally.SendAsync(request, ct);

        string xml = XmlSanitizer.Sanitize(response.Text).Xml;
        string? error = TallyResponseCheck.FindError(xml);
        if (error != null)
            throw new InvalidOperationException($"Tally returned an error for {table.Name}: {error}");

        return FlatReportParser.Parse(xml, table.Fields.Count);
    }

    /// <summary>
    /// Returns inserts, updates and a list of (old name, new name) renames. The merge SQL is
    /// expected to return an action in column 0 and the old and new names in columns 1 and 2.
    /// </summary>
    private static async Task<(int, int, List<(string, string)>)> MergeAsync(
        SqlConnection c, SqlTransaction tx, string sql, int companyId, long batch, CancellationToken ct)
    {
        await using var cmd = new SqlCommand(sql, c, tx) { CommandTimeout = 600 };
        cmd.Parameters.AddWithValue("@CompanyId", companyId);
        cmd.Parameters.AddWithValue("@LoadBatchId", batch);

        int inserted = 0, updated = 0;
        var renames = new List<(string, string)>();

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // Any action other than "INSERT" is counted as an update; only updates can yield a
            // rename.
            if (reader.GetString(0) == "INSERT")
            {
                inserted++;
                continue;
            }

            updated++;

            string? oldName = reader.IsDBNull(1) ? null : reader.GetString(1);
            string? newName = reader.IsDBNull(2) ? null : reader.GetString(2);
            // Ordinal comparison means a change of letter case alone is also treated as a rename
            // and cascaded.
            if (oldName != null && newName != null && !string.Equals(oldName, newName, StringComparison.Ordinal))
                renames.Add((oldName, newName));
        }
        return (inserted, updated, renames);
    }

    // A rename is carried into every column that repeats the master's name.
    private static async Task<int> CascadeRenameAsync(SqlConnection c, SqlTransaction tx, string master, string oldName, string newName, int companyId, CancellationToken ct)
    {
        // A master with no cascade entry has no dependent name columns, so a rename is counted but
        // touches no other rows.
        if (!Sql.RenameCascade.TryGetValue(master, out var cascades))
            return 0;

        int total = 0;
        // Each cascade target is one table and column; hasCompanyId decides whether the generated
        // UPDATE filters by company.
        foreach (var (table, column, hasCompanyId) in cascades)
        {
            await using var cmd = new SqlCommand(Sql.RenameUpdate(table, column, hasCompanyId), c, tx) { CommandTimeout = 600 };
            cmd.Parameters.AddWithValue("@CompanyId", companyId);
            cmd.Parameters.AddWithValue("@Old", oldName);
            cmd.Parameters.AddWithValue("@New", newName);
            total += await cmd.ExecuteNonQueryAsync(ct);
        }
        return total;
    }

    // --- #covered coverage -----------------------------------------------------

    // Per-day voucher count core.Voucher will hold once the staged vouchers have
    // replaced their old rows.
    private static async Task<Dictionary<DateOnly, int>> ReadExpectedCountsAsync(
        SqlConnection c, int companyId, long batch, CancellationToken ct)
    {
        // Runs on the connection without a transaction, since staging is already committed and
        // nothing here writes. Example: a date with 5 core vouchers, 2 of them restaged and 1 new
        // staged voucher, all dated the same day, counts 3 + 3 = 6. Staged rows whose date does
        // not parse are dropped.
        var result = new Dictionary<DateOnly, int>();
        await using var cmd = new SqlCommand("""
            SELECT d.[Date], COUNT(*) AS Vouchers
            FROM (
                SELECT v.[Date] FROM core.Voucher v
                WHERE v.CompanyId = @CompanyId
                  AND NOT EXISTS (SELECT 1 FROM stg.Voucher s WHERE s.LoadBatchId = @LoadBatchId AND LTRIM(RTRIM(s.TallyGuid)) = v.TallyGuid)
                UNION ALL
                SELECT TRY_CONVERT(date, NULLIF(LTRIM(RTRIM(s.[Date])), N''), 23)
                FROM stg.Voucher s WHERE s.LoadBatchId = @LoadBatchId
            ) d
            WHERE d.[Date] IS NOT NULL
            GROUP BY d.[Date];
            """, c) { CommandTimeout = 600 };
        cmd.Parameters.AddWithValue("@CompanyId", companyId);
        cmd.Parameters.AddWithValue("@LoadBatchId", batch);

        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
            result[DateOnly.FromDateTime(r.GetDateTime(0))] = r.GetInt32(1);
        return result;
    }

    /// <summary>
    /// Fills the session temp table #covered with each count-mismatch date and Tally's count for
    /// it, for the voucher delete to use.
    /// </summary>
    private static async Task LoadCoveredDatesAsync(
        SqlConnection c, SqlTransaction tx, IReadOnlyDictionary<DateOnly, int> dates, CancellationToken ct)
    {
        // Any #covered left from an earlier call on this connection is dropped first, so CREATE
        // TABLE cannot fail on a name clash.
        var create = new SqlCommand("""
            IF OBJECT_ID('tempdb..#covered') IS NOT NULL DROP TABLE #covered;
            CREATE TABLE #covered ([Date] date NOT NULL PRIMARY KEY, TallyCount int NOT NULL);
            """, c, tx);
        await using (create) await create.ExecuteNonQueryAsync(ct);

        // The table is still created when there are no dates, so the delete query finds it empty
        // and its count branch matches nothing.
        if (dates.Count == 0)
            return;

        var table = new System.Data.DataTable();
        table.Columns.Add("Date", typeof(DateTime));
        table.Columns.Add("TallyCount", typeof(int));
        foreach ((var date, int count) in dates)
            table.Rows.Add(date.ToDateTime(TimeOnly.MinValue), count);

        using var bulk = new SqlBulkCopy(c, SqlBulkCopyOptions.Default, tx) { DestinationTableName = "#covered" };
        await bulk.WriteToServerAsync(table, ct);
    }

    /// <summary>Contiguous runs of a date list, sorted, as [first, last] pairs.</summary>
    private static IEnumerable<(DateOnly, DateOnly)> ToRanges(IReadOnlyList<DateOnly> dates)
    {
        DateOnly? first = null, last = null;
        foreach (var d in dates.OrderBy(x => x))
        {
            if (!first.HasValue)
            {
                first = last = d;
                continue;
            }

            // DayNumber makes month and year boundaries count as consecutive, so 31 Mar followed
            // by 1 Apr join one run.
            if (d.DayNumber == last!.Value.DayNumber + 1)
            {
                last = d;
                continue;
            }

            yield return (first.Value, last.Value);
            first = last = d;
        }

        if (first.HasValue)
            yield return (first.Value, last!.Value);
    }

    private static async Task<int> DeleteMissingMastersAsync(
        SqlConnection c, SqlTransaction tx, string table, int companyId, IReadOnlyList<string[]> tallyGuids, CancellationToken ct)
    {
        // An empty GUID list deletes nothing, so an empty or failed Tally reply cannot wipe a
        // whole master table.
        if (tallyGuids.Count == 0)
            return 0;

        var keep = new System.Data.DataTable();
        keep.Columns.Add("TallyGuid", typeof(string));
        foreach (var row in tallyGuids)
        {
            // Rows with an empty GUID are left out of the keep list.
            if (row[0].Length > 0)
                keep.Rows.Add(row[0]);
        }

        // #keep is created on each call and dropped at the end of the delete batch, so the next
        // master's call can create it again.
        await using var tmp = new SqlCommand("CREATE TABLE #keep (TallyGuid nvarchar(100) NOT NULL);", c, tx);
        await tmp.ExecuteNonQueryAsync(ct);

        using (var bulk = new SqlBulkCopy(c, SqlBulkCopyOptions.Default, tx) { DestinationTableName = "#keep" })
            await bulk.WriteToServerAsync(keep, ct);

        // The table name comes from the caller's master list; every row of this company whose GUID
        // is not in #keep is removed.
        await using var del = new SqlCommand(
            $"DELETE t FROM core.[{table}] t WHERE t.CompanyId = @CompanyId AND NOT EXISTS (SELECT 1 FROM #keep k WHERE k.TallyGuid = t.TallyGuid); SELECT @@ROWCOUNT; DROP TABLE #keep;",
            c, tx) { CommandTimeout = 600 };
        del.Parameters.AddWithValue("@CompanyId", companyId);
        object? deleted = await del.ExecuteScalarAsync(ct);
        // Convert.ToInt32 reads the @@ROWCOUNT value returned by the SELECT in the batch.
        return Convert.ToInt32(deleted, CultureInfo.InvariantCulture);
    }

    // --- SQL ------------------------------------------------------------------

    private static async Task<int> ExecAsync(
        SqlConnection c, SqlTransaction tx, string sql, int companyId, long batch, CancellationToken ct, bool scalar = false,
        DateOnly? windowFrom = null)
    {
        // Every statement gets @CompanyId and @LoadBatchId, so SQL that uses neither still runs;
        // @WindowFrom is added as a date only when a window is passed.
        await using var cmd = new SqlCommand(sql, c, tx) { CommandTimeout = 600 };
        cmd.Parameters.AddWithValue("@CompanyId", companyId);
        cmd.Parameters.AddWithValue("@LoadBatchId", batch);
        if (windowFrom.HasValue)
            cmd.Parameters.Add("@WindowFrom", System.Data.SqlDbType.Date).Value = windowFrom.Value.ToDateTime(TimeOnly.MinValue);
        // Non-scalar calls always return 0, so callers needing a count must pass scalar: true and
        // end their SQL with a SELECT.
        if (!scalar)
        {
            await cmd.ExecuteNonQueryAsync(ct);
            return 0;
        }

        object? result = await cmd.ExecuteScalarAsync(ct);
        // A missing or NULL first value reads as 0, e.g. when the batch yields no row.
        return result == null || result is DBNull
            ? 0
            : Convert.ToInt32(result, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Holds the stored counters of the last successful pass and the company's SQL id.
    /// </summary>
    private sealed record SyncState(int CompanyId, long LastAltMstId, long LastAltVchId);

    /// <summary>
    /// Returns null when the company GUID has no SyncState row, which the caller treats as never
    /// loaded.
    /// </summary>
    private static async Task<SyncState?> ReadStateAsync(SqlConnection c, string tallyGuid, CancellationToken ct)
    {
        await using var cmd = new SqlCommand("""
            SELECT s.CompanyId, s.LastAltMstId, s.LastAltVchId FROM ctl.SyncState s
            JOIN core.Company co ON co.CompanyId = s.CompanyId WHERE co.TallyGuid = @Guid;
            """, c);
        cmd.Parameters.AddWithValue("@Guid", tallyGuid);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        return await r.ReadAsync(ct) ? new SyncState(r.GetInt32(0), r.GetInt64(1), r.GetInt64(2)) : null;
    }

    /// <summary>
    /// Entity names match the master table names and "Voucher", as written by the watermark MERGE.
    /// </summary>
    private static async Task<Dictionary<string, long>> ReadWatermarksAsync(SqlConnection c, int companyId, CancellationToken ct)
    {
        var result = new Dictionary<string, long>();
        await using var cmd = new SqlCommand("SELECT Entity, LastAlterId FROM ctl.SyncWatermark WHERE CompanyId = @CompanyId;", c);
        cmd.Parameters.AddWithValue("@CompanyId", companyId);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
            result[r.GetString(0)] = r.GetInt64(1);
        return result;
    }

    /// <summary>
    /// Only updates an existing SyncState row; a company without one is left without any status.
    /// </summary>
    private static async Task SetStatusAsync(SqlConnection c, int companyId, string status, CancellationToken ct)
    {
        await using var cmd = new SqlCommand("UPDATE ctl.SyncState SET LastSyncStatus = @Status, LastSyncCompletedAt = SYSUTCDATETIME() WHERE CompanyId = @CompanyId;", c);
        cmd.Parameters.AddWithValue("@CompanyId", companyId);
        cmd.Parameters.AddWithValue("@Status", status);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    // --- Logging ----------------------------------------------------------------

    private static async Task<long> StartRunAsync(SqlConnection c, int companyId, string runType, CancellationToken ct)
    {
        // Inserted outside any transaction, so the Running row stays even if the later merge rolls
        // back, and FinishRunAsync then marks it Failed.
        await using var cmd = new SqlCommand("INSERT INTO ctl.SyncRun (CompanyId, RunType, Status) OUTPUT INSERTED.RunId VALUES (@CompanyId, @RunType, N'Running');", c);
        cmd.Parameters.AddWithValue("@CompanyId", companyId);
        cmd.Parameters.AddWithValue("@RunType", runType);
        object? id = await cmd.ExecuteScalarAsync(ct);
        return Convert.ToInt64(id, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Accepts a null transaction for the failure path, where the command runs on the connection
    /// alone.
    /// </summary>
    private static async Task FinishRunAsync(SqlConnection c, SqlTransaction? tx, long runId, string status, SyncCounts counts, string? error, CancellationToken ct)
    {
        await using var cmd = new SqlCommand("""
            UPDATE ctl.SyncRun SET CompletedAt = SYSUTCDATETIME(), Status = @Status,
                RowsInserted = @I, RowsUpdated = @U, RowsDeleted = @D, ErrorMessage = @E
            WHERE RunId = @RunId;
            """, c, tx!);
        cmd.Parameters.AddWithValue("@RunId", runId);
        cmd.Parameters.AddWithValue("@Status", status);
        // New vouchers are reported as inserts, altered and renumbered vouchers as updates,
        // alongside the master counts.
        cmd.Parameters.AddWithValue("@I", counts.Inserted + counts.VouchersNew);
        cmd.Parameters.AddWithValue("@U", counts.Updated + counts.VouchersAltered + counts.Renumbered);
        cmd.Parameters.AddWithValue("@D", counts.Deleted);
        cmd.Parameters.AddWithValue("@E", (object?)error ?? DBNull.Value);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    // --- Parsing & small helpers -------------------------------------------------

    private static long ParseLong(string v)
        => decimal.TryParse(v, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal n) ? (long)n : 0;

    /// <summary>
    /// Accepts only the exact yyyy-MM-dd form; anything else, including an empty string, returns
    /// null.
    /// </summary>
    private static DateOnly? ParseDate(string v)
        => DateOnly.TryParseExact(v, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly d) ? d : null;
}
