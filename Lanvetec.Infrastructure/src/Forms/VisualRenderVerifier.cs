/*
 * Checks whether each planned value in a filled Word document actually shows up, and in the right
 * place, once the document is rendered to PDF. The public overload with a render function first
 * reads the .docx package to count values present in its text and to take the page size. It then
 * calls the renderer and hands the PDF to VerifyPdf. VerifyPdf rebuilds each page's text in
 * reading order from PdfPig letters, finds the expected string, and compares the nearest hit's
 * bounding box with the input box scaled from preview pixels to points. The convenience overload
 * renders next to the output file and deletes that PDF afterwards.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Lanvetec.Core.Models;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace Lanvetec.Infrastructure.Forms;

/// <summary>
/// 视觉渲染验证 —— 回答"填入的内容能不能在表格上正常看到"。
///
/// 方法：把填好的文档渲染成 PDF（与预览同一引擎），然后
///   1) 取出 PDF 的文字层及其逐字坐标；
///   2) 对每个写入点，在渲染页的文字流里找期望值；
///   3) 找到后，看期望值那段文字的坐标是否落在目标输入框区域内
///      （允许一定外扩 ——单行输入框文字本来就压着格子线）。
///
/// 这样既验证了"确实画出来了"，也验证了"画在正确的格子里"。
/// 找不到 = 该实例是保存链路的假绿灯，必须显式报红。
/// </summary>
public static partial class VisualRenderVerifier
{
    private const double PtPerEmu = 1d / 12700d; // 1pt = 12700 EMU

    /// <summary>
    /// Renders through OfficePdfExporter into a sibling file: for an output of "dir/form.docx" the
    /// PDF goes to "dir/form.verify.pdf", or the temp folder when the path has no directory.
    /// </summary>
    public static VisualRenderVerification Verify(FillPlan plan, string outputPath)
    {
        var pdfPath = Path.Combine(
            Path.GetDirectoryName(outputPath) ?? Path.GetTempPath(),
            Path.GetFileNameWithoutExtension(outputPath) + ".verify.pdf");

        try
        {
            return Verify(plan, outputPath, docxPath =>
                OfficePdfExporter.Export(docxPath, pdfPath, 120));
        }
        finally
        {
            // The PDF is removed whether verification succeeded or threw; a failed delete is
            // ignored so it cannot hide the verification result.
            try { if (File.Exists(pdfPath)) File.Delete(pdfPath); } catch { }
        }
    }

    /// <summary>
    /// 用给定的渲染函数（docx 路径 → PDF 路径，渲染不了返回 null）验证：先数写入包里的值，
    /// 再在渲染 PDF 上看可见与位置。只核对有视觉输入框、且有值要写的条目。
    /// </summary>
    public static VisualRenderVerification Verify(FillPlan plan, string outputPath, Func<string, string?> renderPdf)
    {
        var result = new VisualRenderVerification();
        // Only items that have a non-blank value and a visual input box are collected; blank
        // values are dropped without being counted, while items without a box add to
        // SkippedByDesign.
        var planned = new List<(FillItem FI, string Expected, int PageIndex)>();
        foreach (var fi in plan.Items)
        {
            var expected = fi.EffectiveValue;
            if (string.IsNullOrWhiteSpace(expected)) continue;
            if (fi.VisualRegion?.InputBox is null) { result.SkippedByDesign++; continue; }
            planned.Add((fi, expected, fi.VisualRegion.PageIndex));
        }
        result.Planned = planned.Count;

        // 页面尺寸取首个分节的 PageSize（twip → EMU），缺省按 A4。
        double pageWEmu = 11906 * 635d, pageHEmu = 16838 * 635d;
        try
        {
            using var doc = WordprocessingDocument.Open(outputPath, false);
            var body = doc.MainDocumentPart?.Document?.Body;
            var packageText = Normalize(body?.InnerText ?? "");
            // Both sides are normalized to half-width with all whitespace removed, so a value
            // split across runs or spaced differently still counts as present in the package.
            result.PackagePresent = planned.Count(p => packageText.Contains(Normalize(p.Expected), StringComparison.Ordinal));
            var size = body?.Descendants<DocumentFormat.OpenXml.Wordprocessing.PageSize>().FirstOrDefault();
            // Only the first PageSize element in the body is used, and only when both width and
            // height are set; otherwise the A4 default stays.
            if (size?.Width?.Value is uint w && size.Height?.Value is uint h) { pageWEmu = w * 635d; pageHEmu = h * 635d; }
        }
        catch (Exception ex)
        {
            // A package that cannot be opened is only noted; PackagePresent stays 0 and rendering
            // is still attempted.
            result.Details.Add("无法读取生成文件：" + ex.Message);
        }

        var pdfPath = renderPdf(outputPath);
        if (string.IsNullOrEmpty(pdfPath) || !File.Exists(pdfPath))
        {
            result.RendererNote = "渲染器未生成 PDF";
            // Without a PDF, every planned item not found in the package text counts as
            // mismatched; items found there are not counted as mismatched.
            result.Mismatched = result.Planned - result.PackagePresent;
            return result;
        }
        result.RendererAvailable = true;
        result.PdfPath = pdfPath;
        VerifyPdf(result, plan, planned, pdfPath, pageWEmu, pageHEmu);
        // Anything planned that did not reach PositionMatch counts as mismatched, including
        // missing pages, pages without text, text not found and misplaced text.
        result.Mismatched = result.Planned - result.PositionMatch;
        return result;
    }

    /// <summary>纯实现：给定渲染 PDF 的路径。</summary>
    private static void VerifyPdf(VisualRenderVerification result, FillPlan plan,
        List<(FillItem FI, string Expected, int PageIndex)> planned,
        string pdfPath, double pageWEmu, double pageHEmu)
    {
        using var doc = PdfDocument.Open(pdfPath);

        foreach (var (fi, expected, pageIndex) in planned)
        {
            // PageIndex is zero-based while PdfPig page numbers start at 1, hence the +1 here and
            // in GetPage.
            if (pageIndex + 1 > doc.NumberOfPages)
            {
                result.Details.Add($"{fi.Label}：第 {pageIndex + 1} 页在渲染 PDF 中不存在");
                continue;
            }

            var page = doc.GetPage(pageIndex + 1);
            var letters = page.Letters.ToList();
            if (letters.Count == 0)
            {
                // 整页无文字层：矢量化转换会走到这里。
                // 这种情况下"渲染可见"无法用文字判定 ——由调用方另行处理。
                result.Details.Add($"{fi.Label}：渲染 PDF 第 {pageIndex + 1} 页没有文字层");
                continue;
            }

            // 逐字坐标：PdfPig 的 Y 从底部算起，与页面顶部对齐的布局矩形不能直接比。
            // 这里统一换算成"距页面顶部"的坐标。
            double pageH = page.Height;
            // Letters are ordered by distance from the top, rounded to 0.1 pt so glyphs on one
            // line group together, then left to right. The index of a character in the
            // concatenated text is then its index in this list, which is how hit offsets map back
            // to boxes.
            var byX = letters
                .Select(l => new { L = l, Box = LetterBox(l, pageH) })
                .Where(b => !string.IsNullOrWhiteSpace(b.L.Value))
                .OrderBy(b => Math.Round(pageH - b.L.Location.Y, 1))
                .ThenBy(b => b.L.Location.X)
                .ToList();

            // 页面文字流与逐字框必须一一对应。
            var text = Normalize(string.Concat(byX.Select(b => b.L.Value)));
            var expect = Normalize(expected);
            if (expect.Length == 0)
            {
                result.Details.Add($"{fi.Label}：期望值为空");
                continue;
            }

            // Overlapping occurrences are all returned, and each becomes a candidate for the
            // closest match below.
            var hits = FindOccurrences(text, expect);
            if (hits.Count == 0)
            {
                result.Details.Add(
                    $"{fi.Label}：渲染 PDF 中未看到「{Truncate(expected)}」");
                continue;
            }
            // RenderVisible counts a value once it appears anywhere on the page, before position
            // is checked.
            result.RenderVisible++;

            // 目标输入框（预览 px）→ PDF pt。两者共用同一渲染器/同一页面尺寸。
            var target = fi.VisualRegion.InputBox;
            // Preview page sizes are matched by the same zero-based PageIndex as the fill item.
            var vp = plan.Visual.Pages.FirstOrDefault(p => p.PageIndex == pageIndex);
            if (vp == null)
            {
                result.Details.Add($"{fi.Label}：无对应视觉页面尺寸信息");
                continue;
            }

            // 页面尺寸单位统一后再换算：预览像素 → PDF 点（渲染 DPI 一致，保持比例）。
            double pxToPtX = page.Width / (vp.WidthPx > 0 ? vp.WidthPx : 1);
            double pxToPtY = page.Height / (vp.HeightPx > 0 ? vp.HeightPx : 1);
            double tx = target.X * pxToPtX;
            double ty = target.Y * pxToPtY;
            double tw = target.W * pxToPtX;
            double th = target.H * pxToPtY;

            // 命中段落中，最接近目标框中心的那一段
            (double Lx, double Rx, double Ty, double By)? best = null;
            double bestDist = double.MaxValue;
            // Each hit's union box is compared by Manhattan distance between its center and the
            // target center; the smallest wins, ties keep the earlier hit.
            foreach (var (start, len) in hits)
            {
                var boxes = byX.Skip(start).Take(len).ToList();
                double l = boxes.Min(b => b.Box.l);
                double r = boxes.Max(b => b.Box.r);
                double t = boxes.Min(b => b.Box.t);
                double b2 = boxes.Max(b => b.Box.b);
                double cx = (l + r) / 2, cy = (t + b2) / 2;
                double tcx = tx + tw / 2, tcy = ty + th / 2;
                double d = Math.Abs(cx - tcx) + Math.Abs(cy - tcy);
                if (d < bestDist)
                {
                    bestDist = d;
                    best = (l, r, t, b2);
                }
            }

            // best is always set here because hits is non-empty and every distance is below
            // double.MaxValue.
            var (L, R, T, B) = best!.Value;
            double textW = R - L, textH = B - T;

            // 归一化：允许的"外扩"范围 —— 单行输入框文字压在格子线正中，
            // 文字高度约等于输入框高度，外扩一个字高左右合理。
            double allowX = Math.Max(8, (tw + textW) / 2 + 8);
            // The center distance allowed is half the summed sizes plus a margin, i.e. the text
            // box may reach up to 8 pt horizontally or 6 pt vertically past the target edge.
            // Example: target width 100 pt, text width 40 pt gives allowX 78 pt.
            double allowY = Math.Max(6, (th + textH) / 2 + 6);

            double cx2 = (L + R) / 2, cy2 = (T + B) / 2;
            double tcx2 = tx + tw / 2, tcy2 = ty + th / 2;

            if (Math.Abs(cx2 - tcx2) <= allowX && Math.Abs(cy2 - tcy2) <= allowY)
            {
                result.PositionMatch++;
            }
            else
            {
                result.Details.Add(
                    $"{fi.Label}：文字可见但位置偏差（目标区域中心 {tcx2:F0},{tcy2:F0}pt，实际文字中心 {cx2:F0},{cy2:F0}pt）");
            }
        }
    }

    /// <summary>字符在"距页面顶部"坐标系下的外接框（左,右,上,下）。</summary>
    private static (double l, double r, double t, double b) LetterBox(Letter l, double pageHeight)
    {
        // GlyphRectangle 在 PdfPig 里是 PdfRectangle（Y 从底部算起），与 Location 同一坐标系。
        // 换算成"距页面顶部"：top = pageHeight - y，bottom = pageHeight - y0。
        if (RectValid(l))
        {
            // The two values are ordered with Min/Max below, so the box is correct whichever way
            // round the rectangle is stored.
            double a = pageHeight - l.GlyphRectangle.Top;
            double b = pageHeight - l.GlyphRectangle.Bottom;
            return (l.GlyphRectangle.Left, l.GlyphRectangle.Right, Math.Min(a, b), Math.Max(a, b));
        }
        // 没有 glyph 框时退化：用基线 + 字宽估算（至少保证左侧大致位置正确）。
        double left = l.Location.X;
        // Without a glyph rectangle the width falls back to 0.6 × font size, and the box spans one
        // font size above the baseline.
        double w = l.Width > 0 ? l.Width : l.FontSize * 0.6;
        double baselineTop = pageHeight - l.Location.Y;
        return (left, left + w, baselineTop - l.FontSize, baselineTop);
    }

    /// <summary>
    /// A rectangle counts as valid when either its width or its height is positive.
    /// </summary>
    private static bool RectValid(Letter l) => l.GlyphRectangle.Width > 0 || l.GlyphRectangle.Height > 0;

    /// <summary>在文本中找所有子串位置（起始下标, 长度）。</summary>
    private static List<(int start, int len)> FindOccurrences(string text, string needle)
    {
        var list = new List<(int, int)>();
        int i = 0;
        // The loop bound keeps the start index inside the string, and stepping one past each hit
        // lets overlapping matches be found, e.g. "aa" in "aaa" yields starts 0 and 1.
        while (i <= text.Length - needle.Length)
        {
            int hit = text.IndexOf(needle, i, StringComparison.Ordinal);
            if (hit < 0) break;
            list.Add((hit, needle.Length));
            i = hit + 1;
        }
        return list;
    }

    /// <summary>
    /// Null becomes empty; full-width characters are folded to half-width and all whitespace is
    /// removed, so package text, rendered text and expected values compare on the same form.
    /// </summary>
    private static string Normalize(string s)
        => new string(ValueNormalizer.ToHalfWidth(s ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray());

    /// <summary>
    /// Caps messages at 40 characters plus an ellipsis.
    /// </summary>
    private static string Truncate(string s) =>
        s.Length > 40 ? s[..40] + "…" : s;
}
