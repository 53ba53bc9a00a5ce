/*
 * Builds the whole core schema in one migration: a Company table, one table per Tally master type,
 * two opening-data tables, and a Voucher table with its child tables. Company comes first because
 * every later table except the voucher children and EInvoiceDetail carries a CompanyId foreign key
 * to it. Voucher is created before its children, which hang off VoucherId with cascade delete and
 * carry no CompanyId of their own. Every master table has the same shape: a bigint identity Id,
 * CompanyId, TallyGuid, MasterId, AlterId, Name, type-specific columns and a SyncedAt that
 * defaults to the UTC time of insert. Each master table is indexed uniquely on (CompanyId,
 * TallyGuid) and non-uniquely on Name and AlterId. Up creates no schema itself, so core must
 * already exist when it runs.
 */
using System.Data;
using FluentMigrator;

namespace Valralin.TallySync.Data.Migrations;

/// <summary>
/// The unified Tally business data model — one shared core table-set in the persistent
/// <c>core.*</c> schema serving every company, with <c>CompanyId</c> on every sync table.
/// <para>Per-column provenance: where every field comes from (flat master field / const /
/// derived / I/O / curated-XML collection / deferred), per object type, lives in
/// <c>Tally-System-Definitions/docs/tabular-data-spec.md</c>. Spec ↔ migration ↔ the
/// XRefs jump tables are mirrored — change all three together.</para>
/// <para>Idempotency / timeline-management: every sync table is <b>upsert-by-(CompanyId,
/// TallyGuid)</b> — never blind append. ALTER-ID diffing at the Tally customer decides which
/// records transfer; the system upserts (refreshed rows re-stamp <c>SyncedAt</c>). This is the
/// fix for the duplication bug.</para>
/// </summary>
[Migration(2026110302L, "Create core tables")]
public sealed partial class M0002_CreateCoreTables : AutoReversingMigration
{
    /// <summary>
    /// Every step here is a Create expression, and that is what lets AutoReversingMigration derive
    /// Down on its own. On rollback FluentMigrator replays the collected expressions in reverse
    /// order, so indexes and child tables are dropped before Voucher, and every table is dropped
    /// before Company, which no foreign key would otherwise allow. Adding an expression that
    /// FluentMigrator cannot reverse, such as raw SQL or an Alter, leaves the migration without a
    /// working Down. Order inside Up matters the same way: a table must be created before any
    /// foreign key that points at it.
    /// </summary>
    public override void Up()
    {
        // ────────────────────────────────────────────────────────── MASTERS ──
        // _masters (flat masters): <CONST>=constant · I/O=in the bulk outer · else the
        // Tally master collection addressed as COLLECTION.FIELD. No collection = flat underneath.

        Create.Table("Company").InSchema("core")
            .WithColumn("CompanyId").AsInt32().NotNullable().PrimaryKey("PK_core_Company").Identity()
            .WithColumn("TallyGuid").AsString(100).NotNullable()        // COMPANY.GUID
            .WithColumn("Name").AsString(256).NotNullable()             // COMPANY.NAME
            .WithColumn("BooksFrom").AsDate().Nullable()                // COMPANY.BOOKSFROM
            .WithColumn("StartingFrom").AsDate().Nullable()             // COMPANY.STARTINGFROM
            .WithColumn("BaseCurrency").AsString(20).Nullable()         // COMPANY.BASECURRENCYSYMBOL
            .WithColumn("State").AsString(100).Nullable()               // _collections.Company.STATENAME (curated XML; whichever the company record supplies)
            .WithColumn("Gstin").AsString(20).Nullable()                // _collections.Company.GSTNUMBER (curated XML; whichever the company record supplies)
            .WithColumn("CreatedAt").AsDateTime2().NotNullable().WithDefault(SystemMethods.CurrentUTCDateTime);

        // CompanyId is a database identity, so this unique index is what ties one Tally company
        // GUID to exactly one CompanyId. A second insert with a GUID that is already registered
        // fails. Code that registers a company therefore has to look the GUID up first and reuse
        // the existing CompanyId, not insert blindly.
        Create.Index("UX_core_Company_TallyGuid").OnTable("Company").InSchema("core")
            .OnColumn("TallyGuid").Ascending().WithOptions().Unique();
        // Names are unique as well, independently of the GUID. Two Tally companies with different
        // GUIDs but the same Name cannot both be registered, and the second insert fails on this
        // index even though its GUID is new.
        Create.Index("UX_core_Company_Name").OnTable("Company").InSchema("core")
            .OnColumn("Name").Ascending().WithOptions().Unique();

        // ── AccountGroup ──────────────────────────────────────────── TallyEntityType
        Create.Table("AccountGroup").InSchema("core")
            .WithColumn("Id").AsInt64().NotNullable().PrimaryKey("PK_core_AccountGroup").Identity()
            .WithColumn("CompanyId").AsInt32().NotNullable().ForeignKey("FK_core_AccountGroup_CompanyId", "core", "Company", "CompanyId")
            .WithColumn("TallyGuid").AsString(100).NotNullable()        // _masters.GROUP.GUID
            .WithColumn("MasterId").AsInt64().NotNullable()             // _masters.GROUP.MASTERID
            .WithColumn("AlterId").AsInt64().NotNullable()              // _masters.GROUP.ALTERID
            .WithColumn("Name").AsString(256).NotNullable()             // _masters.GROUP.NAME
            .WithColumn("ParentName").AsString(256).Nullable()          // _masters.GROUP.PARENT
            .WithColumn("PrimaryGroup").AsString(256).Nullable()        // _masters.GROUP.PRIMARYGROUP
            .WithColumn("Nature").AsString(20).Nullable()               // _masters.GROUP._TALLYNATURE (xref lists ISDEBIT → map in loader)
            .WithColumn("IsRevenue").AsBoolean().NotNullable().WithDefaultValue(false)              // _masters.GROUP.ISREVENUE
            .WithColumn("AffectsGrossProfit").AsBoolean().NotNullable().WithDefaultValue(false) // _masters.GROUP.AFFECTSGROSSPROFIT
            .WithColumn("SyncedAt").AsDateTime2().NotNullable().WithDefault(SystemMethods.CurrentUTCDateTime);

        // The key is scoped per company. Company 1 and company 2 may each hold a group with the
        // same TallyGuid, but a second row for company 1 with that GUID is rejected, so a re-sent
        // group must become an UPDATE. The SyncedAt default fires only on INSERT. An upsert that
        // takes the UPDATE path keeps the old timestamp unless it sets SyncedAt itself.
        Create.Index("UX_core_AccountGroup_CompanyId_TallyGuid").OnTable("AccountGroup").InSchema("core")
            .OnColumn("CompanyId").Ascending().OnColumn("TallyGuid").Ascending().WithOptions().Unique(); // idempotent upsert key (CompanyId + GUID)
        // AlterId is the PUSH cursor, not a natural key — pull-side only.
        Create.Index("IX_core_AccountGroup_CompanyId_Name").OnTable("AccountGroup").InSchema("core").OnColumn("CompanyId").Ascending().OnColumn("Name").Ascending();
        // Leading with CompanyId lets a query read one company's groups in AlterId order, or find
        // their highest AlterId, as a seek on this index instead of a scan. The index is not
        // unique, so nothing here stops two rows from sharing an AlterId.
        Create.Index("IX_core_AccountGroup_CompanyId_AlterId").OnTable("AccountGroup").InSchema("core").OnColumn("CompanyId").Ascending().OnColumn("AlterId").Ascending();

        // ── Ledger ───────────────────────────────────────────────── ledger masters
        Create.Table("Ledger").InSchema("core")
            .WithColumn("Id").AsInt64().NotNullable().PrimaryKey("PK_core_Ledger").Identity()
            .WithColumn("CompanyId").AsInt32().NotNullable().ForeignKey("FK_core_Ledger_CompanyId", "core", "Company", "CompanyId")
            .WithColumn("TallyGuid").AsString(100).NotNullable()        // _masters.LEDGER.GUID
            .WithColumn("MasterId").AsInt64().NotNullable()             // _masters.LEDGER.MASTERID
            .WithColumn("AlterId").AsInt64().NotNullable()              // _masters.LEDGER.ALTERID
            .WithColumn("Name").AsString(256).NotNullable()             // _masters.LEDGER.NAME
            .WithColumn("GroupName").AsString(256).Nullable()           // _masters.LEDGER.PARENT
            .WithColumn("OpeningBalance").AsDecimal(19, 4).NotNullable()        // _masters.LEDGER.OPENINGBALANCE
            .WithColumn("IsBillWise").AsBoolean().NotNullable().WithDefaultValue(false)       // _masters.LEDGER.ISBILLWISEON
            .WithColumn("CreditPeriodDays").AsInt32().Nullable()                // _masters.LEDGER.CREDITPERIOD
            .WithColumn("IsCostCentresOn").AsBoolean().NotNullable().WithDefaultValue(false)      // _masters.LEDGER.ISCOSTCENTRESON
            .WithColumn("Gstin").AsString(20).Nullable()                // _masters.LEDGER.GSTIN (xref: LEDSTATEDETAILS > STATEGSTDETAILS)
            .WithColumn("GstRegistrationType").AsString(50).Nullable()  // _masters.LEDGER.GSTREGISTRATIONTYPE (xref: LEDSTATEDETAILS)
            .WithColumn("State").AsString(100).Nullable()               // _masters.LEDGER.LEDSTATENAME
            .WithColumn("Pan").AsString(20).Nullable()                  // _masters.LEDGER.INCOMETAXNUMBER
            .WithColumn("Email").AsString(256).Nullable()               // _collections.Ledger.EMAIL (curated XML; build ordering for `_LEDMOBILE`; xref: COMPANYEMAIL also appears)
            .WithColumn("Mobile").AsString(50).Nullable()               // _collections.Ledger.MOBILE (curated XML; build ordering for `_LEDMOBILE`)
            .WithColumn("Address").AsString(1000).Nullable()            // _collections.Ledger.FULLADDRESS (curated XML; displaycollect STRIP(" "))
            .WithColumn("SyncedAt").AsDateTime2().NotNullable().WithDefault(SystemMethods.CurrentUTCDateTime);

        // Same per-company GUID key as AccountGroup. OpeningBalance is NOT NULL with no default,
        // so every insert and every upsert must supply a value, zero included. The column is
        // decimal(19,4), which holds at most 15 integer digits, for example 123456789012345.6789;
        // a larger balance fails the write.
        Create.Index("UX_core_Ledger_CompanyId_TallyGuid").OnTable("Ledger").InSchema("core")
            .OnColumn("CompanyId").Ascending().OnColumn("TallyGuid").Ascending().WithOptions().Unique(); // idempotent upsert key (CompanyId + GUID)
        // AlterId is the PUSH cursor, not a natural key — pull-side only.
        Create.Index("IX_core_Ledger_CompanyId_Name").OnTable("Ledger").InSchema("core").OnColumn("CompanyId").Ascending().OnColumn("Name").Ascending();
        // Serves the same per-company AlterId lookups as the other master tables. GroupName in
        // this table is stored as text and is not a foreign key to AccountGroup. A ledger can
        // therefore name a group that has not been loaded yet, and the database will not reject or
        // repair such a row.
        Create.Index("IX_core_Ledger_CompanyId_AlterId").OnTable("Ledger").InSchema("core").OnColumn("CompanyId").Ascending().OnColumn("AlterId").Ascending();

        // ── VoucherType ────────────────────────────────────────────────── masters
        Create.Table("VoucherType").InSchema("core")
            .WithColumn("Id").AsInt64().NotNullable().PrimaryKey("PK_core_VoucherType").Identity()
            .WithColumn("CompanyId").AsInt32().NotNullable().ForeignKey("FK_core_VoucherType_CompanyId", "core", "Company", "CompanyId")
            .WithColumn("TallyGuid").AsString(100).NotNullable()        // _masters.VOUCHERTYPE.GUID
            .WithColumn("MasterId").AsInt64().NotNullable()             // _masters.VOUCHERTYPE.MASTERID
            .WithColumn("AlterId").AsInt64().NotNullable()              // _masters.VOUCHERTYPE.ALTERID
            .WithColumn("Name").AsString(256).NotNullable()             // _masters.VOUCHERTYPE.NAME
            .WithColumn("ParentName").AsString(256).Nullable()          // _masters.VOUCHERTYPE.PARENT
            .WithColumn("BaseType").AsString(50).Nullable()             // _masters.VOUCHERTYPE.BASEVOUCHERTYPE
            .WithColumn("NumberingMethod").AsString(50).Nullable()      // _masters.VOUCHERTYPE.VOUCHERNUMBERINGMETHOD (xref: naming convention)
            .WithColumn("IsActive").AsBoolean().NotNullable().WithDefaultValue(false)             // _masters.VOUCHERTYPE.ISACTIVE
            .WithColumn("SyncedAt").AsDateTime2().NotNullable().WithDefault(SystemMethods.CurrentUTCDateTime);

        // Per-company GUID key, the same as the other masters. The boolean IsActive defaults to
        // false, so a row written without an explicit value reads as inactive. Callers that mean
        // active must set the column rather than rely on the default.
        Create.Index("UX_core_VoucherType_CompanyId_TallyGuid").OnTable("VoucherType").InSchema("core")
            .OnColumn("CompanyId").Ascending().OnColumn("TallyGuid").Ascending().WithOptions().Unique(); // idempotent upsert key (CompanyId + GUID)
        // AlterId is the PUSH cursor, not a natural key — pull-side only.
        Create.Index("IX_core_VoucherType_CompanyId_Name").OnTable("VoucherType").InSchema("core").OnColumn("CompanyId").Ascending().OnColumn("Name").Ascending();
        // Non-unique AlterId index for this table, scoped by company. Voucher.VoucherTypeName is a
        // plain string and is not linked here by any foreign key. Renaming a voucher type
        // therefore leaves older voucher rows holding the old name until they are synced again.
        Create.Index("IX_core_VoucherType_CompanyId_AlterId").OnTable("VoucherType").InSchema("core").OnColumn("CompanyId").Ascending().OnColumn("AlterId").Ascending();

        // ── Currency ──────────────────────────────────────────────── masters
        Create.Table("Currency").InSchema("core")
            .WithColumn("Id").AsInt64().NotNullable().PrimaryKey("PK_core_Currency").Identity()
            .WithColumn("CompanyId").AsInt32().NotNullable().ForeignKey("FK_core_Currency_CompanyId", "core", "Company", "CompanyId")
            .WithColumn("TallyGuid").AsString(100).NotNullable()        // _masters.CURRENCY.GUID
            .WithColumn("MasterId").AsInt64().NotNullable()             // _masters.CURRENCY.MASTERID
            .WithColumn("AlterId").AsInt64().NotNullable()              // _masters.CURRENCY.ALTERID
            .WithColumn("Name").AsString(256).NotNullable()             // _masters.CURRENCY.NAME
            .WithColumn("Symbol").AsString(20).Nullable()               // _masters.CURRENCY.EXPANDEDSYMBOL
            .WithColumn("FormalName").AsString(100).Nullable()          // _masters.CURRENCY.MAILINGNAME
            .WithColumn("DecimalPlaces").AsInt32().Nullable()           // _masters.CURRENCY.DECIMALPLACES
            .WithColumn("SyncedAt").AsDateTime2().NotNullable().WithDefault(SystemMethods.CurrentUTCDateTime);

        // Per-company GUID key for currencies. DecimalPlaces and Symbol are nullable, so a
        // currency row can exist with no symbol. Voucher-side Currency columns hold text and are
        // not foreign keys into this table.
        Create.Index("UX_core_Currency_CompanyId_TallyGuid").OnTable("Currency").InSchema("core")
            .OnColumn("CompanyId").Ascending().OnColumn("TallyGuid").Ascending().WithOptions().Unique(); // idempotent upsert key (CompanyId + GUID)
        // AlterId is the PUSH cursor, not a natural key — pull-side only.
        Create.Index("IX_core_Currency_CompanyId_Name").OnTable("Currency").InSchema("core").OnColumn("CompanyId").Ascending().OnColumn("Name").Ascending();
        // AlterId index for currencies, scoped by company like every other master table, so
        // AlterId-ordered reads for one company use a seek.
        Create.Index("IX_core_Currency_CompanyId_AlterId").OnTable("Currency").InSchema("core").OnColumn("CompanyId").Ascending().OnColumn("AlterId").Ascending();

        // ── CostCategory ──────────────────────────────────────────── masters
        Create.Table("CostCategory").InSchema("core")
            .WithColumn("Id").AsInt64().NotNullable().PrimaryKey("PK_core_CostCategory").Identity()
            .WithColumn("CompanyId").AsInt32().NotNullable().ForeignKey("FK_core_CostCategory_CompanyId", "core", "Company", "CompanyId")
            .WithColumn("TallyGuid").AsString(100).NotNullable()        // _masters.CATEGORY.GUID
            .WithColumn("MasterId").AsInt64().NotNullable()             // _masters.CATEGORY.MASTERID
            .WithColumn("AlterId").AsInt64().NotNullable()              // _masters.CATEGORY.ALTERID
            .WithColumn("Name").AsString(256).NotNullable()             // _masters.CATEGORY.NAME
            .WithColumn("SyncedAt").AsDateTime2().NotNullable().WithDefault(SystemMethods.CurrentUTCDateTime);

        // CostCategory carries only the common master columns. Its unique key is still (CompanyId,
        // TallyGuid), so two categories with the same Name under different GUIDs can coexist in
        // one company.
        Create.Index("UX_core_CostCategory_CompanyId_TallyGuid").OnTable("CostCategory").InSchema("core")
            .OnColumn("CompanyId").Ascending().OnColumn("TallyGuid").Ascending().WithOptions().Unique(); // idempotent upsert key (CompanyId + GUID)
        // AlterId is the PUSH cursor, not a natural key — pull-side only.
        Create.Index("IX_core_CostCategory_CompanyId_Name").OnTable("CostCategory").InSchema("core").OnColumn("CompanyId").Ascending().OnColumn("Name").Ascending();
        // Per-company AlterId index for cost categories. Lookups that use the category by name go
        // through the Name index in the preceding statement instead.
        Create.Index("IX_core_CostCategory_CompanyId_AlterId").OnTable("CostCategory").InSchema("core").OnColumn("CompanyId").Ascending().OnColumn("AlterId").Ascending();

        // ── CostCentre ────────────────────────────────────────────── masters + category
        Create.Table("CostCentre").InSchema("core")
            .WithColumn("Id").AsInt64().NotNullable().PrimaryKey("PK_core_CostCentre").Identity()
            .WithColumn("CompanyId").AsInt32().NotNullable().ForeignKey("FK_core_CostCentre_CompanyId", "core", "Company", "CompanyId")
            .WithColumn("TallyGuid").AsString(100).NotNullable()        // _masters.COSTCENTRE.GUID
            .WithColumn("MasterId").AsInt64().NotNullable()             // _masters.COSTCENTRE.MASTERID
            .WithColumn("AlterId").AsInt64().NotNullable()              // _masters.COSTCENTRE.ALTERID
            .WithColumn("Name").AsString(256).NotNullable()             // _masters.COSTCENTRE.NAME
            .WithColumn("ParentName").AsString(256).Nullable()          // _masters.COSTCENTRE.PARENT ((relationship))
            .WithColumn("CategoryName").AsString(256).Nullable()        // _masters.COSTCENTRE.CATEGORY ((relationship))
            .WithColumn("SyncedAt").AsDateTime2().NotNullable().WithDefault(SystemMethods.CurrentUTCDateTime);

        // ParentName and CategoryName are names, not foreign keys. Neither CostCentre nor
        // CostCategory has to be loaded first for an insert to succeed, and a centre may point at
        // a category that is not present in the table.
        Create.Index("UX_core_CostCentre_CompanyId_TallyGuid").OnTable("CostCentre").InSchema("core")
            .OnColumn("CompanyId").Ascending().OnColumn("TallyGuid").Ascending().WithOptions().Unique(); // idempotent upsert key (CompanyId + GUID)
        // AlterId is the PUSH cursor, not a natural key — pull-side only.
        Create.Index("IX_core_CostCentre_CompanyId_Name").OnTable("CostCentre").InSchema("core").OnColumn("CompanyId").Ascending().OnColumn("Name").Ascending();
        // Per-company AlterId index for cost centres. CostCentreAllocation rows refer to centres
        // by name and have their own CostCentre index, not this one.
        Create.Index("IX_core_CostCentre_CompanyId_AlterId").OnTable("CostCentre").InSchema("core").OnColumn("CompanyId").Ascending().OnColumn("AlterId").Ascending();

        // ── Unit ──────────────────────── measurement units (kg/nos) ──
        Create.Table("Unit").InSchema("core")
            .WithColumn("Id").AsInt64().NotNullable().PrimaryKey("PK_core_Unit").Identity()
            .WithColumn("CompanyId").AsInt32().NotNullable().ForeignKey("FK_core_Unit_CompanyId", "core", "Company", "CompanyId")
            .WithColumn("TallyGuid").AsString(100).NotNullable()        // _masters.UNIT.GUID
            .WithColumn("MasterId").AsInt64().NotNullable()             // _masters.UNIT.MASTERID
            .WithColumn("AlterId").AsInt64().NotNullable()              // _masters.UNIT.ALTERID
            .WithColumn("Name").AsString(256).NotNullable()             // _masters.UNIT.NAME
            .WithColumn("FormalName").AsString(100).Nullable()          // _masters.UNIT.MAILINGNAME
            .WithColumn("IsSimple").AsBoolean().NotNullable().WithDefaultValue(false)             // _masters.UNIT.ISSIMPLEUNIT
            .WithColumn("BaseUnit").AsString(100).Nullable()            // _masters.UNIT.BASEUNITS
            .WithColumn("AdditionalUnit").AsString(100).Nullable()      // _masters.UNIT.ADDITIONALUNITS
            .WithColumn("Conversion").AsDecimal(19, 6).Nullable()       // _masters.UNIT.CONVERSION
            .WithColumn("SyncedAt").AsDateTime2().NotNullable().WithDefault(SystemMethods.CurrentUTCDateTime);

        // Per-company GUID key for units. Conversion is decimal(19,6), so it keeps six fractional
        // digits, for example 0.001000, and at most 13 integer digits. IsSimple defaults to false,
        // so a row inserted without it reads as a compound unit.
        Create.Index("UX_core_Unit_CompanyId_TallyGuid").OnTable("Unit").InSchema("core")
            .OnColumn("CompanyId").Ascending().OnColumn("TallyGuid").Ascending().WithOptions().Unique(); // idempotent upsert key (CompanyId + GUID)
        // Name lookup within one company. The index is not unique, so two units with the same Name
        // but different GUIDs can both be stored.
        Create.Index("IX_core_Unit_CompanyId_Name").OnTable("Unit").InSchema("core").OnColumn("CompanyId").Ascending().OnColumn("Name").Ascending();
        // Per-company AlterId index for units, the same in structure as the other master tables.
        Create.Index("IX_core_Unit_CompanyId_AlterId").OnTable("Unit").InSchema("core").OnColumn("CompanyId").Ascending().OnColumn("AlterId").Ascending();

        // ── Godown ───────────────────────────── godown/warehouse masters ──
        Create.Table("Godown").InSchema("core")
            .WithColumn("Id").AsInt64().NotNullable().PrimaryKey("PK_core_Godown").Identity()
            .WithColumn("CompanyId").AsInt32().NotNullable().ForeignKey("FK_core_Godown_CompanyId", "core", "Company", "CompanyId")
            .WithColumn("TallyGuid").AsString(100).NotNullable()        // _masters.GODOWN.GUID
            .WithColumn("MasterId").AsInt64().NotNullable()             // _masters.GODOWN.MASTERID
            .WithColumn("AlterId").AsInt64().NotNullable()              // _masters.GODOWN.ALTERID
            .WithColumn("Name").AsString(256).NotNullable()             // _masters.GODOWN.NAME
            .WithColumn("ParentName").AsString(256).Nullable()          // _masters.GODOWN.PARENT
            .WithColumn("SyncedAt").AsDateTime2().NotNullable().WithDefault(SystemMethods.CurrentUTCDateTime);

        // Per-company GUID key for godowns. Voucher children such as inventory entries and batch
        // allocations store godown names as text, not as references to this table.
        Create.Index("UX_core_Godown_CompanyId_TallyGuid").OnTable("Godown").InSchema("core")
            .OnColumn("CompanyId").Ascending().OnColumn("TallyGuid").Ascending().WithOptions().Unique(); // idempotent upsert key (CompanyId + GUID)
        // Name lookup within one company, not unique, which matches how voucher rows name godowns
        // rather than key them.
        Create.Index("IX_core_Godown_CompanyId_Name").OnTable("Godown").InSchema("core").OnColumn("CompanyId").Ascending().OnColumn("Name").Ascending();
        // Per-company AlterId index for godowns.
        Create.Index("IX_core_Godown_CompanyId_AlterId").OnTable("Godown").InSchema("core").OnColumn("CompanyId").Ascending().OnColumn("AlterId").Ascending();

        // ── StockGroup ─────────────── inventory groupings ──
        Create.Table("StockGroup").InSchema("core")
            .WithColumn("Id").AsInt64().NotNullable().PrimaryKey("PK_core_StockGroup").Identity()
            .WithColumn("CompanyId").AsInt32().NotNullable().ForeignKey("FK_core_StockGroup_CompanyId", "core", "Company", "CompanyId")
            .WithColumn("TallyGuid").AsString(100).NotNullable()        // _masters.STOCKGROUP.GUID
            .WithColumn("MasterId").AsInt64().NotNullable()             // _masters.STOCKGROUP.MASTERID
            .WithColumn("AlterId").AsInt64().NotNullable()              // _masters.STOCKGROUP.ALTERID
            .WithColumn("Name").AsString(256).NotNullable()             // _masters.STOCKGROUP.NAME
            .WithColumn("ParentName").AsString(256).Nullable()          // _masters.STOCKGROUP.PARENT
            .WithColumn("SyncedAt").AsDateTime2().NotNullable().WithDefault(SystemMethods.CurrentUTCDateTime);

        // Per-company GUID key for stock groups. The ParentName hierarchy is stored as text, with
        // no self-referencing foreign key.
        Create.Index("UX_core_StockGroup_CompanyId_TallyGuid").OnTable("StockGroup").InSchema("core")
            .OnColumn("CompanyId").Ascending().OnColumn("TallyGuid").Ascending().WithOptions().Unique(); // idempotent upsert key (CompanyId + GUID)
        // Name index within one company. StockItem.StockGroupName holds a name, so joining an item
        // to its group goes through (CompanyId, Name) rather than the Id.
        Create.Index("IX_core_StockGroup_CompanyId_Name").OnTable("StockGroup").InSchema("core").OnColumn("CompanyId").Ascending().OnColumn("Name").Ascending();
        // Per-company AlterId index for stock groups.
        Create.Index("IX_core_StockGroup_CompanyId_AlterId").OnTable("StockGroup").InSchema("core").OnColumn("CompanyId").Ascending().OnColumn("AlterId").Ascending();

        // ── StockCategory ────────────────────────────────────── stock categories ──
        Create.Table("StockCategory").InSchema("core")
            .WithColumn("Id").AsInt64().NotNullable().PrimaryKey("PK_core_StockCategory").Identity()
            .WithColumn("CompanyId").AsInt32().NotNullable().ForeignKey("FK_core_StockCategory_CompanyId", "core", "Company", "CompanyId")
            .WithColumn("TallyGuid").AsString(100).NotNullable()        // _masters.STOCKCATEGORY.GUID
            .WithColumn("MasterId").AsInt64().NotNullable()             // _masters.STOCKCATEGORY.MASTERID
            .WithColumn("AlterId").AsInt64().NotNullable()              // _masters.STOCKCATEGORY.ALTERID
            .WithColumn("Name").AsString(256).NotNullable()             // _masters.STOCKCATEGORY.NAME
            .WithColumn("ParentName").AsString(256).Nullable()          // _masters.STOCKCATEGORY.PARENT
            .WithColumn("SyncedAt").AsDateTime2().NotNullable().WithDefault(SystemMethods.CurrentUTCDateTime);

        // Per-company GUID key for stock categories. The ParentName hierarchy is text here too,
        // with no foreign key.
        Create.Index("UX_core_StockCategory_CompanyId_TallyGuid").OnTable("StockCategory").InSchema("core")
            .OnColumn("CompanyId").Ascending().OnColumn("TallyGuid").Ascending().WithOptions().Unique(); // idempotent upsert key (CompanyId + GUID)
        // Name index within one company, used when StockItem.CategoryName is matched back to a
        // category.
        Create.Index("IX_core_StockCategory_CompanyId_Name").OnTable("StockCategory").InSchema("core").OnColumn("CompanyId").Ascending().OnColumn("Name").Ascending();
        // Per-company AlterId index for stock categories.
        Create.Index("IX_core_StockCategory_CompanyId_AlterId").OnTable("StockCategory").InSchema("core").OnColumn("CompanyId").Ascending().OnColumn("AlterId").Ascending();

        // ── StockItem ─────────────────────────────────────────── _masters + opening balances
        Create.Table("StockItem").InSchema("core")
            .WithColumn("Id").AsInt64().NotNullable().PrimaryKey("PK_core_StockItem").Identity()
            .WithColumn("CompanyId").AsInt32().NotNullable().ForeignKey("FK_core_StockItem_CompanyId", "core", "Company", "CompanyId")
            .WithColumn("TallyGuid").AsString(100).NotNullable()        // _masters.STOCKITEM.GUID
            .WithColumn("MasterId").AsInt64().NotNullable()             // _masters.STOCKITEM.MASTERID
            .WithColumn("AlterId").AsInt64().NotNullable()              // _masters.STOCKITEM.ALTERID
            .WithColumn("Name").AsString(256).NotNullable()             // _masters.STOCKITEM.NAME
            .WithColumn("StockGroupName").AsString(256).Nullable()      // _masters.STOCKITEM.PARENT
            .WithColumn("CategoryName").AsString(256).Nullable()        // _masters.STOCKITEM.CATEGORY
            .WithColumn("BaseUnit").AsString(100).Nullable()            // _masters.STOCKITEM.BASEUNITS
            // Opening balances: <TOTALCR>-<TOTALDR> of the single <BATCHALLOCATIONS.LIST> → <BH.OPENINGBALANCE> while <OPENINGFLOW> enabled — _collections CONCAT is structurally impossible.
            .WithColumn("OpeningQty").AsDecimal(19, 4).NotNullable()    // accounting.stockitems.quantity
            .WithColumn("OpeningRate").AsDecimal(19, 6).NotNullable()   // accounting.stockitems.rate
            .WithColumn("OpeningValue").AsDecimal(19, 4).NotNullable()  // accounting.stockitems.amount
            .WithColumn("Hsn").AsString(20).Nullable()                  // _collections.STOCKITEM.HSNCODE (curated XML → the _gstdetails.STOCKITEM DATE-evaluated path; over _masters.STOCKITEM.HSNCODE)
            .WithColumn("Taxability").AsString(50).Nullable()           // _collections.STOCKITEM.TAXABILITY (curated XML → the _gstdetails path; over _masters.STOCKITEM.GSTTYPEOFSUPPLY)
            .WithColumn("SyncedAt").AsDateTime2().NotNullable().WithDefault(SystemMethods.CurrentUTCDateTime);

        // Per-company GUID key for stock items. OpeningQty, OpeningRate and OpeningValue are all
        // NOT NULL with no default, so an item with no opening stock still needs explicit zeros.
        // Rate keeps six decimals, for example 12.345678. Quantity and value keep four.
        Create.Index("UX_core_StockItem_CompanyId_TallyGuid").OnTable("StockItem").InSchema("core")
            .OnColumn("CompanyId").Ascending().OnColumn("TallyGuid").Ascending().WithOptions().Unique(); // idempotent upsert key (CompanyId + GUID)
        // AlterId is the PUSH cursor, not a natural key — pull-side only.
        Create.Index("IX_core_StockItem_CompanyId_Name").OnTable("StockItem").InSchema("core").OnColumn("CompanyId").Ascending().OnColumn("Name").Ascending();
        // Per-company AlterId index for stock items. Voucher lines and tax rows refer to items by
        // name only, so renaming an item does not reach rows that were already stored.
        Create.Index("IX_core_StockItem_CompanyId_AlterId").OnTable("StockItem").InSchema("core").OnColumn("CompanyId").Ascending().OnColumn("AlterId").Ascending();

        // ───────────────────────────── OPENING DATA (balances at BooksFrom) ──
        // No AlterId (never changes after import). Append with a per-company seed batch on
        // first sync; a re-sync of the company's customer data should also re-seed (delete-then-insert).

        Create.Table("OpeningBill").InSchema("core")
            .WithColumn("Id").AsInt64().NotNullable().PrimaryKey("PK_core_OpeningBill").Identity()
            .WithColumn("CompanyId").AsInt32().NotNullable().ForeignKey("FK_core_OpeningBill_CompanyId", "core", "Company", "CompanyId")
            .WithColumn("LedgerName").AsString(256).NotNullable()
            .WithColumn("BillName").AsString(256).NotNullable()
            .WithColumn("BillDate").AsDate().Nullable()
            .WithColumn("DueDate").AsDate().Nullable()
            .WithColumn("Amount").AsDecimal(19, 4).NotNullable()
            .WithColumn("SyncedAt").AsDateTime2().NotNullable().WithDefault(SystemMethods.CurrentUTCDateTime);

        // OpeningBill has no TallyGuid and no unique key, so nothing in the schema prevents a
        // second seed from doubling every row. The leading CompanyId column still makes deleting
        // or reading one company's opening bills a seek, and adding LedgerName narrows the read to
        // one ledger's bills.
        Create.Index("IX_core_OpeningBill_CompanyId_LedgerName").OnTable("OpeningBill").InSchema("core").OnColumn("CompanyId").Ascending().OnColumn("LedgerName").Ascending();

        // ── StockItemGstRate ─────────────── historical per-item GST rates (curated-XML collection) ──
        Create.Table("StockItemGstRate").InSchema("core")
            .WithColumn("Id").AsInt64().NotNullable().PrimaryKey("PK_core_StockItemGstRate").Identity()
            .WithColumn("CompanyId").AsInt32().NotNullable().ForeignKey("FK_core_StockItemGstRate_CompanyId", "core", "Company", "CompanyId")
            .WithColumn("StockItemName").AsString(256).NotNullable()
            .WithColumn("ApplicableFrom").AsDate().NotNullable()
            .WithColumn("Hsn").AsString(20).Nullable()
            .WithColumn("Taxability").AsString(50).Nullable()
            .WithColumn("IgstRate").AsDecimal(19, 6).Nullable()
            .WithColumn("CgstRate").AsDecimal(19, 6).Nullable()
            .WithColumn("SgstRate").AsDecimal(19, 6).Nullable()
            .WithColumn("CessRate").AsDecimal(19, 6).Nullable()
            .WithColumn("SyncedAt").AsDateTime2().NotNullable().WithDefault(SystemMethods.CurrentUTCDateTime);

        // The index orders each item's rate rows by ApplicableFrom. Finding the rate in force on a
        // date is then a seek for the last row at or before that date: with rows applicable from
        // day A and a later day B, a voucher dated after B takes B's rates. The index is not
        // unique, so two rows with the same item and ApplicableFrom are both accepted.
        Create.Index("IX_core_StockItemGstRate_CompanyId_StockItemName_ApplicableFrom").OnTable("StockItemGstRate").InSchema("core")
            .OnColumn("CompanyId").Ascending().OnColumn("StockItemName").Ascending().OnColumn("ApplicableFrom").Ascending();

        // ────────────────────────────────────────────── TRANSACTIONAL ──
        // All identity (ledger/batch/godown names, currency symbol) is NAME-based. PK = the
        // voucher's durable Tally link (_factvoucher.MASTERID, UI MASTERID never shown); the
        // 100-char GUID stays human-visible as TallyGuid (the unmodified Tally GUID is kept —
        // user-confirmed). No Alpha fields (no gap records in the customer's Tally yet).

        // ── Voucher ──────────────────────────────────────────────── fact columns
        Create.Table("Voucher").InSchema("core")
            .WithColumn("VoucherId").AsInt64().NotNullable().PrimaryKey("PK_core_Voucher").Identity()
            .WithColumn("CompanyId").AsInt32().NotNullable().ForeignKey("FK_core_Voucher_CompanyId", "core", "Company", "CompanyId")
            .WithColumn("TallyGuid").AsString(100).NotNullable()        // _factvoucher.GUID (durable link; unmodified Tally GUID kept)
            .WithColumn("MasterId").AsInt64().NotNullable()             // _factvoucher.MASTERID
            .WithColumn("AlterId").AsInt64().NotNullable()              // _factvoucher.ALTERID
            .WithColumn("Date").AsDate().NotNullable()                  // VOUCHER.DATE
            .WithColumn("VoucherTypeName").AsString(256).NotNullable()  // _factvoucher.VOUCHERTYPENAME
            .WithColumn("BaseVoucherType").AsString(50).Nullable()
            .WithColumn("VoucherNumber").AsString(100).Nullable()       // VOUCHER.VOUCHERNUMBER
            .WithColumn("Reference").AsString(256).Nullable()           // VOUCHER.REFERENCE
            .WithColumn("ReferenceDate").AsDate().Nullable()            // VOUCHER.REFERENCEDATE
            .WithColumn("PartyLedgerName").AsString(256).Nullable()     // _factvoucher.PARTYLEDGERNAME
            .WithColumn("PlaceOfSupply").AsString(100).Nullable()       // _factvoucher.PLACEOFSUPPLY
            .WithColumn("Narration").AsString(int.MaxValue).Nullable()  // VOUCHER.NARRATION (long)
            .WithColumn("IsInvoice").AsBoolean().NotNullable().WithDefaultValue(false) // VOUCHER.ISINVOICE
            .WithColumn("IsAccounting").AsBoolean().NotNullable().WithDefaultValue(false) // VOUCHER.ISACCOUNTING
            .WithColumn("IsInventory").AsBoolean().NotNullable().WithDefaultValue(false) // VOUCHER.ISINVENTORY
            .WithColumn("IsOrder").AsBoolean().NotNullable().WithDefaultValue(false) // VOUCHER.ISORDERVOUCHER
            .WithColumn("IsCancelled").AsBoolean().NotNullable().WithDefaultValue(false) // VOUCHER.ISCANCELLED
            .WithColumn("IsOptional").AsBoolean().NotNullable().WithDefaultValue(false) // VOUCHER.ISOPTIONAL
            .WithColumn("IsPostDated").AsBoolean().NotNullable().WithDefaultValue(false) // VOUCHER.ISPOSTDATED
            .WithColumn("SyncedAt").AsDateTime2().NotNullable().WithDefault(SystemMethods.CurrentUTCDateTime);

        // VoucherId is an identity and is the key that all the child tables point at. An upsert
        // that updates the existing row in place keeps that VoucherId and the children attached to
        // it. Deleting the voucher and inserting it again instead yields a new VoucherId, and the
        // cascade removes every old child row.
        Create.Index("UX_core_Voucher_CompanyId_TallyGuid").OnTable("Voucher").InSchema("core")
            .OnColumn("CompanyId").Ascending().OnColumn("TallyGuid").Ascending().WithOptions().Unique(); // idempotent upsert key (durable Tally link)
        // Supports reading one company's vouchers over a date range in date order without scanning
        // other companies.
        Create.Index("IX_core_Voucher_CompanyId_Date").OnTable("Voucher").InSchema("core").OnColumn("CompanyId").Ascending().OnColumn("Date").Ascending();
        // AlterId is the PUSH cursor, not a natural key — pull-side only.
        Create.Index("IX_core_Voucher_CompanyId_AlterId").OnTable("Voucher").InSchema("core").OnColumn("CompanyId").Ascending().OnColumn("AlterId").Ascending();
        // Supports filtering one company's vouchers by type name. Since VoucherTypeName is text,
        // this index is also the join path back to VoucherType through (CompanyId, Name).
        Create.Index("IX_core_Voucher_CompanyId_VoucherTypeName").OnTable("Voucher").InSchema("core").OnColumn("CompanyId").Ascending().OnColumn("VoucherTypeName").Ascending();

        // ── VoucherLedgerEntry ────────────────────────────── _collections.VOUCHERLEDGERENTRIES → VoucherLedgerEntry.Item2
        Create.Table("VoucherLedgerEntry").InSchema("core")
            .WithColumn("Id").AsInt64().NotNullable().PrimaryKey("PK_core_VoucherLedgerEntry").Identity()
            .WithColumn("VoucherId").AsInt64().NotNullable().ForeignKey("FK_core_VoucherLedgerEntry_VoucherId", "core", "Voucher", "VoucherId").OnDelete(Rule.Cascade)
            .WithColumn("LineNo").AsInt32().NotNullable()
            .WithColumn("LedgerName").AsString(256).NotNullable()       // .Item1
            .WithColumn("Amount").AsDecimal(19, 4).NotNullable()        // .Item2
            .WithColumn("AmountForex").AsDecimal(19, 4).Nullable()      // Convert.ToDecimal(.Item3) — parse fallback; the xref notes a second $AMOUNTFOREX extraction path
            .WithColumn("Currency").AsString(20).Nullable();            // .Item4

        Create.Index("UX_core_VoucherLedgerEntry_VoucherId_LineNo").OnTable("VoucherLedgerEntry").InSchema("core")
            .OnColumn("VoucherId").Ascending().OnColumn("LineNo").Ascending().WithOptions().Unique();
        // The entry table has no CompanyId, so this index spans every company. A per-company
        // ledger query must join through VoucherId to Voucher.CompanyId, or the same ledger name
        // in two companies is mixed together.
        Create.Index("IX_core_VoucherLedgerEntry_LedgerName").OnTable("VoucherLedgerEntry").InSchema("core").OnColumn("LedgerName").Ascending();

        // ── VoucherInventoryEntry ───────────────────── _collections.VOUCHERINVENTORYENTRIES → VoucherInventoryEntry.Item2
        Create.Table("VoucherInventoryEntry").InSchema("core")
            .WithColumn("Id").AsInt64().NotNullable().PrimaryKey("PK_core_VoucherInventoryEntry").Identity()
            .WithColumn("VoucherId").AsInt64().NotNullable().ForeignKey("FK_core_VoucherInventoryEntry_VoucherId", "core", "Voucher", "VoucherId").OnDelete(Rule.Cascade)
            .WithColumn("LineNo").AsInt32().NotNullable()
            .WithColumn("StockItemName").AsString(256).NotNullable()    // .Item1
            .WithColumn("ActualQty").AsDecimal(19, 4).NotNullable()     // .Item2
            .WithColumn("BilledQty").AsDecimal(19, 4).NotNullable()     // .Item3
            .WithColumn("Unit").AsString(100).Nullable()                // .Item4
            .WithColumn("Rate").AsDecimal(19, 6).NotNullable()          // .Item5
            .WithColumn("Discount").AsDecimal(19, 4).NotNullable()      // .Item6 (percent)
            .WithColumn("Amount").AsDecimal(19, 4).NotNullable()        // .Item7
            .WithColumn("GodownName").AsString(256).Nullable()          // .Item8
            .WithColumn("TrackingNumber").AsString(100).Nullable()      // .Item9
            .WithColumn("OrderNumber").AsString(100).Nullable();        // .Item10

        // The same per-voucher line-number rule as ledger entries applies: within one VoucherId
        // each LineNo may appear only once.
        Create.Index("UX_core_VoucherInventoryEntry_VoucherId_LineNo").OnTable("VoucherInventoryEntry").InSchema("core")
            .OnColumn("VoucherId").Ascending().OnColumn("LineNo").Ascending().WithOptions().Unique();
        // Indexes the item name across all companies. As with ledger entries, the company has to
        // come from a join through Voucher.
        Create.Index("IX_core_VoucherInventoryEntry_StockItemName").OnTable("VoucherInventoryEntry").InSchema("core").OnColumn("StockItemName").Ascending();

        // ── BillAllocation ────────────────────────────────── _collections.BILLALLOCATIONS → BillAllocation.Item2
        Create.Table("BillAllocation").InSchema("core")
            .WithColumn("Id").AsInt64().NotNullable().PrimaryKey("PK_core_BillAllocation").Identity()
            .WithColumn("VoucherId").AsInt64().NotNullable().ForeignKey("FK_core_BillAllocation_VoucherId", "core", "Voucher", "VoucherId").OnDelete(Rule.Cascade)
            .WithColumn("LedgerName").AsString(256).NotNullable()       // .Item1
            .WithColumn("BillType").AsString(20).NotNullable()          // .Item2
            .WithColumn("BillName").AsString(256).Nullable()            // .Item3
            .WithColumn("DueDate").AsDate().Nullable()                  // .Item4
            .WithColumn("Amount").AsDecimal(19, 4).NotNullable();       // .Item5

        // Bill allocations carry no line number and no unique key, so rows are told apart only by
        // Id. This index makes finding or deleting one voucher's allocations a seek, which
        // includes the cascade delete that runs from Voucher.
        Create.Index("IX_core_BillAllocation_VoucherId").OnTable("BillAllocation").InSchema("core").OnColumn("VoucherId").Ascending();
        // Groups allocations by ledger and bill name so that all movements against one bill can be
        // read together. The index has no CompanyId, so bills with identical names in different
        // companies share keys until they are joined through Voucher.
        Create.Index("IX_core_BillAllocation_LedgerName_BillName").OnTable("BillAllocation").InSchema("core").OnColumn("LedgerName").Ascending().OnColumn("BillName").Ascending();

        // ── CostCentreAllocation ─────────────── _collections.VOUCHERCATEGORIES.COSTCENTREALLOCATIONS → .Item2/.Item5
        Create.Table("CostCentreAllocation").InSchema("core")
            .WithColumn("Id").AsInt64().NotNullable().PrimaryKey("PK_core_CostCentreAllocation").Identity()
            .WithColumn("VoucherId").AsInt64().NotNullable().ForeignKey("FK_core_CostCentreAllocation_VoucherId", "core", "Voucher", "VoucherId").OnDelete(Rule.Cascade)
            .WithColumn("LedgerName").AsString(256).NotNullable()       // .Item1
            .WithColumn("CostCategory").AsString(256).Nullable()        // .Item2
            .WithColumn("CostCentre").AsString(256).NotNullable()       // .Item5 (raw leaf string — not Item3/4)
            .WithColumn("Amount").AsDecimal(19, 4).NotNullable();       // .Item3

        // Per-voucher access for cost centre allocations, which also have no line number or unique
        // key. The cascade from Voucher deletes through this index.
        Create.Index("IX_core_CostCentreAllocation_VoucherId").OnTable("CostCentreAllocation").InSchema("core").OnColumn("VoucherId").Ascending();
        // Indexed by the raw centre name across all companies. CostCentre is NOT NULL, so every
        // allocation row must name a centre even where CostCategory is empty.
        Create.Index("IX_core_CostCentreAllocation_CostCentre").OnTable("CostCentreAllocation").InSchema("core").OnColumn("CostCentre").Ascending();

        // ── BankAllocation ────────────────── _collections.BANKALLOCATIONS (manual-bank only) → .Item2
        Create.Table("BankAllocation").InSchema("core")
            .WithColumn("Id").AsInt64().NotNullable().PrimaryKey("PK_core_BankAllocation").Identity()
            .WithColumn("VoucherId").AsInt64().NotNullable().ForeignKey("FK_core_BankAllocation_VoucherId", "core", "Voucher", "VoucherId").OnDelete(Rule.Cascade)
            .WithColumn("LedgerName").AsString(256).NotNullable()       // .Item1
            .WithColumn("TransactionType").AsString(50).Nullable()      // .Item2
            .WithColumn("InstrumentNumber").AsString(100).Nullable()    // .Item3
            .WithColumn("InstrumentDate").AsDate().Nullable()           // .Item4
            .WithColumn("BankDate").AsDate().Nullable()                 // .Item5
            .WithColumn("FavouringName").AsString(256).Nullable()       // $NAME; $NAME/$BANKERSDATE only change BATCHBANKDETAILS
            .WithColumn("Amount").AsDecimal(19, 4).NotNullable();       // .Item6

        // Per-voucher lookup and cascade path for bank allocations. No other index exists, so any
        // query by ledger or instrument number scans the table.
        Create.Index("IX_core_BankAllocation_VoucherId").OnTable("BankAllocation").InSchema("core").OnColumn("VoucherId").Ascending();

        // ── BatchAllocation ───────────────────────── _collections.BATCHALLOCATIONS → .Item2-.Item10
        Create.Table("BatchAllocation").InSchema("core")
            .WithColumn("Id").AsInt64().NotNullable().PrimaryKey("PK_core_BatchAllocation").Identity()
            .WithColumn("VoucherId").AsInt64().NotNullable().ForeignKey("FK_core_BatchAllocation_VoucherId", "core", "Voucher", "VoucherId").OnDelete(Rule.Cascade)
            .WithColumn("StockItemName").AsString(256).NotNullable()    // .Item2 (parenthesis-removing Value)
            .WithColumn("GodownName").AsString(256).Nullable()          // .Item3
            .WithColumn("DestinationGodownName").AsString(256).Nullable() // .Item4
            .WithColumn("BatchName").AsString(256).Nullable()           // .Item5
            .WithColumn("Quantity").AsDecimal(19, 4).NotNullable()      // .Item6
            .WithColumn("Amount").AsDecimal(19, 4).NotNullable()        // .Item7
            .WithColumn("MfgDate").AsDate().Nullable()                  // .Item9
            .WithColumn("ExpiryDate").AsDate().Nullable();              // .Item10

        // Per-voucher lookup and cascade path for batch allocations, which have no line number or
        // unique key.
        Create.Index("IX_core_BatchAllocation_VoucherId").OnTable("BatchAllocation").InSchema("core").OnColumn("VoucherId").Ascending();
        // Indexes the item name across all companies. Quantity and Amount are NOT NULL, so every
        // batch row needs explicit values, zero included.
        Create.Index("IX_core_BatchAllocation_StockItemName").OnTable("BatchAllocation").InSchema("core").OnColumn("StockItemName").Ascending();

        // ── VoucherTaxDetail ──────── _collections.VOUCHERTAXDETAILS + the gst-report.json preprocessor; by ROW not joined
        Create.Table("VoucherTaxDetail").InSchema("core")
            .WithColumn("Id").AsInt64().NotNullable().PrimaryKey("PK_core_VoucherTaxDetail").Identity()
            .WithColumn("VoucherId").AsInt64().NotNullable().ForeignKey("FK_core_VoucherTaxDetail_VoucherId", "core", "Voucher", "VoucherId").OnDelete(Rule.Cascade)
            .WithColumn("ItemOrLedgerName").AsString(256).Nullable()    // .Item1
            .WithColumn("Hsn").AsString(20).Nullable()                  // .Item2
            .WithColumn("TaxableValue").AsDecimal(19, 4).NotNullable()  // .Item3
            .WithColumn("IgstRate").AsDecimal(19, 6).Nullable()         // .Item4
            .WithColumn("IgstAmount").AsDecimal(19, 4).Nullable()       // .Item5
            .WithColumn("CgstRate").AsDecimal(19, 6).Nullable()         // .Item6
            .WithColumn("CgstAmount").AsDecimal(19, 4).Nullable()       // .Item7
            .WithColumn("SgstRate").AsDecimal(19, 6).Nullable()         // .Item8
            .WithColumn("SgstAmount").AsDecimal(19, 4).Nullable()       // .Item9
            .WithColumn("CessRate").AsDecimal(19, 6).Nullable()         // .Item10
            .WithColumn("CessAmount").AsDecimal(19, 4).Nullable();      // .Item11

        // Per-voucher lookup and cascade path for tax rows. TaxableValue is the only NOT NULL
        // measure, so a row may carry some or none of the IGST, CGST, SGST and cess figures.
        Create.Index("IX_core_VoucherTaxDetail_VoucherId").OnTable("VoucherTaxDetail").InSchema("core").OnColumn("VoucherId").Ascending();

        // ── EInvoiceDetail ─────── _collections.VOUCHER.EINVOICEDETAILS — flat children of the voucher; .Item1/.Item2 IRN/ACK number
        Create.Table("EInvoiceDetail").InSchema("core")
            .WithColumn("VoucherId").AsInt64().NotNullable().PrimaryKey("PK_core_EInvoiceDetail")
                .ForeignKey("FK_core_EInvoiceDetail_VoucherId", "core", "Voucher", "VoucherId").OnDelete(Rule.Cascade)
            .WithColumn("Irn").AsString(100).Nullable()         // .Item1
            .WithColumn("AckNo").AsString(50).Nullable()        // .Item2
            .WithColumn("AckDate").AsDate().Nullable()          // .Item3
            .WithColumn("EWayBillNo").AsString(50).Nullable()   // .Item4
            .WithColumn("EWayBillDate").AsDate().Nullable();    // .Item5

        // This call runs after EInvoiceDetail, whose VoucherId is both its primary key and its
        // foreign key, so a voucher has at most one e-invoice row. Being the last step of Up,
        // whatever this call creates comes after every table above and is reversed first when the
        // migration is rolled back.
        CreateItemsAndSyncLog();
    }
}
