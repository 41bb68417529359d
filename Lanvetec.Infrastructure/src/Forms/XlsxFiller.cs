/*
 * Writes fill items into a copy of an .xlsx workbook and saves it to outputPath, leaving the
 * source file untouched. The source bytes are loaded into memory, and each item's location string
 * picks a sheet and then one cell or a single-column range. Every value goes through WriteCell's
 * guards before it is set.
 */
using ClosedXML.Excel;
using ClosedXmlWorkbook = ClosedXML.Excel.XLWorkbook;
using Lanvetec.Core.Models;
using Lanvetec.Core.Services;

namespace Lanvetec.Infrastructure.Forms;

/// <summary>xlsx 回填：定位 → ClosedXML 写入目标单元格（保留格式/公式/其他 sheet）。</summary>
public sealed class XlsxFiller : IFormFiller
{
    public bool CanFill(string extension) => extension == ".xlsx";

    public string Fill(string sourcePath, string outputPath, IReadOnlyList<FillItem> items)
    {
        using var ms = new MemoryStream(FileSnapshot.ReadShared(sourcePath));
        using var wb = new ClosedXmlWorkbook(ms);

        foreach (var it in items)
        {
            if (it.Location is null || !it.Location.StartsWith("S:") || it.NeedsManualConfirm) continue;
            var lp = it.Location.Split(':');
            // A 5-part location also passes this check and is treated as a single cell. A
            // non-numeric coordinate below makes int.Parse throw, so nothing is saved.
            if (lp.Length is < 4 or > 6) continue;                 // S:Sheet:row:col[:row2:col2]
            var sheetName = lp[1];
            // 目标 sheet 不可见（隐藏/深度隐藏）→ 不写入
            if (!wb.TryGetWorksheet(sheetName, out var ws) || ws!.Visibility != XLWorksheetVisibility.Visible)
                continue;
            int r = int.Parse(lp[2]), c = int.Parse(lp[3]);
            int r2 = r, c2 = c;
            if (lp.Length == 6)   // 含范围后缀 → [R,R2]×[C,C2]
            {
                r2 = int.Parse(lp[4]); c2 = int.Parse(lp[5]);
            }
            // Example: S:Sheet1:5:3:7:3 with RowValues [a, "", c, d] writes C5=a, leaves C6 alone,
            // writes C7=c and drops d, which falls past row 7.
            if (it.RowValues.Count > 0 && r2 > r && c == c2)
            {
                // 维度输出：多项共用同一列，逐行逐个写
                for (int k = 0; k < it.RowValues.Count && r + k <= r2; k++)
                {
                    var rv = it.RowValues[k];
                    if (string.IsNullOrWhiteSpace(rv)) continue;
                    WriteCell(ws, r + k, c, rv);
                }
            }
            else
            {
                // UserValue wins whenever it is non-null, so an empty UserValue writes nothing
                // even when Value has text.
                var text = it.UserValue ?? it.Value;
                if (!string.IsNullOrEmpty(text)) WriteCell(ws, r, c, text);
            }
        }

        wb.SaveAs(outputPath);
        return outputPath;
    }

    /// <summary>防呆：写入目标单元格。已隐藏行/列（row.IsHidden || col.IsHidden）→ 跳过；
    /// 目标单元格是公式 → 跳过。</summary>
    private static void WriteCell(IXLWorksheet ws, int row, int col, string value)
    {
        // Coordinates that parse as zero or negative are ignored rather than written.
        if (row < 1 || col < 1) return;
        if (ws.Row(row).IsHidden || ws.Column(col).IsHidden) return;
        var cell = ws.Cell(row, col);
        if (cell.HasFormula) return;
        cell.Value = value;
    }
}
