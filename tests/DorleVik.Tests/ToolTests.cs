/*
 * Exercises the engine's helper tools in isolation: INI table parsing, tax category bitmask
 * decoding, connection string building, the CLI tool cache and its version lookups, program-files
 * version caching, profile JSON round trips, logging and release version comparison. Each test
 * works in its own fresh folder from TestFolders.NewDir, so files from one test never collide with
 * another. MakeZip builds small archives on disk for the extraction tests. FakeHandler replaces
 * the network by answering every HttpClient request through a delegate, which also lets a test
 * capture the request that was sent.
 */
using System.IO.Compression;
using System.Net;
using System.Text;
using DorleVik.Engine;
using DorleVik.Engine.Models;
using Xunit;

namespace DorleVik.Tests;

public class ToolTests
{
    [Fact]
    public void IniParser_ReadsUtf16TablesByIndex()
    {
        var path = Path.Combine(TestFolders.NewDir(), "tables.ini");
        // The file is UTF-16 with CRLF breaks and lists Table5 before Table1, so the assertions
        // check that tables come back ordered by index rather than file order, that the comment
        // line is skipped, and that lookup by name ignores case ("company" finds Company).
        File.WriteAllText(path, string.Join("\r\n",
            "[General]", "DatabaseVersion=41", "; comment",
            "Table5=Location", "Table5_R1=CmpID,Code", "Table5_R2=CmpID,Company,DivID,Division,Extra",
            "Table5_AdditionalRules=TD",
            "Table1=Company", "Table1_R1=NONE", "Table1_R2=DONT_MERGE_TABLE", "Table1_R3=40"), Encoding.Unicode);

        var config = IniParser.Parse(path);

        Assert.Equal(41, config.DatabaseVersion);
        Assert.Equal(new[] { "Company", "Location" }, config.GetTableNames());
        var company = config.GetTable("company")!;
        // R1=NONE yields an empty column list, R2=DONT_MERGE_TABLE sets the no-merge flag, and R3
        // becomes the minimum version string.
        Assert.Empty(company.R1Columns);
        Assert.True(company.IsDontMerge);
        Assert.False(company.IsTaxData);
        Assert.Equal("40", company.MinimumVersion);
        var location = config.Tables[1];
        Assert.Equal(5, location.Index);
        Assert.Equal(new[] { "CmpID", "Code" }, location.R1Columns);
        // Only complete ID/table pairs become mappings; the trailing unpaired Extra entry produces
        // none.
        Assert.Equal(new[] { ("CmpID", "Company"), ("DivID", "Division") },
            location.R2Mappings.Select(m => (m.ColumnName, m.ParentTable)));
        Assert.False(location.IsDontMerge);
        // Location carries AdditionalRules=TD and Company does not, and only Location reports tax
        // data.
        Assert.True(location.IsTaxData);
    }

    [Fact]
    public void TaxCatsBitmask_DecodesSevenCodesPerByte()
    {
        // 0x41 sets codes 1 and 7; 0x60 in the second byte sets codes 8 and 9.
        var mask = "\u0041\u0060";
        Assert.Equal(new short[] { 1, 7, 8, 9 }, TaxCatsBitmaskDecoder.Decode(mask));
        // A null mask decodes to an empty list instead of throwing.
        Assert.Empty(TaxCatsBitmaskDecoder.Decode(null));
        Assert.True(TaxCatsBitmaskDecoder.IsSet(mask, 9));
        Assert.False(TaxCatsBitmaskDecoder.IsSet(mask, 2));
        // Two bytes at seven codes each cover codes 1 to 14, so 15 is past the end, and 0 lies
        // outside the numbering.
        Assert.False(TaxCatsBitmaskDecoder.IsSet(mask, 15));
        Assert.False(TaxCatsBitmaskDecoder.IsSet(mask, 0));
    }

    [Fact]
    public void ConnectionInfo_BuildsStringPerProvider()
    {
        // UseWindowsAuth is left at its default, yet the result uses integrated security and drops
        // the given password, so the default is Windows authentication.
        var windows = new ConnectionInfo { ProviderType = DatabaseProviderType.SqlServer, Server = "srv", Database = "qrdm", Username = "u", Password = "p" }
            .BuildConnectionString();
        Assert.Contains("Integrated Security=True", windows);
        Assert.DoesNotContain("Password", windows);

        var login = new ConnectionInfo { ProviderType = DatabaseProviderType.SqlServer, Server = "srv", Database = "qrdm", UseWindowsAuth = false, Username = "u", Password = "p", ConnectTimeout = 7 }
            .BuildConnectionString();
        Assert.Contains("User ID=u", login);
        Assert.Contains("Password=p", login);
        Assert.Contains("Connect Timeout=7", login);

        var pg = new ConnectionInfo { ProviderType = DatabaseProviderType.Postgres, Server = "127.0.0.1", Port = 5433, Database = "qrdm", Username = "u", Password = "p" }
            .BuildConnectionString();
        Assert.Contains("Host=127.0.0.1", pg);
        Assert.Contains("Port=5433", pg);
        Assert.Contains("Username=u", pg);

        // An enum value with no matching provider must raise NotSupportedException.
        Assert.Throws<NotSupportedException>(() => new ConnectionInfo { ProviderType = (DatabaseProviderType)7 }.BuildConnectionString());
    }

    [Fact]
    public void EfCliManager_KeepsManifestAndExtractsTool()
    {
        var root = TestFolders.NewDir();
        // A missing manifest and one holding malformed JSON both read back as null rather than
        // throwing.
        Assert.Null(EfCliManager.GetCachedVersion(root));
        EfCliManager.SaveCachedVersion(root, new EfCliManifest { Version = "2.1.1.37" });
        Assert.Equal("2.1.1.37", EfCliManager.GetCachedVersion(root)!.Version);
        File.WriteAllText(Path.Combine(root, "version.json"), "{ not json");
        Assert.Null(EfCliManager.GetCachedVersion(root));

        // IsReady turns true only after the zip holding the CLI executable has been extracted into
        // the root.
        Assert.False(EfCliManager.IsReady(root));
        var zip = MakeZip(("VITR-NA.EntityFramework.IxnoVel.Cli.exe", "tool"));
        EfCliManager.ExtractZip(zip, root);
        Assert.True(EfCliManager.IsReady(root));

        // The expected hash is taken over the zip bytes as uppercase hex, so VerifySha256 must
        // accept that format; a different 64-character hex string fails.
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(zip)));
        Assert.True(EfCliManager.VerifySha256(zip, hash));
        Assert.False(EfCliManager.VerifySha256(zip, new string('0', 64)));
    }

    [Fact]
    public async Task EfCliVersionChecker_PicksHighestTagAndReadsBlob()
    {
        const string prefix = "refs/tags/VITR-NA.EntityFramework.IxnoVel.Cli@";
        // Expecting 2.1.10 from these tags shows versions compare numerically (10 beats 9), the
        // 2.2-beta tag is not chosen and tags without the tool prefix are ignored.
        var tags = $$"""[{"ref":"{{prefix}}2.1.9"},{"ref":"{{prefix}}2.1.10"},{"ref":"{{prefix}}2.2-beta"},{"ref":"refs/tags/other@9.0"}]""";
        HttpRequestMessage? seen = null;
        // Paths ending in version.json get the blob answer and all others the tag list; seen keeps
        // the latest request so its headers and query can be checked.
        using var http = new HttpClient(new FakeHandler(req =>
        {
            seen = req;
            return req.RequestUri!.AbsolutePath.EndsWith("version.json")
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("""{"version":"2.1.9"}""") }
                : new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(tags) };
        }));

        Assert.Equal("2.1.10", await EfCliVersionChecker.GetLatestGitHubVersionAsync(http, "pat"));
        // The token is sent as a Bearer authorization header.
        Assert.Equal("Bearer pat", seen!.Headers.Authorization!.ToString());
        Assert.Equal("2.1.9", await EfCliVersionChecker.GetDeployedBlobVersionAsync(http, "http://127.0.0.1/blob", "sig=1"));
        // The third argument becomes the query string of the blob request.
        Assert.Equal("sig=1", seen!.RequestUri!.Query.TrimStart('?'));

        // A non-success status makes both lookups return null instead of throwing.
        using var failing = new HttpClient(new FakeHandler(_ => new HttpResponseMessage(HttpStatusCode.Unauthorized)));
        Assert.Null(await EfCliVersionChecker.GetLatestGitHubVersionAsync(failing, "pat"));
        Assert.Null(await EfCliVersionChecker.GetDeployedBlobVersionAsync(failing, "http://127.0.0.1/blob", "sig=1"));

        // CompareVersions is true when the first version is lower than the second; an unparsable
        // first version gives false.
        Assert.True(EfCliVersionChecker.CompareVersions("2.1.9", "2.1.10"));
        Assert.False(EfCliVersionChecker.CompareVersions("2.1.10", "2.1.9"));
        Assert.False(EfCliVersionChecker.CompareVersions("bad", "2.1.10"));
    }

    [Fact]
    public void ProgramFilesManager_CachesVersionsThatHoldFiles()
    {
        var root = TestFolders.NewDir();
        // The archive's ProgramFiles folder ends up under root/version, and ResolveProgramFiles
        // finds it there.
        ProgramFilesManager.ExtractVersionZip(MakeZip(("ProgramFiles/app.dll", "x")), root, "202604");
        Assert.True(ProgramFilesManager.IsVersionCached(root, "202604"));
        Assert.Equal(Path.Combine(root, "202604", "ProgramFiles"),
            ImportExecutor.ResolveProgramFiles(ProgramFilesManager.GetVersionPath(root, "202604")));

        // A version folder counts as cached only if it holds files; one with just an empty
        // subfolder does not, nor does a missing one.
        Directory.CreateDirectory(Path.Combine(root, "202605", "empty"));
        Assert.False(ProgramFilesManager.IsVersionCached(root, "202605"));
        Assert.False(ProgramFilesManager.IsVersionCached(root, "202606"));

        // latest and the five-character 20260 are left out, the rest come back in descending
        // order, and 202605 is listed although IsVersionCached rejects it, so the listing does not
        // apply the holds-files check.
        Directory.CreateDirectory(Path.Combine(root, "latest"));
        Directory.CreateDirectory(Path.Combine(root, "20260"));
        Assert.Equal(new[] { "202605", "202604" }, ProgramFilesManager.GetCachedVersions(root));
    }

    [Fact]
    public async Task ProfileManager_RoundTripKeepsNullsAndTypes()
    {
        var guid = Guid.NewGuid();
        var profile = new DataProfile();
        // The row mixes int, a long beyond the int range, decimal, string, null, bool, Guid and
        // DateTime, so loading must restore each value's CLR type; Assert.Equal on boxed values
        // fails if, for example, CmpID came back as long.
        profile.Tables["Company"] = new()
        {
            new() { ["CmpID"] = 5, ["Big"] = 5_000_000_000L, ["Rate"] = 1.5m, ["Name"] = "Acme", ["DBA"] = null,
                    ["Active"] = true, ["CmpGUID"] = guid, ["Created"] = new DateTime(2026, 4, 1, 8, 30, 0) },
        };
        var path = Path.Combine(TestFolders.NewDir(), "profile.json");

        await ProfileManager.SaveProfileAsync(profile, path);
        var row = (await ProfileManager.LoadProfileAsync(path)).Tables["Company"][0];

        // The null entry must survive as a present key, which keeps the count at eight.
        Assert.Equal(8, row.Count);
        Assert.True(row.ContainsKey("DBA"));
        Assert.Null(row["DBA"]);
        Assert.Equal(5, row["CmpID"]);
        Assert.Equal(5_000_000_000L, row["Big"]);
        Assert.Equal(1.5m, row["Rate"]);
        Assert.Equal("Acme", row["Name"]);
        Assert.Equal(true, row["Active"]);
        Assert.Equal(guid, row["CmpGUID"]);
        Assert.Equal(new DateTime(2026, 4, 1, 8, 30, 0), row["Created"]);
    }

    [Fact]
    public void NatLog_WritesLinesToLogPath()
    {
        NatLog.Trace("Tests", "trace line");
        NatLog.Error("Tests", "error line", new InvalidOperationException("boom"));
        var path = NatLog.LogPath!;
        // This relies on the module initializer in TestFolders, which redirects the user's data
        // folder before any test runs.
        Assert.StartsWith(TestFolders.Root, path);
        var text = File.ReadAllText(path);
        Assert.Contains("[TRC] [Tests] trace line", text);
        Assert.Contains("[ERR] [Tests] error line", text);
        // The exception's message is written along with the error line.
        Assert.Contains("boom", text);
    }

    [Fact]
    public void DatabaseVersionChecker_ComparesVersionThenUpdate()
    {
        // Version is compared first and Update only breaks ties: 4.9 is behind 5.1, and equal
        // pairs are not behind.
        DatabaseReleaseVersion V(int version, int update) => new() { Version = version, Update = update };
        Assert.True(DatabaseVersionChecker.IsBehind(V(4, 9), V(5, 1)));
        Assert.False(DatabaseVersionChecker.IsBehind(V(5, 1), V(4, 9)));
        Assert.True(DatabaseVersionChecker.IsBehind(V(5, 1), V(5, 2)));
        Assert.False(DatabaseVersionChecker.IsBehind(V(5, 2), V(5, 2)));
    }

    /// <summary>
    /// The using on zip disposes the archive when the method exits, writing it to disk before the
    /// caller uses the path.
    /// </summary>
    private static string MakeZip(params (string Name, string Text)[] entries)
    {
        var path = Path.Combine(TestFolders.NewDir(), "files.zip");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, text) in entries)
        {
            // Disposing the writer each pass closes the entry stream, which ZipArchive in Create
            // mode requires before the next entry can be created.
            using var writer = new StreamWriter(zip.CreateEntry(name).Open());
            writer.Write(text);
        }
        return path;
    }

    /// <summary>
    /// Every request is answered synchronously by the delegate, and the cancellation token is
    /// ignored.
    /// </summary>
    private sealed class FakeHandler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
            => Task.FromResult(answer(request));
    }
}
