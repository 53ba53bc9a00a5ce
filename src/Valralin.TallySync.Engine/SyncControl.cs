/*
 * Reads and writes per-company sync control data in SQL Server: the pause flag and its stamps, the
 * last sync status text, and the run history in ctl.SyncRun. Every method opens its own connection
 * from the given connection string and runs one statement, so calls share no state and can happen
 * in any order. Companies are matched by name for reading and pausing, and by CompanyId for status
 * and run queries. Dates read back are marked as UTC because the reader returns them with an
 * unspecified kind.
 */
using Microsoft.Data.SqlClient;

namespace Valralin.TallySync.Engine;

/// <summary>The pause switch ("is sync paused") — one <c>ctl.SyncState</c> row per company.</summary>
public static class SyncControl
{
    public static async Task<CompanyControl?> ReadAsync(
        string connectionString, string companyName, CancellationToken ct = default)
    {
        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync(ct);
        await using var cmd = new SqlCommand("""
            SELECT c.CompanyId, s.IsPaused, s.PausedUntil, s.PausedBy, s.LastSyncStatus
            FROM core.Company c
            JOIN ctl.SyncState s ON s.CompanyId = c.CompanyId
            WHERE c.[Name] = @Name;
            """, connection);
        cmd.Parameters.AddWithValue("@Name", companyName);
        // The inner join means a company without a ctl.SyncState row reads the same as an unknown
        // name.
        await using var r = await cmd.ExecuteReaderAsync(ct);
        // No matching row gives null rather than an exception.
        if (!await r.ReadAsync(ct)) return null;
        return new CompanyControl(
            r.GetInt32(0),
            r.GetBoolean(1),
            r.IsDBNull(2) ? null : DateTime.SpecifyKind(r.GetDateTime(2), DateTimeKind.Utc),
            r.IsDBNull(3) ? null : r.GetString(3),
            r.IsDBNull(4) ? null : r.GetString(4));
    }

    /// <summary>Pausing stamps who, when and the optional auto-resume; resuming clears the stamps.</summary>
    public static async Task<bool> SetPausedAsync(
        string connectionString, string companyName, bool paused,
        string? pausedBy, DateTime? pausedUntilUtc, CancellationToken ct = default)
    {
        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync(ct);
        // When @Paused is 0, the CASE expressions without an ELSE give NULL, which clears
        // PausedBy, PausedAt and PausedUntil. The status becomes 'Resumed' only if it was
        // 'Paused', and any other status is kept. Pausing overwrites the status with 'Paused'.
        await using var cmd = new SqlCommand("""
            UPDATE s SET
                IsPaused = @Paused,
                PausedBy = CASE WHEN @Paused = 1 THEN @By END,
                PausedAt = CASE WHEN @Paused = 1 THEN SYSUTCDATETIME() END,
                PausedUntil = CASE WHEN @Paused = 1 THEN @Until END,
                LastSyncStatus = CASE WHEN @Paused = 1 THEN N'Paused'
                                      WHEN s.LastSyncStatus = N'Paused' THEN N'Resumed'
                                      ELSE s.LastSyncStatus END
            FROM ctl.SyncState s
            JOIN core.Company c ON c.CompanyId = s.CompanyId
            WHERE c.[Name] = @Name;
            """, connection);
        cmd.Parameters.AddWithValue("@Name", companyName);
        cmd.Parameters.AddWithValue("@Paused", paused);
        cmd.Parameters.AddWithValue("@By", (object?)pausedBy ?? DBNull.Value);
        // The type is set explicitly so that both a null and a real date bind as datetime2, with
        // no type taken from the value.
        cmd.Parameters.Add("@Until", System.Data.SqlDbType.DateTime2).Value =
            (object?)pausedUntilUtc ?? DBNull.Value;
        // False means no row matched, either because the name is unknown or because the company
        // has no SyncState row.
        return await cmd.ExecuteNonQueryAsync(ct) > 0;
    }

    /// <summary>Skips the write when the value is unchanged so a quiet poll cadence writes nothing.</summary>
    public static async Task SetStatusAsync(
        string connectionString, int companyId, string status, CancellationToken ct = default)
    {
        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync(ct);
        // ISNULL makes a NULL stored status count as different from any non-empty status, so the
        // first status is written. Repeating the current status updates zero rows.
        await using var cmd = new SqlCommand(
            "UPDATE ctl.SyncState SET LastSyncStatus = @Status WHERE CompanyId = @CompanyId AND ISNULL(LastSyncStatus, N'') <> @Status;",
            connection);
        cmd.Parameters.AddWithValue("@CompanyId", companyId);
        cmd.Parameters.AddWithValue("@Status", status);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>The newest runs.</summary>
    public static async Task<IReadOnlyList<RunInfo>> RecentRunsAsync(
        string connectionString, int companyId, int top, CancellationToken ct = default)
    {
        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync(ct);
        // TOP (@Top) with ORDER BY RunId DESC returns the highest RunIds first, up to top rows.
        await using var cmd = new SqlCommand("""
            SELECT TOP (@Top) RunId, RunType, StartedAt, CompletedAt, Status, RowsInserted, RowsUpdated, RowsDeleted, ErrorMessage
            FROM ctl.SyncRun
            WHERE CompanyId = @CompanyId
            ORDER BY RunId DESC;
            """, connection);
        cmd.Parameters.AddWithValue("@Top", top);
        cmd.Parameters.AddWithValue("@CompanyId", companyId);
        var runs = new List<RunInfo>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
            runs.Add(new RunInfo(
                r.GetInt64(0), r.GetString(1), DateTime.SpecifyKind(r.GetDateTime(2), DateTimeKind.Utc),
                r.IsDBNull(3) ? null : DateTime.SpecifyKind(r.GetDateTime(3), DateTimeKind.Utc),
                r.GetString(4), r.GetInt32(5), r.GetInt32(6), r.GetInt32(7),
                r.IsDBNull(8) ? null : r.GetString(8)));
        // The list is empty when the company has no runs.
        return runs;
    }

    /// <summary>Start of the last succeeded run of the given types.</summary>
    public static async Task<DateTime?> LastSucceededRunAsync(
        string connectionString, int companyId, IReadOnlyList<string> runTypes,
        CancellationToken ct = default)
    {
        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync(ct);
        // Builds one placeholder per run type. For example, ["Full", "Incremental"] gives
        // "@T0,@T1", and the loop below binds each value to the matching name, so the values never
        // go into the SQL text.
        var types = string.Join(",", runTypes.Select((_, i) => $"@T{i}"));
        await using var cmd = new SqlCommand(
            "SELECT MAX(StartedAt) FROM ctl.SyncRun " +
            "WHERE CompanyId = @CompanyId AND Status = N'Succeeded' " +
            $"AND RunType IN ({types});", connection);
        cmd.Parameters.AddWithValue("@CompanyId", companyId);
        for (var i = 0; i < runTypes.Count; i++)
            cmd.Parameters.AddWithValue($"@T{i}", runTypes[i]);
        // MAX over no matching rows returns NULL, which arrives as DBNull and fails the DateTime
        // pattern, so the method returns null.
        return await cmd.ExecuteScalarAsync(ct) is DateTime last
            ? DateTime.SpecifyKind(last, DateTimeKind.Utc) : null;
    }
}
