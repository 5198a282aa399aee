namespace DorleVik.Engine.Models;

/// <summary>
/// Top-level config for a QRDM database snapshot definition.
/// Loaded from *.qrdm.json files embedded as resources.
/// Each config defines the tables, columns, and relationships
/// that the SnapshotEngine uses to extract and restore data.
/// </summary>
public class QrdmConfig
{
    /// <summary>QRDM schema version this config applies to.</summary>
    public int DatabaseVersion { get; set; }

    /// <summary>Tables defined in this config, processed in dependency order.</summary>
    public List<TableDefinition> Tables { get; set; } = new();

    /// <summary>Look up a table definition by name.</summary>
    public TableDefinition? GetTable(string name) =>
        Tables.FirstOrDefault(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Returns all table names in config order.</summary>
    public List<string> GetTableNames() => Tables.Select(t => t.Name).ToList();
}
