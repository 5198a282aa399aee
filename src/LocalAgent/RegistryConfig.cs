/*
 * Stores the agent's settings under one per-user registry key. Load opens the key writable so that
 * LoadPassword can rewrite any plain-text password it finds as a DPAPI-encrypted binary value
 * during an ordinary read. Save always creates or opens the key and writes every value, sending
 * both passwords through SavePassword. A missing key or value falls back to a default:
 * "localhost", port "5432" or "1433", or an empty string.
 */
using System.Security.Cryptography;
using System.Text;

using Microsoft.Win32;

/// <summary>
/// 設定值以 Windows Registry 讀寫（HKCU\Software\ExampleVendor\DorleVik）。
/// 密碼欄位用 DPAPI（CurrentUser）加密後存成 REG_BINARY，
/// 只有同一 Windows 使用者才能解開。舊版明文密碼會自動遷移。
/// </summary>
internal static class RegistryConfig
{
    private const string KeyPath = @"Software\ExampleVendor\DorleVik";

    public static (string sqlServer, string importInputPath, string importErrorPath,
        string pgHost, string pgPort, string pgUser, string pgPass,
        (string bfHost, string bfPort, string bfUser, string bfPass) bf) Load()
    {
        // The key stays null when the subkey does not exist yet, which is why every read below
        // uses ?. and a fallback.
        using var key = Registry.CurrentUser.OpenSubKey(KeyPath, writable: true);
        var pgPass = LoadPassword(key, "PgPass");
        var bfPass = LoadPassword(key, "BfPass");
        return (
            key?.GetValue("SqlServer") as string ?? "localhost",
            key?.GetValue("ImportInputPath") as string ?? "",
            key?.GetValue("ImportErrorPath") as string ?? "",
            key?.GetValue("PgHost") as string ?? "",
            key?.GetValue("PgPort") as string ?? "5432",
            key?.GetValue("PgUser") as string ?? "",
            pgPass,
            (
                key?.GetValue("BfHost") as string ?? "",
                key?.GetValue("BfPort") as string ?? "1433",
                key?.GetValue("BfUser") as string ?? "",
                bfPass
            )
        );
    }

    public static void Save(string sqlServer, string importInputPath, string importErrorPath,
        string pgHost = "", string pgPort = "5432", string pgUser = "", string pgPass = "",
        string bfHost = "", string bfPort = "1433", string bfUser = "", string bfPass = "")
    {
        // CreateSubKey opens the key or creates it, so Save also works on a first run.
        using var key = Registry.CurrentUser.CreateSubKey(KeyPath)!;
        key.SetValue("SqlServer", sqlServer);
        key.SetValue("ImportInputPath", importInputPath);
        key.SetValue("ImportErrorPath", importErrorPath);
        key.SetValue("PgHost", pgHost);
        key.SetValue("PgPort", pgPort);
        key.SetValue("PgUser", pgUser);
        SavePassword(key, "PgPass", pgPass);
        key.SetValue("BfHost", bfHost);
        key.SetValue("BfPort", bfPort);
        key.SetValue("BfUser", bfUser);
        SavePassword(key, "BfPass", bfPass);
    }

    private static string LoadPassword(RegistryKey? key, string name)
    {
        if (key is null) return "";
        var raw = key.GetValue(name);
        if (raw is null) return "";

        // DPAPI 加密後的 REG_BINARY → 解開
        if (raw is byte[] blob)
        {
            // Unprotect only succeeds for the same Windows user that protected the blob; its
            // exception is not caught here and leaves Load.
            var bytes = ProtectedData.Unprotect(blob, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }

        // 舊版明文 REG_SZ 密碼 → 讀出來後立刻改為加密格式
        var plain = raw as string ?? "";
        // An empty string is returned without being rewritten.
        if (plain.Length > 0)
            SavePassword(key, name, plain);
        return plain;
    }

    private static void SavePassword(RegistryKey key, string name, string password)
    {
        // An empty password is stored as an empty string value, not encrypted. LoadPassword reads
        // it back through the string branch and skips migration because its length is 0.
        if (string.IsNullOrEmpty(password))
        {
            key.SetValue(name, "");
            return;
        }

        var bytes = Encoding.UTF8.GetBytes(password);
        var protectedBytes = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
        key.SetValue(name, protectedBytes, RegistryValueKind.Binary);
    }
}
