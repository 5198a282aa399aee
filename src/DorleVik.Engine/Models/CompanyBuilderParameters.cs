/*
 * Data carriers for a company builder: CompanyBuilderRequest holds the requested company code and
 * name, target states, a per-state location count, division and department counts and two
 * inclusion flags, and CompanyBuilderResult returns the resulting GenerationParameters with
 * generated company and deductions SQL text, a readme and a CompanyBuilderSummary of counts.
 */
namespace DorleVik.Engine.Models;

public class CompanyBuilderRequest
{
    public string CompanyCode { get; set; } = "";
    public string CompanyName { get; set; } = "";
    public List<string> StateAbbreviations { get; set; } = new();
    /// <summary>
    /// Defaults to 5; the request type itself imposes no range on this value.
    /// </summary>
    public int LocationsPerState { get; set; } = 5;
    public int DivisionCount { get; set; } = 1;
    public int DepartmentCount { get; set; } = 1;
    public bool IncludeReturns { get; set; } = true;
    public bool IncludeDeductions { get; set; } = true;
}

public class CompanyBuilderResult
{
    public GenerationParameters Parameters { get; set; } = new();
    public string CompanySql { get; set; } = "";
    public string DeductionsSql { get; set; } = "";
    public string Readme { get; set; } = "";
    public CompanyBuilderSummary Summary { get; set; } = new();
}

public class CompanyBuilderSummary
{
    public string CompanyCode { get; set; } = "";
    public string CompanyName { get; set; } = "";
    public List<string> States { get; set; } = new();
    public int DivisionCount { get; set; }
    public int DepartmentCount { get; set; }
    public int LocationCount { get; set; }
    public int ReturnCount { get; set; }
    public int StateCount { get; set; }
}
