namespace Valralin.TallySync.Engine;

/// <summary>
/// The T-SQL the engine itself runs in core.* – everything that needs a set-based operation (the base-type
/// resolution, the income &amp; expenditure rollup).
/// </summary>
internal static class Sql
{
    public const string UpsertCompany = """
        MERGE core.Company AS t
        USING (SELECT @Guid AS TallyGuid) AS s ON t.TallyGuid = s.TallyGuid
        WHEN MATCHED THEN UPDATE SET Name = @Name, BooksFrom = @BooksFrom,
            BaseCurrency = CASE WHEN DATALENGTH(@BaseCurrency) > 0 THEN @BaseCurrency ELSE t.BaseCurrency END
        WHEN NOT MATCHED THEN INSERT (TallyGuid, Name, BooksFrom, BaseCurrency)
            VALUES (@Guid, @Name, @BooksFrom, CASE WHEN DATALENGTH(@BaseCurrency) > 0 THEN @BaseCurrency END);
        SELECT CompanyId FROM core.Company WHERE TallyGuid = @Guid;
        """;

    /// <summary>Roll every Voucher Type's BaseType up its parent chain to the root.</summary>
    public const string SetVoucherTypeBaseType = """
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
        """;

    /// <summary>Stamp Vouchers (in a date window) with their Voucher Type's BaseType.</summary>
    public const string SetVoucherBaseType = """
        UPDATE v SET BaseVoucherType = vt.BaseType
        FROM core.Voucher v
        JOIN core.VoucherType vt ON vt.CompanyId = v.CompanyId AND vt.Name = v.VoucherTypeName
        WHERE v.CompanyId = @CompanyId AND v.[Date] BETWEEN @From AND @To;
        """;

    /// <summary>How many vouchers of a staged batch match a row in core.Voucher.</summary>
    public const string CountStagedVouchersInCore = """
        SELECT COUNT(*) FROM core.Voucher v
        WHERE v.CompanyId = @CompanyId
          AND v.TallyGuid IN (SELECT LTRIM(RTRIM(s.TallyGuid)) FROM stg.Voucher s WHERE s.LoadBatchId = @LoadBatchId);
        """;

    /// <summary>Stamp a staged voucher batch's Vouchers with their Voucher Type's BaseType, keyed by the batch's TallyGuids.</summary>
    public const string SetVoucherBaseTypeForBatch = """
        UPDATE v SET BaseVoucherType = vt.BaseType
        FROM core.Voucher v
        JOIN core.VoucherType vt ON vt.CompanyId = v.CompanyId AND vt.Name = v.VoucherTypeName
        WHERE v.CompanyId = @CompanyId
          AND v.TallyGuid IN (SELECT LTRIM(RTRIM(s.TallyGuid)) FROM stg.Voucher s WHERE s.LoadBatchId = @LoadBatchId);
        """;

    /// <summary>
    /// Refresh core.Voucher.VoucherNumber from the just-fetched identity export.
    /// Only marks a row dirty (SyncedAt) when the number actually changed.
    /// </summary>
    public const string FixVoucherNumbers = """
        UPDATE v SET VoucherNumber = LEFT(LTRIM(RTRIM(i.VoucherNumber)), 100), SyncedAt = SYSUTCDATETIME()
        FROM core.Voucher v
        JOIN stg.VoucherIds i ON i.LoadBatchId = @LoadBatchId AND LTRIM(RTRIM(i.TallyGuid)) = v.TallyGuid
        WHERE v.CompanyId = @CompanyId
          AND ISNULL(v.VoucherNumber, N'') <> ISNULL(LEFT(LTRIM(RTRIM(i.VoucherNumber)), 100), N'');
        """;

    /// <summary>
    /// Delete core.Voucher rows whose TallyGuid is not in the fetched identity list (stg.VoucherIds), when either:
    ///   1. the voucher is dated >= @WindowFrom and the identity list for the batch is not empty; or
    ///   2. the voucher's date is in #covered and the identity list holds exactly Tally's count for that date.
    /// </summary>
    public const string DeleteMissingVouchers = """
        DELETE v FROM core.Voucher v
        WHERE v.CompanyId = @CompanyId
          AND NOT EXISTS (SELECT 1 FROM stg.VoucherIds i WHERE i.LoadBatchId = @LoadBatchId AND LTRIM(RTRIM(i.TallyGuid)) = v.TallyGuid)
          AND (
                -- window from the earliest changed voucher: only if a non-empty identity list was fetched for it
                (v.[Date] >= @WindowFrom AND EXISTS (SELECT 1 FROM stg.VoucherIds i WHERE i.LoadBatchId = @LoadBatchId))
                -- count-mismatch dates: only if the fetched list has exactly as many vouchers as Tally's count
             OR v.[Date] IN (
                    SELECT c.[Date] FROM #covered c
                    WHERE c.TallyCount = (SELECT COUNT(*) FROM stg.VoucherIds i
                                          WHERE i.LoadBatchId = @LoadBatchId
                                            AND TRY_CONVERT(date, NULLIF(LTRIM(RTRIM(i.[Date])), N''), 23) = c.[Date]))
              );
        """;

    /// <summary>Per date, the number of core.Voucher rows not in the staged batch plus the number of staged rows.</summary>
    public const string ExpectedVoucherCountsByDate = """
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
        """;

    /// <summary>Upsert one ctl.SyncWatermark row per master type in this company, taking the highest AlterId
    /// present in core (0 if a type has no rows).</summary>
    public const string UpdateWatermarks = """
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
        """;

    public const string UpsertSyncState = """
        MERGE ctl.SyncState AS t
        USING (SELECT @CompanyId AS CompanyId) AS s ON t.CompanyId = s.CompanyId
        WHEN MATCHED THEN UPDATE SET
            LastAltMstId = @AltMstId, LastAltVchId = @AltVchId,
            LastSyncStartedAt = @StartedAt, LastSyncCompletedAt = SYSUTCDATETIME(), LastSyncStatus = N'Succeeded'
        WHEN NOT MATCHED THEN INSERT (CompanyId, LastAltMstId, LastAltVchId, LastSyncStartedAt, LastSyncCompletedAt, LastSyncStatus)
            VALUES (@CompanyId, @AltMstId, @AltVchId, @StartedAt, SYSUTCDATETIME(), N'Succeeded');
        """;

    /// <summary>
    /// Closing balance per ledger: OpeningBalance plus the ledger's entries on non-optional vouchers up to @To.
    /// The net of all ledgers under revenue groups, plus @StockChange, is added to every ledger without a group;
    /// every other ledger keeps its own closing unchanged. Also returns the revenue net.
    /// </summary>
    public const string LedgerClosingFromCore = """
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

    /// <summary>The rename-cascade to run when a master's Name changes in Tally.</summary>
    public static readonly IReadOnlyDictionary<string, (string Table, string Column, bool HasCompanyId)[]> RenameCascade =
        new Dictionary<string, (string, string, bool)[]>
        {
            // HasCompanyId is false only for tables that hang off a voucher; RenameUpdate reaches
            // their company through a join on VoucherId. Some entries point back at the same
            // table, such as AccountGroup.ParentName or StockGroup.ParentName, so children that
            // name the renamed master as their parent follow the new name. One column can appear
            // under several masters' keys, and a table can appear more than once under one key, as
            // with BatchAllocation's GodownName and DestinationGodownName. Each pair gets its own
            // update.
            ["Ledger"] = [("Voucher", "PartyLedgerName", true), ("OpeningBill", "LedgerName", true),
                ("VoucherLedgerEntry", "LedgerName", false), ("BillAllocation", "LedgerName", false),
                ("CostCentreAllocation", "LedgerName", false), ("BankAllocation", "LedgerName", false)],
            ["AccountGroup"] = [("Ledger", "GroupName", true), ("AccountGroup", "ParentName", true), ("AccountGroup", "PrimaryGroup", true)],
            ["VoucherType"] = [("Voucher", "VoucherTypeName", true), ("VoucherType", "ParentName", true)],
            ["StockItem"] = [("StockItemGstRate", "StockItemName", true), ("VoucherInventoryEntry", "StockItemName", false), ("BatchAllocation", "StockItemName", false)],
            ["StockGroup"] = [("StockItem", "StockGroupName", true), ("StockGroup", "ParentName", true)],
            ["StockCategory"] = [("StockItem", "CategoryName", true), ("StockCategory", "ParentName", true)],
            ["Godown"] = [("Godown", "ParentName", true), ("VoucherInventoryEntry", "GodownName", false),
                ("BatchAllocation", "GodownName", false), ("BatchAllocation", "DestinationGodownName", false)],
            ["CostCentre"] = [("CostCentre", "ParentName", true), ("CostCentreAllocation", "CostCentre", false)],
            ["CostCategory"] = [("CostCentre", "CategoryName", true), ("CostCentreAllocation", "CostCategory", false)],
            ["Unit"] = [("StockItem", "BaseUnit", true), ("VoucherInventoryEntry", "Unit", false)],
        };

    public static string RenameUpdate(string table, string column, bool hasCompanyId) => hasCompanyId
        ? $"UPDATE core.[{table}] SET [{column}] = @New WHERE CompanyId = @CompanyId AND [{column}] = @Old;"
        : $"UPDATE c SET [{column}] = @New FROM core.[{table}] c JOIN core.Voucher v ON v.VoucherId = c.VoucherId WHERE v.CompanyId = @CompanyId AND c.[{column}] = @Old;";
}
