/*
 * Sends chat requests as JSON POSTs to the relative path api/ai/proxy under a configured base
 * address. It can either wait for one complete reply or read a line-based event stream. Both send
 * methods build the same request body, differing only in the stream flag, and share the one
 * HttpClient built in the constructor. A non-success HTTP status becomes an AnthropicException
 * carrying that status code. Streaming yields text chunks as they arrive and ends with a Done
 * chunk holding the deserialized final message.
 */
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace DorleVik.Engine.AI;

/// <summary>
/// ProxyAIClient — sends chat requests through the HTTP proxy endpoint
/// (api/ai/proxy) instead of calling the AI provider directly.
/// </summary>
public class ProxyAIClient : IAIClient, IDisposable
{
    private readonly HttpClient _http;
    private const string Log = "ProxyAIClient";

    /// <summary>
    /// Shared by every serialize and deserialize call here: null properties are left out of the
    /// body, and response property names match regardless of case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNameCaseInsensitive = true,
    };

    public ProxyAIClient(string proxyBaseUrl, string proxyKey = "")
    {
        var baseUri = new Uri(proxyBaseUrl.TrimEnd('/') + "/");

        // For localhost/loopback certs, accept any
        var handler = new HttpClientHandler();
        if (baseUri.IsLoopback)
        {
            handler.ServerCertificateCustomValidationCallback =
                HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
        }

        // The handler is passed to this client, and disposing the client in Dispose also releases
        // that handler.
        _http = new HttpClient(handler)
        {
            BaseAddress = baseUri,
            Timeout = TimeSpan.FromMinutes(10),
        };
        // The key header is added only when the key is not blank, so the empty default sends no
        // X-Proxy-Key header.
        if (!string.IsNullOrWhiteSpace(proxyKey))
            _http.DefaultRequestHeaders.Add("X-Proxy-Key", proxyKey);
    }

    /// <summary>
    /// A fixed label rather than a provider model name.
    /// </summary>
    public string Model => "proxy";

    public async Task<MessageResponse> SendAsync(
        List<ChatMessage> messages,
        string? systemPrompt = null,
        List<ToolDefinition>? tools = null,
        int maxTokens = 4096,
        CancellationToken ct = default)
    {
        NatLog.Trace(Log, $"SendAsync: messages={messages.Count}, tools={tools?.Count ?? 0}, maxTokens={maxTokens}");

        var request = new ProxyChatRequest
        {
            Messages   = messages,
            SystemPrompt = systemPrompt,
            Tools      = tools,
            MaxTokens  = maxTokens,
            Stream     = false,
        };

        var json = JsonSerializer.Serialize(request, JsonOptions);
        using var content = new StringContent(json, Encoding.UTF8, "application/json");
        using var httpReq = new HttpRequestMessage(HttpMethod.Post, "api/ai/proxy")
        {
            Content = content,
        };

        // The default completion option buffers the whole body before returning, so reading it as
        // text below needs no further network wait.
        using var httpResp = await _http.SendAsync(httpReq, ct);
        var respText = await httpResp.Content.ReadAsStringAsync(ct);

        // The raw response body goes verbatim into both the log entry and the exception message.
        if (!httpResp.IsSuccessStatusCode)
        {
            NatLog.Error(Log, $"Proxy error: HTTP {(int)httpResp.StatusCode}: {respText}");
            throw new AnthropicException(
                $"Proxy returned HTTP {(int)httpResp.StatusCode}: {respText}",
                "proxy_error",
                (int)httpResp.StatusCode);
        }

        // Deserialize returns null for a JSON null body. Status 200 is passed here because the
        // HTTP call itself succeeded.
        var response = JsonSerializer.Deserialize<MessageResponse>(respText, JsonOptions)
            ?? throw new AnthropicException("Empty proxy response", "empty_response", 200);

        NatLog.Trace(Log, $"SendAsync response: stop={response.StopReason}, tokens={response.TokenUsage?.InputTokens}in/{response.TokenUsage?.OutputTokens}out");
        return response;
    }

    public async IAsyncEnumerable<StreamChunk> StreamAsync(
        List<ChatMessage> messages,
        string? systemPrompt = null,
        List<ToolDefinition>? tools = null,
        int maxTokens = 4096,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        NatLog.Trace(Log, $"StreamAsync: messages={messages.Count}, tools={tools?.Count ?? 0}, maxTokens={maxTokens}");

        var request = new ProxyChatRequest
        {
            Messages   = messages,
            SystemPrompt = systemPrompt,
            Tools      = tools,
            MaxTokens  = maxTokens,
            Stream     = true,
        };

        var json = JsonSerializer.Serialize(request, JsonOptions);
        using var content = new StringContent(json, Encoding.UTF8, "application/json");
        using var httpReq = new HttpRequestMessage(HttpMethod.Post, "api/ai/proxy")
        {
            Content = content,
        };

        // ResponseHeadersRead returns as soon as headers arrive, so the body can be read line by
        // line while the proxy is still writing it.
        using var httpResp = await _http.SendAsync(
            httpReq, HttpCompletionOption.ResponseHeadersRead, ct);

        if (!httpResp.IsSuccessStatusCode)
        {
            var errText = await httpResp.Content.ReadAsStringAsync(ct);
            NatLog.Error(Log, $"Stream proxy error: HTTP {(int)httpResp.StatusCode}: {errText}");
            throw new AnthropicException(
                $"Proxy returned HTTP {(int)httpResp.StatusCode}: {errText}",
                "proxy_error",
                (int)httpResp.StatusCode);
        }

        // Event stream from /api/ai/proxy — each "data: " line is a JSON event
        await using var stream = await httpResp.Content.ReadAsStreamAsync(ct);
        using var reader = new StreamReader(stream);

        // Cancellation between lines ends the enumeration quietly without throwing. The token is
        // also passed to ReadLineAsync.
        while (!ct.IsCancellationRequested)
        {
            string? line = await reader.ReadLineAsync(ct);
            // A null line means end of stream; if no done event came, enumeration ends without a
            // Done chunk.
            if (line == null) break;

            // Event lines start with "data: "
            if (!line.StartsWith("data: ")) continue;
            // For example, 'data: {"type":"text","delta":"Hi"}' yields
            // '{"type":"text","delta":"Hi"}'. Lines without this exact prefix, such as blank
            // separators, are skipped.
            var jsonData = line.Substring(6); // strip "data: "

            if (jsonData == "[DONE]") yield break;

            // Malformed JSON throws out of the enumeration. Events of any other type are parsed
            // and then ignored.
            using var doc = JsonDocument.Parse(jsonData);
            var root = doc.RootElement;
            var evtType = root.TryGetProperty("type", out var te) ? te.GetString() : null;

            if (evtType == "text" && root.TryGetProperty("delta", out var dt))
            {
                yield return StreamChunk.Text(dt.GetString() ?? "");
            }
            else if (evtType == "done" && root.TryGetProperty("message", out var msg))
            {
                // If the message property is JSON null, the Done chunk carries null.
                var response = JsonSerializer.Deserialize<MessageResponse>(msg, JsonOptions);
                yield return StreamChunk.Done(response);
                yield break;
            }
            else if (evtType == "error")
            {
                var errMsg = root.TryGetProperty("text", out var textEl)
                    ? textEl.GetString() ?? jsonData
                    : jsonData;
                // Status 0 marks an error reported inside a successful stream. The message is the
                // event's text field, or the raw JSON if that field is absent or null.
                throw new AnthropicException(errMsg, "proxy_error", 0);
            }
        }
    }

    public void Dispose() => _http.Dispose();
}

/// <summary>
/// Request body sent to the DorleVik /api/ai/proxy endpoint.
/// </summary>
public class ProxyChatRequest
{
    [JsonPropertyName("messages")]
    public List<ChatMessage> Messages { get; set; } = new();

    [JsonPropertyName("systemPrompt")]
    public string? SystemPrompt { get; set; }

    /// <summary>
    /// Tools is omitted from the body when null, the same as under the shared options.
    /// </summary>
    [JsonPropertyName("tools")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<ToolDefinition>? Tools { get; set; }

    /// <summary>
    /// This default matches the maxTokens default of both send methods.
    /// </summary>
    [JsonPropertyName("maxTokens")]
    public int MaxTokens { get; set; } = 4096;

    /// <summary>
    /// Stream is false for SendAsync and true for StreamAsync, which is the only difference between
    /// their request bodies.
    /// </summary>
    [JsonPropertyName("stream")]
    public bool Stream { get; set; }
}
