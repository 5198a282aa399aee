/*
 * Defines the parameter model that drives deterministic data generation, together with the smaller
 * result and lookup types around it. GenerationParameters is the root of a tree of company,
 * division, department, location, return, import-configuration and data-volume settings, and
 * SaveAsync and LoadAsync round-trip that whole tree through one JSON file using shared serializer
 * options. GenerationResult.FromParameters copies codes, names and geo numbers out of a parameter
 * tree into the result types so they stay usable once generated files are gone. The remaining
 * classes are plain property bags for import setups, states, counties and packaging requests.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DorleVik.Engine.Models;

/// <summary>
/// Portable parameter contract for deterministic data generation.
/// Saved in parameters.json (or qrdm_parameters_v3.json) so the exact same
/// import package can be recreated.
/// </summary>
public class GenerationParameters
{
    /// <summary>
    /// Written into every saved file; LoadAsync does not check it, so a file with any number here
    /// loads the same way.
    /// </summary>
    public int FormatVersion { get; set; } = 1;
    /// <summary>
    /// Set when the object is constructed; on load, a createdUtc value present in the JSON replaces
    /// this default.
    /// </summary>
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public CompanyParams Company { get; set; } = new();
    public List<DivisionParams> Divisions { get; set; } = new();
    public List<DepartmentParams> Departments { get; set; } = new();
    public List<LocationParams> Locations { get; set; } = new();
    public List<ReturnParams> Returns { get; set; } = new();
    public List<ReturnParams> NewReturns { get; set; } = new();
    public ImportConfigParams ImportConfig { get; set; } = new();
    public DataVolumeParams DataVolume { get; set; } = new();

    /// <summary>
    /// Optional human description; written as column CO DB.Import.SourceInfo
    /// per required CSV checklist.
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// Optional CmpID for import setup files. If null, GenerationEngine auto-picks
    /// the next unused ImportSetup.CmpID.
    /// </summary>
    public int? CmpID { get; set; }

    /// <summary>
    /// Shared by save and load: keys are camelCase, and null-valued properties are left out of the
    /// file, so on load those members keep their default of null. Case-insensitive matching is not
    /// enabled, so a file with PascalCase keys leaves those members at their defaults.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Serializes the whole tree in one pass and overwrites any existing file at filePath.
    /// </summary>
    public static async Task SaveAsync(GenerationParameters parameters, string filePath)
    {
        var json = JsonSerializer.Serialize(parameters, JsonOptions);
        await File.WriteAllTextAsync(filePath, json);
    }

    /// <summary>
    /// Members missing from the JSON keep their initializer values; a file holding only the JSON
    /// literal null makes Deserialize return null, which is turned into InvalidOperationException.
    /// </summary>
    public static async Task<GenerationParameters> LoadAsync(string filePath)
    {
        var json = await File.ReadAllTextAsync(filePath);
        return JsonSerializer.Deserialize<GenerationParameters>(json, JsonOptions)
            ?? throw new InvalidOperationException("Failed to deserialize generation parameters.");
    }
}

public class ReturnParams
{
    public string ReturnName { get; set; } = string.Empty;
    public short GeoState { get; set; }
    public string? RegistrationNumber { get; set; }
    public short FilingFreq { get; set; } = 1; // monthly
    public int DueDay { get; set; } = 20;      // day 20 of every month
    public byte FYStart { get; set; } = 1;     // January
    /// <summary>
    /// Stored as plain text; nothing in this type parses or checks the MM/YYYY form.
    /// </summary>
    public string? BeginFilingMonthYear { get; set; }  // MM/YYYY
    public string? EndFilingMonthYear { get; set; }    // MM/YYYY, null for new filings

    /// <summary>Primary key assigned by QRDM (existing returns).</summary>
    public int RetID { get; set; }
}

public class ImportConfigParams
{
    public short FileType { get; set; } = 2; // 1=Fixed Width, 2=Delimited
    public string Delimiter { get; set; } = ","; // single char, stored as-is
    public string TextQualifier { get; set; } = "\""; // auto-filled by GenerationEngine based on delimiter
    public short DataStartLine { get; set; } = 1; // CSV has no header row; separate comments file provides descriptions
    public string? ImportInputPath { get; set; }
    public string? ImportErrorPath { get; set; }
    public bool SeparateTax { get; set; } = true;

    /// <summary>
    /// Maps the two known FileType codes to labels and falls back to the raw number, so a FileType
    /// of 3 shows as "Type 3".
    /// </summary>
    public string FileTypeDisplay => FileType switch
    {
        1 => "Fixed Width",
        2 => "Delimited",
        _ => $"Type {FileType}",
    };

    /// <summary>
    /// The label depends only on SeparateTax; both variants describe GeoCode/Location Code imports.
    /// </summary>
    public string ImportTypeDisplay => SeparateTax
        ? "Separate Tax with GeoCode/Location Code"
        : "Combined Tax with GeoCode/Location Code";
}

/// <summary>
/// Results from running GenerationEngine — safe to use after temp files are cleaned up.
/// </summary>
public class GenerationResult
{
    public CompanyResult Company { get; set; } = new();
    public List<DivisionResult> Divisions { get; set; } = new();
    public List<DepartmentResult> Departments { get; set; } = new();
    public List<LocationResult> Locations { get; set; } = new();
    /// <summary>
    /// FromParameters leaves this member and all later ones at their defaults, and every CmpID,
    /// DivID, DeptID and LocID in the entries it copies stays zero.
    /// </summary>
    public int ImportSetupId { get; set; }
    public string ImportSetupName { get; set; } = string.Empty;
    public int TotalTransactions { get; set; }
    public int TotalPeriods { get; set; }
    public List<string> DataFilePaths { get; set; } = new();
    public List<string> Warnings { get; set; } = new();

    /// <summary>
    /// Build a safe GenerationResult from parameters before files are deleted.
    /// </summary>
    public static GenerationResult FromParameters(GenerationParameters parameters) => new()
    {
        Company = new CompanyResult { Code = parameters.Company.Code, Name = parameters.Company.Name },
        Divisions = parameters.Divisions.Select(d => new DivisionResult { Code = d.Code, Name = d.Name }).ToList(),
        Departments = parameters.Departments.Select(d => new DepartmentResult { Code = d.Code, Name = d.Name }).ToList(),
        Locations = parameters.Locations.Select(l => new LocationResult
        {
            Code = l.Code,
            Name = l.Name,
            GeoState = l.GeoState,
            GeoCounty = l.GeoCounty,
            GeoCity = l.GeoCity,
        }).ToList(),
    };
}

/// <summary>
/// Summary of one existing import setup; FileTypeDisplay uses the same 1/2 mapping as
/// ImportConfigParams.
/// </summary>
public class ImportSetupSummary
{
    public int ImpSetupID { get; set; }
    public string Name { get; set; } = string.Empty;
    public string TypeName { get; set; } = string.Empty;
    public short FileType { get; set; }
    public string? Delimiter { get; set; }
    public short DataStartLine { get; set; }
    public bool UserCreated { get; set; }
    public string? TextQualifier { get; set; }
    public int FieldCount { get; set; }

    public string FileTypeDisplay => FileType switch
    {
        1 => "Fixed Width",
        2 => "Delimited",
        _ => $"Type {FileType}",
    };
}

/// <summary>
/// One state row; GeoState is the numeric key that LocationParams, ReturnParams and CompanyParams
/// also carry.
/// </summary>
public class StateInfo
{
    public short GeoState { get; set; }
    public bool ReturnsSupported { get; set; }
    public string StateAbbr { get; set; } = string.Empty;
    public string StateName { get; set; } = string.Empty;
}

public class CountyInfo
{
    public short GeoState { get; set; }
    public short GeoCounty { get; set; }
    public string CountyName { get; set; } = string.Empty;
}

/// <summary>
/// Input for building a zip package from one parameter tree; the type allows FilePaths to be null.
/// </summary>
public class PackageRequest
{
    public GenerationParameters Parameters { get; set; } = new();
    /// <summary>Absolute paths of generated files to include in the zip (e.g., data CSVs).</summary>
    public List<string>? FilePaths { get; set; }
}

/// <summary>
/// Has a single member, so Test is both the only value and the default used by DataVolumeParams and
/// DeterministicGenerationRequest.
/// </summary>
public enum VolumeLevel
{
    Test,
}

public class CompanyParams
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? DBA { get; set; }
    public string? Addr1 { get; set; }
    public string? City { get; set; }
    public string? State { get; set; }
    public string? Zip1 { get; set; }
    public string? FEIN { get; set; }
    public string? SICCode { get; set; }
    public short GeoState { get; set; }
    public string? Industry { get; set; }
}

public class DivisionParams
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Nullable here, unlike the non-nullable GeoState on locations and on the company.
    /// </summary>
    public short? GeoState { get; set; }
}

public class DepartmentParams
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}

/// <summary>
/// Carries both text address fields and numeric geo codes; FromParameters copies only the code,
/// name and the three geo numbers into a LocationResult.
/// </summary>
public class LocationParams
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? City { get; set; }
    public string? State { get; set; }
    public string? County { get; set; }
    public string? Zip1 { get; set; }
    public short GeoState { get; set; }
    public short GeoCounty { get; set; }
    public short GeoCity { get; set; }
    public bool InCity { get; set; }
    /// <summary>This location's own tax categories; when empty the data volume's list is used.</summary>
    public List<short> TaxCategories { get; set; } = new();
}

/// <summary>
/// Period range, volume and tax-category choices for transaction generation; its TaxCategories list
/// is the fallback for a location whose own list is empty.
/// </summary>
public class DataVolumeParams
{
    public DateTime StartPeriod { get; set; }
    public DateTime EndPeriod { get; set; }
    public VolumeLevel Volume { get; set; } = VolumeLevel.Test;
    public int? CustomTransactionsPerLocationPerPeriod { get; set; }
    public decimal? AnnualRevenueTarget { get; set; }
    public List<short> TaxCategories { get; set; } = new();
    public bool RandomizeTaxCategories { get; set; }
    public bool AllReportingCombinations { get; set; }
}

/// <summary>
/// CompanyResult, DivisionResult, DepartmentResult and LocationResult pair each code and name with
/// an integer ID that FromParameters does not fill.
/// </summary>
public class CompanyResult
{
    public int CmpID { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}

public class DivisionResult
{
    public int DivID { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}

public class DepartmentResult
{
    public int DeptID { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}

public class LocationResult
{
    public int LocID { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public short GeoState { get; set; }
    public short GeoCounty { get; set; }
    public short GeoCity { get; set; }
}
