/*
 * Finds fillable fields in Word, Excel and PDF files by layout alone and returns them as FormField
 * records, whose Location string encodes where a value goes. ExtractFields dispatches on the
 * lowercased extension to one walker per format. Every walker applies the same two shared regexes
 * and the IsPlausibleLabel filter, which also consults AppConfig label lists. Placeholders keep
 * their bracketed Token for in-place replacement, label lines and empty cells become blank fields,
 * and filled neighbour cells become PrefilledValue. Unsupported extensions yield an empty list.
 */
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Lanvetec.Core.Configuration;
using Lanvetec.Core.Models;
using Lanvetec.Core.Services;
using UglyToad.PdfPig;

namespace Lanvetec.Infrastructure.Forms;

/// <summary>字段抽取（纯本地、面向版式的结构化抽取，不猜值）。
/// docx：段落「标签：」空行、占位符与表格「标签 | 值」行；xlsx：占位符与标签右邻/下方空格；
/// pdf：「标签：」空行与占位符。</summary>
public sealed partial class FieldExtractor : IFieldExtractor
{
    /// <summary>
    /// Compares the string exactly, so it expects a leading dot and lowercase letters;
    /// ExtractFields lowercases on its own.
    /// </summary>
    public bool CanExtract(string extension) => extension is ".docx" or ".xlsx" or ".pdf";

    /// <summary>白名单外不猜字段。Word：段落 <c>标签：</c>（其后为空或下划线）、<c>【标签】</c>或 <c>{标签}</c>
    /// 占位符，表格「标签 | 值」两列；Excel：<c>【标签】</c> 占位、标签右邻空格或预填值、标签下方空格；
    /// PDF：<c>标签：</c> 空行与占位符。</summary>
    public List<FormField> ExtractFields(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return ext switch
        {
            ".docx" => ExtractDocx(path),
            ".xlsx" => ExtractXlsx(path),
            ".pdf" => ExtractPdf(path),
            _ => new List<FormField>(),
        };
    }

    // ---------------- docx ----------------
    private static List<FormField> ExtractDocx(string path)
    {
        var list = new List<FormField>();
        using var doc = WordprocessingDocument.Open(path, false);
        // A package without a main part or body yields an empty list rather than an error.
        var body = doc.MainDocumentPart?.Document?.Body;
        if (body == null) return list;

        // paraIdx counts only top-level paragraphs and tblIdx only top-level tables, so the P:n
        // and TBL:t indices run independently, and paragraphs inside tables are not counted.
        int paraIdx = 0;
        int tblIdx = 0;
        foreach (var element in body.ChildElements)
        {
            if (element is Paragraph para)
            {
                var text = para.InnerText;
                // Each placeholder in the paragraph's concatenated text becomes its own field, so
                // one paragraph can yield several placeholders plus one label field.
                foreach (Match m in PlaceholderRegex().Matches(text))
                {
                    // Trim strips every bracket character at either end, so a mixed pair like
                    // {Name】 also works; Token keeps the exact matched text for later replacement.
                    var inner = m.Value.Trim('{', '}', '【', '】').Trim();
                    if (IsPlausibleLabel(inner))
                        list.Add(new FormField
                        {
                            Label = inner, Location = $"P:{paraIdx}", IsPlaceholder = true, Token = m.Value,
                        });
                }
                // 「标签：」其后为空或仅有下划线/空白的行识别为可填字段
                var km = LabelColonRegex().Match(text);
                // Match returns only the first label-colon line of the paragraph.
                if (km.Success && !list.Any(f => f.Location == $"P:{paraIdx}" && !f.IsPlaceholder))
                {
                    var label = km.Groups[1].Value.Trim();
                    var rest = km.Groups[2].Value;
                    // Example: 'Name：____' gives label 'Name' and rest '____', which trims to
                    // empty, so it becomes a blank field; 'Name：Alice' has text after the colon
                    // and is ignored.
                    if (IsPlausibleLabel(label) && (rest.Length == 0 || rest.Trim('_', ' ', '\u3000').Length == 0))
                        list.Add(new FormField { Label = label, Location = $"P:{paraIdx}", Token = text.Trim() });
                }
                paraIdx++;
                continue;
            }

            if (element is Table table)
            {
                var rowIdx = 0;
                foreach (var row in table.Elements<TableRow>())
                {
                    var cells = row.Elements<TableCell>().ToList();
                    // Only the first two cells are read, and the value location is always column 1
                    // of that row; rows with fewer cells still advance rowIdx.
                    if (cells.Count >= 2)
                    {
                        var label = cells[0].InnerText.Trim();
                        var value = cells[1].InnerText.Trim();
                        // Trailing colons are removed, so 'Name:' and 'Name' both give the key
                        // Name.
                        var key = label.TrimEnd('：', ':').Trim();
                        if (IsPlausibleLabel(key))
                        {
                            // 配对单元格空白或仅下划线 → 可填空格；否则作为预填值
                            if (value.Length == 0 || value.Trim('_', ' ', '\u3000').Length == 0)
                                list.Add(new FormField { Label = key, Location = $"TBL:{tblIdx}:{rowIdx}:1" });
                            else list.Add(new FormField { Label = key, Location = $"TBL:{tblIdx}:{rowIdx}:1", PrefilledValue = value });
                        }
                    }
                    rowIdx++;
                }
                tblIdx++;
            }
        }
        return list;
    }

    // ---------------- xlsx ----------------
    private static List<FormField> ExtractXlsx(string path)
    {
        var list = new List<FormField>();
        using var wb = new XLWorkbook(path);
        foreach (var ws in wb.Worksheets)
        {
            // RangeUsed is null for a sheet with no used cells, and such a sheet is skipped.
            var range = ws.RangeUsed();
            if (range == null) continue;
            // 合并区域：只有左上角单元格承载内容，其余单元格跳过
            var mergedAnchors = new HashSet<string>();
            var mergedCells = new HashSet<string>();
            // mergedCells holds every cell of each merged range, including its top-left anchor;
            // the anchor is also in mergedAnchors, so it is not skipped.
            foreach (var m in ws.MergedRanges)
            {
                var addr = m.RangeAddress.FirstAddress.ToString()!;
                mergedAnchors.Add(addr);
                foreach (var mc in m.Cells())
                    mergedCells.Add(mc.Address.ToString()!);
            }
            // seenAddr records cells already handled or claimed as a value slot. A claimed cell is
            // therefore not read later as a label, and each blank slot goes to one label only.
            var seenAddr = new HashSet<string>();
            foreach (var row in range.Rows())
            {
                // Hidden rows, and hidden columns below, are ignored entirely.
                if (ws.Row(row.RowNumber()).IsHidden) continue;
                var cells = row.Cells().ToList();
                // 表头行（≥ 3 个非空单元格且非空者均加粗或有底色）：只认占位符，不做「标签 ⇒ 邻格」推断
                var isHeaderRow = cells.Count(c => c.GetFormattedString().Trim().Length > 0) >= 3
                    && cells.All(c => c.GetFormattedString().Trim().Length == 0 || c.Style.Font.Bold
                                      || HasFill(c));
                foreach (var cell in cells)
                {
                    if (ws.Column(cell.Address.ColumnNumber).IsHidden) continue;
                    var addr = cell.Address.ToString()!;
                    if (mergedCells.Contains(addr) && !mergedAnchors.Contains(addr)) continue;
                    var raw = cell.GetFormattedString().Trim();
                    if (raw.Length == 0 || seenAddr.Contains(addr)) continue;
                    seenAddr.Add(addr);

                    // 占位符 【姓名】 就地填写
                    var hasPlaceholder = false;
                    // A cell holding any plausible placeholder is filled in place at its own
                    // address and skips neighbour inference.
                    foreach (Match pm in PlaceholderRegex().Matches(raw))
                    {
                        var inner = pm.Value.Trim('{', '}', '【', '】').Trim();
                        if (!IsPlausibleLabel(inner)) continue;
                        list.Add(new FormField
                        {
                            Label = inner,
                            Location = $"S:{ws.Name}:{cell.Address.RowNumber}:{cell.Address.ColumnNumber}",
                            IsPlaceholder = true, Token = pm.Value,
                        });
                        hasPlaceholder = true;
                    }
                    if (hasPlaceholder) continue;

                    var label = raw.TrimEnd('：', ':').Trim();
                    // Bold cells, and every cell of a header row, are never treated as labels.
                    if (!IsPlausibleLabel(label) || cell.Style.Font.Bold || isHeaderRow) continue;
                    var rowNo = cell.Address.RowNumber;
                    var colNo = cell.Address.ColumnNumber;

                    // 左邻已是标签 → 本格是它的值，不再当标签
                    if (colNo > 1)
                    {
                        // Example: with A1 'Name' and B1 'Alice', B1 passes the label check, but
                        // its left neighbour is a plain label. B1 is skipped and counts only as
                        // A1's prefilled value.
                        var left = ws.Cell(rowNo, colNo - 1);
                        var leftText = left.GetFormattedString().Trim().TrimEnd('：', ':').Trim();
                        if (leftText.Length > 0 && IsPlausibleLabel(leftText) && !left.Style.Font.Bold) continue;
                    }

                    // 右邻：空白或仅下划线 → 可填空格；有值 → 预填值
                    var right = ws.Cell(rowNo, colNo + 1);
                    var rightAddr = right.Address.ToString()!;
                    // A right neighbour inside a merged range counts only if it is that range's
                    // anchor.
                    if (!mergedCells.Contains(rightAddr) || mergedAnchors.Contains(rightAddr))
                    {
                        var rightText = right.GetFormattedString().Trim();
                        var isBlank = rightText.Length == 0 || rightText.Trim('_', ' ', '\u3000').Length == 0;
                        // seenAddr.Add returns false if another label already claimed this blank
                        // cell, so the cell is not listed twice.
                        if (isBlank && seenAddr.Add(rightAddr))
                        {
                            list.Add(new FormField
                            {
                                Label = label,
                                Location = $"S:{ws.Name}:{right.Address.RowNumber}:{right.Address.ColumnNumber}",
                            });
                            continue;
                        }
                        // Any non-blank right neighbour is taken as a prefilled value, even if its
                        // text could itself pass as a label.
                        if (!isBlank)
                        {
                            list.Add(new FormField
                            {
                                Label = label,
                                Location = $"S:{ws.Name}:{right.Address.RowNumber}:{right.Address.ColumnNumber}",
                                PrefilledValue = rightText,
                            });
                            continue;
                        }
                    }

                    // 右邻本身是标签 → 取本格下方的空格
                    var rightLabel = right.GetFormattedString().Trim().TrimEnd('：', ':').Trim();
                    if (rightLabel.Length > 0 && IsPlausibleLabel(rightLabel) && !right.Style.Font.Bold)
                    {
                        // The slot is the cell directly below the label in the next row, claimed
                        // through seenAddr like the right neighbour.
                        var below = ws.Cell(rowNo + 1, colNo);
                        var belowText = below.GetFormattedString().Trim();
                        if ((belowText.Length == 0 || belowText.Trim('_', ' ', '\u3000').Length == 0)
                            && seenAddr.Add(below.Address.ToString()!))
                            list.Add(new FormField
                            {
                                Label = label,
                                Location = $"S:{ws.Name}:{below.Address.RowNumber}:{below.Address.ColumnNumber}",
                            });
                    }
                }
            }
        }
        return list;
    }

    /// <summary>单元格有填充色（非白、非透明、非无色）。</summary>
    private static bool HasFill(IXLCell c)
    {
        var bg = c.Style.Fill.BackgroundColor;
        if (bg == null || !bg.HasValue) return false;
        // A theme colour has no concrete RGB (reading Color throws); it counts as a fill.
        if (bg.ColorType == XLColorType.Theme) return true;
        if (bg.Color.Equals(XLColor.FromArgb(255, 255, 255))) return false; // 白不算
        if (bg.Color.Equals(XLColor.Transparent)) return false;            // 透明也不算
        if (bg.Color.Equals(XLColor.NoColor)) return false;                // 无填充不算
        return true;
    }

    // ---------------- pdf ----------------
    private static List<FormField> ExtractPdf(string path)
    {
        var list = new List<FormField>();
        // Any failure while opening or reading the PDF is swallowed by the catch below, and fields
        // found on earlier pages are still returned.
        try
        {
            using var doc = PdfDocument.Open(path);
            foreach (var page in doc.GetPages())
            {
                // All fields on a page share the location PDF:n, so the page number is the only
                // position recorded.
                var text = page.Text ?? "";
                // Matches scans every line of the page text because the regex is multiline;
                // label-colon fields are listed before placeholders here.
                foreach (Match m in LabelColonRegex().Matches(text))
                {
                    var label = m.Groups[1].Value.Trim();
                    // 同 docx：「标签：」其后为空或仅有下划线也算可填字段
                    var rest = m.Groups[2].Value;
                    if (IsPlausibleLabel(label) && (rest.Length == 0 || rest.Trim('_', ' ', '\u3000').Length == 0))
                        list.Add(new FormField { Label = label, Location = $"PDF:{page.Number}" });
                }
                // 【标签】/{标签} 占位符
                foreach (Match m in PlaceholderRegex().Matches(text))
                {
                    var inner = m.Value.Trim('{', '}', '【', '】').Trim();
                    if (IsPlausibleLabel(inner))
                        list.Add(new FormField { Label = inner, Location = $"PDF:{page.Number}", IsPlaceholder = true, Token = m.Value });
                }
            }
        }
        catch { }
        return list;
    }

    // ---------------- helpers ----------------
    private static bool IsPlausibleLabel(string label)
    {
        // 放宽到 20 字以容纳「所在部门或基层单位」等含中文组合词的版式标签
        if (string.IsNullOrWhiteSpace(label) || label.Length > 20) return false;
        // Labels that AppConfig recognizes pass even at 13 to 20 characters; any other label must
        // fit the pattern below, which caps it at 12.
        if (AppConfig.TryMapLabel(label) != null) return true;
        if (AppConfig.IsSubjectiveLabel(label)) return true;
        // 必须提供的证明材料类标签（如「提供相关证明材料」）也作为填写字段
        if (AppConfig.IsDocumentRequiredLabel(label)) return true;
        // Example: 'Name' passes, but 'Full name' fails because the space is not an allowed
        // character.
        return Regex.IsMatch(label, @"^[\u4e00-\u9fa5A-Za-z0-9（）()·]{2,12}$");
    }

    // 【标签】或 {标签} 占位符：CJK、字母、数字、全角/半角括号与中点
    [GeneratedRegex(@"[{【]([\u4e00-\u9fa5A-Za-z0-9（）()·]{2,12})[}】]")]
    private static partial Regex PlaceholderRegex();

    /// <summary>
    /// Group 1 is the label at line start, followed by optional whitespace and a half- or
    /// full-width colon. Spaces or tabs after the colon are skipped without crossing a line break,
    /// and group 2 is the rest of the line.
    /// </summary>
    [GeneratedRegex(@"^([\u4e00-\u9fa5A-Za-z0-9（）()·]{2,12})\s*[:：][^\S\r\n]*(.*)$", RegexOptions.Multiline)]
    private static partial Regex LabelColonRegex();
}
