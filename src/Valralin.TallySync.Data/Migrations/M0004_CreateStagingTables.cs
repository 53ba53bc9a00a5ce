/*
 * Builds twenty-three landing tables in the stg schema, each followed by a non-unique ascending
 * index. Thirteen hold master and opening data and ten hold vouchers and their lines. Up only
 * declares Create expressions. Because the class derives from AutoReversingMigration,
 * FluentMigrator builds the rollback itself by undoing those expressions in reverse order, so each
 * index is dropped before its table. No table gets a primary key, a foreign key or a unique
 * constraint.
 */
using FluentMigrator;

namespace Valralin.TallySync.Data.Migrations;

// Raw staging tables in the stg schema. Every extracted value lands as text exactly as the
// source reported it, tagged with its load batch and row number, with an index per table on
// LoadBatchId.
[Migration(2026110304, "Create staging tables")]
public sealed class M0004_CreateStagingTables : AutoReversingMigration
{
    /// <summary>
    /// Up only queues expressions, and nothing touches the database until the runner executes them.
    /// The stg schema is not created here, so it has to exist when this runs. Every table repeats
    /// one frame: required LoadBatchId (Int64) and RowNo (Int32), then nullable source columns,
    /// then LoadedAt. Any expression added here must be one FluentMigrator can reverse, or the
    /// automatic Down cannot be built.
    /// </summary>
    public override void Up()
    {
        // Shared ---------------------------------------------------------------
        Create.Table("AccountGroup")
            .InSchema("stg")
            .WithColumn("LoadBatchId").AsInt64().NotNullable()
            .WithColumn("RowNo").AsInt32().NotNullable()
            .WithColumn("TallyGuid").AsString(4000).Nullable()
            .WithColumn("MasterId").AsString(4000).Nullable()
            .WithColumn("AlterId").AsString(4000).Nullable()
            .WithColumn("Name").AsString(4000).Nullable()
            .WithColumn("ParentName").AsString(4000).Nullable()
            .WithColumn("PrimaryGroup").AsString(4000).Nullable()
            .WithColumn("Nature").AsString(4000).Nullable()
            .WithColumn("IsRevenue").AsString(4000).Nullable()
            .WithColumn("AffectsGrossProfit").AsString(4000).Nullable()
            .WithColumn("LoadedAt").AsDateTime2().NotNullable().WithDefault(SystemMethods.CurrentUTCDateTime);

        // This index follows its table because it names that table; the reversal drops it first.
        // Many rows share one LoadBatchId, so it is not unique, and a query for one batch can seek
        // instead of scan.
        Create.Index("IX_stg_AccountGroup_LoadBatchId").OnTable("AccountGroup").InSchema("stg")
            .OnColumn("LoadBatchId").Ascending();

        // Ledger points at its group through GroupName text rather than a key, and nothing checks
        // that name against AccountGroup, so an unknown group name still loads. OpeningBalance and
        // CreditPeriodDays are text too, so a value such as "12x" is stored without any numeric
        // check.
        Create.Table("Ledger")
            .InSchema("stg")
            .WithColumn("LoadBatchId").AsInt64().NotNullable()
            .WithColumn("RowNo").AsInt32().NotNullable()
            .WithColumn("TallyGuid").AsString(4000).Nullable()
            .WithColumn("MasterId").AsString(4000).Nullable()
            .WithColumn("AlterId").AsString(4000).Nullable()
            .WithColumn("Name").AsString(4000).Nullable()
            .WithColumn("GroupName").AsString(4000).Nullable()
            .WithColumn("OpeningBalance").AsString(4000).Nullable()
            .WithColumn("IsBillWise").AsString(4000).Nullable()
            .WithColumn("CreditPeriodDays").AsString(4000).Nullable()
            .WithColumn("IsCostCentresOn").AsString(4000).Nullable()
            .WithColumn("Gstin").AsString(4000).Nullable()
            .WithColumn("GstRegistrationType").AsString(4000).Nullable()
            .WithColumn("State").AsString(4000).Nullable()
            .WithColumn("Pan").AsString(4000).Nullable()
            .WithColumn("Email").AsString(4000).Nullable()
            .WithColumn("Mobile").AsString(4000).Nullable()
            .WithColumn("Address").AsString(4000).Nullable()
            .WithColumn("LoadedAt").AsDateTime2().NotNullable().WithDefault(SystemMethods.CurrentUTCDateTime);

        // The reversal drops this index by its name, so renaming it later must keep Up and the
        // recorded schema in step.
        Create.Index("IX_stg_Ledger_LoadBatchId").OnTable("Ledger").InSchema("stg")
            .OnColumn("LoadBatchId").Ascending();

        // BaseType and ParentName are free text. IsActive and NumberingMethod are stored as given,
        // so a flag may hold any string rather than only a yes/no pair.
        Create.Table("VoucherType")
            .InSchema("stg")
            .WithColumn("LoadBatchId").AsInt64().NotNullable()
            .WithColumn("RowNo").AsInt32().NotNullable()
            .WithColumn("TallyGuid").AsString(4000).Nullable()
            .WithColumn("MasterId").AsString(4000).Nullable()
            .WithColumn("AlterId").AsString(4000).Nullable()
            .WithColumn("Name").AsString(4000).Nullable()
            .WithColumn("ParentName").AsString(4000).Nullable()
            .WithColumn("BaseType").AsString(4000).Nullable()
            .WithColumn("NumberingMethod").AsString(4000).Nullable()
            .WithColumn("IsActive").AsString(4000).Nullable()
            .WithColumn("LoadedAt").AsDateTime2().NotNullable().WithDefault(SystemMethods.CurrentUTCDateTime);

        // Non-unique per-batch index, same pattern as above.
        Create.Index("IX_stg_VoucherType_LoadBatchId").OnTable("VoucherType").InSchema("stg")
            .OnColumn("LoadBatchId").Ascending();

        // DecimalPlaces is text, so "2" and " 2" are stored as different values.
        Create.Table("Currency")
            .InSchema("stg")
            .WithColumn("LoadBatchId").AsInt64().NotNullable()
            .WithColumn("RowNo").AsInt32().NotNullable()
            .WithColumn("TallyGuid").AsString(4000).Nullable()
            .WithColumn("MasterId").AsString(4000).Nullable()
            .WithColumn("AlterId").AsString(4000).Nullable()
            .WithColumn("Name").AsString(4000).Nullable()
            .WithColumn("Symbol").AsString(4000).Nullable()
            .WithColumn("FormalName").AsString(4000).Nullable()
            .WithColumn("DecimalPlaces").AsString(4000).Nullable()
            .WithColumn("LoadedAt").AsDateTime2().NotNullable().WithDefault(SystemMethods.CurrentUTCDateTime);

        // Per-batch index; rows from different loads stay in one table and are told apart only by
        // this column.
        Create.Index("IX_stg_Currency_LoadBatchId").OnTable("Currency").InSchema("stg")
            .OnColumn("LoadBatchId").Ascending();

        // This is the narrowest master table: only the three source identifiers and Name sit
        // between the batch columns and LoadedAt.
        Create.Table("CostCategory")
            .InSchema("stg")
            .WithColumn("LoadBatchId").AsInt64().NotNullable()
            .WithColumn("RowNo").AsInt32().NotNullable()
            .WithColumn("TallyGuid").AsString(4000).Nullable()
            .WithColumn("MasterId").AsString(4000).Nullable()
            .WithColumn("AlterId").AsString(4000).Nullable()
            .WithColumn("Name").AsString(4000).Nullable()
            .WithColumn("LoadedAt").AsDateTime2().NotNullable().WithDefault(SystemMethods.CurrentUTCDateTime);

        // Per-batch index for CostCategory.
        Create.Index("IX_stg_CostCategory_LoadBatchId").OnTable("CostCategory").InSchema("stg")
            .OnColumn("LoadBatchId").Ascending();

        // A cost centre names its parent centre and its CostCategory by text. The category name is
        // not checked against stg.CostCategory.
        Create.Table("CostCentre")
            .InSchema("stg")
            .WithColumn("LoadBatchId").AsInt64().NotNullable()
            .WithColumn("RowNo").AsInt32().NotNullable()
            .WithColumn("TallyGuid").AsString(4000).Nullable()
            .WithColumn("MasterId").AsString(4000).Nullable()
            .WithColumn("AlterId").AsString(4000).Nullable()
            .WithColumn("Name").AsString(4000).Nullable()
            .WithColumn("ParentName").AsString(4000).Nullable()
            .WithColumn("CategoryName").AsString(4000).Nullable()
            .WithColumn("LoadedAt").AsDateTime2().NotNullable().WithDefault(SystemMethods.CurrentUTCDateTime);

        // Per-batch index for CostCentre.
        Create.Index("IX_stg_CostCentre_LoadBatchId").OnTable("CostCentre").InSchema("stg")
            .OnColumn("LoadBatchId").Ascending();

        // IsSimple, BaseUnit, AdditionalUnit and Conversion sit together in one row, all as text.
        // A conversion factor is kept as written, with no numeric parsing.
        Create.Table("Unit")
            .InSchema("stg")
            .WithColumn("LoadBatchId").AsInt64().NotNullable()
            .WithColumn("RowNo").AsInt32().NotNullable()
            .WithColumn("TallyGuid").AsString(4000).Nullable()
            .WithColumn("MasterId").AsString(4000).Nullable()
            .WithColumn("AlterId").AsString(4000).Nullable()
            .WithColumn("Name").AsString(4000).Nullable()
            .WithColumn("FormalName").AsString(4000).Nullable()
            .WithColumn("IsSimple").AsString(4000).Nullable()
            .WithColumn("BaseUnit").AsString(4000).Nullable()
            .WithColumn("AdditionalUnit").AsString(4000).Nullable()
            .WithColumn("Conversion").AsString(4000).Nullable()
            .WithColumn("LoadedAt").AsDateTime2().NotNullable().WithDefault(SystemMethods.CurrentUTCDateTime);

        // Per-batch index for Unit.
        Create.Index("IX_stg_Unit_LoadBatchId").OnTable("Unit").InSchema("stg")
            .OnColumn("LoadBatchId").Ascending();

        // Godown and the two stock tables after it share one shape: the identifiers, Name and
        // ParentName, with the hierarchy held only as parent names.
        Create.Table("Godown")
            .InSchema("stg")
            .WithColumn("LoadBatchId").AsInt64().NotNullable()
            .WithColumn("RowNo").AsInt32().NotNullable()
            .WithColumn("TallyGuid").AsString(4000).Nullable()
            .WithColumn("MasterId").AsString(4000).Nullable()
            .WithColumn("AlterId").AsString(4000).Nullable()
            .WithColumn("Name").AsString(4000).Nullable()
            .WithColumn("ParentName").AsString(4000).Nullable()
            .WithColumn("LoadedAt").AsDateTime2().NotNullable().WithDefault(SystemMethods.CurrentUTCDateTime);

        // Per-batch index for Godown.
        Create.Index("IX_stg_Godown_LoadBatchId").OnTable("Godown").InSchema("stg")
            .OnColumn("LoadBatchId").Ascending();

        // Same shape as Godown, and ParentName is unchecked text here as well.
        Create.Table("StockGroup")
            .InSchema("stg")
            .WithColumn("LoadBatchId").AsInt64().NotNullable()
            .WithColumn("RowNo").AsInt32().NotNullable()
            .WithColumn("TallyGuid").AsString(4000).Nullable()
            .WithColumn("MasterId").AsString(4000).Nullable()
            .WithColumn("AlterId").AsString(4000).Nullable()
            .WithColumn("Name").AsString(4000).Nullable()
            .WithColumn("ParentName").AsString(4000).Nullable()
            .WithColumn("LoadedAt").AsDateTime2().NotNullable().WithDefault(SystemMethods.CurrentUTCDateTime);

        // Per-batch index for StockGroup.
        Create.Index("IX_stg_StockGroup_LoadBatchId").OnTable("StockGroup").InSchema("stg")
            .OnColumn("LoadBatchId").Ascending();

        // StockCategory repeats the StockGroup shape column for column.
        Create.Table("StockCategory")
            .InSchema("stg")
            .WithColumn("LoadBatchId").AsInt64().NotNullable()
            .WithColumn("RowNo").AsInt32().NotNullable()
            .WithColumn("TallyGuid").AsString(4000).Nullable()
            .WithColumn("MasterId").AsString(4000).Nullable()
            .WithColumn("AlterId").AsString(4000).Nullable()
            .WithColumn("Name").AsString(4000).Nullable()
            .WithColumn("ParentName").AsString(4000).Nullable()
            .WithColumn("LoadedAt").AsDateTime2().NotNullable().WithDefault(SystemMethods.CurrentUTCDateTime);

        // Per-batch index for StockCategory.
        Create.Index("IX_stg_StockCategory_LoadBatchId").OnTable("StockCategory").InSchema("stg")
            .OnColumn("LoadBatchId").Ascending();

        // Opening quantity, rate and value are three independent text columns. Nothing requires
        // OpeningValue to equal OpeningQty times OpeningRate, so 10, 5 and 60 would all load.
        Create.Table("StockItem")
            .InSchema("stg")
            .WithColumn("LoadBatchId").AsInt64().NotNullable()
            .WithColumn("RowNo").AsInt32().NotNullable()
            .WithColumn("TallyGuid").AsString(4000).Nullable()
            .WithColumn("MasterId").AsString(4000).Nullable()
            .WithColumn("AlterId").AsString(4000).Nullable()
            .WithColumn("Name").AsString(4000).Nullable()
            .WithColumn("StockGroupName").AsString(4000).Nullable()
            .WithColumn("CategoryName").AsString(4000).Nullable()
            .WithColumn("BaseUnit").AsString(4000).Nullable()
            .WithColumn("OpeningQty").AsString(4000).Nullable()
            .WithColumn("OpeningRate").AsString(4000).Nullable()
            .WithColumn("OpeningValue").AsString(4000).Nullable()
            .WithColumn("Hsn").AsString(4000).Nullable()
            .WithColumn("Taxability").AsString(4000).Nullable()
            .WithColumn("LoadedAt").AsDateTime2().NotNullable().WithDefault(SystemMethods.CurrentUTCDateTime);

        // Per-batch index for StockItem.
        Create.Index("IX_stg_StockItem_LoadBatchId").OnTable("StockItem").InSchema("stg")
            .OnColumn("LoadBatchId").Ascending();

        // OpeningBill has no TallyGuid, MasterId or AlterId, and its rows tie to a ledger only by
        // LedgerName text. Several bills for one ledger are separate rows, told apart within a
        // batch by RowNo.
        Create.Table("OpeningBill")
            .InSchema("stg")
            .WithColumn("LoadBatchId").AsInt64().NotNullable()
            .WithColumn("RowNo").AsInt32().NotNullable()
            .WithColumn("LedgerName").AsString(4000).Nullable()
            .WithColumn("BillName").AsString(4000).Nullable()
            .WithColumn("BillDate").AsString(4000).Nullable()
            .WithColumn("DueDate").AsString(4000).Nullable()
            .WithColumn("Amount").AsString(4000).Nullable()
            .WithColumn("LoadedAt").AsDateTime2().NotNullable().WithDefault(SystemMethods.CurrentUTCDateTime);
        // Per-batch index for OpeningBill.
        Create.Index("IX_stg_OpeningBill_LoadBatchId").OnTable("OpeningBill").InSchema("stg")
            .OnColumn("LoadBatchId").Ascending();

        // Nothing limits this table to one row per StockItemName, and each row carries its own
        // ApplicableFrom text. The four rate columns are text and are not required to agree with
        // one another.
        Create.Table("StockItemGstRate")
            .InSchema("stg")
            .WithColumn("LoadBatchId").AsInt64().NotNullable()
            .WithColumn("RowNo").AsInt32().NotNullable()
            .WithColumn("StockItemName").AsString(4000).Nullable()
            .WithColumn("ApplicableFrom").AsString(4000).Nullable()
            .WithColumn("Hsn").AsString(4000).Nullable()
            .WithColumn("Taxability").AsString(4000).Nullable()
            .WithColumn("IgstRate").AsString(4000).Nullable()
            .WithColumn("CgstRate").AsString(4000).Nullable()
            .WithColumn("SgstRate").AsString(4000).Nullable()
            .WithColumn("CessRate").AsString(4000).Nullable()
            .WithColumn("LoadedAt").AsDateTime2().NotNullable().WithDefault(SystemMethods.CurrentUTCDateTime);
        // Per-batch index for StockItemGstRate, the last of the master-side tables.
        Create.Index("IX_stg_StockItemGstRate_LoadBatchId").OnTable("StockItemGstRate").InSchema("stg")
            .OnColumn("LoadBatchId").Ascending();

        // Voucher layer --------------------------------------------------------
        Create.Table("Voucher")
            .InSchema("stg")
            .WithColumn("LoadBatchId").AsInt64().NotNullable()
            .WithColumn("RowNo").AsInt32().NotNullable()
            .WithColumn("TallyGuid").AsString(4000).Nullable()
            .WithColumn("MasterId").AsString(4000).Nullable()
            .WithColumn("AlterId").AsString(4000).Nullable()
            .WithColumn("Date").AsString(4000).Nullable()
            .WithColumn("VoucherTypeName").AsString(4000).Nullable()
            .WithColumn("BaseVoucherType").AsString(4000).Nullable()
            .WithColumn("VoucherNumber").AsString(4000).Nullable()
            .WithColumn("Reference").AsString(4000).Nullable()
            .WithColumn("ReferenceDate").AsString(4000).Nullable()
            .WithColumn("PartyLedgerName").AsString(4000).Nullable()
            .WithColumn("PlaceOfSupply").AsString(4000).Nullable()
            .WithColumn("Narration").AsString(int.MaxValue).Nullable()
            .WithColumn("IsInvoice").AsString(4000).Nullable()
            .WithColumn("IsAccounting").AsString(4000).Nullable()
            .WithColumn("IsInventory").AsString(4000).Nullable()
            .WithColumn("IsOrder").AsString(4000).Nullable()
            .WithColumn("IsCancelled").AsString(4000).Nullable()
            .WithColumn("IsOptional").AsString(4000).Nullable()
            .WithColumn("IsPostDated").AsString(4000).Nullable()
            .WithColumn("LoadedAt").AsDateTime2().NotNullable().WithDefault(SystemMethods.CurrentUTCDateTime);

        // Narration above is the only column in this migration declared with int.MaxValue length,
        // so it is the only source text not capped at 4000 characters. The seven Is* flags beside
        // it are plain text like every other flag.
        Create.Index("IX_stg_Voucher_LoadBatchId").OnTable("Voucher").InSchema("stg")
            .OnColumn("LoadBatchId").Ascending();

        // Ledger lines join their voucher only through VoucherGuid, declared at 100 characters
        // instead of 4000, so a longer value will not fit. LineNo is text, so sorting on it puts
        // "10" before "2" unless it is converted first.
        Create.Table("VoucherLedgerEntry")
            .InSchema("stg")
            .WithColumn("LoadBatchId").AsInt64().NotNullable()
            .WithColumn("RowNo").AsInt32().NotNullable()
            .WithColumn("VoucherGuid").AsString(100).Nullable()
            .WithColumn("LineNo").AsString(4000).Nullable()
            .WithColumn("LedgerName").AsString(4000).Nullable()
            .WithColumn("Amount").AsString(4000).Nullable()
            .WithColumn("AmountForex").AsString(4000).Nullable()
            .WithColumn("Currency").AsString(4000).Nullable()
            .WithColumn("LoadedAt").AsDateTime2().NotNullable().WithDefault(SystemMethods.CurrentUTCDateTime);

        // Per-batch index; VoucherGuid itself has no index here.
        Create.Index("IX_stg_VoucherLedgerEntry_LoadBatchId").OnTable("VoucherLedgerEntry")
            .InSchema("stg").OnColumn("LoadBatchId").Ascending();

        // Inventory lines use the same VoucherGuid and text LineNo scheme. ActualQty and BilledQty
        // are separate columns, so they may differ on one line, and no check ties Rate, Discount
        // and Amount together.
        Create.Table("VoucherInventoryEntry")
            .InSchema("stg")
            .WithColumn("LoadBatchId").AsInt64().NotNullable()
            .WithColumn("RowNo").AsInt32().NotNullable()
            .WithColumn("VoucherGuid").AsString(100).Nullable()
            .WithColumn("LineNo").AsString(4000).Nullable()
            .WithColumn("StockItemName").AsString(4000).Nullable()
            .WithColumn("ActualQty").AsString(4000).Nullable()
            .WithColumn("BilledQty").AsString(4000).Nullable()
            .WithColumn("Unit").AsString(4000).Nullable()
            .WithColumn("Rate").AsString(4000).Nullable()
            .WithColumn("Discount").AsString(4000).Nullable()
            .WithColumn("Amount").AsString(4000).Nullable()
            .WithColumn("GodownName").AsString(4000).Nullable()
            .WithColumn("TrackingNumber").AsString(4000).Nullable()
            .WithColumn("OrderNumber").AsString(4000).Nullable()
            .WithColumn("LoadedAt").AsDateTime2().NotNullable().WithDefault(SystemMethods.CurrentUTCDateTime);

        // Per-batch index for VoucherInventoryEntry.
        Create.Index("IX_stg_VoucherInventoryEntry_LoadBatchId").OnTable("VoucherInventoryEntry")
            .InSchema("stg").OnColumn("LoadBatchId").Ascending();

        // This table has no LineNo, so a bill row is placed under a voucher's ledger line only by
        // the VoucherGuid and LedgerName pair.
        Create.Table("BillAllocation")
            .InSchema("stg")
            .WithColumn("LoadBatchId").AsInt64().NotNullable()
            .WithColumn("RowNo").AsInt32().NotNullable()
            .WithColumn("VoucherGuid").AsString(100).Nullable()
            .WithColumn("LedgerName").AsString(4000).Nullable()
            .WithColumn("BillType").AsString(4000).Nullable()
            .WithColumn("BillName").AsString(4000).Nullable()
            .WithColumn("DueDate").AsString(4000).Nullable()
            .WithColumn("Amount").AsString(4000).Nullable()
            .WithColumn("LoadedAt").AsDateTime2().NotNullable().WithDefault(SystemMethods.CurrentUTCDateTime);

        // Per-batch index for BillAllocation.
        Create.Index("IX_stg_BillAllocation_LoadBatchId").OnTable("BillAllocation").InSchema("stg")
            .OnColumn("LoadBatchId").Ascending();

        // Cost centre allocations use the same VoucherGuid and LedgerName pairing, with
        // CostCategory and CostCentre held as names rather than identifiers.
        Create.Table("CostCentreAllocation")
            .InSchema("stg")
            .WithColumn("LoadBatchId").AsInt64().NotNullable()
            .WithColumn("RowNo").AsInt32().NotNullable()
            .WithColumn("VoucherGuid").AsString(100).Nullable()
            .WithColumn("LedgerName").AsString(4000).Nullable()
            .WithColumn("CostCategory").AsString(4000).Nullable()
            .WithColumn("CostCentre").AsString(4000).Nullable()
            .WithColumn("Amount").AsString(4000).Nullable()
            .WithColumn("LoadedAt").AsDateTime2().NotNullable().WithDefault(SystemMethods.CurrentUTCDateTime);

        // Per-batch index for CostCentreAllocation.
        Create.Index("IX_stg_CostCentreAllocation_LoadBatchId").OnTable("CostCentreAllocation")
            .InSchema("stg").OnColumn("LoadBatchId").Ascending();

        // InstrumentDate and BankDate are two separate text dates, and either may be null.
        Create.Table("BankAllocation")
            .InSchema("stg")
            .WithColumn("LoadBatchId").AsInt64().NotNullable()
            .WithColumn("RowNo").AsInt32().NotNullable()
            .WithColumn("VoucherGuid").AsString(100).Nullable()
            .WithColumn("LedgerName").AsString(4000).Nullable()
            .WithColumn("TransactionType").AsString(4000).Nullable()
            .WithColumn("InstrumentNumber").AsString(4000).Nullable()
            .WithColumn("InstrumentDate").AsString(4000).Nullable()
            .WithColumn("BankDate").AsString(4000).Nullable()
            .WithColumn("FavouringName").AsString(4000).Nullable()
            .WithColumn("Amount").AsString(4000).Nullable()
            .WithColumn("LoadedAt").AsDateTime2().NotNullable().WithDefault(SystemMethods.CurrentUTCDateTime);

        // Per-batch index for BankAllocation.
        Create.Index("IX_stg_BankAllocation_LoadBatchId").OnTable("BankAllocation").InSchema("stg")
            .OnColumn("LoadBatchId").Ascending();

        // A batch row ties to its voucher by VoucherGuid and to its item by StockItemName.
        // DestinationGodownName sits beside GodownName, so one row can carry both a source and a
        // target godown.
        Create.Table("BatchAllocation")
            .InSchema("stg")
            .WithColumn("LoadBatchId").AsInt64().NotNullable()
            .WithColumn("RowNo").AsInt32().NotNullable()
            .WithColumn("VoucherGuid").AsString(100).Nullable()
            .WithColumn("StockItemName").AsString(4000).Nullable()
            .WithColumn("GodownName").AsString(4000).Nullable()
            .WithColumn("DestinationGodownName").AsString(4000).Nullable()
            .WithColumn("BatchName").AsString(4000).Nullable()
            .WithColumn("Quantity").AsString(4000).Nullable()
            .WithColumn("Amount").AsString(4000).Nullable()
            .WithColumn("MfgDate").AsString(4000).Nullable()
            .WithColumn("ExpiryDate").AsString(4000).Nullable()
            .WithColumn("LoadedAt").AsDateTime2().NotNullable().WithDefault(SystemMethods.CurrentUTCDateTime);

        // Per-batch index for BatchAllocation.
        Create.Index("IX_stg_BatchAllocation_LoadBatchId").OnTable("BatchAllocation").InSchema("stg")
            .OnColumn("LoadBatchId").Ascending();

        // One ItemOrLedgerName column names either a stock item or a ledger, and each tax keeps
        // its rate and amount apart. Nothing checks that an amount equals TaxableValue times its
        // rate, for example 1000 at 18 giving 180.
        Create.Table("VoucherTaxDetail")
            .InSchema("stg")
            .WithColumn("LoadBatchId").AsInt64().NotNullable()
            .WithColumn("RowNo").AsInt32().NotNullable()
            .WithColumn("VoucherGuid").AsString(100).Nullable()
            .WithColumn("ItemOrLedgerName").AsString(4000).Nullable()
            .WithColumn("Hsn").AsString(4000).Nullable()
            .WithColumn("TaxableValue").AsString(4000).Nullable()
            .WithColumn("IgstRate").AsString(4000).Nullable()
            .WithColumn("IgstAmount").AsString(4000).Nullable()
            .WithColumn("CgstRate").AsString(4000).Nullable()
            .WithColumn("CgstAmount").AsString(4000).Nullable()
            .WithColumn("SgstRate").AsString(4000).Nullable()
            .WithColumn("SgstAmount").AsString(4000).Nullable()
            .WithColumn("CessRate").AsString(4000).Nullable()
            .WithColumn("CessAmount").AsString(4000).Nullable()
            .WithColumn("LoadedAt").AsDateTime2().NotNullable().WithDefault(SystemMethods.CurrentUTCDateTime);

        // Per-batch index for VoucherTaxDetail.
        Create.Index("IX_stg_VoucherTaxDetail_LoadBatchId").OnTable("VoucherTaxDetail")
            .InSchema("stg").OnColumn("LoadBatchId").Ascending();

        // With no LineNo, these rows hold voucher-level values keyed only by VoucherGuid, and more
        // than one row per voucher is not prevented.
        Create.Table("EInvoiceDetail")
            .InSchema("stg")
            .WithColumn("LoadBatchId").AsInt64().NotNullable()
            .WithColumn("RowNo").AsInt32().NotNullable()
            .WithColumn("VoucherGuid").AsString(100).Nullable()
            .WithColumn("Irn").AsString(4000).Nullable()
            .WithColumn("AckNo").AsString(4000).Nullable()
            .WithColumn("AckDate").AsString(4000).Nullable()
            .WithColumn("EWayBillNo").AsString(4000).Nullable()
            .WithColumn("EWayBillDate").AsString(4000).Nullable()
            .WithColumn("LoadedAt").AsDateTime2().NotNullable().WithDefault(SystemMethods.CurrentUTCDateTime);

        // Per-batch index for EInvoiceDetail.
        Create.Index("IX_stg_EInvoiceDetail_LoadBatchId").OnTable("EInvoiceDetail").InSchema("stg")
            .OnColumn("LoadBatchId").Ascending();

        // Holds only the identifiers and Date of each voucher, with no amounts or names. Its
        // TallyGuid is capped at 100 characters, the same as VoucherGuid in the child tables,
        // while stg.Voucher.TallyGuid allows 4000.
        Create.Table("VoucherIds")
            .InSchema("stg")
            .WithColumn("LoadBatchId").AsInt64().NotNullable()
            .WithColumn("RowNo").AsInt32().NotNullable()
            .WithColumn("TallyGuid").AsString(100).Nullable()
            .WithColumn("MasterId").AsString(4000).Nullable()
            .WithColumn("AlterId").AsString(4000).Nullable()
            .WithColumn("Date").AsString(4000).Nullable()
            .WithColumn("LoadedAt").AsDateTime2().NotNullable().WithDefault(SystemMethods.CurrentUTCDateTime);

        // As the last expression queued, this index is the first one the automatic reversal
        // removes.
        Create.Index("IX_stg_VoucherIds_LoadBatchId").OnTable("VoucherIds").InSchema("stg")
            .OnColumn("LoadBatchId").Ascending();
    }
}
