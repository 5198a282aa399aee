/*
 * Holds per-level tax rates for one location, category and date.
 */
namespace DorleVik.Engine.Models;

public class ResolvedRate
{
    public short GeoState { get; set; }
    public short GeoCounty { get; set; }
    public short GeoCity { get; set; }
    public short TaxCatCode { get; set; }
    public DateTime AsOfDate { get; set; }
    public float StateRate { get; set; }
    public float CountyRate { get; set; }
    public float CityRate { get; set; }
    public float DistrictRate { get; set; }
    /// <summary>
    /// Adds four float rates, e.g. 0.06 + 0.01 + 0.015 + 0 gives about 0.085.
    /// </summary>
    public float TotalRate => StateRate + CountyRate + CityRate + DistrictRate;
}
