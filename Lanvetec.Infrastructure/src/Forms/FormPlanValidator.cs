/*
 * Checks one AI-proposed write against a ClosedXML workbook before anything is written. It returns
 * a FieldValidation that means reject, proceed, proceed at a merge anchor, or hold for manual
 * confirmation. ValidateXlsx parses the A1-style target through TryParseAddr and bounds it against
 * the sheet's used range. It then scans every target cell for formulas, hidden rows or columns,
 * existing content and merged areas. The other helpers reuse the same parser to convert between A1
 * text and 1-based row and column numbers, and to size list fields from a range.
 */
using System.Linq;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using Lanvetec.Core.AI;

namespace Lanvetec.Infrastructure.Forms;

/// <summary>
/// 确定性目标校验器 —— 决定 AI 写入计划能不能真正执行。
/// 它是确定性代码，不是第二份 AI：AI 只在前面的计划检查环节生成计划，这里逐条核实。
/// 每条写入必须通过的检查清单：
///   1. sheet 存在、可见
///   2. target 能解析（A1 或 A1:B3）
///   3. 行列落在 used range 向外 5 行/列之内
///   4. 目标格不是公式格
///   5. 合并重叠 → 改写入锚点
///   6. 目标行列不在隐藏行/列内
///   7. 已有内容但动作不是 overwrite → needs_manual
/// </summary>
public static class FormPlanValidator
{
    /// <summary>一条写入计划的校验结果；返回遇到的第一个失败原因。</summary>
    public sealed class FieldValidation
    {
        /// <summary>
        /// Ok=true with NeedsManual=true means the plan is kept, but the write waits for a person.
        /// </summary>
        public bool Ok { get; set; }
        /// <summary>目标已有内容但动作不是 overwrite —— 不写，按待人工确认处理。</summary>
        public bool NeedsManual { get; set; }
        public string Reason { get; set; }
        /// <summary>校验后的实际写入目标（合并区改写锚点）；为空等于原目标。</summary>
        public string RedirectTarget { get; set; }
    }

    /// <summary>
    /// Checks run in a fixed order, and structural failures (sheet, parse, area) return before any
    /// cell is inspected.
    /// </summary>
    public static FieldValidation ValidateXlsx(FormPlanField f, XLWorkbook wb)
    {
        if (string.IsNullOrWhiteSpace(f.Target) || string.IsNullOrWhiteSpace(f.Sheet))
            return new FieldValidation { Ok = false, Reason = "缺少目标位置" };

        if (!wb.TryGetWorksheet(f.Sheet, out var ws)) // sheet 存在
            return new FieldValidation { Ok = false, Reason = $"工作表「{f.Sheet}」不存在" };
        if (ws.Visibility != XLWorksheetVisibility.Visible) // sheet 可见
            return new FieldValidation { Ok = false, Reason = $"工作表「{f.Sheet}」被隐藏，不写入" };

        // An empty sheet has no used range, so the bounds fall back to last row/column 0 and first
        // row/column 1. That allows only targets inside A1:E5.
        var used = ws.RangeUsed();
        int usedLastRow = used?.RangeAddress.LastAddress.RowNumber ?? 0;
        int usedLastCol = used?.RangeAddress.LastAddress.ColumnNumber ?? 0;
        int usedFirstRow = used?.RangeAddress.FirstAddress.RowNumber ?? 1;
        int usedFirstCol = used?.RangeAddress.FirstAddress.ColumnNumber ?? 1;

        // target 能解析（A1 或 A1:B3）
        var parts = f.Target.Split(':');
        // "A1:B2:C3" splits into three parts and is rejected here.
        if (parts.Length is < 1 or > 2)
            return new FieldValidation { Ok = false, Reason = $"目标位置无法解析：{f.Target}" };
        if (!TryParseAddr(parts[0], out int r1, out int c1))
            return new FieldValidation { Ok = false, Reason = $"目标位置无法解析：{parts[0]}" };
        int r2 = r1, c2 = c1;
        // A range's ends are reordered, so "B5:B3" is checked as "B3:B5".
        if (parts.Length == 2)
        {
            if (!TryParseAddr(parts[1], out r2, out c2))
                return new FieldValidation { Ok = false, Reason = $"目标位置无法解析：{parts[1]}" };
            if (r1 > r2) (r1, r2) = (r2, r1);
            if (c1 > c2) (c1, c2) = (c2, c1);
            // 区域必须同行或同列
            if (r1 != r2 && c1 != c2)
                return new FieldValidation { Ok = false, Reason = $"目标区域必须是同行或同列：{f.Target}" };
        }

        // 行列落在 used range 向外 5 行/列之内
        bool outOfArea = r2 > usedLastRow + 5 || c2 > usedLastCol + 5 ||
                         r1 < Math.Max(1, usedFirstRow - 5) || c1 < Math.Max(1, usedFirstCol - 5);
        // Example: used range C3:F10 allows rows 1 to 15 (3−5 is clamped to 1) and columns 1 to 11
        // (A to K), so "L4" is out of area.
        if (outOfArea)
            return new FieldValidation { Ok = false, Reason = $"目标 {f.Target} 超出表格范围（used range {used?.RangeAddress}），需要人工确认" };

        // Flags accumulate over every cell in the range, so one bad cell affects the whole target.
        bool isFormula = false, isHidden = false, existingValue = false, mergeHit = false;
        string mergeRedirect = null;
        var merges = ws.MergedRanges.ToList();

        for (int row = r1; row <= r2; row++)
        for (int col = c1; col <= c2; col++)
        {
            var cell = ws.Cell(row, col);
            // 目标格不是公式格
            if (cell.HasFormula) isFormula = true;
            // 目标行列不在隐藏行/列内
            if (ws.Row(row).IsHidden || ws.Column(col).IsHidden) isHidden = true;
            // 已有内容但动作不是 overwrite
            if (cell.GetFormattedString().Trim().Length > 0 && f.Action != "overwrite")
                existingValue = true;
            // 合并重叠 → 改写入锚点
            foreach (var m in merges)
            {
                var a1 = m.RangeAddress.FirstAddress;
                var b1 = m.RangeAddress.LastAddress;
                // Skip merges that do not contain this cell.
                if (row < a1.RowNumber || row > b1.RowNumber || col < a1.ColumnNumber || col > b1.ColumnNumber) continue;
                // A cell that is itself a merge's top-left corner is written directly, so the
                // remaining merges are not searched for it.
                if (row == a1.RowNumber && col == a1.ColumnNumber) break; // 写到锚点本身，不算重叠
                mergeHit = true;
                var anchor = ws.Cell(a1.RowNumber, a1.ColumnNumber);
                if (anchor.HasFormula) isFormula = true;
                if (anchor.GetFormattedString().Trim().Length > 0 && f.Action != "overwrite")
                    existingValue = true;
                // Only the first anchor found is kept, so a range touching several merges
                // redirects to one anchor.
                mergeRedirect ??= a1.ToString();
                break;
            }
        }

        // Priority when several flags are set: formula, then hidden, then merge redirect, then
        // existing content.
        if (isFormula) return new FieldValidation { Ok = false, Reason = $"目标 {f.Target} 包含公式单元格，禁止覆盖" };
        if (isHidden) return new FieldValidation { Ok = false, Reason = $"目标 {f.Target} 在隐藏行/列中，不写入" };
        // A merge redirect keeps the anchor as target; a filled merged area also sets NeedsManual.
        if (mergeHit) return new FieldValidation { Ok = true, NeedsManual = existingValue, RedirectTarget = mergeRedirect, Reason = existingValue ? $"目标 {f.Target} 已有内容，需要人工确认是否覆盖" : $"目标在合并区内，写入锚点 {mergeRedirect}" };
        if (existingValue) return new FieldValidation { Ok = true, NeedsManual = true, Reason = $"目标 {f.Target} 已有内容，需要人工确认是否覆盖" };
        return new FieldValidation { Ok = true };
    }

    /// <summary>列表字段的实际行数 = 目标区域高度（或横向跨度）。</summary>
    public static int ListRowCount(string target)
    {
        // Example: "A3:A7" gives 5 and "B2:E2" gives 4. A single cell or an unparseable range
        // gives 1. If both row and column differ, the row span is used.
        var parts = target.Split(':');
        if (parts.Length != 2) return 1;
        if (!TryParseAddr(parts[0], out int r1, out int c1) || !TryParseAddr(parts[1], out int r2, out int c2)) return 1;
        return r1 != r2 ? Math.Abs(r2 - r1) + 1 : Math.Abs(c2 - c1) + 1;
    }

    private static bool TryParseAddr(string s, out int row, out int col)
    {
        row = col = 0;
        // Letters are case-insensitive, and whitespace around the address is trimmed.
        var m = Regex.Match(s.Trim(), @"^([A-Za-z]+)(\d+)$");
        if (!m.Success) return false;
        col = 0;
        // Letters are read as bijective base 26: "AB" gives 1×26+2 = 28.
        foreach (var ch in m.Groups[1].Value.ToUpperInvariant()) col = col * 26 + (ch - 'A' + 1);
        row = int.Parse(m.Groups[2].Value);
        return row > 0 && col > 0;
    }

    /// <summary>目标地址（"B7"）→ (行, 列)；解析失败返回 null。</summary>
    public static (int Row, int Col)? ParseAddr(string s) =>
        TryParseAddr(s, out int r, out int c) ? (r, c) : null;

    public static int ColOf(string addr)
    {
        // The parse result is ignored; a bad address yields 0 because TryParseAddr zeroes its
        // outputs first.
        TryParseAddr(addr, out _, out int c);
        return c;
    }

    public static int RowOf(string addr)
    {
        TryParseAddr(addr, out int r, out _);
        return r;
    }

    public static string ColName(int col)
    {
        string n = "";
        // Inverse of the letter parsing: 28 becomes 27 (remainder 1, 'B') with quotient 1, then 0
        // ('A'), giving "AB". Zero or a negative number gives "".
        for (; col > 0; col /= 26) { col--; n = (char)('A' + col % 26) + n; }
        return n;
    }
}
