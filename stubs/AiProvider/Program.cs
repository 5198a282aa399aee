// Stand-in for the AI provider's HTTP API (a Messages API and an OpenAI-compatible chat endpoint),
// for running DorleVik's AI clients on a machine that reaches no provider. It answers from the
// request alone: the reply repeats the last user message, or calls each tool that the message names.
// Start: dotnet run --project stubs/AiProvider -- --urls http://127.0.0.1:8787
using System.Text.Json;
using System.Text.Json.Nodes;

var app = WebApplication.CreateBuilder(args).Build();

app.MapPost("/v1/messages", async (HttpContext http) =>
{
    // Any non-empty key is accepted, unlike the provider, which answers 401 for a key it does not
    // recognise.
    if (string.IsNullOrEmpty(http.Request.Headers["x-api-key"]))
        return Results.Json(new { type = "error", error = new { type = "authentication_error", message = "x-api-key header is required" } }, statusCode: 401);

    var request = (await JsonNode.ParseAsync(http.Request.Body))!.AsObject();
    var messages = request["messages"]!.AsArray();
    var text = LastUserText(messages);
    var tools = ToolsNamed(request, text);
    var input = new JsonObject { ["message"] = text };
    var blocks = tools.Count == 0
        ? new List<JsonObject> { new() { ["type"] = "text", ["text"] = text } }
        : tools.Select(tool => new JsonObject { ["type"] = "tool_use", ["id"] = "toolu_" + Guid.NewGuid().ToString("N")[..12], ["name"] = tool, ["input"] = input.DeepClone() }).ToList();
    var stopReason = tools.Count == 0 ? "end_turn" : "tool_use";
    // Token counts are space-separated words of the messages' text, not the provider's tokenizer
    // counts, and the system prompt is left out, unlike the provider's input count.
    var usage = new JsonObject { ["input_tokens"] = messages.Sum(m => Words(ContentText(m!["content"]))), ["output_tokens"] = Words(text) };
    var id = "msg_" + Guid.NewGuid().ToString("N")[..12];
    var model = (string?)request["model"] ?? "";

    if ((bool?)request["stream"] != true)
        return Results.Json(new JsonObject
        {
            ["id"] = id, ["type"] = "message", ["role"] = "assistant", ["content"] = new JsonArray(blocks.Select(b => (JsonNode)b.DeepClone()).ToArray()),
            ["model"] = model, ["stop_reason"] = stopReason, ["usage"] = usage,
        });

    http.Response.ContentType = "text/event-stream";
    async Task Send(string name, JsonObject data)
    {
        data["type"] = name;
        await http.Response.WriteAsync($"event: {name}\ndata: {data.ToJsonString()}\n\n");
        await http.Response.Body.FlushAsync();
    }
    await Send("message_start", new JsonObject { ["message"] = new JsonObject
    {
        ["id"] = id, ["type"] = "message", ["role"] = "assistant", ["content"] = new JsonArray(), ["model"] = model,
        ["stop_reason"] = null, ["usage"] = new JsonObject { ["input_tokens"] = usage["input_tokens"]!.DeepClone(), ["output_tokens"] = 0 },
    } });
    foreach (var (block, index) in blocks.Select((b, i) => (b, i)))
    {
        var start = (JsonObject)block.DeepClone();
        if (tools.Count == 0) start["text"] = ""; else start["input"] = new JsonObject();
        await Send("content_block_start", new JsonObject { ["index"] = index, ["content_block"] = start });
        if (tools.Count == 0)
        {
            foreach (var piece in text.Split(' ').Select((word, i) => i == 0 ? word : " " + word))
                await Send("content_block_delta", new JsonObject { ["index"] = index, ["delta"] = new JsonObject { ["type"] = "text_delta", ["text"] = piece } });
        }
        else
        {
            var json = input.ToJsonString();
            foreach (var piece in new[] { json[..(json.Length / 2)], json[(json.Length / 2)..] })
                await Send("content_block_delta", new JsonObject { ["index"] = index, ["delta"] = new JsonObject { ["type"] = "input_json_delta", ["partial_json"] = piece } });
        }
        await Send("content_block_stop", new JsonObject { ["index"] = index });
    }
    // As the provider does, the closing delta counts the output tokens alone.
    await Send("message_delta", new JsonObject { ["delta"] = new JsonObject { ["stop_reason"] = stopReason }, ["usage"] = new JsonObject { ["output_tokens"] = usage["output_tokens"]!.DeepClone() } });
    await Send("message_stop", new JsonObject());
    return Results.Empty;
});

app.MapPost("/v1/chat/completions", async (HttpContext http) =>
{
    // Any value after Bearer passes and a stream flag is ignored, unlike OpenAI-compatible
    // services, which check the key and stream when asked.
    if (!http.Request.Headers.Authorization.ToString().StartsWith("Bearer "))
        return Results.Json(new { error = new { type = "invalid_request_error", message = "Authorization: Bearer header is required" } }, statusCode: 401);
    var request = (await JsonNode.ParseAsync(http.Request.Body))!.AsObject();
    var text = LastUserText(request["messages"]!.AsArray());
    var toolCalls = ToolsNamed(request, text, tool => (string)tool!["function"]!["name"]!)
        .Select(name => new { id = "call_" + Guid.NewGuid().ToString("N")[..12], type = "function", function = new { name, arguments = new JsonObject { ["message"] = text }.ToJsonString() } })
        .ToList();
    return Results.Json(new
    {
        id = "chatcmpl-" + Guid.NewGuid().ToString("N")[..12], @object = "chat.completion", model = (string?)request["model"],
        choices = new[] { new { index = 0, finish_reason = toolCalls.Count == 0 ? "stop" : "tool_calls",
            message = new { role = "assistant", content = toolCalls.Count == 0 ? text : null, tool_calls = toolCalls.Count == 0 ? null : toolCalls } } },
    });
});

app.Run();

// The request's tools whose names the message holds, in the request's order.
static List<string> ToolsNamed(JsonObject request, string text, Func<JsonNode?, string>? name = null)
    => request["tools"]?.AsArray().Select(name ?? (tool => (string)tool!["name"]!)).Where(text.Contains).ToList() ?? new();

static string LastUserText(JsonArray messages)
    => ContentText(messages.LastOrDefault(m => (string?)m!["role"] == "user")?["content"]);

// Content is a string or a list of blocks, of which the text blocks count.
static string ContentText(JsonNode? content) => content switch
{
    JsonValue value => (string?)value ?? "",
    JsonArray blocks => string.Join(" ", blocks.Where(b => (string?)b!["type"] == "text").Select(b => (string?)b!["text"])),
    _ => "",
};

static int Words(string text) => text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
