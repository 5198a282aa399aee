/*
 * Defines the JSON wire types both clients share: chat messages, tool definitions with a JSON
 * Schema, responses with content blocks, stop reason and usage, and the chunks a stream yields. A
 * message's content is either a string or a list of content blocks. ChatMessageContentConverter
 * lets the one Content property read and write both shapes. MessageResponse helpers pick text or
 * tool_use blocks out of a response's content.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DorleVik.Engine.AI;

// --- Message types (Claude API format, model-agnostic) ---

public class ChatMessage
{
    [JsonPropertyName("role")]
    public string Role { get; set; } = "user";

    /// <summary>
    /// Holds a string or a list of ContentBlock. The converter writes any non-string by casting it
    /// to IEnumerable&lt;ContentBlock&gt;, and that cast throws for anything else.
    /// </summary>
    [JsonPropertyName("content")]
    [JsonConverter(typeof(ChatMessageContentConverter))]
    public object Content { get; set; } = "";

    /// <summary>Create a simple user text message.</summary>
    public static ChatMessage User(string text) => new()
    {
        Role = "user",
        Content = text
    };

    /// <summary>Create an assistant message from a response.</summary>
    public static ChatMessage FromResponse(MessageResponse response) => new()
    {
        Role = "assistant",
        Content = response.Content
    };

    /// <summary>Create a tool_result message for round-trip.</summary>
    public static ChatMessage ToolResults(IEnumerable<ContentBlock> results) => new()
    {
        Role = "user",
        Content = results.ToList()
    };
}

public class ToolDefinition
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("description")]
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// A default JsonElement until set; Create always fills it.
    /// </summary>
    [JsonPropertyName("input_schema")]
    public JsonElement InputSchema { get; set; }

    public static ToolDefinition Create(string name, string description, string schemaJson)
    {
        // The using disposes the document when Create returns, and Clone copies the root out of
        // it; without the copy, InputSchema would be unusable after return.
        using var doc = JsonDocument.Parse(schemaJson);
        return new ToolDefinition
        {
            Name = name,
            Description = description,
            InputSchema = doc.RootElement.Clone()
        };
    }
}

public class MessageResponse
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("type")]
    public string Type { get; set; } = "message";

    [JsonPropertyName("role")]
    public string Role { get; set; } = "assistant";

    [JsonPropertyName("content")]
    public List<ContentBlock> Content { get; set; } = new();

    [JsonPropertyName("model")]
    public string Model { get; set; } = string.Empty;

    [JsonPropertyName("stop_reason")]
    public string? StopReason { get; set; }

    [JsonPropertyName("usage")]
    public Usage? TokenUsage { get; set; }

    public string GetText()
    {
        // string.Concat treats a null Text as empty, and a response with no text blocks gives an
        // empty string.
        return string.Concat(Content
            .Where(c => c.Type == "text")
            .Select(c => c.Text));
    }

    public List<ContentBlock> GetToolCalls()
    {
        return Content.Where(c => c.Type == "tool_use").ToList();
    }

    /// <summary>
    /// This checks only the stop reason, so GetToolCalls can return blocks even when it is false.
    /// </summary>
    public bool IsToolUse => StopReason == "tool_use";
}

/// <summary>
/// A chunk is either a text delta with IsComplete false, or the final message with IsComplete true
/// and no text.
/// </summary>
public class StreamChunk
{
    public string? TextDelta { get; init; }
    public MessageResponse? FinalMessage { get; init; }
    public bool IsComplete { get; init; }

    public static StreamChunk Text(string text) => new() { TextDelta = text };
    public static StreamChunk Done(MessageResponse msg) => new() { IsComplete = true, FinalMessage = msg };
}

public class ContentBlock
{
    [JsonPropertyName("type")]
    public string Type { get; set; } = "text";

    /// <summary>
    /// Null members are left out when writing, so a text block sends no id, name or input, and a
    /// tool_use block sends no text.
    /// </summary>
    [JsonPropertyName("text")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Text { get; set; }

    [JsonPropertyName("id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Id { get; set; }

    [JsonPropertyName("name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Name { get; set; }

    [JsonPropertyName("input")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public JsonElement? Input { get; set; }
}

/// <summary>
/// Token counts as the API reports them; in a stream, message_delta fills OutputTokens.
/// </summary>
public class Usage
{
    [JsonPropertyName("input_tokens")]
    public int InputTokens { get; set; }

    [JsonPropertyName("output_tokens")]
    public int OutputTokens { get; set; }
}

/// <summary>
/// Reads and writes ChatMessage.Content as either a JSON string or an array of content blocks.
/// </summary>
public class ChatMessageContentConverter : JsonConverter<object>
{
    /// <summary>
    /// A string token is read as a string; any other token is read as an array of content blocks.
    /// </summary>
    public override object Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => reader.TokenType == JsonTokenType.String
            ? reader.GetString() ?? ""
            : JsonSerializer.Deserialize<List<ContentBlock>>(ref reader, options) ?? new List<ContentBlock>();

    public override void Write(Utf8JsonWriter writer, object value, JsonSerializerOptions options)
    {
        if (value is string text)
            writer.WriteStringValue(text);
        else
            JsonSerializer.Serialize(writer, (IEnumerable<ContentBlock>)value, options);
    }
}
