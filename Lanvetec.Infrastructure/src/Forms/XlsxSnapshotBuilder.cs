/*
 * Turns xlsx sheets into compact snapshots for AI use and serialises them to JSON. Build walks
 * each sheet's used range, keeping non-empty cells plus empty merged starts that sit next to a
 * label, and records merge, formula, number format, style and hidden details. BuildScoped does the
 * same over caller-chosen blocks of one sheet with a looser filter. Both cap output at 1200 cells.
 * ToJson writes the result by hand, and ColName supplies BuildScoped's column letters.
 */
using System.Text;
using ClosedXML.Excel;
using Lanvetec.Core.AI;

namespace Lanvetec.Infrastructure.Forms;

/// <summary>把每个 sheet 转成「滤空的单元格网格 + 合并区域 + 隐藏元信息」的 AI 快照。
/// 合并区域只取起始格（跳被合并的衍生格）。</summary>
public static class XlsxSnapshotBuilder
{
    /// <summary>xlsx 字节流 → 快照（只读这份副本）。</summary>
    public static List<SheetSnapshot> Build(byte[] bytes, string? fileName = null)
    {
        using var ms = new MemoryStream(bytes);
        using var wb = new XLWorkbook(ms);
        return Build(wb, fileName);
    }

    public static List<SheetSnapshot> Build(XLWorkbook wb, string? fileName = null)
    {
        var sheets = new List<SheetSnapshot>();
        int sheetCount = 0;
        foreach (var ws in wb.Worksheets)
        {
            // At most 20 sheets are snapshotted, and later sheets are left out entirely, not even
            // listed by name.
            if (sheetCount >= 20) break;   // sheet 数上限
            sheetCount++;
            var snap = new SheetSnapshot
            {
                Name = ws.Name,
                Hidden = ws.Visibility != XLWorksheetVisibility.Visible,
            };
            var range = ws.RangeUsed();
            // An empty sheet is still listed with its name and hidden flag, but with no cells.
            if (range is null) { sheets.Add(snap); continue; }

            snap.UsedRange = range.RangeAddress.ToString();
            int r0 = range.RangeAddress.FirstAddress.RowNumber, r1 = range.RangeAddress.LastAddress.RowNumber;
            int c0 = range.RangeAddress.FirstAddress.ColumnNumber, c1 = range.RangeAddress.LastAddress.ColumnNumber;

            // The map is keyed by each merged area's top-left address, so one lookup tells whether
            // a cell starts a merge. Cells inside a merge but not at its start get no Merged
            // value.
            var mergedStart = new Dictionary<string, string>();   // 起始地址 → "A5:D5"
            foreach (var m in ws.MergedRanges)
                mergedStart[m.RangeAddress.FirstAddress.ToString()] = m.RangeAddress.ToString();

            var cells = new List<SnapshotCell>();
            int emitted = 0;
            bool truncated = false;
            for (int r = r0; r <= r1 && !truncated; r++)
            {
                bool rowHidden = ws.Row(r).IsHidden;
                for (int c = c0; c <= c1; c++)
                {
                    var cell = ws.Cell(r, c);
                    var text = cell.GetFormattedString().Trim();
                    bool isMergedStart = mergedStart.ContainsKey(cell.Address.ToString());
                    // Non-empty cells are always kept. An empty cell is dropped unless it starts a
                    // merged area.
                    if (text.Length == 0 && !isMergedStart) continue;
                    if (text.Length == 0)
                    {
                        // 空的合并起始格：仅当左/上邻是引导标签（非值）时保留
                        string formattedL = c > c0 ? ws.Cell(r, c - 1).GetFormattedString().Trim() : "";
                        string formattedU = r > r0 ? ws.Cell(r - 1, c).GetFormattedString().Trim() : "";
                        bool L = formattedL.Length > 0 && !LooksLikeValue(formattedL);
                        bool U = formattedU.Length > 0 && !LooksLikeValue(formattedU);
                        if (!L && !U) continue;
                    }
                    // HiddenRow is set when either the row or the column is hidden. HiddenCol is
                    // set only when the column is hidden and the row is visible.
                    bool inHidden = rowHidden || ws.Column(c).IsHidden;

                    cells.Add(new SnapshotCell
                    {
                        Addr = cell.Address.ToString() ?? "",
                        Text = text.Length == 0 ? "" : text,
                        Merged = mergedStart.TryGetValue(cell.Address.ToString()!, out var m) ? m : null,
                        IsFormula = cell.HasFormula,
                        NumberFormat = cell.Style.NumberFormat.Format is { Length: > 0 } f && f != "General" ? f : null,
                        Style = ClassifyStyle(cell),
                        HiddenRow = inHidden,
                        HiddenCol = rowHidden == false && ws.Column(c).IsHidden,
                        MultiLine = text.Contains('\n'),
                    });

                    // This counts kept cells, not visited ones. Reaching 1200 ends this sheet's
                    // row loop too, and the snapshot records no sign that later rows were cut.
                    if (++emitted >= 1200) { truncated = true; break; }   // 单 sheet token 上限
                }
            }

            snap.Cells = cells;
            sheets.Add(snap);
        }

        return sheets;
    }

    /// <summary>序列化（字面上我们自己拼，不用 JsonSerializer 反射，确保可读且可控）。</summary>
    public static string ToJson(List<SheetSnapshot> sheets)
    {
        var sb = new StringBuilder();
        ToJsonInto(sb, sheets);
        return sb.ToString();
    }

    /// <summary>把指定 sheet 的指定范围区块序列化成轻量单 sheet 快照（折叠/视角收窄用）。
    /// 区块地址用统一坐标系（Addr/Merged 绝对地址）。</summary>
    public static SheetSnapshot BuildScoped(IXLWorksheet ws, List<(int R0, int R1, int C0, int C1)> ranges)
    {
        var snap = new SheetSnapshot
        {
            Name = ws.Name,
            Hidden = ws.Visibility != XLWorksheetVisibility.Visible,
        };
        var mergedStart = new Dictionary<string, string>();
        foreach (var m in ws.MergedRanges)
            mergedStart[m.RangeAddress.FirstAddress.ToString()] = m.RangeAddress.ToString();
        var cells = new List<SnapshotCell>();
        var seen = new HashSet<string>();
        foreach (var (r0, r1, c0, c1) in ranges)
        {
            for (int r = r0; r <= r1; r++)
            {
                bool rowHidden = ws.Row(r).IsHidden;
                for (int c = c0; c <= c1; c++)
                {
                    var cell = ws.Cell(r, c);
                    var addr = cell.Address.ToString()!;
                    if (!seen.Add(addr)) continue;   // 区块重叠的格只发一次
                    var text = cell.GetFormattedString().Trim();
                    bool isMergedStart = mergedStart.ContainsKey(addr);
                    // Unlike Build, empty merged starts are always kept here. An empty plain cell
                    // is kept when its left or upper neighbour has any text, checked against the
                    // sheet edges rather than the block bounds.
                    if (text.Length == 0 && !isMergedStart)
                    {
                        string fL = c > 1 ? ws.Cell(r, c - 1).GetFormattedString().Trim() : "";
                        string fU = r > 1 ? ws.Cell(r - 1, c).GetFormattedString().Trim() : "";
                        if (fL.Length == 0 && fU.Length == 0) continue;   // 左/上邻都空 → 滤掉
                    }
                    bool inHidden = rowHidden || ws.Column(c).IsHidden;
                    cells.Add(new SnapshotCell
                    {
                        Addr = addr,
                        Text = text.Length == 0 ? "" : text,
                        Merged = mergedStart.TryGetValue(addr, out var mg) ? mg : null,
                        IsFormula = cell.HasFormula,
                        NumberFormat = cell.Style.NumberFormat.Format is { Length: > 0 } f && f != "General" ? f : null,
                        Style = ClassifyStyle(cell),
                        HiddenRow = inHidden,
                        HiddenCol = rowHidden == false && ws.Column(c).IsHidden,
                        MultiLine = text.Contains('\n'),
                    });
                    // The 1200-cell cap is shared by all blocks, and these three breaks together
                    // end every loop once it is reached.
                    if (cells.Count >= 1200) break;   // 安全网
                }
                if (cells.Count >= 1200) break;
            }
            if (cells.Count >= 1200) break;
        }
        snap.Cells = cells;
        if (ranges.Count > 0)
        {
            var r0 = ranges[0].R0; var r1 = ranges[0].R1; var c0 = ranges[0].C0; var c1 = ranges[0].C1;
            // UsedRange names only the first block. For example, (R0 3, R1 10, C0 2, C1 4) gives
            // "B3:D10" even when more blocks were passed.
            snap.UsedRange = $"{ColName(c0)}{r0}:{ColName(c1)}{r1}";   // 取第一块区域
        }
        return snap;
    }

    /// <summary>
    /// A cell is marked "header" when its font is bold, or when its background has a theme colour
    /// or a colour with non-zero alpha other than NoColor. Every other cell is "normal".
    /// </summary>
    private static string ClassifyStyle(IXLCell cell)
    {
        bool bold = cell.Style.Font.Bold;
        var fill = cell.Style.Fill.BackgroundColor;
        bool fillNonWhite = fill is { HasValue: true }
                            && (fill.ColorType == XLColorType.Theme
                                || (fill.Color.A > 0 && !fill.Color.Equals(XLColor.NoColor)));
        return (bold || fillNonWhite) ? "header" : "normal";
    }

    /// <summary>
    /// Only short texts of six characters or fewer, ending in a full-width or ASCII colon or
    /// opening parenthesis, count as labels. "Name:" is a label, while "Project name:" at 13
    /// characters counts as a value.
    /// </summary>
    private static bool LooksLikeValue(string text)
    {
        // 可填槽标签（"项目名称："/"委托单位（盖章）"）= 右邻空格的引导标签
        if (text.Length <= 6 && (text.EndsWith("：") || text.EndsWith(":") || text.EndsWith("（") || text.EndsWith("(")))
            return false;
        return true;
    }

    /// <summary>
    /// Writes one JSON object per sheet, and optional cell fields appear only when set. Addr,
    /// Merged and Style are appended without Escape because they hold addresses or the fixed words
    /// from ClassifyStyle.
    /// </summary>
    private static void ToJsonInto(StringBuilder sb, List<SheetSnapshot> sheets)
    {
        sb.Append('[');
        for (int i = 0; i < sheets.Count; i++)
        {
            var s = sheets[i];
            if (i > 0) sb.Append(',');
            sb.Append("{\"sheet\":\"").Append(Escape(s.Name)).Append('"');
            sb.Append(",\"usedRange\":\"").Append(Escape(s.UsedRange)).Append('"');
            sb.Append(",\"hidden\":").Append(s.Hidden ? "true" : "false");
            sb.Append(",\"cells\":[");
            for (int k = 0; k < s.Cells.Count; k++)
            {
                var c = s.Cells[k];
                if (k > 0) sb.Append(',');
                sb.Append("{\"addr\":\"").Append(c.Addr).Append('"');
                if (!string.IsNullOrEmpty(c.Text)) sb.Append(",\"text\":\"").Append(Escape(c.Text)).Append('"');
                if (!string.IsNullOrEmpty(c.Merged)) sb.Append(",\"merged\":\"").Append(c.Merged).Append('"');
                if (c.IsFormula) sb.Append(",\"formula\":true");
                if (c.Style != null) sb.Append(",\"style\":\"").Append(c.Style).Append('"');
                if (c.HiddenRow) sb.Append(",\"hiddenRow\":true");
                if (c.HiddenCol) sb.Append(",\"hiddenCol\":true");
                if (c.MultiLine) sb.Append(",\"multiLine\":true");
                sb.Append('}');
            }
            sb.Append("]}");
        }
        sb.Append(']');
    }

    /// <summary>
    /// Backslashes are replaced first so the ones added for quotes and newlines are not doubled.
    /// Carriage returns are dropped and tabs become spaces.
    /// </summary>
    private static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "").Replace("\t", " ");

    /// <summary>
    /// Converts a 1-based column number to letters in bijective base 26. Decrementing before each
    /// digit makes 26 map to "Z" and 27 to "AA". Example 28: 27 % 26 = 1 gives "B", 27 / 26 = 1,
    /// then 0 gives "A", so the result is "AB". Zero or less returns an empty string.
    /// </summary>
    public static string ColName(int col)
    {
        string s = "";
        for (; col > 0; col /= 26)
        {
            col--;
            s = (char)('A' + col % 26) + s;
        }
        return s;
    }
}
