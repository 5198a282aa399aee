/*
 * Produces synthetic transaction files for an import, one per month from the start period to the
 * end period. Each month's rows come from one of two sources: every reporting county and city pair
 * in the returns' states, or the generated locations. Each row gets a random gross, an optional
 * deduction and tax amounts at the rates RateResolver finds for its place, category and month.
 * Rows are written in the import setup's field order, as delimited or fixed-width text. One shared
 * Random drives every random choice, so a seed repeats the random sequence. DataFileResult
 * accumulates paths and counts across months.
 */
using System.Data.Common;
using System.Globalization;
using DorleVik.Engine.Models;

namespace DorleVik.Engine;

/// <summary>
/// One county and city pair from the reporting tables, where city 0 marks a CountyReporting row.
/// TaxCats holds only requested categories, so it can be empty, and the pair then adds no rows.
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

/// <summary>
/// Writes one import data file per month, laid out by the import setup's fields.
/// </summary>
public class DataFileGenerator
{
    private const string Log = "DataFileGenerator";
    /// <summary>
    /// Rows per location per month used when the volume gives no custom count.
    /// </summary>
    private const int TestTransactionsPerLocationPerPeriod = 10;
    /// <summary>
    /// Order matches the rates array built per row (state, county, city, district), and each name
    /// is spliced into field names such as "Tax County".
    /// </summary>
    private static readonly string[] Jurisdictions = { "State", "County", "City", "District" };
    private readonly RateResolver _rateResolver;
    private readonly Random _rng;

    public DataFileGenerator(RateResolver rateResolver, int? seed)
    {
        _rateResolver = rateResolver;
        // With a seed the random sequence repeats from run to run; without one it differs each
        // time.
        _rng = seed.HasValue ? new Random(seed.Value) : new Random();
    }

    /// <summary>
    /// Quotes an identifier for the dialect, e.g. GeoState becomes "GeoState" on Postgres and
    /// [GeoState] on SQL Server.
    /// </summary>
    private string Q(string name) => _rateResolver.IsPostgres ? $"\"{name}\"" : $"[{name}]";

    public async Task<DataFileResult> GenerateAsync(DbConnection conn, GenerationParameters parameters,
        GenerationResult result, List<FieldMapping> fieldMappings, string outputDirectory,
        string exportFileName, IProgress<string>? progress = null)
    {
        var volume = parameters.DataVolume;
        var config = parameters.ImportConfig;
        Directory.CreateDirectory(outputDirectory);

        var providerType = _rateResolver.IsPostgres ? DatabaseProviderType.Postgres : DatabaseProviderType.SqlServer;
        var refData = new ReferenceDataService(DatabaseProviderFactory.Create(providerType), _rateResolver.IsPostgres);
        var deductions = await refData.GetCompanyDeductionsAsync(conn, result.Company.CmpID);
        // DedType 1 supplies exempt codes and 2 non-taxable codes; deductions of any other type
        // are not used.
        var exempt = deductions.Where(d => d.DedType == 1).ToList();
        var nonTaxable = deductions.Where(d => d.DedType == 2).ToList();

        // ToDictionary throws if two locations share a code, compared case-insensitively.
        var locationCats = parameters.Locations.ToDictionary(l => l.Code, l => l.TaxCategories, StringComparer.OrdinalIgnoreCase);
        var rowsPerLocation = volume.CustomTransactionsPerLocationPerPeriod ?? TestTransactionsPerLocationPerPeriod;
        var returnStates = parameters.Returns.Select(r => r.GeoState).Distinct().ToList();

        var fileResult = new DataFileResult();
        // Starts on the first of the start month and includes a month while its first day is on or
        // before EndPeriod. For example, start 2024-01-15 and end 2024-03-10 give January,
        // February and March.
        for (var month = new DateTime(volume.StartPeriod.Year, volume.StartPeriod.Month, 1);
             month <= volume.EndPeriod; month = month.AddMonths(1))
        {
            // Each row is a place and a tax category; amounts are filled in below.
            var places = new List<(string LocCode, short GeoState, short GeoCounty, short GeoCity, short TaxCat)>();
            // In this mode there is one row per reporting pair and category, with an empty
            // location code, and rowsPerLocation is ignored.
            if (volume.AllReportingCombinations)
            {
                foreach (var geoState in returnStates)
                    foreach (var j in await LoadReportingJurisdictionsAsync(conn, geoState, month, volume.TaxCategories))
                        foreach (var cat in j.TaxCats.Order())
                            places.Add(("", geoState, j.GeoCounty, j.GeoCity, cat));
            }
            else
            {
                foreach (var loc in result.Locations)
                {
                    // A location's own categories win when it has any. Otherwise the volume's list
                    // is used, and if both are empty the throw below stops the run.
                    var cats = locationCats.TryGetValue(loc.Code, out var own) && own.Count > 0 ? own : volume.TaxCategories;
                    if (cats.Count == 0)
                        throw new InvalidOperationException($"No tax categories for location {loc.Code}.");
                    for (var i = 0; i < rowsPerLocation; i++)
                    {
                        // Without randomizing, categories cycle. For example, cats [1,2,3] over 10
                        // rows give 1,2,3,1,2,3,1,2,3,1.
                        var cat = volume.RandomizeTaxCategories ? cats[_rng.Next(cats.Count)] : cats[i % cats.Count];
                        places.Add((loc.Code, loc.GeoState, loc.GeoCounty, loc.GeoCity, cat));
                    }
                }
            }

            // A target spreads a year of revenue evenly over this month's rows, twelve times over.
            decimal? averageGross = volume.AnnualRevenueTarget.HasValue && places.Count > 0
                ? volume.AnnualRevenueTarget.Value / (12m * places.Count)
                : null;

            var lines = new List<string>();
            foreach (var place in places)
            {
                // With a target, gross falls between about half and one and a half times the
                // average: target 120000 over 100 rows averages 100, giving roughly 50 to 150.
                // Without a target, gross ranges from 100 to about 5000.
                var gross = averageGross.HasValue
                    ? Math.Round(averageGross.Value * (decimal)(0.5 + _rng.NextDouble()), 2)
                    : Math.Round(100m + (decimal)_rng.NextDouble() * 4900m, 2);
                var deduction = PickDeduction(gross, exempt, nonTaxable);
                var taxable = gross - deduction.TotalDeduction;
                // The rate is resolved per row, as of the first day of the month.
                var rate = await _rateResolver.ResolveAsync(conn, place.GeoState, place.GeoCounty, place.GeoCity, place.TaxCat, month);

                // Keys are matched against FieldMapping.Name in FormatRow, and IsText decides
                // whether a delimited file wraps the value in the qualifier. GeoCode pads each
                // part: state 6, county 37, city 1234 give "060371234".
                var values = new Dictionary<string, (string Value, bool IsText)>
                {
                    ["Company Code"] = (result.Company.Code, true),
                    ["Division Code"] = (result.Divisions.Count > 0 ? result.Divisions[_rng.Next(result.Divisions.Count)].Code : "", true),
                    ["Department Code"] = (result.Departments.Count > 0 ? result.Departments[_rng.Next(result.Departments.Count)].Code : "", true),
                    ["Location Code"] = (place.LocCode, true),
                    ["GeoCode"] = ($"{place.GeoState:D2}{place.GeoCounty:D3}{place.GeoCity:D4}", true),
                    ["Tax Category Code"] = (place.TaxCat.ToString(CultureInfo.InvariantCulture), false),
                    ["Gross"] = (Amount(gross), false),
                    ["Exempt Amount 1"] = (Amount(deduction.ExemptAmount), false),
                    ["Exempt Code 1"] = (deduction.ExemptCode, true),
                    ["Non-Taxable Amount 1"] = (Amount(deduction.NonTaxableAmount), false),
                    ["Non-Taxable Code 1"] = (deduction.NonTaxableCode, true),
                    ["Taxable"] = (Amount(taxable), false),
                    ["Tax"] = (Amount(taxable * (decimal)rate.TotalRate), false),
                };
                // Each jurisdiction's fields copy the row's deduction and taxable values, and only
                // its tax differs, computed at that jurisdiction's own rate.
                var rates = new[] { rate.StateRate, rate.CountyRate, rate.CityRate, rate.DistrictRate };
                for (var j = 0; j < Jurisdictions.Length; j++)
                {
                    var name = Jurisdictions[j];
                    values[$"Exempt Amount {name} 1"] = values["Exempt Amount 1"];
                    values[$"Exempt Code {name} 1"] = values["Exempt Code 1"];
                    values[$"Non-Taxable Amount {name} 1"] = values["Non-Taxable Amount 1"];
                    values[$"Non-Taxable Code {name} 1"] = values["Non-Taxable Code 1"];
                    values[$"Taxable {name}"] = values["Taxable"];
                    values[$"Tax {name}"] = (Amount(taxable * (decimal)rates[j]), false);
                }
                lines.Add(FormatRow(fieldMappings, values, config));
            }

            // FileType 1 writes .txt and anything else .csv. For example, export name
            // ABC_20240101_120000 and March 2024 give ABC_20240101_120000_202403.csv.
            var filePath = Path.Combine(outputDirectory,
                $"{exportFileName}_{month:yyyyMM}{(config.FileType == 1 ? ".txt" : ".csv")}");
            // An existing file with the same name is overwritten.
            await File.WriteAllLinesAsync(filePath, lines);
            fileResult.FilePaths.Add(filePath);
            fileResult.TotalTransactions += lines.Count;
            fileResult.TotalPeriods++;
            NatLog.Trace(Log, $"Wrote {lines.Count} rows for {month:yyyy-MM} to {filePath}");
            progress?.Report($"Wrote {Path.GetFileName(filePath)}: {lines.Count} transactions");
        }

        return fileResult;
    }

    /// <summary>
    /// Some rows carry an exempt and some a non-taxable amount, each under one of the company's
    /// own deduction codes of that type.
    /// </summary>
    private DeductionResult PickDeduction(decimal gross, List<DeductionMapping> exempt, List<DeductionMapping> nonTaxable)
    {
        var result = new DeductionResult();
        // About 30% of rows get an exempt amount and 20% a non-taxable one, and a row can get
        // both. Each amount is 5 to 30 percent of gross, since Next's upper bound is exclusive.
        // For example, gross 200 with a pick of 12 gives 24.00.
        if (exempt.Count > 0 && _rng.NextDouble() < 0.3)
        {
            result.ExemptCode = exempt[_rng.Next(exempt.Count)].Code;
            result.ExemptAmount = Math.Round(gross * _rng.Next(5, 31) / 100m, 2);
        }
        if (nonTaxable.Count > 0 && _rng.NextDouble() < 0.2)
        {
            result.NonTaxableCode = nonTaxable[_rng.Next(nonTaxable.Count)].Code;
            result.NonTaxableAmount = Math.Round(gross * _rng.Next(5, 31) / 100m, 2);
        }
        return result;
    }

    /// <summary>
    /// Fields the row has no value for (the "… 2" sets) stay empty. Delimited files wrap text in
    /// the qualifier; fixed-width files pad every field to its width.
    /// </summary>
    private static string FormatRow(List<FieldMapping> fields, Dictionary<string, (string Value, bool IsText)> values,
        ImportConfigParams config)
    {
        // A field with no value becomes an empty, non-text cell, so delimited output writes it
        // without qualifiers.
        var cells = fields.Select(f => values.TryGetValue(f.Name, out var v) ? v : (Value: "", IsText: false));
        if (config.FileType == 1)
            return string.Concat(fields.Zip(cells, (f, c) => c.Value.PadRight(f.Width)[..f.Width]));
        return string.Join(config.Delimiter,
            cells.Select(c => c.IsText ? config.TextQualifier + c.Value + config.TextQualifier : c.Value));
    }

    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator on any machine, so 1234.5 is written
    /// as "1234.50".
    /// </summary>
    private static string Amount(decimal value) => Math.Round(value, 2).ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// County and city pairs of a state with a CityReporting or CountyReporting row in force in the
    /// month, each with the wanted tax categories those rows report.
    /// </summary>
    private async Task<List<ReportingJurisdiction>> LoadReportingJurisdictionsAsync(DbConnection conn,
        short geoState, DateTime month, List<short> taxCategories)
    {
        await using var cmd = conn.CreateCommand();
        // A row is in force in the month if it starts on or before the first day and has no end
        // date or ends after that day.
        var inForce = $"{Q("GeoState")} = @gs AND {Q("EffDate")} <= @asOf AND ({Q("EndEffDate")} IS NULL OR {Q("EndEffDate")} > @asOf)";
        // County-level rows come back with city 0, so they group as their own pair, separate from
        // the city rows of that county.
        cmd.CommandText = $@"SELECT {Q("GeoCounty")}, {Q("GeoCity")}, {Q("TaxCatCode")} FROM {Q("CityReporting")} WHERE {inForce}
            UNION ALL
            SELECT {Q("GeoCounty")}, 0, {Q("TaxCatCode")} FROM {Q("CountyReporting")} WHERE {inForce}
            ORDER BY 1, 2";
        AddParam(cmd, "@gs", geoState);
        AddParam(cmd, "@asOf", month);

        // A pair is added on its first row even if none of its categories is requested.
        var byPair = new Dictionary<(short, short), ReportingJurisdiction>();
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // Convert.ToInt16 accepts whatever numeric type the provider returns and throws if a
            // value does not fit in a short.
            var county = Convert.ToInt16(reader.GetValue(0));
            var city = Convert.ToInt16(reader.GetValue(1));
            var cat = Convert.ToInt16(reader.GetValue(2));
            if (!byPair.TryGetValue((county, city), out var j))
                byPair[(county, city)] = j = new ReportingJurisdiction { GeoCounty = county, GeoCity = city };
            if (taxCategories.Contains(cat)) j.TaxCats.Add(cat);
        }
        return byPair.Values.ToList();
    }

    private static void AddParam(DbCommand cmd, string name, object? value)
    {
        var p = cmd.CreateParameter();
        p.ParameterName = name;
        // A null value is sent as DBNull.Value so the parameter still binds.
        p.Value = value ?? DBNull.Value;
        cmd.Parameters.Add(p);
    }
}
