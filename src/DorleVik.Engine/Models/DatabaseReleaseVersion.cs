namespace DorleVik.Engine.Models;

/// <summary>
/// Represents a row from the DatabaseReleaseInfo table, describing which
/// version/update a QRDM database is currently on.
/// </summary>
public class DatabaseReleaseVersion
{
    public int Version { get; set; }
    /// <summary>
    /// Only the year and month are shown in DisplayVersion; any day or time part is dropped.
    /// </summary>
    public DateTime MifMonth { get; set; }
    public int Update { get; set; }

    /// <summary>Human-readable label like "2026-04 (v41, update 5)".</summary>
    public string DisplayVersion => $"{MifMonth:yyyy-MM} (v{Version}, update {Update})";
}
