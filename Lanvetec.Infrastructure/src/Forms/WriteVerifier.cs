/*
 * Reopens a filled .xlsx or .docx output and checks, item by item, that each planned value can be
 * found where the plan put it. Verify selects the items that should have been written and
 * dispatches on file extension. The workbook path compares formatted cell strings, with date
 * tolerance, and walks row lists. The document path interprets TBL locations cell by cell with a
 * per-mode rule, and falls back to searching the whole body text for other locations. Every
 * outcome lands in one WriteVerificationReport as Written, Mismatched or SkippedByDesign, plus a
 * message per mismatch.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Lanvetec.Core.Models;

namespace Lanvetec.Infrastructure.Forms;

/// <summary>
/// 写入后验证：逐项回读输出文件，确认值确实落到了目标位置。
///
/// 这是 MRD 强调的第三件事 —— "反向校验"。
/// 写入器只报告"调用成功"，而调用成功 ≠ 值正确（格式不对、类型不对、被覆盖都可能）。
/// 回读校验把这个差距缩到了可度量的程度。
/// </summary>
public static class WriteVerifier
{
    public static WriteVerificationReport Verify(FillPlan plan, string outputPath)
    {
        var report = new WriteVerificationReport();
        // The extension is lowercased so ".XLSX" and ".Docx" take the same branches.
        var ext = Path.GetExtension(outputPath).ToLowerInvariant();

        // 只校验"应该写入"的项（非跳过/锁定状态、无需人工确认）
        var planned = plan.Items.Where(i =>
            i.Status is not (FieldStatus.Skipped or FieldStatus.Locked or FieldStatus.NotApplicable)
            && !i.NeedsManualConfirm
        ).ToList();
        report.Planned = planned.Count;

        try
        {
            switch (ext)
            {
                case ".xlsx":
                    VerifyXlsx(report, planned, outputPath);
                    break;
                case ".docx":
                    VerifyDocx(report, planned, outputPath);
                    break;
                default:
                    // Formats other than xlsx and docx are not read at all; every planned item is
                    // reported as skipped.
                    report.SkippedByDesign = planned.Count;
                    return report;
            }
        }
        catch (Exception ex)
        {
            report.MismatchDetails.Add($"无法重新打开输出文件进行验证：{ex.Message}");
            // Any exception while reading, including a non-numeric row or column in a location,
            // marks the whole plan as mismatched with one message.
            report.Mismatched = report.Planned;
        }

        return report;
    }

    private static void VerifyXlsx(WriteVerificationReport report, List<FillItem> planned, string outputPath)
    {
        // 共享模式读取：Office 锁文件时直接 File.ReadAllBytes 会抛。
        using var ms = new MemoryStream(FileSnapshot.ReadShared(outputPath));
        // The workbook is loaded from an in-memory copy, so the output file is not held open
        // during checking.
        using var wb = new ClosedXML.Excel.XLWorkbook(ms);
        foreach (var fi in planned)
        {
            var expected = fi.EffectiveValue;
            if (string.IsNullOrWhiteSpace(expected)) { report.SkippedByDesign++; continue; }

            // 位置格式：S:sheet:row:col  或  S:sheet:row:col..row:col（区域展开）
            if (fi.Location == null || !fi.Location.StartsWith("S:")) { report.SkippedByDesign++; continue; }
            var parts = fi.Location.Split(':');
            if (parts.Length < 4) { report.SkippedByDesign++; continue; }

            if (!wb.TryGetWorksheet(parts[1], out var ws))
            {
                report.Mismatched++;
                report.MismatchDetails.Add($"{fi.Label}: 工作表 {parts[1]} 不存在");
                continue;
            }

            // e.g. "S:Sheet1:3:2" reads sheet "Sheet1", row 3, column 2 (ClosedXML rows and
            // columns are 1-based).
            var startRow = int.Parse(parts[2]);
            var startCol = int.Parse(parts[3]);
            var actual = ws.Cell(startRow, startCol).GetFormattedString().Trim();

            // 行列表场景：逐行校验（用 GetFormattedString 取显示值，日期要与展示串匹配）
            if (fi.RowValues.Count > 0)
            {
                // With an explicit range such as "S:Sheet1:3:2:7:2" the end row is 7; otherwise
                // the list is assumed to fill exactly as many rows as it has values.
                var endRow = parts.Length >= 6 ? int.Parse(parts[4]) : startRow + fi.RowValues.Count - 1;
                var rowOk = 0;
                // Rows past endRow are not read, so a list longer than its range can never reach
                // rowOk == Count and is reported as a mismatch.
                for (var r = 0; r < fi.RowValues.Count && startRow + r <= endRow; r++)
                {
                    var cell = ws.Cell(startRow + r, startCol).GetFormattedString().Trim();
                    // A blank expected row value is left unwritten by the filler and counts as
                    // matching; otherwise a blank cell never matches.
                    if (string.IsNullOrWhiteSpace(fi.RowValues[r])
                        || (!string.IsNullOrWhiteSpace(cell) && Matches(fi.RowValues[r], cell))) rowOk++;
                }
                if (rowOk == fi.RowValues.Count) report.Written++;
                else
                {
                    report.Mismatched++;
                    report.MismatchDetails.Add($"{fi.Label}: 列表 {rowOk}/{fi.RowValues.Count} 行写入匹配");
                }
                continue;
            }

            // Scalar items compare only the top-left cell of the location.
            if (Matches(expected, actual))
                report.Written++;
            else
            {
                report.Mismatched++;
                report.MismatchDetails.Add($"{fi.Label}: 期望「{Truncate(expected)}」实际「{Truncate(actual)}」");
            }
        }
    }

    private static void VerifyDocx(WriteVerificationReport report, List<FillItem> planned, string outputPath)
    {
        using var ms = new MemoryStream(FileSnapshot.ReadShared(outputPath));
        // Opened read-only from an in-memory snapshot, like the workbook path.
        using var doc = WordprocessingDocument.Open(ms, false);
        var body = doc.MainDocumentPart?.Document?.Body;
        if (body == null)
        {
            // A document without a body fails every planned item at once.
            report.Mismatched = report.Planned;
            report.MismatchDetails.Add("输出文档无正文");
            return;
        }

        // InnerText joins all runs without separators, so whole-document searches are plain
        // substring checks over the concatenated text.
        var text = body.InnerText;
        // Table indices in TBL locations refer to this list, which holds every table in document
        // order, nested tables included.
        var tables = body.Descendants<DocumentFormat.OpenXml.Wordprocessing.Table>().ToList();

        foreach (var fi in planned)
        {
            var expected = fi.EffectiveValue;
            if (string.IsNullOrWhiteSpace(expected)) { report.SkippedByDesign++; continue; }

            if (fi.Location == null) { report.SkippedByDesign++; continue; }

            if (fi.Location.StartsWith("TBL:"))
            {
                // TBL:idx:row:cell  或  TBL:idx:row:cell:MULTI|BEFORE|AFTER|SYM|IMG
                // 追加在单元格原文后的模式不能用 InnerText.Contains —— 原文一改就永久失效。
                var p = fi.Location.Split(':');
                // Row and cell indices are zero-based positions among direct TableRow and
                // TableCell children; any unparsable or out-of-range part falls through to the
                // mismatch below.
                if (p.Length >= 4 && int.TryParse(p[1], out var ti) && ti < tables.Count
                    && int.TryParse(p[2], out var ri) && int.TryParse(p[3], out var ci))
                {
                    var rows = tables[ti].Elements<TableRow>().ToList();
                    if (ri < rows.Count)
                    {
                        var cells = rows[ri].Elements<TableCell>().ToList();
                        if (ci < cells.Count)
                        {
                            var cell = cells[ci];
                            var mode = p.Length >= 5 ? p[4] : "";
                            switch (mode)
                            {
                                case "MULTI":
                                    // 多选：值（归一化后）必须出现在单元格内，不要求原文不变。
                                    var cellJoined = NormalizeWs(cell.InnerText);
                                    var wantJoined = NormalizeWs(expected);
                                    // Whitespace is stripped on both sides and the comparison is
                                    // ordinal, so letter case must match.
                                    if (wantJoined.Length > 0 && cellJoined.Contains(wantJoined)) report.Written++;
                                    else
                                    {
                                        report.Mismatched++;
                                        report.MismatchDetails.Add($"{fi.Label}: 目标单元格未包含期望值");
                                    }
                                    break;

                                case "BEFORE":
                                case "AFTER":
                                    // 追加节点：原文保留，仅追加 expected（忽略大小写，含"非必选 xxx"格）
                                    var cellText = NormalizeWs(cell.InnerText);
                                    var tok = NormalizeWs(expected);
                                    // Unlike MULTI, case is ignored here.
                                    if (tok.Length > 0
                                        && cellText.Contains(tok, StringComparison.OrdinalIgnoreCase))
                                        report.Written++;
                                    else
                                    {
                                        report.Mismatched++;
                                        report.MismatchDetails.Add($"{fi.Label}: 目标单元格未包含期望值");
                                    }
                                    break;

                                case "SYM":
                                    // 符号格：写入的是 Wingdings '√'（F0FB），无需原文可读
                                    var wingding = cell.Descendants<DocumentFormat.OpenXml.Wordprocessing.SymbolChar>()
                                        .Any(s => s.Char?.Value == "F0FB");
                                    var hasTick = cell.InnerText.Contains('√') || cell.InnerText.Contains('☑');
                                    var hasMark = cell.InnerText.Any(ch => ch >= '1' && ch <= '9');
                                    // Any Wingdings F0FB symbol, tick character or digit 1–9 in
                                    // the cell counts as written; the expected value itself is not
                                    // compared.
                                    if (wingding || hasTick || hasMark) report.Written++;
                                    else
                                    {
                                        report.Mismatched++;
                                        report.MismatchDetails.Add($"{fi.Label}: 目标单元格未包含期望值");
                                    }
                                    break;

                                case "IMG":
                                    // 图片姓名格：必须含 Drawing 或图像 part
                                    var drawings = cell.Descendants<DocumentFormat.OpenXml.Wordprocessing.Drawing>().Any();
                                    // An image part anywhere in the document also satisfies this
                                    // check, even if the drawing is not in this cell.
                                    var imgParts = doc.MainDocumentPart?.ImageParts?.Any() == true;
                                    if (drawings || imgParts) report.Written++;
                                    else
                                    {
                                        report.Mismatched++;
                                        report.MismatchDetails.Add($"{fi.Label}: 目标单元格未包含期望值");
                                    }
                                    break;

                                default:
                                    // 单选 / 单格标量：值替换进同一 cell，原格式保留 → 子串存在
                                    if (cell.InnerText.Contains(expected)) report.Written++;
                                    else
                                    {
                                        report.Mismatched++;
                                        report.MismatchDetails.Add($"{fi.Label}: 目标单元格未包含期望值");
                                    }
                                    break;
                            }
                            // Each recognised TBL cell is settled inside the switch, so control
                            // only reaches the shared mismatch below when the location cannot be
                            // resolved.
                            continue;
                        }
                    }
                }
                report.Mismatched++;
                report.MismatchDetails.Add($"{fi.Label}: 目标单元格未包含期望值");
                continue;
            }

            // V:/T:/P: 位置：仅在文档某处出现期望值即可（区域内多文本节点无法逐一定位）
            // ⚠️ 勾选复选框写入的是 '✓'/'☑'（与 LibreOfficeExporter.WriteCheckbox/WriteRadio
            // 同口径），校验时必须同样匹配，否则合法填写会被大量误报为不一致。
            var verifyValue = fi.InputKind == FieldInputKind.SingleChoice && fi.FixedOptions.Count > 0
                ? "✓"
                : expected;
            if (fi.Location == null || fi.Location.StartsWith("V:") || fi.Location.StartsWith("T:") || fi.Location.StartsWith("P:"))
            {
                if (text.Contains(verifyValue)) report.Written++;
                else
                {
                    report.Mismatched++;
                    report.MismatchDetails.Add($"{fi.Label}: 文档中未找到「{Truncate(verifyValue)}」");
                }
            }
            else
            {
                // Other location kinds are searched with the raw expected value, without the tick
                // substitution.
                if (text.Contains(expected)) report.Written++;
                else
                {
                    report.Mismatched++;
                    report.MismatchDetails.Add($"{fi.Label}: 文档中未找到「{Truncate(expected)}」");
                }
            }
        }
    }

    private static bool Matches(string expected, string actual)
    {
        // Both sides are folded to half-width and trimmed, then compared ordinally.
        var e = ValueNormalizer.ToHalfWidth(expected).Trim();
        var a = ValueNormalizer.ToHalfWidth(actual).Trim();
        if (string.Equals(e, a, StringComparison.Ordinal)) return true;

        // 日期允许格式化显示
        var de = ValueNormalizer.NormalizeDateIso(e);
        var da = ValueNormalizer.NormalizeDateIso(a);
        // The date comparison only applies when normalization rewrote at least one side, i.e. one
        // of them was recognised as a date; otherwise the values simply do not match.
        if (de != e || da != a)
            return string.Equals(de, da, StringComparison.OrdinalIgnoreCase);
        return false;
    }

    /// <summary>
    /// Removes all whitespace but, unlike the PDF verifier's Normalize, does not fold full-width
    /// characters.
    /// </summary>
    private static string NormalizeWs(string s) =>
        new string(s.Where(c => !char.IsWhiteSpace(c)).ToArray());

    /// <summary>
    /// Same 40-character cap as the PDF verifier's messages.
    /// </summary>
    private static string Truncate(string s) =>
        s.Length > 40 ? s[..40] + "…" : s;
}
