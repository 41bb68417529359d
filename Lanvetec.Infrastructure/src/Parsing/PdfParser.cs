/*
 * Parses a PDF into page texts by reading words with PdfPig, grouping them into lines by vertical
 * position and ordering them top to bottom and left to right. A PDF in which every page yields
 * empty text is flagged as scanned and its full text cleared. Parse failures are recorded on the
 * returned document instead of being thrown.
 */
using Lanvetec.Core.Models;
using Lanvetec.Core.Services;

namespace Lanvetec.Infrastructure.Parsing;

using Lanvetec.Infrastructure.Forms;

/// <summary>
/// PDF 解析器，基于 PdfPig：
/// 1) 按页提取文本；2) 用词的空间坐标重建阅读顺序（解决横向报表文本乱序）；
/// 3) 所有页都没有文本的 PDF 标记为扫描件；
/// 4) 不依赖原生库，纯 .NET。
/// </summary>
public sealed class PdfParser : IDocumentParser
{
    public bool CanParse(string extension) => extension == ".pdf";

    public ParsedDocument Parse(string path)
    {
        var doc = new ParsedDocument { FileName = Path.GetFileName(path) };
        try
        {
            // Reads a shared snapshot into memory, so the parser works on the bytes rather than on
            // the open file.
            using var ms = new MemoryStream(FileSnapshot.ReadShared(path));
            using var pdf = UglyToad.PdfPig.PdfDocument.Open(ms);
            var full = new System.Text.StringBuilder();
            var textPageCount = 0;
            foreach (var page in pdf.GetPages())
            {
                var text = BuildPageText(page);
                doc.Pages.Add(new ParsedPage { PageNumber = page.Number, Text = text });
                // Counts pages with any text; a single such page is enough to keep the document
                // from being treated as scanned.
                if (text.Length > 0) textPageCount++;
                full.AppendLine(text);
            }
            doc.FullText = full.ToString();
            doc.PageCount = pdf.NumberOfPages;
            // Three pages with no text give true; a zero-page PDF gives false.
            doc.IsImageLike = textPageCount == 0 && doc.PageCount > 0;
            if (doc.IsImageLike)
            {
                doc.FullText = ""; // 扫描件不使用 OCR
                doc.Metadata["scanned"] = "true";
            }
        }
        catch (Exception ex)
        {
            // Pages added before the failure stay on the document next to the error.
            doc.Error = "PDF 解析失败: " + ParseErrorHumanizer.Humanize(ex.Message);
        }
        return doc;
    }

    /// <summary>按空间坐标重建阅读顺序（行列版面文本恢复）。</summary>
    private static string BuildPageText(UglyToad.PdfPig.Content.Page page)
    {
        var words = page.GetWords().ToList();
        // With no words found, the page's raw text is used, or "".
        if (words.Count == 0) return page.Text ?? "";

        var lines = new List<LineAcc>();
        foreach (var w in words)
        {
            var wb = w.BoundingBox;
            // A word joins the first line, in creation order, whose Y lies within 0.6 × the word
            // height (at least 1); a word of height 10 with bottom 100 joins a line with Y between
            // 94 and 106. A line keeps the Y of its first word.
            var line = lines.FirstOrDefault(l => Math.Abs(l.Y - wb.Bottom) <= Math.Max(wb.Height, 1) * 0.6);
            if (line is null)
            {
                line = new LineAcc { Y = wb.Bottom };
                lines.Add(line);
            }
            line.Words.Add((wb.Left, w.Text));
        }

        var sb = new System.Text.StringBuilder();
        // PDF y grows upward, so descending Y puts the top line first.
        foreach (var l in lines.OrderByDescending(l => l.Y))
        {
            if (sb.Length > 0) sb.Append('\n');
            // Within a line, words are sorted by left edge and joined with single spaces.
            sb.Append(string.Join(" ", l.Words.OrderBy(x => x.x).Select(x => x.Item2)));
        }
        return sb.ToString();
    }

    private sealed class LineAcc
    {
        public double Y { get; set; }
        public List<(double x, string)> Words { get; } = new();
    }
}
