/*
 * Runs one full generation over a single connection, which is opened here and disposed when the
 * method ends. The order is fixed: the company profile first, then an import setup named from the
 * company code and local time, then the monthly data files. The file step reads the profile's
 * company, divisions and departments and uses the setup's field mappings for layout. Its paths and
 * counts are copied onto the GenerationResult that the profile builder returned, and that result
 * is handed back.
 */
using System.Data.Common;
using DorleVik.Engine.Models;

namespace DorleVik.Engine;

public class DataGenerationOrchestrator
{
    private readonly IDatabaseProvider _provider;
    /// <summary>
    /// Passed to each builder and to RateResolver so their SQL uses the matching dialect.
    /// </summary>
    private readonly bool _isPostgres;
    private const string Log = "Orchestrator";

    public DataGenerationOrchestrator(IDatabaseProvider provider, bool isPostgres)
    {
        _provider = provider;
        _isPostgres = isPostgres;
    }

    public async Task<GenerationResult> GenerateAsync(
        GenerationParameters parameters,
        ConnectionInfo connectionInfo,
        string outputDirectory,
        IProgress<string>? progress = null,
        int? seed = null)
    {
        NatLog.Trace(Log, $"Starting generation: Company={parameters.Company.Code}, Locations={parameters.Locations.Count}, Returns={parameters.Returns.Count}");
        NatLog.Trace(Log, $"DB={connectionInfo.Database}@{connectionInfo.Server}, Output={outputDirectory}");
        NatLog.Trace(Log, $"Volume={parameters.DataVolume.Volume}, TaxCats=[{string.Join(",", parameters.DataVolume.TaxCategories)}], Period={parameters.DataVolume.StartPeriod:yyyy-MM} to {parameters.DataVolume.EndPeriod:yyyy-MM}");

        // Every step runs on this one connection, and `await using` closes it even if a step
        // throws.
        await using var conn = _provider.CreateConnection(connectionInfo);
        await conn.OpenAsync();
        NatLog.Trace(Log, $"DB connection opened");

        // Step 1: Create company profile
        progress?.Report("Creating company profile...");
        var profileBuilder = new CompanyProfileBuilder(_isPostgres);
        var result = await profileBuilder.BuildAsync(conn, parameters);
        NatLog.Trace(Log, $"Company profile created: CmpID={result.Company.CmpID}");

        // Step 2: Create import setup
        var setupName = $"NatGen - {parameters.Company.Code} - {DateTime.Now:yyyyMMdd-HHmmss}";
        progress?.Report($"Creating import setup: {setupName}...");
        var setupBuilder = new ImportSetupBuilder(_isPostgres);
        // The field mappings returned here fix the column order and widths of every data file.
        var (importSetupId, fieldMappings) = await setupBuilder.BuildAsync(conn, parameters, setupName);
        result.ImportSetupId = importSetupId;
        result.ImportSetupName = setupName;
        NatLog.Trace(Log, $"Import setup created: ID={importSetupId}, Name={setupName}, Fields={fieldMappings.Count}");

        // Step 3: Generate data files
        var exportFileName = $"{parameters.Company.Code}_{DateTime.Now:yyyyMMdd_HHmmss}";
        progress?.Report("Generating data files...");
        var rateResolver = new RateResolver(_isPostgres);
        // A null seed gives different random data on each run; a fixed seed repeats the random
        // choices.
        var dataGen = new DataFileGenerator(rateResolver, seed);
        var dataResult = await dataGen.GenerateAsync(conn, parameters, result, fieldMappings, outputDirectory, exportFileName, progress);
        // The profile's result object is filled in with the file outcome and then returned, so the
        // caller gets one record for the whole run.
        result.DataFilePaths = dataResult.FilePaths;
        result.TotalTransactions = dataResult.TotalTransactions;
        result.TotalPeriods = dataResult.TotalPeriods;
        NatLog.Trace(Log, $"Generation complete: {dataResult.TotalTransactions} transactions, {dataResult.TotalPeriods} periods, {dataResult.FilePaths.Count} files");

        progress?.Report($"Done! {dataResult.TotalTransactions} transactions across {dataResult.TotalPeriods} periods in {dataResult.FilePaths.Count} files.");
        return result;
    }
}
