namespace DorleVik.Engine.AI;

/// <summary>
/// A chat client that talks the Messages API shape, directly or through the agent's proxy.
/// </summary>
public interface IAIClient
{
    string Model { get; }

    Task<MessageResponse> SendAsync(
        List<ChatMessage> messages,
        string? systemPrompt = null,
        List<ToolDefinition>? tools = null,
        int maxTokens = 4096,
        CancellationToken ct = default);

    IAsyncEnumerable<StreamChunk> StreamAsync(
        List<ChatMessage> messages,
        string? systemPrompt = null,
        List<ToolDefinition>? tools = null,
        int maxTokens = 4096,
        CancellationToken ct = default);
}

/// <summary>
/// An error answered by the provider or the proxy. StatusCode is 0 for an error that arrived
/// inside a stream.
/// </summary>
public class AnthropicException : Exception
{
    public string ErrorType { get; }
    public int StatusCode { get; }

    public AnthropicException(string message, string errorType, int statusCode) : base(message)
    {
        ErrorType = errorType;
        StatusCode = statusCode;
    }
}
