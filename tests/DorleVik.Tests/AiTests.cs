using DorleVik.Engine;
using DorleVik.Engine.AI;
using Xunit;

namespace DorleVik.Tests;

public sealed class AiProviderFixture : IDisposable
{
    public ServerProcess Server { get; } = new("stubs/AiProvider/AiProvider", TestFolders.Root);
    public AIProviderConfig Config(string family = "claude", string model = "claude-test")
        => new() { BaseUrl = Server.Url, ApiKey = "test-key", ModelFamily = family, ModelName = model };
    public void Dispose() => Server.Dispose();
}

public class AiTests(AiProviderFixture ai) : IClassFixture<AiProviderFixture>
{
    /// <summary>
    /// The tests offer the same default tool definitions a ModelOrchestrator returns.
    /// </summary>
    private static readonly List<ToolDefinition> Tools = new ModelOrchestrator(new AIProviderConfig { BaseUrl = "http://127.0.0.1/" }).GetDefaultTools().ToList();

    [Fact]
    public void Config_LoadsSettingsFileThenEnvironmentAndValidates()
    {
        var dir = TestFolders.NewDir();
        File.WriteAllText(Path.Combine(dir, "appsettings.json"),
            """{"AIProviders":{"Claude":{"BaseUrl":"http://127.0.0.1:9/","ApiKey":"file-key","ModelName":"claude-file"}}}""");
        var cwd = Environment.CurrentDirectory;
        try
        {
            Environment.CurrentDirectory = dir;
            Environment.SetEnvironmentVariable("AI_MODEL_NAME", "claude-env");
            // A whitespace-only AI_API_KEY leaves the file's key in place, while AI_MODEL_NAME
            // replaces the file's model, as the assertion below shows.
            Environment.SetEnvironmentVariable("AI_API_KEY", "  ");
            var config = AIProviderConfig.Load();
            Assert.Equal(("http://127.0.0.1:9/", "file-key", "claude-env"), (config.BaseUrl, config.ApiKey, config.ModelName));
            config.Validate();

            // A folder passed in is read from any working directory, and the family follows the model's name.
            Environment.CurrentDirectory = cwd;
            Environment.SetEnvironmentVariable("AI_MODEL_NAME", "llama3-8b");
            var other = AIProviderConfig.Load(dir);
            // The key still comes from the file, read through the folder argument.
            Assert.Equal(("file-key", "llama", false), (other.ApiKey, other.ModelFamily, other.IsClaude));
        }
        finally
        {
            // Working directory and environment variables are process-wide, so both are restored
            // whatever the assertions did.
            Environment.CurrentDirectory = cwd;
            Environment.SetEnvironmentVariable("AI_MODEL_NAME", null);
            Environment.SetEnvironmentVariable("AI_API_KEY", null);
        }

        // With no API key, Validate throws and names the variable to set.
        var missing = Assert.Throws<InvalidOperationException>(() => new AIProviderConfig { BaseUrl = "http://127.0.0.1/" }.Validate());
        Assert.Contains("AI_API_KEY", missing.Message);
    }

    [Fact]
    public async Task AnthropicClient_SendsAndReportsProviderErrors()
    {
        using var client = new AnthropicClient("test-key", ai.Server.Url, "claude-test");
        var response = await client.SendAsync(new() { ChatMessage.User("hello there world") }, "Be brief.");
        Assert.Equal("hello there world", response.GetText());
        Assert.Equal(("claude-test", "end_turn", 3, 3), (response.Model, response.StopReason, response.TokenUsage!.InputTokens, response.TokenUsage.OutputTokens));

        // An empty key gets a 401 authentication_error, which the client exposes as ErrorType and
        // StatusCode.
        using var unauthorized = new AnthropicClient("", ai.Server.Url);
        var error = await Assert.ThrowsAsync<AnthropicException>(() => unauthorized.SendAsync(new() { ChatMessage.User("hi") }));
        Assert.Equal(("authentication_error", 401), (error.ErrorType, error.StatusCode));
    }

    [Fact]
    public async Task AnthropicClient_StreamsTextThenDoneAndToolCalls()
    {
        using var client = new AnthropicClient("test-key", ai.Server.Url, "claude-test");
        var chunks = await client.StreamAsync(new() { ChatMessage.User("hello there world") }).ToListAsync();
        // Text arrives one word per delta, and the final chunk holds the whole message.
        Assert.Equal(new[] { "hello", " there", " world" }, chunks.Where(c => !c.IsComplete).Select(c => c.TextDelta));
        var done = chunks[^1];
        Assert.True(done.IsComplete);
        Assert.Equal("hello there world", done.FinalMessage!.GetText());
        Assert.Equal((3, 3), (done.FinalMessage.TokenUsage!.InputTokens, done.FinalMessage.TokenUsage.OutputTokens));

        // Only the last user message, naming search_tables, decides the tool call; the earlier
        // turns are history.
        var history = new List<ChatMessage> { ChatMessage.User("first"), ChatMessage.FromResponse(done.FinalMessage), ChatMessage.User("run search_tables please") };
        var tool = (await client.StreamAsync(history, tools: Tools).ToListAsync()).Single().FinalMessage!;
        Assert.True(tool.IsToolUse);
        var call = Assert.Single(tool.GetToolCalls());
        Assert.Equal("search_tables", call.Name);
        Assert.Equal("run search_tables please", call.Input!.Value.GetProperty("message").GetString());
    }

    [Fact]
    public async Task ClaudeClient_CallsAndStreams()
    {
        using var client = new ClaudeClient(ai.Config());
        Assert.Equal("hello world", (await client.CallAsync(new[] { ChatMessage.User("hello world") })).GetText());

        var sharedTempFile = Path.Combine(Path.GetTempPath(), "dorlevik_debug_request.json");
        // The shared debug file is deleted first, so the later check shows streaming wrote no
        // request dump there.
        File.Delete(sharedTempFile);
        var chunks = await client.StreamAsync(new[] { ChatMessage.User("hello streamed world") }).ToListAsync();
        // The completed chunk adds no text of its own, or the joined deltas would repeat the
        // message.
        Assert.Equal("hello streamed world", string.Concat(chunks.Select(c => c.TextDelta)));
        var done = Assert.Single(chunks, c => c.IsComplete).FinalMessage!;
        Assert.Equal(("hello streamed world", "end_turn", 3, 3), (done.GetText(), done.StopReason, done.TokenUsage!.InputTokens, done.TokenUsage.OutputTokens));
        Assert.False(File.Exists(sharedTempFile));

        var tool = (await client.StreamAsync(new[] { ChatMessage.User("use generate_sql then search_tables") }, Tools).ToListAsync()).Single(c => c.IsComplete);
        var calls = tool.FinalMessage!.GetToolCalls();
        // Calls follow the request's tool order, which here matches the message's; each call's
        // input is the whole message.
        Assert.Equal(new[] { "generate_sql", "search_tables" }, calls.Select(c => c.Name));
        Assert.All(calls, call => Assert.Equal("use generate_sql then search_tables", call.Input!.Value.GetProperty("message").GetString()));
    }

    [Fact]
    public async Task ModelOrchestrator_ChatsWithClaudeAndOpenAiCompatibleModels()
    {
        using var claude = new ModelOrchestrator(ai.Config());
        Assert.Equal("hi claude", await claude.ChatAsync("hi claude", Array.Empty<string>()));
        Assert.Equal(new[] { "get_schema_context", "generate_sql", "analyze_results", "search_tables" }, claude.GetDefaultTools().Select(t => t.Name));

        using var llama = new ModelOrchestrator(ai.Config("llama", "llama3-8b"));
        // "hi llama" names no tool, so text comes back although the default tools are offered.
        Assert.Equal("hi llama", await llama.ChatAsync("hi llama", Array.Empty<string>(), llama.GetDefaultTools()));
        // The tools reach an OpenAI-compatible provider too, whose tool call carries no text.
        Assert.Equal("", await llama.ChatAsync("use search_tables", Array.Empty<string>(), llama.GetDefaultTools()));
    }
}
