/*
 * Stages GST data from Tally into SQL staging tables: stock-item rates from an XML export, voucher
 * tax and e-invoice rows for a date window, and the company GSTIN. Fetching is injected as
 * delegates, so this class only builds requests, shapes rows and bulk-loads them. A Tally error on
 * a table adds it to an instance-level skip set, and later calls for that table return zero
 * without fetching. Other exceptions propagate to the caller.
 */
using Valralin.TallySync.Data;
using Valralin.TallySync.Tally;
using Microsoft.Data.SqlClient;

namespace Valralin.TallySync.Engine;

/// <summary>
/// The GST staging extract — three tables fed by their own queries, apart from the
/// generic report set.
/// </summary>
internal sealed class GstExtract
{
    public const string StockItemGstRate = "StockItemGstRate";
    public const string VoucherTaxDetail = "VoucherTaxDetail";
    public const string EInvoiceDetail = "EInvoiceDetail";
    /// <summary>
    /// StockItemGstRate is not listed here because it has its own method and no date window.
    /// </summary>
    public static readonly string[] VoucherTables = { VoucherTaxDetail, EInvoiceDetail };

    private readonly Func<FlatTable, string, CancellationToken, Task<IReadOnlyList<string[]>>> _fetch;
    private readonly Func<string, string, CancellationToken, Task<string>> _fetchXml;
    private readonly Action<string> _log;
    /// <summary>
    /// Ordinal comparison means a table name must match the constants exactly, including case, to
    /// be found as skipped.
    /// </summary>
    private readonly HashSet<string> _skipped = new(StringComparer.Ordinal);

    public GstExtract(
        Func<FlatTable, string, CancellationToken, Task<IReadOnlyList<string[]>>> fetch,
        Func<string, string, CancellationToken, Task<string>> fetchXml,
        Action<string> log)
    {
        _fetch = fetch;
        _fetchXml = fetchXml;
        _log = log;
    }

    public bool IsSkipped(string table) => _skipped.Contains(table);

    /// <summary>Stock items with their GST rates (XML export).</summary>
    public async Task<int> StageStockItemRatesAsync(SqlConnection connection, string companyName, long batch, CancellationToken ct)
    {
        if (IsSkipped(StockItemGstRate))
        {
            return 0;
        }
        try
        {
            var rows = StockItemGstParser.Parse(await _fetchXml(StockItemGstRate, TallyRequests.StockItemGstDetails(companyName), ct));
            // Row numbering starts at 1 here, unlike the voucher tables, whose caller supplies the
            // start.
            await StagingWriter.BulkLoadAsync(connection, StockItemGstRate, GstTables.StockItemGstRateHeaders, rows, batch, ct, firstRowNo: 1);
            return rows.Count;
        }
        catch (InvalidOperationException ex) when (IsTallyError(ex))
        {
            Skip(StockItemGstRate, ex);
            return 0;
        }
    }

    /// <summary>Per-invoice / per-voucher GST lines for one date window (the run's chunks).</summary>
    public async Task<int> StageVoucherTableAsync(
        SqlConnection connection,
        string table,
        string companyName,
        long batch,
        DateOnly? from,
        DateOnly? to,
        IEnumerable<string>? extraFilters,
        int firstRowNo,
        CancellationToken ct)
    {
        if (IsSkipped(table))
        {
            return 0;
        }
        try
        {
            List<string[]> rows;
            string[] headers;
            // Any table name other than VoucherTaxDetail goes to the e-invoice branch.
            if (table == VoucherTaxDetail)
            {
                // The inventory and ledger tax lines are fetched one after the other with the same
                // window and filters, then merged into one row set.
                var stock = await _fetch(GstTables.InventoryTaxLines, GstTables.InventoryTaxLines.ToRequest(companyName, from, to, extraFilters), ct);
                var ledger = await _fetch(GstTables.LedgerTaxLines, GstTables.LedgerTaxLines.ToRequest(companyName, from, to, extraFilters), ct);
                rows = GstTables.BuildVoucherTaxRows(stock, ledger);
                headers = GstTables.VoucherTaxDetailHeaders;
            }
            else
            {
                var invoices = await _fetch(GstTables.EInvoice, GstTables.EInvoice.ToRequest(companyName, from, to, extraFilters), ct);
                rows = GstTables.KeepEInvoiceRows(invoices);
                headers = GstTables.EInvoice.Headers.ToArray();
            }
            // The caller supplies the starting row number, which is unlike the stock-item load
            // that fixes it at 1.
            await StagingWriter.BulkLoadAsync(connection, table, headers, rows, batch, ct, firstRowNo: firstRowNo);
            return rows.Count;
        }
        catch (InvalidOperationException ex) when (IsTallyError(ex))
        {
            Skip(table, ex);
            return 0;
        }
    }

    /// <summary>
    /// Refresh core.Company.Gstin from the company's tax-unit row (GSTIN).
    /// </summary>
    public async Task UpdateCompanyGstinAsync(SqlConnection connection, string companyName, int companyId, CancellationToken ct)
    {
        try
        {
            var taxUnits = await _fetch(GstTables.TaxUnits, GstTables.TaxUnits.ToRequest(companyName), ct);
            var gstin = GstTables.CompanyGstin(taxUnits);
            // If no GSTIN is found in the tax units, core.Company is left unchanged.
            if (gstin is null)
            {
                return;
            }
            // LEFT truncates the value to 20 characters, so a longer GSTIN is cut rather than
            // failing the update.
            await using var command = new SqlCommand(
                "UPDATE core.Company SET Gstin = LEFT(@Gstin, 20) WHERE CompanyId = @CompanyId;", connection);
            command.Parameters.AddWithValue("@Gstin", gstin);
            command.Parameters.AddWithValue("@CompanyId", companyId);
            await command.ExecuteNonQueryAsync(ct);
        }
        catch (InvalidOperationException ex) when (IsTallyError(ex))
        {
            // No skip is recorded here, so a later call tries the fetch again.
            _log($"  WARNING company GSTIN not read: {ex.Message}");
        }
    }

    /// <summary>
    /// Only messages starting with this exact prefix count as Tally errors. Any other
    /// InvalidOperationException is not caught.
    /// </summary>
    private static bool IsTallyError(InvalidOperationException ex) =>
        ex.Message.StartsWith("Tally returned an error", StringComparison.Ordinal);

    private void Skip(string table, InvalidOperationException ex)
    {
        // Adding a table that is already skipped has no effect on the set, but the warning is
        // logged again.
        _skipped.Add(table);
        _log($"  WARNING {table} skipped (GST details not available from this Tally): {ex.Message}");
    }
}
