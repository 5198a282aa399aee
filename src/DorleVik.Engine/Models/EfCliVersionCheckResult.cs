namespace DorleVik.Engine.Models;

/// <summary>Result of comparing the QRDM schema version with the latest schema we know.</summary>
public class EfCliVersionCheckResult
{
    /// <summary>Schema version deployed in the target database.</summary>
    public string DeployedVersion { get; set; } = null!;

    /// <summary>Latest schema version known to the tool.</summary>
    public string LatestVersion { get; set; } = null!;

    /// <summary>True when the schema version we know does not match the database.</summary>
    public bool UpdateAvailable { get; set; }

    /// <summary>When this check was performed.</summary>
    public DateTime CheckedAt { get; set; }
}
