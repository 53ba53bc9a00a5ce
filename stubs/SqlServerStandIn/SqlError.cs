// SQL Server stand-in over PostgreSQL, for development and tests only: errors with the numbers SQL
// Server gives.
using Npgsql;

namespace SqlServerStandIn;

/// <summary>An error as SQL Server reports it: number, state, severity and text.</summary>
public sealed class SqlError : Exception
{
    public int Number { get; }
    public byte State { get; }
    public byte Class { get; }

    public SqlError(int number, string message, byte state = 1, byte @class = 16) : base(message)
    {
        Number = number;
        State = state;
        Class = @class;
    }

    /// <summary>
    /// Syntax errors get severity 16 here, while SQL Server reports error 102 at severity 15, as
    /// the 42601 mapping in From does.
    /// </summary>
    public static SqlError Syntax(string near) => new(102, $"Incorrect syntax near '{near}'.");
    public static SqlError Unsupported(string what) => new(40000, $"The SQL Server stand-in does not support {what}.");
    public static SqlError MustDeclare(string name) => new(137, $"Must declare the scalar variable \"{name}\".", 2, 15);

    /// <summary>PostgreSQL's error as the SQL Server error a caller would see for the same fault.</summary>
    public static SqlError From(PostgresException e)
    {
        string table = e.TableName ?? "";
        string obj = string.IsNullOrEmpty(e.SchemaName) ? table : e.SchemaName + "." + table;
        // Several mapped errors carry PostgreSQL's message text rather than SQL Server's wording.
        // Any state not listed becomes error 50000 with the PostgreSQL code appended, where SQL
        // Server would give its own specific number.
        return e.SqlState switch
        {
            "23505" => e.ConstraintName?.StartsWith("pk_", StringComparison.OrdinalIgnoreCase) == true || e.ConstraintName?.EndsWith("_pkey", StringComparison.Ordinal) == true
                ? new SqlError(2627, $"Violation of PRIMARY KEY constraint '{e.ConstraintName}'. Cannot insert duplicate key in object '{obj}'. {e.Detail}", 1, 14)
                : new SqlError(2601, $"Cannot insert duplicate key row in object '{obj}' with unique index '{e.ConstraintName}'. {e.Detail}", 1, 14),
            "23503" => new SqlError(547, $"The statement conflicted with the FOREIGN KEY constraint \"{e.ConstraintName}\". The conflict occurred in table \"{obj}\".", 0),
            "23502" => new SqlError(515, $"Cannot insert the value NULL into column '{e.ColumnName}', table '{obj}'; column does not allow nulls. INSERT fails.", 2),
            "23514" => new SqlError(547, $"The statement conflicted with the CHECK constraint \"{e.ConstraintName}\". The conflict occurred in table \"{obj}\".", 0),
            "22001" => new SqlError(2628, $"String or binary data would be truncated in table '{obj}'. {e.MessageText}", 1),
            "22003" => new SqlError(8115, $"Arithmetic overflow error converting expression to data type. {e.MessageText}", 2),
            "22012" => new SqlError(8134, "Divide by zero error encountered.", 1),
            "22P02" or "22007" or "22008" => new SqlError(245, $"Conversion failed: {e.MessageText}", 1),
            "42P01" => new SqlError(208, $"Invalid object name: {e.MessageText}", 1),
            "42703" => new SqlError(207, $"Invalid column name: {e.MessageText}", 1),
            "42P07" or "42P06" or "42710" => new SqlError(2714, $"There is already an object named in the database: {e.MessageText}", 6),
            "42P04" => new SqlError(1801, $"Database already exists: {e.MessageText}", 3),
            "3D000" => new SqlError(911, $"Database does not exist: {e.MessageText}", 1),
            "40P01" => new SqlError(1205, "Transaction was deadlocked on lock resources with another process and has been chosen as the deadlock victim. Rerun the transaction.", 51, 13),
            "57014" => new SqlError(3617, "The query was cancelled.", 1, 25),
            "42601" => new SqlError(102, $"Incorrect syntax: {e.MessageText}", 1, 15),
            "21000" => new SqlError(8672, $"The MERGE statement attempted to UPDATE or DELETE the same row more than once. {e.MessageText}", 1),
            _ => new SqlError(50000, $"{e.MessageText} (PostgreSQL {e.SqlState})", 1),
        };
    }
}
