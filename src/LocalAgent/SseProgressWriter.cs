/*
 * Turns each progress Report into one server-sent-events frame, "data: {"message":...}" followed
 * by a blank line, and flushes it at once. The semaphore lets only one frame be written at a time,
 * so concurrent reports cannot interleave their frames.
 */
using System.Text.Json;

using Microsoft.AspNetCore.Http;

/// <summary>
/// IProgress 的 SSE 通道適配器：每次 Report() 時丟一個 data 事件給瀏覽器。
/// </summary>
internal class SseProgressWriter : IProgress<string>
{
    private readonly HttpResponse _response;
    private readonly SemaphoreSlim _lock = new(1, 1);

    public SseProgressWriter(HttpResponse response)
    {
        _response = response;
    }

    public void Report(string value)
    {
        _lock.Wait();

        try
        {
            var json = JsonSerializer.Serialize(new { message = value });
            var payload = $"data: {json}\n\n";
            _response.WriteAsync(payload).GetAwaiter().GetResult();
            _response.Body.FlushAsync().GetAwaiter().GetResult();
        }
        catch
        {
            // SSE 回報失敗不影響主流程
        }
        finally
        {
            _lock.Release();
        }
    }
}
