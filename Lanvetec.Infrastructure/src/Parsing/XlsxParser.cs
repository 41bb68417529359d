/*
 * Turns each worksheet of an XLSX file into one table and one page of tab-separated text, using
 * ClosedXML on an in-memory snapshot. Sheet position drives page and table numbering, and
 * exceptions from opening or reading the workbook propagate to the caller.
 */
using ClosedXML.Excel;
using Lanvetec.Core.Models;
using Lanvetec.Core.Services;

namespace Lanvetec.Infrastructure.Parsing;

using Lanvetec.Infrastructure.Forms;

/// <summary>XLSX 解析器，基于 ClosedXML。每张工作表 → 一页 + 一张表格。</summary>
public sealed class XlsxParser : IDocumentParser
{
    public bool CanParse(string extension) => extension == ".xlsx";

    public ParsedDocument Parse(string path)
    {
        var doc = new ParsedDocument { FileName = Path.GetFileName(path) };
        using var ms = new MemoryStream(FileSnapshot.ReadShared(path));
        using var wb = new XLWorkbook(ms);
        var full = new System.Text.StringBuilder();
        var sheetIndex = 0;
        foreach (var sheet in wb.Worksheets)
        {
            // Incremented before the empty-sheet skip, so numbers follow sheet position and
            // PageCount counts empty sheets as well.
            sheetIndex++;
            var rows = new List<List<string>>();
            // A sheet with no used cells adds no table and no page.
            var used = sheet.RangeUsed();
            if (used is null) continue;
            var pageStart = full.Length;
            foreach (var row in used.Rows())
            {
                var cells = new List<string>();
                foreach (var cell in row.Cells())
                {
                    var v = cell.GetFormattedString().Trim();
                    cells.Add(v);
                    // Full text gets only non-empty cells, each followed by a tab, while rows keep
                    // empty strings so column positions are preserved.
                    if (v.Length > 0) full.Append(v).Append('\t');
                }
                rows.Add(cells);
                full.AppendLine();
            }
            doc.Tables.Add(new ParsedTable { Page = sheetIndex });
            doc.Tables[^1].Rows.AddRange(rows);
            // The page text is the slice of the full text appended for this sheet alone.
            doc.Pages.Add(new ParsedPage { PageNumber = sheetIndex, Text = full.ToString(pageStart, full.Length - pageStart) });
        }
        doc.FullText = full.ToString();
        doc.PageCount = sheetIndex;
        doc.Metadata["sheets"] = wb.Worksheets.Count.ToString();
        return doc;
    }
}
