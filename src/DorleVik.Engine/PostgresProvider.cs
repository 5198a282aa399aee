/*
 * Implements IDatabaseProvider for PostgreSQL through Npgsql. It reads a table's column names, its
 * serial column and its rows, and writes rows back with one INSERT per row before moving the
 * serial sequence past the inserted keys. Table names must pass SafeTableName before they are put
 * into SQL inside double quotes, while column names are quoted by QuoteIdentifier. The identity,
 * write and clear methods run inside the caller's transaction when one is given.
 */
using System.Data.Common;
using System.Text.RegularExpressions;
using Npgsql;

namespace DorleVik.Engine;

public class PostgresProvider : IDatabaseProvider
{
    /// <summary>
    /// Allows only letters, digits and underscores, not starting with a digit, so a table name
    /// cannot close the double quotes it is placed in.
    /// </summary>
    private static readonly Regex SafeTableName = new(@"^[A-Za-z_][A-Za-z0-9_]*$", RegexOptions.Compiled);

    private static void ValidateTableName(string tableName)
    {
        if (!SafeTableName.IsMatch(tableName))
            throw new ArgumentException("Invalid table name: " + tableName);
    }

    /// <summary>
    /// Doubles any embedded double quote, so a column named a"b becomes "a""b".
    /// </summary>
    private static string QuoteIdentifier(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

    public DbConnection CreateConnection(Models.ConnectionInfo connectionInfo)
        => new NpgsqlConnection(connectionInfo.BuildConnectionString());

    public async Task<int> GetDatabaseVersionAsync(DbConnection connection)
    {
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT MAX(\"Version\") FROM \"DatabaseReleaseInfo\"";
        var result = await cmd.ExecuteScalarAsync();
        // MAX of an integer column comes back boxed as int; any other result goes through
        // Convert.ToInt32.
        return result is int i ? i : Convert.ToInt32(result);
    }

    public async Task<List<string>> GetColumnNamesAsync(DbConnection connection, string tableName)
    {
        ValidateTableName(tableName);
        var columns = new List<string>();
        await using var cmd = connection.CreateCommand();
        // Column order follows ordinal_position, and ReadTableAsync uses this order for each row's
        // keys.
        cmd.CommandText = @"
            SELECT column_name
            FROM information_schema.columns
            WHERE table_name = @tableName
            ORDER BY ordinal_position";
        var param = cmd.CreateParameter();
        param.ParameterName = "@tableName";
        param.Value = tableName;
        cmd.Parameters.Add(param);

        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            columns.Add(reader.GetString(0));

        return columns;
    }

    public async Task<string?> GetIdentityColumnAsync(DbConnection connection, string tableName, DbTransaction? txn = null)
    {
        ValidateTableName(tableName);
        await using var cmd = connection.CreateCommand();
        if (txn != null) cmd.Transaction = txn;
        // A column whose default starts with nextval is a serial column. ExecuteScalar returns the
        // first such name, and the as-cast gives null when no row is found.
        cmd.CommandText = @"
            SELECT column_name
            FROM information_schema.columns
            WHERE table_name = @tableName
              AND column_default LIKE 'nextval%'";
        var param = cmd.CreateParameter();
        param.ParameterName = "@tableName";
        param.Value = tableName;
        cmd.Parameters.Add(param);

        var result = await cmd.ExecuteScalarAsync();
        return result as string;
    }

    public async Task<List<Dictionary<string, object?>>> ReadTableAsync(DbConnection connection, string tableName)
    {
        ValidateTableName(tableName);
        // The column list is read in full, and its reader disposed, before the SELECT opens a
        // second reader on the same connection.
        var columns = await GetColumnNamesAsync(connection, tableName);
        var rows = new List<Dictionary<string, object?>>();

        await using var cmd = connection.CreateCommand();
        cmd.CommandText = $"SELECT * FROM \"{tableName}\"";
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            var row = new Dictionary<string, object?>();
            foreach (var col in columns)
            {
                var value = reader[col];
                // DBNull is turned into null, so callers only need to test for null.
                row[col] = value == DBNull.Value ? null : value;
            }
            rows.Add(row);
        }

        return rows;
    }

    public async Task WriteTableAsync(
        DbConnection connection,
        string tableName,
        List<Dictionary<string, object?>> rows,
        string? identityColumn,
        DbTransaction? txn = null)
    {
        ValidateTableName(tableName);
        if (rows.Count == 0) return;

        // The first row's keys fix the column list, so every row must carry those same keys or the
        // lookup below throws KeyNotFoundException. An empty list returns before any work is done,
        // including the sequence reset.
        var columns = rows[0].Keys.ToList();
        var columnList = string.Join(", ", columns.Select(QuoteIdentifier));
        // Parameters are named by position, so three columns give @p0, @p1 and @p2.
        var paramList = string.Join(", ", columns.Select((_, i) => $"@p{i}"));
        var insertSql = $"INSERT INTO \"{tableName}\" ({columnList}) VALUES ({paramList})";

        foreach (var row in rows)
        {
            await using var cmd = connection.CreateCommand();
            if (txn != null) cmd.Transaction = txn;
            cmd.CommandText = insertSql;
            for (var i = 0; i < columns.Count; i++)
            {
                var param = cmd.CreateParameter();
                param.ParameterName = $"@p{i}";
                // A null value is sent as DBNull.Value so that it is inserted as SQL NULL.
                param.Value = row[columns[i]] ?? DBNull.Value;
                cmd.Parameters.Add(param);
            }
            await cmd.ExecuteNonQueryAsync();
        }

        if (!string.IsNullOrEmpty(identityColumn))
        {
            await using var cmd = connection.CreateCommand();
            if (txn != null) cmd.Transaction = txn;
            var identityLiteral = identityColumn.Replace("'", "''");
            // Rows inserted with explicit keys do not advance the sequence, so setval moves it to
            // the current maximum: with keys 1 to 50 present, the next nextval yields 51. COALESCE
            // covers an empty table, and the table name is double-quoted inside the literal so
            // pg_get_serial_sequence keeps its case.
            cmd.CommandText = $"SELECT setval(pg_get_serial_sequence('\"{tableName}\"', '{identityLiteral}'), (SELECT COALESCE(MAX({QuoteIdentifier(identityColumn)}), 1) FROM \"{tableName}\"))";
            await cmd.ExecuteNonQueryAsync();
        }
    }

    public async Task ClearTableAsync(DbConnection connection, string tableName, DbTransaction? txn = null)
    {
        ValidateTableName(tableName);
        await using var cmd = connection.CreateCommand();
        if (txn != null) cmd.Transaction = txn;
        // Deletes every row but leaves the serial sequence where it was.
        cmd.CommandText = $"DELETE FROM \"{tableName}\"";
        await cmd.ExecuteNonQueryAsync();
    }
}
