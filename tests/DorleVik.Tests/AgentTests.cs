using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using DorleVik.Engine.AI;
using Xunit;

namespace DorleVik.Tests;

/// <summary>LocalAgent started as it is run, with its own user data folder and the AI stand-in.</summary>
public sealed class AgentFixture : IDisposable
{
    public AiProviderFixture Ai { get; } = new();
    public string Home { get; } = TestFolders.NewDir();
    public ServerProcess Agent { get; }
    public HttpClient Http { get; }

    public AgentFixture()
    {
        Agent = StartAgent(Ai.Server.Url, "test-key");
        Http = new HttpClient { BaseAddress = new Uri(Agent.Url) };
    }

    public string RegistryFile => Path.Combine(Home, "data", "DorleVik", "registry.json");

    public ServerProcess StartAgent(string aiUrl, string aiKey)
    {
        Directory.CreateDirectory(Path.Combine(Home, "data"));
        // The agent's data folder and its AI base URL, key and model all come from these
        // environment variables.
        return new ServerProcess("src/LocalAgent/LocalAgent", Home, new()
        {
            ["XDG_DATA_HOME"] = Path.Combine(Home, "data"), ["AI_BASE_URL"] = aiUrl, ["AI_API_KEY"] = aiKey, ["AI_MODEL_NAME"] = "claude-test",
        });
    }

    public void Dispose()
    {
        Http.Dispose();
        Agent.Dispose();
        Ai.Dispose();
    }
}

/// <summary>
/// Tests in the qrdm collection share its database fixture and never run in parallel with one
/// another.
/// </summary>
[Collection("qrdm")]
public class AgentTests(QrdmFixture db, AgentFixture agent) : IClassFixture<AgentFixture>
{
    private async Task SaveSettingsAsync(string importPath, string pgPass = "s3cret")
    {
        var response = await agent.Http.PostAsJsonAsync("api/settings", new
        {
            sqlServer = "sql01", importInputPath = importPath, importErrorPath = importPath + "-errors",
            pgHost = db.Info.Server, pgPort = db.Info.Port.ToString(), pgUser = db.Info.Username, pgPass = pgPass,
        });
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Returns a stored value's Kind and Data object under the key where the agent keeps its
    /// settings.
    /// </summary>
    private JsonNode StoredValue(string name) => JsonNode.Parse(File.ReadAllText(agent.RegistryFile))!["Software\\ExampleVendor\\DorleVik"]![name]!;

    [Fact]
    public async Task Settings_RoundTripWithPasswordsEncrypted()
    {
        await SaveSettingsAsync("/tmp/import", "s3cret");
        var settings = (await agent.Http.GetFromJsonAsync<JsonObject>("api/settings"))!;
        // BF fields that were never posted come back with their defaults, port 1433 and an empty
        // password.
        Assert.Equal(("sql01", "/tmp/import", "s3cret", "1433", ""),
            ((string?)settings["sqlServer"], (string?)settings["importInputPath"], (string?)settings["pgPass"], (string?)settings["bfPort"], (string?)settings["bfPass"]));
        Assert.Equal("Binary", (string?)StoredValue("PgPass")["Kind"]);
        Assert.DoesNotContain("s3cret", File.ReadAllText(agent.RegistryFile));

        // A password an older version left in plain text is read, then stored encrypted.
        var store = JsonNode.Parse(File.ReadAllText(agent.RegistryFile))!;
        store["Software\\ExampleVendor\\DorleVik"]!["PgPass"] = new JsonObject { ["Kind"] = "String", ["Data"] = "legacy-pass" };
        File.WriteAllText(agent.RegistryFile, store.ToJsonString());
        // The first read returns the plain value and stores it again as Binary; the second read
        // shows the encrypted copy decrypts to the same password.
        Assert.Equal("legacy-pass", (string?)(await agent.Http.GetFromJsonAsync<JsonObject>("api/settings"))!["pgPass"]);
        Assert.Equal("Binary", (string?)StoredValue("PgPass")["Kind"]);
        Assert.Equal("legacy-pass", (string?)(await agent.Http.GetFromJsonAsync<JsonObject>("api/settings"))!["pgPass"]);
    }

    private async Task<List<JsonObject>> GenerateAsync(params string[] states)
    {
        var response = await agent.Http.PostAsJsonAsync("api/generate", new
        {
            database = db.Info.Database, provider = "Postgres",
            request = new { mode = "create", companyCode = "AGENT1", companyName = "Agent Co", stateAbbreviations = states, locationCount = 2, taxCategoryMode = "standard", seed = 5 },
        });
        Assert.Equal("text/event-stream", response.Content.Headers.ContentType!.MediaType);
        // Events are split at blank lines and stripped of the data: prefix, so each must be one
        // data line.
        return (await response.Content.ReadAsStringAsync()).Split("\n\n", StringSplitOptions.RemoveEmptyEntries)
            .Select(e => JsonNode.Parse(e["data: ".Length..])!.AsObject()).ToList();
    }

    [Fact]
    public async Task Generate_StreamsProgressThenTheResult()
    {
        var import = Path.Combine(TestFolders.NewDir(), "import");
        await SaveSettingsAsync(import, pgPass: "");

        var events = await GenerateAsync("AZ");

        Assert.True(events.Count > 3);
        // Every event before the last is a progress event with a message.
        Assert.All(events[..^1], e => Assert.NotNull(e["message"]));
        var result = events[^1];
        Assert.Equal("result", (string?)result["type"]);
        Assert.True((int)result["cmpID"]! > 0);
        Assert.StartsWith("NatGen - AGENT1", (string?)result["importSetupName"]);
        // AZ with seed 5 and two locations yields 20 transactions in one period, and the data file
        // has that many lines.
        Assert.Equal((20, 1), ((int)result["totalTransactions"]!, (int)result["totalPeriods"]!));
        var file = (string)result["files"]![0]!;
        // Data files are written straight into the import input path saved in the settings.
        Assert.Equal(import, Path.GetDirectoryName(file));
        Assert.Equal(20, File.ReadAllLines(file).Length);
        var saved = await Engine.Models.GenerationParameters.LoadAsync(Path.Combine(import, "parameters.json"));
        Assert.Equal(("AGENT1", import), (saved.Company.Code, saved.ImportConfig.ImportInputPath));

        // An unknown state fails generation, which still ends the stream with an error event
        // rather than an HTTP error.
        var failed = (await GenerateAsync("ZZ"))[^1];
        Assert.Equal("error", (string?)failed["type"]);
        Assert.Contains("No valid states", (string?)failed["error"]);
    }

    [Fact]
    public async Task AiProxy_SendsAndStreamsThroughTheAgent()
    {
        using var proxy = new ProxyAIClient(agent.Agent.Url);
        Assert.Equal("proxy please", (await proxy.SendAsync(new() { ChatMessage.User("proxy please") })).GetText());

        var chunks = await proxy.StreamAsync(new() { ChatMessage.User("stream it please") }).ToListAsync();
        Assert.Equal(new[] { "stream", " it", " please" }, chunks.Where(c => !c.IsComplete).Select(c => c.TextDelta));
        Assert.Equal("stream it please", chunks[^1].FinalMessage!.GetText());

        // A second agent with an empty AI key fails validation, and its 503 reaches ProxyAIClient
        // as an AnthropicException carrying the message.
        using (var unauthorized = agent.StartAgent(agent.Ai.Server.Url, ""))
        using (var client = new ProxyAIClient(unauthorized.Url))
        {
            var missing = await Assert.ThrowsAsync<AnthropicException>(() => client.SendAsync(new() { ChatMessage.User("hi") }));
            Assert.Contains("AI_API_KEY not configured", missing.Message);
        }
    }
}
