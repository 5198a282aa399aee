/*
 * Sends Messages API requests through one HttpClient built from an AIProviderConfig, either as a
 * single call that deserializes the whole reply or as a server-sent-event stream. StreamAsync
 * retries rate-limited requests after fixed waits. It then reads the event stream line by line and
 * keeps the last event name, so each data line is handled by its event type. Text deltas are
 * yielded as they arrive. Tool input fragments are gathered per content-block index and become
 * tool_use blocks at the closing message_delta. A completed reply ends with a Done chunk carrying
 * a MessageResponse.
 */
using System.Net;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Diagnostics;

namespace DorleVik.Engine.AI;

/// <summary>
/// Direct Claude API client with tool_use and streaming support.
/// </summary>
public class ClaudeClient : IDisposable
{
    /// <summary>
    /// Read at construction for the base address, key and timeout, and per request for the model
    /// name and tool support.
    /// </summary>
    private readonly AIProviderConfig _config;
    /// <summary>
    /// One client serves every call; its default headers put the key and API version on each
    /// request, and Dispose releases it.
    /// </summary>
    private readonly HttpClient _http;

    public ClaudeClient(AIProviderConfig config)
    {
        _config = config;
        // new Uri throws if BaseUrl is empty or not absolute. Relative paths such as v1/messages
        // resolve against this address: a base ending in a slash has the path appended, while a
        // base without one has its last segment replaced.
        _http = new HttpClient
        {
            BaseAddress = new Uri(_config.BaseUrl),
            Timeout = TimeSpan.FromSeconds(_config.TimeoutSeconds),
            DefaultRequestHeaders =
            {
                { "x-api-key", _config.ApiKey },
                { "anthropic-version", "2023-06-01" },
                { "anthropic-beta", "tools-2024-04-04" }
            }
        };
    }

    /// <summary>
    /// Non-streaming call (blocks until response complete).
    /// </summary>
    public async Task<MessageResponse> CallAsync(
        IEnumerable<ChatMessage> messages,
        IEnumerable<ToolDefinition>? tools = null,
        string? systemPrompt = null,
        CancellationToken ct = default)
    {
        // Unlike StreamAsync, this sends tools whenever they are given, whatever SupportsTools
        // says.
        var request = new MessageRequest
        {
            Model = _config.FullModelName,
            MaxTokens = 16384,
            System = systemPrompt,
            Messages = messages.ToList(),
            Tools = tools?.ToList()
        };

        // EnsureSuccessStatusCode turns any non-2xx status, 429 included, into
        // HttpRequestException, so this path has no retry.
        var response = await _http.PostAsJsonAsync("v1/messages", request, ct);
        response.EnsureSuccessStatusCode();

        var content = await response.Content.ReadAsStringAsync(ct);
        // The whole body is read before it is deserialized; a body that is the JSON literal null
        // throws here.
        var result = JsonSerializer.Deserialize<MessageResponse>(content)
            ?? throw new InvalidOperationException("Empty response from API");

        return result;
    }

    /// <summary>
    /// Debug: log request body to Debug.WriteLine and a file in the user's own log folder.
    /// </summary>
    private static void LogRequest(string json)
    {
        // Every streaming attempt calls this, so each retry logs the same body again.
        Debug.WriteLine($"[ClaudeClient] Request Body: {json}");
        try
        {
            var logDir = NatLog.LogDirectory;
            Directory.CreateDirectory(logDir);
            // The fixed file name means each request overwrites the last one. Any IO failure is
            // swallowed, so logging cannot stop the request.
            var logPath = Path.Combine(logDir, "dorlevik_debug_request.json");
            File.WriteAllText(logPath, json);
            Debug.WriteLine($"[ClaudeClient] Request logged to {logPath}");
        }
        catch { }
    }

    /// <summary>
    /// Streaming call — yields text chunks and final result.
    /// </summary>
    public async IAsyncEnumerable<StreamChunk> StreamAsync(
        IEnumerable<ChatMessage> messages,
        IEnumerable<ToolDefinition>? tools = null,
        string? systemPrompt = null,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        // Materialized once, so every retry serializes the same lists.
        var originalMessages = messages.ToList();
        var originalTools = tools?.ToList();

        // Tools are left out when the provider lacks tool support or none are given, so an empty
        // tools array is never sent.
        var request = new MessageRequest
        {
            Model = _config.FullModelName,
            MaxTokens = 16384, // Max practical for 16k context models like mistral-small
            Stream = true,
            System = systemPrompt,
            Messages = originalMessages,
            Tools = (_config.SupportsTools && originalTools != null && originalTools.Count > 0)
                ? originalTools : null
        };

        // Exponential backoff: 5s, 10s, 20s, cap at 30s, max 8 retries
        var retryDelays = new[] { 5, 10, 20, 30, 30, 30, 30, 30 };

        // attempt runs from 0 to 8, nine tries in all. A 429 on tries 0 to 7 waits 5, 10, 20, then
        // 30 seconds (185 seconds in total) and goes again. A 429 on the ninth try falls through
        // to EnsureSuccessStatusCode and throws.
        for (int attempt = 0; attempt <= retryDelays.Length; attempt++)
        {
            // Each send needs a new HttpRequestMessage, so the unchanged body is serialized and
            // logged again on every try.
            var json = JsonSerializer.Serialize(request);

            // Debug: log full request body to console + the user's log folder
            LogRequest(json);

            var httpRequest = new HttpRequestMessage(HttpMethod.Post, "v1/messages");
            httpRequest.Content = new StringContent(json, Encoding.UTF8, "application/json");
            httpRequest.Headers.Add("Accept", "text/event-stream");

            // ResponseHeadersRead returns once the headers arrive, so events are read while the
            // server is still sending. The using disposes each response when its iteration ends,
            // including on continue.
            using var response = await _http.SendAsync(httpRequest, HttpCompletionOption.ResponseHeadersRead, ct);

            if (response.StatusCode == HttpStatusCode.TooManyRequests && attempt < retryDelays.Length)
            {
                var delay = retryDelays[attempt];
                // The wait honours ct, so cancelling during backoff throws instead of retrying.
                await Task.Delay(TimeSpan.FromSeconds(delay), ct);
                continue;
            }

            if (response.StatusCode == HttpStatusCode.BadRequest)
            {
                // The error body goes into the exception message, so the caller sees the API's
                // reason and not only the status.
                var errorBody = await response.Content.ReadAsStringAsync();
                Debug.WriteLine($"[ClaudeClient] 400 Bad Request: {errorBody}");
                throw new HttpRequestException($"400 Bad Request: {errorBody}");
            }

            // Any other non-success status, and the final 429, throws here.
            response.EnsureSuccessStatusCode();

            var stream = await response.Content.ReadAsStreamAsync();
            using var reader = new StreamReader(stream);

            // Collects all streamed text for the Done of a text reply.
            var sb = new StringBuilder();
            // Set by the first partial_json fragment or by a tool_use stop reason; it decides
            // whether message_stop or message_delta emits the Done.
            bool isToolUse = false;

            // SSE sends event: before its data: line, and every following data line is interpreted
            // by the most recent event name.
            string? currentEvent = null;
            // partial_json fragments are kept by their block's index, and each tool block's id and
            // name by the same index from content_block_start.
            var toolInputAccum = new Dictionary<int, StringBuilder>();
            var toolBlocks = new Dictionary<int, ContentBlock>();
            // The message_start message, completed by message_delta, is the Done of a text reply.
            MessageResponse? started = null;

            while (!reader.EndOfStream)
            {
                ct.ThrowIfCancellationRequested();

                var line = await reader.ReadLineAsync(ct);
                if (string.IsNullOrEmpty(line)) continue;

                if (line.StartsWith("event: ", StringComparison.OrdinalIgnoreCase))
                {
                    currentEvent = line.Substring(7);
                    continue;
                }

                if (!line.StartsWith("data: ", StringComparison.OrdinalIgnoreCase))
                    continue;

                var data = line.Substring(6);
                // [DONE] ends the reading without emitting a Done.
                if (data == "[DONE]") break;

                // Chunks are buffered and yielded after the try, because C# does not allow yield
                // return inside a try block that has a catch clause.
                var pending = new List<StreamChunk>();
                try
                {
                    using var doc = JsonDocument.Parse(data);
                    var root = doc.RootElement;

                    if (currentEvent == "message_start")
                    {
                        // The start message carries id, model and input token usage; it is kept to
                        // become a text reply's Done.
                        if (root.TryGetProperty("message", out var startEl))
                            started = startEl.Deserialize<MessageResponse>();
                    }
                    else if (currentEvent == "content_block_start")
                    {
                        // Only tool_use blocks are stored, keyed by the event's index, so their id
                        // and name can be matched with input fragments of the same index.
                        var block = root.GetProperty("content_block").Deserialize<ContentBlock>()!;
                        if (block.Type == "tool_use")
                            toolBlocks[root.GetProperty("index").GetInt32()] = block;
                    }
                    else if (currentEvent == "content_block_delta")
                    {
                        var delta = root.GetProperty("delta");

                        if (delta.TryGetProperty("text", out var textEl))
                        {
                            var text = textEl.GetString() ?? "";
                            sb.Append(text);
                            pending.Add(StreamChunk.Text(text));
                        }

                        if (delta.TryGetProperty("partial_json", out var jsonEl))
                        {
                            // Fragments for one index are appended in arrival order: {"keyword":
                            // followed by "orders"} builds {"keyword":"orders"}.
                            var index = root.GetProperty("index").GetInt32();
                            if (!toolInputAccum.TryGetValue(index, out var acc))
                            {
                                acc = new StringBuilder();
                                toolInputAccum[index] = acc;
                            }
                            acc.Append(jsonEl.GetString());
                            isToolUse = true;
                        }
                    }
                    else if (currentEvent == "message_stop" || 
                             (root.TryGetProperty("type", out var msgTypeEl) && msgTypeEl.GetString() == "message_stop"))
                    {
                        // If we have a final message with usage, yield it
                        if (root.TryGetProperty("message", out var msgEl) && 
                            msgEl.TryGetProperty("usage", out var _))
                        {
                            // A message_stop that embeds a full message with usage passes that
                            // message through as the Done.
                            pending.Add(StreamChunk.Done(msgEl.Deserialize<MessageResponse>()!));
                        }
                        // A bare message_stop ends a text reply: its Done carries the text, stop
                        // reason and usage. A tool reply had its Done at message_delta.
                        else if (!isToolUse)
                        {
                            // If no message_start was seen, a blank MessageResponse is used, so
                            // the Done has the text but no id, model or usage.
                            var final = started ?? new MessageResponse();
                            final.Content = new List<ContentBlock> { new() { Type = "text", Text = sb.ToString() } };
                            pending.Add(StreamChunk.Done(final));
                        }
                    }
                    else if (currentEvent == "message_delta")
                    {
                        if (root.TryGetProperty("delta", out var deltaEl) && 
                            deltaEl.TryGetProperty("stop_reason", out var reasonEl))
                        {
                            var reason = reasonEl.GetString();
                            // The stop reason is written onto the start message, so a text reply's
                            // Done reports it.
                            if (started != null) started.StopReason = reason;
                            if (reason == "tool_use")
                            {
                                isToolUse = true;
                            }
                        }

                        // The output token count of the closing delta completes message_start's usage.
                        if (started?.TokenUsage != null && root.TryGetProperty("usage", out var usageEl) &&
                            usageEl.TryGetProperty("output_tokens", out var outputEl))
                            started.TokenUsage.OutputTokens = outputEl.GetInt32();

                        // One tool call is built per tool block, named as its content_block_start
                        // named it; input that does not parse is thrown as an error.
                        if (isToolUse && toolInputAccum.Count > 0)
                        {
                            var toolCalls = new List<ContentBlock>();
                            // Ordering by block index keeps the calls in the order their blocks
                            // appeared in the stream.
                            foreach (var (index, accumulated) in toolInputAccum.OrderBy(kv => kv.Key))
                            {
                                JsonElement input;
                                // InvalidOperationException is not caught by the per-line
                                // JsonException handler, so unparsable tool input ends the stream
                                // with an error instead of being skipped.
                                try { input = JsonDocument.Parse(accumulated.ToString()).RootElement; }
                                catch (JsonException ex) { throw new InvalidOperationException($"Tool input is not valid JSON: {accumulated}", ex); }
                                // Without a matching content_block_start, the call gets a
                                // generated id, stream_tool_ plus 12 hex digits, and a null name.
                                var toolBlock = toolBlocks.GetValueOrDefault(index);
                                toolCalls.Add(new ContentBlock
                                {
                                    Type = "tool_use",
                                    Id = toolBlock?.Id ?? $"stream_tool_{Guid.NewGuid().ToString("N")[..12]}",
                                    Name = toolBlock?.Name,
                                    Input = JsonSerializer.SerializeToElement(input)
                                });
                            }

                            // This Done holds only the tool calls; text streamed earlier in the
                            // same reply and token usage are not in it.
                            var msg = new MessageResponse
                            {
                                Id = $"stream_msg_{Guid.NewGuid().ToString("N")[..12]}",
                                Role = "assistant",
                                Content = toolCalls,
                                StopReason = "tool_use"
                            };
                            pending.Add(StreamChunk.Done(msg));
                        }
                    }
                }
                catch (JsonException) { }

                // Yielding here, outside the try, lets a malformed data line be skipped while
                // chunks from good lines still flow.
                foreach (var chunk in pending)
                    yield return chunk;
            }
            // Any attempt that passes the status checks ends the retry loop once its stream has
            // been read.
            break;
        }
    }

    public void Dispose()
    {
        _http.Dispose();
    }

    // --- Request DTO ---

    private class MessageRequest
    {
        /// <summary>
        /// The JSON names match the Messages API's snake_case fields.
        /// </summary>
        [JsonPropertyName("model")]
        public string? Model { get; set; }

        [JsonPropertyName("max_tokens")]
        public int MaxTokens { get; set; }

        [JsonPropertyName("messages")]
        public List<ChatMessage>? Messages { get; set; }

        [JsonPropertyName("tools")]
        public List<ToolDefinition>? Tools { get; set; }

        /// <summary>
        /// Only StreamAsync sets this to true; CallAsync leaves it false to get a single JSON
        /// reply.
        /// </summary>
        [JsonPropertyName("stream")]
        public bool Stream { get; set; }

        [JsonPropertyName("temperature")]
        public double? Temperature { get; set; }

        [JsonPropertyName("system")]
        public string? System { get; set; }
    }
}
