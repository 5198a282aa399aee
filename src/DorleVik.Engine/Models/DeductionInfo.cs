/*
 * Models deduction categories, code mappings that also carry a CatID and category name, and a
 * result holding two coded amounts.
 */
namespace DorleVik.Engine.Models;

public class DeductionCategoryInfo
{
    public int CatID { get; set; }
    public string Category { get; set; } = string.Empty;
    public bool VertexDft { get; set; }
    public int CatOrder { get; set; }
}

public class DeductionMapping
{
    public int CatID { get; set; }
    public short DedType { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
}

public class DeductionResult
{
    public string ExemptCode { get; set; } = string.Empty;
    public decimal ExemptAmount { get; set; }
    public string NonTaxableCode { get; set; } = string.Empty;
    public decimal NonTaxableAmount { get; set; }
    /// <summary>
    /// Sums both amounts on each read; for example 12.50 exempt plus 7.50 non-taxable gives 20.00.
    /// </summary>
    public decimal TotalDeduction => ExemptAmount + NonTaxableAmount;
}
