/*
 * Describes a return definition keyed by RetID, placed by state, county and city codes, with
 * filing settings.
 */
namespace DorleVik.Engine.Models;

public class ReturnDefinitionInfo
{
    public int RetID { get; set; }
    public short GeoState { get; set; }
    public short GeoCounty { get; set; }
    public short GeoCity { get; set; }
    public short DftFilingFreq { get; set; }
    public string Name { get; set; } = string.Empty;
    public short ValidFreq { get; set; }
    public bool Supported { get; set; }
}
