namespace DorleVik.Engine;

/// <summary>
/// A single field of an import setup: field ID, name, width and start position.
/// </summary>
public class FieldMapping
{
    public int FieldID { get; }
    public string Name { get; }
    public int Width { get; }
    public int Start { get; }

    /// <summary>
    /// Start defaults to 0 for layouts built in code; only fields read from the database carry a
    /// real stored position.
    /// </summary>
    public FieldMapping(int fieldId, string name, int width, int start = 0)
    {
        FieldID = fieldId;
        Name = name;
        Width = width;
        Start = start;
    }
}
