/*
 * Serves a local HTTP agent: settings read and saved through RegistryConfig, data generation
 * against a chosen database with progress sent as server-sent events, and a relay of AI chat
 * requests to the provider configured on this machine. Each request loads its settings afresh, so
 * a saved change applies to the next call.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

using DorleVik.Engine;
using DorleVik.Engine.AI;
using DorleVik.Engine.Models;
using Microsoft.AspNetCore.Http;
using ConnectionInfo = DorleVik.Engine.Models.ConnectionInfo;

const string Log = "LocalAgent";

var builder = WebApplication.CreateBuilder(args);
// Enums such as DatabaseProviderType travel as names in both directions, so a client sends
// "Postgres" rather than 1.
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Converters.Add(new JsonStringEnumConverter()));
var app = builder.Build();

app.MapGet("/api/settings", () =>
{
    var s = RegistryConfig.Load();
    return new AgentSettings(s.sqlServer, s.importInputPath, s.importErrorPath, s.pgHost, s.pgPort, s.pgUser, s.pgPass,
        s.bf.bfHost, s.bf.bfPort, s.bf.bfUser, s.bf.bfPass);
});

// Fields the client leaves out take the record's defaults, so an unsent BfPort is saved as 1433.
app.MapPost("/api/settings", (AgentSettings s) =>
{
    RegistryConfig.Save(s.SqlServer, s.ImportInputPath, s.ImportErrorPath, s.PgHost, s.PgPort, s.PgUser, s.PgPass,
        s.BfHost, s.BfPort, s.BfUser, s.BfPass);
    return Results.NoContent();
});

// Builds the parameters and runs the generation, reporting progress as server-sent events; the
// last event carries the result or the error.
app.MapPost("/api/generate", async (GenerateRequest body, HttpContext http) =>
{
    http.Response.ContentType = "text/event-stream";
    var progress = new SseProgressWriter(http.Response);
    object last;
    try
    {
        var settings = RegistryConfig.Load();
        var isPostgres = body.Provider == DatabaseProviderType.Postgres;
        // PostgreSQL connects with the saved pg host, port and credentials, SQL Server through
        // BuildConnectionInfo with the saved server name; a non-numeric port makes int.Parse
        // throw, which ends as an error event.
        var info = isPostgres
            ? new ConnectionInfo
            {
                ProviderType = DatabaseProviderType.Postgres, Server = settings.pgHost, Port = int.Parse(settings.pgPort),
                Database = body.Database, Username = settings.pgUser, Password = settings.pgPass,
            }
            : AgentHelpers.BuildConnectionInfo(settings.sqlServer, body.Database);
        var provider = DatabaseProviderFactory.Create(body.Provider);

        progress.Report("Building generation parameters...");
        GenerationParameters parameters;
        // This connection lives only while parameters are built; generation is handed the
        // connection info, not this connection.
        await using (var conn = provider.CreateConnection(info))
        {
            await conn.OpenAsync();
            parameters = await new DeterministicParameterBuilder(provider, isPostgres).BuildAsync(conn, body.Request);
        }
        // The saved import paths are put into the parameters before generation and before
        // parameters.json records them.
        parameters.ImportConfig.ImportInputPath = settings.importInputPath;
        parameters.ImportConfig.ImportErrorPath = settings.importErrorPath;

        var result = await new DataGenerationOrchestrator(provider, isPostgres)
            .GenerateAsync(parameters, info, settings.importInputPath, progress, body.Request.Seed);
        await GenerationParameters.SaveAsync(parameters, Path.Combine(settings.importInputPath, "parameters.json"));
        // Web serializer options give camelCase names, so CmpID is sent as cmpID, and
        // DataFilePaths goes out as files.
        last = new
        {
            type = "result", result.Company.CmpID, result.ImportSetupId, result.ImportSetupName,
            result.TotalTransactions, result.TotalPeriods, files = result.DataFilePaths,
        };
    }
    catch (Exception ex)
    {
        // Any failure, from loading settings to generation, is logged and becomes the final event
        // with type error; the handler returns nothing, so the HTTP status is 200 either way.
        NatLog.Error(Log, "Generation failed", ex);
        last = new { type = "error", error = ex.Message };
    }
    await http.Response.WriteAsync($"data: {JsonSerializer.Serialize(last, JsonSerializerOptions.Web)}\n\n");
});

// The endpoint ProxyAIClient calls: the provider is reached with the AI settings of this machine.
app.MapPost("/api/ai/proxy", async (ProxyChatRequest body, HttpContext http) =>
{
    // A configuration that fails Validate, such as one without a key, is answered with 503 and its
    // message as text.
    var config = AIProviderConfig.Load();
    try { config.Validate(); }
    catch (InvalidOperationException ex) { return Results.Text(ex.Message, statusCode: StatusCodes.Status503ServiceUnavailable); }

    using var client = new AnthropicClient(config.ApiKey, config.BaseUrl, config.ModelName);
    try
    {
        if (!body.Stream)
            return Results.Json(await client.SendAsync(body.Messages, body.SystemPrompt, body.Tools, body.MaxTokens, http.RequestAborted));

        await using var chunks = client.StreamAsync(body.Messages, body.SystemPrompt, body.Tools, body.MaxTokens, http.RequestAborted)
            .GetAsyncEnumerator(http.RequestAborted);
        // The first chunk is awaited before any byte is sent, so an error answer keeps its status.
        var more = await chunks.MoveNextAsync();
        http.Response.ContentType = "text/event-stream";
        async Task Send(object evt)
        {
            await http.Response.WriteAsync($"data: {JsonSerializer.Serialize(evt)}\n\n");
            await http.Response.Body.FlushAsync();
        }
        try
        {
            for (; more; more = await chunks.MoveNextAsync())
            {
                // A completed chunk is sent as a done event with the final message, any other
                // chunk as a text event.
                if (chunks.Current.IsComplete) await Send(new { type = "done", message = chunks.Current.FinalMessage });
                else await Send(new { type = "text", delta = chunks.Current.TextDelta });
            }
        }
        catch (Exception ex) when (!http.RequestAborted.IsCancellationRequested)
        {
            // Once events are flowing the status is fixed, so a failure is sent as an error event;
            // exceptions after the caller has disconnected are left to propagate.
            await Send(new { type = "error", text = ex.Message });
        }
        return Results.Empty;
    }
    catch (AnthropicException ex) when (ex.StatusCode > 0)
    {
        // Provider errors with a status, raised by SendAsync or the first MoveNextAsync before any
        // byte was written, keep that status; an in-stream error has status 0 and is not caught
        // here.
        return Results.Text(ex.Message, statusCode: ex.StatusCode);
    }
});

app.Run();

/// <summary>The settings as JSON: RegistryConfig.Load's tuple with its fields named.</summary>
internal record AgentSettings(string SqlServer = "localhost", string ImportInputPath = "", string ImportErrorPath = "",
    string PgHost = "", string PgPort = "5432", string PgUser = "", string PgPass = "",
    string BfHost = "", string BfPort = "1433", string BfUser = "", string BfPass = "");

/// <summary>A generation request and the database it runs against.</summary>
internal record GenerateRequest(string Database, DatabaseProviderType Provider, DeterministicGenerationRequest Request);
