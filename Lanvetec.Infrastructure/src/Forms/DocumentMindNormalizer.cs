/*
 * Converts an image or scanned PDF into an editable DOCX by driving a task-based backend, caching
 * each result in a folder named after the SHA-256 of the source bytes. NormalizeAsync first tries
 * the cache; on a miss it uploads to get a task id, polls that task until it succeeds or fails,
 * rejects low-quality results, downloads and validates the DOCX, and writes it with its metadata
 * into the cache. The task id from UploadAsync is what PollAsync, DownloadAsync and the closing
 * DELETE all address, so nothing after the upload can run until it succeeds. Most failures reach
 * callers as NormalizeServiceException with a code that FriendlyMessage turns into user text,
 * while cancellation passes through unchanged.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Lanvetec.Core.Models;

namespace Lanvetec.Infrastructure.Forms;

/// <summary>文档标准化失败 — 携带稳定错误码供 UI 分类展示。</summary>
public sealed class NormalizeServiceException : Exception
{
    /// <summary>
    /// Stable code for UI grouping; it is empty when the constructor default is used.
    /// </summary>
    public string ErrorCode { get; }
    /// <summary>
    /// Extra detail for logs; callers in this class fill it with TechnicalOf output,
    /// backend-supplied text or quality notes.
    /// </summary>
    public string Technical { get; }

    public NormalizeServiceException(string message, string errorCode = "", string technical = "")
        : base(message)
    {
        ErrorCode = errorCode;
        Technical = technical;
    }
}

/// <summary>重建质量评估（docmind 返回，质量不足时拒绝进入直改 DOCX 链路）。</summary>
public sealed class DocxReconstructionQuality
{
    /// <summary>
    /// Lower-case names with underscores stay as written under the Web serializer defaults, because
    /// camel casing only lowers a leading capital, so they line up with the backend's JSON keys.
    /// NormalizeAsync rejects the result when this is "low".
    /// </summary>
    public string quality { get; set; } = "ok";
    public int table_count { get; set; }
    public int cell_count { get; set; }
    public int editable_text_count { get; set; }
    public int paragraph_count { get; set; }
    public int drawing_count { get; set; }
    public int large_image_count { get; set; }
    public bool full_page_image_detected { get; set; }
    public bool full_page_image_only { get; set; }
    public double text_density { get; set; }
    public double table_density { get; set; }
    public List<string> notes { get; set; } = new();
}

/// <summary>Lanvetec 侧可编辑文档元数据（.lanvetec/cache/form-normalization/&lt;sha256&gt;/metadata.json）。</summary>
public sealed class NormalizationMetadata
{
    /// <summary>
    /// Serialized to metadata.json. A cache hit needs both normalizer to equal NormalizerVersion
    /// and status to be "ok".
    /// </summary>
    public string source_sha256 { get; set; } = "";
    public string source_type { get; set; } = "";
    public string normalizer { get; set; } = "";
    public string docmind_task_id { get; set; } = "";
    public DateTime converted_at { get; set; }
    public int page_count { get; set; }
    public string output_sha256 { get; set; } = "";
    public string status { get; set; } = "ok";
    public long duration_ms { get; set; }
    public DocxReconstructionQuality? quality { get; set; }
}

/// <summary>
/// 图片/扫描 PDF → 结构化 DOCX 标准化器（调用后端任务化 API：上传、轮询、下载、清理）。
/// 结果按源文件 SHA-256 缓存在本地，命中缓存时不访问后端。
/// </summary>
public static class DocumentMindNormalizer
{
    /// <summary>
    /// Per-call settings; PollInterval and TotalTimeout are read only by PollAsync.
    /// </summary>
    public sealed class Options
    {
        public string BackendBaseUrl { get; init; } = "http://127.0.0.1:8100";
        /// <summary>轮询间隔（默认 2.5 秒）。</summary>
        public TimeSpan PollInterval { get; init; } = TimeSpan.FromSeconds(2.5);
        /// <summary>单次转换总超时（默认 8 分钟）。</summary>
        public TimeSpan TotalTimeout { get; init; } = TimeSpan.FromMinutes(8);
        /// <summary>测试用 HttpMessageHandler 工厂。</summary>
        public Func<HttpMessageHandler>? HandlerFactory { get; init; }
        /// <summary>开发模式。</summary>
        public bool DevMode { get; init; }
    }

    /// <summary>
    /// Stored in every metadata.json and compared on each cache lookup, so changing this string
    /// makes all earlier cached conversions miss.
    /// </summary>
    public const string NormalizerVersion = "docmind-v1";

    /// <summary>
    /// 集成测试钩子：进程级有效的 HttpMessageHandler 工厂（优先级低于 Options.HandlerFactory）。
    /// 生产环境保持 null。
    /// </summary>
    public static Func<HttpMessageHandler>? TestHandlerFactory { get; set; }

    /// <summary>
    /// 把图片/扫描 PDF 归一化为 DOCX（任务化轮询），返回可编辑 DOCX 的本地路径。
    /// 失败抛 NormalizeServiceException，调用方按错误码展示。
    /// </summary>
    public static async Task<string> NormalizeAsync(
        string sourcePath,
        byte[] sourceBytes,
        string archiveRootPath,
        string sourceType,
        Options options,
        CancellationToken ct,
        IProgress<FillProgress>? progress = null)
    {
        ct.ThrowIfCancellationRequested();

        // Lower-case hex of the content hash, so identical bytes under different paths share one
        // cache folder and one conversion.
        var sha = Convert.ToHexString(SHA256.HashData(sourceBytes)).ToLowerInvariant();
        var cacheDir = Path.Combine(archiveRootPath, ".lanvetec", "cache", "form-normalization", sha);
        // Created before the cache check, so a miss leaves an empty folder that the write steps
        // below then fill.
        Directory.CreateDirectory(cacheDir);
        var normalizedPath = Path.Combine(cacheDir, "normalized.docx");
        var metaPath = Path.Combine(cacheDir, "metadata.json");

        // 命中可接受 DOCX → 直接复用。
        if (File.Exists(normalizedPath) && File.Exists(metaPath))
        {
            try
            {
                var metaText = await File.ReadAllTextAsync(metaPath, ct);
                var meta = JsonSerializer.Deserialize<NormalizationMetadata>(metaText, JsonOpts);
                // A null result, another normalizer version or any status other than "ok" falls
                // through to a fresh conversion.
                if (meta?.normalizer == NormalizerVersion && meta.status == "ok")
                {
                    // The cached bytes are validated again, so a truncated or replaced
                    // normalized.docx is converted anew instead of being returned.
                    var (isDocx, _) = FileTypeDetector.ValidateOoxmlPackage(
                        await File.ReadAllBytesAsync(normalizedPath, ct), expectWord: true);
                    if (isDocx) return normalizedPath;
                }
            }
            catch { /* 缓存损坏 → 重新转换 */ }
        }

        progress?.Report(new FillProgress { Stage = 2, Message = "正在上传…" });

        // This per-request timeout of 10 minutes exceeds the default 8-minute TotalTimeout, so
        // with the defaults the poll deadline fires before any single request times out.
        using var http = new HttpClient(CreateHandler(options)) { Timeout = TimeSpan.FromMinutes(10) };
        // A null URL is treated as empty, and an empty one fails before any request is sent.
        var baseUrl = (options.BackendBaseUrl ?? "").Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(baseUrl))
            throw new NormalizeServiceException("图片和 PDF 转可编辑文档需要联网服务，请先在设置中配置后端地址。",
                "DOC_NORMALIZE_UPLOAD_FAILED");

        // Started before the upload, so duration_ms covers upload and polling but not the
        // download.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        string taskId;
        try
        {
            taskId = await UploadAsync(http, baseUrl, sourcePath, sourceBytes, sourceType, ct);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown as is; any other exception, including a
            // NormalizeServiceException raised inside UploadAsync, is reported here as
            // DOC_NORMALIZE_UPLOAD_FAILED with only TechnicalOf detail.
            throw;
        }
        catch (Exception e)
        {
            throw new NormalizeServiceException("文件上传失败，请检查网络后重试。", "DOC_NORMALIZE_UPLOAD_FAILED", TechnicalOf(e));
        }

        // This try starts only after taskId is assigned, so the cleanup DELETE in finally is sent
        // only for a task that was actually created.
        try
        {
            // 轮询状态（按 PollInterval 间隔，直到 TotalTimeout）。
            var status = await PollAsync(http, baseUrl, taskId, options, ct, progress);
            sw.Stop();

            // An error key absent from the JSON leaves the default element, whose kind is
            // Undefined, so only a present, non-null error object leads to the throw.
            if (status.error.ValueKind is not JsonValueKind.Undefined and not JsonValueKind.Null)
            {
                // A missing code gives "", which FriendlyMessage maps to the generic message.
                var code = status.error.TryGetProperty("code", out var c) ? c.GetString() ?? "" : "";
                var technical = status.error.TryGetProperty("technical", out var t) ? t.GetString() ?? "" : "";
                throw new NormalizeServiceException(FriendlyMessage(code), code, technical);
            }

            // 质量不足（低质量/仅整页图）→ 拒绝，提示换更清晰的图片或原生文档。
            var quality = status.quality;
            if (quality is not null)
            {
                // Either a "low" rating or a page that is only a full-page image is enough to
                // reject; other quality values pass.
                var rejectedLowConfidence = quality.quality == "low" || quality.full_page_image_only;
                if (rejectedLowConfidence)
                {
                    // At most three notes, joined with a full-width semicolon, go into the
                    // technical detail.
                    var notes = string.Join("；", quality.notes.Take(3));
                    throw new NormalizeServiceException(
                        "这份扫描件转换成可编辑文档的效果不理想，暂时无法可靠填写。" +
                        "建议换一张更清晰的图片，或使用 Word/Excel 版本。",
                        "DOC_NORMALIZE_LOW_QUALITY",
                        string.IsNullOrWhiteSpace(notes) ? "" : notes);
                }
            }

            // 下载标准化 DOCX。
            progress?.Report(new FillProgress { Stage = 2, Message = "正在下载可编辑文档…" });
            byte[] docxBytes;
            try
            {
                docxBytes = await DownloadAsync(http, baseUrl, taskId, ct);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new NormalizeServiceException("可编辑文档下载失败，请重试。", "DOC_NORMALIZE_DOWNLOAD_FAILED", TechnicalOf(e));
            }

            // 校验 DOCX header / 结构。
            progress?.Report(new FillProgress { Stage = 2, Message = "正在检查文档结构…" });
            // The downloaded bytes must be a Word OOXML package; the validator's reason, or "",
            // becomes the technical detail.
            var (valid, invalidReason) = FileTypeDetector.ValidateOoxmlPackage(docxBytes, expectWord: true);
            if (!valid)
                throw new NormalizeServiceException("转换结果校验失败，请重试。", "DOC_NORMALIZE_INVALID_DOCX", invalidReason ?? "");

            // 写入 normalized.docx + metadata.json（先写临时文件再替换）。
            var tmp = Path.Combine(cacheDir, $"normalized-{Guid.NewGuid():N}.tmp");
            // Writing to a unique temp file and then moving it over normalizedPath means the final
            // file is replaced whole rather than written in place.
            await File.WriteAllBytesAsync(tmp, docxBytes, ct);
            File.Move(tmp, normalizedPath, overwrite: true);

            // Records the hashes of both input and output, the backend task id and the quality
            // report with the local conversion time.
            var metadata = new NormalizationMetadata
            {
                source_sha256 = sha,
                source_type = sourceType,
                normalizer = NormalizerVersion,
                docmind_task_id = taskId,
                converted_at = DateTime.Now,
                page_count = status.page_count,
                output_sha256 = Convert.ToHexString(SHA256.HashData(docxBytes)).ToLowerInvariant(),
                status = "ok",
                duration_ms = sw.ElapsedMilliseconds,
                quality = quality,
            };
            // Metadata is written after the DOCX; if this step fails, the lookup above, which
            // needs both files, misses and converts again.
            await File.WriteAllTextAsync(metaPath, JsonSerializer.Serialize(metadata, JsonOpts), ct);

            // Every successful path, cached or new, returns the same normalizedPath inside the
            // hash folder.
            return normalizedPath;
        }
        finally
        {
            // 尽力清理后端临时输入/输出。
            try { await http.DeleteAsync($"{baseUrl}/v1/document/normalize/{taskId}"); } catch { }
        }
    }

    // ---------------- HTTP ----------------

    private static async Task<string> UploadAsync(HttpClient http, string baseUrl,
        string sourcePath, byte[] bytes, string sourceType, CancellationToken ct)
    {
        // Multipart body with a "file" part named after the source file and a "source_type" text
        // part.
        using var form = new MultipartFormDataContent();
        var fileContent = new ByteArrayContent(bytes);
        // Only the exact value "pdf" gets application/pdf; every other source type is sent as
        // application/octet-stream.
        fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(
            sourceType == "pdf" ? "application/pdf" : "application/octet-stream");
        form.Add(fileContent, "file", Path.GetFileName(sourcePath));
        form.Add(new StringContent(sourceType), "source_type");

        using var req = new HttpRequestMessage(HttpMethod.Post, $"{baseUrl}/v1/document/normalize")
        {
            Content = form
        };
        // 附带执行票、功能码与参考 ID。
        var ticketHolder = Lanvetec.Infrastructure.Studio.ExecutionTicketContext.Current;
        // The three headers are added only when a ticket is present; the unvalidated add keeps
        // unusual header values from throwing.
        if (!string.IsNullOrWhiteSpace(ticketHolder.Ticket))
        {
            req.Headers.TryAddWithoutValidation("X-Execution-Ticket", ticketHolder.Ticket);
            req.Headers.TryAddWithoutValidation("X-Feature-Code", ticketHolder.FeatureCode);
            req.Headers.TryAddWithoutValidation("X-Reference-Id", ticketHolder.ReferenceId);
        }
        using var resp = await http.SendAsync(req, ct);
        var body = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
        {
            // Uses the backend's code when the error body has one, otherwise the generic upload
            // code.
            var code = ExtractErrorCode(body) ?? "DOC_NORMALIZE_UPLOAD_FAILED";
            throw new NormalizeServiceException(FriendlyMessage(code), code, "");
        }
        using var doc = JsonDocument.Parse(body);
        // Expects {"data":{"taskId":...}}; a missing property throws, and NormalizeAsync reports
        // that as an upload failure.
        var taskId = doc.RootElement.GetProperty("data").GetProperty("taskId").GetString();
        if (string.IsNullOrWhiteSpace(taskId))
            throw new NormalizeServiceException("文件上传失败，请重试。", "DOC_NORMALIZE_UPLOAD_FAILED");
        return taskId!;
    }

    /// <summary>
    /// Loops until the backend reports succeeded or failed. The deadline is checked before each
    /// request, so with the defaults (8 minutes, 2.5 seconds) there are at most about 192 polls,
    /// and the real duration can exceed the limit by one request plus one interval.
    /// </summary>
    private static async Task<BackendStatus> PollAsync(HttpClient http, string baseUrl, string taskId,
        Options options, CancellationToken ct, IProgress<FillProgress>? progress)
    {
        var deadline = DateTime.UtcNow + options.TotalTimeout;
        BackendStatus status;
        string? lastStage = null;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            if (DateTime.UtcNow > deadline)
                throw new NormalizeServiceException("转换超时，请稍后重试。", "DOC_NORMALIZE_TIMEOUT");

            string body;
            try
            {
                // Any transport or HTTP error ends polling at once with the provider code; there
                // is no retry inside the loop.
                body = await http.GetStringAsync($"{baseUrl}/v1/document/normalize/{taskId}", ct);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new NormalizeServiceException(
                    "无法连接到转换服务，请检查网络后重试。", "DOC_NORMALIZE_PROVIDER_FAILED", TechnicalOf(e));
            }

            using var doc = JsonDocument.Parse(body);
            // A response without a data object is treated as a provider failure.
            if (!doc.RootElement.TryGetProperty("data", out var data))
                throw new NormalizeServiceException("转换服务响应异常，请重试。", "DOC_NORMALIZE_PROVIDER_FAILED");

            // A JSON null deserializes to an empty status whose status value is "", so polling
            // simply continues.
            status = JsonSerializer.Deserialize<BackendStatus>(data.GetRawText(), JsonOpts) ?? new BackendStatus();
            // Both terminal states leave the loop; NormalizeAsync decides from the error element
            // what a failed task means.
            if (status.status is "succeeded" or "failed") break;

            // 轮询中（uploading/converting/downloading/checking）→ 进度反馈。
            var stage = status.stage ?? status.status;
            // A label is reported only when the stage changes, so repeated polls in one stage do
            // not flood progress.
            if (stage != lastStage)
            {
                lastStage = stage;
                var label = stage switch
                {
                    "uploading" or "uploaded" => "正在上传…",
                    "converting" => "正在转换…",
                    "downloading" => "正在下载可编辑文档…",
                    "checking" => "正在检查文档结构…",
                    _ => "正在转换…"
                };
                progress?.Report(new FillProgress { Stage = 2, Message = label });
            }
            // From 12 seconds on, each poll also reports the elapsed time, for example "已用时 15 秒"
            // at 15.4 s.
            if (status.elapsed_s >= 12)
                progress?.Report(new FillProgress { Stage = 2, Message = $"正在转换…（已用时 {status.elapsed_s:F0} 秒）" });

            // The delay observes the token, so a cancel during the wait ends polling right away.
            await Task.Delay(options.PollInterval, ct);
        }

        return status;
    }

    private static async Task<byte[]> DownloadAsync(HttpClient http, string baseUrl, string taskId, CancellationToken ct)
    {
        // Fetches the result bytes from the task's result endpoint; a non-success response is
        // turned into a coded exception.
        using var resp = await http.GetAsync($"{baseUrl}/v1/document/normalize/{taskId}/result", ct);
        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync(ct);
            var code = ExtractErrorCode(body) ?? "DOC_NORMALIZE_DOWNLOAD_FAILED";
            throw new NormalizeServiceException(FriendlyMessage(code), code);
        }
        return await resp.Content.ReadAsByteArrayAsync(ct);
    }

    /// <summary>
    /// Reads a code from either {"error":{"code":...}} or {"detail":{"error":{"code":...}}};
    /// invalid JSON or an unexpected shape returns null.
    /// </summary>
    private static string? ExtractErrorCode(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("error", out var err) && err.TryGetProperty("code", out var c))
                return c.GetString();
            if (doc.RootElement.TryGetProperty("detail", out var det) &&
                det.TryGetProperty("error", out var err2) && err2.TryGetProperty("code", out var c2))
                return c2.GetString();
        }
        catch
        {
        }

        return null;
    }

    /// <summary>稳定错误码 → 用户友好文案（不含路径/堆栈/外链）。</summary>
    public static string FriendlyMessage(string code) => code switch
    {
        "DOC_NORMALIZE_UPLOAD_FAILED" => "文件上传失败，请检查网络后重试。",
        "DOC_NORMALIZE_PROVIDER_FAILED" => "图片转可编辑文档失败，请重试。",
        "DOC_NORMALIZE_TIMEOUT" => "转换时间较长已超时，请重试。",
        "DOC_NORMALIZE_LOW_QUALITY" => "这份扫描件转换成可编辑文档的效果不理想，暂时无法可靠填写。",
        "DOC_NORMALIZE_DOWNLOAD_FAILED" => "可编辑文档下载失败，请重试。",
        "DOC_NORMALIZE_INVALID_DOCX" => "文件类型不支持：只能转换图片或 PDF。",
        _ => "转换失败，请重试。"
    };

    /// <summary>
    /// For an HttpRequestException this yields text such as "HTTP:NotFound", or "HTTP:" when no
    /// status code is available.
    /// </summary>
    private static string TechnicalOf(Exception ex)
    {
        // 只保留异常类别 + HTTP 状态码，绝不带请求体/路径/堆栈。
        return ex is HttpRequestException hre ? $"HTTP:{hre.StatusCode}" : ex.GetType().Name;
    }

    /// <summary>
    /// Shape of the data object in a poll response.
    /// </summary>
    private sealed class BackendStatus
    {
        public string status { get; set; } = "";
        public string stage { get; set; } = "";
        public double elapsed_s { get; set; }
        public int page_count { get; set; }
        public DocxReconstructionQuality? quality { get; set; }
        /// <summary>
        /// Kept as a raw JsonElement so NormalizeAsync can tell an absent error from a present one
        /// and read its code and technical fields.
        /// </summary>
        public JsonElement error { get; set; }
    }

    /// <summary>
    /// Web defaults match property names case-insensitively and camel-case names on output.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Precedence is the per-call factory, then the process-wide test hook, then a new
    /// HttpClientHandler; the HttpClient built on it disposes the handler.
    /// </summary>
    private static HttpMessageHandler CreateHandler(Options options)
        => options.HandlerFactory?.Invoke() ?? TestHandlerFactory?.Invoke() ?? new HttpClientHandler();
}
