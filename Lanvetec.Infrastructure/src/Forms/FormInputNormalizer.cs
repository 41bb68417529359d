/*
 * Turns a user's form file into something the filling pipeline can consume: an editable .docx or
 * .xlsx, plain text, or page images. NormalizeAsync reads a shared snapshot of the file and hashes
 * it to name a per-content cache directory under the archive root. It then detects the real file
 * family from the bytes and picks a route by combining that family with the extension. Converters
 * write into the cache directory, and each successful branch fills a NormalizedFormSource and
 * returns it. A failed conversion ends in an InvalidOperationException whose message is meant for
 * the user. The private helpers supply the image route, PDF rasterization and text decoding.
 */
using Lanvetec.Core.Models;
using Lanvetec.Core.Configuration;
using Lanvetec.Infrastructure.Archive;
using Lanvetec.Infrastructure.Parsing;
using Lanvetec.Infrastructure.Scanning;
using System.Security.Cryptography;
using System.Text;
using UglyToad.PdfPig;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;
using System;

namespace Lanvetec.Infrastructure.Forms;

/// <summary>
/// 表单文件输入的统一规范化层。
/// 旧 .doc/旧 .xls/.wps/.uof 等不是被拒绝的"异常文件"，而是自动转换后继续走相应链路。
/// 图片与 PDF 先转换为可编辑文档再填写。
/// </summary>
public static class FormInputNormalizer
{
    /// <summary>
    /// These extensions send an otherwise unrecognized file down the image route in NormalizeAsync.
    /// </summary>
    public static readonly string[] ImageExts = { ".jpg", ".jpeg", ".png", ".bmp", ".webp", ".tif", ".tiff" };
    public static readonly string[] TextExts = { ".md", ".txt", ".csv" };

    /// <summary>在计算 SHA-256 之前先做只读的来源锁检查。</summary>
    public static async Task<NormalizedFormSource> NormalizeAsync(
        string sourcePath, string archiveRootPath, CancellationToken ct,
        IProgress<FillProgress>? progress = null,
        DocumentMindNormalizer.Options? docMindOptions = null)
    {
        // Cancellation is checked once here; after that the token is passed into the converters
        // and the per-page loops.
        ct.ThrowIfCancellationRequested();
        var result = new NormalizedFormSource { UserMessage = "正在读取文件…" };
        var ext = Path.GetExtension(sourcePath).ToLowerInvariant();

        // The existence and temporary-file checks run before any read, so lock files left by
        // Word/WPS are refused by name without being opened.
        if (!File.Exists(sourcePath)) throw new FileNotFoundException("文件不存在或已被移动。", sourcePath);
        if (TransientFileFilter.ShouldIgnore(Path.GetFileName(sourcePath)))
            throw new InvalidOperationException("这是 Word/WPS 正在编辑时产生的临时文件。请先关闭对应的文档，再重新选择原始文件。");

        byte[] bytes;
        try { bytes = FileSnapshot.ReadShared(sourcePath); }
        catch (FileLockedException) { throw; }

        // The cache directory is named by the lowercase hex hash of the content. The same bytes
        // under any file name therefore share one directory and write to the same
        // normalized.docx/normalized.xlsx paths.
        result.SourceSha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        // Files above 50 MiB (52,428,800 bytes) are only flagged here; processing still continues.
        result.IsLarge = bytes.Length > 50L * 1024 * 1024;

        var cacheRoot = Path.Combine(archiveRootPath, ".lanvetec", "cache", "forms");
        result.CacheDir = Path.Combine(cacheRoot, result.SourceSha256);
        Directory.CreateDirectory(result.CacheDir);

        var family = FileTypeDetector.Detect(bytes, Path.GetFileName(sourcePath));

        bool isOfficeExtension = new HashSet<string> { ".doc", ".docx", ".wps", ".xls", ".xlsx", ".rtf", ".odt", ".ods" }.Contains(ext);

        // This runs ahead of the switch for files with an Office extension that are a non-OOXML
        // zip, an OLE compound file or RTF. Such files are converted here, so the LegacyOle and
        // Rtf handling below only sees files without these extensions.
        if (isOfficeExtension && (family == FileFamily.ZipOther || family is FileFamily.LegacyOle or FileFamily.Rtf))
        {
            progress?.Report(new FillProgress { Stage = 1, Message = "正在修复并标准化文档…" });
            result.UserNotice = "这个文件不是标准的新版 Word 格式，正在尝试兼容处理。";

            // 表格类（.xls/.xlsx/.ods）：试一次 .xlsx
            if (ext is ".xls" or ".xlsx" or ".ods")
            {
                var xl = Path.Combine(result.CacheDir, "normalized.xlsx");
                if (await LegacyOfficeConverterFactory.TryConvertToXlsxAsync(sourcePath, xl, ct) is not null)
                {
                    result.Kind = FormSourceKind.Excel;
                    result.TemplatePath = xl;
                    result.UserMessage = "正在识别表格结构…";
                    return result;
                }
            }

            var docx = Path.Combine(result.CacheDir, "normalized.docx");
            if (await LegacyOfficeConverterFactory.TryConvertToDocxAsync(sourcePath, docx, ct) is not null)
            {
                result.Kind = FormSourceKind.Docx;
                result.TemplatePath = docx;
                result.Origin = DocumentOrigin.ConvertedFromLegacy;
                result.UserMessage = "正在识别填写区域…";
                return result;
            }
            throw new InvalidOperationException(
                "这个文件不是标准的新版 Word 格式，本机兼容转换也没有成功。你可以尝试使用扫描/图片模式。");
        }

        switch (family)
        {
            case FileFamily.OoxmlDocx:
                // A valid package is used in place: Kind is set but TemplatePath stays unset,
                // unlike every converted branch.
                if (FileTypeDetector.ValidateOoxmlPackage(bytes, expectWord: true).Valid)
                {
                    result.Kind = FormSourceKind.Docx;
                    result.UserMessage = "正在识别填写区域…";
                    return result;
                }
                // 声称是 .docx 但包校验失败：先尝试转换修复，转换结果也校验不通过时才放弃。
                progress?.Report(new FillProgress { Stage = 1, Message = "正在修复并标准化文档…" });
                result.UserNotice = "这个文件不是标准的新版 Word 格式，正在尝试兼容处理。";
                var docx2 = Path.Combine(result.CacheDir, "normalized.docx");
                // The converted output is re-read and validated as well, so a conversion that
                // produces another broken package still ends in the error.
                if (await LegacyOfficeConverterFactory.TryConvertToDocxAsync(sourcePath, docx2, ct) is not null
                    && FileTypeDetector.ValidateOoxmlPackage(FileSnapshot.ReadShared(docx2), expectWord: true).Valid)
                {
                    result.Kind = FormSourceKind.Docx;
                    result.TemplatePath = docx2;
                    result.Origin = DocumentOrigin.ConvertedFromLegacy;
                    result.UserMessage = "正在识别填写区域…";
                    return result;
                }
                throw new InvalidOperationException(
                    "这个文件可以打开，但内部格式比较特殊，暂时无法直接填写。你可以尝试使用扫描/图片模式。");

            // Files detected as OOXML spreadsheets are taken as-is, with no package validation.
            case FileFamily.OoxmlXlsx:
                result.Kind = FormSourceKind.Excel;
                result.UserMessage = "正在识别表格结构…";
                return result;

            case FileFamily.LegacyOle:
                // LooksLikeOleSpreadsheet is a loose content match. A hit sends the file to the
                // Excel converter with no Word attempt afterwards.
                if (LooksLikeOleSpreadsheet(sourcePath, bytes) || ext == ".xls")
                {
                    progress?.Report(new FillProgress { Stage = 1, Message = "正在兼容旧版 Excel 文档…" });
                    result.UserNotice = "检测到旧版 Excel 格式，正在自动转换…";
                    var normalized = Path.Combine(result.CacheDir, "normalized.xlsx");
                    if (await LegacyOfficeConverterFactory.TryConvertToXlsxAsync(sourcePath, normalized, ct) is not null)
                    {
                        result.Kind = FormSourceKind.Excel;
                        result.TemplatePath = normalized;
                        result.UserMessage = "正在识别表格结构…";
                        return result;
                    }
                    throw new InvalidOperationException(
                        "这个旧版 Excel 文件暂时无法转换填写，请尝试另存为新版 .xlsx 后重试。");
                }
                progress?.Report(new FillProgress { Stage = 1, Message = "正在兼容旧版 Word 文档…" });
                result.UserNotice = "检测到旧版 Word 格式，正在自动转换…";
                var normalizedDocx = Path.Combine(result.CacheDir, "normalized.docx");
                if (await LegacyOfficeConverterFactory.TryConvertToDocxAsync(sourcePath, normalizedDocx, ct) is not null)
                {
                    result.Kind = FormSourceKind.Docx;
                    result.TemplatePath = normalizedDocx;
                    result.Origin = DocumentOrigin.ConvertedFromLegacy;
                    result.UserMessage = "正在识别填写区域…";
                    return result;
                }
                // This is the last resort for OLE documents that did not convert to .docx. The
                // file continues as page images only when a PDF is produced.
                var fallbackPdf = Path.Combine(result.CacheDir, "fallback.pdf");
                if (await TryConvertToPdfAsync(sourcePath, fallbackPdf, ct))
                {
                    progress?.Report(new FillProgress { Stage = 1, Message = "正在识别扫描表格…" });
                    await FillVisualFromPdfAsync(result, fallbackPdf, ct, progress);
                    return result;
                }
                throw new InvalidOperationException(
                    "旧版 Word 文档转换失败，请尝试用 WPS 另存为新版 .docx 后重试。");

            case FileFamily.Pdf:
            {
                // 图片和 PDF 都先转换为一份可编辑的 docx，再走 DOCX 填写流程。
                var doc = await DocumentMindNormalizer.NormalizeAsync(sourcePath, bytes, archiveRootPath, "pdf",
                    docMindOptions ?? new DocumentMindNormalizer.Options(), ct, progress);
                result.Kind = FormSourceKind.Docx;
                result.TemplatePath = doc;
                result.Origin = DocumentOrigin.ConvertedFromVisual;
                result.UserNotice = "图片和 PDF 会自动转换为可编辑文档后再进行智能填写。";
                result.UserMessage = "正在识别填写区域\u2026";
                return result;
            }

            case FileFamily.Image:
            {
                var doc = await DocumentMindNormalizer.NormalizeAsync(sourcePath, bytes, archiveRootPath, "image",
                    docMindOptions ?? new DocumentMindNormalizer.Options(), ct, progress);
                result.Kind = FormSourceKind.Docx;
                result.TemplatePath = doc;
                result.Origin = DocumentOrigin.ConvertedFromVisual;
                result.UserNotice = "图片和 PDF 会自动转换为可编辑文档后再进行智能填写。";
                result.UserMessage = "正在识别填写区域…";
                return result;
            }

            case FileFamily.Text:
                result.Kind = FormSourceKind.Structured;   // 纯文本
                // The text is decoded once and carried in ExtractedText; no cache file is written
                // for this route.
                result.ExtractedText = DecodeText(bytes);
                result.UserMessage = "正在理解表格结构…";
                return result;

            default:
                // This branch is reached for families the switch does not name, so the extension
                // chooses the route.
                bool spreadsheetExt = ext is ".ods" or ".et";
                // RTF content under .ods or .et is kept away from the .docx converter and goes to
                // the spreadsheet branch below.
                if (ext is ".doc" or ".wps" or ".rtf" or ".odt" or ".uof" || (!spreadsheetExt && family == FileFamily.Rtf))
                {
                    // 其他文档格式：转换为 .docx
                    progress?.Report(new FillProgress { Stage = 1, Message = "正在兼容文档格式…" });
                    var docx = Path.Combine(result.CacheDir, "normalized.docx");
                    if (await LegacyOfficeConverterFactory.TryConvertToDocxAsync(sourcePath, docx, ct) is not null)
                    {
                        result.Kind = FormSourceKind.Docx; result.TemplatePath = docx;
                        result.Origin = DocumentOrigin.ConvertedFromLegacy;
                        result.UserMessage = "正在识别填写区域…"; return result;
                    }
                    throw new InvalidOperationException(
                        "这个文件格式暂时无法直接填写。你可以尝试另存为 Word/Excel 或使用扫描/图片模式。");
                }
                if (spreadsheetExt)
                {
                    var xl = Path.Combine(result.CacheDir, "normalized.xlsx");
                    if (await LegacyOfficeConverterFactory.TryConvertToXlsxAsync(sourcePath, xl, ct) is not null)
                    {
                        result.Kind = FormSourceKind.Excel; result.TemplatePath = xl;
                        result.UserMessage = "正在识别表格结构…"; return result;
                    }
                    throw new InvalidOperationException("这个表格文件格式暂时无法直接填写。");
                }
                // Example: an image file whose bytes were not classified as Image still reaches
                // the visual route here through its extension.
                if (ImageExts.Contains(ext))
                {
                    progress?.Report(new FillProgress { Stage = 1, Message = "正在识别图片中的表格…" });
                    await FillVisualFromImageAsync(result, sourcePath, bytes, ct, progress);
                    return result;
                }
                throw new InvalidOperationException(
                    "这个文件不属于文档、表格、PDF 或图片类型，暂时无法处理。");
        }
    }

    /// <summary>图片走视觉链路；预处理失败时保存原图。</summary>
    private static async Task FillVisualFromImageAsync(NormalizedFormSource result,
        string sourcePath, byte[] bytes, CancellationToken ct, IProgress<FillProgress>? progress)
    {
        // The single image always becomes page 0. If preprocessing throws, the original bytes are
        // saved under the same name, so the page entry is still added.
        var raster = Path.Combine(result.CacheDir, "page-0.png");
        try { ImagePreprocessor.Preprocess(bytes, raster); }
        catch { File.WriteAllBytes(raster, bytes); }

        result.Kind = FormSourceKind.Visual;
        result.PageImages.Add(raster);
        result.UserMessage = "正在识别图片中的表格…";
        // The method completes synchronously; this await only keeps the async signature.
        await Task.CompletedTask;
    }

    /// <summary>有嵌入扫描图就取嵌入扫描图，否则按 100 dpi 渲染页面。</summary>
    private static async Task FillVisualFromPdfAsync(NormalizedFormSource result, string pdfPath,
        CancellationToken ct, IProgress<FillProgress>? progress)
    {
        // Embedded scans take precedence. The PDF is rendered at 100 dpi only when no page yields
        // an embedded image.
        var embedded = TryExtractEmbeddedImages(pdfPath);
        if (embedded.Count > 0)
        {
            result.Kind = FormSourceKind.Visual;
            foreach (var (pageIndex, bytes) in embedded)
            {
                ct.ThrowIfCancellationRequested();
                // Indexes are zero-based, so these file names match the page-{n} names produced by
                // the rendering branch below.
                var p = Path.Combine(result.CacheDir, $"page-{pageIndex}.png");
                try { ImagePreprocessor.Preprocess(bytes, p); }
                catch { File.WriteAllBytes(p, bytes); }
                result.PageImages.Add(p);
            }
            return;
        }

        var rendered = await PdfPageRenderer.RenderPagesAsync(pdfPath, null, 100);   // 100 dpi
        result.Kind = FormSourceKind.Visual;
        foreach (var (pageNum, bytes) in rendered)
        {
            ct.ThrowIfCancellationRequested();
            // The renderer's page numbers start at 1, hence the minus one: page 1 is written as
            // page-0.png.
            var p = Path.Combine(result.CacheDir, $"page-{pageNum - 1}.png");
            try { ImagePreprocessor.Preprocess(bytes, p); }
            catch { File.WriteAllBytes(p, bytes); }
            result.PageImages.Add(p);
        }
        // Only the rendering branch checks for an empty result; the embedded branch returns only
        // after adding at least one image.
        if (result.PageImages.Count == 0)
            throw new InvalidOperationException("扫描 PDF 页面渲染失败，暂时无法识别。");
        await Task.CompletedTask;
    }

    /// <summary>取每页最大的嵌入扫描位图(如果有); 没有时返回空列表,调用方无需 try。</summary>
    private static List<(int PageIndex, byte[] Bytes)> TryExtractEmbeddedImages(string pdfPath)
    {
        // Errors do not escape. A failing image is skipped, and a failure while opening or walking
        // the document returns the pages collected before it.
        var result = new List<(int PageIndex, byte[] Bytes)>();
        try
        {
            using var doc = PdfDocument.Open(pdfPath);
            foreach (var page in doc.GetPages())
            {
                byte[]? best = null;
                foreach (var img in page.GetImages())
                {
                    try
                    {
                        var bytes = img.RawBytes.ToArray();
                        if (bytes.Length == 0) continue;
                        // The largest raw byte length is taken as the page's scan, and empty
                        // images are ignored.
                        if (best is null || bytes.Length > best.Length) best = bytes;
                    }
                    catch { }
                }
                // Pages without images produce no entry, so indexes can have gaps. With images
                // only on pages 1 and 3, the entries are 0 and 2, and page 2 gets no image.
                if (best is not null)
                    result.Add((page.Number - 1, best));
            }
        }
        catch { }
        return result;
    }

    private static async Task<bool> TryConvertToPdfAsync(string sourcePath, string pdfPath, CancellationToken ct)
    {
        try
        {
            foreach (var converter in LegacyOfficeConverterFactory.CreateAvailable())
            {
                _ = converter;   // 探测 PDF 能力:这里没有可用的 PDF 转换器
                return false;
            }
        }
        catch { }
        return false;
    }

    private static string? ExtractPdfText(byte[] bytes, string sourcePath)
    {
        try
        {
            var parser = new PdfParser();
            // The bytes are copied to a uniquely named temp file because the parser takes a path.
            // The finally block deletes that file even when parsing throws.
            var ms = Path.Combine(Path.GetTempPath(), "lanvetec-snapshots", Guid.NewGuid().ToString("N") + ".pdf");
            Directory.CreateDirectory(Path.GetDirectoryName(ms)!);
            File.WriteAllBytes(ms, bytes);
            try
            {
                var r = parser.Parse(ms);
                // Whitespace-only text counts as no text, and any exception also yields null.
                return string.IsNullOrWhiteSpace(r.FullText) ? null : r.FullText;
            }
            finally { try { File.Delete(ms); } catch { } }
        }
        catch { return null; }
    }

    private static string DecodeText(byte[] bytes)
    {
        try
        {
            // Strict UTF-8 comes first: with throwOnInvalidBytes set, non-UTF-8 input raises
            // DecoderFallbackException instead of being silently replaced.
            var utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
            return utf8.GetString(bytes);
        }
        catch (DecoderFallbackException)
        {
            try
            {
                // GBK is available only after the code-pages provider is registered. If that also
                // fails, lenient UTF-8 returns the text with replacement characters.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                return Encoding.GetEncoding("GBK").GetString(bytes);
            }
            catch { return Encoding.UTF8.GetString(bytes); }
        }
    }

    /// <summary>
    /// Matches on ASCII and UTF-16 text over the whole file, so any OLE file containing "Workbook"
    /// (or "BOOK" in ASCII) anywhere counts as a spreadsheet.
    /// </summary>
    private static bool LooksLikeOleSpreadsheet(string sourcePath, byte[] bytes) =>
        Path.GetExtension(sourcePath).ToLowerInvariant() is ".xls"
        || Encoding.ASCII.GetString(bytes).Contains("Workbook", StringComparison.Ordinal)
        || Encoding.Unicode.GetString(bytes).Contains("Workbook", StringComparison.Ordinal)
        || Encoding.ASCII.GetString(bytes).Contains("BOOK", StringComparison.Ordinal);
}
