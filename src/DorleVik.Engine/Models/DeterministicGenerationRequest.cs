namespace DorleVik.Engine.Models;

/// <summary>
/// Portable deterministic generation request.
/// Saved in parameters.json so the exact dataset can be regenerated on any computer.
/// </summary>
public class DeterministicGenerationRequest
{
    public string? Mode { get; set; }
    public string? CompanyCode { get; set; }
    public string? CompanyName { get; set; }
    public List<string> StateAbbreviations { get; set; } = new();
    public int LocationCount { get; set; }
    public List<short>? TaxCategories { get; set; }
    public bool VaryTaxCategories { get; set; }
    public string?   TaxCategoryMode           { get; set; }
    /// <summary>
    /// CmpID stays null in the saved file so that a regeneration picks the next free ID on that
    /// database.
    /// </summary>
    public int? CmpID { get; set; }  // null = next available
    public bool SetupReturns { get; set; }

    // Transaction generation fields
    public VolumeLevel Volume { get; set; } = VolumeLevel.Test;
    public int? CustomTransactionsPerLocationPerPeriod { get; set; }
    public decimal? AnnualRevenueTarget { get; set; }
    public DateTime? StartPeriod { get; set; }
    public DateTime? EndPeriod { get; set; }
    /// <summary>
    /// A fixed Seed is what makes the random parts repeatable; null means no seed is recorded.
    /// </summary>
    public int? Seed { get; set; }
}
