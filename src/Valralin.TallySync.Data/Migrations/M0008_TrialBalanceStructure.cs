using FluentMigrator;

namespace Valralin.TallySync.Data.Migrations;

/// <summary>
/// Trial balance — parent adı və yuxarı səviyyə bayrağı üçün sütunlar.
/// </summary>
[Migration(2026110508L, "Trial balance parent and top-level flag")]
public sealed class M0008_TrialBalanceStructure : AutoReversingMigration
{
    public override void Up()
    {
        // Nullable, so rows already in the table need no parent name when the column is added.
        Alter.Table("TrialBalance").InSchema("core")
            .AddColumn("ParentName").AsString(256).Nullable();

        // The false default lets this non-null column be added to a populated table; existing rows
        // read as not top-level.
        Alter.Table("TrialBalance").InSchema("core")
            .AddColumn("IsTopLevel").AsBoolean().NotNullable().WithDefaultValue(false);
    }
}
