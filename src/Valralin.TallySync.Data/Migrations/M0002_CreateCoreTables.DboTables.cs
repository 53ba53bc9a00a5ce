/*
 * Builds the dbo.Items and dbo.SyncLog tables and their indexes from raw SQL, and overrides how
 * Down is generated so that rollback still works. Up's expressions are collected, the SQL
 * statements are removed, the rest are reversed, and one explicit drop statement is placed first.
 * The four SQL batches run in a set order because SyncLog's foreign key needs Items to exist.
 */
using FluentMigrator;
using FluentMigrator.Builders.Execute;
using FluentMigrator.Expressions;
using FluentMigrator.Infrastructure;

namespace Valralin.TallySync.Data.Migrations;

/// <summary>
/// The rest of migration 2026110302: dbo.Items and dbo.SyncLog, created at the end of its Up.
/// Raw SQL cannot be reversed automatically, so a rollback drops these two tables first.
/// </summary>
public sealed partial class M0002_CreateCoreTables
{
    // AutoReversingMigration offers no Execute of its own.
    private IExecuteExpressionRoot Execute => IfDatabase(_ => true).Execute;

    /// <summary>Down as AutoReversingMigration builds it, the Create calls undone in reverse order, with the raw
    /// SQL undone by dropping dbo.SyncLog and dbo.Items (their indexes go with them) before the rest.</summary>
    public override void GetDownExpressions(IMigrationContext context)
    {
        // Running Up against the context fills context.Expressions with what Up would apply, which
        // is the list reversed below.
        GetUpExpressions(context);
        // SQL statements are filtered out before Reverse is called on each expression, and the
        // order is flipped so the last created object is removed first; for example, create A,
        // create B, then the SQL becomes the drop, delete B, delete A. SyncLog is dropped before
        // Items because its foreign key references Items.
        context.Expressions = context.Expressions.Where(e => e is not ExecuteSqlStatementExpression).Select(e => e.Reverse()).Reverse()
            .Prepend(new ExecuteSqlStatementExpression { SqlStatement = "DROP TABLE dbo.SyncLog;\nDROP TABLE dbo.Items;" }).ToList();
    }

    private void CreateItemsAndSyncLog()
    {
        // Quantity must be above zero, so a row with zero fails the check; SyncStatus defaults to
        // PENDING and is limited to four values.
        Execute.Sql(
            """
            CREATE TABLE dbo.Items (
                Id              UNIQUEIDENTIFIER   NOT NULL
                    CONSTRAINT PK_Items PRIMARY KEY DEFAULT NEWSEQUENTIALID(),
                StockItem       NVARCHAR(30)       NOT NULL,
                ItemName        NVARCHAR(200)      NOT NULL,
                Unit            NVARCHAR(10)       NOT NULL,
                Quantity        INT                NOT NULL,
                Rate            DECIMAL(18,2)      NOT NULL,
                CreatedAt       DATETIMEOFFSET     NOT NULL CONSTRAINT DK_Items_CreatedAt DEFAULT SYSDATETIMEOFFSET(),
                UpdatedAt       DATETIMEOFFSET     NOT NULL CONSTRAINT DK_Items_UpdatedAt DEFAULT SYSDATETIMEOFFSET(),
                DeletedAt       DATETIMEOFFSET     NULL,
                SyncStatus      NVARCHAR(20)       NOT NULL CONSTRAINT DK_Items_SyncStatus DEFAULT 'PENDING',
                TallyAlterId    INT                NULL,
                TallyGuid       NVARCHAR(100)      NULL,

                CONSTRAINT CK_Items_SyncStatus CHECK (SyncStatus IN ('PENDING','SYNCED','ERROR','SKIPPED')),
                CONSTRAINT CK_Items_Quantity    CHECK (Quantity > 0)
            );
            """);

        // The filter makes StockItem unique only among rows with no DeletedAt, so a soft-deleted
        // code can be inserted again.
        Execute.Sql(
            """
            CREATE UNIQUE INDEX UX_Items_StockItem_Active
                ON dbo.Items (StockItem)
                WHERE DeletedAt IS NULL;

            CREATE INDEX IX_Items_SyncStatus_Updated
                ON dbo.Items (SyncStatus, UpdatedAt);
            """);

        // This batch must follow the Items batch, since ItemId references dbo.Items(Id).
        Execute.Sql(
            """
            CREATE TABLE dbo.SyncLog (
                Id                  UNIQUEIDENTIFIER  NOT NULL
                    CONSTRAINT PK_SyncLog PRIMARY KEY DEFAULT NEWSEQUENTIALID(),
                ItemId              UNIQUEIDENTIFIER  NOT NULL
                    CONSTRAINT FK_SyncLog_Item REFERENCES dbo.Items(Id),
                StartedAt           DATETIMEOFFSET    NOT NULL,
                FinishedAt          DATETIMEOFFSET    NULL,
                Success             BIT               NULL,
                TallyResponseCode   INT               NULL,
                Error               NVARCHAR(MAX)     NULL,
                TallyReceivedXml    NVARCHAR(MAX)     NULL
            );
            """);

        Execute.Sql(
            """
            CREATE INDEX IX_SyncLog_ItemId_StartedAt
                ON dbo.SyncLog (ItemId, StartedAt DESC);
            """);
    }
}
