/*
 * FluentMigrator schema step that adds a nullable text column to a staging table; rolling back
 * drops the column automatically.
 */
using FluentMigrator;

namespace Valralin.TallySync.Data.Migrations;

/// <summary>
/// Adds VoucherNumber column to stg.VoucherIds
/// </summary>
[Migration(2026_11_04_05, "Add VoucherNumber to stg.VoucherIds")]
public sealed class M0005_VoucherIdsNumber : AutoReversingMigration
{
    public override void Up()
    {
        // Nullable, so rows already in the table need no value.
        Alter.Table("VoucherIds")
            .InSchema("stg")
            .AddColumn("VoucherNumber").AsString(4000).Nullable();
    }
}
