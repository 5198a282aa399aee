/*
 * Holds the settings for one database connection and turns them into a provider-specific
 * connection string through the SqlClient or Npgsql string builders, chosen by ProviderType.
 */
using Microsoft.Data.SqlClient;
using Npgsql;

namespace DorleVik.Engine.Models;

public class ConnectionInfo
{
    public DatabaseProviderType ProviderType { get; set; }
    public string Server { get; set; } = string.Empty;
    public string Database { get; set; } = string.Empty;

    /// <summary>SQL Server only: true = Windows/NT auth, false = SQL login.</summary>
    public bool UseWindowsAuth { get; set; } = true;
    public string? Username { get; set; }
    public string? Password { get; set; }

    /// <summary>PostgreSQL only: port number.</summary>
    public int Port { get; set; } = NpgsqlConnection.DefaultPort;

    /// <summary>Connection timeout in seconds (default 10).</summary>
    public int ConnectTimeout { get; set; } = 10;

    public string BuildConnectionString()
    {
        // Only SqlServer and Postgres are handled; any other ProviderType value throws
        // NotSupportedException rather than returning a string.
        switch (ProviderType)
        {
            case DatabaseProviderType.SqlServer:
                return BuildSqlServerConnectionString();
            case DatabaseProviderType.Postgres:
                return BuildPostgresConnectionString();
            default:
                throw new NotSupportedException($"Provider {ProviderType} is not supported.");
        }
    }

    private string BuildSqlServerConnectionString()
    {
        // TrustServerCertificate is always set, so the server certificate is accepted without
        // chain validation; Port is not used on this path, so a non-default SQL Server port has to
        // be written into Server.
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = Server,
            InitialCatalog = Database,
            TrustServerCertificate = true,
            ConnectTimeout = ConnectTimeout,
        };
        if (UseWindowsAuth)
        {
            builder.IntegratedSecurity = true;
        }
        else
        {
            builder.UserID = Username;
            builder.Password = Password;
        }
        return builder.ConnectionString;
    }

    private string BuildPostgresConnectionString()
    {
        // UseWindowsAuth and ConnectTimeout are not applied here; only host, port, database and
        // credentials reach the Npgsql string.
        var builder = new NpgsqlConnectionStringBuilder
        {
            Host = Server,
            Port = Port,
            Database = Database,
            Username = Username,
            Password = Password,
        };
        return builder.ConnectionString;
    }
}
