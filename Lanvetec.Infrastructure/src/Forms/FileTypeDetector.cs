/*
 * Classifies a byte array into a FileFamily by its leading bytes rather than its name, and checks
 * that a ZIP is a usable Word or Excel package. Detect tests signatures in a fixed order: OLE,
 * PDF, RTF, ZIP (resolved by entry names), images, then a text heuristic, and finally Unknown. The
 * file name only matters when a ZIP cannot be opened. ValidateOoxmlPackage runs its checks in
 * sequence and reports the first one that fails as a reason string.
 */
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Lanvetec.Infrastructure.Forms;

/// <summary>按<b>文件头</b>识别真实格式：后缀和 Content-Type 不可信，
/// ZIP 容器再按包内部件区分 docx / xlsx；并提供 OOXML 包结构校验。</summary>
public static class FileTypeDetector
{
    // OLE 复合文档：旧版 Office 二进制格式（.doc/.xls，或被保存成 .docx/.xlsx 后缀）的文件头
    public static readonly byte[] OleMagic = { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };

    /// <summary>是否以指定魔数开头。</summary>
    private static bool StartsWith(byte[] bytes, byte[] magic) =>
        bytes.Length >= magic.Length && bytes.Take(magic.Length).SequenceEqual(magic);

    public static bool IsOle(byte[] bytes) => StartsWith(bytes, OleMagic);
    public static bool IsZip(byte[] bytes) => StartsWith(bytes, ZipMagic);
    public static bool IsPdf(byte[] bytes) => StartsWith(bytes, PdfMagic);
    public static bool IsJpeg(byte[] bytes) => StartsWith(bytes, JpegMagic);
    public static bool IsPng(byte[] bytes) => StartsWith(bytes, PngMagic);

    /// <summary>RTF（<c>{\rtf</c> 开头，容忍前导空白）。</summary>
    public static bool IsRtf(byte[] bytes)
    {
        // Up to 32 bytes are decoded as ASCII, so leading whitespace before the {\rtf marker is
        // tolerated.
        if (bytes.Length < 5) return false;
        var head = Encoding.ASCII.GetString(bytes, 0, Math.Min(32, bytes.Length)).TrimStart();
        return head.StartsWith("{\\rtf", StringComparison.OrdinalIgnoreCase);
    }

    public static readonly byte[] ZipMagic = { 0x50, 0x4B, 0x03, 0x04 };
    public static readonly byte[] PdfMagic = { 0x25, 0x50, 0x44, 0x46 };                // %PDF
    public static readonly byte[] JpegMagic = { 0xFF, 0xD8, 0xFF };                      // JPEG
    public static readonly byte[] PngMagic = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }; // PNG
    public static readonly byte[] TiffLe = { 0x49, 0x49, 0x2A, 0x00 };                  // TIFF 小端
    public static readonly byte[] TiffBe = { 0x4D, 0x4D, 0x00, 0x2A };                  // TIFF 大端
    public static readonly byte[] BmpMagic = { 0x42, 0x4D };                            // BMP

    /// <summary>按文件头识别族。<c>fileName</c> 仅在 ZIP 容器无法解析时用于回退判定 docx/xlsx。</summary>
    public static FileFamily Detect(byte[] bytes, string fileName)
    {
        var ext = Path.GetExtension(fileName).ToLowerInvariant();
        // The first matching signature wins, so a file is examined as ZIP or image only if it is
        // not OLE, PDF or RTF.
        if (IsOle(bytes)) return FileFamily.LegacyOle;
        if (IsPdf(bytes)) return FileFamily.Pdf;
        if (IsRtf(bytes)) return FileFamily.Rtf;
        if (IsZip(bytes))
        {
            // ZIP 容器：按包内部件判定是否为 OOXML 包
            try
            {
                using var ms = new MemoryStream(bytes);
                using var zip = new ZipArchive(ms, ZipArchiveMode.Read);
                var names = zip.Entries.Select(e => e.FullName).ToList();
                // OOXML Word 包必须同时有 word/ 子目录与 [Content_Types].xml
                if (names.Any(n => n.StartsWith("word/", StringComparison.OrdinalIgnoreCase)) &&
                    names.Any(n => n.Equals("[Content_Types].xml", StringComparison.OrdinalIgnoreCase)))
                    return FileFamily.OoxmlDocx;
                // Any xl/ entry is enough for Excel, while Word also needs [Content_Types].xml;
                // the Word test runs first.
                if (names.Any(n => n.StartsWith("xl/", StringComparison.OrdinalIgnoreCase)))
                    return FileFamily.OoxmlXlsx;
                // A readable ZIP with neither marker is reported as ZipOther.
                return FileFamily.ZipOther;
            }
            catch { return ext == ".docx" ? FileFamily.OoxmlDocx : ext == ".xlsx" ? FileFamily.OoxmlXlsx : FileFamily.ZipOther; }
        }
        // 图片魔数（JPEG/PNG/TIFF/BMP/WEBP）
        if (IsJpeg(bytes) || IsPng(bytes) || StartsWith(bytes, TiffLe) || StartsWith(bytes, TiffBe) || StartsWith(bytes, BmpMagic)) return FileFamily.Image;
        // WEBP is recognized as a RIFF container with 'RIFF' in bytes 0 to 3 and 'WEBP' in bytes 8
        // to 11; the four bytes between them are not checked.
        if (bytes.Length > 12 &&
            bytes[0] == 'R' && bytes[1] == 'I' && bytes[2] == 'F' && bytes[3] == 'F' &&
            bytes[8] == 'W' && bytes[9] == 'E' && bytes[10] == 'B' && bytes[11] == 'P') return FileFamily.Image;
        // 无魔数的纯文本 —— 无 NUL、可打印字符占比高（exe 等二进制会因可打印比低而不命中）
        if (LooksLikeText(bytes)) return FileFamily.Text;
        // An empty array never reaches this line, because LooksLikeText accepts it and it is
        // reported as Text.
        return FileFamily.Unknown;
    }

    /// <summary>无魔数的纯文本启发式 —— 前 4KB：无 NUL、\t\r\n 与可打印 ASCII/高位字节
    /// 占比 &gt; 85%、其余控制字符 &lt; 5%。只看内容，与文件名无关。</summary>
    public static bool LooksLikeText(byte[] bytes)
    {
        // An empty array counts as text.
        if (bytes.Length == 0) return true;
        var n = Math.Min(bytes.Length, 4096);
        var span = bytes.AsSpan(0, n);
        int nul = 0, printable = 0, ctl = 0;
        // Tab, CR and LF count as printable, as does every byte from 0x20 upward except 0x7F. High
        // bytes are included, so multibyte text such as UTF-8 passes.
        foreach (var b in span)
        {
            if (b == 0) nul++;
            else if (b == 0x0A || b == 0x0D || b == 0x09) printable++;
            else if (b >= 0x20 && b != 0x7F) printable++;
            else ctl++;
        }
        // A single NUL byte in the sample rules out text.
        if (nul > 0) return false;
        if (n == 0) return true;
        // Example: 1000 bytes with 900 printable and 100 control bytes give a ratio of 0.9, above
        // 0.85. But 100 control bytes exceed the 50 allowed, so the sample is not text.
        return (double)printable / n > 0.85 && ctl < n * 0.05;
    }

    /// <summary>OOXML 包结构校验：ZIP 头 + 必备部件（[Content_Types].xml、_rels/.rels、主文档）
    /// 且主文档以 XML 开头。返回 (合法, 原因)。</summary>
    public static (bool Valid, string? Reason) ValidateOoxmlPackage(byte[] bytes, bool expectWord)
    {
        // Each failure returns false with a readable reason, and success returns a null reason.
        if (!IsZip(bytes)) return (false, "不是 ZIP 容器（可能仍是旧版 Office 格式）");
        try
        {
            using var ms = new MemoryStream(bytes);
            using var zip = new ZipArchive(ms, ZipArchiveMode.Read);
            // Entry names are compared case-insensitively.
            var names = zip.Entries.Select(e => e.FullName).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // 1) 内容类型清单
            if (!names.Contains("[Content_Types].xml")) return (false, "缺少 [Content_Types].xml");
            // 2) 包关系（标准 OPC 入口）
            if (!names.Contains("_rels/.rels")) return (false, "缺少包关系文件");
            // 3) 主文档
            var main = expectWord ? "word/document.xml" : "xl/workbook.xml";
            if (!names.Contains(main)) return (false, "缺少主文档 " + main);
            // 4) 主文档可读（非空且是有效 XML 起始）
            var entry = zip.GetEntry(main);
            if (entry == null) return (false, "主文档 " + main + " 不存在");
            using var es = entry.Open();
            // entry.Length is the uncompressed size, and at most 256 bytes of it are read.
            var head = new byte[Math.Min(256, (int)entry.Length)];
            int r = 0;
            // Stream.Read may return fewer bytes than requested, so the loop continues until the
            // buffer is full or the stream ends.
            while (r < head.Length) { int rr = es.Read(head, r, head.Length - r); if (rr <= 0) break; r += rr; }
            // A UTF-8 BOM, spaces and line breaks before the first tag are ignored.
            var txt = Encoding.UTF8.GetString(head, 0, r).TrimStart('\uFEFF', ' ', '\r', '\n');
            // The part is accepted if it begins with an XML declaration or directly with a
            // w:document or worksheet root.
            if (!txt.StartsWith("<?xml", StringComparison.OrdinalIgnoreCase) &&
                !txt.StartsWith("<w:document", StringComparison.OrdinalIgnoreCase) &&
                !txt.StartsWith("<worksheet", StringComparison.OrdinalIgnoreCase))
                return (false, "主文档不是合法 XML");
            return (true, null);
        }
        catch (Exception ex) { return (false, "包结构异常：" + ex.Message); }
    }
}
