namespace DorleVik.Engine.Models;

/// <summary>
/// A self-contained, serializable snapshot of an import setup.
/// Stored as rows from ImportSetups and ImportSetupFields.
/// </summary>
public class ImportSetupProfile
{
    /// <summary>Database server name.</summary>
    public string? SourceServer { get; set; }

    /// <summary>Database name.</summary>
    public string? SourceDatabase { get; set; }

    /// <summary>Import setup name (e.g., "Generated Import Setup").</summary>
    public string? SetupName { get; set; }

    /// <summary>Import type name (e.g., "Import File", "Separate Tax Import").</summary>
    public string? ImportTypeName { get; set; }

    /// <summary>Number of field mappings in this setup.</summary>
    public int FieldCount { get; set; }

    /// <summary>Raw column values from ImportSetups row.</summary>
    public Dictionary<string, object?> Setup { get; set; } = null!;

    /// <summary>Raw column values from ImportSetupFields rows.</summary>
    public List<Dictionary<string, object?>> Fields { get; set; } = null!;
}
