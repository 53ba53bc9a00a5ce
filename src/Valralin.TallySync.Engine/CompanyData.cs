using Microsoft.Data.SqlClient;

namespace Valralin.TallySync.Engine;

/// <summary>
/// Removes one company's data from the sync database: every core, stg and ctl row that belongs to
/// it, children before the rows their foreign keys point at, and core.Company last.
/// </summary>
public static class CompanyData
{
    /// <summary>Voucher children carry no CompanyId; they are reached through core.Voucher.</summary>
    private static readonly string[] VoucherChildren =
    [
        "VoucherLedgerEntry", "VoucherInventoryEntry", "BillAllocation", "CostCentreAllocation",
        "BankAllocation", "BatchAllocation", "VoucherTaxDetail", "EInvoiceDetail",
    ];

    /// <summary>core tables with a CompanyId, after the vouchers: snapshots, master details, masters.</summary>
    private static readonly string[] CompanyTables =
    [
        "Voucher", "LedgerBalance", "StockBalance", "TrialBalance", "ProfitAndLoss", "BalanceSheet",
        "OpeningBill", "StockItemGstRate", "StockItem", "StockCategory", "StockGroup", "Godown", "Unit",
        "CostCentre", "CostCategory", "Currency", "VoucherType", "Ledger", "AccountGroup",
    ];

    /// <summary>
    /// stg tables carry no CompanyId either: their rows belong to a run through LoadBatchId = RunId.
    /// A successful run clears its own; a failed one leaves them.
    /// </summary>
    private static readonly string[] StagingTables =
    [
        "AccountGroup", "Ledger", "VoucherType", "Currency", "CostCategory", "CostCentre", "Unit",
        "Godown", "StockGroup", "StockCategory", "StockItem", "OpeningBill", "StockItemGstRate",
        "Voucher", "VoucherLedgerEntry", "VoucherInventoryEntry", "BillAllocation",
        "CostCentreAllocation", "BankAllocation", "BatchAllocation", "VoucherTaxDetail",
        "EInvoiceDetail", "VoucherIds",
    ];

    /// <summary>
    /// Deletes everything stored for <paramref name="companyName"/>, one table at a time, telling
    /// <paramref name="progress"/> which table is next. Each step is its own statement, not one
    /// transaction, so a large company does not hold one huge transaction open; core.Company goes
    /// last, so a delete that stops half-way finds the company again when it is run again.
    /// </summary>
    /// <returns>False when no company of that name is in the database.</returns>
    public static async Task<bool> DeleteAsync(string connectionString, string companyName, Action<string> progress, CancellationToken ct)
    {
        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync(ct);

        int companyId;
        await using (var find = new SqlCommand("SELECT CompanyId FROM core.Company WHERE [Name] = @Name;", connection))
        {
            find.Parameters.AddWithValue("@Name", companyName);
            var id = await find.ExecuteScalarAsync(ct);
            if (id is null || id == DBNull.Value)
            {
                return false;
            }

            companyId = Convert.ToInt32(id, System.Globalization.CultureInfo.InvariantCulture);
        }

        // The ctl rows go after core and stg: the stg rows are found through ctl.SyncRun, and
        // MigrationCheckpoint and SyncLog point at SyncRun.
        List<(string Table, string Sql)> steps =
        [
            .. VoucherChildren.Select(t => ($"core.{t}",
                $"DELETE x FROM core.[{t}] x JOIN core.Voucher v ON v.VoucherId = x.VoucherId WHERE v.CompanyId = @CompanyId;")),
            .. CompanyTables.Select(t => ($"core.{t}", $"DELETE FROM core.[{t}] WHERE CompanyId = @CompanyId;")),
            .. StagingTables.Select(t => ($"stg.{t}",
                $"DELETE FROM stg.[{t}] WHERE LoadBatchId IN (SELECT RunId FROM ctl.SyncRun WHERE CompanyId = @CompanyId);")),
            ("ctl.MigrationCheckpoint", "DELETE FROM ctl.MigrationCheckpoint WHERE CompanyId = @CompanyId;"),
            ("ctl.SyncLog", "DELETE l FROM ctl.SyncLog l JOIN ctl.SyncRun r ON r.RunId = l.RunId WHERE r.CompanyId = @CompanyId;"),
            ("ctl.SyncRun", "DELETE FROM ctl.SyncRun WHERE CompanyId = @CompanyId;"),
            ("ctl.SyncWatermark", "DELETE FROM ctl.SyncWatermark WHERE CompanyId = @CompanyId;"),
            ("ctl.SyncState", "DELETE FROM ctl.SyncState WHERE CompanyId = @CompanyId;"),
            ("core.Company", "DELETE FROM core.Company WHERE CompanyId = @CompanyId;"),
        ];

        for (var i = 0; i < steps.Count; i++)
        {
            progress($"deleting {steps[i].Table} ({i + 1} of {steps.Count})...");
            // The voucher tables of a large company take long to delete, hence the 600 s.
            await using var command = new SqlCommand(steps[i].Sql, connection) { CommandTimeout = 600 };
            command.Parameters.AddWithValue("@CompanyId", companyId);
            await command.ExecuteNonQueryAsync(ct);
        }

        return true;
    }
}
