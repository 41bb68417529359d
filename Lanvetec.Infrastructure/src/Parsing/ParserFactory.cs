/*
 * Routes a file to the first registered parser whose CanParse accepts its lower-cased extension.
 * Any exception from that parser becomes a ParsedDocument with an Error instead of propagating.
 * ParseErrorHumanizer reduces raw exception text to one of three fixed user-facing sentences, and
 * leaves it unchanged if it already contains Chinese. The plain-text parser reads a shared
 * snapshot and caps its length. The image and .xls parsers return results without reading the
 * file.
 */
using Lanvetec.Core.Models;
using Lanvetec.Core.Services;
using System.Text;
using Lanvetec.Infrastructure.Forms;

namespace Lanvetec.Infrastructure.Parsing;

/// <summary>
/// 文件扫描友好化错误提示。把技术性异常文本映射为
/// 普通用户易懂的一句话，避免 UI 上直接展示 "being used by another process" 之类的英文或
/// ZIP/OpenXML 损坏类的冷冰冰文本。已含中文的信息原样返回。
///
/// 三类结果：
/// ① 文件正被其他进程占用 → "文件正在被其他程序使用，请稍后重试"
/// ② ZIP / OpenXML / 格式损坏（多为文件仍在保存）→ "文件还在保存中，案同学稍后会重新尝试"
/// ③ 其他 → "这个文件暂时无法读取，请确认文件已保存完成"
/// </summary>
public static class ParseErrorHumanizer
{
    public const string SavingMessage = "文件还在保存中，案同学稍后会重新尝试。";
    public const string LockedMessage = "文件正在被其他程序使用，请稍后重试。";
    public const string UnreadableMessage = "这个文件暂时无法读取，请确认文件已保存完成。";

    public static string Humanize(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return UnreadableMessage;

        // 已经是中文友好信息则直接返回
        // Any CJK Unified Ideograph (U+4E00–U+9FFF) marks the message as already readable for the
        // user, so it is returned unchanged.
        if (raw.Any(c => c >= 0x4E00 && c <= 0x9FFF)) return raw;

        // ① 文件被其他进程占用
        if (ContainsAny(raw,
            "being used by another process",
            "used by another process",
            "cannot access the file",
            "sharing violation"))
            return LockedMessage;

        // ② 文件/包损坏 / OpenXML 解析失败 / ZIP 结构问题
        if (ContainsAny(raw,
            "corrupted", "corrupt",
            "package is invalid",
            "central directory",
            "not a valid", "invalid data",
            "bad signature",
            "unsupported compression", "end of central")) return SavingMessage;

        // Anything not matched above falls through to here, for example an "access denied"
        // message.
        return UnreadableMessage;
    }

    /// <summary>
    /// Case-insensitive substring match, so "Central Directory corrupt" matches "central
    /// directory". Because the locked check runs first, a message containing both kinds of phrase
    /// yields LockedMessage.
    /// </summary>
    private static bool ContainsAny(string haystack, params string[] needles)
        => needles.Any(n => haystack.Contains(n, StringComparison.OrdinalIgnoreCase));
}

public sealed class DocumentParserFactory : IDocumentParser
{
    /// <summary>
    /// Parse picks the first parser in this list that accepts the extension, so the order decides
    /// which parser wins if two accept the same one.
    /// </summary>
    private readonly List<IDocumentParser> _parsers = new()
    {
        new DocxParser(),
        new XlsxParser(),
        new PdfParser(),
        new TextParser(),
        new ImageParser(),
        new XlsUnsupportedParser()
    };

    /// <summary>
    /// Unlike Parse, the extension is not lower-cased here, so the result depends on the caller's
    /// casing.
    /// </summary>
    public bool CanParse(string extension) => _parsers.Any(p => p.CanParse(extension));

    public ParsedDocument Parse(string path)
    {
        // The extension keeps its dot and is lower-cased, so "Report.DOCX" yields ".docx", which
        // matches the literals used by the CanParse methods.
        var ext = Path.GetExtension(path).ToLowerInvariant();
        var parser = _parsers.FirstOrDefault(p => p.CanParse(ext));
        if (parser is null)
            return new ParsedDocument { FileName = Path.GetFileName(path), Error = $"暂不支持解析 {ext} 格式" };
        try
        {
            return parser.Parse(path);
        }
        catch (Exception ex)
        {
            // Humanize returns messages containing CJK characters unchanged, so a Chinese message
            // from a parser passes through after the "解析失败: " prefix.
            return new ParsedDocument { FileName = Path.GetFileName(path), Error = $"解析失败: {ParseErrorHumanizer.Humanize(ex.Message)}" };
        }
    }
}

public sealed class TextParser : IDocumentParser
{
    public bool CanParse(string extension) => extension is ".txt" or ".md" or ".csv";

    public ParsedDocument Parse(string path)
    {
        // snapshot-based
        var text = ReadAllTextShared(path);
        // Content is cut to the first 500,000 characters and reported as a single page.
        if (text.Length > 500_000) text = text[..500_000];
        return new ParsedDocument
        {
            FileName = Path.GetFileName(path),
            FullText = text,
            PageCount = 1,
            Pages = { new ParsedPage { PageNumber = 1, Text = text } }
        };
    }

    private static string ReadAllTextShared(string path)
    {
        using var ms = new MemoryStream(FileSnapshot.ReadShared(path));
        // With detection enabled (true), a byte-order mark overrides the UTF-8 default; without
        // one, the bytes are read as UTF-8.
        using var sr = new StreamReader(ms, Encoding.UTF8, true);
        return sr.ReadToEnd();
    }
}

public sealed class ImageParser : IDocumentParser
{
    private static readonly string[] Imgs = { ".jpg", ".jpeg", ".png", ".bmp", ".webp", ".gif" };
    public bool CanParse(string extension) => Imgs.Contains(extension);

    /// <summary>
    /// No file I/O happens here; the result is only marked IsImageLike with an "image" metadata
    /// flag and empty text.
    /// </summary>
    public ParsedDocument Parse(string path) => new()
    {
        FileName = Path.GetFileName(path),
        IsImageLike = true,
        PageCount = 1,
        FullText = "",
        Metadata = { ["image"] = "true" }
    };
}

public sealed class XlsUnsupportedParser : IDocumentParser
{
    public bool CanParse(string extension) => extension == ".xls";
    /// <summary>
    /// Returns the conversion error directly, without opening the file.
    /// </summary>
    public ParsedDocument Parse(string path) => new()
    {
        FileName = Path.GetFileName(path),
        Error = "旧版 Excel(.xls) 暂不支持解析，请转换为 .xlsx 后重试"
    };
}
