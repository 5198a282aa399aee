namespace DorleVik.Engine.Models;

/// <summary>
/// Rows of tables as IDatabaseProvider.ReadTableAsync returns them, keyed by table name.
/// </summary>
public class DataProfile
{
    public Dictionary<string, List<Dictionary<string, object?>>> Tables { get; set; } = new();
}
