using FluentMigrator.Runner;
using Microsoft.Extensions.DependencyInjection;

namespace Valralin.TallySync.Data;

/// <summary>
/// Brings the sync database's schema up to date: FluentMigrator's SQL Server runner over the
/// migrations in this assembly, then the schema descriptions.
/// </summary>
public static class DatabaseMigrator
{
    /// <summary>
    /// Runs every migration the database's version table does not list yet, in version order, then
    /// writes the descriptions onto the tables (<see cref="SchemaDescriptions.Apply"/>, an upsert,
    /// so a second run changes nothing). The connection string must point at the sync database.
    /// </summary>
    public static void MigrateUp(string connectionString)
    {
        using var services = new ServiceCollection()
            .AddFluentMigratorCore()
            .ConfigureRunner(runner => runner
                .AddSqlServer()
                .WithGlobalConnectionString(connectionString)
                .ScanIn(typeof(DatabaseMigrator).Assembly).For.Migrations())
            .BuildServiceProvider(false);

        // The scope disposes the runner's connection when the migrations are done.
        using (var scope = services.CreateScope())
        {
            scope.ServiceProvider.GetRequiredService<IMigrationRunner>().MigrateUp();
        }

        SchemaDescriptions.Apply(connectionString);
    }
}
