/*
 * Implements SQL Server access over an open DbConnection: reading the schema version, listing a
 * table's columns, finding its identity column, and reading, inserting and deleting whole-table
 * row sets held as dictionaries keyed by column name. ReadTableAsync takes its column order from
 * GetColumnNamesAsync, and WriteTableAsync takes an identity column name, which
 * GetIdentityColumnAsync can supply, to decide whether IDENTITY_INSERT is needed. Every method
 * taking a table name checks it against an identifier pattern first, because the name is pasted
 * into SQL text.
 */
using System.Data.Common;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using DorleVik.Engine.Models;

namespace DorleVik.Engine;

public class SqlServerProvider : IDatabaseProvider
{
    /// <summary>
    /// Accepts only a letter or underscore followed by letters, digits or underscores, so names
    /// such as dbo.Orders or names with spaces or brackets are rejected.
    /// </summary>
    private static readonly Regex SafeTableName = new(@"^[A-Za-z_][A-Za-z0-9_]*$", RegexOptions.Compiled);

    private static void ValidateTableName(string tableName)
    {
        if (!SafeTableName.IsMatch(tableName))
            throw new ArgumentException($"Invalid table name: {tableName}");
    }

    public DbConnection CreateConnection(ConnectionInfo connectionInfo)
        => new SqlConnection(connectionInfo.BuildConnectionString());

    public async Task<int> GetDatabaseVersionAsync(DbConnection connection)
    {
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT MAX(Version) FROM DatabaseReleaseInfo";
        var result = await cmd.ExecuteScalarAsync();
        return result is int version ? version : Convert.ToInt32(result);
    }

    public async Task<List<string>> GetColumnNamesAsync(DbConnection connection, string tableName)
    {
        ValidateTableName(tableName);
        var columns = new List<string>();

        await using var cmd = connection.CreateCommand();
        // Matches on table name alone and orders by ORDINAL_POSITION, so the list follows the
        // table's column order.
        cmd.CommandText = @"
            SELECT COLUMN_NAME
            FROM INFORMATION_SCHEMA.COLUMNS
            WHERE TABLE_NAME = @tableName
            ORDER BY ORDINAL_POSITION";

        var param = cmd.CreateParameter();
        param.ParameterName = "@tableName";
        param.Value = tableName;
        cmd.Parameters.Add(param);

        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            columns.Add(reader.GetString(0));
        }

        return columns;
    }

    public async Task<string?> GetIdentityColumnAsync(DbConnection connection, string tableName, DbTransaction? txn = null)
    {
        ValidateTableName(tableName);
        await using var cmd = connection.CreateCommand();
        // The transaction has to be attached when the connection has a pending one, or SqlClient
        // refuses to run the command.
        if (txn != null)
            cmd.Transaction = txn;

        cmd.CommandText = @"
            SELECT c.name
            FROM sys.columns c
            JOIN sys.tables t ON c.object_id = t.object_id
            WHERE t.name = @tableName AND c.is_identity = 1";

        var param = cmd.CreateParameter();
        param.ParameterName = "@tableName";
        param.Value = tableName;
        cmd.Parameters.Add(param);

        var result = await cmd.ExecuteScalarAsync();
        // A table without an identity column yields no row, so ExecuteScalarAsync gives null and
        // the method returns null.
        return result as string;
    }

    public async Task<List<Dictionary<string, object?>>> ReadTableAsync(DbConnection connection, string tableName)
    {
        ValidateTableName(tableName);
        var columns = await GetColumnNamesAsync(connection, tableName);
        var rows = new List<Dictionary<string, object?>>();

        await using var cmd = connection.CreateCommand();
        cmd.CommandText = $"SELECT * FROM [{tableName}]";

        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            var row = new Dictionary<string, object?>();
            foreach (var col in columns)
            {
                // Values are read by name from the column list fetched above, and DBNull becomes
                // null so callers test only for null.
                var val = reader[col];
                row[col] = val == DBNull.Value ? null : val;
            }
            rows.Add(row);
        }

        return rows;
    }

    public async Task WriteTableAsync(DbConnection connection, string tableName,
        List<Dictionary<string, object?>> rows, string? identityColumn,
        DbTransaction? txn = null)
    {
        ValidateTableName(tableName);
        // An empty list sends no commands at all, so IDENTITY_INSERT is never toggled.
        if (rows.Count == 0) return;

        // The column set comes from the first row; every later row must contain the same keys or
        // the indexer below throws KeyNotFoundException.
        var columns = rows[0].Keys.ToList();
        // Each name is bracket-quoted with ] doubled, while values go through numbered parameters
        // @p0, @p1, ... matched by position.
        var columnList = string.Join(", ", columns.Select(c => $"[{c.Replace("]", "]]")}]"));
        var paramList = string.Join(", ", columns.Select((_, i) => $"@p{i}"));
        var sql = $"INSERT INTO [{tableName}] ({columnList}) VALUES ({paramList})";

        bool hasIdentity = !string.IsNullOrEmpty(identityColumn);

        // Lets rows supply their own values for the identity column instead of SQL Server
        // generating them.
        if (hasIdentity)
        {
            await using var idOn = connection.CreateCommand();
            if (txn != null) idOn.Transaction = txn;
            idOn.CommandText = $"SET IDENTITY_INSERT [{tableName}] ON";
            await idOn.ExecuteNonQueryAsync();
        }

        try
        {
            foreach (var row in rows)
            {
                await using var insertCmd = connection.CreateCommand();
                if (txn != null) insertCmd.Transaction = txn;
                insertCmd.CommandText = sql;

                for (int i = 0; i < columns.Count; i++)
                {
                    var param = insertCmd.CreateParameter();
                    param.ParameterName = $"@p{i}";
                    param.Value = row[columns[i]] ?? DBNull.Value;
                    insertCmd.Parameters.Add(param);
                }

                await insertCmd.ExecuteNonQueryAsync();
            }
        }
        finally
        {
            // Runs in finally so IDENTITY_INSERT is switched off even after a failed insert; SQL
            // Server allows it ON for only one table per session at a time.
            if (hasIdentity)
            {
                await using var idOff = connection.CreateCommand();
                if (txn != null) idOff.Transaction = txn;
                idOff.CommandText = $"SET IDENTITY_INSERT [{tableName}] OFF";
                await idOff.ExecuteNonQueryAsync();
            }
        }
    }

    public async Task ClearTableAsync(DbConnection connection, string tableName, DbTransaction? txn = null)
    {
        ValidateTableName(tableName);
        await using var cmd = connection.CreateCommand();
        if (txn != null) cmd.Transaction = txn;
        cmd.CommandText = $"DELETE FROM [{tableName}]";
        await cmd.ExecuteNonQueryAsync();
    }
}
