using DorleVik.Engine.Models;

/// <summary>
/// LocalAgent 內部跨檔共用的工具方法。
/// </summary>
internal static class AgentHelpers
{
    /// <summary>
    /// 組出 SQL Server 連線資訊（Windows 驗證）。
    /// </summary>
    public static ConnectionInfo BuildConnectionInfo(string server, string database, int timeout = 10) =>
        new()
        {
            ProviderType = DatabaseProviderType.SqlServer,
            Server = server,
            Database = database,
            UseWindowsAuth = true,
            ConnectTimeout = timeout
        };
}
