namespace DorleVik.Engine.Models;

/// <summary>
/// Summary info for an import setup (list view).
/// </summary>
public class ImportSetupSummary
{
    public int ImpSetupID { get; set; }
    public string Name { get; set; } = null!;
    public string TypeName { get; set; } = null!;
    /// <summary>
    /// FileType and DataStartLine are read with GetInt16, so their columns must be 16-bit integers
    /// in both databases.
    /// </summary>
    public int FileType { get; set; }
    public string? Delimiter { get; set; }
    public int DataStartLine { get; set; }
    public bool UserCreated { get; set; }
    public string? TextQualifier { get; set; }
    public int FieldCount { get; set; }
}
