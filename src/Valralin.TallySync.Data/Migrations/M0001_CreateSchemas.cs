using FluentMigrator;

namespace Valralin.TallySync.Data.Migrations;

/// <summary>
/// Foundation migration: the three schemas every later migration builds on. Auto-reversing
/// because creating a schema <i>is</i> safely undone by dropping it - nothing ever lives in it yet.
/// </summary>
[Migration(2026110301, "Create stg, core and ctl schemas")]
public sealed class M0001_CreateSchemas : AutoReversingMigration
{
    /// <summary>
    /// Down is derived by dropping these schemas, which SQL Server refuses once a schema holds
    /// objects.
    /// </summary>
    public override void Up()
    {
        Create.Schema("stg");
        Create.Schema("core");
        Create.Schema("ctl");
    }
}
