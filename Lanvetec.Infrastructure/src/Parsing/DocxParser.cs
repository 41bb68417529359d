/*
 * Extracts text from a .docx into a ParsedDocument. It opens an in-memory copy of the file and
 * walks the body's top-level elements in document order, appending paragraph and table text to one
 * buffer that becomes FullText. Non-empty paragraphs are also collected on page 1. Each table
 * becomes a ParsedTable that keeps its cell grid. Header, footer and embedded-image details are
 * read afterwards in separate try blocks, so a failure there leaves the body text intact.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Lanvetec.Core.Models;
using Lanvetec.Core.Services;
using System.Text;
using Lanvetec.Infrastructure.Forms;

namespace Lanvetec.Infrastructure.Parsing;

public sealed class DocxParser : IDocumentParser
{
    public bool CanParse(string extension) => extension == ".docx";

    public ParsedDocument Parse(string path)
    {
        var doc = new ParsedDocument { FileName = Path.GetFileName(path) };

        // The package is opened from a byte copy in a MemoryStream, read-only (false), rather than
        // from the path itself.
        using var ms = new MemoryStream(FileSnapshot.ReadShared(path));
        using var wordDoc = WordprocessingDocument.Open(ms, false);
        var body = wordDoc.MainDocumentPart?.Document?.Body;
        if (body is null)
        {
            doc.Error = "无法读取文档内容";
            return doc;
        }

        var sb = new StringBuilder();
        foreach (var element in body.ChildElements)
        {
            if (element is Paragraph p)
            {
                var text = p.InnerText.Trim();
                if (text.Length > 0)
                {
                    sb.AppendLine(text);
                    // EnsurePage(1) creates page 1 on the first non-empty paragraph and does
                    // nothing afterwards, so all paragraph text accumulates on that single page.
                    doc.Pages.EnsurePage(1);
                    doc.Pages[^1].Text += text + "\n";
                }
            }
            else if (element is Table t)
            {
                var rows = new List<List<string>>();
                foreach (var row in t.Elements<TableRow>())
                {
                    var cells = new List<string>();
                    foreach (var cell in row.Elements<TableCell>())
                    {
                        var cellText = cell.InnerText.Trim();
                        cells.Add(cellText);
                        // Empty cells are still added to the row so that column positions line up,
                        // but they are left out of the text buffer.
                        if (cellText.Length > 0)
                            sb.Append(cellText).Append('\t');
                    }
                    rows.Add(cells);
                    sb.AppendLine();
                }
                // PageCount is only assigned at the end of Parse, so the value read here is
                // whatever it held before; if that is 0, the table is tagged page 1.
                doc.Tables.Add(new ParsedTable { Page = doc.PageCount == 0 ? 1 : doc.PageCount });
                doc.Tables[^1].Rows.AddRange(rows);
            }
            else
            {
                var text = element.InnerText.Trim();
                if (element is not Paragraph && element is not Table && text.Length > 0)
                    sb.AppendLine(text);
            }
        }

        // 页眉/页脚文字（在正文之外）
        try
        {
            var headerTexts = wordDoc.MainDocumentPart?.HeaderParts?
                .Select(h => h.Header?.InnerText ?? "")
                .Where(t => !string.IsNullOrWhiteSpace(t)) ?? Enumerable.Empty<string>();
            var footerTexts = wordDoc.MainDocumentPart?.FooterParts?
                .Select(f => f.Footer?.InnerText ?? "")
                .Where(t => !string.IsNullOrWhiteSpace(t)) ?? Enumerable.Empty<string>();
            foreach (var hf in headerTexts.Concat(footerTexts).Distinct())
            {
                // Header or footer text that already appears anywhere in the buffer is skipped, so
                // text repeated in the body is not added twice.
                if (!sb.ToString().Contains(hf)) sb.AppendLine(hf);
            }
        }
        catch { /* 页眉页脚读取失败不影响主流程 */ }

        // Word 文档内嵌图片：数量与名称记录到 metadata
        try
        {
            // The full image count is recorded, while the names below are limited to the first 20
            // part URIs, joined with ';'.
            var imgCount = wordDoc.MainDocumentPart?.ImageParts?.Count() ?? 0;
            doc.Metadata["embedded_image_count"] = imgCount.ToString();
            if (imgCount > 0)
            {
                doc.Metadata["embedded_image_names"] = string.Join(";",
                    wordDoc.MainDocumentPart?.ImageParts?.Select(p => p.Uri.ToString()).Take(20) ?? Enumerable.Empty<string>());
            }
        }
        catch { /* 图片信息读取失败不影响主流程 */ }

        doc.FullText = sb.ToString();
        // If no paragraph had text (for example, a document with only tables), one page holding
        // the whole FullText is added, so callers get at least one page.
        if (doc.Pages.Count == 0)
            doc.Pages.Add(new ParsedPage { PageNumber = 1, Text = doc.FullText });
        doc.PageCount = doc.Pages.Count;
        return doc;
    }
}

internal static class PageListExtensions
{
    /// <summary>
    /// Appends a page with the given number unless the last page already has it: for [1] with
    /// number 1 nothing changes, and with 2 the list becomes [1, 2].
    /// </summary>
    public static void EnsurePage(this List<ParsedPage> pages, int number)
    {
        if (pages.Count == 0 || pages[^1].PageNumber != number)
            pages.Add(new ParsedPage { PageNumber = number });
    }
}
