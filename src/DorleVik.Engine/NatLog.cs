/*
 * Appends timestamped, level-tagged lines to a log file under LogDirectory, opening the file
 * lazily on the first write and closing it on Shutdown. Every write and Shutdown take the same
 * lock, so calls from several threads do not interleave lines. After Shutdown, the next write
 * starts a new file with a fresh timestamped name.
 */
namespace DorleVik.Engine;

public static class NatLog
{
    private static readonly object Lock = new();
    private static StreamWriter? _writer;
    private static string? _logPath;

    /// <summary>
    /// Null until the first write, and null again after Shutdown.
    /// </summary>
    public static string? LogPath => _logPath;

    /// <summary>The user's own DorleVik/Logs folder, where the log files go.</summary>
    public static string LogDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorleVik", "Logs");

    public static void Trace(string source, string message) => Write("TRC", source, message);
    public static void Error(string source, string message, Exception? ex = null)
    {
        Write("ERR", source, message);
        // The exception text goes on its own line after the message, with the same level and
        // source.
        if (ex != null) Write("ERR", source, ex.ToString());
    }
    public static void Warn(string source, string message) => Write("WRN", source, message);

    private static void Write(string level, string source, string message)
    {
        lock (Lock)
        {
            EnsureWriter();
            _writer!.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] [{level}] [{source}] {message}");
            _writer.Flush();
        }
    }

    private static void EnsureWriter()
    {
        if (_writer != null) return;

        var logDir = LogDirectory;
        Directory.CreateDirectory(logDir);

        // Each file is named by its open time to the second. append: false overwrites any file
        // that already has that name.
        _logPath = Path.Combine(logDir, $"NatLog_{DateTime.Now:yyyyMMdd_HHmmss}.log");
        _writer = new StreamWriter(_logPath, append: false) { AutoFlush = true };
        _writer.WriteLine($"=== DorleVik Log Started {DateTime.Now:yyyy-MM-dd HH:mm:ss} ===");
    }

    public static void Shutdown()
    {
        lock (Lock)
        {
            if (_writer == null) return;
            _writer.WriteLine($"=== Log Ended {DateTime.Now:yyyy-MM-dd HH:mm:ss} ===");
            _writer.Dispose();
            _writer = null;
            _logPath = null;
        }
    }
}
