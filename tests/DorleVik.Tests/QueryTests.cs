/*
 * Checks the engine's read-side services against companies built through GenerationTests' helpers.
 * The areas covered are company lookup and details, reference data, import setups (find, load,
 * extract, save, copy), the import error HTML report, release info, and copying a table through a
 * saved profile. Each test opens its own connection. Tests that change shared rows either roll
 * them back in a transaction or restore them.
 */
using System.Data.Common;
using DorleVik.Engine;
using DorleVik.Engine.Models;
using Xunit;

namespace DorleVik.Tests;

[Collection("qrdm")]
public class QueryTests(QrdmFixture db)
{
    /// <summary>
    /// Generates a new company with two AZ locations and one division on a connection of its own,
    /// which is closed before returning; callers open their own connection.
    /// </summary>
    private async Task<(GenerationParameters Parameters, GenerationResult Result)> CompanyAsync()
    {
        await using var conn = await db.OpenAsync();
        var p = await new DeterministicParameterBuilder(db.Provider, true).BuildAsync(conn, GenerationTests.CreateRequest(2, "AZ"));
        p.Divisions.Add(new DivisionParams { Code = "DIV1", Name = "Division 1" });
        return (p, await GenerationTests.GenerateAsync(db, p));
    }

    [Fact]
    public async Task CompanyQueryService_MatchesAndDetailsAGeneratedCompany()
    {
        var (p, result) = await CompanyAsync();
        await using var conn = await db.OpenAsync();
        var service = new CompanyQueryService(isPostgres: true);

        // The lookup matches on code before name. "nobody" matches no name, yet the code still
        // finds the company. An unknown code with the shared "Test Company" name matches by name,
        // and matching neither gives null.
        var byCode = await service.CheckCompanyAsync(conn, p.Company.Code, "nobody");
        Assert.Equal((result.Company.CmpID, "code"), (byCode!.CmpID, byCode.MatchedOn));
        Assert.Equal("name", (await service.CheckCompanyAsync(conn, "NOPE", "Test Company"))!.MatchedOn);
        Assert.Null(await service.CheckCompanyAsync(conn, "NOPE", "Nobody Inc"));

        // Details list the locations in code order. Departments are empty because none were added,
        // and an unknown CmpID such as -1 gives null.
        var details = (await service.GetCompanyDetailsAsync(conn, result.Company.CmpID))!;
        Assert.Equal(p.Company.Code, details.Company.Code);
        Assert.Equal(new[] { "LOC001", "LOC002" }, details.Locations.Select(l => l.Code));
        Assert.Equal(p.Locations[0].GeoCity, details.Locations[0].GeoCity);
        Assert.True(details.Locations[0].InCity);
        Assert.Equal(new[] { 100, 101 }, details.Returns.Select(r => r.RetID).Order());
        Assert.Equal("DIV1", Assert.Single(details.Divisions).Code);
        Assert.Empty(details.Departments);
        Assert.Null(await service.GetCompanyDetailsAsync(conn, -1));
    }

    [Fact]
    public async Task ReferenceDataService_LooksUpStatesPlacesReturnsAndImports()
    {
        var (_, result) = await CompanyAsync();
        await using var conn = await db.OpenAsync();
        var refData = new ReferenceDataService(db.Provider, true);

        // The states come back in alphabetical order. The abbreviation lookup ignores surrounding
        // spaces and case, so " co " finds CO with GeoState 6.
        Assert.Equal(new[] { "AZ", "CO", "DE" }, (await refData.GetStatesAsync(conn)).Select(s => s.StateAbbr));
        Assert.Equal((short)6, (await refData.GetStateByAbbrAsync(conn, " co "))!.GeoState);
        Assert.Null(await refData.GetStateByAbbrAsync(conn, "ZZ"));
        Assert.Equal(new[] { "Maricopa", "Pima" }, (await refData.GetCountiesAsync(conn, 3)).Select(c => c.CountyName));
        // Four cities lie in county 2 of state 6 and eight in the whole state. Only five of them
        // are active at the given date, returned sorted by name.
        Assert.Equal(4, (await refData.GetCitiesAsync(conn, 6, 2)).Count);
        Assert.Equal(8, (await refData.GetCitiesAsync(conn, 6)).Count);
        Assert.Equal(new[] { "Colorado Springs", "Denver", "Englewood", "Glendale", "Sheridan" },
            (await refData.GetActiveCitiesAsync(conn, 6, new DateTime(2026, 4, 1))).Select(c => c.CityName));
        Assert.Equal(new short[] { 1, 2, 3, 4, 5, 6 }, (await refData.GetTaxCategoriesAsync(conn, 3)).Select(t => t.TaxCatCode));
        Assert.Equal(5, (await refData.GetDeductionCategoriesAsync(conn)).Count);
        Assert.Equal(new[] { 1, 4, 5 }, (await refData.GetStateDeductionCategoriesAsync(conn, 6)).Select(c => c.CatID));
        var deductions = await refData.GetCompanyDeductionsAsync(conn, result.Company.CmpID);
        // Every deduction row stored for the company is returned, and each has type 1 or 2.
        Assert.Equal(await QrdmFixture.CountAsync(conn, "CompanyDeductions", $"\"CmpID\" = {result.Company.CmpID}"), deductions.Count);
        Assert.All(deductions, d => Assert.Contains(d.DedType, new short[] { 1, 2 }));
        // All of the company's locations lie in state 3, so a single value comes back.
        Assert.Equal(new short[] { 3 }, await refData.GetCompanyLocationGeoStatesAsync(conn, result.Company.CmpID));
        // Without a state, all four return definitions come back; state 3 narrows them to 100 and
        // 101.
        Assert.Equal(new[] { 100, 101, 102, 200 }, (await refData.GetReturnDefinitionsAsync(conn)).Select(r => r.RetID).Order());
        Assert.Equal(new[] { 100, 101 }, (await refData.GetReturnDefinitionsAsync(conn, 3)).Select(r => r.RetID).Order());
        // Import types keep the order the service returns, 8 before 4.
        Assert.Equal(new[] { 8, 4 }, (await refData.GetImportTypesAsync(conn)).Select(t => t.ImpTypeID));
        var fields = await refData.GetImportFieldsAsync(conn, 8);
        Assert.Equal(17, fields.Count);
        // The fifth field of import type 8 is GeoCode, 0 to 9 characters wide, enough for the
        // 9-digit codes.
        Assert.Equal(("GeoCode", (byte)0, 9), (fields[4].Name, fields[4].MinWidth, fields[4].MaxWidth));
    }

    [Fact]
    public async Task ImportSetups_FindLoadListExtractSaveAndLoadBack()
    {
        var (p, result) = await CompanyAsync();
        await using var conn = await db.OpenAsync();
        var builder = new ImportSetupBuilder(true);

        // Any existing separate-tax setup may be found, so the id only has to lie between 1 and
        // the id just created.
        var first = await builder.FindSetupByTypeAsync(conn, separateTax: true);
        Assert.InRange(first!.Value, 1, result.ImportSetupId);
        var fields = await builder.LoadFieldsAsync(conn, result.ImportSetupId);
        var expected = ImportSetupBuilder.BuildFieldList(true, p);
        Assert.Equal(expected.Select(f => (f.FieldID, f.Name, f.Width)), fields.Select(f => (f.FieldID, f.Name, f.Width)));
        // Loaded fields are numbered by position, 1 to the field count, and the fields match
        // BuildFieldList for the same parameters.
        Assert.Equal(Enumerable.Range(1, fields.Count), fields.Select(f => f.Start));

        var manager = new ImportSetupManager(db.Provider, true);
        var summary = (await manager.GetAllSetupsAsync(conn)).Single(s => s.ImpSetupID == result.ImportSetupId);
        Assert.Equal(("Separate Tax with GeoCode/Location Code", (short)2, (short)1, fields.Count, "Delimited"),
            (summary.TypeName, summary.FileType, summary.DataStartLine, summary.FieldCount, summary.FileTypeDisplay));

        // The extracted profile keeps the generated setup's name and all of its fields.
        var profile = await manager.ExtractSetupAsync(conn, result.ImportSetupId, "127.0.0.1", "qrdm");
        Assert.Equal(result.ImportSetupName, profile.SetupName);
        Assert.Equal(fields.Count, profile.FieldCount);
        var path = Path.Combine(TestFolders.NewDir(), "setup.json");
        await ImportSetupManager.SaveToFileAsync(profile, path);
        var loaded = await ImportSetupManager.LoadFromFileAsync(path);
        // Loading the profile inserts a copy under a new name and id, with the same FieldID, Start
        // and Width per field.
        var copyId = await manager.LoadSetupAsync(conn, loaded, "Copied setup");

        Assert.NotEqual(result.ImportSetupId, copyId);
        var copy = (await manager.GetAllSetupsAsync(conn)).Single(s => s.ImpSetupID == copyId);
        Assert.Equal(("Copied setup", fields.Count, summary.TypeName), (copy.Name, copy.FieldCount, copy.TypeName));
        Assert.Equal(fields.Select(f => (f.FieldID, f.Start, f.Width)),
            (await builder.LoadFieldsAsync(conn, copyId)).Select(f => (f.FieldID, f.Start, f.Width)));
        // Extracting an unknown setup id throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => manager.ExtractSetupAsync(conn, -1, null, null));

        // A field row the target table can't hold leaves no part of the setup behind.
        loaded.Fields[^1]["NoSuchColumn"] = 1;
        await Assert.ThrowsAnyAsync<DbException>(() => manager.LoadSetupAsync(conn, loaded, "Broken setup"));
        // The failed load must leave no setup header with the new name.
        Assert.DoesNotContain(await manager.GetAllSetupsAsync(conn), s => s.Name == "Broken setup");
    }

    [Fact]
    public async Task ImportErrorReport_ListsEncodedRowsOrSaysNone()
    {
        await using var conn = await db.OpenAsync();
        // Three rows are inserted without a column list, so the values follow the table's column
        // order: two rows for audit 9001 and one for 9002.
        await QrdmFixture.ExecAsync(conn, """
            INSERT INTO ImportErrors VALUES (9001, 2, 1, 'Error', 'Bad <b>rate</b> & more', '030010001', 'LOC001', '1', 'ACME'),
                (9001, 1, 3, 'Warning', 'Unknown location', NULL, 'LOC009', NULL, 'ACME'), (9002, 1, 1, 'Error', 'Late', NULL, NULL, NULL, NULL)
            """);

        // The report counts all three rows across both audits and HTML-encodes each message.
        // Within audit 9001, the row with 1 in its second column comes before the row with 2,
        // although it was inserted later.
        var html = await ImportErrorReportGenerator.GenerateHtmlAsync(conn, new List<int> { 9001, 9002 }, "qrdm");
        Assert.Contains("Audit IDs 9001, 9002", html);
        Assert.Contains("3 errors", html);
        Assert.Contains("Bad &lt;b&gt;rate&lt;/b&gt; &amp; more", html);
        Assert.True(html.IndexOf("Unknown location") < html.IndexOf("Bad &lt;b&gt;"));

        // An audit with no rows gets the singular heading and the no-errors line.
        var empty = await ImportErrorReportGenerator.GenerateHtmlAsync(conn, new List<int> { 9999 }, "qrdm");
        Assert.Contains("Audit ID 9999", empty);
        Assert.Contains("No errors found for this audit ID.", empty);
    }

    [Fact]
    public async Task ReleaseInfo_ReadsLatestOrNullWhenEmpty()
    {
        await using var conn = await db.OpenAsync();
        // The display string joins the latest release's period, version 41 and update 5, and the
        // provider reads the same version number.
        var info = (await DatabaseVersionChecker.GetReleaseInfoAsync(conn, isPostgres: true))!;
        Assert.Equal("2026-04 (v41, update 5)", info.DisplayVersion);
        Assert.Equal(41, await db.Provider.GetDatabaseVersionAsync(conn));

        // The transaction lets the test insert and delete release rows and then roll back, so
        // other tests see the original data.
        await using var txn = await conn.BeginTransactionAsync();
        // An older version's higher update is not paired with the latest version.
        await QrdmFixture.ExecAsync(conn, "INSERT INTO \"DatabaseReleaseInfo\" VALUES (40, '2026-01-01', 9)");
        Assert.Equal("2026-04 (v41, update 5)", (await DatabaseVersionChecker.GetReleaseInfoAsync(conn, isPostgres: true))!.DisplayVersion);
        // With the table empty, no release info is returned.
        await QrdmFixture.ExecAsync(conn, "DELETE FROM \"DatabaseReleaseInfo\"");
        Assert.Null(await DatabaseVersionChecker.GetReleaseInfoAsync(conn, isPostgres: true));
        await txn.RollbackAsync();
    }

    [Fact]
    public async Task TableCopy_ThroughProfileKeepsIdentityValues()
    {
        // Generating a company first makes sure Company has at least one row to copy.
        await CompanyAsync();
        var provider = DatabaseProviderFactory.Create(DatabaseProviderType.Postgres);
        await using var conn = await db.OpenAsync();

        // CmpID is Company's first column and its identity column, while DataOptions has none.
        Assert.Equal("CmpID", (await provider.GetColumnNamesAsync(conn, "Company"))[0]);
        Assert.Equal("CmpID", await provider.GetIdentityColumnAsync(conn, "Company"));
        Assert.Null(await provider.GetIdentityColumnAsync(conn, "DataOptions"));
        var rows = await provider.ReadTableAsync(conn, "Company");
        var path = Path.Combine(TestFolders.NewDir(), "profile.json");
        await ProfileManager.SaveProfileAsync(new DataProfile { Tables = { ["Company"] = rows } }, path);

        // The table is emptied and then refilled from the saved profile, writing the CmpID values
        // as they were.
        await provider.ClearTableAsync(conn, "Company");
        Assert.Empty(await provider.ReadTableAsync(conn, "Company"));
        var loaded = (await ProfileManager.LoadProfileAsync(path)).Tables["Company"];
        await provider.WriteTableAsync(conn, "Company", loaded, "CmpID");

        var back = await provider.ReadTableAsync(conn, "Company");
        Assert.Equal(rows.Select(r => (r["CmpID"], r["Code"], r["CmpGUID"], r["DBA"])), back.Select(r => (r["CmpID"], r["Code"], r["CmpGUID"], r["DBA"])));
        // The next generated company gets the highest copied CmpID plus one, so identity numbering
        // continues after the rewritten values.
        var maxId = rows.Max(r => (int)r["CmpID"]!);
        var next = (await new DeterministicParameterBuilder(db.Provider, true).BuildAsync(conn, GenerationTests.CreateRequest(1, "AZ")));
        Assert.Equal(maxId + 1, (await GenerationTests.GenerateAsync(db, next)).Company.CmpID);

        // A table name that carries extra SQL is rejected with ArgumentException.
        Assert.Throws<ArgumentException>(() => provider.ReadTableAsync(conn, "Company; DROP TABLE x").GetAwaiter().GetResult());
    }
}
