/*
 * Writes a fixed list of descriptions onto SQL Server schemas' tables and columns as
 * MS_Description extended properties. Apply opens one connection and prepares a single
 * parameterised T-SQL batch. It runs that batch once for each entry of the static All list,
 * passing the entry's schema, table, optional column and text as parameters. The batch decides for
 * each entry whether to skip it, update an existing property or add a new one, so Apply can be run
 * any number of times and the latest text wins. Entries run one at a time in list order, with no
 * transaction around them.
 */
using Microsoft.Data.SqlClient;

namespace Valralin.TallySync.Data;

/// <summary>
/// Descriptions for the sync database: schemas, tables and their columns, so the <c>core</c>
/// and <c>ctl</c> schemas are self-describing in SQL Server (Object Explorer shows them).
///
/// Each entry becomes an extended property <c>MS_Description</c>. Column-level ones show as
/// column descriptions in Object Explorer; the table-level ones describe the table itself.
///
/// Upserts, so run it whenever it is convenient.
/// </summary>
public static class SchemaDescriptions
{
    /// <summary>Adds or updates one description.</summary>
    private const string Upsert = """
        IF COL_LENGTH(@Schema + '.' + @Table, ISNULL(@Column, '')) IS NULL AND @Column IS NOT NULL RETURN;
        IF OBJECT_ID(@Schema + '.' + @Table) IS NULL RETURN;
        IF EXISTS (SELECT 1 FROM sys.extended_properties ep
                   WHERE ep.class = 1 AND ep.name = N'MS_Description'
                     AND ep.major_id = OBJECT_ID(@Schema + '.' + @Table)
                     AND ep.minor_id = CASE WHEN @Column IS NULL THEN 0 ELSE COLUMNPROPERTY(OBJECT_ID(@Schema + '.' + @Table), @Column, 'ColumnId') END)
        BEGIN
            IF @Column IS NULL
                EXEC sys.sp_updateextendedproperty N'MS_Description', @Text, N'SCHEMA', @Schema, N'TABLE', @Table;
            ELSE
                EXEC sys.sp_updateextendedproperty N'MS_Description', @Text, N'SCHEMA', @Schema, N'TABLE', @Table, N'COLUMN', @Column;
        END
        ELSE
        BEGIN
            IF @Column IS NULL
                EXEC sys.sp_addextendedproperty N'MS_Description', @Text, N'SCHEMA', @Schema, N'TABLE', @Table;
            ELSE
                EXEC sys.sp_addextendedproperty N'MS_Description', @Text, N'SCHEMA', @Schema, N'TABLE', @Table, N'COLUMN', @Column;
        END
        """;

    /// <summary>Writes every description onto the database at the connection string.</summary>
    public static void Apply(string connectionString)
    {
        // The connection and the command below are both disposed when Apply returns or throws. No
        // transaction is begun here, so each batch takes effect as soon as it runs. If an entry
        // fails, the exception ends the run, but the entries already written stay written. Running
        // Apply again only updates them, because the batch updates an existing property rather
        // than adding it a second time.
        using var connection = new SqlConnection(connectionString);
        // The connection is opened once and shared by every entry, so connecting is paid for once
        // rather than once per description. If the server cannot be reached or the login fails,
        // Open throws before anything has been written.
        connection.Open();

        // One command holds the Upsert batch and is reused for every entry; only the parameter
        // values change between runs. The batch skips an entry in two cases. First, a column entry
        // whose column does not exist: COL_LENGTH returns NULL for it. That check is guarded by
        // "@Column IS NOT NULL" because COL_LENGTH of an empty column name is NULL too. Second,
        // any entry whose table does not exist. Both cases end with RETURN and raise no error, so
        // a misspelt name in All is passed over silently.
        using var command = new SqlCommand(Upsert, connection);
        // NVarChar(128) matches sysname, the type SQL Server uses for schema, table and column
        // names. It is also the type the extended-property procedures take for their level names.
        command.Parameters.Add("@Schema", System.Data.SqlDbType.NVarChar, 128);
        // Inside the batch, @Schema and @Table are joined into a two-part name such as
        // 'core.Ledger'. OBJECT_ID and COL_LENGTH both resolve the table from that string.
        command.Parameters.Add("@Table", System.Data.SqlDbType.NVarChar, 128);
        // @Column selects the level the property goes on. NULL means the description belongs to
        // the table itself, and a name means it belongs to that column. Each IF in the batch
        // branches on "@Column IS NULL" to choose which form of the call to make.
        command.Parameters.Add("@Column", System.Data.SqlDbType.NVarChar, 128);
        // The text is Unicode, so characters such as the ₹ in one description survive whatever the
        // database collation is. The size is bounded rather than max because the procedures store
        // the value as sql_variant, which cannot hold nvarchar(max). 4000 characters is 8000
        // bytes, and that still fits in a sql_variant.
        command.Parameters.Add("@Text", System.Data.SqlDbType.NVarChar, 4000);

        // Each tuple is deconstructed into its four parts. All is a static readonly field, so the
        // type initializer has filled it before this first read; where it sits in the file does
        // not matter. Entries do not depend on one another, so their order only matters if the
        // same schema, table and column appear twice. In that case the later text overwrites the
        // earlier one.
        foreach (var (schema, table, column, text) in All)
        {
            // Parameters are found by name through the collection's indexer. The names must match
            // the ones declared above exactly, including the @, or the lookup throws before the
            // batch runs.
            command.Parameters["@Schema"].Value = schema;
            // Together with @Schema, this value must name an existing table. If it does not, the
            // batch's OBJECT_ID check returns early and nothing is written for this entry.
            command.Parameters["@Table"].Value = table;
            // A C# null cannot be sent as the parameter value. SqlClient treats a Value of null as
            // a parameter that was not supplied, and the batch then fails. DBNull.Value sends a
            // real SQL NULL instead, which the batch's "@Column IS NULL" tests need in order to
            // pick the table-level path.
            command.Parameters["@Column"].Value = column is null ? System.DBNull.Value : column;
            // The description is sent unchanged and becomes the property's value whether it is
            // being added or updated. An empty string would still be stored as the description.
            command.Parameters["@Text"].Value = text;
            // The batch first looks for an existing MS_Description in sys.extended_properties
            // (class 1 covers objects and their columns). major_id is the table's object ID.
            // minor_id is 0 for the table itself, or the column's ColumnId from COLUMNPROPERTY.
            // For example, ("core","Ledger","GroupName") looks for major_id =
            // OBJECT_ID('core.Ledger') and minor_id = GroupName's column ID, say 7. If that
            // property is found, sp_updateextendedproperty replaces its text. If not,
            // sp_addextendedproperty creates it. Entries that were skipped affect nothing, and the
            // returned row count is not used.
            command.ExecuteNonQuery();
        }
    }

    /// <summary>(Schema, Table, Column, Description) - Column null for the table itself.</summary>
    public static readonly IReadOnlyList<(string Schema, string Table, string? Column, string Text)> All =
    [
        // ----- core.Company -----
        ("core", "Company", null, "One row per Tally company synced."),
        ("core", "Company", "CompanyId", "Surrogate key"),
        ("core", "Company", "TallyGuid", "Tally company GUID [Tally: $Guid]"),
        ("core", "Company", "Name", "Company name, exactly as in Tally [Tally: $Name]"),
        ("core", "Company", "BooksFrom", "Books beginning date [Tally: $BooksFrom]"),
        ("core", "Company", "StartingFrom", "Financial year start [Tally: $StartingFrom]"),
        ("core", "Company", "BaseCurrency", "Base currency symbol, e.g. ₹. ALL amounts in every table are in this currency, except AmountForex columns (see their Currency column) [Tally: $BaseCurrencySymbol, else the ledgers' currency]"),
        ("core", "Company", "State", "Company state [Tally: $StateName]"),
        ("core", "Company", "Gstin", "Company GSTIN (its first GST registration that has one) [Tally: GST registration: $GSTRegNumber]"),
        ("core", "Company", "CreatedAt", "When the company was added to TallySync (UTC)"),

        // ----- core.AccountGroup -----
        ("core", "AccountGroup", null, "Ledger groups (chart of accounts tree)."),
        ("core", "AccountGroup", "Id", "Surrogate key"),
        ("core", "AccountGroup", "CompanyId", "Owning company (core.Company)"),
        ("core", "AccountGroup", "TallyGuid", "Tally GUID; unique per company [Tally: $Guid]"),
        ("core", "AccountGroup", "MasterId", "Tally master ID (stable) [Tally: $MasterID]"),
        ("core", "AccountGroup", "AlterId", "Tally alteration counter; drives incremental sync [Tally: $AlterID]"),
        ("core", "AccountGroup", "Name", "Name as in Tally [Tally: $Name]"),
        ("core", "AccountGroup", "ParentName", "Parent group name; empty for primary groups [Tally: $Parent]"),
        ("core", "AccountGroup", "PrimaryGroup", "Top-level group it rolls up to [Tally: $_PrimaryGroup]"),
        ("core", "AccountGroup", "Nature", "Assets / Liabilities / Income / Expenses (Tally's nature of group) [Tally: from IsRevenue + IsDeemedPositive]"),
        ("core", "AccountGroup", "IsRevenue", "Appears in Profit & Loss (income or expense); 0 = Balance Sheet [Tally: $IsRevenue]"),
        ("core", "AccountGroup", "AffectsGrossProfit", "Affects gross profit (trading account) [Tally: $AffectsGrossProfit]"),
        ("core", "AccountGroup", "IsDeemedPositive", "Debit-natured: 1 = assets / expenses (normal balance debit), 0 = liabilities / income [Tally: $IsDeemedPositive]"),
        ("core", "AccountGroup", "SortPosition", "Tally's display order in reports [Tally: $SortPosition]"),
        ("core", "AccountGroup", "ReservedName", "Tally's built-in name for its predefined groups (Current Assets, Sales Accounts, Sundry Debtors, ...), unchanged when the company renames the group; NULL for groups the company created. Use it to find a predefined group whatever it is called [Tally: $ReservedName]"),
        ("core", "AccountGroup", "SyncedAt", "When TallySync last wrote this row (UTC)"),

        // ----- core.Ledger -----
        ("core", "Ledger", null, "Ledgers (accounts, parties, banks, tax ledgers)."),
        ("core", "Ledger", "Id", "Surrogate key"),
        ("core", "Ledger", "CompanyId", "Owning company (core.Company)"),
        ("core", "Ledger", "TallyGuid", "Tally GUID; unique per company [Tally: $Guid]"),
        ("core", "Ledger", "MasterId", "Tally master ID (stable) [Tally: $MasterID]"),
        ("core", "Ledger", "AlterId", "Tally alteration counter; drives incremental sync [Tally: $AlterID]"),
        ("core", "Ledger", "Name", "Name as in Tally [Tally: $Name]"),
        ("core", "Ledger", "GroupName", "Parent group name (core.AccountGroup.Name); NULL only for Profit & Loss A/c [Tally: $Parent]"),
        ("core", "Ledger", "OpeningBalance", "Opening balance at books-from date; debit negative, credit positive [Tally: $OpeningBalance]"),
        ("core", "Ledger", "Nature", "Assets / Liabilities / Income / Expenses [Tally: from IsRevenue + IsDeemedPositive]"),
        ("core", "Ledger", "IsRevenue", "Appears in Profit & Loss (income or expense); 0 = Balance Sheet [Tally: $IsRevenue]"),
        ("core", "Ledger", "IsDeemedPositive", "Debit-natured: 1 = assets / expenses, 0 = liabilities / income [Tally: $IsDeemedPositive]"),
        ("core", "Ledger", "IsBillWise", "Bill-wise details maintained [Tally: $IsBillWiseOn]"),
        ("core", "Ledger", "CreditPeriodDays", "Default credit period in days [Tally: $BillCreditPeriod]"),
        ("core", "Ledger", "IsCostCentresOn", "Cost centres applicable [Tally: $IsCostCentresOn]"),
        ("core", "Ledger", "Gstin", "Party GSTIN [Tally: $PartyGSTIN / GST registration details]"),
        ("core", "Ledger", "GstRegistrationType", "Regular / Composition / Unregistered / Consumer [Tally: $GSTRegistrationType]"),
        ("core", "Ledger", "State", "Party state [Tally: $LedStateName]"),
        ("core", "Ledger", "Pan", "PAN [Tally: $IncomeTaxNumber]"),
        ("core", "Ledger", "Email", "Email [Tally: $Email]"),
        ("core", "Ledger", "Mobile", "Mobile [Tally: $LedgerMobile]"),
        ("core", "Ledger", "Address", "Address lines joined [Tally: $Address (joined)]"),
        ("core", "Ledger", "CurrencyName", "Currency the ledger is kept in; differs from the company's base currency for foreign-currency ledgers [Tally: $CurrencyName]"),
        ("core", "Ledger", "SyncedAt", "When TallySync last wrote this row (UTC)"),

        // ----- core.VoucherType -----
        ("core", "VoucherType", null, "Voucher types, including client-defined ones."),
        ("core", "VoucherType", "Id", "Surrogate key"),
        ("core", "VoucherType", "CompanyId", "Owning company (core.Company)"),
        ("core", "VoucherType", "TallyGuid", "Tally GUID; unique per company [Tally: $Guid]"),
        ("core", "VoucherType", "MasterId", "Tally master ID (stable) [Tally: $MasterID]"),
        ("core", "VoucherType", "AlterId", "Tally alteration counter; drives incremental sync [Tally: $AlterID]"),
        ("core", "VoucherType", "Name", "Name as in Tally [Tally: $Name]"),
        ("core", "VoucherType", "ParentName", "Parent voucher type [Tally: $Parent]"),
        ("core", "VoucherType", "BaseType", "Built-in type it derives from, e.g. Sales [Tally: derived from $Parent chain]"),
        ("core", "VoucherType", "NumberingMethod", "Automatic / Manual / ... (auto-numbered types are re-checked for renumbering) [Tally: $NumberingMethod]"),
        ("core", "VoucherType", "IsActive", "Type is active [Tally: $IsActive]"),
        ("core", "VoucherType", "SyncedAt", "When TallySync last wrote this row (UTC)"),

        // ----- core.Currency -----
        ("core", "Currency", null, "Currencies."),
        ("core", "Currency", "Id", "Surrogate key"),
        ("core", "Currency", "CompanyId", "Owning company (core.Company)"),
        ("core", "Currency", "TallyGuid", "Tally GUID; unique per company [Tally: $Guid]"),
        ("core", "Currency", "MasterId", "Tally master ID (stable) [Tally: $MasterID]"),
        ("core", "Currency", "AlterId", "Tally alteration counter; drives incremental sync [Tally: $AlterID]"),
        ("core", "Currency", "Name", "Name as in Tally [Tally: $Name]"),
        ("core", "Currency", "Symbol", "Symbol, e.g. $ [Tally: $OriginalName]"),
        ("core", "Currency", "FormalName", "Formal name [Tally: $MailingName]"),
        ("core", "Currency", "DecimalPlaces", "Decimal places [Tally: $DecimalPlaces]"),
        ("core", "Currency", "SyncedAt", "When TallySync last wrote this row (UTC)"),

        // ----- core.CostCategory -----
        ("core", "CostCategory", null, "Cost categories."),
        ("core", "CostCategory", "Id", "Surrogate key"),
        ("core", "CostCategory", "CompanyId", "Owning company (core.Company)"),
        ("core", "CostCategory", "TallyGuid", "Tally GUID; unique per company [Tally: $Guid]"),
        ("core", "CostCategory", "MasterId", "Tally master ID (stable) [Tally: $MasterID]"),
        ("core", "CostCategory", "AlterId", "Tally alteration counter; drives incremental sync [Tally: $AlterID]"),
        ("core", "CostCategory", "Name", "Name as in Tally [Tally: $Name]"),
        ("core", "CostCategory", "SyncedAt", "When TallySync last wrote this row (UTC)"),

        // ----- core.CostCentre -----
        ("core", "CostCentre", null, "Cost centres."),
        ("core", "CostCentre", "Id", "Surrogate key"),
        ("core", "CostCentre", "CompanyId", "Owning company (core.Company)"),
        ("core", "CostCentre", "TallyGuid", "Tally GUID; unique per company [Tally: $Guid]"),
        ("core", "CostCentre", "MasterId", "Tally master ID (stable) [Tally: $MasterID]"),
        ("core", "CostCentre", "AlterId", "Tally alteration counter; drives incremental sync [Tally: $AlterID]"),
        ("core", "CostCentre", "Name", "Name as in Tally [Tally: $Name]"),
        ("core", "CostCentre", "ParentName", "Parent cost centre [Tally: $Parent]"),
        ("core", "CostCentre", "CategoryName", "Cost category [Tally: $Category]"),
        ("core", "CostCentre", "SyncedAt", "When TallySync last wrote this row (UTC)"),

        // ----- core.Unit -----
        ("core", "Unit", null, "Units of measure (Name holds the symbol)."),
        ("core", "Unit", "Id", "Surrogate key"),
        ("core", "Unit", "CompanyId", "Owning company (core.Company)"),
        ("core", "Unit", "TallyGuid", "Tally GUID; unique per company [Tally: $Guid]"),
        ("core", "Unit", "MasterId", "Tally master ID (stable) [Tally: $MasterID]"),
        ("core", "Unit", "AlterId", "Tally alteration counter; drives incremental sync [Tally: $AlterID]"),
        ("core", "Unit", "Name", "Name as in Tally [Tally: $Name]"),
        ("core", "Unit", "FormalName", "Formal name [Tally: $OriginalName]"),
        ("core", "Unit", "IsSimple", "Simple (not compound) unit [Tally: $IsSimpleUnit]"),
        ("core", "Unit", "BaseUnit", "Base unit of a compound unit [Tally: $BaseUnits]"),
        ("core", "Unit", "AdditionalUnit", "Additional unit of a compound unit [Tally: $AdditionalUnits]"),
        ("core", "Unit", "Conversion", "Conversion factor [Tally: $Conversion]"),
        ("core", "Unit", "SyncedAt", "When TallySync last wrote this row (UTC)"),

        // ----- core.Godown -----
        ("core", "Godown", null, "Godowns / locations."),
        ("core", "Godown", "Id", "Surrogate key"),
        ("core", "Godown", "CompanyId", "Owning company (core.Company)"),
        ("core", "Godown", "TallyGuid", "Tally GUID; unique per company [Tally: $Guid]"),
        ("core", "Godown", "MasterId", "Tally master ID (stable) [Tally: $MasterID]"),
        ("core", "Godown", "AlterId", "Tally alteration counter; drives incremental sync [Tally: $AlterID]"),
        ("core", "Godown", "Name", "Name as in Tally [Tally: $Name]"),
        ("core", "Godown", "ParentName", "Parent godown [Tally: $Parent]"),
        ("core", "Godown", "SyncedAt", "When TallySync last wrote this row (UTC)"),

        // ----- core.StockGroup -----
        ("core", "StockGroup", null, "Stock groups."),
        ("core", "StockGroup", "Id", "Surrogate key"),
        ("core", "StockGroup", "CompanyId", "Owning company (core.Company)"),
        ("core", "StockGroup", "TallyGuid", "Tally GUID; unique per company [Tally: $Guid]"),
        ("core", "StockGroup", "MasterId", "Tally master ID (stable) [Tally: $MasterID]"),
        ("core", "StockGroup", "AlterId", "Tally alteration counter; drives incremental sync [Tally: $AlterID]"),
        ("core", "StockGroup", "Name", "Name as in Tally [Tally: $Name]"),
        ("core", "StockGroup", "ParentName", "Parent stock group [Tally: $Parent]"),
        ("core", "StockGroup", "SyncedAt", "When TallySync last wrote this row (UTC)"),

        // ----- core.StockCategory -----
        ("core", "StockCategory", null, "Stock categories."),
        ("core", "StockCategory", "Id", "Surrogate key"),
        ("core", "StockCategory", "CompanyId", "Owning company (core.Company)"),
        ("core", "StockCategory", "TallyGuid", "Tally GUID; unique per company [Tally: $Guid]"),
        ("core", "StockCategory", "MasterId", "Tally master ID (stable) [Tally: $MasterID]"),
        ("core", "StockCategory", "AlterId", "Tally alteration counter; drives incremental sync [Tally: $AlterID]"),
        ("core", "StockCategory", "Name", "Name as in Tally [Tally: $Name]"),
        ("core", "StockCategory", "ParentName", "Parent stock category [Tally: $Parent]"),
        ("core", "StockCategory", "SyncedAt", "When TallySync last wrote this row (UTC)"),

        // ----- core.StockItem -----
        ("core", "StockItem", null, "Stock items."),
        ("core", "StockItem", "Id", "Surrogate key"),
        ("core", "StockItem", "CompanyId", "Owning company (core.Company)"),
        ("core", "StockItem", "TallyGuid", "Tally GUID; unique per company [Tally: $Guid]"),
        ("core", "StockItem", "MasterId", "Tally master ID (stable) [Tally: $MasterID]"),
        ("core", "StockItem", "AlterId", "Tally alteration counter; drives incremental sync [Tally: $AlterID]"),
        ("core", "StockItem", "Name", "Name as in Tally [Tally: $Name]"),
        ("core", "StockItem", "StockGroupName", "Stock group [Tally: $Parent]"),
        ("core", "StockItem", "CategoryName", "Stock category [Tally: $Category]"),
        ("core", "StockItem", "BaseUnit", "Base unit [Tally: $BaseUnits]"),
        ("core", "StockItem", "OpeningQty", "Opening quantity; inward positive [Tally: $OpeningBalance]"),
        ("core", "StockItem", "OpeningRate", "Opening rate [Tally: $OpeningRate]"),
        ("core", "StockItem", "OpeningValue", "Opening value; debit negative [Tally: $OpeningValue]"),
        ("core", "StockItem", "Hsn", "HSN/SAC code [Tally: GST details]"),
        ("core", "StockItem", "Taxability", "Taxable / Exempt / Nil rated [Tally: GST details]"),
        ("core", "StockItem", "SyncedAt", "When TallySync last wrote this row (UTC)"),

        // ----- core.OpeningBill -----
        ("core", "OpeningBill", null, "Bill-wise opening outstanding per ledger (replaced whole when the ledger changes)."),
        ("core", "OpeningBill", "Id", "Surrogate key"),
        ("core", "OpeningBill", "CompanyId", "Owning company"),
        ("core", "OpeningBill", "LedgerName", "Ledger [Tally: Ledger.BillAllocations: $..Name]"),
        ("core", "OpeningBill", "BillName", "Bill reference [Tally: $Name]"),
        ("core", "OpeningBill", "BillDate", "Bill date [Tally: $BillDate]"),
        ("core", "OpeningBill", "DueDate", "Due date [Tally: $BillCreditPeriod]"),
        ("core", "OpeningBill", "Amount", "Amount; debit negative [Tally: $OpeningBalance]"),
        ("core", "OpeningBill", "SyncedAt", "When TallySync last wrote this row (UTC)"),

        // ----- core.StockItemGstRate -----
        ("core", "StockItemGstRate", null, "GST rate history per stock item: one row per date a rate was set on the item. Items that take their rate from a stock group or the company have no rows here."),
        ("core", "StockItemGstRate", "Id", "Surrogate key"),
        ("core", "StockItemGstRate", "CompanyId", "Owning company"),
        ("core", "StockItemGstRate", "StockItemName", "Stock item [Tally: StockItem.GstDetails: $..Name]"),
        ("core", "StockItemGstRate", "ApplicableFrom", "Rate effective from [Tally: $ApplicableFrom]"),
        ("core", "StockItemGstRate", "Hsn", "HSN/SAC [Tally: $HSNCode, else the item's current HSN]"),
        ("core", "StockItemGstRate", "Taxability", "Taxability, e.g. Taxable, Exempt, Nil Rated [Tally: $Taxability]"),
        ("core", "StockItemGstRate", "IgstRate", "IGST % (the full GST rate) [Tally: RateDetails (IGST)]"),
        ("core", "StockItemGstRate", "CgstRate", "CGST % [Tally: RateDetails (CGST)]"),
        ("core", "StockItemGstRate", "SgstRate", "SGST/UTGST % [Tally: RateDetails (SGST/UTGST)]"),
        ("core", "StockItemGstRate", "CessRate", "Cess % [Tally: RateDetails (Cess + State Cess)]"),
        ("core", "StockItemGstRate", "SyncedAt", "When TallySync last wrote this row (UTC)"),

        // ----- core.Voucher -----
        ("core", "Voucher", null, "Voucher header: one row per Tally voucher."),
        ("core", "Voucher", "VoucherId", "Surrogate key"),
        ("core", "Voucher", "CompanyId", "Owning company"),
        ("core", "Voucher", "TallyGuid", "Tally GUID; unique per company [Tally: $Guid]"),
        ("core", "Voucher", "MasterId", "Tally voucher ID (stable) [Tally: $MasterID]"),
        ("core", "Voucher", "AlterId", "Alteration counter [Tally: $AlterID]"),
        ("core", "Voucher", "Date", "Voucher date [Tally: $Date]"),
        ("core", "Voucher", "VoucherTypeName", "Voucher type as named by the client [Tally: $VoucherTypeName]"),
        ("core", "Voucher", "BaseVoucherType", "Built-in type, e.g. Sales [Tally: VoucherType.BaseType]"),
        ("core", "Voucher", "VoucherNumber", "Voucher number (not unique; never a key) [Tally: $VoucherNumber]"),
        ("core", "Voucher", "Reference", "Supplier invoice / reference no. [Tally: $Reference]"),
        ("core", "Voucher", "ReferenceDate", "Reference date [Tally: $ReferenceDate]"),
        ("core", "Voucher", "PartyLedgerName", "Party ledger (use this, not IsPartyLedger on lines) [Tally: $PartyLedgerName]"),
        ("core", "Voucher", "PlaceOfSupply", "GST place of supply [Tally: $PlaceOfSupply]"),
        ("core", "Voucher", "Narration", "Narration [Tally: $Narration]"),
        ("core", "Voucher", "IsInvoice", "Entered in invoice mode [Tally: $IsInvoice]"),
        ("core", "Voucher", "IsAccounting", "Accounting voucher [Tally: $$IsAccountingVch]"),
        ("core", "Voucher", "IsInventory", "Inventory-only voucher [Tally: $$IsInventoryVch]"),
        ("core", "Voucher", "IsOrder", "Order voucher [Tally: $$IsOrderVch]"),
        ("core", "Voucher", "IsCancelled", "Cancelled [Tally: $IsCancelled]"),
        ("core", "Voucher", "IsOptional", "Optional (not posted to books) [Tally: $IsOptional]"),
        ("core", "Voucher", "IsPostDated", "Post-dated [Tally: $IsPostDated]"),
        ("core", "Voucher", "SyncedAt", "When TallySync last wrote this row (UTC)"),

        // ----- core.VoucherLedgerEntry -----
        ("core", "VoucherLedgerEntry", null, "Ledger lines: one row per debit/credit. Lines of a voucher net to zero."),
        ("core", "VoucherLedgerEntry", "Id", "Surrogate key"),
        ("core", "VoucherLedgerEntry", "VoucherId", "Parent voucher (deleted with it)"),
        ("core", "VoucherLedgerEntry", "LineNo", "Line position within the voucher (Tally has no line ID) [Tally: row order]"),
        ("core", "VoucherLedgerEntry", "LedgerName", "Ledger (core.Ledger.Name) [Tally: $LedgerName]"),
        ("core", "VoucherLedgerEntry", "Amount", "Base-currency amount; debit negative, credit positive [Tally: $Amount]"),
        ("core", "VoucherLedgerEntry", "AmountForex", "Foreign-currency amount, same sign rule [Tally: $$ForexValue:$Amount]"),
        ("core", "VoucherLedgerEntry", "Currency", "Currency symbol [Tally: $$Currency:$Amount]"),

        // ----- core.VoucherInventoryEntry -----
        ("core", "VoucherInventoryEntry", null, "Stock lines: one row per item on a voucher."),
        ("core", "VoucherInventoryEntry", "Id", "Surrogate key"),
        ("core", "VoucherInventoryEntry", "VoucherId", "Parent voucher (deleted with it)"),
        ("core", "VoucherInventoryEntry", "LineNo", "Line position within the voucher [Tally: row order]"),
        ("core", "VoucherInventoryEntry", "StockItemName", "Stock item (core.StockItem.Name) [Tally: $StockItemName]"),
        ("core", "VoucherInventoryEntry", "ActualQty", "Quantity moved; inward positive, outward negative [Tally: $ActualQty]"),
        ("core", "VoucherInventoryEntry", "BilledQty", "Quantity billed; same sign rule [Tally: $BilledQty]"),
        ("core", "VoucherInventoryEntry", "Unit", "Unit [Tally: $BaseUnits:StockItem]"),
        ("core", "VoucherInventoryEntry", "Rate", "Rate [Tally: $Rate]"),
        ("core", "VoucherInventoryEntry", "Discount", "Discount % [Tally: $Discount]"),
        ("core", "VoucherInventoryEntry", "Amount", "Amount; debit negative, credit positive [Tally: $Amount]"),
        ("core", "VoucherInventoryEntry", "GodownName", "Godown [Tally: $GodownName]"),
        ("core", "VoucherInventoryEntry", "TrackingNumber", "Delivery/receipt note tracking no. [Tally: $TrackingNumber]"),
        ("core", "VoucherInventoryEntry", "OrderNumber", "Order reference [Tally: $OrderNo]"),

        // ----- core.BillAllocation -----
        ("core", "BillAllocation", null, "Bill-wise breakup of party lines; drives receivables/payables and ageing."),
        ("core", "BillAllocation", "Id", "Surrogate key"),
        ("core", "BillAllocation", "VoucherId", "Parent voucher (deleted with it)"),
        ("core", "BillAllocation", "LedgerName", "Ledger of the parent line [Tally: $..LedgerName]"),
        ("core", "BillAllocation", "BillType", "New Ref / Agst Ref / Advance / On Account [Tally: $BillType]"),
        ("core", "BillAllocation", "BillName", "Bill reference [Tally: $Name]"),
        ("core", "BillAllocation", "DueDate", "Due date [Tally: $BillCreditPeriod]"),
        ("core", "BillAllocation", "Amount", "Amount; debit negative [Tally: $Amount]"),

        // ----- core.CostCentreAllocation -----
        ("core", "CostCentreAllocation", null, "Cost-centre breakup of ledger lines."),
        ("core", "CostCentreAllocation", "Id", "Surrogate key"),
        ("core", "CostCentreAllocation", "VoucherId", "Parent voucher (deleted with it)"),
        ("core", "CostCentreAllocation", "LedgerName", "Ledger of the parent line [Tally: $..LedgerName]"),
        ("core", "CostCentreAllocation", "CostCategory", "Cost category [Tally: $..Category]"),
        ("core", "CostCentreAllocation", "CostCentre", "Cost centre [Tally: $Name]"),
        ("core", "CostCentreAllocation", "Amount", "Amount; debit negative [Tally: $Amount]"),

        // ----- core.BankAllocation -----
        ("core", "BankAllocation", null, "Bank instrument details for bank lines; includes reconciliation date."),
        ("core", "BankAllocation", "Id", "Surrogate key"),
        ("core", "BankAllocation", "VoucherId", "Parent voucher (deleted with it)"),
        ("core", "BankAllocation", "LedgerName", "Bank ledger [Tally: $..LedgerName]"),
        ("core", "BankAllocation", "TransactionType", "Cheque / NEFT / RTGS / ... [Tally: $TransactionType]"),
        ("core", "BankAllocation", "InstrumentNumber", "Cheque / UTR no. [Tally: $InstrumentNumber]"),
        ("core", "BankAllocation", "InstrumentDate", "Instrument date [Tally: $InstrumentDate]"),
        ("core", "BankAllocation", "BankDate", "Bank reconciliation date [Tally: $BankersDate]"),
        ("core", "BankAllocation", "FavouringName", "Favouring [Tally: $PaymentFavouring]"),
        ("core", "BankAllocation", "Amount", "Amount; debit negative [Tally: $Amount]"),

        // ----- core.BatchAllocation -----
        ("core", "BatchAllocation", null, "Godown/batch breakup of stock lines."),
        ("core", "BatchAllocation", "Id", "Surrogate key"),
        ("core", "BatchAllocation", "VoucherId", "Parent voucher (deleted with it)"),
        ("core", "BatchAllocation", "StockItemName", "Stock item of the parent line [Tally: $..StockItemName]"),
        ("core", "BatchAllocation", "GodownName", "Godown [Tally: $GodownName]"),
        ("core", "BatchAllocation", "DestinationGodownName", "Destination godown (transfers) [Tally: $DestinationGodownName]"),
        ("core", "BatchAllocation", "BatchName", "Batch [Tally: $BatchName]"),
        ("core", "BatchAllocation", "Quantity", "Quantity; inward positive [Tally: $ActualQty]"),
        ("core", "BatchAllocation", "Amount", "Amount; debit negative [Tally: $Amount]"),
        ("core", "BatchAllocation", "MfgDate", "Manufacturing date [Tally: $MfdOn]"),
        ("core", "BatchAllocation", "ExpiryDate", "Expiry date [Tally: $ExpiryPeriod]"),

        // ----- core.VoucherTaxDetail -----
        ("core", "VoucherTaxDetail", null, "GST per taxable voucher line: one row per stock line, or per income/expense ledger line, that has an HSN/SAC or a GST rate. Rates are the ones stored on the line (all are listed, whichever tax applies). Amounts are the voucher's tax ledger totals shared over its lines in proportion to value x rate, so per voucher they add up exactly to the tax ledgers in VoucherLedgerEntry; a tax the voucher did not charge (IGST on a local sale, CGST/SGST on an interstate one) is NULL. Signs as everywhere: debit negative, credit positive, so sales are positive and purchases negative."),
        ("core", "VoucherTaxDetail", "Id", "Surrogate key"),
        ("core", "VoucherTaxDetail", "VoucherId", "Parent voucher (deleted with it)"),
        ("core", "VoucherTaxDetail", "ItemOrLedgerName", "Stock item, or ledger for lines without stock [Tally: $StockItemName / $LedgerName]"),
        ("core", "VoucherTaxDetail", "Hsn", "HSN/SAC stored on the line [Tally: $GSTHSNName]"),
        ("core", "VoucherTaxDetail", "TaxableValue", "Value of the line. Charges that Tally spreads over items (e.g. freight appropriated to goods) are not added [Tally: $Amount, or $GSTOvrdnAssessableValue when overridden]"),
        ("core", "VoucherTaxDetail", "IgstRate", "IGST % on the line [Tally: RateDetails (IGST)]"),
        ("core", "VoucherTaxDetail", "IgstAmount", "IGST charged, this line's share; NULL when the voucher has no IGST [Tally: IGST ledgers of the voucher]"),
        ("core", "VoucherTaxDetail", "CgstRate", "CGST % on the line [Tally: RateDetails (CGST)]"),
        ("core", "VoucherTaxDetail", "CgstAmount", "CGST charged, this line's share; NULL when the voucher has no CGST [Tally: CGST ledgers of the voucher]"),
        ("core", "VoucherTaxDetail", "SgstRate", "SGST/UTGST % on the line [Tally: RateDetails (SGST/UTGST)]"),
        ("core", "VoucherTaxDetail", "SgstAmount", "SGST/UTGST charged, this line's share; NULL when the voucher has none [Tally: SGST/UTGST ledgers of the voucher]"),
        ("core", "VoucherTaxDetail", "CessRate", "Cess % on the line [Tally: RateDetails (Cess + State Cess)]"),
        ("core", "VoucherTaxDetail", "CessAmount", "Cess charged, this line's share; NULL when the voucher has none [Tally: Cess ledgers of the voucher]"),

        // ----- core.EInvoiceDetail -----
        ("core", "EInvoiceDetail", null, "e-Invoice and e-Way Bill numbers per voucher. Only vouchers that have an IRN or an e-Way Bill number have a row."),
        ("core", "EInvoiceDetail", "VoucherId", "Voucher (primary key; deleted with it)"),
        ("core", "EInvoiceDetail", "Irn", "Invoice reference number [Tally: $IRN]"),
        ("core", "EInvoiceDetail", "AckNo", "Acknowledgement no. [Tally: $IRNAckNo]"),
        ("core", "EInvoiceDetail", "AckDate", "Acknowledgement date [Tally: $IRNAckDate]"),
        ("core", "EInvoiceDetail", "EWayBillNo", "e-Way Bill no. (the first, if the voucher has several) [Tally: EWayBillDetails: $BillNumber]"),
        ("core", "EInvoiceDetail", "EWayBillDate", "e-Way Bill date [Tally: EWayBillDetails: $BillDate]"),

        // ----- core.LedgerBalance -----
        ("core", "LedgerBalance", null, "Amounts in the company's base currency (core.Company.BaseCurrency). Tally's own opening and closing balance per ledger for a financial year (as Tally's Trial Balance shows them, including period-end forex revaluation). Use this for balances; it needs no summing of vouchers."),
        ("core", "LedgerBalance", "Id", "Surrogate key"),
        ("core", "LedgerBalance", "CompanyId", "Owning company"),
        ("core", "LedgerBalance", "PeriodFrom", "First day of the financial year this snapshot covers"),
        ("core", "LedgerBalance", "PeriodTo", "Last day of the financial year this snapshot covers"),
        ("core", "LedgerBalance", "LedgerName", "Ledger (core.Ledger.Name) [Tally: $Name]"),
        ("core", "LedgerBalance", "GroupName", "Parent group [Tally: core.Ledger.GroupName]"),
        ("core", "LedgerBalance", "Nature", "Assets / Liabilities / Income / Expenses [Tally: core.Ledger.Nature]"),
        ("core", "LedgerBalance", "OpeningBalance", "Opening balance at PeriodFrom; debit negative, credit positive [Tally: $OpeningBalance]"),
        ("core", "LedgerBalance", "ClosingBalance", "Closing balance at PeriodTo; debit negative, credit positive. Negative = Dr, positive = Cr [Tally: $ClosingBalance]"),
        ("core", "LedgerBalance", "ClosingDebit", "Closing balance when debit, as a positive amount; else 0 [Tally: derived]"),
        ("core", "LedgerBalance", "ClosingCredit", "Closing balance when credit, as a positive amount; else 0 [Tally: derived]"),
        ("core", "LedgerBalance", "SyncedAt", "When TallySync last wrote this row (UTC)"),

        // ----- core.StockBalance -----
        ("core", "StockBalance", null, "Amounts in the company's base currency (core.Company.BaseCurrency). Tally's opening and closing stock per item for a financial year, valued by Tally's costing method. Values are positive for stock on hand (NOT debit-negative like ledger amounts); negative means more sold than bought."),
        ("core", "StockBalance", "Id", "Surrogate key"),
        ("core", "StockBalance", "CompanyId", "Owning company"),
        ("core", "StockBalance", "PeriodFrom", "First day of the financial year this snapshot covers"),
        ("core", "StockBalance", "PeriodTo", "Last day of the financial year this snapshot covers"),
        ("core", "StockBalance", "StockItemName", "Stock item (core.StockItem.Name) [Tally: $Name]"),
        ("core", "StockBalance", "OpeningQty", "Opening quantity [Tally: $OpeningBalance]"),
        ("core", "StockBalance", "OpeningValue", "Opening stock value; positive = stock on hand [Tally: $OpeningValue (negated)]"),
        ("core", "StockBalance", "ClosingQty", "Closing quantity [Tally: $ClosingBalance]"),
        ("core", "StockBalance", "ClosingRate", "Closing rate per unit [Tally: $ClosingRate]"),
        ("core", "StockBalance", "ClosingValue", "Closing stock value; positive = stock on hand [Tally: $ClosingValue (negated)]"),
        ("core", "StockBalance", "SyncedAt", "When TallySync last wrote this row (UTC)"),

        // ----- core.TrialBalance -----
        ("core", "TrialBalance", null, "To total it, sum only rows with IsTopLevel = 1. Amounts in the company's base currency (core.Company.BaseCurrency). Tally's Trial Balance report for a financial year, line by line: every group, every ledger, and Tally's computed lines (Sales Bills to Make, Purchase Bills to Come, Unadjusted Forex Gain/Loss) that exist in no voucher."),
        ("core", "TrialBalance", "Id", "Surrogate key"),
        ("core", "TrialBalance", "CompanyId", "Owning company"),
        ("core", "TrialBalance", "PeriodFrom", "First day of the financial year this snapshot covers"),
        ("core", "TrialBalance", "PeriodTo", "Last day of the financial year this snapshot covers"),
        ("core", "TrialBalance", "LineNo", "Position in Tally's report [Tally: report order]"),
        ("core", "TrialBalance", "Name", "Group, ledger or computed line name [Tally: DSPDISPNAME]"),
        ("core", "TrialBalance", "LineType", "Group / Ledger / Computed (Tally-computed, no ledger behind it) [Tally: derived]"),
        ("core", "TrialBalance", "ParentName", "Group this line sits under in the report; NULL for top-level lines [Tally: derived]"),
        ("core", "TrialBalance", "IsTopLevel", "1 = top-level line. The trial balance total is the sum of top-level lines only (debit total = credit total); never sum all lines, groups already include their ledgers [Tally: derived]"),
        ("core", "TrialBalance", "ClosingDebit", "Closing debit, positive amount (0 if credit) [Tally: DSPCLDRAMTA]"),
        ("core", "TrialBalance", "ClosingCredit", "Closing credit, positive amount (0 if debit) [Tally: DSPCLCRAMTA]"),
        ("core", "TrialBalance", "ClosingBalance", "Signed closing balance; debit negative, credit positive [Tally: derived]"),
        ("core", "TrialBalance", "SyncedAt", "When TallySync last wrote this row (UTC)"),

        // ----- core.ProfitAndLoss -----
        ("core", "ProfitAndLoss", null, "Amounts in the company's base currency (core.Company.BaseCurrency). Net profit per financial year, computed the way Tally's Profit & Loss A/c computes it, with every component shown. One row per company per financial year. NetProfit here matches Tally's report."),
        ("core", "ProfitAndLoss", "Id", "Surrogate key"),
        ("core", "ProfitAndLoss", "CompanyId", "Owning company"),
        ("core", "ProfitAndLoss", "PeriodFrom", "First day of the financial year this snapshot covers"),
        ("core", "ProfitAndLoss", "PeriodTo", "Last day of the financial year this snapshot covers"),
        ("core", "ProfitAndLoss", "IncomeLessExpenses", "Net of all income and expense ledger balances for the period (positive = profit before stock adjustments) [Tally: sum of revenue ledgers]"),
        ("core", "ProfitAndLoss", "OpeningStock", "Opening stock value (deducted) [Tally: sum of StockBalance.OpeningValue]"),
        ("core", "ProfitAndLoss", "ClosingStock", "Closing stock value (added); may be negative [Tally: sum of StockBalance.ClosingValue]"),
        ("core", "ProfitAndLoss", "SalesBillsToMake", "Delivery notes not yet invoiced (Tally-computed); signed as in the Trial Balance [Tally: Trial Balance line]"),
        ("core", "ProfitAndLoss", "PurchaseBillsToCome", "Receipt notes not yet billed (Tally-computed); signed as in the Trial Balance [Tally: Trial Balance line]"),
        ("core", "ProfitAndLoss", "UnadjustedForexGainLoss", "Period-end revaluation of foreign-currency ledgers (Tally-computed); positive = gain [Tally: Trial Balance line (negated)]"),
        ("core", "ProfitAndLoss", "NetProfit", "IncomeLessExpenses + ClosingStock - OpeningStock + SalesBillsToMake + PurchaseBillsToCome + UnadjustedForexGainLoss. Positive = profit, negative = loss. Matches Tally [Tally: derived]"),
        ("core", "ProfitAndLoss", "TallyNetProfit", "Tally's own net profit for the period, from its Profit & Loss A/c ledger; should equal NetProfit (a difference means something is missing) [Tally: Profit & Loss A/c closing - opening]"),
        ("core", "ProfitAndLoss", "SyncedAt", "When TallySync last wrote this row (UTC)"),

        // ----- core.BalanceSheet -----
        ("core", "BalanceSheet", null, "Tally's Balance Sheet report for a financial year, as at PeriodTo, line by line: top-level groups with the sub-groups and ledgers directly under them, Tally's computed lines (Profit & Loss A/c, Closing Stock, Unadjusted Forex Gain/Loss) and the Diff. in Opening Balances line, which Tally's export omits and TallySync adds. Each side's total is SUM(SideAmount) over rows with IsTopLevel = 1; Liabilities total = Assets total. Amounts in the company's base currency (core.Company.BaseCurrency)."),
        ("core", "BalanceSheet", "Id", "Surrogate key"),
        ("core", "BalanceSheet", "CompanyId", "Owning company"),
        ("core", "BalanceSheet", "PeriodFrom", "First day of the financial year this snapshot covers"),
        ("core", "BalanceSheet", "PeriodTo", "Last day of the financial year this snapshot covers"),
        ("core", "BalanceSheet", "LineNo", "Position in Tally's report (Liabilities lines first, then Assets) [Tally: report order]"),
        ("core", "BalanceSheet", "Name", "Group, ledger or computed line name [Tally: DSPDISPNAME]"),
        ("core", "BalanceSheet", "LineType", "Group / Ledger / Computed (Tally-computed, no ledger behind it, e.g. Closing Stock, Profit & Loss A/c) [Tally: derived]"),
        ("core", "BalanceSheet", "Side", "Liabilities or Assets: the side of the report the line is on (from its group's nature, as Tally places it) [Tally: derived]"),
        ("core", "BalanceSheet", "ParentName", "Top-level line this line sits under; NULL for top-level lines [Tally: derived]"),
        ("core", "BalanceSheet", "IsTopLevel", "1 = top-level line. A side's total is the sum of its top-level lines only; never sum all lines, top-level lines already include the lines under them [Tally: BSMAINAMT]"),
        ("core", "BalanceSheet", "SideAmount", "Amount as Tally shows it on its side: positive adds to that side's total, negative reduces it (e.g. a supplier with a debit balance under Current Liabilities, or negative closing stock) [Tally: derived]"),
        ("core", "BalanceSheet", "Balance", "Signed balance like every other amount: debit negative, credit positive [Tally: BSMAINAMT / BSSUBAMT]"),
        ("core", "BalanceSheet", "SyncedAt", "When TallySync last wrote this row (UTC)"),

        // ----- ctl.SyncState -----
        ("ctl", "SyncState", null, "Per company: change-check counters, last run and pause state."),
        ("ctl", "SyncState", "CompanyId", "Company (primary key)"),
        ("ctl", "SyncState", "LastAltMstId", "Last master counter synced [Tally: Company $AltMstId]"),
        ("ctl", "SyncState", "LastAltVchId", "Last voucher counter synced [Tally: Company $AltVchId]"),
        ("ctl", "SyncState", "LastSyncStartedAt", "UTC"),
        ("ctl", "SyncState", "LastSyncCompletedAt", "UTC"),
        ("ctl", "SyncState", "LastSyncStatus", "Succeeded / Failed / WaitingForTally"),
        ("ctl", "SyncState", "IsPaused", "Sync paused"),
        ("ctl", "SyncState", "PausedBy", "Windows user who paused"),
        ("ctl", "SyncState", "PausedAt", "UTC"),
        ("ctl", "SyncState", "PausedUntil", "UTC; null = until resumed"),

        // ----- ctl.SyncWatermark -----
        ("ctl", "SyncWatermark", null, "Highest AlterId synced per company and entity."),
        ("ctl", "SyncWatermark", "CompanyId", "Company"),
        ("ctl", "SyncWatermark", "Entity", "Ledger, StockItem, Voucher, ..."),
        ("ctl", "SyncWatermark", "LastAlterId", "Highest AlterId loaded [Tally: $AlterID]"),
        ("ctl", "SyncWatermark", "UpdatedAt", "UTC"),

        // ----- ctl.SyncRun -----
        ("ctl", "SyncRun", null, "One row per migration / sync / delete-check run."),
        ("ctl", "SyncRun", "RunId", "Surrogate key"),
        ("ctl", "SyncRun", "CompanyId", "Company"),
        ("ctl", "SyncRun", "RunType", "Migration / Sync / DeleteCheck / Resync"),
        ("ctl", "SyncRun", "StartedAt", "UTC"),
        ("ctl", "SyncRun", "CompletedAt", "UTC"),
        ("ctl", "SyncRun", "Status", "Running / Succeeded / Failed / Cancelled"),
        ("ctl", "SyncRun", "RowsInserted", "Rows inserted"),
        ("ctl", "SyncRun", "RowsUpdated", "Rows updated"),
        ("ctl", "SyncRun", "RowsDeleted", "Rows deleted (hard-delete is logged here)"),
        ("ctl", "SyncRun", "ErrorMessage", "Error, if any"),

        // ----- ctl.SyncLog -----
        ("ctl", "SyncLog", null, "Detail log lines for a run."),
        ("ctl", "SyncLog", "Id", "Surrogate key"),
        ("ctl", "SyncLog", "RunId", "Run (deleted with it)"),
        ("ctl", "SyncLog", "LoggedAt", "UTC"),
        ("ctl", "SyncLog", "Level", "Info / Warning / Error"),
        ("ctl", "SyncLog", "Entity", "Entity concerned"),
        ("ctl", "SyncLog", "Message", "Message"),

        // ----- ctl.MigrationCheckpoint -----
        ("ctl", "MigrationCheckpoint", null, "Initial-migration batches, so an interrupted migration resumes."),
        ("ctl", "MigrationCheckpoint", "Id", "Surrogate key"),
        ("ctl", "MigrationCheckpoint", "CompanyId", "Company"),
        ("ctl", "MigrationCheckpoint", "RunId", "Migration run"),
        ("ctl", "MigrationCheckpoint", "BatchFrom", "First voucher date in batch"),
        ("ctl", "MigrationCheckpoint", "BatchTo", "Last voucher date in batch"),
        ("ctl", "MigrationCheckpoint", "VoucherCount", "Planned vouchers [Tally: per-date counts]"),
        ("ctl", "MigrationCheckpoint", "Status", "Pending / Done / Failed"),
        ("ctl", "MigrationCheckpoint", "CompletedAt", "UTC"),
    ];
}
