/*
 * Defines a FluentMigrator migration that creates the sync control tables in the ctl schema.
 * SyncState holds one row per company, and SyncWatermark holds one row per company and entity;
 * both track progress through LastAlt and LastAlter values. SyncRun records each run, with its
 * status and row counts. SyncLog and MigrationCheckpoint hang off SyncRun by RunId, so runs must
 * be inserted before their log lines or checkpoints.
 */
using FluentMigrator;

namespace Valralin.TallySync.Data.Migrations;

/// <summary>
/// FluentMigrator applies migrations in ascending order of this version number.
/// AutoReversingMigration builds Down by undoing these Create expressions in reverse order.
/// </summary>
[Migration(2026_11_03_03, "Create control tables")]
public sealed class M0003_CreateControlTables : AutoReversingMigration
{
    public override void Up()
    {
        // CompanyId is the only key column, so each company has at most one SyncState row. Both
        // watermarks default to 0, so an inserted row that sets only CompanyId holds no recorded
        // progress.
        Create.Table("SyncState").InSchema("ctl")
            .WithColumn("CompanyId").AsInt32().NotNullable().PrimaryKey("PK_ctl_SyncState")
                .ForeignKey("FK_ctl_SyncState_CompanyId", "core", "Company", "CompanyId")
            .WithColumn("LastAltMstId").AsInt64().NotNullable().WithDefaultValue(0)
            .WithColumn("LastAltVchId").AsInt64().NotNullable().WithDefaultValue(0)
            .WithColumn("LastSyncStartedAt").AsDateTime2().Nullable()
            .WithColumn("LastSyncCompletedAt").AsDateTime2().Nullable()
            .WithColumn("LastSyncStatus").AsString(20).Nullable()
            .WithColumn("IsPaused").AsBoolean().NotNullable().WithDefaultValue(false)
            .WithColumn("PausedBy").AsString(100).Nullable()
            .WithColumn("PausedAt").AsDateTime2().Nullable()
            .WithColumn("PausedUntil").AsDateTime2().Nullable();

        // Giving the same key name to both CompanyId and Entity makes a composite key, so each
        // company gets one watermark per entity.
        Create.Table("SyncWatermark").InSchema("ctl")
            .WithColumn("CompanyId").AsInt32().NotNullable().PrimaryKey("PK_ctl_SyncWatermark")
                .ForeignKey("FK_ctl_SyncWatermark_CompanyId", "core", "Company", "CompanyId")
            .WithColumn("Entity").AsString(50).NotNullable().PrimaryKey("PK_ctl_SyncWatermark")
            .WithColumn("LastAlterId").AsInt64().NotNullable()
            .WithColumn("UpdatedAt").AsDateTime2().NotNullable().WithDefault(SystemMethods.CurrentUTCDateTime);

        // RunId is an identity, so the database assigns it. StartedAt defaults to the current UTC
        // time when the row is inserted, and each row counter starts at 0.
        Create.Table("SyncRun").InSchema("ctl")
            .WithColumn("RunId").AsInt64().NotNullable().PrimaryKey("PK_ctl_SyncRun").Identity()
            .WithColumn("CompanyId").AsInt32().NotNullable()
                .ForeignKey("FK_ctl_SyncRun_CompanyId", "core", "Company", "CompanyId")
            .WithColumn("RunType").AsString(20).NotNullable()
            .WithColumn("StartedAt").AsDateTime2().NotNullable().WithDefault(SystemMethods.CurrentUTCDateTime)
            .WithColumn("CompletedAt").AsDateTime2().Nullable()
            .WithColumn("Status").AsString(20).NotNullable()
            .WithColumn("RowsInserted").AsInt32().NotNullable().WithDefaultValue(0)
            .WithColumn("RowsUpdated").AsInt32().NotNullable().WithDefaultValue(0)
            .WithColumn("RowsDeleted").AsInt32().NotNullable().WithDefaultValue(0)
            .WithColumn("ErrorMessage").AsString(int.MaxValue).Nullable();

        // Orders each company's runs by start time, so its recent runs can be read without
        // scanning the table.
        Create.Index("IX_ctl_SyncRun_CompanyId_StartedAt")
            .OnTable("SyncRun").InSchema("ctl")
            .OnColumn("CompanyId").Ascending()
            .OnColumn("StartedAt").Ascending();

        // The cascade rule deletes a run's log lines when that run is deleted.
        Create.Table("SyncLog").InSchema("ctl")
            .WithColumn("Id").AsInt64().NotNullable().PrimaryKey("PK_ctl_SyncLog").Identity()
            .WithColumn("RunId").AsInt64().NotNullable()
                .ForeignKey("FK_ctl_SyncLog_RunId", "ctl", "SyncRun", "RunId").OnDelete(System.Data.Rule.Cascade)
            .WithColumn("LoggedAt").AsDateTime2().NotNullable().WithDefault(SystemMethods.CurrentUTCDateTime)
            .WithColumn("Level").AsString(10).NotNullable()
            .WithColumn("Entity").AsString(50).Nullable()
            .WithColumn("Message").AsString(int.MaxValue).NotNullable();

        // Lets all log lines of one run be fetched by RunId.
        Create.Index("IX_ctl_SyncLog_RunId")
            .OnTable("SyncLog").InSchema("ctl")
            .OnColumn("RunId").Ascending();

        // Each row covers one batch of vouchers between BatchFrom and BatchTo inclusive. Its
        // foreign key to SyncRun sets no cascade rule, unlike SyncLog's.
        Create.Table("MigrationCheckpoint").InSchema("ctl")
            .WithColumn("Id").AsInt64().NotNullable().PrimaryKey("PK_ctl_MigrationCheckpoint").Identity()
            .WithColumn("CompanyId").AsInt32().NotNullable()
                .ForeignKey("FK_ctl_MigrationCheckpoint_CompanyId", "core", "Company", "CompanyId")
            .WithColumn("RunId").AsInt64().NotNullable()
                .ForeignKey("FK_ctl_MigrationCheckpoint_RunId", "ctl", "SyncRun", "RunId")
            .WithColumn("BatchFrom").AsDate().NotNullable()
            .WithColumn("BatchTo").AsDate().NotNullable()
            .WithColumn("VoucherCount").AsInt32().NotNullable()
            .WithColumn("Status").AsString(20).NotNullable()
            .WithColumn("CompletedAt").AsDateTime2().Nullable();

        // Supports finding a company's checkpoints for a given run.
        Create.Index("IX_ctl_MigrationCheckpoint_CompanyId_RunId")
            .OnTable("MigrationCheckpoint").InSchema("ctl")
            .OnColumn("CompanyId").Ascending()
            .OnColumn("RunId").Ascending();
    }
}
