/*
 * Holds a city name with the three short codes locating it.
 */
namespace DorleVik.Engine.Models;

public class CityInfo
{
    public short GeoState { get; set; }
    public short GeoCounty { get; set; }
    public short GeoCity { get; set; }
    public string CityName { get; set; } = string.Empty;
}
