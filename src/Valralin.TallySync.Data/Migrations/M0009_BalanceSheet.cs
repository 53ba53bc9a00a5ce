/*
 * Creates the core.BalanceSheet table, which holds balance sheet lines per company and reporting
 * period, plus two indexes over it. Because the class derives from AutoReversingMigration,
 * FluentMigrator builds the rollback from Up, dropping the indexes and the table.
 */
using FluentMigrator;

namespace Valralin.TallySync.Data.Migrations;

/// <summary>
/// Tarazaya bənzər Balance Sheet snapshot tabloları.
/// </summary>
[Migration(2026110609L, "Balance sheet snapshot table")]
public sealed class M0009_BalanceSheet : AutoReversingMigration
{
    public override void Up()
    {
        // Amounts are decimal(19,4). SyncedAt is filled with the current UTC time when an insert
        // leaves it out.
        Create.Table("BalanceSheet").InSchema("core")
            .WithColumn("Id").AsInt64().NotNullable().Identity().PrimaryKey("PK_core_BalanceSheet")
            .WithColumn("CompanyId").AsInt32().NotNullable()
                .ForeignKey("FK_core_BalanceSheet_CompanyId", "core", "Company", "CompanyId")
            .WithColumn("PeriodFrom").AsDate().NotNullable()
            .WithColumn("PeriodTo").AsDate().NotNullable()
            .WithColumn("LineNo").AsInt32().NotNullable()
            .WithColumn("Name").AsString(256).NotNullable()
            .WithColumn("LineType").AsString(20).NotNullable()
            .WithColumn("Side").AsString(20).NotNullable()
            .WithColumn("ParentName").AsString(256).Nullable()
            .WithColumn("IsTopLevel").AsBoolean().NotNullable().WithDefaultValue(false)
            .WithColumn("SideAmount").AsDecimal(19, 4).NotNullable()
            .WithColumn("Balance").AsDecimal(19, 4).NotNullable()
            .WithColumn("SyncedAt").AsDateTime2().NotNullable()
                .WithDefault(SystemMethods.CurrentUTCDateTime);

        // Allows one row per line number within a company and period, so inserting the same LineNo
        // twice for the same company, PeriodFrom and PeriodTo fails.
        Create.Index("UX_core_BalanceSheet_CompanyId_PeriodFrom_PeriodTo_LineNo")
            .OnTable("BalanceSheet").InSchema("core")
            .OnColumn("CompanyId").Ascending()
            .OnColumn("PeriodFrom").Ascending()
            .OnColumn("PeriodTo").Ascending()
            .OnColumn("LineNo").Ascending()
            .WithOptions().Unique();

        // Not unique, so the same name may appear on several rows, for example across different
        // periods.
        Create.Index("IX_core_BalanceSheet_CompanyId_Name")
            .OnTable("BalanceSheet").InSchema("core")
            .OnColumn("CompanyId").Ascending()
            .OnColumn("Name").Ascending();
    }
}
