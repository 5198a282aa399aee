/*
 * Names a tax category code and type within one state.
 */
namespace DorleVik.Engine.Models;

public class TaxCategoryInfo
{
    public short GeoState { get; set; }
    public short TaxCatCode { get; set; }
    public string TaxCatName { get; set; } = string.Empty;
    public short TaxCatType { get; set; }
}
