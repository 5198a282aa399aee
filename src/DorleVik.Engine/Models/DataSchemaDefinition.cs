/*
 * Describes tables with column lists, parent-table mappings and rule tags, from which two computed
 * properties classify each table.
 */
namespace DorleVik.Engine.Models;

public class TableDefinition
{
    public int Index { get; set; }
    public string Name { get; set; } = string.Empty;
    public List<string> R1Columns { get; set; } = new();
    public List<ForeignKeyMapping> R2Mappings { get; set; } = new();
    public List<string> AdditionalRules { get; set; } = new();
    internal string R2Raw { get; set; } = string.Empty;
    public string? MinimumVersion { get; set; }

    /// <summary>
    /// Matches the TD tag in any letter case.
    /// </summary>
    public bool IsTaxData => AdditionalRules.Contains("TD", StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Needs both an empty mapping list and the raw marker text, compared ignoring case.
    /// </summary>
    public bool IsDontMerge => R2Mappings.Count == 0
                               && R2Raw.Equals("DONT_MERGE_TABLE", StringComparison.OrdinalIgnoreCase);
}

public class ForeignKeyMapping
{
    public string ColumnName { get; set; } = string.Empty;
    public string ParentTable { get; set; } = string.Empty;
}
