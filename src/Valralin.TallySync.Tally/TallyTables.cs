/*
 * Describes the Tally data this sync exports as flat tables. Each FlatTable pairs a table name
 * with a Tally collection path and a list of output columns; each column reads a Tally method or a
 * TDL expression. Some tables also take a list of extra names and filter expressions. Master
 * tables share four leading key columns from MasterKeys and the MasterFetch list. Voucher child
 * tables walk dotted paths under Voucher and keep only vouchers that have the relevant entries.
 * The grouping properties hand these shared definitions out as lists, while the request methods
 * return complete XML envelopes for Tally's own reports.
 */
using Valralin.TallySync.Core;

namespace Valralin.TallySync.Tally;

/// <summary>
/// The grammar for a flat-table collection export — one collection of Tally, with filters and
/// calculated columns.
/// </summary>
public static class TallyTables
{
    /// <summary>
    /// The parent's name, or an empty string for a master that sits directly under Primary.
    /// </summary>
    private const string ParentOrEmpty = "if $$IsEqual:$Parent:$$SysName:Primary then \"\" else $Parent";

    /// <summary>
    /// Names passed as the fourth constructor argument of every master table; StockItem spreads
    /// this list and appends "GstDetails", so editing it changes all eleven masters at once.
    /// </summary>
    private static readonly string[] MasterFetch = ["MasterId", "AlterId"];

    /// <summary>
    /// Maps the two flags to four labels, with IsRevenue deciding the outer branch. For example,
    /// IsRevenue true and IsDeemedPositive false gives "Income", while IsRevenue false and
    /// IsDeemedPositive true gives "Assets". AccountGroup and Ledger both use it, so the labels
    /// stay identical across the two tables.
    /// </summary>
    private const string NatureExpr =
        "if $IsRevenue then (if $IsDeemedPositive then \"Expenses\" else \"Income\") " +
        "else (if $IsDeemedPositive then \"Assets\" else \"Liabilities\")";

    // Master tables — one collection each, whole collection fetched (no filter).
    public static readonly FlatTable AccountGroup = new(
        "AccountGroup",
        "Group",
        [
            ..MasterKeys("Name"),
            FlatField.Expr("ParentName", ParentOrEmpty),
            FlatField.Text("PrimaryGroup", "_PrimaryGroup"),
            FlatField.Expr("Nature", NatureExpr),
            FlatField.Logical("IsRevenue", "IsRevenue"),
            FlatField.Logical("AffectsGrossProfit", "AffectsGrossProfit"),
            FlatField.Logical("IsDeemedPositive", "IsDeemedPositive"),
            FlatField.Number("SortPosition", "SortPosition"),
            FlatField.Text("ReservedName", "ReservedName"),
        ],
        MasterFetch);

    /// <summary>
    /// GroupName uses ParentOrEmpty, so ledgers directly under Primary get "". Gstin and
    /// GstRegistrationType fall back to the last LedGSTRegDetails entry only when the party-level
    /// value is empty. CreditPeriodDays passes BillCreditPeriod through $$Number, and Address is ""
    /// when empty or otherwise joined with $$FullList.
    /// </summary>
    public static readonly FlatTable Ledger = new(
        "Ledger",
        "Ledger",
        [
            ..MasterKeys("Name"),
            FlatField.Expr("GroupName", ParentOrEmpty),
            FlatField.Amount("OpeningBalance", "OpeningBalance"),
            FlatField.Expr("Nature", NatureExpr),
            FlatField.Logical("IsRevenue", "IsRevenue"),
            FlatField.Logical("IsDeemedPositive", "IsDeemedPositive"),
            FlatField.Logical("IsBillWise", "IsBillWiseOn"),
            FlatField.Expr("CreditPeriodDays", "$$Number:$BillCreditPeriod"),
            FlatField.Logical("IsCostCentresOn", "IsCostCentresOn"),
            FlatField.Expr(
                "Gstin",
                "if $$IsEmpty:$PartyGSTIN then $LedGSTRegDetails[Last].GSTIN else $PartyGSTIN"),
            FlatField.Expr(
                "GstRegistrationType",
                "if $$IsEmpty:$GSTRegistrationType then $LedGSTRegDetails[Last].GSTRegistrationType else $GSTRegistrationType"),
            FlatField.Text("State", "LedStateName"),
            FlatField.Text("Pan", "IncomeTaxNumber"),
            FlatField.Text("Email", "Email"),
            FlatField.Text("Mobile", "LedgerMobile"),
            FlatField.Expr("Address", "if $$IsEmpty:$Address then \"\" else $$FullList:Address:$Address"),
            FlatField.Text("CurrencyName", "CurrencyName"),
        ],
        MasterFetch);

    /// <summary>
    /// IsActive inverts the IsDeactivated flag into a number: a deactivated voucher type yields 0
    /// and any other yields 1.
    /// </summary>
    public static readonly FlatTable VoucherType = new(
        "VoucherType",
        "VoucherType",
        [
            ..MasterKeys("Name"),
            FlatField.Text("ParentName", "Parent"),
            FlatField.Text("NumberingMethod", "NumberingMethod"),
            FlatField.Expr("IsActive", "if $IsDeactivated then 0 else 1"),
        ],
        MasterFetch);

    /// <summary>
    /// The Symbol column reads the Tally Name method and FormalName reads MailingName, so two
    /// output columns draw on different sources than their names suggest.
    /// </summary>
    public static readonly FlatTable Currency = new(
        "Currency",
        "Currency",
        [
            ..MasterKeys("Name"),
            FlatField.Text("Symbol", "Name"),
            FlatField.Text("FormalName", "MailingName"),
            FlatField.Expr("DecimalPlaces", "$$Number:$DecimalPlaces"),
        ],
        MasterFetch);

    /// <summary>
    /// Carries only the four shared key columns from MasterKeys and no other fields.
    /// </summary>
    public static readonly FlatTable CostCategory = new(
        "CostCategory",
        "CostCategory",
        [..MasterKeys("Name")],
        MasterFetch);

    /// <summary>
    /// ParentName blanks the top-level Primary parent via ParentOrEmpty; CategoryName reads the
    /// Category method as plain text with no such blanking.
    /// </summary>
    public static readonly FlatTable CostCentre = new(
        "CostCentre",
        "CostCentre",
        [
            ..MasterKeys("Name"),
            FlatField.Expr("ParentName", ParentOrEmpty),
            FlatField.Text("CategoryName", "Category"),
        ],
        MasterFetch);

    /// <summary>
    /// Keyed by Symbol: MasterKeys("Symbol") makes the output Name column read the Symbol method
    /// instead of Name.
    /// </summary>
    public static readonly FlatTable Unit = new(
        "Unit",
        "Unit",
        [
            ..MasterKeys("Symbol"),
            FlatField.Text("FormalName", "FormalName"),
            FlatField.Logical("IsSimple", "IsSimpleUnit"),
            FlatField.Text("BaseUnit", "BaseUnits"),
            FlatField.Text("AdditionalUnit", "AdditionalUnits"),
            FlatField.Number("Conversion", "Conversion"),
        ],
        MasterFetch);

    /// <summary>
    /// Only the keys plus a ParentOrEmpty parent, so a godown directly under Primary gets an empty
    /// ParentName.
    /// </summary>
    public static readonly FlatTable Godown = new(
        "Godown",
        "Godown",
        [
            ..MasterKeys("Name"),
            FlatField.Expr("ParentName", ParentOrEmpty),
        ],
        MasterFetch);

    /// <summary>
    /// Same shape as Godown: shared keys plus a parent name that is empty for top-level groups.
    /// </summary>
    public static readonly FlatTable StockGroup = new(
        "StockGroup",
        "StockGroup",
        [
            ..MasterKeys("Name"),
            FlatField.Expr("ParentName", ParentOrEmpty),
        ],
        MasterFetch);

    /// <summary>
    /// Same shape as StockGroup, with the parent blanked under Primary through ParentOrEmpty.
    /// </summary>
    public static readonly FlatTable StockCategory = new(
        "StockCategory",
        "StockCategory",
        [
            ..MasterKeys("Name"),
            FlatField.Expr("ParentName", ParentOrEmpty),
        ],
        MasterFetch);

    /// <summary>
    /// CategoryName and BaseUnit compare against $$SysName:NotApplicable and emit "" on a match, so
    /// rows carry an empty string rather than Tally's not-applicable value. Opening quantity, rate
    /// and value use the Quantity, Rate and Amount field kinds respectively.
    /// </summary>
    public static readonly FlatTable StockItem = new(
        "StockItem",
        "StockItem",
        [
            ..MasterKeys("Name"),
            FlatField.Expr("StockGroupName", ParentOrEmpty),
            FlatField.Expr(
                "CategoryName",
                "if $$IsEqual:$Category:$$SysName:NotApplicable then \"\" else $Category"),
            FlatField.Expr(
                "BaseUnit",
                "if $$IsEqual:$BaseUnits:$$SysName:NotApplicable then \"\" else $BaseUnits"),
            FlatField.Quantity("OpeningQty", "OpeningBalance"),
            FlatField.Rate("OpeningRate", "OpeningRate"),
            FlatField.Amount("OpeningValue", "OpeningValue"),
            FlatField.Text("Hsn", "InfGSTHSNCode"),
            FlatField.Text("Taxability", "InfGSTTaxablility"),
        ],
        [..MasterFetch, "GstDetails"]);

    /// <summary>
    /// Builds the four leading columns shared by every master table: guid as text, MasterID and
    /// AlterID as expressions, then Name. The argument picks which Tally method fills the Name
    /// column; every caller here passes one explicitly, and only Unit passes "Symbol".
    /// </summary>
    private static IEnumerable<FlatField> MasterKeys(string nameMethod = "Name") =>
    [
        FlatField.Text("TallyGuid", "Guid"),
        FlatField.Expr("MasterId", "$MasterID"),
        FlatField.Expr("AlterId", "$AlterID"),
        FlatField.Text("Name", nameMethod),
    ];

    // Company info — one row, filtered to the named company.
    public static FlatTable CompanyInfo(string companyName) => new(
        "CompanyInfo",
        "Company",
        [
            FlatField.Text("Name", "Name"),
            FlatField.Text("Guid", "Guid"),
            FlatField.Expr("LastAlterIdMasters", "$AltMstId"),
            FlatField.Expr("LastAlterIdVouchers", "$AltVchId"),
            FlatField.Date("BooksFrom", "BooksFrom"),
            FlatField.Date("LastVoucherDate", "LastVoucherDate"),
            FlatField.Text("BaseCurrency", "BaseCurrencySymbol"),
        ],
        [],
        [FlatReportRequest.CompanyNameFilter(companyName)]);

    // Standard Balance Sheet report request.
    public static string BalanceSheetRequest(string companyName, DateOnly from, DateOnly to)
    {
        // Both dates go through FlatReportRequest.FormatDmy so SVFROMDATE and SVTODATE use the
        // shared date format of the flat requests.
        var fromTally = FlatReportRequest.FormatDmy(from);
        // Uses the same formatter as the start date so both ends of the period match.
        var toTally   = FlatReportRequest.FormatDmy(to);
        // SecurityElement.Escape replaces XML-special characters such as & and < in the company
        // name. This keeps the interpolated name from breaking the SVCURRENTCOMPANY element.
        var escaped   = System.Security.SecurityElement.Escape(companyName);
        // The raw string's single $ prefix makes only the braces interpolate, so $$SysName:XML is
        // sent literally as a TDL expression. EXPLODEFLAG is Yes and the export format is XML.
        return $"""
            <ENVELOPE>
              <HEADER><TALLYREQUEST>Export Data</TALLYREQUEST></HEADER>
              <BODY><EXPORTDATA><REQUESTDESC>
                <REPORTNAME>Balance Sheet</REPORTNAME>
                <STATICVARIABLES>
                  <SVEXPORTFORMAT>$$SysName:XML</SVEXPORTFORMAT>
                  <SVCURRENTCOMPANY>{escaped}</SVCURRENTCOMPANY>
                  <SVFROMDATE>{fromTally}</SVFROMDATE>
                  <SVTODATE>{toTally}</SVTODATE>
                  <EXPLODEFLAG>Yes</EXPLODEFLAG>
                </STATICVARIABLES>
              </REQUESTDESC></EXPORTDATA></BODY>
            </ENVELOPE>
            """;
    }

    /// <summary>
    /// Same envelope as BalanceSheetRequest, built the same way; only the REPORTNAME differs, so a
    /// change to one usually needs the same change in the other.
    /// </summary>
    public static string TrialBalanceRequest(string companyName, DateOnly from, DateOnly to)
    {
        // Formats the start date exactly as BalanceSheetRequest does.
        var fromTally = FlatReportRequest.FormatDmy(from);
        // Formats the end date with the same helper as the start date.
        var toTally   = FlatReportRequest.FormatDmy(to);
        // Escapes the company name before it is placed in SVCURRENTCOMPANY, as in
        // BalanceSheetRequest.
        var escaped   = System.Security.SecurityElement.Escape(companyName);
        // Returns the full Trial Balance envelope with the escaped company and both formatted
        // dates filled in.
        return $"""
            <ENVELOPE>
              <HEADER><TALLYREQUEST>Export Data</TALLYREQUEST></HEADER>
              <BODY><EXPORTDATA><REQUESTDESC>
                <REPORTNAME>Trial Balance</REPORTNAME>
                <STATICVARIABLES>
                  <SVEXPORTFORMAT>$$SysName:XML</SVEXPORTFORMAT>
                  <SVCURRENTCOMPANY>{escaped}</SVCURRENTCOMPANY>
                  <SVFROMDATE>{fromTally}</SVFROMDATE>
                  <SVTODATE>{toTally}</SVTODATE>
                  <EXPLODEFLAG>Yes</EXPLODEFLAG>
                </STATICVARIABLES>
              </REQUESTDESC></EXPORTDATA></BODY>
            </ENVELOPE>
            """;
    }

    /// <summary>
    /// Builds filter text comparing Tally's AlterID against a caller-supplied value; for example,
    /// 1200 yields "$AlterID &gt; 1200". It returns only the expression string and builds no table.
    /// </summary>
    public static string AlterIdAbove(long alterId) => $"$AlterID > {alterId}";

    // Guids-only table — unfiltered fetch of just the Guid of every master in the given table.
    public static FlatTable MasterGuids(FlatTable master) => new(
        master.Name + "Guids",
        master.CollectionPath,
        [FlatField.Text("TallyGuid", "Guid")]);

    /// <summary>
    /// Each read builds a new list of all eleven master tables in this fixed order, from
    /// AccountGroup through StockItem.
    /// </summary>
    public static IReadOnlyList<FlatTable> Masters => [
        AccountGroup, Ledger, VoucherType, Currency, CostCategory,
        CostCentre, Unit, Godown, StockGroup, StockCategory, StockItem,
    ];

    // Transactional header: one row per voucher, with calculated columns.
    public static readonly FlatTable Voucher = new(
        "Voucher",
        "Voucher",
        [
            FlatField.Text("TallyGuid", "Guid"),
            FlatField.Expr("MasterId", "$MasterID"),
            FlatField.Expr("AlterId", "$AlterID"),
            FlatField.Date("Date", "Date"),
            FlatField.Text("VoucherTypeName", "VoucherTypeName"),
            FlatField.Text("VoucherNumber", "VoucherNumber"),
            FlatField.Text("Reference", "Reference"),
            FlatField.Date("ReferenceDate", "ReferenceDate"),
            FlatField.Text("PartyLedgerName", "PartyLedgerName"),
            FlatField.Text("PlaceOfSupply", "PlaceOfSupply"),
            FlatField.Text("Narration", "Narration"),
            FlatField.Logical("IsInvoice", "IsInvoice"),
            FlatField.Expr("IsAccounting", "if $$IsAccountingVch:$VoucherTypeName then 1 else 0"),
            FlatField.Expr("IsInventory", "if $$IsInventoryVch:$VoucherTypeName then 1 else 0"),
            FlatField.Expr("IsOrder", "if $$IsOrderVch:$VoucherTypeName then 1 else 0"),
            FlatField.Logical("IsCancelled", "IsCancelled"),
            FlatField.Logical("IsOptional", "IsOptional"),
            FlatField.Logical("IsPostDated", "IsPostDated"),
        ],
        ["MasterId", "AlterId", "Narration", "PartyLedgerName", "PlaceOfSupply", "Reference", "ReferenceDate"]);

    /// <summary>
    /// The filter keeps only vouchers with at least one ledger entry. AmountForex is 0 when the
    /// amount has no forex value; otherwise it negates debit amounts and rewrites Tally's "(-)"
    /// marker as "-". For example, a debit forex amount becomes a value with a leading minus sign.
    /// Currency reads the currency of the same Amount.
    /// </summary>
    public static readonly FlatTable VoucherLedgerEntry = new(
        "VoucherLedgerEntry",
        "Voucher.AllLedgerEntries",
        [
            FlatField.Text("VoucherGuid", "Guid"),
            FlatField.Text("LedgerName", "LedgerName"),
            FlatField.Amount("Amount", "Amount"),
            FlatField.Expr("AmountForex", "if $$IsEmpty:$$ForexValue:$Amount then 0 else $$StringFindAndReplace:(if $$IsDebit:$Amount then -$$ForexValue:$Amount else $$ForexValue:$Amount):\"(-)\":\"-\""),
            FlatField.Expr("Currency", "$$Currency:$Amount"),
        ],
        ["AllLedgerEntries"],
        ["$$NumItems:AllLedgerEntries > 0"]);

    /// <summary>
    /// Unit is looked up from the StockItem master named by the entry's StockItemName rather than
    /// read from the entry. TrackingNumber and OrderNumber become "" when they are empty or not
    /// applicable. The filter skips vouchers without inventory entries.
    /// </summary>
    public static readonly FlatTable VoucherInventoryEntry = new(
        "VoucherInventoryEntry",
        "Voucher.AllInventoryEntries",
        [
            FlatField.Text("VoucherGuid", "Guid"),
            FlatField.Text("StockItemName", "StockItemName"),
            FlatField.Quantity("ActualQty", "ActualQty"),
            FlatField.Quantity("BilledQty", "BilledQty"),
            FlatField.Expr("Unit", "$BaseUnits:StockItem:$StockItemName"),
            FlatField.Rate("Rate", "Rate"),
            FlatField.Number("Discount", "Discount"),
            FlatField.Amount("Amount", "Amount"),
            FlatField.Text("GodownName", "GodownName"),
            FlatField.Expr("TrackingNumber", "if ($$IsEmpty:$TrackingNumber or $$IsNotApplicable:$TrackingNumber) then \"\" else $TrackingNumber"),
            FlatField.Expr("OrderNumber", "if ($$IsEmpty:$OrderNo or $$IsNotApplicable:$OrderNo) then \"\" else $OrderNo"),
        ],
        ["AllInventoryEntries"],
        ["$$NumItems:AllInventoryEntries > 0"]);

    /// <summary>
    /// Walks from vouchers into each ledger entry's bill allocations and emits one row per
    /// allocation. BillName comes from the allocation's Name method, and the ledger-entry filter
    /// drops vouchers with no ledger lines.
    /// </summary>
    public static readonly FlatTable BillAllocation = new(
        "BillAllocation",
        "Voucher.AllLedgerEntries.BillAllocations",
        [
            FlatField.Text("VoucherGuid", "Guid"),
            FlatField.Text("LedgerName", "LedgerName"),
            FlatField.Text("BillType", "BillType"),
            FlatField.Text("BillName", "Name"),
            FlatField.Amount("Amount", "Amount"),
        ],
        ["AllLedgerEntries"],
        ["$$NumItems:AllLedgerEntries > 0"]);

    /// <summary>
    /// Descends three levels, from ledger entries through category allocations to cost-centre
    /// allocations. CostCategory reads Category and CostCentre reads the allocation's Name, with
    /// the same ledger-entry filter as the other ledger children.
    /// </summary>
    public static readonly FlatTable CostCentreAllocation = new(
        "CostCentreAllocation",
        "Voucher.AllLedgerEntries.CategoryAllocations.CostCentreAllocations",
        [
            FlatField.Text("VoucherGuid", "Guid"),
            FlatField.Text("LedgerName", "LedgerName"),
            FlatField.Text("CostCategory", "Category"),
            FlatField.Text("CostCentre", "Name"),
            FlatField.Amount("Amount", "Amount"),
        ],
        ["AllLedgerEntries"],
        ["$$NumItems:AllLedgerEntries > 0"]);

    /// <summary>
    /// LedgerName reads "..LedgerName" one level up, taking it from the enclosing ledger entry,
    /// unlike BillAllocation and CostCentreAllocation, which read plain LedgerName. BankDate is
    /// taken from the BankersDate method.
    /// </summary>
    public static readonly FlatTable BankAllocation = new(
        "BankAllocation",
        "Voucher.AllLedgerEntries.BankAllocations",
        [
            FlatField.Text("VoucherGuid", "Guid"),
            FlatField.Text("LedgerName", "..LedgerName"),
            FlatField.Text("TransactionType", "TransactionType"),
            FlatField.Text("InstrumentNumber", "InstrumentNumber"),
            FlatField.Date("InstrumentDate", "InstrumentDate"),
            FlatField.Date("BankDate", "BankersDate"),
            FlatField.Text("FavouringName", "PaymentFavouring"),
            FlatField.Amount("Amount", "Amount"),
        ],
        ["AllLedgerEntries"],
        ["$$NumItems:AllLedgerEntries > 0"]);

    /// <summary>
    /// Emits one row per batch allocation under each inventory entry, with Quantity taken from
    /// ActualQty. Vouchers without inventory entries are filtered out.
    /// </summary>
    public static readonly FlatTable BatchAllocation = new(
        "BatchAllocation",
        "Voucher.AllInventoryEntries.BatchAllocations",
        [
            FlatField.Text("VoucherGuid", "Guid"),
            FlatField.Text("StockItemName", "StockItemName"),
            FlatField.Text("GodownName", "GodownName"),
            FlatField.Text("DestinationGodownName", "DestinationGodownName"),
            FlatField.Text("BatchName", "BatchName"),
            FlatField.Quantity("Quantity", "ActualQty"),
            FlatField.Amount("Amount", "Amount"),
        ],
        ["AllInventoryEntries"],
        ["$$NumItems:AllInventoryEntries > 0"]);

    /// <summary>
    /// Opening bills against a ledger. Ledger is the parent collection and BillAllocations is
    /// nested within it; each bill's owner comes from the enclosing Ledger's own Name via $..Name.
    /// </summary>
    public static readonly FlatTable OpeningBill = new(
        "OpeningBill",
        "Ledger.BillAllocations",
        [
            FlatField.Expr("LedgerName", "$..Name"),
            FlatField.Text("BillName", "Name"),
            FlatField.Date("BillDate", "BillDate"),
            FlatField.Expr("DueDate", "if ($$IsEmpty:$BillDate or $$IsEmpty:$BillCreditPeriod) then \"\" else $$PyrlYYYYMMDDFormat:($BillDate + $$Number:$BillCreditPeriod):\"-\""),
            FlatField.Amount("Amount", "OpeningBalance"),
        ],
        ["BillAllocations"],
        ["$$NumItems:BillAllocations > 0"]);

    /// <summary>Ledger opening and closing balances.</summary>
    public static readonly FlatTable LedgerBalances = new(
        "LedgerBalances",
        "Ledger",
        [
            FlatField.Text("Name", "Name"),
            FlatField.Amount("OpeningBalance", "OpeningBalance"),
            FlatField.Amount("ClosingBalance", "ClosingBalance"),
        ]);

    /// <summary>Stock-item opening and closing value/quantity, and closing rate.</summary>
    public static readonly FlatTable StockValues = new(
        "StockValues",
        "StockItem",
        [
            FlatField.Text("Name", "Name"),
            FlatField.Amount("OpeningValue", "OpeningValue"),
            FlatField.Amount("ClosingValue", "ClosingValue"),
            FlatField.Quantity("OpeningQty", "OpeningBalance"),
            FlatField.Quantity("ClosingQty", "ClosingBalance"),
            FlatField.Rate("ClosingRate", "ClosingRate"),
        ]);

    /// <summary>
    /// Light per-voucher identity: guid, AlterID, date and number only, without the
    /// per-voucher entry and allocation bodies.
    /// </summary>
    public static readonly FlatTable VoucherIdentity = new(
        "VoucherIdentity",
        "Voucher",
        [
            FlatField.Text("TallyGuid", "Guid"),
            FlatField.Expr("AlterId", "$AlterID"),
            FlatField.Date("Date", "Date"),
            FlatField.Text("VoucherNumber", "VoucherNumber"),
        ],
        ["AlterId"]);

    /// <summary>
    /// Holds only OpeningBill; the collection is rebuilt on every read.
    /// </summary>
    public static IReadOnlyList<FlatTable> MasterDetails => [OpeningBill];

    /// <summary>
    /// Lists all seven tables whose collection paths start at Voucher: the header first, then the
    /// line and allocation tables. VoucherIdentity is not included.
    /// </summary>
    public static IReadOnlyList<FlatTable> VoucherTables => [
        Voucher, VoucherLedgerEntry, VoucherInventoryEntry, BillAllocation,
        CostCentreAllocation, BankAllocation, BatchAllocation,
    ];

    /// <summary>
    /// Returns the Voucher instance itself under another name, so no separate definition exists to
    /// keep in step.
    /// </summary>
    public static FlatTable VoucherHeaders => Voucher;

    /// <summary>
    /// Returns the VoucherLedgerEntry instance itself.
    /// </summary>
    public static FlatTable LedgerLines => VoucherLedgerEntry;

    /// <summary>
    /// Returns the VoucherInventoryEntry instance itself.
    /// </summary>
    public static FlatTable InventoryLines => VoucherInventoryEntry;
}
