/*
 * Sends chat requests as JSON to a messages endpoint and turns the reply into a MessageResponse,
 * either all at once or as a stream of server-sent events. Both public methods share one
 * HttpClient whose base address and auth headers are set once in the constructor, and both build
 * the same request body through BuildBody, differing only by the stream flag. Non-success HTTP
 * replies go through ThrowApiError, which always throws AnthropicException. In streaming mode,
 * text deltas are handed to the caller as soon as they arrive. Whole content blocks, tool
 * arguments, stop reason and usage are collected per block index and delivered once, in a final
 * Done chunk.
 */
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DorleVik.Engine.AI;

/// <summary>
/// Minimal HTTP client for the Anthropic Messages API.
/// No SDK — just HttpClient + JSON.
/// </summary>
public class AnthropicClient : IAIClient, IDisposable
{
    private readonly HttpClient _http;
    private readonly string _model;
    /// <summary>
    /// Tag passed to every NatLog call so log lines from this class can be told apart.
    /// </summary>
    private const string Log = "AnthropicClient";

    public AnthropicClient(string apiKey, string gatewayUrl = "http://127.0.0.1:8787", string model = "claude-sonnet-4-6")
    {
        _model = model;
        _http = new HttpClient { BaseAddress = new Uri(gatewayUrl.TrimEnd('/') + "/") };
        _http.DefaultRequestHeaders.Add("x-api-key", apiKey);
        _http.DefaultRequestHeaders.Add("anthropic-version", "2023-06-01");
        _http.Timeout = TimeSpan.FromMinutes(10);
    }

    public string Model => _model;

    /// <summary>Non-streaming request. Returns the full response.</summary>
    public async Task<MessageResponse> SendAsync(
        List<ChatMessage> messages,
        string? systemPrompt = null,
        List<ToolDefinition>? tools = null,
        int maxTokens = 4096,
        CancellationToken ct = default)
    {
        NatLog.Trace(Log, $"SendAsync: model={_model}, messages={messages.Count}, tools={tools?.Count ?? 0}, maxTokens={maxTokens}");

        var body = BuildBody(messages, systemPrompt, tools, maxTokens, stream: false);
        var json = JsonSerializer.Serialize(body, JsonOptions);
        using var request = new HttpRequestMessage(HttpMethod.Post, "v1/messages")
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json")
        };

        using var response = await _http.SendAsync(request, ct);
        // The body is read as a string before the status check so that an error reply's text can
        // be logged and parsed.
        var responseJson = await response.Content.ReadAsStringAsync(ct);

        if (!response.IsSuccessStatusCode)
        {
            NatLog.Error(Log, $"API error: HTTP {(int)response.StatusCode}: {responseJson}");
            // ThrowApiError never returns, so the deserialization below only runs for success
            // codes.
            ThrowApiError(responseJson, (int)response.StatusCode);
        }

        // A body of JSON null deserializes to null and is reported as an empty response with
        // status 200.
        var result = JsonSerializer.Deserialize<MessageResponse>(responseJson, JsonOptions)
            ?? throw new AnthropicException("Empty response", "empty_response", 200);

        NatLog.Trace(Log, $"SendAsync response: stop={result.StopReason}, tokens={result.TokenUsage?.InputTokens}in/{result.TokenUsage?.OutputTokens}out");

        return result;
    }

    /// <summary>Streaming request. Yields events as they arrive via SSE.</summary>
    public async IAsyncEnumerable<StreamChunk> StreamAsync(
        List<ChatMessage> messages,
        string? systemPrompt = null,
        List<ToolDefinition>? tools = null,
        int maxTokens = 4096,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        NatLog.Trace(Log, $"StreamAsync: model={_model}, messages={messages.Count}, tools={tools?.Count ?? 0}, maxTokens={maxTokens}");

        var body = BuildBody(messages, systemPrompt, tools, maxTokens, stream: true);
        var json = JsonSerializer.Serialize(body, JsonOptions);

        using var request = new HttpRequestMessage(HttpMethod.Post, "v1/messages")
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json")
        };

        // ResponseHeadersRead returns as soon as headers arrive, so the body can be read line by
        // line while the server is still sending it.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);

        if (!response.IsSuccessStatusCode)
        {
            var errorBody = await response.Content.ReadAsStringAsync(ct);
            NatLog.Error(Log, $"Stream API error: HTTP {(int)response.StatusCode}: {errorBody}");
            ThrowApiError(errorBody, (int)response.StatusCode);
        }

        // The response, stream and reader live as long as the enumeration; they are disposed when
        // the loop ends or when the caller stops iterating early.
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var reader = new StreamReader(stream);

        MessageResponse? finalMessage = null;
        // Blocks and their accumulators are keyed by the block index from each event, so
        // interleaved deltas for different blocks land in the right place.
        var contentBlocks = new Dictionary<int, ContentBlock>();
        var textAccumulators = new Dictionary<int, StringBuilder>();
        var toolArgsAccumulators = new Dictionary<int, StringBuilder>();
        // Name from the last "event:" line; a "data:" line is only acted on while a name is
        // pending.
        string? currentEvent = null;

        while (!ct.IsCancellationRequested)
        {
            var line = await reader.ReadLineAsync(ct);
            // A null line means the body ended; if that happens before message_stop, the
            // enumeration ends without a Done chunk.
            if (line == null) break;

            if (line.StartsWith("event: "))
            {
                // "event: " is seven characters, so the slice keeps only the event name.
                currentEvent = line[7..];
                continue;
            }

            // Skips blank separator lines, other SSE fields and data lines that have no event name
            // before them.
            if (!line.StartsWith("data: ") || currentEvent == null)
                continue;

            var data = line[6..];

            switch (currentEvent)
            {
                case "message_start":
                    using (var msg = JsonDocument.Parse(data))
                    {
                        if (msg.RootElement.TryGetProperty("message", out var msgEl))
                            finalMessage = JsonSerializer.Deserialize<MessageResponse>(msgEl, JsonOptions);
                    }
                    break;

                case "content_block_start":
                    using (var cbs = JsonDocument.Parse(data))
                    {
                        var idx = cbs.RootElement.GetProperty("index").GetInt32();
                        if (cbs.RootElement.TryGetProperty("content_block", out var cb))
                        {
                            // A content_block value of JSON null still yields an empty block, so
                            // the index keeps a slot in the final content list.
                            var block = JsonSerializer.Deserialize<ContentBlock>(cb, JsonOptions) ?? new();
                            contentBlocks[idx] = block;
                            if (block.Type == "text")
                                textAccumulators[idx] = new StringBuilder();
                            else if (block.Type == "tool_use")
                                toolArgsAccumulators[idx] = new StringBuilder();
                        }
                    }
                    break;

                case "content_block_delta":
                    using (var cbd = JsonDocument.Parse(data))
                    {
                        var idx = cbd.RootElement.GetProperty("index").GetInt32();
                        if (cbd.RootElement.TryGetProperty("delta", out var delta))
                        {
                            var deltaType = delta.GetProperty("type").GetString();

                            if (deltaType == "text_delta" && delta.TryGetProperty("text", out var textEl))
                            {
                                var text = textEl.GetString() ?? "";
                                // Deltas for an index with no started text block are still yielded
                                // but not stored, because GetValueOrDefault returns null.
                                textAccumulators.GetValueOrDefault(idx)?.Append(text);
                                yield return StreamChunk.Text(text);
                            }
                            else if (deltaType == "input_json_delta" && delta.TryGetProperty("partial_json", out var jsonEl))
                            {
                                // Tool arguments arrive as fragments of one JSON text, so they are
                                // only joined here and parsed when the block stops.
                                toolArgsAccumulators.GetValueOrDefault(idx)?.Append(jsonEl.GetString());
                            }
                        }
                    }
                    break;

                case "content_block_stop":
                    // Finalize accumulated text and tool args into the block.
                    using (var cbs = JsonDocument.Parse(data))
                    {
                        var idx = cbs.RootElement.GetProperty("index").GetInt32();
                        if (contentBlocks.TryGetValue(idx, out var block))
                        {
                            if (textAccumulators.TryGetValue(idx, out var textAcc))
                                block.Text = textAcc.ToString();

                            if (toolArgsAccumulators.TryGetValue(idx, out var argsAcc))
                            {
                                var jsonStr = argsAcc.ToString();
                                // A tool block with no argument fragments keeps whatever Input it
                                // was started with.
                                if (!string.IsNullOrWhiteSpace(jsonStr))
                                {
                                    using var argsDoc = JsonDocument.Parse(jsonStr);
                                    // Clone is needed because elements of argsDoc become invalid
                                    // when it is disposed at the end of this block.
                                    block.Input = argsDoc.RootElement.Clone();
                                }
                            }
                        }
                    }
                    break;

                case "message_delta":
                    using (var md = JsonDocument.Parse(data))
                    {
                        if (md.RootElement.TryGetProperty("delta", out var deltaObj) &&
                            deltaObj.TryGetProperty("stop_reason", out var stopReason) &&
                            finalMessage != null)
                        {
                            // Stop reason and usage are only recorded when message_start already
                            // produced a message to hold them.
                            finalMessage.StopReason = stopReason.GetString();
                        }

                        // Usage from message_delta is merged into the usage taken from message_start:
                        // the counts it carries replace theirs, the input count usually stays.
                        if (md.RootElement.TryGetProperty("usage", out var usageEl) && finalMessage != null)
                        {
                            finalMessage.TokenUsage ??= new Usage();
                            if (usageEl.TryGetProperty("input_tokens", out var inputEl))
                                finalMessage.TokenUsage.InputTokens = inputEl.GetInt32();
                            if (usageEl.TryGetProperty("output_tokens", out var outputEl))
                                finalMessage.TokenUsage.OutputTokens = outputEl.GetInt32();
                        }
                    }
                    break;

                case "message_stop":
                    if (finalMessage != null)
                        finalMessage.Content = contentBlocks.OrderBy(kv => kv.Key).Select(kv => kv.Value).ToList();
                    // Done is yielded even when finalMessage is null, so callers must handle a
                    // null message.
                    yield return StreamChunk.Done(finalMessage);
                    yield break;

                case "error":
                    using (var errDoc = JsonDocument.Parse(data))
                    {
                        if (errDoc.RootElement.TryGetProperty("error", out var errObj))
                        {
                            var type = errObj.TryGetProperty("type", out var t) ? t.GetString() ?? "unknown" : "unknown";
                            var message = errObj.TryGetProperty("message", out var m) ? m.GetString() ?? data : data;
                            // Status code 0 marks an error reported inside a stream whose HTTP
                            // status was already a success.
                            throw new AnthropicException(message, type, 0);
                        }
                    }
                    break;
            }

            // Resetting after each handled data line means a further data line needs its own event
            // line. Unknown events such as pings fall through the switch to here.
            currentEvent = null;
        }
    }

    // ─── Helpers ─────────────────────────────────────────────────────

    private Dictionary<string, object?> BuildBody(
        List<ChatMessage> messages, string? systemPrompt, List<ToolDefinition>? tools,
        int maxTokens, bool stream)
    {
        var body = new Dictionary<string, object?>
        {
            ["model"] = _model,
            ["max_tokens"] = maxTokens,
            ["messages"] = messages,
        };

        // System and tools keys are added only when present, and an empty tools list is left out,
        // so the request never carries an empty tools array.
        if (systemPrompt != null)
            body["system"] = systemPrompt;

        if (tools is { Count: > 0 })
            body["tools"] = tools;

        if (stream)
            body["stream"] = true;

        return body;
    }

    /// <summary>Parse Anthropic error JSON and throw AnthropicException.</summary>
    private static void ThrowApiError(string responseJson, int statusCode)
    {
        // An "error" object yields its type and message, with "unknown" and the raw body as
        // defaults. A body that is not JSON or lacks "error" drops to the generic exception below,
        // e.g. 502 with body "Bad Gateway" gives "HTTP 502: Bad Gateway" of type http_error.
        try
        {
            using var errDoc = JsonDocument.Parse(responseJson);
            if (errDoc.RootElement.TryGetProperty("error", out var errObj))
            {
                var type = errObj.TryGetProperty("type", out var t) ? t.GetString() ?? "unknown" : "unknown";
                var message = errObj.TryGetProperty("message", out var m) ? m.GetString() ?? responseJson : responseJson;
                throw new AnthropicException(message, type, statusCode);
            }
        }
        catch (AnthropicException) { throw; }
        catch { /* fall through to generic error */ }

        throw new AnthropicException($"HTTP {statusCode}: {responseJson}", "http_error", statusCode);
    }

    /// <summary>
    /// Disposing releases the shared HttpClient; requests made after this will fail.
    /// </summary>
    public void Dispose() => _http.Dispose();

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNameCaseInsensitive = true,
    };
}
