using System.Data;
using Microsoft.Data.SqlClient;

namespace Valralin.TallySync.Data;

/// <summary>
/// Bulk-loads raw TSV rows into a stg.* table with SqlBulkCopy (every column nullable,
/// every value kept as text - the project constraint that no data is ever lost).
/// </summary>
public static class StagingWriter
{
    /// <summary>
    /// Appends <paramref name="rows"/> into stg.[<paramref name="table"/>], keeping raw headers,
    /// and stamping every row with the owning load batch. Lineage (<c>_RowNo</c>) continues
    /// from <paramref name="firstRowNo"/> so the rows already staged for that batch are not
    /// collided with - StagingLoader streams in chunks and must not restart the counter.
    /// </summary>
    public static async Task<int> BulkLoadAsync(
        SqlConnection connection,
        string table,
        IReadOnlyList<string> headers,
        IReadOnlyList<string[]> rows,
        long loadBatchId,
        CancellationToken ct = default,
        int firstRowNo = 1)
    {
        // An empty chunk opens no bulk copy and reports zero rows.
        if (rows.Count == 0)
        {
            return 0;
        }

        using DataTable data = new();
        data.Columns.Add("LoadBatchId", typeof(long));
        data.Columns.Add("RowNo", typeof(int));
        foreach (string header in headers)
        {
            data.Columns.Add(header, typeof(string));
        }

        // Starts one below firstRowNo because the pre-increment runs before the first write;
        // firstRowNo 5001 numbers a 3-row chunk 5001 to 5003.
        int rowNo = firstRowNo - 1;
        foreach (string[] row in rows)
        {
            DataRow dataRow = data.NewRow();
            // Stamp columns sit at 0 and 1; header values start at index 2.
            dataRow[0] = loadBatchId;
            dataRow[1] = ++rowNo;
            for (int i = 0; i < headers.Count; i++)
            {
                // Short rows are padded with empty text, not null; fields beyond the header count
                // are dropped.
                dataRow[i + 2] = i < row.Length ? row[i] : string.Empty;
            }

            data.Rows.Add(dataRow);
        }

        using SqlBulkCopy bulk = new(connection)
        {
            DestinationTableName = $"stg.[{table?.Replace("]", "]]")}]",
            BulkCopyTimeout = 600,
            BatchSize = 5000
        };
        foreach (DataColumn column in data.Columns)
        {
            // Explicit mapping: by position, SQL Server's auto identity column (stg StagingId)
            // would otherwise receive LoadBatchId - an IDENTITY column does not match by name.
            bulk.ColumnMappings.Add(column.ColumnName, column.ColumnName);
        }

        await bulk.WriteToServerAsync(data, ct);
        // Reports the rows handed in, not a count read back from the server.
        return rows.Count;
    }

    /// <summary>Removes every stg row of a load batch - a re-import starts that batch clean.</summary>
    public static async Task ClearAsync(SqlConnection connection, IEnumerable<string> tables, long loadBatchId, CancellationToken ct = default)
    {
        foreach (string table in tables)
        {
            // Doubling ']' keeps the table name inside its brackets.
            await using SqlCommand command = new($"DELETE FROM stg.[{table?.Replace("]", "]]")}] WHERE LoadBatchId = @LoadBatchId", connection)
            {
                CommandTimeout = 600
            };
            command.Parameters.AddWithValue("@LoadBatchId", loadBatchId);
            await command.ExecuteNonQueryAsync(ct);
        }
    }
}
