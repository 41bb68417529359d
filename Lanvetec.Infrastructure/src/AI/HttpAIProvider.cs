/*
 * Sends every AI operation as a JSON POST to a configured backend and turns the reply into typed
 * responses. Each public operation is a thin wrapper that hands an endpoint path and an operation
 * label to CallAsync. CallAsync attaches execution headers from the ambient context, retries
 * transient failures and unwraps the backend's success or error envelope. It then writes a usage
 * row on success or a failure row when it gives up. TestConnectionAsync probes only the health
 * endpoint, and the scanned-semantic operation is refused outright in this mode.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using Lanvetec.Core;
using Lanvetec.Core.AI;
using Lanvetec.Core.Configuration;
using Lanvetec.Core.Models;
using Lanvetec.Core.Services;
using Lanvetec.Infrastructure.Data;
using Lanvetec.Infrastructure.Logging;
using Lanvetec.Infrastructure.Studio;

namespace Lanvetec.Infrastructure.AI;

/// <summary>
/// 所有AI调用走 Route/3 secure backend。
/// </summary>
public sealed class HttpAIProvider : IAIProvider
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching, and the same options are
    /// used to serialize requests and to deserialize response data.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;
    private readonly ArchiveDatabase _db;
    private readonly FileLogger _log;
    private readonly string _baseUrl;
    private readonly string _taskId;

    /// <summary>
    /// The timeout is set on the passed-in HttpClient itself, so it applies to every user of that
    /// instance; HttpClient rejects Timeout changes once it has sent a request, so the client must
    /// not have been used yet when it is handed in.
    /// </summary>
    public HttpAIProvider(HttpClient http, ArchiveDatabase db, FileLogger log, string baseUrl, string taskId)
    {
        _http = http;
        _db = db;
        _log = log;
        _baseUrl = baseUrl.TrimEnd('/');
        _taskId = taskId;
        _http.Timeout = TimeSpan.FromSeconds(360);
    }

    public string Name => "http-backend";
    /// <summary>
    /// This name is also written on failure rows; success rows take the model from the backend's
    /// usage block when one is present.
    /// </summary>
    public string Model => "qwen-plus";
    public string VisionModel => "qwen-vl-plus";
    /// <summary>
    /// Only checks that a base URL was configured; it does not contact the backend.
    /// </summary>
    public bool IsAvailable => !string.IsNullOrWhiteSpace(_baseUrl);

    /// <summary>
    /// The label passed as the third argument is stored verbatim as the Operation of usage and
    /// failure rows, and the labels mix hyphens and underscores, so anything grouping those rows
    /// must match them exactly as written.
    /// </summary>
    public Task<AnalyzeDocumentResponse> AnalyzeDocumentAsync(AnalyzeDocumentRequest request, CancellationToken ct)
        => CallAsync<AnalyzeDocumentRequest, AnalyzeDocumentResponse>("/v1/ai/analyze-document-text", request, "analyze-document", ct);

    public Task<ClassifyFieldsResponse> ClassifyFieldsAsync(ClassifyFieldsRequest request, CancellationToken ct)
        => CallAsync<ClassifyFieldsRequest, ClassifyFieldsResponse>("/v1/ai/classify-fields", request, "classify-fields", ct);

    public Task<DraftResponse> DraftAsync(DraftRequest request, CancellationToken ct)
        => CallAsync<DraftRequest, DraftResponse>("/v1/ai/draft", request, "draft", ct);

    public Task<SemanticQueryResponse> SemanticQueryAsync(SemanticQueryRequest request, CancellationToken ct)
        => CallAsync<SemanticQueryRequest, SemanticQueryResponse>("/v1/ai/semantic-query", request, "semantic-query", ct);

    // ── v18 Query Composer ─────────
    public Task<ArchiveQueryResponse> ArchiveQueryAsync(ArchiveQueryRequest request, CancellationToken ct)
        => CallAsync<ArchiveQueryRequest, ArchiveQueryResponse>("/v1/ai/archive-query", request, "archive_query", ct);

    public Task<QueryPlanResponse> QueryPlanAsync(QueryPlanRequest request, CancellationToken ct)
        => CallAsync<QueryPlanRequest, QueryPlanResponse>("/v1/ai/query-plan", request, "query_plan", ct);

    public Task<QueryComposeResponse> QueryComposeAsync(QueryComposeRequest request, CancellationToken ct)
        => CallAsync<QueryComposeRequest, QueryComposeResponse>("/v1/ai/query-compose", request, "query_compose", ct);

    // ── v18 Form Understanding & Auto Fill ──────
    public Task<FormUnderstandingResponse> FormUnderstandingAsync(FormUnderstandingRequest request, CancellationToken ct)
        => CallAsync<FormUnderstandingRequest, FormUnderstandingResponse>("/v1/ai/form-understanding", request, "form_understanding", ct);

    public Task<SupplementResponse> SupplementAsync(SupplementRequest request, CancellationToken ct)
        => CallAsync<SupplementRequest, SupplementResponse>("/v1/ai/form-supplement", request, "form_supplement", ct);

    public Task<FormQuestionsResponse> FormQuestionsAsync(FormQuestionsRequest request, CancellationToken ct)
        => CallAsync<FormQuestionsRequest, FormQuestionsResponse>("/v1/ai/form-questions", request, "form_questions", ct);

    public Task<SpeechToTextResponse> SpeechToTextAsync(SpeechToTextRequest request, CancellationToken ct)
        => CallAsync<SpeechToTextRequest, SpeechToTextResponse>("/v1/ai/speech-to-text", request, "speech_to_text", ct);

    /// <summary>
    /// Image analysis reuses AnalyzeDocumentResponse, so its data goes through the same dedicated
    /// document parser in CallAsync rather than plain deserialization.
    /// </summary>
    public Task<AnalyzeDocumentResponse> AnalyzeImageAsync(AnalyzeImageRequest request, CancellationToken ct)
        => CallAsync<AnalyzeImageRequest, AnalyzeDocumentResponse>("/v1/ai/analyze-image", request, "analyze-image", ct);

    public Task<ImageIntelligenceResponse> AnalyzeImageIntelligenceAsync(AnalyzeImageRequest request, CancellationToken ct)
        => CallAsync<AnalyzeImageRequest, ImageIntelligenceResponse>("/v1/ai/image-intelligence", request, "image_intelligence", ct);

    public Task<PolishResponse> PolishAsync(PolishRequest request, CancellationToken ct)
        => CallAsync<PolishRequest, PolishResponse>("/v1/ai/polish", request, "form_polish", ct);

    public Task<VisualDocumentParseResponse> VisualDocumentParsingAsync(VisualDocumentParseRequest request, CancellationToken ct)
        => CallAsync<VisualDocumentParseRequest, VisualDocumentParseResponse>("/v1/ai/document-parsing", request, "visual_document_parsing", ct);

    // ── 扫描表单语义理解（v20）──────────────────────────────
    public Task<ScannedSemanticResponse> ScannedSemanticAsync(ScannedSemanticRequest request, CancellationToken ct)
        => throw new AiException("扫描表单语义解析在云端模式暂未开通，已使用本地语义目录理解。", "SCANNED_SEMANTIC_NOT_SUPPORTED");

    /// <summary>
    /// Returns a result instead of throwing for any failure, including cancellation and the client
    /// timeout, because every exception lands in the catch block; no usage row is written for the
    /// probe.
    /// </summary>
    public async Task<ConnectionTestResult> TestConnectionAsync(CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            // 只测 /health，不发送文件
            using var r = await _http.GetAsync(_baseUrl + "/health", ct);
            sw.Stop();
            if (r.IsSuccessStatusCode)
                return new ConnectionTestResult { Ok = true, Model = "后端-" + _baseUrl, LatencyMs = sw.ElapsedMilliseconds, EstimatedCostCny = 0 };
            return new ConnectionTestResult { Ok = false, Model = Model, LatencyMs = sw.ElapsedMilliseconds,
                ErrorMessage = $"后端返回 HTTP {(int)r.StatusCode}", ErrorCode = "BACKEND_ERROR" };
        }
        catch (Exception ex)
        {
            sw.Stop();
            return new ConnectionTestResult
            {
                Ok = false, Model = Model, LatencyMs = sw.ElapsedMilliseconds,
                ErrorMessage = "无法连接后端（" + _baseUrl + "）：" + ex.Message,
                ErrorCode = "BACKEND_UNREACHABLE"
            };
        }
    }

    /// <summary>
    /// Retryable outcomes are 5xx or 429 replies, transport errors, client timeouts and bodies that
    /// are not JSON; any other failure ends the call at once. Running out of attempts throws
    /// BACKEND_UNREACHABLE with the last error text appended.
    /// </summary>
    private async Task<TResp> CallAsync<TReq, TResp>(string path, TReq body, string operation, CancellationToken ct)
    {
        // Timing covers every attempt and backoff delay, so the latency stored on usage and
        // failure rows is for the whole call, not just the final try.
        var sw = Stopwatch.StartNew();
        string lastError = "";
        for (int attempt = 0; attempt <= 2; attempt++)
        {
            // Checked at the top of each attempt so a cancelled token stops the loop before
            // another request is built.
            ct.ThrowIfCancellationRequested();
            try
            {
                // The request message is rebuilt on every attempt because an HttpRequestMessage
                // can be sent only once.
                using var req = new HttpRequestMessage(HttpMethod.Post, _baseUrl + path);
                req.Content = JsonContent.Create(body, options: JsonOpts);
                // When the ambient context carries a ticket, all three headers are sent together;
                // without one the request goes out with no execution headers at all.
                var ticket = ExecutionTicketContext.Current;
                if (!string.IsNullOrWhiteSpace(ticket.Ticket))
                {
                    req.Headers.TryAddWithoutValidation("X-Execution-Ticket", ticket.Ticket);
                    req.Headers.TryAddWithoutValidation("X-Feature-Code", ticket.FeatureCode);
                    req.Headers.TryAddWithoutValidation("X-Reference-Id", ticket.ReferenceId);
                }
                using var resp = await _http.SendAsync(req, ct);
                var raw = await resp.Content.ReadAsStringAsync(ct);
                // The body is parsed before the status code is checked, so a non-JSON body such as
                // an HTML error page raises JsonException and is retried like a transport error.
                using var root = JsonDocument.Parse(raw);
                var rootEl = root.RootElement;
                // 兼容 FastAPI HTTPException(detail={"ok":false,...}) 的嵌套结构
                if (rootEl.ValueKind == JsonValueKind.Object && rootEl.TryGetProperty("detail", out var det) && det.ValueKind == JsonValueKind.Object)
                    rootEl = det;
                // Success requires ok to be literally true plus a data property; any other shape,
                // including a 200 reply without ok, falls through to the error handling below.
                if (rootEl.ValueKind == JsonValueKind.Object && rootEl.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True && rootEl.TryGetProperty("data", out var dataEl))
                {
                    // image-intelligence 与 analyze-document 使用专用解析
                    TResp result;
                    // These two response types bypass generic deserialization and use the parsers
                    // on DirectDashScopeProvider against the data element.
                    if (typeof(TResp) == typeof(ImageIntelligenceResponse))
                        result = (TResp)(object)DirectDashScopeProvider.ParseImageIntelligence(dataEl);
                    else if (typeof(TResp) == typeof(AnalyzeDocumentResponse))
                        result = (TResp)(object)DirectDashScopeProvider.ParseAnalyzeResponse(dataEl, "");
                    else
                    {
                        var parsed = JsonSerializer.Deserialize<TResp>(dataEl, JsonOpts);
                        // A JSON null data value deserializes to null and is reported as an
                        // empty-response error instead of being returned.
                        if (parsed is null) throw new AiException("响应数据为空", "AI_ERROR");
                        result = parsed;
                    }
                    // Usage is read from the original top-level element, not from an unwrapped
                    // detail, so only a top-level usage block is counted.
                    var usage = ReadUsage(root, operation, sw.ElapsedMilliseconds);
                    RecordUsage(usage);
                    return result;
                }
                // error envelope
                var (err, code) = ExtractError(rootEl);
                // Ticket and billing rejections are not retried; the caller gets a fixed
                // user-facing message with the backend code, while the backend's own text goes
                // only to the failure log.
                if (code == "TICKET_REQUIRED" || code == "TICKET_REJECTED" || code == "BILLING_UNAVAILABLE")
                {
                    RecordFailure(operation, sw.ElapsedMilliseconds, err);
                    throw new AiException("计费服务暂时不可用，请稍后重试。", code);
                }
                // A 5xx or 429 reply waits 500 ms, then 1000 ms, then 1500 ms; the last delay also
                // runs after the third attempt before the loop ends, so this path waits 3 s in
                // total before giving up.
                if ((int)resp.StatusCode >= 500 || resp.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
                {
                    lastError = err;
                    await Task.Delay(500 * (attempt + 1), ct);
                    continue;
                }
                // Any other error status, such as a 4xx, is final, and the extracted message and
                // code are passed to the caller.
                RecordFailure(operation, sw.ElapsedMilliseconds, err);
                throw new AiException(err, code);
            }
            catch (AiException) { throw; }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
            {
                // Transport errors, client timeouts and malformed JSON wait 500 ms and then 1000
                // ms between attempts, with no wait after the third; a cancellation caused by the
                // caller's token was rethrown by the filter above.
                lastError = ex.Message;
                if (attempt < 2) await Task.Delay(500 * (attempt + 1), ct);
            }
        }
        // Reached only after three retryable failures; lastError holds the backend message or
        // exception text from the last of them.
        RecordFailure(operation, sw.ElapsedMilliseconds, lastError);
        throw new AiException("服务暂不可用：无法连接服务器，请稍后重试。" + lastError, "BACKEND_UNREACHABLE");
    }

    // 统一解析后端错误信封：FastAPI 会把 HTTPException detail 包在 "detail" 字段里，
    // 必须兼容 标准错误体 { ok,error{code,message} }、HTTPException 包装体 { detail: {...} }、
    // 以及普通字符串 detail，否则只会显示"服务返回异常"。
    private static (string msg, string code) ExtractError(System.Text.Json.JsonElement rootEl)
    {
        // These defaults stay when the body is not an object or carries no readable message; e.g.
        // {"detail":"Not Found"} yields ("Not Found", "AI_ERROR").
        string msg = "服务返回异常";
        string code = "AI_ERROR";
        if (rootEl.ValueKind != System.Text.Json.JsonValueKind.Object) return (msg, code);

        // An "error" property takes precedence over "detail"; a string error supplies only the
        // message, and only an object error can supply a code.
        if (rootEl.TryGetProperty("error", out var errEl))
        {
            if (errEl.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                if (errEl.TryGetProperty("message", out var m) && m.ValueKind == System.Text.Json.JsonValueKind.String) msg = m.GetString() ?? msg;
                if (errEl.TryGetProperty("code", out var c) && c.ValueKind == System.Text.Json.JsonValueKind.String) code = c.GetString() ?? code;
            }
            else if (errEl.ValueKind == System.Text.Json.JsonValueKind.String)
                msg = errEl.GetString() ?? msg;
        }
        else if (rootEl.TryGetProperty("detail", out var dlEl))
        {
            // An object detail at the top level was already unwrapped by CallAsync, so a top-level
            // detail reaching this branch is a string or an array.
            if (dlEl.ValueKind == System.Text.Json.JsonValueKind.String)
                msg = dlEl.GetString() ?? msg;
            else if (dlEl.ValueKind == System.Text.Json.JsonValueKind.Array && dlEl.GetArrayLength() > 0)
            {
                // FastAPI 422 校验错误体：[{ "msg": "...", ... }]
                var first = dlEl[0];
                // Only the first validation entry's msg is shown; e.g. [{"msg":"field
                // required"},{"msg":"x"}] gives "field required" with code AI_ERROR.
                if (first.ValueKind == System.Text.Json.JsonValueKind.Object && first.TryGetProperty("msg", out var m2)
                    && m2.ValueKind == System.Text.Json.JsonValueKind.String)
                    msg = m2.GetString() ?? msg;
            }
        }
        return (msg, code);
    }

    /// <summary>
    /// Builds the success row with a local-time timestamp; the cost is estimated afterwards from
    /// whatever model and token counts were filled in.
    /// </summary>
    private AiUsage ReadUsage(JsonDocument root, string operation, long latencyMs)
    {
        var u = new AiUsage
        {
            TaskId = _taskId,
            Provider = "http-backend",
            Operation = operation,
            LatencyMs = latencyMs,
            RuntimeSeconds = latencyMs / 1000.0,
            Success = true,
            CreatedAt = DateTime.Now
        };
        // The usage block and each of its fields are optional; a missing or null one keeps its
        // AiUsage default. GetInt32 throws on other non-integer values, and that exception escapes
        // the retry catch.
        if (root.RootElement.TryGetProperty("usage", out var usage) && usage.ValueKind == JsonValueKind.Object)
        {
            // A JSON null model falls back to the fixed model name.
            if (usage.TryGetProperty("model", out var m)) u.Model = m.GetString() ?? "qwen-plus";
            if (usage.TryGetProperty("inputTokens", out var it) && it.ValueKind != JsonValueKind.Null) u.InputTokens = it.GetInt32();
            if (usage.TryGetProperty("outputTokens", out var ot) && ot.ValueKind != JsonValueKind.Null) u.OutputTokens = ot.GetInt32();
            if (usage.TryGetProperty("cachedTokens", out var ct) && ct.ValueKind != JsonValueKind.Null) u.CachedTokens = ct.GetInt32();
        }
        // Cost is estimated even when no usage block came back, using the AiUsage defaults.
        u.EstimatedCostCny = AppConfig.EstimateCostCny(u.Model, u.InputTokens, u.OutputTokens, u.CachedTokens);
        return u;
    }

    private void RecordUsage(AiUsage usage)
    {
        // A database failure is logged and swallowed, so a successful AI result is still returned
        // to the caller.
        try { _db.InsertAiUsage(usage); } catch (Exception ex) { _log.Error("记录AI用量失败", ex); }
    }

    /// <summary>
    /// Failure rows carry no token counts or cost; the warning log call is inside the same try, and
    /// any error there is dropped, so the caller still sees the AiException thrown after this.
    /// </summary>
    private void RecordFailure(string operation, long latencyMs, string error)
    {
        try
        {
            _db.InsertAiUsage(new AiUsage
            {
                TaskId = _taskId, Provider = "http-backend", Model = Model, Operation = operation,
                LatencyMs = latencyMs, RuntimeSeconds = latencyMs / 1000.0, Success = false, CreatedAt = DateTime.Now
            });
            _log.Warn($"AI调用失败 operation={operation} latency={latencyMs}ms error={error}");
        }
        catch { /* 记录失败不中断主逻辑 */ }
    }
}
