/*
 * Answers IAgentOrchestrator chat calls. It turns a plain-text history into alternating user and
 * assistant messages and sends it one of two ways: through ClaudeClient, or, when the config is
 * not Claude, as an OpenAI-style chat completion over its own HttpClient with a Bearer key. Both
 * paths yield a MessageResponse, and the reply is the text of its text blocks joined together. It
 * also supplies four fixed tool definitions with JSON Schema inputs and disposes both clients it
 * owns.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using DorleVik.Engine.Contracts;

namespace DorleVik.Engine.AI;

/// <summary>
/// Model-agnostic abstraction over Claude, Groq, etc.
/// Handles tool_use loops internally so the agent sees a unified interface.
/// </summary>
public class ModelOrchestrator : IAgentOrchestrator, IDisposable
{
    private readonly AIProviderConfig _config;
    /// <summary>
    /// The constructor always creates this, even for non-Claude providers, so the ClaudeClient
    /// constructor's Uri check applies to every config.
    /// </summary>
    private readonly ClaudeClient? _claudeClient;
    /// <summary>
    /// Set only for non-Claude configs; CallDirectAsync throws if it is null.
    /// </summary>
    private readonly HttpClient? _directHttp;

    public ModelOrchestrator(AIProviderConfig config)
    {
        _config = config;
        _claudeClient = new ClaudeClient(config);

        if (!config.IsClaude)
        {
            _directHttp = new HttpClient
            {
                BaseAddress = new Uri(config.BaseUrl),
                Timeout = TimeSpan.FromSeconds(config.TimeoutSeconds)
            };
            // OpenAI-compatible servers take the key as a Bearer token, not the x-api-key header
            // that ClaudeClient sends.
            _directHttp.DefaultRequestHeaders.Add("Authorization", $"Bearer {config.ApiKey}");
        }
    }

    /// <summary>
    /// The parity of each history index sets its role: with history a, b and new message c, the
    /// roles are user, assistant, user.
    /// </summary>
    public async Task<string> ChatAsync(
        string userMessage,
        IReadOnlyList<string> conversationHistory,
        IReadOnlyList<ToolDefinition>? availableTools = null,
        CancellationToken ct = default)
    {
        // The history holds the earlier turns in order, starting with the user's.
        var messages = conversationHistory
            .Select((text, i) => new ChatMessage { Role = i % 2 == 0 ? "user" : "assistant", Content = text })
            .Append(ChatMessage.User(userMessage))
            .ToList();

        // Multi-turn loop for tool_use
        const int maxRounds = 10;
        for (int round = 0; round < maxRounds; round++)
        {
            MessageResponse response;

            // IsClaude picks the route: Claude families use ClaudeClient's non-streaming call, and
            // all others use CallDirectAsync.
            if (_config.IsClaude)
            {
                response = await _claudeClient!.CallAsync(
                    messages,
                    tools: availableTools,
                    ct: ct);
            }
            else
            {
                // For non-Claude providers, use OpenAI-compatible format
                response = await CallDirectAsync(messages, availableTools, ct);
            }

            // GetText joins only text blocks, so a reply made only of tool calls gives an empty
            // string.
            return response.GetText();
        }

        throw new InvalidOperationException("Max tool dispatch rounds exceeded");
    }

    private async Task<MessageResponse> CallDirectAsync(
        IEnumerable<ChatMessage> messages,
        IEnumerable<ToolDefinition>? tools,
        CancellationToken ct)
    {
        if (_directHttp == null)
            throw new InvalidOperationException("HttpClient not initialized");

        // Tools are sent as OpenAI functions; an empty list leaves the member out.
        var functions = tools?.Select(t => new { type = "function", function = new { name = t.Name, description = t.Description, parameters = t.InputSchema } }).ToList();
        // The anonymous objects give the wire names directly. tools is set to null when there are
        // no functions, so OmitNulls drops the member instead of sending an empty array.
        var body = new
        {
            model = _config.FullModelName,
            messages = messages.Select(m => new { role = m.Role, content = m.Content }),
            tools = functions is { Count: > 0 } ? functions : null
        };

        string json;
        try
        {
            // content is typed object, so it is serialized by its runtime type: a string as a
            // string, a block list as an array of block objects.
            json = JsonSerializer.Serialize(body, OmitNulls);
        }
        catch
        {
            // Fallback if Content is a complex object
            var safeBody = new { model = _config.FullModelName, messages = messages.Select(m => new { role = m.Role }) };
            // If serialization throws, the request goes out with model and roles only, without
            // content or tools.
            json = JsonSerializer.Serialize(safeBody);
        }

        // This path resolves against BaseAddress like ClaudeClient's path, and any non-2xx status
        // throws without a retry.
        var response = await _directHttp.PostAsync("v1/chat/completions", new StringContent(json, System.Text.Encoding.UTF8, "application/json"), ct);
        response.EnsureSuccessStatusCode();

        var content = await response.Content.ReadAsStringAsync(ct);
        var result = JsonSerializer.Deserialize<OpenAIResponse>(content)
            ?? throw new InvalidOperationException("Empty OpenAI response");

        // Only the first choice's text is mapped. With no text, the content list is empty, and id,
        // stop reason and usage keep their defaults.
        return new MessageResponse
        {
            Content = result.Choices?.FirstOrDefault()?.Message?.Content != null
                ? new List<ContentBlock> { new ContentBlock { Type = "text", Text = result.Choices[0]!.Message!.Content! } }
                : new List<ContentBlock>()
        };
    }

    /// <summary>
    /// The constructor always creates _claudeClient, so this returns the four tools below for every
    /// provider.
    /// </summary>
    public IReadOnlyList<ToolDefinition> GetDefaultTools() => _claudeClient == null
        ? new List<ToolDefinition>()
        : GetClaudeTools();

    private static IReadOnlyList<ToolDefinition> GetClaudeTools()
    {
        // ToolDefinition.Create parses each schema string, so a malformed one throws when this
        // list is built.
        return new List<ToolDefinition>
        {
            ToolDefinition.Create(
                "get_schema_context",
                "Get DDL, sample data and associated entities for the given tables",
                @"{""type"":""object"",""properties"":{""table_ids"":{""type"":""array"",""items"":{""type"":""integer""}}},""required"":[""table_ids""]}"),

            ToolDefinition.Create(
                "generate_sql",
                "Generate SQL from natural language with validation",
                @"{""type"":""object"",""properties"":{""natural_language"":{""type"":""string""},""dialect"":{""type"":""string""}},""required"":[""natural_language""]}"),

            ToolDefinition.Create(
                "analyze_results",
                "Analyze query results and generate insights with multi-facet templates",
                @"{""type"":""object"",""properties"":{""template"":{""type"":""string""},""chart_type"":{""type"":""string""},""custom_prompt"":{""type"":""string""}},""required"":[""template""]}"),

            ToolDefinition.Create(
                "search_tables",
                "Search for tables by name or description keyword, returns full text fields",
                @"{""type"":""object"",""properties"":{""keyword"":{""type"":""string""}},""required"":[""keyword""]}")
        };
    }

    public void Dispose()
    {
        _claudeClient?.Dispose();
        _directHttp?.Dispose();
    }

    /// <summary>
    /// Drops null members from the chat completion body, such as tools when there are none.
    /// </summary>
    private static readonly JsonSerializerOptions OmitNulls = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    // --- OpenAI response mapping ---

    private class OpenAIResponse
    {
        /// <summary>
        /// These types map the chat completion response's JSON fields; CallDirectAsync reads only
        /// the first choice's message content.
        /// </summary>
        [JsonPropertyName("choices")]
        public List<OpenAIChoice>? Choices { get; set; }
    }

    private class OpenAIChoice
    {
        [JsonPropertyName("message")]
        public OpenAIMessage? Message { get; set; }
    }

    private class OpenAIMessage
    {
        [JsonPropertyName("content")]
        public string? Content { get; set; }

        [JsonPropertyName("tool_calls")]
        public List<OpenAIToolCall>? ToolCalls { get; set; }
    }

    private class OpenAIToolCall
    {
        [JsonPropertyName("id")]
        public string? Id { get; set; }

        [JsonPropertyName("function")]
        public OpenAIToolCallFunction? Function { get; set; }
    }

    private class OpenAIToolCallFunction
    {
        [JsonPropertyName("name")]
        public string? Name { get; set; }

        [JsonPropertyName("arguments")]
        public string? Arguments { get; set; }
    }
}
