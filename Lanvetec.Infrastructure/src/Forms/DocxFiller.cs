/*
 * Fills a copy of a Word .docx form with FillItem values and writes the result to an output path.
 * Fill walks the body's top-level paragraphs and tables in order and routes each item by its
 * Location string: "P:n" items rewrite paragraph text, and "TBL:t:r:c[:kind]" items go to a cell
 * writer. Before a kind is written, items spanning several cells first have those cells merged.
 * The text writers size their value through ApplyFit, may grow the row, and log the outcome in
 * _fitReport, which each Fill call clears first.
 */
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Lanvetec.Core.Models;
using Lanvetec.Core.Services;

namespace Lanvetec.Infrastructure.Forms;

/// <summary>
/// .docx 正文回填器
/// 回填模型决策引擎产出的 FillItem 列表：
///   - 文书段：占位符替换（CoverTitle / Signature 等专用项），或 "标签：值" 续写
///   - 表格空白格：写值 / 插图片 / 勾选框（复选 ☑，前缀志愿序号）
///   - 合并区域：以 hMerge 并成一格，值写在第一格
/// 写值后按区域实测字号自动桥接（见 PostWriteTextFit）：短值放大填满、
/// 放不下就缩小。
/// </summary>
public sealed class DocxFiller : IFormFiller, ITextFitReportingFiller
{
    /// <summary>
    /// Holds one entry per text-fitted table value from the latest Fill; paragraph, image and
    /// checkbox items add nothing here.
    /// </summary>
    private readonly List<TextFitEntry> _fitReport = new();

    /// <summary>
    /// Exposes the live list rather than a copy, so its contents change when Fill runs again.
    /// </summary>
    public IReadOnlyList<TextFitEntry> LastFitReport => _fitReport;

    /// <summary>本次回填中被处理的合并区域数量（供结果报告诚实计数）</summary>
    public int LastMergedRegions { get; private set; }

    /// <summary>
    /// Exact, case-sensitive comparison: ".DOCX" or "docx" returns false.
    /// </summary>
    public bool CanFill(string extension) => extension == ".docx";

    public string Fill(string sourcePath, string outputPath, IReadOnlyList<FillItem> items)
    {
        // Reset per call so the fit report and merge count describe only this fill.
        _fitReport.Clear();
        LastMergedRegions = 0;
        // All edits go to a snapshot copy, so the source file is never opened for writing.
        var temp = FileSnapshot.CreateSnapshotFile(sourcePath, ".docx");
        try
        {
            // The output file is produced only after this document is saved and closed; a throw
            // anywhere skips the copy but still deletes the snapshot.
            using (var wd = WordprocessingDocument.Open(temp, true))
            {
                var body = wd.MainDocumentPart?.Document?.Body
                           ?? throw new InvalidOperationException("文档结构无效");

                // Counters count only direct children of the body, so paragraphs inside tables do
                // not advance paraIdx and nested tables do not advance tableIdx.
                var paraIdx = 0;
                var tableIdx = 0;

                // Iterates over a list copy of the body's children.
                foreach (var el in body.ChildElements.ToList())
                {
                    if (el is Paragraph p)
                    {
                        // ---- 段落回填 ----
                        foreach (var item in items.Where(i => i.Location == $"P:{paraIdx}").ToList())
                        {
                            if (item.NeedsManualConfirm) continue; // 疑似高风险：留给人工确认，引擎不落值
                            // A user-supplied value overrides the engine value; null or empty
                            // skips the item, leaving the paragraph untouched.
                            var value = item.UserValue ?? item.Value;
                            if (string.IsNullOrEmpty(value)) continue;

                            // Several items may target one paragraph; each rewrite reads the
                            // current InnerText, so later items see earlier replacements.
                            if (item.IsPlaceholder && item.Token != null)
                            {
                                // 占位符替换（封面标题、申请人签字等专用项）
                                var oldText = p.InnerText;
                                // Replaces every occurrence of the token; if the token is absent
                                // the paragraph is left as it is.
                                if (oldText.Contains(item.Token))
                                    SetParagraphText(p, oldText.Replace(item.Token, value));
                            }
                            else
                            {
                                // "标签：值" 续写（标签来自去尾下划线的结构性文本）
                                var original = (item.Token ?? p.InnerText).TrimEnd('_', ' ', '\u3000');
                                // A label already ending in a full-width or ASCII colon gets no
                                // second colon.
                                var suffix = original.EndsWith("：") || original.EndsWith(":") ? "" : "：";
                                SetParagraphText(p, $"{original}{suffix}{value}");
                            }
                        }
                        // Advances even when no item matched, keeping indexes aligned with body
                        // order.
                        paraIdx++;
                    }
                    else if (el is Table table)
                    {
                        // ---- 表格回填 ----
                        foreach (var item in items.Where(i =>
                                     i.Location != null && i.Location.StartsWith($"TBL:{tableIdx}:")).ToList())
                        {
                            if (item.NeedsManualConfirm) continue; // 保留原占位符，人工确认后再回填
                            // Expected form "TBL:table:row:cell[:kind]", e.g. "TBL:2:3:1:AFTER" is
                            // table 2, row 3, element cell 1, kind AFTER; the trailing colon in
                            // the prefix filter keeps "TBL:1:" from matching "TBL:10:".
                            var parts = item.Location!.Split(':');
                            if (parts.Length < 4) continue;
                            // Malformed or out-of-range indexes skip the item silently instead of
                            // throwing.
                            if (!int.TryParse(parts[2], out var r) || !int.TryParse(parts[3], out var c)) continue;
                            // Row and cell indexes count XML elements, so a cell spanning several
                            // grid columns still counts as one.
                            var row = table.Elements<TableRow>().ElementAtOrDefault(r);
                            var cell = row != null
                                ? row.Elements<TableCell>().ElementAtOrDefault(c)
                                : null;
                            if (cell == null) continue;

                            // 整块合并区域：用 hMerge 把各格串成一格，值留在第一格上
                            if (item.MergeRegionElementIndexes.Count > 1)
                            {
                                // Counted per item whose index list has more than one entry, even
                                // when MergeRegionCells finds no other cells and returns early.
                                MergeRegionCells(table, row!, cell, item.MergeRegionElementIndexes);
                                LastMergedRegions++;
                            }

                            // No fifth segment, or an unknown one, falls to the default
                            // single-value writer.
                            var kind = parts.Length >= 5 ? parts[4] : null;
                            switch (kind)
                            {
                                case "MULTI":
                                    // 自由文本行：首段保留，逐行续在其后
                                    var freeVal = item.UserValue ?? item.Value;
                                    if (!string.IsNullOrEmpty(freeVal))
                                        WriteFreeTextCell(table, row!, cell, freeVal, item);
                                    break;
                                case "AFTER":
                                    var afterVal = item.UserValue ?? item.Value;
                                    if (!string.IsNullOrEmpty(afterVal))
                                        AppendToCell(table, row!, cell, afterVal, item);
                                    break;
                                case "BEFORE":
                                    var beforeVal = item.UserValue ?? item.Value;
                                    if (!string.IsNullOrEmpty(beforeVal))
                                        PrependToCell(table, row!, cell, beforeVal + " ", item);
                                    break;
                                case "IMG":
                                    // A photo temp path takes priority over user and engine
                                    // values; a missing file skips the item without error.
                                    var imgPath = item.PhotoTempPath ?? item.UserValue ?? item.Value;
                                    if (!string.IsNullOrEmpty(imgPath) && File.Exists(imgPath))
                                        InsertImageInCell(wd, cell, imgPath);
                                    break;
                                case "SYM":
                                    var symVal = item.UserValue ?? item.Value;
                                    if (!string.IsNullOrEmpty(symVal))
                                        WriteCheckboxCell(cell, symVal, item.Options);
                                    break;
                                default:
                                    var text = item.UserValue ?? item.Value;
                                    if (!string.IsNullOrEmpty(text))
                                        SetCellText(table, row!, cell, text, item);
                                    break;
                            }
                        }
                        tableIdx++;
                    }
                }

                // Saved inside the using block so the package is written and closed before the
                // copy below reads the snapshot.
                wd.Save();
            }
            // Overwrites any existing file at outputPath.
            File.Copy(temp, outputPath, true);
        }
        finally
        {
            // Runs on success and failure alike.
            FileSnapshot.DeleteSnapshot(temp);
        }

        return outputPath;
    }

    /// <summary>
    /// 整块合并区域：第一格（anchor）hMerge restart、其余格 hMerge continue；
    /// 第一格的 tcW 取各格宽度之和，其余格去掉 tcW 和永远不会被渲染的死段落。
    /// </summary>
    private static void MergeRegionCells(Table table, TableRow row, TableCell anchor, List<int> elementIndexes)
    {
        // Indexes refer to the row's cell elements; out-of-range indexes yield null and are
        // dropped, as is the anchor itself.
        var cells = row.Elements<TableCell>().ToList();
        var group = elementIndexes.Select(i => cells.ElementAtOrDefault(i))
                                  .Where(c => c != null && !ReferenceEquals(c, anchor))
                                  .ToList()!;
        if (group.Count == 0) return;

        // Example: widths 1000, 1500 and 2000 give an anchor width of 4500 twips (dxa); cells with
        // missing, unparsable or non-positive widths add nothing.
        long totalTwips = 0;
        var inGroup = new List<TableCell> { anchor }.Concat(group).ToList();
        foreach (var gc in inGroup)
        {
            if (gc.TableCellProperties?.TableCellWidth?.Width?.Value is { } wv
                && long.TryParse(wv, out var v) && v > 0)
                totalTwips += v;
        }

        // 第一格：hMerge-restart，宽度为合并后的总宽
        var anchorProps = anchor.TableCellProperties ?? anchor.PrependChild(new TableCellProperties());
        // Existing hMerge elements are removed before setting, so a cell never carries two.
        anchorProps.RemoveAllChildren<HorizontalMerge>();
        anchorProps.HorizontalMerge = new HorizontalMerge { Val = MergedCellValues.Restart };
        if (totalTwips > 0)
            anchorProps.TableCellWidth = new TableCellWidth
            {
                Type = TableWidthUnitValues.Dxa,
                Width = totalTwips.ToString(),
            };

        // 其余格：hMerge-continue，丢掉那段永远不会被渲染的死段落（含 sectPr 的段落保留）
        foreach (var c in group)
        {
            // Paragraphs holding section properties are kept because removing them would drop a
            // section break.
            foreach (var p in c.Elements<Paragraph>().ToList())
            {
                if (p.ParagraphProperties?.GetFirstChild<SectionProperties>() == null)
                    p.Remove();
            }
            var props = c.TableCellProperties ?? c.PrependChild(new TableCellProperties());
            props.RemoveAllChildren<HorizontalMerge>();
            props.HorizontalMerge = new HorizontalMerge { Val = MergedCellValues.Continue };
            // Only the anchor keeps a width, since it now carries the combined total.
            props.RemoveAllChildren<TableCellWidth>();
        }
    }

    /// <summary>
    /// 表格空白格回填：写值后按区域实测字号自动桥接（PostWriteTextFit）——
    /// 短值放大填满、放不下就缩小
    /// </summary>
    private void SetCellText(Table table, TableRow row, TableCell cell, string text, FillItem item)
    {
        // 取首段作为值段；余下段落不再承载任何含义（含占位符）—— 全部移除
        var paras = cell.Elements<Paragraph>().ToList();
        // Reuses the first paragraph so its paragraph properties survive; an empty cell gets a
        // fresh paragraph.
        var p = paras.FirstOrDefault() ?? cell.AppendChild(new Paragraph());

        // Fitting runs before the text is written, measuring against the cell as it currently
        // stands.
        var (basePt, sizePt, lines, overflow) = ApplyFit(table, row, cell, text, item, singleLine: null);
        GrowRowIfNeeded(table, row, cell, sizePt, lines, item);

        // 单行字段：值不换行（w:noWrap）；字号变化、有字号提示或溢出时写入实测字号
        var singleLine = PostWriteTextFit.IsSingleLineField(item);
        // Tolerance of 0.01pt ignores rounding noise; e.g. base 10.5pt fitted to 9pt writes an
        // explicit 9pt, while an unchanged size with no hint and no overflow leaves the inherited
        // size.
        var isGrowValue = sizePt < basePt - 0.01 || (item.FontSizeHint is > 0) || overflow;
        SetParagraphText(p, text,
            fontSizeHint: null,
            noWrap: singleLine,
            explicitSizePt: isGrowValue ? sizePt : null);

        // Removed after writing so that p, the first paragraph, stays in place.
        foreach (var extra in paras.Skip(1))
            extra.Remove();

        RecordFit(item, basePt, sizePt, lines, overflow);
    }

    /// <summary>自由文本格：首段保留，其余段移除，值逐行追加为新段</summary>
    private void WriteFreeTextCell(Table table, TableRow row, TableCell cell, string text, FillItem item)
    {
        // The first paragraph's own content is kept; the value lines are added as new paragraphs
        // after it.
        var paras = cell.Elements<Paragraph>().ToList();
        var valuePara = paras.FirstOrDefault();
        // 只保留首段作为值段；余下段落不再承载任何含义（含占位符）—— 全部移除
        foreach (var extra in paras.Skip(1))
            extra.Remove();

        // 继承值段首 run 的 rPr（含 w:sz）作克隆模板
        var baseRPr = valuePara?.Elements<Run>().FirstOrDefault()?.RunProperties?.CloneNode(true)
                      as RunProperties;

        // Forced multi-line, regardless of what the item itself would say.
        var (basePt, sizePt, lines, overflow) = ApplyFit(table, row, cell, text, item, singleLine: false);
        GrowRowIfNeeded(table, row, cell, sizePt, lines, item);
        // Size is only written when it shrank or overflowed; otherwise the cloned first-run
        // properties, if any, are reused unchanged.
        if (sizePt < basePt - 0.01 || overflow)
        {
            baseRPr ??= new RunProperties();
            ApplySize(baseRPr, sizePt);
        }

        // Example: "a\r\n\r\n b" yields "a" and "b", two new paragraphs.
        var lineTexts = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries
                                                        | StringSplitOptions.TrimEntries);
        // A whitespace-only value splits to nothing, so a single empty trimmed line is written
        // instead.
        if (lineTexts.Length == 0) lineTexts = new[] { text.Trim() };
        foreach (var ln in lineTexts)
        {
            var np = new Paragraph();
            var nr = new Run();
            if (baseRPr != null) nr.Append(baseRPr.CloneNode(true));
            nr.Append(new Text(ln) { Space = SpaceProcessingModeValues.Preserve });
            np.Append(nr);
            cell.Append(np);
        }
        RecordFit(item, basePt, sizePt, lines, overflow);
    }

    /// <summary>右侧续写：在首段末尾续加一个 run，不动原有内容</summary>
    private void AppendToCell(Table table, TableRow row, TableCell cell, string text, FillItem item)
    {
        // The value goes after the cell's existing text in the first paragraph.
        var p = cell.Elements<Paragraph>().FirstOrDefault() ?? cell.AppendChild(new Paragraph());
        // Copies the last run's formatting so the value matches the text it follows.
        var rPr = p.Elements<Run>().LastOrDefault()?.RunProperties?.CloneNode(true) as RunProperties;

        // Passing the existing text lets the fit count width already taken in the cell.
        var (basePt, sizePt, lines, overflow) = ApplyFit(table, row, cell, text, item, singleLine: null,
                                                        existingText: p.InnerText);
        if (sizePt < basePt - 0.01 || overflow)
        {
            rPr ??= new RunProperties();
            ApplySize(rPr, sizePt);
        }

        var run = new Run();
        if (rPr != null) run.Append(rPr);
        run.Append(new Text(text) { Space = SpaceProcessingModeValues.Preserve });
        p.Append(run);
        RecordFit(item, basePt, sizePt, lines, overflow);
    }

    /// <summary>标签格值前置：值写在首段最前，原标签文字保留</summary>
    private void PrependToCell(Table table, TableRow row, TableCell cell, string text, FillItem item)
    {
        // The caller appends a space, so the value and the label are separated.
        var p = cell.Elements<Paragraph>().FirstOrDefault() ?? cell.AppendChild(new Paragraph());
        // Copies the first run's formatting because the value will sit in front of that run.
        var rPr = p.Elements<Run>().FirstOrDefault()?.RunProperties?.CloneNode(true) as RunProperties;

        var (basePt, sizePt, lines, overflow) = ApplyFit(table, row, cell, text, item, singleLine: null,
                                                        existingText: p.InnerText);
        if (sizePt < basePt - 0.01 || overflow)
        {
            rPr ??= new RunProperties();
            ApplySize(rPr, sizePt);
        }

        var run = new Run();
        if (rPr != null) run.Append(rPr);
        run.Append(new Text(text) { Space = SpaceProcessingModeValues.Preserve });
        // Inserted before the paragraph's first child, ahead of all existing runs.
        p.InsertBefore(run, p.FirstChild);
        RecordFit(item, basePt, sizePt, lines, overflow);
    }

    /// <summary>
    /// 实测桥接：按 item 给定的目标宽高或该格的实测区域构造 TextFitRegion，
    /// 交给 PostWriteTextFit.Fit 求字号、行数和是否溢出。
    /// </summary>
    private (double basePt, double sizePt, int lines, bool overflow) ApplyFit(
        Table table, TableRow row, TableCell cell, string text, FillItem item, bool? singleLine, string? existingText = null)
    {
        // Font family, base size and boldness come from the cell, with the item's size hint passed
        // along.
        var (family, basePt, bold) = PostWriteTextFit.InheritFont(cell, item.FontSizeHint);
        // A null argument defers to the item's own single-line classification.
        var sl = singleLine ?? PostWriteTextFit.IsSingleLineField(item);
        var minPt = PostWriteTextFit.MinFontPtFor(item);

        TextFitRegion region;
        // An engine-given width takes precedence over measuring the cell; for a growable
        // multi-line field it passes zero height and allows 8 lines, otherwise the target height
        // and 4 lines.
        if (item.TargetWidthTwips > 0)
        {
            // 引擎显式给定的目标宽度
            region = new TextFitRegion
            {
                AvailableWidthTwips = item.TargetWidthTwips,
                AvailableHeightTwips = item.AllowRowGrow && !sl ? 0 : item.TargetHeightTwips,
                DefaultMaxLines = item.AllowRowGrow && !sl ? 8 : 4,
                BaseFontPt = basePt, FontFamily = family, Bold = bold,
                SingleLine = sl, MinFontPt = minPt,
            };
        }
        else
        {
            // 否则按该格实测宽度构造区域
            region = PostWriteTextFit.MeasureRegion(table, row, cell, basePt, family, bold, sl, minPt);
        }

        // 格内已有文字：测其宽度，计入已占用宽度
        if (!string.IsNullOrEmpty(existingText))
        {
            // Converted from points to twips at 20 twips per point, e.g. 36pt becomes 720.
            var existingPt = PostWriteTextFit.ActiveMetrics.MeasureWidthPt(existingText, family, basePt, bold);
            region.ExistingWidthTwips = (long)(existingPt * 20d);
        }

        // Only the verdict's font size, line count and overflow flag are used by callers.
        var verdict = PostWriteTextFit.Fit(text, region);
        return (basePt, verdict.FontSizePt, verdict.LineCount, verdict.OverflowAfter);
    }

    /// <summary>把 rPr 设为指定实测字号（半点，向下取整）</summary>
    private static void ApplySize(RunProperties rPr, double sizePt)
    {
        // The value stored in w:sz counts half-points, so 19 means 9.5pt; complex-script size is
        // set to match.
        var half = PostWriteTextFit.ToHalfPointDown(sizePt).ToString();
        rPr.FontSize = new FontSize { Val = half };
        rPr.FontSizeComplexScript = new FontSizeComplexScript { Val = half };
    }

    /// <summary>
    /// allowRowGrow 的多行值：行高按 行数 × 行高 + 120 twips 增长，并设为固定行高，
    /// 避免文字溢出到相邻行。仅当引擎显式给出 item.TargetWidthTwips 时启用。
    /// </summary>
    private static void GrowRowIfNeeded(
        Table table, TableRow row, TableCell cell, double sizePt, int lineCount, FillItem item)
    {
        // Only for growable items with an engine target width and more than one line.
        if (!item.AllowRowGrow || item.TargetWidthTwips <= 0 || lineCount <= 1) return;
        var (family, _, bold) = PostWriteTextFit.InheritFont(cell, item.FontSizeHint);
        var lineHeightPt = PostWriteTextFit.ActiveMetrics.LineHeightPt(family, sizePt, bold);
        // Example: 3 lines at 15pt line height give 3 × 15 × 20 = 900 twips plus a 120-twip
        // margin, 1020.
        var neededTwips = (long)(lineCount * lineHeightPt * 20d) + 120L;
        var props = row.TableRowProperties;
        var rowH = props?.GetFirstChild<TableRowHeight>();
        // A missing or zero height counts as 0, so any needed height exceeds it.
        var current = rowH?.Val?.Value is { } v && v > 0 ? v : 0L;
        // Rows are only grown, never shrunk.
        if (current >= neededTwips) return;
        // Either path ends with an exact height rule, which fixes the row height.
        if (rowH == null)
        {
            props ??= row.PrependChild(new TableRowProperties());
            rowH = new TableRowHeight
            {
                Val = (uint)neededTwips,
                HeightType = HeightRuleValues.Exact,
            };
            props.AppendChild(rowH);
        }
        else
        {
            rowH.Val = (uint)neededTwips;
            rowH.HeightType = HeightRuleValues.Exact;
        }
    }

    /// <summary>
    /// OverflowBefore is true whenever the fitted size is below the base, using the same 0.01pt
    /// tolerance as the writers.
    /// </summary>
    private void RecordFit(FillItem item, double basePt, double sizePt, int lines, bool overflow)
    {
        _fitReport.Add(new TextFitEntry
        {
            SemanticPath = item.SemanticPath,
            TargetRegion = item.Location ?? "",
            OriginalFontPt = basePt,
            FinalFontPt = sizePt,
            LineCount = lines,
            OverflowBefore = sizePt < basePt - 0.01,
            OverflowAfter = overflow,
        });
    }

    /// <summary>
    /// 重写段落文本，保留首个 run 的字体属性：
    /// explicitSizePt→设实测字号（半点）；否则 fontSizeHint（pt）→按半点四舍五入设字号；
    /// noWrap→所在格 tcPr 设 w:noWrap
    /// </summary>
    private static void SetParagraphText(Paragraph p, string text, double? fontSizeHint = null,
        bool noWrap = false, double? explicitSizePt = null)
    {
        // Only the first run's formatting survives; other runs' formatting is lost with them.
        var origRun = p.Elements<Run>().FirstOrDefault()?.RunProperties?.CloneNode(true) as RunProperties;

        // Only runs are removed; paragraph properties and other non-run children stay.
        foreach (var r in p.Elements<Run>().ToList())
            r.Remove();

        var run = new Run();
        if (origRun != null) run.Append(origRun);

        // An explicit measured size wins over the hint; with neither, the run keeps whatever size
        // it inherited.
        if (explicitSizePt is > 0)
        {
            origRun = run.RunProperties ?? run.PrependChild(new RunProperties());
            ApplySize(origRun, explicitSizePt.Value);
        }
        else if (fontSizeHint is > 0)
        {
            // Example: a 10.5pt hint becomes 21 half-points; the floor of 1 keeps a tiny hint like
            // 0.2pt from writing 0.
            var half = Math.Max(1, (int)Math.Round(fontSizeHint.Value * 2));
            origRun = run.RunProperties ?? run.PrependChild(new RunProperties());
            origRun.FontSize = new FontSize { Val = half.ToString() };
            origRun.FontSizeComplexScript = new FontSizeComplexScript { Val = half.ToString() };
        }

        // NoWrap belongs in the enclosing cell's tcPr, so an empty one is created if the cell has none.
        if (noWrap && p.Parent is TableCell noWrapCell)
        {
            var tcPr = noWrapCell.TableCellProperties ?? noWrapCell.PrependChild(new TableCellProperties());
            tcPr.NoWrap = new NoWrap();
        }

        run.Append(new Text(text) { Space = SpaceProcessingModeValues.Preserve });

        p.Append(run);
    }

    /// <summary>
    /// 复选框写入：
    /// 有 w:sym 的选项，选中者把 F0A3(☐) 改为 F0FB(☑)，并在其前插入志愿序号 run；
    /// 格内没有任何 w:sym 时，改走纯文本勾选。
    /// </summary>
    private static void WriteCheckboxCell(TableCell cell, string valueText, List<DocxOptionItem> options)
    {
        // Selections pair an option with its rank, matched below by the option's SymRunIndex.
        var selected = ParseSelections(valueText, options);

        // 先把 Symbol 字符按 RunIndex 改写：F0A3(□) → F0FB(☑)
        var paras = cell.Elements<Paragraph>().ToList();
        // Counts every symbol character across all paragraphs of the cell, giving each an ordinal
        // compared with SymRunIndex.
        var symCount = 0;
        foreach (var para in paras)
        {
            foreach (var run in para.Elements<Run>().ToList())
            {
                foreach (var sym in run.Elements<SymbolChar>().ToList())
                {
                    // A tuple default has a null Opt, which means this symbol is not selected.
                    var selInfo = selected.FirstOrDefault(s => s.Opt.SymRunIndex == symCount);
                    if (selInfo.Opt != null)
                    {
                        // Only an F0A3 box is swapped for F0FB; any other symbol keeps its
                        // character but still receives a rank.
                        if (sym.Char?.Value == "F0A3") sym.Char.Value = "F0FB";
                        var rank = selInfo.Rank;

                        // 在该 Symbol run 之前插入序号 run（沿用原 rPr）
                        var rPr = run.RunProperties?.CloneNode(true) as RunProperties;
                        // The rank run sits before the whole run holding the symbol, copying its
                        // formatting.
                        var rankRun = new Run();
                        if (rPr != null) rankRun.Append(rPr);
                        rankRun.Append(new Text(rank.ToString()) { Space = SpaceProcessingModeValues.Preserve });
                        run.InsertBeforeSelf(rankRun);
                    }
                    // Advanced for every symbol, selected or not, so ordinals stay positional.
                    symCount++;
                }
            }
        }

        // 格内找不到任何 Symbol 字符时，按纯文本框字符勾选
        if (symCount == 0)
            WriteTextCheckboxCell(cell, valueText, options);
    }

    /// <summary>
    /// 纯文本勾选：按选项文字匹配选中项，再把格内的框字符按出现顺序对应到选项，
    /// 选中者替换为 √。
    /// </summary>
    private static void WriteTextCheckboxCell(TableCell cell, string valueText, List<DocxOptionItem> options)
    {
        // With no options nothing can be matched, so the cell is left unchanged.
        if (options.Count == 0) return;
        // 去掉空白（含全角空格）后再匹配
        string Clean(string s) => Regex.Replace(s, @"[\s\u3000]+", "");
        // Whitespace is removed from both value and option texts, so spacing differences do not
        // block a match.
        var norm = Clean(valueText ?? "");

        var selected = new bool[options.Count];
        // Each matched option text is cut from the working copy, so a shorter option inside it
        // cannot match again; e.g. with "硕士研究生" and "硕士", a value of "硕士研究生" selects only the
        // longer one.
        var work = norm;
        // 长选项文本优先匹配，避免短项误中
        foreach (var (o, i) in options.Select((o, i) => (o, i))
                                      .Where(x => !x.o.IsGroupHeader)
                                      .OrderByDescending(x => (x.o.Text ?? "").Trim().Length))
        {
            // Option texts that are empty after cleaning never match.
            var key = Clean(o.Text ?? "");
            if (key.Length == 0) continue;
            if (work.Contains(key))
            {
                selected[i] = true;
                work = work.Replace(key, "");
            }
        }

        // Uses the first option box character that differs from "□", falling back to "□"; only its
        // first character is matched below.
        var fallback = options.Select(o => string.IsNullOrEmpty(o.BoxChar) ? "□" : o.BoxChar)
                              .FirstOrDefault(c => c != "□") ?? "□";
        // The n-th box character found in the cell maps to options[n], group headers included,
        // since headers are never marked selected.
        var optIdx = 0;
        foreach (var para in cell.Elements<Paragraph>())
        {
            foreach (var run in para.Elements<Run>().ToList())
            {
                foreach (var t in run.Elements<Text>().ToList())
                {
                    var txt = t.Text ?? "";
                    if (!txt.Contains(fallback)) continue;
                    var sb = new System.Text.StringBuilder(txt);
                    for (var i = 0; i < sb.Length; i++)
                    {
                        // Unselected boxes and boxes beyond the option count are left as they are,
                        // but every box still advances the index.
                        if (sb[i] != fallback[0]) continue;
                        if (optIdx < selected.Length && selected[optIdx]) sb[i] = '√';
                        optIdx++;
                    }
                    t.Text = sb.ToString();
                }
            }
        }
    }

    /// <summary>
    /// 解析选择值文本 → (选项, 志愿序号) 列表。
    /// 按标点/换行切段，每段匹配第一个未被占用的选项；
    /// 段首「第N志愿」或「N、」「N.」等编号给出显式序号，否则在上一个序号后顺延。
    /// </summary>
    public static List<(DocxOptionItem Opt, int Rank)> ParseSelections(string valueText, List<DocxOptionItem> options)
    {
        // Blank input yields an empty list.
        var result = new List<(DocxOptionItem Opt, int Rank)>();
        if (string.IsNullOrWhiteSpace(valueText)) return result;

        // Splits on full-width and ASCII commas and semicolons, the full stop and line breaks;
        // empty segments are dropped.
        var segments = Regex.Split(valueText, @"[，,；;。\n\r]+")
                            .Select(s => s.Trim())
                            .Where(s => s.Length > 0)
                            .ToList();
        // Tracks SymRunIndex values so one option is never selected twice.
        var usedRuns = new HashSet<int>();
        var lastRank = 0;
        foreach (var seg in segments)
        {
            int? explicitRank = null;
            // Example: "第一志愿A，B" with options A and B gives (A,1) from the explicit rank, then
            // (B,2) by continuing from 1.
            var wish = Regex.Match(seg, @"^第([一二三四五六1-9])\s*志愿");
            if (wish.Success)
            {
                explicitRank = RankToInt(wish.Groups[1].Value);
            }
            else
            {
                // Also accepts forms like "2、B" or "3.B".
                var numbered = Regex.Match(seg, @"^([一二三四五六1-9])\s*[\.．、:：]?\s*(.*)$");
                // The remainder must be non-empty, so a segment that is only a digit is not read
                // as a rank.
                if (numbered.Success && numbered.Groups[1].Value.Length == 1
                    && IsRankChar(numbered.Groups[1].Value[0])
                    && numbered.Groups[2].Value.Trim().Length > 0)
                    explicitRank = RankToInt(numbered.Groups[1].Value);
            }

            // At most one option per segment: the first unused option, in list order, whose text
            // the segment contains.
            foreach (var opt in options)
            {
                // Group headers are never selectable.
                if (opt.IsGroupHeader || usedRuns.Contains(opt.SymRunIndex) || !seg.Contains(opt.Text)) continue;
                result.Add((opt, explicitRank ?? ++lastRank));
                usedRuns.Add(opt.SymRunIndex);
                break;
            }

            // An explicit rank resets the running counter once something has been selected, so
            // later unnumbered segments follow it.
            if (result.Count > 0 && explicitRank.HasValue)
                lastRank = explicitRank.Value;
        }
        return result;
    }

    /// <summary>
    /// Digits 1 to 9 and the characters 一 through 六.
    /// </summary>
    private static bool IsRankChar(char c)
        => c is >= '1' and <= '9' or '一' or '二' or '三' or '四' or '五' or '六';

    /// <summary>
    /// "7" to "9" fall through to the default arm and parse as integers; any unparsable input maps
    /// to 1.
    /// </summary>
    private static int RankToInt(string s) => s switch
    {
        "1" or "一" => 1,
        "2" or "二" => 2,
        "3" or "三" => 3,
        "4" or "四" => 4,
        "5" or "五" => 5,
        "6" or "六" => 6,
        _ => int.TryParse(s, out var n) ? n : 1,
    };

    /// <summary>
    /// 图片格：清空原段落，插入一张居中的内嵌图片；按格宽/行高等比缩放（EMU），
    /// 都没有时取默认宽度。
    /// </summary>
    private static void InsertImageInCell(WordprocessingDocument wd, TableCell cell, string imagePath)
    {
        var main = wd.MainDocumentPart ?? throw new InvalidOperationException("文档结构无效");
        // The part is always registered as JPEG, whatever the file's format.
        var imagePart = main.AddImagePart(ImagePartType.Jpeg);
        using (var stream = File.OpenRead(imagePath))
            imagePart.FeedData(stream);
        var relId = main.GetIdOfPart(imagePart);

        long cx, cy;
        // Bitmap is read only for pixel dimensions; height is floored at 1 to avoid division by
        // zero.
        using (var bitmap = new System.Drawing.Bitmap(imagePath))
        {
            var ratio = (double)bitmap.Width / Math.Max(1, bitmap.Height);
            var maxWidth = TargetWidthOf(cell);
            var maxHeight = TargetHeightOf(cell);
            long width, height;
            // Scales to fill the width, then shrinks to fit the height if needed; e.g. a 400×600
            // image in a 1828800×1270000 EMU box first gets height 2743200, too tall, so it
            // becomes 846666×1270000.
            if (maxWidth > 0 && maxHeight > 0)
            {
                width = maxWidth;
                height = (long)(width / ratio);
                if (height > maxHeight)
                {
                    height = maxHeight;
                    width = (long)(height * ratio);
                }
            }
            else if (maxWidth > 0)
            {
                width = maxWidth;
                height = (long)(width / ratio);
            }
            else if (maxHeight > 0)
            {
                height = maxHeight;
                width = (long)(height * ratio);
            }
            else
            {
                // With no cell width or row height, the default width is 1828800 EMU (2 inches)
                // and the height follows the aspect ratio.
                width = 1828800L;
                height = (long)(width / ratio);
            }
            // Extents are kept at least 1 EMU.
            cx = Math.Max(1L, width);
            cy = Math.Max(1L, height);
        }

        // All existing paragraphs are removed, so the image replaces any placeholder text.
        foreach (var p in cell.Elements<Paragraph>().ToList())
            p.Remove();

        var para = new Paragraph
        {
            ParagraphProperties = new ParagraphProperties
            {
                Justification = new Justification { Val = JustificationValues.Center },
            },
        };
        var run = new Run();
        run.Append(BuildInlineImage(relId, cx, cy));
        para.Append(run);
        cell.Append(para);
    }

    /// <summary>格宽（tcW，twips）换算为 EMU；无宽度时为 0</summary>
    private static long TargetWidthOf(TableCell cell)
    {
        // Uses tcW as a twip count, converted at 635 EMU per twip; missing or unparsable widths
        // give 0.
        var width = cell.TableCellProperties?.TableCellWidth?.Width?.Value;
        if (width != null && long.TryParse(width, out var twips))
            return twips * 635L;
        return 0L;
    }

    /// <summary>所在行的行高（twips）换算为 EMU；无行高时为 0</summary>
    private static long TargetHeightOf(TableCell cell)
    {
        // Reads the row height regardless of its height rule; zero or missing gives 0.
        var height = (cell.Parent as TableRow)?.TableRowProperties?.GetFirstChild<TableRowHeight>()?.Val?.Value;
        if (height is > 0u)
            return height.Value * 635L;
        return 0L;
    }

    private static Drawing BuildInlineImage(string relId, long cx, long cy)
    {
        var drawing = new Drawing();
        // Drawing id derived from the relationship id, giving a value from 1 to 100000.
        var docPrId = (uint)(Math.Abs(relId.GetHashCode()) % 100000 + 1);
        drawing.InnerXml =
            "<wp:inline distT=\"0\" distB=\"0\" distL=\"0\" distR=\"0\" xmlns:wp=\"http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing\">"
            + $"<wp:extent cx=\"{cx}\" cy=\"{cy}\"/>"
            + $"<wp:docPr id=\"{docPrId}\" name=\"photo\"/>"
            + "<a:graphic xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\"><a:graphicData uri=\"http://schemas.openxmlformats.org/drawingml/2006/picture\"><pic:pic xmlns:pic=\"http://schemas.openxmlformats.org/drawingml/2006/picture\"><pic:nvPicPr><pic:cNvPr id=\"0\" name=\"photo\"/><pic:cNvPicPr/></pic:nvPicPr><pic:blipFill><a:blip r:embed=\""
            + relId
            + "\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"/><a:stretch><a:fillRect/></a:stretch></pic:blipFill>"
            + $"<pic:spPr><a:xfrm><a:off x=\"0\" y=\"0\"/><a:ext cx=\"{cx}\" cy=\"{cy}\"/></a:xfrm>"
            + "<a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom></pic:spPr></pic:pic></a:graphicData></a:graphic></wp:inline>";
        return drawing;
    }
}
