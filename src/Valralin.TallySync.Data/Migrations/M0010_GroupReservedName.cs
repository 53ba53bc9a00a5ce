using FluentMigrator;

namespace Valralin.TallySync.Data.Migrations;

/// <summary>
/// Predefined COA qrupunun əsl adı.
/// Hem prod, hem də <c>stg.</c> tabloları üçün operativ sütun əlavə olunur.
/// </summary>
[Migration(2026110610L, "Reserved name of predefined groups")]
public sealed class M0010_GroupReservedName : AutoReversingMigration
{
    /// <summary>
    /// Staging allows 4000 characters but core only 256, so longer staged values cannot be copied
    /// into core unchanged.
    /// </summary>
    public override void Up()
    {
        // Prod cədvəli
        Alter.Table("AccountGroup").InSchema("core")
            .AddColumn("ReservedName").AsString(256).Nullable();

        // Staging
        Alter.Table("AccountGroup").InSchema("stg")
            .AddColumn("ReservedName").AsString(4000).Nullable();
    }
}
