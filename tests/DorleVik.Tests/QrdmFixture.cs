/*
 * Gives the "qrdm" test collection one database. It uses the QRDM_CONNECTION variable when that is
 * non-empty, and otherwise the last output line of stubs/qrdm/start.sh. Npgsql's builder splits
 * the connection string into the ConnectionInfo that Provider uses to open connections. The static
 * helpers count rows or run SQL on a connection the caller owns.
 */
using System.Data.Common;
using System.Diagnostics;
using DorleVik.Engine;
using DorleVik.Engine.Models;
using Npgsql;
using Xunit;

namespace DorleVik.Tests;

/// <summary>
/// xUnit creates one QrdmFixture for all classes tagged [Collection("qrdm")].
/// </summary>
[CollectionDefinition("qrdm")]
public class QrdmCollection : ICollectionFixture<QrdmFixture>;

/// <summary>
/// The PostgreSQL stand-in of QRDM: QRDM_CONNECTION when set (as .ci/run sets it), else a server
/// started by stubs/qrdm/start.sh.
/// </summary>
public class QrdmFixture
{
    public static readonly string RepoRoot = FindRepoRoot();
    public string ConnectionString { get; }
    public ConnectionInfo Info { get; }
    public IDatabaseProvider Provider { get; } = DatabaseProviderFactory.Create(DatabaseProviderType.Postgres);

    public QrdmFixture()
    {
        // The pattern treats an unset and an empty variable alike, and both start the server.
        ConnectionString = Environment.GetEnvironmentVariable("QRDM_CONNECTION") is { Length: > 0 } cs ? cs : StartServer();
        var builder = new NpgsqlConnectionStringBuilder(ConnectionString);
        Info = new ConnectionInfo
        {
            ProviderType = DatabaseProviderType.Postgres, Server = builder.Host!, Port = builder.Port,
            Database = builder.Database!, Username = builder.Username, Password = builder.Password,
        };
    }

    public async Task<DbConnection> OpenAsync()
    {
        var conn = Provider.CreateConnection(Info);
        await conn.OpenAsync();
        return conn;
    }

    /// <summary>
    /// The where text goes into the SQL as written, and the table name is quoted to keep its case.
    /// COUNT(*) comes back as a bigint, hence the conversion to long.
    /// </summary>
    public static async Task<long> CountAsync(DbConnection conn, string table, string where)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = $"SELECT COUNT(*) FROM \"{table}\" WHERE {where}";
        return Convert.ToInt64(await cmd.ExecuteScalarAsync());
    }

    public static async Task ExecAsync(DbConnection conn, string sql)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        await cmd.ExecuteNonQueryAsync();
    }

    private static string StartServer()
    {
        var start = new ProcessStartInfo("bash", Path.Combine(RepoRoot, "stubs", "qrdm", "start.sh")) { RedirectStandardOutput = true };
        using var process = Process.Start(start)!;
        // Standard output is read to the end before waiting, so a full pipe cannot stall the
        // script. Only the last line is taken as the connection string.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0) throw new InvalidOperationException("stubs/qrdm/start.sh failed");
        return output.Trim().Split('\n')[^1];
    }

    /// <summary>
    /// Walks up from the test binaries to the first folder that holds DorleVik.slnx.
    /// </summary>
    private static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "DorleVik.slnx"))) dir = dir.Parent!;
        return dir.FullName;
    }
}
