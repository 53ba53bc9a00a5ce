/*
 * FluentMigrator step that adds the same nullable currency column to both the core and staging
 * ledger tables; rolling back drops both automatically.
 */
using FluentMigrator;

namespace Valralin.TallySync.Data.Migrations;

/// <summary>
/// Adds CurrencyName columns to core.Ledger and stg.Ledger
/// </summary>
[Migration(2026_11_04_06, "Add CurrencyName to core.Ledger and stg.Ledger")]
public sealed class M0006_LedgerCurrency : AutoReversingMigration
{
    public override void Up()
    {
        // The core column is capped at 20 characters, so longer names cannot be stored here.
        Alter.Table("Ledger")
            .InSchema("core")
            .AddColumn("CurrencyName").AsString(20).Nullable();

        // Staging allows 4000 characters, the same width as the staging voucher column.
        Alter.Table("Ledger")
            .InSchema("stg")
            .AddColumn("CurrencyName").AsString(4000).Nullable();
    }
}
