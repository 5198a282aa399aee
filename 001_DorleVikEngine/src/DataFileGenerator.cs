using System.Data.Common;
using DorleVik.Engine.Models;

namespace DorleVik.Engine;

/// <summary>
/// Groups the tax categories to report for one county and city pair; the set keeps each category
/// once.
/// </summary>
internal class ReportingJurisdiction
{
    public short GeoCounty { get; set; }
    public short GeoCity { get; set; }
    public HashSet<short> TaxCats { get; set; } = new();
}

public class DataFileResult
{
    public List<string> FilePaths { get; set; } = new();
    public int TotalTransactions { get; set; }
    public int TotalPeriods { get; set; }
}
