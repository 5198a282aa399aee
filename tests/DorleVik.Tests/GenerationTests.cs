/*
 * Runs the generation engine against the shared PostgreSQL database and checks both of its stages:
 * DeterministicParameterBuilder turning a request into GenerationParameters, and
 * DataGenerationOrchestrator writing those parameters as rows, an import setup and data files.
 * CreateRequest and GenerateAsync are internal so QueryTests can build companies the same way.
 * Each request gets a fresh company code, so companies left by earlier tests never clash with new
 * ones. Fixed seeds make repeated builds comparable.
 */
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using DorleVik.Engine;
using DorleVik.Engine.Models;
using Xunit;

namespace DorleVik.Tests;

/// <summary>
/// Every class in the "qrdm" collection shares one QrdmFixture, and xUnit runs the classes of one
/// collection one after another. These tests rely on that because they all write to the same
/// database.
/// </summary>
[Collection("qrdm")]
public class GenerationTests(QrdmFixture db)
{
    /// <summary>
    /// The start period the builder is expected to pick for a create request; tests that need
    /// another month set StartPeriod themselves.
    /// </summary>
    private static readonly DateTime April = new(2026, 4, 1);

    /// <summary>
    /// The code is "T" plus the first ten hex digits of a new GUID, 11 characters in all, so no
    /// earlier test has used it. Seed 7 keeps the builder's random choices the same from one call
    /// to the next.
    /// </summary>
    internal static DeterministicGenerationRequest CreateRequest(int locations, params string[] states) => new()
    {
        Mode = "create", CompanyCode = "T" + Guid.NewGuid().ToString("N")[..10], CompanyName = "Test Company",
        StateAbbreviations = states.ToList(), LocationCount = locations, TaxCategoryMode = "standard", Seed = 7,
    };

    /// <summary>
    /// Without an output folder each run writes into a fresh directory from TestFolders, so the
    /// data files of different tests never mix.
    /// </summary>
    internal static async Task<GenerationResult> GenerateAsync(QrdmFixture db, GenerationParameters parameters, string? output = null)
        => await new DataGenerationOrchestrator(db.Provider, true).GenerateAsync(parameters, db.Info, output ?? TestFolders.NewDir(), null, 3);

    [Fact]
    public async Task CreateMode_SpreadsLocationsOverActiveCitiesOfValidStates()
    {
        await using var conn = await db.OpenAsync();
        var builder = new DeterministicParameterBuilder(db.Provider, true);
        // "co" is accepted in lower case and "ZZ" is no known state, so only AZ and CO remain to
        // share the seven locations.
        var request = CreateRequest(7, "AZ", "co", "ZZ");

        var p = await builder.BuildAsync(conn, request);

        // Seven locations over two states: AZ, listed first, gets four and CO gets three, in state
        // order.
        Assert.Equal(new[] { "AZ", "AZ", "AZ", "AZ", "CO", "CO", "CO" }, p.Locations.Select(l => l.State));
        var activeCo = new[] { "Denver", "Glendale", "Sheridan", "Englewood", "Colorado Springs" };
        // CO locations fall only in the cities active at the start period, the same five that
        // QueryTests reads with GetActiveCitiesAsync.
        Assert.All(p.Locations.Where(l => l.State == "CO"), l => Assert.Contains(l.City, activeCo));
        // No two locations share a (state, county, city) triple.
        Assert.Equal(p.Locations.Count, p.Locations.Select(l => (l.GeoState, l.GeoCounty, l.GeoCity)).Distinct().Count());
        // Each location's first tax category is 1, and any others come from categories 1 to 4.
        Assert.All(p.Locations, l => { Assert.Equal(1, l.TaxCategories[0]); Assert.Subset(new HashSet<short> { 1, 2, 3, 4 }, l.TaxCategories.ToHashSet()); });
        Assert.Equal(new[] { 100, 101, 200 }, p.Returns.Select(r => r.RetID).Order());
        Assert.Equal(April, p.DataVolume.StartPeriod);
        // The company takes AZ's GeoState, 3, which is the value QueryTests also reads for AZ
        // locations.
        Assert.Equal((short)3, p.Company.GeoState);

        // A second build of the same request, with the same seed and code, must serialize to the
        // same locations, so the choices depend only on the request.
        var again = await builder.BuildAsync(conn, request);
        Assert.Equal(JsonSerializer.Serialize(p.Locations), JsonSerializer.Serialize(again.Locations));

        // When no listed state is valid, the build throws instead of returning an empty location
        // list.
        var none = await Assert.ThrowsAsync<InvalidOperationException>(() => builder.BuildAsync(conn, CreateRequest(2, "ZZ")));
        Assert.Contains("No valid states", none.Message);
    }

    [Fact]
    public async Task ExistingMode_ReadsCompanyFiltersStatesTopsUpAndFindsMissingReturns()
    {
        await using var conn = await db.OpenAsync();
        var builder = new DeterministicParameterBuilder(db.Provider, true);
        // Four locations give AZ two (LOC001, LOC002) and CO two. Dropping return 101 before
        // generating leaves the stored company without it.
        var created = await builder.BuildAsync(conn, CreateRequest(4, "AZ", "CO"));
        created.Returns.RemoveAll(r => r.RetID == 101);
        var cmpId = (await GenerateAsync(db, created)).Company.CmpID;

        // Existing mode reads the company by CmpID instead of creating one. Naming only AZ keeps
        // its AZ locations, and SetupReturns asks for the returns the company lacks.
        var existing = new DeterministicGenerationRequest
        {
            Mode = "existing", CmpID = cmpId, StateAbbreviations = { "AZ" }, TaxCategoryMode = "standard", SetupReturns = true, Seed = 1,
        };
        var p = await builder.BuildAsync(conn, existing);

        Assert.Equal(cmpId, p.CmpID);
        Assert.Equal(created.Company.Code, p.Company.Code);
        // The two stored AZ locations come first with their own codes, and three added ones coded
        // RND003 to RND005 bring the list to five. The CO locations are left out.
        Assert.Equal(new[] { "LOC001", "LOC002", "RND003", "RND004", "RND005" }, p.Locations.Select(l => l.Code));
        Assert.All(p.Locations, l => Assert.Equal((short)3, l.GeoState));
        // Five distinct (county, city) pairs show that the added locations avoid the places of the
        // stored ones.
        Assert.Equal(5, p.Locations.Select(l => (l.GeoCounty, l.GeoCity)).Distinct().Count());
        // Both AZ returns are listed, and only 101, removed before generation, counts as new.
        Assert.Equal(new[] { 100, 101 }, p.Returns.Select(r => r.RetID).Order());
        Assert.Equal(101, Assert.Single(p.NewReturns).RetID);

        // In allReporting mode no locations are built; the data volume instead asks for every
        // reporting combination, without random tax categories.
        existing.TaxCategoryMode = "allReporting";
        var all = await builder.BuildAsync(conn, existing);
        Assert.Empty(all.Locations);
        Assert.True(all.DataVolume.AllReportingCombinations);
        Assert.False(all.DataVolume.RandomizeTaxCategories);

        existing.CmpID = null;
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => builder.BuildAsync(conn, existing));
        Assert.Contains("CmpID is required", error.Message);
    }

    [Fact]
    public async Task Generate_SeparateDelimited_InsertsProfileSetupAndTaxedRows()
    {
        await using var conn = await db.OpenAsync();
        var p = await new DeterministicParameterBuilder(db.Provider, true).BuildAsync(conn, CreateRequest(3, "AZ"));
        // One division and one department are added so that each of their tables gets a row.
        p.Divisions.Add(new DivisionParams { Code = "DIV1", Name = "Division 1" });
        p.Departments.Add(new DepartmentParams { Code = "DEP1", Name = "Department 1" });
        // Three monthly periods with four rows per location per period: 3 locations × 4 = 12 rows
        // a file, and × 3 periods = 36 rows.
        p.DataVolume.StartPeriod = new DateTime(2026, 2, 1);
        p.DataVolume.CustomTransactionsPerLocationPerPeriod = 4;
        var output = Path.Combine(TestFolders.NewDir(), "out");

        var result = await GenerateAsync(db, p, output);

        // Column names are quoted because PostgreSQL folds unquoted names to lower case. The
        // location history tables have no CmpID, so they are counted by the company's LocIDs.
        var id = $"\"CmpID\" = {result.Company.CmpID}";
        var locIds = $"\"LocID\" IN ({string.Join(",", result.Locations.Select(l => l.LocID))})";
        // History tables hold one row per location, settings hold four per location (3 × 4 = 12),
        // and returns are the two AZ returns 100 and 101, of which 101 has FilingFreq 1.
        foreach (var (table, where, count) in new[] {
            ("Company", id, 1), ("Division", id, 1), ("Department", id, 1), ("Location", id, 3), ("LocationHistory", locIds, 3),
            ("LocationPhysicalHistory", locIds, 3), ("LocationSpecificSettings", locIds, 12), ("ReturnsActive", id, 2),
            ("ReturnsRuleSettings", id, 3), ("ReturnsSpecSettings", id, 6), ("ReturnSchedules", id, 2), ("ReturnsPpmtSettings", id, 2),
            ("ReturnsSchedSpecSettings", id, 2), ("DataOptions", id, 1), ("CompanyGlobalSettings", id, 1), ("CompanyExtraTriggers", id, 1),
            ("PmtReqSettings", id, 1), ("ReturnsActive", id + " AND \"RetID\" = 101 AND \"FilingFreq\" = 1", 1) })
            Assert.Equal(count, await QrdmFixture.CountAsync(conn, table, where));
        // The number of deductions varies between two and three, so only the range is fixed.
        Assert.InRange(await QrdmFixture.CountAsync(conn, "CompanyDeductions", id), 2, 3);

        var fields = await new ImportSetupBuilder(true).LoadFieldsAsync(conn, result.ImportSetupId);
        Assert.Equal(47, fields.Count);
        Assert.Equal(1, await QrdmFixture.CountAsync(conn, "ImportSetups", $"\"ImpSetupID\" = {result.ImportSetupId} AND \"ImpTypeID\" = 4"));

        Assert.Equal(3, result.TotalPeriods);
        Assert.Equal(36, result.TotalTransactions);
        // Each data file name ends in the yyyyMM of its period, with one file per period.
        Assert.Equal(new[] { "202602", "202603", "202604" }, result.DataFilePaths.Select(f => Path.GetFileNameWithoutExtension(f)[^6..]));
        var codes = (await new ReferenceDataService(db.Provider, true).GetCompanyDeductionsAsync(conn, result.Company.CmpID)).Select(d => d.Code).ToHashSet();
        // GeoCodes are state (2 digits), county (3) and city (4), zero-padded; state 3, county 1,
        // city 1 gives "030010001".
        var geoCodes = result.Locations.Select(l => $"{l.GeoState:D2}{l.GeoCounty:D3}{l.GeoCity:D4}").ToHashSet();
        var lines = File.ReadAllLines(result.DataFilePaths[2]);
        Assert.Equal(12, lines.Length);
        foreach (var line in lines)
        {
            // Cells are split on commas, so every line must have exactly one cell per setup field.
            var cells = line.Split(',');
            Assert.Equal(fields.Count, cells.Length);
            // Cell finds a field by name in the setup's order; Amount parses it with the invariant
            // culture because the file writes '.' decimals.
            string Cell(string name) => cells[fields.FindIndex(f => f.Name == name)];
            decimal Amount(string name) => decimal.Parse(Cell(name), CultureInfo.InvariantCulture);
            Assert.Equal($"\"{result.Company.Code}\"", Cell("Company Code"));
            Assert.Equal("\"DIV1\"", Cell("Division Code"));
            Assert.Contains(Cell("GeoCode").Trim('"'), geoCodes);
            Assert.Contains(short.Parse(Cell("Tax Category Code")), new short[] { 1, 2, 3, 4 });
            // The taxable base is gross minus the state exemption minus the city non-taxable
            // amount. State tax is 5.6% and city tax 2%, rounded to cents: 1000.00 taxable gives
            // 56.00 and 20.00, and no district tax.
            var taxable = Amount("Gross") - Amount("Exempt Amount State 1") - Amount("Non-Taxable Amount City 1");
            Assert.Equal(taxable, Amount("Taxable County"));
            Assert.Equal(Math.Round(taxable * 0.056m, 2), Amount("Tax State"));
            Assert.Equal(Math.Round(taxable * 0.02m, 2), Amount("Tax City"));
            Assert.Equal(0m, Amount("Tax District"));
            // A city exemption must carry one of this company's deduction codes, and the second
            // state exemption column stays empty.
            if (Amount("Exempt Amount City 1") > 0) Assert.Contains(Cell("Exempt Code City 1").Trim('"'), codes);
            Assert.Equal("", Cell("Exempt Amount State 2"));
        }

        // Two runs with seed 9 that differ only in their last argument must write identical lines,
        // so the output depends on the seed and inputs and not on that argument.
        var again = await new DataFileGenerator(new RateResolver(true), 9).GenerateAsync(conn, p, result, fields, output, "first");
        var repeat = await new DataFileGenerator(new RateResolver(true), 9).GenerateAsync(conn, p, result, fields, output, "second");
        Assert.Equal(File.ReadAllLines(again.FilePaths[0]), File.ReadAllLines(repeat.FilePaths[0]));
    }

    [Fact]
    public async Task Generate_CombinedFixedWidthAndAllReporting()
    {
        await using var conn = await db.OpenAsync();
        var builder = new DeterministicParameterBuilder(db.Provider, true);
        // Two CO locations. Turning SeparateTax off and setting FileType 1 switch to the combined
        // fixed-width layout of 15 fields.
        var p = await builder.BuildAsync(conn, CreateRequest(2, "CO"));
        p.ImportConfig.SeparateTax = false;
        p.ImportConfig.FileType = 1;
        p.DataVolume.CustomTransactionsPerLocationPerPeriod = 3;
        p.DataVolume.AnnualRevenueTarget = 720_000m;

        var result = await GenerateAsync(db, p);

        var fields = await new ImportSetupBuilder(true).LoadFieldsAsync(conn, result.ImportSetupId);
        Assert.Equal(15, fields.Count);
        // Only the start period is written: one file of 2 locations × 3 rows = 6 lines.
        var lines = File.ReadAllLines(Assert.Single(result.DataFilePaths));
        Assert.Equal(6, lines.Length);
        // A field's zero-based offset is the sum of the widths before it; widths 15 and 10 put the
        // third field at 25.
        decimal Amount(string line, string name)
        {
            var i = fields.FindIndex(f => f.Name == name);
            return decimal.Parse(line.Substring(fields.Take(i).Sum(f => f.Width), fields[i].Width), CultureInfo.InvariantCulture);
        }
        foreach (var line in lines)
        {
            // Each line is exactly as long as all the widths added up, and its first 15 characters
            // hold the company code padded with spaces.
            Assert.Equal(fields.Sum(f => f.Width), line.Length);
            Assert.Equal(result.Company.Code.PadRight(15), line[..15]);
            var taxable = Amount(line, "Gross") - Amount(line, "Exempt Amount 1") - Amount(line, "Non-Taxable Amount 1");
            Assert.Equal(taxable, Amount(line, "Taxable"));
            // Combined tax is 7.5% of the taxable amount; 2000.00 taxable gives 150.00.
            Assert.Equal(Math.Round(taxable * 0.075m, 2), Amount(line, "Tax"));
        }
        // A year of this month's rows comes to about the target: 720000 / 12 / 6 rows = 10000 a row on average.
        Assert.InRange(lines.Average(l => Amount(l, "Gross")), 5000m, 15000m);

        // Reading the same company in allReporting mode writes one row per reporting combination.
        // The third and fourth cells of each row give the GeoCode and the tax category, in the
        // order asserted below.
        var existing = new DeterministicGenerationRequest { Mode = "existing", CmpID = result.Company.CmpID, StateAbbreviations = { "CO" }, TaxCategoryMode = "allReporting" };
        var all = await builder.BuildAsync(conn, existing);
        var allResult = await GenerateAsync(db, all);
        var rows = File.ReadAllLines(Assert.Single(allResult.DataFilePaths)).Select(l => l.Split(',')).ToList();
        Assert.Equal(new[] { "060010000:1", "060010000:2", "060010000:5", "060020001:1", "060020001:3" },
            rows.Select(r => $"{r[2].Trim('"')}:{r[3]}"));
        // The second cell of every row is an empty quoted string.
        Assert.All(rows, r => Assert.Equal("\"\"", r[1]));
    }

    [Fact]
    public async Task Generate_FailingStepRollsBackTheCompany()
    {
        await using var conn = await db.OpenAsync();
        var p = await new DeterministicParameterBuilder(db.Provider, true).BuildAsync(conn, CreateRequest(2, "AZ"));
        // A null name on the second location makes its insert fail in the database.
        p.Locations[1].Name = null!;

        await Assert.ThrowsAnyAsync<DbException>(() => GenerateAsync(db, p));

        // Neither the company nor its first location, inserted before the failing one, may remain.
        // A LOC001 row whose CmpID matches no company would show that the location outlived its
        // company.
        Assert.Equal(0, await QrdmFixture.CountAsync(conn, "Company", $"\"Code\" = '{p.Company.Code}'"));
        Assert.Equal(0, await QrdmFixture.CountAsync(conn, "Location", $"\"Code\" = 'LOC001' AND \"CmpID\" NOT IN (SELECT \"CmpID\" FROM \"Company\")"));
    }

    [Fact]
    public async Task GenerationParameters_SaveAndLoadRoundTrip()
    {
        await using var conn = await db.OpenAsync();
        var p = await new DeterministicParameterBuilder(db.Provider, true).BuildAsync(conn, CreateRequest(3, "AZ", "CO"));
        var path = Path.Combine(TestFolders.NewDir(), "parameters.json");

        await GenerationParameters.SaveAsync(p, path);
        var loaded = await GenerationParameters.LoadAsync(path);

        // The loaded object must serialize exactly like the saved one, and the saved file must
        // hold no cmpID property.
        Assert.Equal(JsonSerializer.Serialize(p), JsonSerializer.Serialize(loaded));
        Assert.DoesNotContain("\"cmpID\"", File.ReadAllText(path));
    }
}
