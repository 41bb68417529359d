/*
 * Sends a form image to an HTTP backend for table understanding and returns the result JSON, with
 * an on-disk cache keyed by image content in front of the network. TryGetAsync first checks a
 * stored result and a seven-day "not open" marker. It then uploads the bytes to get a task ID and
 * polls that task until it succeeds, fails or passes the deadline. On success it downloads and
 * caches the result. Every failure other than cancellation returns a fallback Outcome with an
 * error code instead of throwing, and the backend task is deleted once polling ends, however it
 * ends.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Lanvetec.Infrastructure.Studio;

namespace Lanvetec.Infrastructure.Forms;

/// <summary>
/// 调用 python-backend 的表格理解：上传图片 → taskId → 轮询 → 校验 → 缓存。
/// 任何失败 → 返回 null（兜底启发式由调用方接手）。缓存 <归档根>/.lanvetec/cache/table-understanding/。
/// </summary>
public static class TableUnderstandingClient
{
    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web);

    public const string ParserVersion = "table-understanding-v1";

    /// <summary>测试专用：HttpClient 的 HttpMessageHandler 工厂。不设置则走默认。</summary>
    public static Func<HttpMessageHandler>? TestHandlerFactory { get; set; }

    /// <summary>
    /// Result of one lookup: Status "cached" or "available" comes with ResultJson, while "fallback"
    /// comes with ErrorCode and, for upload or poll exceptions, Technical holding only the
    /// exception type name.
    /// </summary>
    public sealed class Outcome
    {
        public string Status { get; set; } = "fallback";   // cached | available | fallback
        public string? ResultJson { get; set; }            // 后端结果（available/cached 时非空）
        public string? ErrorCode { get; set; }             // fallback 原因：TABLE_UNDERSTANDING_XXX
        public string? Technical { get; set; }
    }

    /// <summary>
    /// Per-call settings; HandlerFactory takes precedence over the static TestHandlerFactory, and a
    /// plain HttpClientHandler is used when neither is set.
    /// </summary>
    public sealed class Options
    {
        public string BackendBaseUrl { get; init; } = "http://127.0.0.1:8100";
        public TimeSpan PollInterval { get; init; } = TimeSpan.FromSeconds(2.5);
        /// <summary>
        /// Bounds only the polling loop; the deadline is checked before each poll, so a slow last
        /// request can finish after it.
        /// </summary>
        public TimeSpan TotalTimeout { get; init; } = TimeSpan.FromMinutes(4);
        public Func<HttpMessageHandler>? HandlerFactory { get; init; }
    }

    public static async Task<Outcome> TryGetAsync(byte[] imageBytes, string archiveRootPath, Options options, CancellationToken ct)
    {
        // Lowercase hex SHA-256 of the raw bytes names both cache files, so identical images share
        // one result whatever file they came from.
        var imageHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(imageBytes)).ToLowerInvariant();
        var cacheDir = Path.Combine(archiveRootPath, ".lanvetec", "cache", "table-understanding");
        Directory.CreateDirectory(cacheDir);
        var resultPath = Path.Combine(cacheDir, imageHash + ".json");
        var notOpenPath = Path.Combine(cacheDir, imageHash + ".notopen");
        // A stored result wins over a not-open marker and is returned without touching the
        // backend.
        if (File.Exists(resultPath))
        {
            return new Outcome { Status = "cached", ResultJson = await File.ReadAllTextAsync(resultPath, ct) };
        }
        // Marker age comes from the file's write time, not from the timestamp written inside it.
        if (File.Exists(notOpenPath) && (DateTime.UtcNow - File.GetLastWriteTimeUtc(notOpenPath)).TotalDays < 7)
        {
            // 该表格已确定不可解析。7 天内跳过无意义的上传+轮询（仍能兜底启发式）
            return new Outcome { Status = "fallback", ErrorCode = "TABLE_UNDERSTANDING_NOT_OPEN" };
        }
        // Trailing slashes are stripped so paths can be appended with a leading slash; a null or
        // blank URL yields a fallback before any request.
        var baseUrl = (options.BackendBaseUrl ?? "").Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            return new Outcome { Status = "fallback", ErrorCode = "TABLE_UNDERSTANDING_NO_BACKEND" };
        }
        var handler = options.HandlerFactory?.Invoke() ?? TestHandlerFactory?.Invoke() ?? new HttpClientHandler();
        // The client disposes the handler along with itself when the method ends. The 5-minute
        // timeout applies per request, and such a timeout raises TaskCanceledException, which the
        // catch filters below let propagate just like cancellation.
        using var http = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(5) };
        string taskId;
        try
        {
            using var content = new MultipartFormDataContent();
            var img = new ByteArrayContent(imageBytes);
            img.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
            content.Add(img, "file", "image.jpg");
            using var req = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/v1/document/table-understand") { Content = content };
            // Ticket headers go only on the upload, and only when the ambient ticket is present.
            var ticket = ExecutionTicketContext.Current;
            if (!string.IsNullOrWhiteSpace(ticket.Ticket))
            {
                req.Headers.TryAddWithoutValidation("X-Execution-Ticket", ticket.Ticket);
                req.Headers.TryAddWithoutValidation("X-Feature-Code", ticket.FeatureCode);
                req.Headers.TryAddWithoutValidation("X-Reference-Id", ticket.ReferenceId);
            }
            var resp = await http.SendAsync(req, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
            {
                var code = ExtractErrorCode(body) ?? "TABLE_UNDERSTANDING_FAILED";
                if (code == "TABLE_UNDERSTANDING_NOT_OPEN")
                {
                    // 表格本身解析失败，重试无用：记"已知不可解析"缓存，下次直接跳过
                    try { await File.WriteAllTextAsync(notOpenPath, DateTime.UtcNow.ToString("O"), ct); } catch { }
                }
                return new Outcome { Status = "fallback", ErrorCode = code };
            }
            using var doc = JsonDocument.Parse(body);
            // GetProperty throws when data or taskId is missing, which the upload catch turns into
            // an upload failure.
            taskId = doc.RootElement.GetProperty("data").GetProperty("taskId").GetString() ?? "";
            if (string.IsNullOrWhiteSpace(taskId)) return new Outcome { Status = "fallback", ErrorCode = "TABLE_UNDERSTANDING_FAILED" };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new Outcome { Status = "fallback", ErrorCode = "TABLE_UNDERSTANDING_UPLOAD_FAILED", Technical = ex.GetType().Name };
        }

        try
        {
            var deadline = DateTime.UtcNow + options.TotalTimeout;
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                if (DateTime.UtcNow > deadline) return new Outcome { Status = "fallback", ErrorCode = "TABLE_UNDERSTANDING_TIMEOUT" };
                // Any status other than succeeded or failed waits PollInterval and polls again.
                var body = await http.GetStringAsync(baseUrl + "/v1/document/table-understand/" + taskId, ct);
                using var doc = JsonDocument.Parse(body);
                var data = doc.RootElement.GetProperty("data");
                var status = data.GetProperty("status").GetString();
                if (status == "succeeded") break;
                if (status == "failed")
                {
                    // The code comes from data.error.code when present; the not-open code writes
                    // the same marker as the upload path.
                    var code = data.TryGetProperty("error", out var err) && err.TryGetProperty("code", out var c) ? c.GetString() : "TABLE_UNDERSTANDING_FAILED";
                    if (code == "TABLE_UNDERSTANDING_NOT_OPEN")
                    {
                        try { await File.WriteAllTextAsync(notOpenPath, DateTime.UtcNow.ToString("O"), ct); } catch { }
                    }
                    return new Outcome { Status = "fallback", ErrorCode = code };
                }
                await Task.Delay(options.PollInterval, ct);
            }
            // Fetched only after succeeded; a failed cache write still returns the result.
            var resultJson = await http.GetStringAsync(baseUrl + "/v1/document/table-understand/" + taskId + "/result", ct);
            // 缓存（失败不影响本次）
            try { await File.WriteAllTextAsync(resultPath, resultJson, ct); } catch { }
            return new Outcome { Status = "available", ResultJson = resultJson };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new Outcome { Status = "fallback", ErrorCode = "TABLE_UNDERSTANDING_POLL_FAILED", Technical = ex.GetType().Name };
        }
        finally
        {
            // Runs after success, failure, timeout and cancellation alike; it passes no token, so
            // this cleanup is not itself cancelled, and its errors are swallowed.
            try { await http.DeleteAsync(baseUrl + "/v1/document/table-understand/" + taskId); } catch { }
        }
    }

    /// <summary>
    /// Reads error.code, then detail.error.code; unparsable JSON, a missing path or a non-object
    /// node all give null.
    /// </summary>
    private static string? ExtractErrorCode(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("error", out var err) && err.TryGetProperty("code", out var c)) return c.GetString();
            if (doc.RootElement.TryGetProperty("detail", out var detail) && detail.TryGetProperty("error", out var e2) && e2.TryGetProperty("code", out var c2)) return c2.GetString();
        }
        catch { }
        return null;
    }
}
