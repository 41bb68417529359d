/*
 * Builds one FileIntelligence record, plus record candidates and an estimated AI cost, for a
 * single archive file. AnalyzeAsync first checks that the file is stable. It then picks a path
 * from the extension and the parse result: image, scanned PDF, mixed PDF, or text chunks. Every
 * path fills the same FileIntelligence instance and reports progress through a local callback that
 * updates the record and forwards to the caller's sink. For mixed PDFs a vision pass over the
 * blank pages runs first, and its records and cost are folded into the text outcome. DOCX files
 * then get a best-effort pass over embedded images. Chunking is deterministic, so a retried chunk
 * resends identical text.
 */
using System.Text.RegularExpressions;
using Lanvetec.Core.AI;
using Lanvetec.Core.Configuration;
using Lanvetec.Core.Models;
using Lanvetec.Core.Services;
using Lanvetec.Infrastructure.Forms;
using Lanvetec.Infrastructure.Logging;
using Lanvetec.Infrastructure.Parsing;
using Lanvetec.Infrastructure.Scanning;

namespace Lanvetec.Infrastructure.Services;

/// <summary>
/// 把单个文件"免费证据 + AI 理解 + 事实候选"组装成 FileIntelligence。
/// 本服务只负责一个文件的理解。
/// 确定性：同一份解析文本 + AI 响应 + 锚点 → 同一份 FileIntelligence / SearchText。
/// </summary>
public sealed class FileIntelligenceService
{
    private readonly DocumentParserFactory _parsers;
    private readonly FileLogger _log;
    private readonly IFileStabilityProbe _stabilityProbe;
    /// <summary>
    /// Chooses the prompt for text chunks: Work prepends an instruction block to every chunk, and
    /// any other value sends the chunk as is.
    /// </summary>
    private readonly ArchiveDomain _domain;

    public FileIntelligenceService(DocumentParserFactory parsers, FileLogger log, IFileStabilityProbe? stabilityProbe = null, ArchiveDomain domain = ArchiveDomain.Personal)
    {
        _parsers = parsers;
        _log = log;
        // When no probe is injected, the default FileStabilityProbe decides whether the file is
        // still being written.
        _stabilityProbe = stabilityProbe ?? new FileStabilityProbe();
        _domain = domain;
    }

    /// <summary>理解一个已存在且稳定的文件。fullPath 是当前真实路径。</summary>
    public async Task<FileIntelligenceOutcome> AnalyzeAsync(ArchiveFile file, IAIProvider provider,
        string? identityAnchor, string fullPath, Action<IntelligenceStatus, string?>? statusSink, CancellationToken ct)
    {
        // Lowercased so the literal checks against ".pdf" and ".docx" and the MimeFor lookup match
        // whatever case the filename uses.
        var ext = file.Extension.ToLowerInvariant();
        // Starts at INDEXED with an empty hash when Sha256 is null; each analysis path later
        // overwrites the status through ReportStatus.
        var fi = new FileIntelligence
        {
            FileId = file.FileId,
            Sha256 = file.Sha256 ?? "",
            MimeType = MimeFor(ext),
            AnalysisVersion = "1.0.1",
            ProcessingStatus = IntelligenceStatus.INDEXED
        };

        // Keeps the record's own status and error in step with what the caller sees; passing no
        // error clears any earlier one.
        void ReportStatus(IntelligenceStatus s, string? err = null) { fi.ProcessingStatus = s; fi.ProcessingError = err; statusSink?.Invoke(s, err); }

        // 文件稳定性
        if (!await _stabilityProbe.IsStableAsync(fullPath, ct))
        {
            // An unstable file is not parsed at all; Deferred tells the caller to try again later,
            // and the filename is the only searchable text.
            ReportStatus(IntelligenceStatus.INDEXED, "文件正在保存中，稍后会自动重新尝试。");
            fi.ContentKind = ContentKind.Unknown;
            fi.ShortSummary = "文件正在保存中，案同学稍后会自动重新理解。";
            fi.SearchText = file.Filename;
            return new FileIntelligenceOutcome { Intelligence = fi, Model = provider.Model, AiUsed = false, Deferred = true };
        }

        // 图片
        if (AppConfig.IntelligenceImageExtensions.Contains(ext))
            return await AnalyzeImageAsync(file, provider, fullPath, fi, ReportStatus, ct);

        // 文本类 / PDF / DOCX
        var parsed = _parsers.Parse(fullPath);
        // Any parser error ends analysis as UNSUPPORTED without an AI call, and the error text is
        // embedded in the summary.
        if (!string.IsNullOrEmpty(parsed.Error))
        {
            ReportStatus(IntelligenceStatus.UNSUPPORTED, parsed.Error);
            fi.ContentKind = ContentKind.Unknown;
            fi.DocumentKind = "unsupported";
            fi.ShortSummary = "该文件已发现，但当前无法理解内容：" + parsed.Error;
            fi.SearchText = file.Filename;
            return new FileIntelligenceOutcome { Intelligence = fi, Model = provider.Model, AiUsed = false };
        }

        // From here the text is known to be extracted, even when it turns out empty.
        ReportStatus(IntelligenceStatus.CONTENT_EXTRACTED);
        var fullText = parsed.FullText ?? "";
        // A PDF with only blank text goes to page-by-page vision, so a blank fullText that reaches
        // later steps can only come from a non-PDF file.
        if (parsed.IsImageLike || (ext == ".pdf" && string.IsNullOrWhiteSpace(fullText)))
        {
            // 扫描 PDF：渲染每一页图片逐页 Vision 理解，合并结果
            return await AnalyzeScannedPdfAsync(file, provider, fullPath, parsed, fi, ReportStatus, ct);
        }

        // 混合 PDF（多页：部分页面无原生文字）：先用 Vision 补充无文字页面，再用文本 AI 理解
        var imageOnlyPages = (ext == ".pdf" && parsed.Pages.Count > 0)
            ? parsed.Pages.Where(p => string.IsNullOrWhiteSpace(p.Text)).Select(p => p.PageNumber).ToList()
            : new List<int>();
        // Holds results from the vision pass over blank PDF pages, so they survive the text pass,
        // which builds a fresh outcome.
        var preRecords = new List<RecordCandidate>();
        double preCost = 0;
        if (imageOnlyPages.Count > 0)
        {
            var outcome = await AnalyzeMixedPdfAsync(file, provider, fullPath, parsed, imageOnlyPages, fi, ReportStatus, ct);
            // AnalyzeMixedPdfAsync returns the same instance it was given, so this keeps pointing
            // at the record already being filled.
            fi = outcome.Intelligence;
            preRecords = outcome.Records;
            preCost = outcome.AiCostCny;
        }

        // 纯文本/DOCX/无文字 PDF：汇总 AI（流式把分块累加到 FileIntelligence）
        if (string.IsNullOrWhiteSpace(fullText))
        {
            // Blank non-PDF text still counts as understood, with kind "empty", and no AI call is
            // made.
            ReportStatus(IntelligenceStatus.UNDERSTOOD, null);
            fi.ContentKind = ContentKind.TextLike;
            fi.DocumentKind = "empty";
            fi.ShortSummary = "未提取到文字内容。";
            fi.ContainsText = false;
            fi.SearchText = file.Filename;
            fi.AnalyzedAt = DateTime.Now;
            return new FileIntelligenceOutcome { Intelligence = fi, Model = provider.Model, AiUsed = false };
        }

        // Runs the text pass over the whole extracted text; for a mixed PDF this writes over the
        // summaries but merges keywords and personal information with the vision results.
        var textOutcome = await AnalyzeTextChunksAsync(file, provider, identityAnchor, fullText, fi, ReportStatus, ct);
        if (preRecords.Count > 0)
        {
            // Inserting at index 0 keeps the records from blank pages ahead of those found in the
            // text.
            textOutcome.Records.InsertRange(0, preRecords);  // 混合 PDF 的无文字页候选记录
            textOutcome.AiCostCny += preCost;
        }
        // DOCX 还要分析内嵌图片（证件照、图片截图）
        if (ext == ".docx")
        {
            // Image analysis in a DOCX is best effort: a failure is logged and the text outcome is
            // still returned.
            try
            {
                // Changes fi in place, and fi is also textOutcome.Intelligence, so the updated
                // keywords and search text reach the returned result.
                var imaged = await MergeEmbeddedImagesAsync(file, provider, fullPath, fi, ct);
                foreach (var r in imaged.Candidates) textOutcome.Records.Add(r);
                textOutcome.AiCostCny += imaged.Cost;
                // The content kind becomes Mixed only when at least one embedded image was
                // analyzed successfully.
                if (imaged.Count > 0) { fi.ContainsImages = true; fi.ContentKind = ContentKind.Mixed; }
            }
            catch (Exception ex)
            {
                _log.Warn($"DOCX 内嵌图片分析失败（不阻塞）file={file.Filename} error={ex.Message}");
            }
        }
        return textOutcome;
    }

    // ========================================================================
    // 图片
    // ========================================================================
    private async Task<FileIntelligenceOutcome> AnalyzeImageAsync(ArchiveFile file, IAIProvider provider,
        string fullPath, FileIntelligence fi, Action<IntelligenceStatus, string?> report, CancellationToken ct)
    {
        var info = new FileInfo(fullPath);
        // The size cap is checked before any bytes are read. The message uses integer megabytes,
        // so a 13,000,000-byte file is reported as "12MB" even though it is over the cap.
        if (info.Length > 12L * 1024 * 1024)
        {
            report(IntelligenceStatus.UNSUPPORTED, $"图片过大（{info.Length / 1024 / 1024}MB），超过单文件安全上限");
            fi.ContentKind = ContentKind.Image;
            fi.DocumentKind = "unsupported";
            fi.ShortSummary = "该图片已发现，但文件过大，当前无法理解内容。";
            fi.SearchText = file.Filename;
            return new FileIntelligenceOutcome { Intelligence = fi, Model = provider.VisionModel, AiUsed = false };
        }

        if (info.Length == 0)
        {
            report(IntelligenceStatus.UNSUPPORTED, "空文件");
            fi.ContentKind = ContentKind.Image;
            fi.DocumentKind = "empty";
            fi.ShortSummary = "空文件，无内容可理解。";
            fi.SearchText = file.Filename;
            return new FileIntelligenceOutcome { Intelligence = fi, Model = provider.VisionModel, AiUsed = false };
        }

        report(IntelligenceStatus.UNDERSTANDING, null);
        // Reads the whole image into memory; its byte length also drives the cost estimate below.
        var bytes = FileSnapshot.ReadShared(fullPath);
        var ext = file.Extension.ToLowerInvariant();
        // MimeFor returns null for extensions it does not list, so JPEG is assumed in that case.
        var req = new AnalyzeImageRequest
        {
            FileName = file.Filename,
            ImageBase64 = Convert.ToBase64String(bytes),
            MimeType = MimeFor(ext) ?? "image/jpeg"
        };
        ImageIntelligence resp = await provider.AnalyzeImageIntelligenceAsync(req, ct);

        fi.ContentKind = ContentKind.Image;
        fi.ContainsText = resp.ContainsReadableText;
        fi.ContainsImages = true;
        fi.ContainsPeople = resp.ContainsPerson;
        fi.PeopleCount = resp.PersonCount;
        fi.VisualPrimarySubject = string.IsNullOrWhiteSpace(resp.PrimarySubject) ? null : resp.PrimarySubject;
        fi.DocumentKind = NormalizeDocumentKind(resp);
        fi.ShortSummary = BuildImageSummary(file.Filename, resp);
        fi.DetailedSummary = string.IsNullOrWhiteSpace(resp.Description) ? fi.ShortSummary : resp.Description;
        fi.ImportantTextSummary = string.IsNullOrWhiteSpace(resp.ImportantTextSummary) ? null : resp.ImportantTextSummary;
        // Both ordinary portraits and ID photos count as portraits for the photo-library rules
        // below.
        fi.IsPortrait = resp.IsPortraitPhoto || resp.IsIdPhoto;
        fi.PhotoLibraryEligibility = resp.PhotoLibraryEligibility;
        fi.IsCardLike = resp.IsCardLike;
        // Precedence is ID photo, then single portrait, then group photo; a response that flags
        // none of these gets "none".
        fi.PhotoCandidateType = resp.IsIdPhoto ? "id_photo" : (resp.IsPortraitPhoto ? "portrait_single" : (resp.IsGroupPhoto ? "group_photo" : "none"));
        fi.PossibleUserInformation = resp.PossiblePersonalInformation;
        // Keywords and SearchTerms come from the same inputs: model keywords first, then hint
        // words from the filename, capped at 40.
        fi.Keywords = MergeLists(resp.SearchKeywords, ExtractNameKeywords(file.Filename));
        fi.Entities = new List<string>();
        fi.SearchTerms = MergeLists(resp.SearchKeywords, ExtractNameKeywords(file.Filename));
        fi.PageTotal = 1;
        fi.PageProcessed = 1;
        // The label stored on the record depends only on the provider name, not on
        // provider.VisionModel.
        fi.AnalysisModel = provider.Name == "mock" ? "mock" : "qwen3-vl-flash";
        fi.AnalyzedAt = DateTime.Now;

        // Cards and licences are never photo-library candidates, whatever the model said about
        // eligibility.
        if (fi.IsCardLike || IsCardContentType(resp.ContentType))
        {
            fi.PhotoLibraryEligibility = false;
            fi.PhotoCandidateType = "none";
        }
        // A true eligibility survives only when the image counts as a portrait; false or null pass
        // through unchanged.
        if (fi.PhotoLibraryEligibility == true)
        {
            if (fi.IsPortrait != true) fi.PhotoLibraryEligibility = false;
        }

        // Built last because it reads the summaries, kind, keywords and personal information set
        // above.
        fi.SearchText = BuildSearchText(file.Filename, fi);
        // Candidates with neither a title nor attributes come back as null from ToRecordCandidate
        // and are dropped.
        var records = resp.PossibleArchiveRecords.Select(ToRecordCandidate).Where(r => r is not null).Select(r => r!).ToList();
        report(IntelligenceStatus.UNDERSTOOD, null);
        // For a 400,000-byte image: 100,000 + 400 tokens, times 0.6 per million, plus 0.0036,
        // gives about 0.0638.
        var cost = EstimateImageCost(bytes.Length);
        return new FileIntelligenceOutcome
        {
            Intelligence = fi,
            Records = records,
            Model = provider.Name == "mock" ? "mock" : "qwen3-vl-flash",
            AiUsed = true,
            AiCostCny = cost
        };
    }

    /// <summary>
    /// The content types that cancel photo-library eligibility; "certificate" and "transcript" are
    /// not among them.
    /// </summary>
    private static bool IsCardContentType(string? ct) => ct is "social_security_card" or "bank_card" or "id_card" or "student_id_card" or "driver_license" or "other_card" or "business_license";

    private static string NormalizeDocumentKind(ImageIntelligence resp)
    {
        // Portrait, group and ID photo types all collapse to "portrait_photo", and any unlisted or
        // null type becomes "image".
        return resp.ContentType switch
        {
            "social_security_card" => "social_security_card",
            "id_card" => "id_card",
            "bank_card" => "bank_card",
            "student_id_card" => "student_id_card",
            "driver_license" => "driver_license",
            "certificate" => "certificate",
            "form" => "form",
            "receipt" => "receipt",
            "screenshot" => "screenshot",
            "portrait_photo" or "group_photo" or "id_photo" => "portrait_photo",
            "document_photo" => "document_photo",
            "business_license" => "business_license",
            "transcript" => "transcript",
            "other_card" => "other_card",
            _ => "image"
        };
    }

    /// <summary>
    /// The suffix takes the first flag that applies: card, then portrait or ID photo, then
    /// screenshot, then certificate. A screenshot with no subject yields "一张图片（截图）".
    /// </summary>
    private static string BuildImageSummary(string fileName, ImageIntelligence resp)
    {
        var subject = string.IsNullOrWhiteSpace(resp.PrimarySubject) ? "一张图片" : resp.PrimarySubject;
        var kind = resp.IsCardLike ? "（卡片/证件类）" : (resp.IsPortraitPhoto || resp.IsIdPhoto) ? "（人像照片）" : resp.IsScreenshot ? "（截图）" : (resp.IsCertificate ? "（证书）" : "");
        return subject + kind;
    }

    // ========================================================================
    // 扫描 PDF（无原生文字）：渲染每一页为图片 → 逐页 Vision 理解（单文件最多前 100 页）
    // ========================================================================
    private async Task<FileIntelligenceOutcome> AnalyzeScannedPdfAsync(ArchiveFile file, IAIProvider provider,
        string fullPath, ParsedDocument doc, FileIntelligence fi, Action<IntelligenceStatus, string?> report, CancellationToken ct)
    {
        // A zero page count is treated as one page so that the limit check and the page hints stay
        // meaningful.
        var totalPages = Math.Max(doc.PageCount, 1);
        // Documents over 100 pages are rejected before any rendering or AI call, so no cost is
        // incurred.
        if (totalPages > 100)
        {
            report(IntelligenceStatus.UNSUPPORTED, $"PDF 共 {totalPages} 页，超过单文件安全上限 100 页，暂不自动理解");
            fi.ContentKind = ContentKind.ScannedPdf;
            fi.DocumentKind = "scanned_pdf";
            fi.PageTotal = totalPages;
            fi.ShortSummary = "该扫描版 PDF 页数超过安全上限，当前无法完整理解内容。";
            fi.SearchText = file.Filename;
            return new FileIntelligenceOutcome { Intelligence = fi, Model = provider.VisionModel, AiUsed = false };
        }

        fi.ContentKind = ContentKind.ScannedPdf;
        fi.DocumentKind = "scanned_pdf";
        fi.ContainsImages = true;
        fi.PageTotal = totalPages;
        report(IntelligenceStatus.UNDERSTANDING, null);

        // 渲染每一页为 PNG 图片
        var pages = await PdfPageRenderer.RenderFirstPagesAsync(fullPath, 100);
        // Failing to render any page is an error that reaches the caller; it is not a soft
        // UNSUPPORTED result.
        if (pages.Count == 0)
            throw new Lanvetec.Core.AI.AiException("无法渲染该扫描版 PDF 的页面", "PDF_RENDER_FAILED");

        var records = new List<RecordCandidate>();
        var keywords = new List<string>();
        var summaries = new List<string>();
        var infoLines = new List<string>();
        var people = false;
        var peopleCount = 0;
        double cost = 0;
        string? firstSubject = null;
        string? firstKind = null;

        // Pages are analyzed one at a time, with one vision call and one cost estimate per page.
        foreach (var (pageNo, png) in pages)
        {
            // Cancellation is checked between pages, so a page call already in flight is allowed
            // to finish or fail on its own token.
            ct.ThrowIfCancellationRequested();
            var req = new AnalyzeImageRequest
            {
                FileName = file.Filename,
                ImageBase64 = Convert.ToBase64String(png),
                MimeType = "image/png",
                PageHint = $"第 {pageNo} 页 / 共 {totalPages} 页（扫描件）"
            };
            ImageIntelligence resp = await provider.AnalyzeImageIntelligenceAsync(req, ct);
            cost += EstimateImageCost(png.Length);

            // The first page whose content type is not null fixes both the document kind and the
            // subject; a null type lets the next page try.
            if (firstKind is null) { firstKind = resp.ContentType; firstSubject = resp.PrimarySubject; }
            if (resp.ContainsPerson) people = true;
            // Takes the largest per-page person count rather than a sum, since the same people may
            // appear on several pages.
            peopleCount = Math.Max(peopleCount, resp.PersonCount);
            if (!string.IsNullOrWhiteSpace(resp.PrimarySubject)) summaries.Add(resp.PrimarySubject);
            // Prefixes the page number, so that "第3页：…" tells the lines apart in the detailed
            // summary.
            if (!string.IsNullOrWhiteSpace(resp.ImportantTextSummary)) infoLines.Add($"第{pageNo}页：{resp.ImportantTextSummary}");
            keywords.AddRange(resp.SearchKeywords);
            infoLines.AddRange(resp.PossiblePersonalInformation);
            foreach (var cand in resp.PossibleArchiveRecords)
            {
                var rc = ToRecordCandidate(cand);
                if (rc is not null)
                {
                    foreach (var ev in rc.Evidence)
                        if (ev.Page is null) ev.Page = pageNo;
                    records.Add(rc);
                }
            }
            // Records the last page number seen rather than a count; the coverage check below
            // compares it with totalPages.
            fi.PageProcessed = pageNo;
        }

        fi.VisualPrimarySubject = firstSubject;
        fi.DocumentKind = NormalizeDocKindForPdf(firstKind);
        // At most six page subjects, joined with "；"; with none, a generic label with the page
        // count is used.
        fi.ShortSummary = summaries.Count > 0 ? string.Join("；", summaries.Take(6)) : $"扫描版 PDF（共 {totalPages} 页）";
        fi.DetailedSummary = string.Join("\n", infoLines.Where(s => !string.IsNullOrWhiteSpace(s)).Take(40));
        fi.ContainsPeople = people;
        fi.PeopleCount = peopleCount;
        // True when any page gave an important-text line or a personal-information line.
        fi.ContainsText = infoLines.Count > 0;
        fi.PossibleUserInformation = infoLines.Distinct().Take(40).ToList();
        fi.Keywords = MergeLists(keywords, ExtractNameKeywords(file.Filename));
        // Shares the same list instance as Keywords.
        fi.SearchTerms = fi.Keywords;
        fi.IsPortrait = false;   // 扫描 PDF 不作为照片候选
        fi.PhotoLibraryEligibility = false;
        fi.AnalysisModel = provider.Name == "mock" ? "mock" : "qwen3-vl-flash";
        fi.AnalyzedAt = DateTime.Now;
        fi.SearchText = BuildSearchText(file.Filename, fi);
        // Runs after all fields are filled, so fi is already populated when this throws. For
        // example, 8 rendered pages out of 10 throws with "8/10".
        if (fi.PageProcessed < totalPages)
            throw new Lanvetec.Core.AI.AiException($"扫描件页面理解未覆盖全部页面（{fi.PageProcessed}/{totalPages}）", "PDF_COVERAGE_INCOMPLETE");
        report(IntelligenceStatus.UNDERSTOOD, null);

        return new FileIntelligenceOutcome
        {
            Intelligence = fi,
            Records = records,
            Model = fi.AnalysisModel,
            AiUsed = true,
            AiCostCny = cost
        };
    }

    /// <summary>
    /// A narrower mapping than the one for images: any type not listed, or null, keeps the document
    /// as "scanned_pdf".
    /// </summary>
    private static string NormalizeDocKindForPdf(string? contentType)
    {
        return contentType switch
        {
            "social_security_card" => "social_security_card",
            "id_card" => "id_card",
            "bank_card" => "bank_card",
            "certificate" => "certificate",
            "form" => "form",
            "transcript" => "transcript",
            "screenshot" => "screenshot",
            _ => "scanned_pdf"
        };
    }

    // ========================================================================
    // 混合 PDF：部分页面无原生文字 → 对这些页面渲染为图片并用 Vision 补充文字候选
    // ========================================================================
    private async Task<FileIntelligenceOutcome> AnalyzeMixedPdfAsync(ArchiveFile file, IAIProvider provider,
        string fullPath, ParsedDocument doc, List<int> imageOnlyPages, FileIntelligence fi,
        Action<IntelligenceStatus, string?> report, CancellationToken ct)
    {
        fi.ContentKind = ContentKind.MixedPdf;
        fi.ContainsImages = true;
        fi.PageTotal = doc.PageCount;
        report(IntelligenceStatus.UNDERSTANDING, null);
        // Renders only the pages with no native text, up to 100 of them.
        var pages = await PdfPageRenderer.RenderPagesAsync(fullPath, imageOnlyPages, 100);
        var records = new List<RecordCandidate>();
        double cost = 0;
        var keywords = new List<string>();
        // Starts from the information already on the record, so vision results add to it.
        var infoLines = new List<string>(fi.PossibleUserInformation);
        foreach (var (pageNo, png) in pages)
        {
            ct.ThrowIfCancellationRequested();
            var req = new AnalyzeImageRequest
            {
                FileName = file.Filename,
                ImageBase64 = Convert.ToBase64String(png),
                MimeType = "image/png",
                PageHint = $"第 {pageNo} 页 / 共 {doc.PageCount} 页（混合 PDF 的无文字页）"
            };
            ImageIntelligence resp = await provider.AnalyzeImageIntelligenceAsync(req, ct);
            cost += EstimateImageCost(png.Length);
            keywords.AddRange(resp.SearchKeywords);
            infoLines.AddRange(resp.PossiblePersonalInformation);
            // Takes the subject of the first page that reports one; a null subject leaves the
            // field open for the next page.
            if (fi.VisualPrimarySubject is null) fi.VisualPrimarySubject = resp.PrimarySubject;
            foreach (var cand in resp.PossibleArchiveRecords)
            {
                var rc = ToRecordCandidate(cand);
                if (rc is not null)
                {
                    foreach (var ev in rc.Evidence)
                        if (ev.Page is null) ev.Page = pageNo;
                    records.Add(rc);
                }
            }
            // Counts the vision pages handled; the text pass that follows tracks its chunks
            // separately.
            fi.PageProcessed++;
        }
        // Vision keywords come first, then any already on the record, capped at 40.
        fi.Keywords = MergeLists(keywords, fi.Keywords);
        // Deduplicated but not capped here; the text pass that follows caps this list at 40.
        fi.PossibleUserInformation = infoLines.Distinct().ToList();
        // Does not report UNDERSTOOD; the text pass that always follows sets the final status.
        // AiUsed is false when no page could be rendered.
        return new FileIntelligenceOutcome
        {
            Intelligence = fi,
            Records = records,
            Model = provider.Name == "mock" ? "mock" : "qwen3-vl-flash",
            AiUsed = pages.Count > 0,
            AiCostCny = cost
        };
    }

    // ========================================================================
    // 文本：分块逐块 AI 理解（同一份解析文本分块确定、校验失败重试 1 次）
    // ========================================================================
    private async Task<FileIntelligenceOutcome> AnalyzeTextChunksAsync(ArchiveFile file, IAIProvider provider,
        string? identityAnchor, string fullText, FileIntelligence fi, Action<IntelligenceStatus, string?> report, CancellationToken ct)
    {
        fi.ContentKind = ContentKind.TextLike;
        fi.ContainsText = true;
        // Splits into pieces of at most 24,000 characters; the same text always yields the same
        // chunks, so a retry resends identical input.
        var chunks = ChunkText(fullText, 24_000);
        fi.ChunksTotal = chunks.Count;
        report(IntelligenceStatus.UNDERSTANDING, null);

        var records = new List<RecordCandidate>();
        var keywords = new List<string>();
        var entities = new List<string>();
        var searchTerms = new List<string>();
        var infoLines = new List<string>();
        var summaries = new List<string>();
        string? documentKind = null;
        var people = false;
        var peopleCount = 0;
        double cost = 0;

        // Chunks are processed in order, one at a time, and a chunk that cannot be analyzed stops
        // the whole file with an exception.
        foreach (var chunk in chunks)
        {
            ct.ThrowIfCancellationRequested();
            AnalyzeDocumentResponse? resp = null;
            string lastError = "";
            // At most two attempts per chunk; the loop ends as soon as a valid response is held.
            for (int attempt = 0; attempt <= 1 && resp is null; attempt++)
            {
                try
                {
                    resp = await provider.AnalyzeDocumentAsync(new AnalyzeDocumentRequest
                    {
                        FileName = file.Filename,
                        Text = _domain == ArchiveDomain.Work
                            ? "【职场档案资料】本文档属于用户的“职场档案”。除用户本人的职场信息（职位/部门/工作与实习经历/项目/职责）外，公司、组织与单位的资料也属于本档案：公司名称/企业名称、统一社会信用代码、注册地址、办公地址、法定代表人（或法人）、公司电话、公司邮箱、部门、业务范围，以及与工作直接相关的供应商/客户等组织。这些组织事实请照常输出为 records：组织类记录 record_type 用 \"organization\"（组织资料），subject_is_user 填 false 或 null，并把具体值放入 attributes（company_name/credit_code/registered_address/office_address/legal_representative/company_phone/company_email 等）。与用户工作无关的第三方自然人不要输出为 records，可放入 related_entities。\n\n" + chunk
                            : chunk,
                        IdentityAnchor = identityAnchor,
                        MaxRecords = 10
                    }, ct);
                    // A response that fails validation counts as a failed attempt; failing again
                    // on the second attempt throws ANALYSIS_ERROR.
                    var validation = AiResponseValidator.ValidateAnalyze(resp);
                    if (!validation.IsValid)
                    {
                        lastError = string.Join(";", validation.Errors);
                        resp = null;
                        if (attempt >= 1) throw new Lanvetec.Core.AI.AiException(lastError, "ANALYSIS_ERROR");
                        continue; // 校验失败重试 1 次
                    }
                }
                catch (Lanvetec.Core.AI.AiException) { throw; }
                catch (Exception ex)
                {
                    // Other exceptions are retried once and then wrapped as ANALYSIS_ERROR. An
                    // AiException, whether from the provider or from validation, is rethrown at
                    // once without a retry.
                    lastError = ex.Message;
                    resp = null;
                    if (attempt >= 1) throw new Lanvetec.Core.AI.AiException(lastError, "ANALYSIS_ERROR");
                    continue;
                }
            }
            // Reached only if both attempts ended without a response and without throwing; it
            // keeps the last error message.
            if (resp is null) throw new Lanvetec.Core.AI.AiException(lastError, "ANALYSIS_ERROR");

            // For a full 24,000-character chunk: 16,800 input tokens cost 0.01344, plus 0.0018 for
            // 900 output tokens, for 0.01524.
            cost += EstimateTextCost(chunk.Length);
            // The first chunk that names a document kind decides it; later chunks cannot change
            // it.
            documentKind ??= resp.DocumentKind;
            if (!string.IsNullOrWhiteSpace(resp.Summary)) summaries.Add(resp.Summary!);
            keywords.AddRange(resp.Keywords);
            entities.AddRange(resp.Entities);
            searchTerms.AddRange(resp.SearchTerms);
            infoLines.AddRange(resp.PossibleUserInformation);
            if (resp.ContainsPeople == true) people = true;
            peopleCount = Math.Max(peopleCount, resp.PeopleCount);
            records.AddRange(resp.Records);
            fi.ChunksProcessed++;
        }

        // The model's kind, normalized, wins; keyword inference over the full text is used only
        // when no chunk gave a kind.
        fi.DocumentKind = NormalizeTextDocKind(documentKind) ?? InferDocKindFromText(fullText);
        // Up to eight chunk summaries joined with "；", or null when no chunk gave one; the
        // detailed summary reuses the same text.
        fi.ShortSummary = summaries.Count > 0 ? string.Join("；", summaries.Take(8)) : null;
        fi.DetailedSummary = fi.ShortSummary;
        fi.ContainsPeople = people;
        fi.PeopleCount = peopleCount;
        // Order of precedence: chunk keywords, then keywords already on the record (for example
        // from the vision pages of a mixed PDF), then filename hints, capped at 40 overall.
        fi.Keywords = MergeLists(keywords, MergeLists(fi.Keywords, ExtractNameKeywords(file.Filename)));
        fi.Entities = entities.Distinct().Take(30).ToList();
        fi.SearchTerms = MergeLists(searchTerms, fi.Keywords);
        // Keeps the existing lines first, for example from vision pages, and caps the combined
        // list at 40.
        fi.PossibleUserInformation = fi.PossibleUserInformation.Concat(infoLines).Distinct().Take(40).ToList();
        fi.IsPortrait = false;
        fi.PhotoLibraryEligibility = false;
        fi.AnalysisModel = provider.Model;
        fi.AnalyzedAt = DateTime.Now;
        fi.SearchText = BuildSearchText(file.Filename, fi);
        // Coverage check done after the record is filled; when it throws, the caller gets no
        // UNDERSTOOD report.
        if (fi.ChunksProcessed < fi.ChunksTotal)
            throw new Lanvetec.Core.AI.AiException($"内容覆盖不完整（{fi.ChunksProcessed}/{fi.ChunksTotal}）", "COVERAGE_INCOMPLETE");
        report(IntelligenceStatus.UNDERSTOOD, null);

        return new FileIntelligenceOutcome
        {
            Intelligence = fi,
            Records = records,
            Model = provider.Model,
            AiUsed = true,
            AiCostCny = cost
        };
    }

    /// <summary>
    /// Trims and lowercases, and maps Chinese labels and synonyms to codes, so " Award " becomes
    /// "award_certificate". Unknown kinds are returned lowercased, so only null or blank input
    /// falls back to inference.
    /// </summary>
    private static string? NormalizeTextDocKind(string? kind)
    {
        if (string.IsNullOrWhiteSpace(kind)) return null;
        var k = kind.Trim().ToLowerInvariant();
        return k switch
        {
            "award_certificate" or "award" => "award_certificate",
            "transcript" or "成绩单" => "transcript",
            "id_card" => "id_card",
            "student_id" => "student_id",
            "certificate" => "certificate",
            "resume" => "resume",
            "education" => "education",
            "employment_proof" => "employment_proof",
            "social_security_card" => "social_security_card",
            "报名表" or "登记表" or "form" => "form",
            "录取通知书" or "admission_letter" => "admission_letter",
            _ => k
        };
    }

    /// <summary>
    /// The checks run in order and the first hit wins, so text that mentions both "身份证" and "成绩单"
    /// is classed as "id_card".
    /// </summary>
    private static string InferDocKindFromText(string text)
    {
        if (text.Contains("录取通知书")) return "admission_letter";
        if (text.Contains("社保卡") || text.Contains("社会保障")) return "social_security_card";
        if (text.Contains("身份证")) return "id_card";
        if (text.Contains("银行卡")) return "bank_card";
        if (Regex.IsMatch(text, "(一等奖|二等奖|三等奖|获奖|荣誉证书)")) return "award_certificate";
        if (Regex.IsMatch(text, "(成绩单|绩点|GPA)")) return "transcript";
        if (Regex.IsMatch(text, "(报名表|登记表|申请表)")) return "form";
        return "other";
    }

    // ========================================================================
    // DOCX 内嵌图片理解（最多 6 张）
    // ========================================================================
    private async Task<(List<RecordCandidate> Candidates, int Count, double Cost)> MergeEmbeddedImagesAsync(
        ArchiveFile file, IAIProvider provider, string fullPath, FileIntelligence fi, CancellationToken ct)
    {
        var candidates = new List<RecordCandidate>();
        int count = 0; double cost = 0;
        List<byte[]> images;
        // An extraction failure is treated as a document with no images, so the text result still
        // stands.
        try { images = DocxEmbeddedImages.Extract(fullPath, 6); }
        catch { return (candidates, 0, 0); }
        if (images.Count == 0) return (candidates, 0, 0);

        var keywords = new List<string>(fi.Keywords);
        // Each image is tried on its own; a failure is logged and skipped, and only successful
        // calls are counted and costed.
        foreach (var (bytes, idx) in images.Select((b, i) => (b, i)))
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // Each embedded image is labelled with its 1-based index, and every one is sent as
                // JPEG whatever its real format.
                var req = new AnalyzeImageRequest
                {
                    FileName = $"{file.Filename}#内嵌图片{idx + 1}",
                    ImageBase64 = Convert.ToBase64String(bytes),
                    MimeType = "image/jpeg",
                    PageHint = "文档内嵌图片"
                };
                ImageIntelligence resp = await provider.AnalyzeImageIntelligenceAsync(req, ct);
                count++;
                cost += EstimateImageCost(bytes.Length);
                // People fields are only ever raised, never cleared, by an embedded image.
                if (resp.ContainsPerson) { fi.ContainsPeople = true; fi.PeopleCount = Math.Max(fi.PeopleCount, resp.PersonCount); }
                keywords.AddRange(resp.SearchKeywords);
                // Deduplicated and capped at 40 after every image, so later images cannot grow the
                // list past the cap.
                fi.PossibleUserInformation = fi.PossibleUserInformation.Concat(resp.PossiblePersonalInformation).Distinct().Take(40).ToList();
                foreach (var cand in resp.PossibleArchiveRecords)
                {
                    var rc = ToRecordCandidate(cand);
                    if (rc is not null) candidates.Add(rc);
                }
            }
            catch (Exception ex)
            {
                _log.Warn($"内嵌图片理解失败（继续）file={file.Filename} img={idx + 1} error={ex.Message}");
            }
        }
        // The search text must be rebuilt here, because the text pass built it before these
        // keywords and personal information were added.
        fi.Keywords = MergeLists(keywords, ExtractNameKeywords(file.Filename));
        fi.SearchText = BuildSearchText(file.Filename, fi);
        return (candidates, count, cost);
    }

    /// <summary>按固定字符数确定性分块，优先在换行处断开。同一份文本、同一个配置，分块永远一致（校验重试依赖确定）。</summary>
    public static List<string> ChunkText(string text, int maxChars)
    {
        // Empty input yields no chunks, and text within the limit is returned whole with its
        // original line endings.
        if (string.IsNullOrEmpty(text)) return new List<string>();
        if (text.Length <= maxChars) return new List<string> { text };
        var chunks = new List<string>();
        var sb = new System.Text.StringBuilder();
        // Line endings are normalized before splitting, so CRLF text chunks the same way as LF
        // text.
        var lines = text.Replace("\r\n", "\n").Split('\n');
        foreach (var line in lines)
        {
            // The +1 reserves room for the newline that joins this line to the buffer. With a
            // limit of 10, "abcdef" fits, but adding "ghijkl" needs 13, so "abcdef" becomes a
            // chunk.
            if (sb.Length + line.Length + 1 <= maxChars)
            {
                if (sb.Length > 0) sb.Append('\n');
                sb.Append(line);
            }
            else
            {
                // Flushes the current buffer before dealing with the line that did not fit, so no
                // chunk goes over the limit.
                if (sb.Length > 0) { chunks.Add(sb.ToString()); sb.Clear(); }
                // 单行过长 → 硬切（在自然标点处优先）
                var rest = line;
                // A single line longer than the limit is cut into pieces; leading whitespace is
                // trimmed from the rest after each cut.
                while (rest.Length > maxChars)
                {
                    var cut = FindCutPoint(rest, maxChars);
                    chunks.Add(rest[..cut]);
                    rest = rest[cut..].TrimStart();
                }
                // Whatever is left of the line, now within the limit, starts the next buffer.
                if (rest.Length > 0) sb.Append(rest);
            }
        }
        if (sb.Length > 0) chunks.Add(sb.ToString());
        return chunks;
    }

    private static int FindCutPoint(string s, int maxChars)
    {
        // Looks back from the limit to just past its midpoint for sentence-ending punctuation and
        // cuts right after it. With a limit of 24,000 this checks characters 23,999 down to
        // 12,000.
        for (int i = maxChars; i > Math.Max(1, maxChars / 2); i--)
        {
            if ("。！？；\n".Contains(s[i - 1])) return i;
        }
        // With no punctuation in that window, the cut is made exactly at the limit.
        return maxChars;
    }

    internal static RecordCandidate? ToRecordCandidate(AIImageRecordCandidate c)
    {
        // A candidate with neither a title nor attributes carries nothing to record, so callers
        // drop it.
        if (string.IsNullOrWhiteSpace(c.Title) && c.Attributes.Count == 0) return null;
        return new RecordCandidate
        {
            RecordType = c.RecordType,
            Title = c.Title,
            SubjectIsUser = c.SubjectIsUser,
            Attributes = c.Attributes,
            Confidence = c.Confidence,
            StartDate = c.StartDate,
            EndDate = c.EndDate,
            Evidence = c.Evidence.Select(e => new EvidenceRef { Page = e.Page, Text = e.Text }).ToList()
        };
    }

    /// <summary>
    /// Items from a come first, then items from b; blanks are dropped, duplicates removed and the
    /// result capped at 40. Either input may be null.
    /// </summary>
    private static List<string> MergeLists(IEnumerable<string> a, IEnumerable<string>? b)
        => (a ?? Enumerable.Empty<string>()).Concat(b ?? Enumerable.Empty<string>())
            .Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().Take(40).ToList();

    /// <summary>
    /// Returns the hint words found in the filename: "证件照一寸.png" gives "证件照" and "一寸", while
    /// "身份证正面.jpg" gives "身份证".
    /// </summary>
    private static List<string> ExtractNameKeywords(string fileName)
    {
        var list = new List<string>();
        var name = Path.GetFileNameWithoutExtension(fileName);
        if (string.IsNullOrWhiteSpace(name)) return list;
        // 自动命名（微信图片_xxx / IMG_xxx / 纯哈希）不提取名字
        if (RegexNameHash.IsMatch(name)) return list;
        var hints = new[] { "身份证", "社保", "银行卡", "学生证", "毕业证", "录取", "成绩单", "获奖", "证书", "荣誉", "志愿", "照片", "证件照", "一寸", "二寸" };
        foreach (var h in hints)
            if (name.Contains(h)) list.Add(h);
        return list;
    }

    private static string BuildSearchText(string fileName, FileIntelligence fi)
    {
        var sb = new System.Text.StringBuilder();
        // Everything is joined with spaces and the filename comes first, so a file can always be
        // found by its name.
        sb.Append(fileName).Append(' ');
        if (fi.ShortSummary is not null) sb.Append(fi.ShortSummary).Append(' ');
        if (fi.DetailedSummary is not null) sb.Append(fi.DetailedSummary).Append(' ');
        if (fi.VisualPrimarySubject is not null) sb.Append(fi.VisualPrimarySubject).Append(' ');
        // Adds the Chinese label rather than the kind code, so searches in Chinese match the
        // document type.
        if (fi.DocumentKind is not null) sb.Append(DocumentKindLabel(fi.DocumentKind)).Append(' ');
        if (fi.DocumentCategory is not null) sb.Append(fi.DocumentCategory).Append(' ');
        foreach (var k in fi.Keywords) sb.Append(k).Append(' ');
        foreach (var e in fi.Entities) sb.Append(e).Append(' ');
        if (fi.ImportantTextSummary is not null) sb.Append(fi.ImportantTextSummary).Append(' ');
        foreach (var p in fi.PossibleUserInformation) sb.Append(p).Append(' ');
        return sb.ToString();
    }

    /// <summary>
    /// Unlisted extensions map to null despite the non-nullable return type, so callers must supply
    /// their own fallback.
    /// </summary>
    internal static string MimeFor(string ext) => ext switch
    {
        ".pdf" => "application/pdf",
        ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        ".txt" or ".md" => "text/plain",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".png" => "image/png",
        ".webp" => "image/webp",
        _ => null!
    };

    /// <summary>
    /// "student_id" and "student_id_card" share one label; any kind not listed is returned
    /// unchanged.
    /// </summary>
    public static string DocumentKindLabel(string? kind) => kind switch
    {
        "social_security_card" => "社保卡",
        "id_card" => "身份证",
        "bank_card" => "银行卡",
        "student_id_card" => "学生证",
        "driver_license" => "驾驶证",
        "student_id" => "学生证",
        "certificate" => "证书",
        "award_certificate" => "获奖证书",
        "transcript" => "成绩单",
        "admission_letter" => "录取通知书",
        "form" => "表格",
        "resume" => "简历",
        "portrait_photo" => "人像照片",
        "id_photo" => "证件照",
        "screenshot" => "截图",
        "receipt" => "票据",
        "document_photo" => "文件照片",
        "business_license" => "营业执照",
        "education" => "学历材料",
        "employment_proof" => "任职证明",
        "scanned_pdf" => "扫描件",
        "other" => "其他资料",
        "empty" => "空文件",
        "image" => "图片",
        "unsupported" => "暂不支持",
        _ => kind!
    };

    /// <summary>
    /// Gives a rough cost per vision call from the image size alone: a quarter token per byte plus
    /// a fixed 400, then a fixed per-call amount.
    /// </summary>
    internal static double EstimateImageCost(int byteLength)
    {
        // 粗略折算：图像 token ≈ bytes/4 + 提示
        var tokens = byteLength / 4.0 + 400;
        var costPerMillion = 0.6; // ¥/百万输入 token
        return tokens / 1_000_000.0 * costPerMillion + 0.0036;
    }

    internal static double EstimateTextCost(int charLength)
    {
        // Counts 0.7 input tokens per character plus a fixed 900 output tokens. For 1,000
        // characters: 700 tokens cost 0.00056, plus 0.0018, for 0.00236.
        var inputTokens = charLength * 0.7;
        var outputTokens = 900; // 汇总输出
        return inputTokens / 1000.0 * 0.0008 + outputTokens / 1000.0 * 0.002;
    }

    /// <summary>
    /// Matches the listed prefixes followed only by digits, underscores or hyphens, or a run of
    /// eight or more hex characters, ignoring case. "IMG_1234" and "a1b2c3d4e5" match;
    /// "IMG_1234_edit" does not.
    /// </summary>
    private static readonly Regex RegexNameHash = new(@"^(微信图片|IMG_|mmexport|Screenshot)[_\-0-9]*$|^[0-9a-f]{8,}$", RegexOptions.IgnoreCase);
}
