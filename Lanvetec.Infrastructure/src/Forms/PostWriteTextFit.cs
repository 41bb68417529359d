/*
 * Measures how wide and tall text renders and picks the largest font size, in 0.5pt steps, at
 * which a value fits a Word table cell. GdiFontMetrics measures with GDI+, and
 * HeuristicFontMetrics estimates width from character counts. PostWriteTextFit picks one of them
 * once, lazily. MeasureRegion turns a cell's grid widths, margins, indents and row height into a
 * TextFitRegion, and InheritFont reads the font from the cell's first run. Fit then walks
 * ShrinkLadder, testing either the one-line width or the greedy wrapped line count against the
 * region; IsSingleLineField and MinFontPtFor choose the mode and the floor size from a FillItem.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using Lanvetec.Core.Models;

namespace Lanvetec.Infrastructure.Forms;

/// <summary>
/// 基于 System.Drawing.GDI+ 的真实字体度量。
/// 在 96 DPI 位图上用 Graphics.MeasureString 取逻辑 px，换算成排版 pt = px × 72/96。
/// 解析失败（字体族名搞错、Windows 精简版缺字体）自动回退启发式，绝不抛给上层。
/// </summary>
public sealed class GdiFontMetrics : IFontMetrics
{
    /// <summary>
    /// Probes GDI+ by creating a 10pt font; any exception yields false, and PostWriteTextFit then
    /// uses the heuristic instead.
    /// </summary>
    public bool Available
    {
        get
        {
            try
            {
                using var f = new System.Drawing.Font("Microsoft YaHei", 10f);
                return f.Name.Length > 0;
            }
            catch { return false; }
        }
    }

    /// <summary>
    /// Null or empty text returns 0 without touching GDI+. Each call builds its own 1×1 bitmap at
    /// 96 DPI and its own Graphics, so calls share no drawing state. Any exception, including one
    /// from CreateFont, falls back to the heuristic estimate.
    /// </summary>
    public double MeasureWidthPt(string text, string fontFamily, double fontSizePt, bool bold)
    {
        if (string.IsNullOrEmpty(text)) return 0;
        try
        {
            using var font = CreateFont(fontFamily, (float)fontSizePt, bold);
            using var bmp = new System.Drawing.Bitmap(1, 1);
            bmp.SetResolution(96f, 96f);
            using var g = System.Drawing.Graphics.FromImage(bmp);
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            // int.MaxValue as the layout width keeps the string on one line, so the result is its
            // full unwrapped width; GenericTypographic drops the extra padding the default
            // StringFormat adds. Example: 96 px becomes 72pt.
            var size = g.MeasureString(text, font, int.MaxValue, System.Drawing.StringFormat.GenericTypographic);
            // size.Width 是 96 DPI 下的逻辑 px → 乘 72/96 得 pt
            return size.Width * 72.0 / 96.0;
        }
        catch
        {
            return HeuristicFontMetrics.EstimateWidthPt(text, fontSizePt);
        }
    }

    /// <summary>
    /// Returns the font's 96 DPI height converted to pt, but never less than 1.15 × size. Example:
    /// at 10pt a height of 15 px gives 11.25pt, which beats 11.5? No: 11.5 wins. On any failure it
    /// returns 1.25 × size.
    /// </summary>
    public double LineHeightPt(string fontFamily, double fontSizePt, bool bold)
    {
        try
        {
            using var font = CreateFont(fontFamily, (float)fontSizePt, bold);
            var h = font.GetHeight(96f);          // 逻辑 px
            return Math.Max((double)fontSizePt * 1.15, h * 72.0 / 96.0);
        }
        catch { return (double)fontSizePt * 1.25; }
    }

    /// <summary>
    /// A blank family uses the default face. If the requested family throws, one retry uses the
    /// default face; if that also throws, the exception reaches the callers' catch blocks.
    /// </summary>
    internal static System.Drawing.Font CreateFont(string family, float sizePt, bool bold)
    {
        var name = string.IsNullOrWhiteSpace(family) ? "Microsoft YaHei" : family;
        var style = bold ? System.Drawing.FontStyle.Bold : System.Drawing.FontStyle.Regular;
        try { return new System.Drawing.Font(name, sizePt, style, System.Drawing.GraphicsUnit.Point); }
        catch { return new System.Drawing.Font("Microsoft YaHei", sizePt, style, System.Drawing.GraphicsUnit.Point); }
    }
}

/// <summary>无法调用 GDI+（无显示、字体缺失、沙箱禁止）时的纯启发式宽度估算，保证永不崩出结果。</summary>
public sealed class HeuristicFontMetrics : IFontMetrics
{
    public bool Available => true;

    public double MeasureWidthPt(string text, string fontFamily, double fontSizePt, bool bold)
        => EstimateWidthPt(text, fontSizePt);

    public double LineHeightPt(string fontFamily, double fontSizePt, bool bold)
        => fontSizePt * 1.25;

    /// <summary>
    /// Characters at or above U+2E80 count as one em each, and other characters from space upward
    /// count as 0.55 em. Control characters below space count as zero. Example: "AB中" at 10pt gives
    /// (1 + 2×0.55) × 10 × 1.05 = 22.05pt.
    /// </summary>
    internal static double EstimateWidthPt(string text, double fontSizePt)
    {
        if (string.IsNullOrEmpty(text)) return 0;
        double cjk = 0, other = 0;
        foreach (char c in text)
        {
            if (c >= 0x2E80) cjk += 1;                      // 从 CJK 部首区起按全宽字符计
            else if (c >= 0x20) other += 1;
        }
        return (cjk + other * 0.55) * fontSizePt * 1.05;     // 拉丁字符平均宽 ≈0.55em + ~5% 边距裕量
    }
}

/// <summary>
/// 区域几何。各维度来自 OOXML 表格自身。
/// </summary>
public sealed record TextFitRegion
{
    /// <summary>可用文本区宽度（twips），已扣除单元格左右 padding + 段落缩进。</summary>
    public long AvailableWidthTwips { get; set; }
    /// <summary>可用文本区高度（twips）。0 表示未知，按 DefaultMaxLines 限行。</summary>
    public long AvailableHeightTwips { get; set; }

    public double BaseFontPt { get; set; } = 10.5;
    public string FontFamily { get; set; } = "Microsoft YaHei";
    public bool Bold { get; set; }
    /// <summary>严格单行：超出宽度就降字号绝不换行；多行：按字符贪心换行。</summary>
    public bool SingleLine { get; set; }
    /// <summary>
    /// When MinFontPt is not below BaseFontPt, ShrinkLadder yields only the base size, so no
    /// shrinking happens.
    /// </summary>
    public double MinFontPt { get; set; } = 7.0;
    /// <summary>无法读到行高时允许的最大行数。</summary>
    public int DefaultMaxLines { get; set; } = 4;
    /// <summary>本单元格已被占用的宽度（twips），从可用宽度中扣除。</summary>
    public long ExistingWidthTwips { get; set; }
}

/// <summary>
/// Holds one field's fit outcome: the size before and after fitting and whether it overflowed in
/// each case. LineCount defaults to 1, which matches Fit's minimum.
/// </summary>
public sealed class TextFitEntry
{
    public string SemanticPath { get; set; }
    public string TargetRegion { get; set; } = "";
    public double OriginalFontPt { get; set; }
    public double FinalFontPt { get; set; }
    public bool OverflowBefore { get; set; }
    public bool OverflowAfter { get; set; }
    public int LineCount { get; set; } = 1;
}

/// <summary>
/// Returned by Fit. OverflowBefore is set whenever no ladder step fits. OverflowAfter is set only
/// when the floor size still does not fit; in single-line mode the two are always set together.
/// </summary>
public readonly struct TextFitResult
{
    public double FontSizePt { get; init; }
    public int LineCount { get; init; }
    public bool OverflowBefore { get; init; }
    public bool OverflowAfter { get; init; }
}

/// <summary>
/// 写入后几何自适应：文本溢出则降字号。
///
/// 核心设计：
///  ① 度量和排版解耦，只回答"同一段文本放进几号字"；
///  ② 字号按 0.5pt 阶梯回落到最小字号，逐级把可用高度表示成"一共几行"；
///  ③ 左右边距取 OOXML TableCell 的 w:tcMar + 段落缩进，上下边距从行高中扣除。
/// </summary>
public static class PostWriteTextFit
{
    /// <summary>
    /// The choice of metrics is made once, on first use, so the Available probe runs only once for
    /// the whole process.
    /// </summary>
    private static readonly Lazy<IFontMetrics> Metrics = new(() =>
    {
        try
        {
            var g = new GdiFontMetrics();
            return g.Available ? g : new HeuristicFontMetrics();
        }
        catch { return new HeuristicFontMetrics(); }
    });

    /// <summary>供编辑器预览复用的默认度量（GDI+ 优先，不可用自动降级）。</summary>
    public static IFontMetrics ActiveMetrics => Metrics.Value;

    /// <summary>
    /// Used for the left and right margins only when the cell declares none.
    /// </summary>
    private const long DefaultCellMarginTwips = 108;      // 5.4pt 常见默认左右边距（Word 官方默认 108 = 0.19cm）

    // ───────────────────────── 公共 API ─────────────────────────

    /// <summary>
    /// 字号阶梯：从基础字号按 0.5pt 从大到小降到最小字号；调用方取第一个（最大）满足条件的步。
    /// </summary>
    public static IEnumerable<double> ShrinkLadder(double basePt, double minPt)
    {
        // Each step is rounded to a half point and clamped at minPt. The −0.01 tolerance lets
        // minPt itself be yielded despite floating-point drift. Example: base 10.5 and min 7 give
        // 10.5, 10, 9.5 … 7, which is eight steps.
        if (basePt <= minPt) { yield return basePt; yield break; }
        for (double s = basePt; s >= minPt - 0.01; s -= 0.5)
            yield return Math.Max(minPt, Math.Round(s * 2) / 2.0);
    }

    /// <summary>折回半点值（向下取整），至少 1。</summary>
    public static int ToHalfPointDown(double pt) => Math.Max(1, (int)Math.Floor(pt * 2.0));

    /// <summary>核心适配：在 pt 上给出（字号、行数、是否仍有"度量上不可能完全放下"的残差溢出）。</summary>
    public static TextFitResult Fit(string? text, TextFitRegion region, IFontMetrics? metrics = null)
    {
        metrics ??= Metrics.Value;
        // Twips ÷ 20 = pt. Example: 2000 available and 200 existing give 90pt. The result is
        // clamped to at least 1pt so later comparisons never see zero or a negative width.
        double availW = Math.Max(1, (region.AvailableWidthTwips - region.ExistingWidthTwips) / 20.0);
        string t = NormalizeForMeasure(text ?? "");

        // Empty text keeps the base size, one line and no overflow flags.
        if (t.Length == 0) return new TextFitResult { FontSizePt = region.BaseFontPt, LineCount = 1 };

        if (region.SingleLine)
        {
            foreach (var size in ShrinkLadder(region.BaseFontPt, region.MinFontPt))
            {
                // The whole string is measured at once, and 2% of the width is held back as slack.
                // The first step that fits is the largest one that fits.
                if (metrics.MeasureWidthPt(t, region.FontFamily, size, region.Bold) <= availW * 0.98)
                    return new TextFitResult { FontSizePt = size, LineCount = 1 };
            }
            // When nothing fits, the smaller of base and minimum is reported, and both overflow
            // flags are set regardless of the actual width.
            return new TextFitResult { FontSizePt = Math.Min(region.BaseFontPt, region.MinFontPt), LineCount = 1,
                OverflowBefore = true, OverflowAfter = true };
        }

        // 多行：取能在可用行数内放下的最大字号。
        foreach (var size in ShrinkLadder(region.BaseFontPt, region.MinFontPt))
        {
            // At each step, wrap lines and capacity are both recomputed, because line height also
            // shrinks with the size.
            int lines = GreedyWrapLineCount(t, availW, region, size, metrics);
            int cap = MaxLineCapacity(region, metrics, size);
            if (lines <= cap) return new TextFitResult { FontSizePt = size, LineCount = lines };
        }

        // If no size on the ladder fits, the text is laid out at the minimum size, or at the base
        // size when that is smaller. OverflowAfter is set only when even that layout exceeds the
        // line capacity.
        double floorPt = Math.Min(region.BaseFontPt, region.MinFontPt);
        // Recomputed at the floor size so that OverflowAfter shows whether even the smallest
        // layout exceeds the capacity.
        int capMax = MaxLineCapacity(region, metrics, floorPt);
        int residLines = GreedyWrapLineCount(t, availW, region, floorPt, metrics);
        return new TextFitResult { FontSizePt = floorPt, LineCount = residLines,
            OverflowBefore = true, OverflowAfter = residLines > capMax };
    }

    /// <summary>
    /// With a known height, capacity is height in pt ÷ line height, truncated. Example: 600 twips =
    /// 30pt; with 12.075pt lines that is 2.48, so 2 lines. The result is never below 1, and the
    /// same holds for DefaultMaxLines.
    /// </summary>
    private static int MaxLineCapacity(TextFitRegion region, IFontMetrics metrics, double sizePt)
    {
        if (region.AvailableHeightTwips > 0)
        {
            double lineH = metrics.LineHeightPt(region.FontFamily, sizePt, region.Bold);
            int cap = (int)(region.AvailableHeightTwips / 20.0 / lineH);
            return Math.Max(1, cap);
        }
        return Math.Max(1, region.DefaultMaxLines);
    }

    /// <summary>
    /// Measures each character on its own, so word boundaries and kerning are ignored. A line
    /// breaks before a character that would pass 98% of the width. The cur &gt; 0 guard always
    /// places a line's first character, even when it is wider than the line. Example: 20pt width
    /// with 10pt characters puts "abc" on 3 lines.
    /// </summary>
    private static int GreedyWrapLineCount(string text, double availWidthPt, TextFitRegion region, double sizePt, IFontMetrics metrics)
    {
        int lines = 1; double cur = 0;
        // \r\n is collapsed first so it counts as one break; a lone \r or \n each add a line.
        foreach (char ch in text.Replace("\r\n", "\n"))
        {
            if (ch == '\n' || ch == '\r') { lines++; cur = 0; continue; }
            double w = metrics.MeasureWidthPt(ch.ToString(), region.FontFamily, sizePt, region.Bold);
            if (cur + w > availWidthPt * 0.98 && cur > 0) { lines++; cur = w; }
            else cur += w;
        }
        return lines;
    }

    /// <summary>
    /// 除换行外的控制字符（Tab、\x07 单元格结束、\v、\f 等）一律按空格测量；\r、\n 保留为换行。
    /// </summary>
    private static string NormalizeForMeasure(string text)
    {
        // Swaps non-newline control characters for spaces and keeps the length, so both measurers
        // give them a space's width instead of zero or a GDI+ glyph.
        var sb = new StringBuilder(text.Length);
        foreach (char ch in text)
        {
            if (char.IsControl(ch) && ch != '\r' && ch != '\n') sb.Append(' ');
            else sb.Append(ch);
        }
        return sb.ToString();
    }

    // ───────────────────── OOXML 几何测量 ─────────────────────

    /// <summary>
    /// 从 DocumentFormat.OpenXml 表格对象自动测量区域几何。任何属性缺失都走保守默认值
    /// （左右边距缺省 108 twips，上下边距缺省 0），绝不因缺属性而崩溃。
    /// </summary>
    public static TextFitRegion MeasureRegion(Table table, TableRow row, TableCell cell,
        double baseFontPt, string fontFamily, bool bold, bool singleLine,
        double minFontPt = 9.0, int defaultMaxLines = 4)
    {
        var region = new TextFitRegion
        {
            BaseFontPt = baseFontPt > 0 ? baseFontPt : 10.5,
            FontFamily = string.IsNullOrWhiteSpace(fontFamily) ? "Microsoft YaHei" : fontFamily,
            Bold = bold,
            SingleLine = singleLine,
            MinFontPt = minFontPt,
            DefaultMaxLines = defaultMaxLines,
        };

        // ① 单元格宽：优先 tblGrid 列宽（≈实际版式）；失败降级 tcW.Width；最后兜底 1440 twips。
        long cellWidthTw = 0;
        // Width values that are not numbers or not positive become 0 but keep their position, so
        // gridSpan indexing stays aligned.
        var gridCols = table.Descendants<TableGrid>().FirstOrDefault()?.Elements<GridColumn>()
            .Select(g => { long.TryParse(g.Width?.Value, out var x); return x > 0 ? x : 0; }).ToList();
        if (gridCols is { Count: > 0 })
        {
            int span = cell.TableCellProperties?.GridSpan?.Val?.Value ?? 1;
            // The start column is the sum of the gridSpans of earlier cells in the row. Example:
            // cells spanning 1 and 2 put the third cell at index 3.
            int idx = 0;
            foreach (var c in row.Elements<TableCell>())
            {
                if (c == cell) break;
                idx += c.TableCellProperties?.GridSpan?.Val?.Value ?? 1;
            }
            long sum = 0;
            // The sum stops at the grid's end if a span runs past the last column.
            for (int i = idx; i < idx + span && i < gridCols.Count; i++) sum += gridCols[i];
            if (sum > 0) cellWidthTw = sum;
        }
        if (cellWidthTw <= 0)
        {
            var wText = cell.TableCellProperties?.TableCellWidth?.Width?.Value;
            cellWidthTw = (wText != null && long.TryParse(wText, out var w) && w > 0) ? w : 0;
        }
        if (cellWidthTw <= 0) cellWidthTw = 1440;

        // ② 左右 tcMar（无声明 → Word 默认 108 twips；有声明 0 不误杀）。
        var mar = cell.TableCellProperties?.TableCellMargin;
        var padLText = mar?.LeftMargin?.Width?.Value;
        // Only a missing or unparsable margin falls back to 108; a declared 0 is kept.
        long padL = padLText != null && long.TryParse(padLText, out var pl) ? pl : DefaultCellMarginTwips;
        var padRText = mar?.RightMargin?.Width?.Value;
        long padR = padRText != null && long.TryParse(padRText, out var pr) ? pr : DefaultCellMarginTwips;

        // ②-b 纵向 top/bottom 内边距（无声明 → 0），用于从行高中扣除。
        var padTText = mar?.TopMargin?.Width?.Value;
        long cellMarT = padTText != null && long.TryParse(padTText, out var pt) ? pt : 0;
        var padBText = mar?.BottomMargin?.Width?.Value;
        long cellMarB = padBText != null && long.TryParse(padBText, out var pb) ? pb : 0;

        // ③ 段落已有左/右缩进 → 这个缩进区也不是"正文可写区域"。
        var pPr = cell.Elements<Paragraph>().FirstOrDefault()?.ParagraphProperties;
        long indL = 0, indR = 0;
        var iLeftText = pPr?.Indentation?.Left?.Value;
        if (iLeftText != null && double.TryParse(iLeftText, out var iLeftTw)) indL = (long)Math.Round(iLeftTw);   // 缩进值单位即 twips
        var iRightText = pPr?.Indentation?.Right?.Value;
        if (iRightText != null && double.TryParse(iRightText, out var iRightTw)) indR = (long)Math.Round(iRightTw);

        // Example: 2000 − 108 − 108 = 1784 twips. The result is floored at 120 twips (6pt).
        region.AvailableWidthTwips = Math.Max(120, cellWidthTw - padL - padR - indL - indR);

        // ④ 可用高度 = 行高声明值 − 上下内边距；无行高声明时为 0（按默认行数限行）。
        var rh = row.TableRowProperties?.GetFirstChild<TableRowHeight>();
        // The row-height rule is not read, so the declared value is treated as the height whatever
        // its rule.
        var atLeastText = rh?.Val?.Value.ToString();    // twips 字面值
        if (!string.IsNullOrEmpty(atLeastText) && long.TryParse(atLeastText, out var astlDxa) && astlDxa > 0)
        {
            // Subtracts the top and bottom margins and clamps at 0. A 0 result makes
            // MaxLineCapacity use DefaultMaxLines.
            region.AvailableHeightTwips = Math.Max(0, astlDxa - cellMarT - cellMarB);
        }
        else region.AvailableHeightTwips = 0;
        return region;
    }

    // ───────────────────── 字重/字号继承 ─────────────────────

    /// <summary>
    /// 从单元格现有的第一个 Run 继承字体族/字号/加粗。w:sz 以半点存储，除 2 即为 pt；
    /// 显式传入的正数 fontSizeHint 优先。
    /// </summary>
    public static (string fontFamily, double fontSizePt, bool bold) InheritFont(TableCell cell, double? fontSizeHint = null)
    {
        // Reads the first run anywhere inside the cell, including nested content.
        var rPr = cell.Descendants<Run>().FirstOrDefault()?.RunProperties;
        string family = "Microsoft YaHei";
        double size = fontSizeHint ?? 10.5;
        bool bold = false;

        if (rPr != null)
        {
            var ascii = rPr.RunFonts?.Ascii?.Value;
            // The ASCII font wins over the East Asian one; an empty name counts as missing.
            if (ascii != null && ascii.Length > 0) family = ascii;
            else if (rPr.RunFonts?.EastAsia?.Value is { } ea && ea.Length > 0) family = ea;

            // w:sz is in half points, so "21" becomes 10.5pt. A positive hint always overrides it.
            // A non-positive hint with no run properties is returned as it is.
            if (!fontSizeHint.HasValue || fontSizeHint.Value <= 0)
                if (rPr.FontSize?.Val?.Value is { } szText && double.TryParse(szText, out var szPt)) size = szPt / 2.0;
            if (fontSizeHint.HasValue && fontSizeHint.Value > 0) size = fontSizeHint.Value;

            // A bold element with no val means bold; an explicit false val means not bold.
            bold = rPr.Bold != null && (rPr.Bold.Val?.Value ?? true);
        }
        return (family, size, bold);
    }

    /// <summary>
    /// 最小字号：单行字段 8.5pt，其余按默认最小字号。
    /// </summary>
    public static double MinFontPtFor(FillItem item)
    {
        // Single-line fields may shrink to 8.5pt; all others stop at 9pt.
        if (!IsSingleLineField(item)) return DefaultMinFontPt;
        return 8.5;
    }

    /// <summary>是否属于"必须单行"的语义字段（禁止换行/密封线区域/特定语义角色/证件类值规则命中等）。</summary>
    public static bool IsSingleLineField(FillItem item)
    {
        // The flag, region and role checks come first, so the value regexes run only when none of
        // them applies.
        if (item.NoWrap) return true;
        if (item.RegionType == DocxRegionType.SealLineArea) return true;
        if (item.SemanticRole is SemanticRoleKind.Id or SemanticRoleKind.Name or SemanticRoleKind.Seat or SemanticRoleKind.StudentName) return true;

        string value = item.EffectiveValue ?? "";
        if (value.Length == 0) return false;
        // The regexes are tested on the trimmed value, so surrounding spaces do not stop a match.
        string trimmed = value.Trim();
        // 身份证 / 手机 / 邮箱 / 邮编 / 纯数字 ID 样强规则命中 → 必须单行（由下方正则识别）
        if (IdLike.IsMatch(trimmed) || PhoneLike.IsMatch(trimmed) || EmailLike.IsMatch(trimmed) || PostcodeLike.IsMatch(trimmed))
            return true;
        return false;
    }

    // ───────────────────── 内部状态 / 辅助 ─────────────────────

    private const double DefaultMinFontPt = 9.0;

    /// <summary>
    /// Matches 8 to 20 characters made only of digits and X or x.
    /// </summary>
    private static readonly Regex IdLike = new(@"^[0-9Xx]{8,20}$",
        RegexOptions.Compiled);
    /// <summary>
    /// Matches 11 digits starting with 1 and then 3 to 9. An optional +86 or 86 prefix may come
    /// before them, followed by an optional hyphen or space.
    /// </summary>
    private static readonly Regex PhoneLike = new(@"^(\+?86[- ]?)?1[3-9]\d{9}$",
        RegexOptions.Compiled);
    /// <summary>
    /// Requires exactly one @, no whitespace, and a dot with text on both sides after the @.
    /// </summary>
    private static readonly Regex EmailLike = new(@"^[^@\s]+@[^@\s]+\.[^@\s]+$",
        RegexOptions.Compiled);
    /// <summary>
    /// Matches exactly six digits, which IdLike's eight-character minimum would not.
    /// </summary>
    private static readonly Regex PostcodeLike = new(@"^\d{6}$",
        RegexOptions.Compiled);
}
