/*
 * A caller gets a DbConnection from CreateConnection and passes it to each other member; rows
 * travel as dictionaries from column name to value, and the identity lookup, write and clear take
 * an optional transaction so these steps can share one.
 */
using System.Data.Common;
using DorleVik.Engine.Models;

namespace DorleVik.Engine;

/// <summary>
/// One database dialect: connections, version, and the table copy operations used for profiles.
/// </summary>
public interface IDatabaseProvider
{
    DbConnection CreateConnection(ConnectionInfo connectionInfo);
    Task<int> GetDatabaseVersionAsync(DbConnection connection);
    Task<List<string>> GetColumnNamesAsync(DbConnection connection, string tableName);
    Task<string?> GetIdentityColumnAsync(DbConnection connection, string tableName, DbTransaction? txn = null);
    Task<List<Dictionary<string, object?>>> ReadTableAsync(DbConnection connection, string tableName);
    Task WriteTableAsync(DbConnection connection, string tableName, List<Dictionary<string, object?>> rows,
        string? identityColumn, DbTransaction? txn = null);
    Task ClearTableAsync(DbConnection connection, string tableName, DbTransaction? txn = null);
}
