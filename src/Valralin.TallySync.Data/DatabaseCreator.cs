using Microsoft.Data.SqlClient;

namespace Valralin.TallySync.Data;

/// <summary>
/// Creates the sync database on its server the first time, so that the migrations have a
/// database to run in. The login needs the dbcreator role for that.
/// </summary>
public static class DatabaseCreator
{
    /// <summary>
    /// Logs in on master with the server and login of <paramref name="connectionString"/> and
    /// creates its database when DB_ID says it is missing. An existing database is left as it is.
    /// </summary>
    public static async Task EnsureDatabaseAsync(string connectionString, CancellationToken ct)
    {
        var target = new SqlConnectionStringBuilder(connectionString);
        var onMaster = new SqlConnectionStringBuilder(connectionString) { InitialCatalog = "master" };
        await using var connection = new SqlConnection(onMaster.ConnectionString);
        await connection.OpenAsync(ct);

        await using (var check = new SqlCommand("SELECT DB_ID(@Db);", connection))
        {
            check.Parameters.AddWithValue("@Db", target.InitialCatalog);
            // DB_ID returns NULL for a database that does not exist, which arrives here as DBNull.
            var dbId = await check.ExecuteScalarAsync(ct);
            if (dbId is not null && dbId != DBNull.Value)
            {
                return;
            }
        }

        // CREATE DATABASE takes no parameter for the name, so the name goes in as a bracketed
        // identifier with any ']' doubled. Creating a database can take a while on a busy server.
        var name = new SqlCommandBuilder().QuoteIdentifier(target.InitialCatalog);
        await using var create = new SqlCommand($"CREATE DATABASE {name};", connection) { CommandTimeout = 600 };
        await create.ExecuteNonQueryAsync(ct);
    }
}
