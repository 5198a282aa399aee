/*
 * Describes import types and their fields; each field points back to its type through ImpTypeID.
 */
namespace DorleVik.Engine.Models;

public class ImportTypeInfo
{
    public int ImpTypeID { get; set; }
    public string Name { get; set; } = string.Empty;
    public short ImpType { get; set; }
    public short ImpSubType { get; set; }
    public bool UserType { get; set; }
}

public class ImportFieldInfo
{
    public int FieldID { get; set; }
    public int ImpTypeID { get; set; }
    public string Name { get; set; } = string.Empty;
    public int ListID { get; set; }
    public short FieldType { get; set; }
    /// <summary>
    /// MinWidth is a byte, so it ranges 0 to 255, while MaxWidth is an int.
    /// </summary>
    public byte MinWidth { get; set; }
    public int MaxWidth { get; set; }
    public short ReqFieldGroup { get; set; }
}
