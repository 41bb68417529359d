/*
 * Opens a .docx read-only and walks the body's top-level paragraphs and tables in order, turning
 * likely fill-in spots into DocxFieldRegion entries on a DocxFieldInventory. A paragraph yields
 * regions from {label}/【label】 placeholders, or else from one "label: value" line whose value is
 * blank or underlined. A table is rebuilt row by row as a virtual grid that follows gridSpan and
 * vertical merges. DetectRowRegions then runs a fixed series of passes over each row, and each
 * pass marks the cells it claims as Consumed, so the order of the passes sets priority. A single
 * fieldSeq counter, passed by ref, numbers regions F1, F2, … across the whole document. The first
 * six non-empty paragraphs then choose DocTitle and DocInstructions.
 */
using System.Text;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Lanvetec.Core.Configuration;
using Lanvetec.Core.Models;

namespace Lanvetec.Infrastructure.Forms;

/// <summary>DOCX 字段库存提取器。</summary>
public sealed partial class DocxInventoryBuilder
{
    // {标签} 或 【标签】 → 标签名
    [GeneratedRegex(@"[{【]([\u4e00-\u9fa5A-Za-z0-9（）()·]{2,12})[}】]")]
    private static partial Regex PlaceholderRegex();
    // 标签：值 行（无占位符时）
    [GeneratedRegex(@"^([\u4e00-\u9fa5A-Za-z0-9（）()·]{2,12})\s*[:：][^\S\r\n]*(.*)$", RegexOptions.Multiline)]
    private static partial Regex LabelColonRegex();

    // 文本域关键词：命中则标记为 AI 可写的长文本区域
    private static readonly string[] FreeTextKeywords =
    [
        "个人简介", "自我介绍", "自我评价", "申请理由", "竞选理由", "主要表现",
        "所获荣誉", "主要事迹", "个人优势", "工作设想", "申请陈述", "个人陈述",
        "个人经历", "学习经历", "实践经历", "个人情况", "特长爱好", "个人特长",
        "加入动机", "申请原因", "工作经历"
    ];

    /// <summary>
    /// Tested first in DetectRowRegions, so a cell containing any of these becomes an Image region
    /// before any other pass can claim it.
    /// </summary>
    private static readonly string[] PhotoKeywords =
    [
        "照片", "相片", "贴照片", "一寸", "二寸", "证件照", "头像", "免冠"
    ];

    /// <summary>
    /// Plain substring tests; any cell containing one of these, and not already claimed, becomes
    /// ManualOnly with ExpectedInput "none".
    /// </summary>
    private static readonly string[] ManualKeywords =
    [
        "本人签名", "签名", "签字", "盖章", "按手印"
    ];

    // 表格横向虚拟 GRID 单元格
    private sealed class GridCell
    {
        /// <summary>
        /// For virtual entries this is the vertical-merge restart cell from an earlier row, so
        /// reading its text gives the merged block's text, not the continuation cell's.
        /// </summary>
        public required TableCell Cell { get; init; }
        public required int GridCol { get; init; }       // 虚拟网格起始列
        public required int Span { get; init; }          // gridSpan
        /// <summary>
        /// Real cells use their position among the row's TableCell elements, and WritableTarget
        /// uses the same index, so targets address elements, not grid columns.
        /// </summary>
        public required int ElementIndex { get; init; }  // 行内 TableCell 索引（虚拟单元格为 -1）
        public required bool IsVMergeRestart { get; init; }
        public required bool IsVMergeContinue { get; init; }
        /// <summary>
        /// Set only for placeholders made from vertical-merge tracking; every pass skips these
        /// except the blank-row-under-header pass.
        /// </summary>
        public bool IsVirtual { get; set; }              // 作为后续列的虚拟占位
        /// <summary>
        /// Shared by all passes of one row; a claimed cell can be neither a label nor a value
        /// again.
        /// </summary>
        public bool Consumed { get; set; }               // 已被识别登记，不再参与后续识别
    }

    /// <summary>
    /// Returns an empty inventory when the package has no body. Otherwise every region comes from
    /// either the paragraph path or BuildTableRegions, numbered in document order.
    /// </summary>
    public static DocxFieldInventory Build(string path)
    {
        var inv = new DocxFieldInventory();
        // false opens the package read-only; it stays open until the method returns, after all
        // text has been read.
        using var doc = WordprocessingDocument.Open(path, false);
        var body = doc.MainDocumentPart?.Document?.Body;
        if (body is null) return inv;
        // Counts every top-level paragraph, blank ones included, so "P:n" points at the body's nth
        // Paragraph child; tables don't advance it.
        int paragraphIdx = 0;
        int tableIdx = 0;
        int fieldSeq = 0;
        var titleCandidates = new List<string>();

        // Only direct children are visited. Paragraphs inside tables go through the table path,
        // and other element kinds are ignored.
        foreach (var child in body.ChildElements)
        {
            if (child is Paragraph p)
            {
                var text = p.InnerText.Trim();
                if (text.Length > 0)
                {
                    // Title candidates include paragraphs that also produce fields; once six are
                    // held, later paragraphs are not considered.
                    if (titleCandidates.Count < 6) titleCandidates.Add(text);
                    bool matched = false;
                    // One region per plausible placeholder, so a paragraph with two placeholders
                    // yields two regions sharing the same P: target.
                    foreach (Match ph in PlaceholderRegex().Matches(p.InnerText))
                    {
                        // Placeholder regions are always Open/"text"; only the colon path below
                        // checks IsDateLabel. Example: "【出生日期】" becomes "出生日期".
                        var fieldName = ph.Value.Trim('{', '}', '【', '】').Trim();
                        if (!IsPlausibleLabel(fieldName)) continue;
                        inv.Regions.Add(new DocxFieldRegion
                        {
                            FieldId = $"F{++fieldSeq}",
                            DocumentPosition = $"正文段落 {paragraphIdx + 1}",
                            ParagraphIndex = paragraphIdx,
                            LabelText = fieldName,
                            RawLabelText = ph.Value,
                            RegionType = DocxRegionType.Open,
                            ExpectedInput = "text",
                            WritableTarget = $"P:{paragraphIdx}",
                            Processed = false,
                            Classified = false
                        });
                        matched = true;
                    }
                    // A paragraph that had any placeholder is never also parsed as "label: value".
                    if (matched) continue;
                    // Match returns only the first matching line, so a multi-line paragraph yields
                    // at most one colon field.
                    var m = LabelColonRegex().Match(text);
                    if (m.Success)
                    {
                        var rawLabel = m.Groups[1].Value.Trim();
                        var value = m.Groups[2].Value;
                        // Example: "姓名：______" leaves "______", which trims to nothing, so it is
                        // blank; "姓名：张三" is blank only if some run is underlined.
                        bool isBlank = value.Length == 0 || value.Trim('_', ' ', '\u3000', '·', '.', '．').Length == 0;
                        // Any underlined run in the paragraph counts, including one under the
                        // label itself.
                        bool isUnderlined = p.Descendants<RunProperties>().Any(rPr => HasUnderline(rPr));
                        bool isSubjective = AppConfig.IsSubjectiveLabel(rawLabel);

                        // 仅处理值为空白或带下划线的段落；主观类标签单独登记为长文本
                        if (IsPlausibleLabel(rawLabel) && 
                            (isBlank || isUnderlined) &&
                            !isSubjective)
                        {
                            inv.Regions.Add(new DocxFieldRegion
                            {
                                FieldId = $"F{++fieldSeq}",
                                DocumentPosition = $"正文段落 {paragraphIdx + 1}",
                                ParagraphIndex = paragraphIdx,
                                LabelText = rawLabel,
                                RawLabelText = text,
                                ContextText = text,
                                RegionType = IsDateLabel(rawLabel) ? DocxRegionType.Date : DocxRegionType.Open,
                                ExpectedInput = IsDateLabel(rawLabel) ? "date" : "text",
                                WritableTarget = $"P:{paragraphIdx}",
                                Processed = false,
                                Classified = false
                            });
                        }
                        else if (isSubjective)
                        {
                            // Subjective labels are registered as LongText even when the value
                            // already holds text and even when IsPlausibleLabel rejects them; a
                            // paragraph matching neither branch yields nothing.
                            inv.Regions.Add(new DocxFieldRegion
                            {
                                FieldId = $"F{++fieldSeq}",
                                DocumentPosition = $"正文段落 {paragraphIdx + 1}",
                                ParagraphIndex = paragraphIdx,
                                LabelText = rawLabel,
                                RawLabelText = text,
                                ContextText = text,
                                RegionType = DocxRegionType.LongText,
                                ExpectedInput = "long_text",
                                WritableTarget = $"P:{paragraphIdx}",
                                Processed = false,
                                Classified = false
                            });
                        }
                    }
                }
                // Runs for every paragraph, with or without a match, keeping P: indexes aligned.
                paragraphIdx++;
            }
            else if (child is Table table)
            {
                // By ref so table regions continue the same F-number sequence as paragraphs.
                BuildTableRegions(inv, table, tableIdx, ref fieldSeq);
                tableIdx++;
            }
        }

        // 文档标题/说明：取前几个段落中含关键词的
        foreach (var t in titleCandidates)
        {
            // Title keywords win: a candidate is checked for instruction keywords only when it
            // isn't taken as the title. Each slot keeps the first candidate that fills it.
            if (inv.DocTitle.Length == 0 && (t.Contains("报名") || t.Contains("申请") || t.Contains("登记") || t.Contains("信息表") || t.Contains("简历")))
                inv.DocTitle = t;
            else if (inv.DocInstructions.Length == 0 && (t.Contains("说明") || t.Contains("注意") || t.Contains("要求") || t.Contains("请")))
                inv.DocInstructions = t;
        }
        // Falls back to the first non-empty paragraph; DocInstructions stays empty when nothing
        // matched.
        if (inv.DocTitle.Length == 0 && titleCandidates.Count > 0) inv.DocTitle = titleCandidates[0];
        return inv;
    }

    // ==================== 表格 ====================

    private static void BuildTableRegions(DocxFieldInventory inv, Table table, int tableIdx, ref int fieldSeq)
    {
        // Only direct TableRow children are read. Each row becomes a list of GridCell in grid
        // order, virtual ones included, and is handed to DetectRowRegions with the last qualifying
        // header row.
        var rows = table.Elements<TableRow>().ToList();
        if (rows.Count == 0) return;

        // 先算虚拟网格列数（各行列数可能不同，取最大）
        int gridCols = ComputeGridColumns(rows);
        if (gridCols <= 0) gridCols = 1;

        // 逐行构建单元格网格
        var spanTracker = new Dictionary<int, TableCell>(); // GridCol → 纵向合并起始单元格
        // For a restart of span 3 at column 2 this holds 2→3, 3→2, 4→1, so the leftmost column
        // carries the full width.
        var spanRemaining = new Dictionary<int, int>();     // GridCol → 剩余跨列数（含自身）
        // Most recent row with at least two plausible non-blank labels; a fully blank row below it
        // is labelled from it.
        List<GridCell>? lastCells = null;

        for (int r = 0; r < rows.Count; r++)
        {
            var rowCells = new List<GridCell>();
            var cells = rows[r].Elements<TableCell>().ToList();
            // c walks TableCell elements and col walks grid columns; they diverge as soon as a
            // span or merge covers more than one column.
            int c = 0;
            int col = 0;
            while (c < cells.Count)
            {
                var cell = cells[c];
                // A missing or non-positive gridSpan counts as 1.
                int span = Math.Max(1, cell.TableCellProperties?.GridSpan?.Val?.Value ?? 1);
                var vMerge = cell.TableCellProperties?.VerticalMerge;
                // A vMerge with no val attribute means continue in OOXML, so it is treated the
                // same as an explicit Continue.
                bool isVMergeContinue = vMerge is not null && (vMerge.Val is null || vMerge.Val.Value == MergedCellValues.Continue);
                bool isVMergeRestart = vMerge?.Val?.Value == MergedCellValues.Restart;

                // Example: a restart with span 2 at column 0; in the next row a continue cell at
                // column 0 adds virtual cells for columns 0 and 1, and col moves to 2.
                if (spanTracker.ContainsKey(col))
                {
                    // 此位置被上方纵向合并单元格占据，视为虚拟延续
                    var span0 = spanTracker[col];
                    if (isVMergeContinue)
                    {
                        int rem = spanRemaining.TryGetValue(col, out var rr) ? rr : 1;
                        for (int k = 0; k < rem; k++)
                        {
                            rowCells.Add(new GridCell
                            {
                                Cell = span0,
                                GridCol = col + k,
                                Span = 1,
                                ElementIndex = -1,
                                IsVMergeRestart = false,
                                IsVMergeContinue = true,
                                IsVirtual = true
                            });
                        }
                        // Advances by the tracked remaining width, not by the continue cell's own
                        // gridSpan, and the continue cell itself is not added as a real cell.
                        col += rem;
                        c++;
                        continue;
                    }
                    // A cell that doesn't continue the merge ends the tracking for this column.
                    spanTracker.Remove(col);
                    spanRemaining.Remove(col);
                }

                rowCells.Add(new GridCell
                {
                    Cell = cell,
                    GridCol = col,
                    Span = span,
                    ElementIndex = c,
                    IsVMergeRestart = isVMergeRestart,
                    IsVMergeContinue = isVMergeContinue
                });
                // Registers every covered column so a later row entering the block at any of them
                // finds it.
                if (isVMergeRestart)
                {
                    for (int k = 0; k < span; k++)
                    {
                        spanTracker[col + k] = cell;
                        spanRemaining[col + k] = span - k;
                    }
                }
                col += span;
                c++;
            }
            // 补足行尾纵向合并单元格
            foreach (var kv in spanTracker.Where(k => k.Key >= col).OrderBy(k => k.Key).ToList())
            {
                int rem = spanRemaining.TryGetValue(kv.Key, out var rr) ? rr : 1;
                for (int k = 0; k < rem; k++)
                {
                    rowCells.Add(new GridCell
                    {
                        Cell = kv.Value,
                        GridCol = kv.Key + k,
                        Span = 1,
                        ElementIndex = -1,
                        IsVMergeRestart = false,
                        IsVMergeContinue = true,
                        IsVirtual = true
                    });
                }
            }

            // Runs before lastCells is updated, so a row is compared with the previous header row,
            // never with itself.
            DetectRowRegions(inv, table, rowCells, lastCells, gridCols, tableIdx, r, ref fieldSeq);

            // 数据行（包含至少2个真实非空单元格）才更新 lastCells（可能是表头行）
            int nonBlankReal = rowCells.Count(c => !c.IsVirtual && !IsBlankCell(c.Cell) && IsPlausibleLabel(CleanLabel(c.Cell.InnerText.Trim())));
            if (rowCells.Count >= 2 && nonBlankReal >= 2)
            {
                lastCells = rowCells;
            }
        }
    }

    /// <summary>计算表格虚拟 GRID 总列数（以行内有效跨列为准，取各行最大）。</summary>
    private static int ComputeGridColumns(List<TableRow> rows)
    {
        // Sums the gridSpan of every TableCell in a row, vMerge continue cells included since they
        // occupy grid columns, and keeps the widest row. Example: spans 1, 2, 1 give 4. Never
        // below 1.
        int max = 1;
        foreach (var row in rows)
        {
            int sum = 0;
            foreach (var c in row.Elements<TableCell>())
            {
                int span = c.TableCellProperties?.GridSpan?.Val?.Value ?? 1;
                sum += Math.Max(1, span);
            }
            max = Math.Max(max, sum);
        }
        return max;
    }

    /// <summary>
    /// Passes run in this order: photo, SymbolChar checkbox, □ options, 口 options, numbered
    /// options, free text, signature/organization, label plus blank right cell, blank row under
    /// header, then fallback. A cell claimed by one pass is skipped by every later one, so moving a
    /// pass changes which type a cell gets.
    /// </summary>
    private static void DetectRowRegions(DocxFieldInventory inv, Table table, List<GridCell> cells, List<GridCell>? headerRowCells, int gridCols, int tableIdx, int rowIdx, ref int fieldSeq)
    {
        // ★★ 照片区域
        foreach (var gc in cells)
        {
            if (gc.IsVirtual || gc.Consumed) continue;
            var text = gc.Cell.InnerText.Trim();
            if (text.Length == 0) continue;
            // The photo region is measured from the cell that holds the keyword itself, not from
            // any neighbor.
            if (PhotoKeywords.Any(k => text.Contains(k)))
            {
                var field = new DocxFieldRegion
                {
                    FieldId = $"F{++fieldSeq}",
                    DocumentPosition = $"表格 {tableIdx + 1} 第{rowIdx + 1}行 第{gc.ElementIndex + 1}列",
                    TableIndex = tableIdx,
                    Row = rowIdx,
                    Cell = gc.ElementIndex,
                    MergedAnchor = gc.Span > 1,
                    VerticalMergeStart = gc.IsVMergeRestart,
                    LabelText = CleanLabel(text),
                    RawLabelText = text,
                    ContextText = text,
                    RegionType = DocxRegionType.Image,
                    ExpectedInput = "image",
                    WritableTarget = $"TBL:{tableIdx}:{rowIdx}:{gc.ElementIndex}:IMG",
                    Processed = false,
                    Classified = false
                };
                (field.TargetWidthEmu, field.TargetHeightEmu) = MeasureCell(gc.Cell);
                inv.Regions.Add(field);
                gc.Consumed = true;
            }
        }

        // ★★ 复选框：SymbolChar 字体符号
        foreach (var gc in cells)
        {
            if (gc.IsVirtual || gc.Consumed) continue;
            // Descendants finds w:sym elements at any depth; a cell with any of them goes to
            // BuildCheckboxRegion.
            var syms = gc.Cell.Descendants<SymbolChar>().ToList();
            if (syms.Count > 0)
            {
                var region = BuildCheckboxRegion(inv, cells, gc, syms, tableIdx, rowIdx, ref fieldSeq);
                if (region is not null)
                {
                    inv.Regions.Add(region);
                    gc.Consumed = true;
                }
            }
        }

        // ★ 单选：□ 字符展开
        foreach (var gc in cells)
        {
            if (gc.IsVirtual || gc.Consumed) continue;
            var text = gc.Cell.InnerText.Trim();
            // Every non-empty piece between boxes becomes an option, including text before the
            // first box. Example: "性别 □男 □女" gives "性别", "男", "女".
            if (text.Length == 0 || !text.Contains('□')) continue;
            var tokens = text.Split('□')
                .Select(t => t.Trim(' ', '\u3000', '\t', '\r', '\n'))
                .Where(t => t.Length > 0).ToList();
            // From one to eight options, each at most eight characters; otherwise the cell is left
            // for later passes.
            if (tokens.Count < 1 || tokens.Count > 8) continue;
            if (tokens.Any(t => t.Length > 8)) continue;
            // The left neighbor's label is used when plausible; otherwise the literal fallback
            // shown.
            var label = LabelOfLeftCell(cells, gc) ?? "选项";
            var region = new DocxFieldRegion
            {
                FieldId = $"F{++fieldSeq}",
                DocumentPosition = $"表格 {tableIdx + 1} 第{rowIdx + 1}行 第{gc.ElementIndex + 1}列",
                TableIndex = tableIdx,
                Row = rowIdx,
                Cell = gc.ElementIndex,
                MergedAnchor = gc.Span > 1,
                LabelText = label,
                RawLabelText = text,
                ContextText = text,
                RegionType = DocxRegionType.Checkbox,
                ExpectedInput = "single_choice",
                WritableTarget = $"TBL:{tableIdx}:{rowIdx}:{gc.ElementIndex}:SYM",
                Processed = false,
                Classified = false
            };
            foreach (var t in tokens) region.Options.Add(new DocxOptionItem { Text = t });
            inv.Regions.Add(region);
            gc.Consumed = true;
        }

        // ★ 单选：口 字符展开（WPS 表格常见，与 □ 等价）
        foreach (var gc in cells)
        {
            if (gc.IsVirtual || gc.Consumed) continue;
            var text = gc.Cell.InnerText.Trim();
            if (text.Length == 0) continue;
            // 口 is also an ordinary character in words such as 户口 and 人口, so the whole cell text
            // must consist of 2–8 groups of 口 plus 1–8 non-space characters. Example: "口是 口否"
            // passes; "户口所在地" does not.
            if (!Regex.IsMatch(text, @"^(口[^口\s]{1,8}\s*){2,8}$")) continue;
            var tokens = Regex.Split(text, @"口")
                .Select(t => t.Trim(' ', '\u3000', '\t', '\r', '\n'))
                .Where(t => t.Length > 0).ToList();
            if (tokens.Count < 2 || tokens.Count > 8) continue;
            if (tokens.Any(t => t.Length > 8)) continue;
            var label = LabelOfLeftCell(cells, gc) ?? "选项";
            var region = new DocxFieldRegion
            {
                FieldId = $"F{++fieldSeq}",
                DocumentPosition = $"表格 {tableIdx + 1} 第{rowIdx + 1}行 第{gc.ElementIndex + 1}列",
                TableIndex = tableIdx,
                Row = rowIdx,
                Cell = gc.ElementIndex,
                MergedAnchor = gc.Span > 1,
                LabelText = label,
                RawLabelText = text,
                ContextText = text,
                RegionType = DocxRegionType.Checkbox,
                ExpectedInput = "single_choice",
                WritableTarget = $"TBL:{tableIdx}:{rowIdx}:{gc.ElementIndex}:SYM",
                Processed = false,
                Classified = false
            };
            // BoxChar records 口 so a writer knows which character marks the options.
            foreach (var t in tokens) region.Options.Add(new DocxOptionItem { Text = t, BoxChar = "口" });
            inv.Regions.Add(region);
            gc.Consumed = true;
        }

        // ★ 单选/选择题：带编号的选项行（"婚姻状况：① 未婚  ② 已婚  ③  离婚  ④ 丧偶"）
        foreach (var gc in cells)
        {
            if (gc.IsVirtual || gc.Consumed) continue;
            var text = gc.Cell.InnerText.Trim();
            if (text.Length == 0) continue;
            // ExtractNumberedOptions returns an empty list unless at least two distinct options
            // were found.
            var opts = ExtractNumberedOptions(text);
            if (opts.Count < 2) continue;
            // With no usable left label, the label falls back to the cleaned first eight
            // characters of the cell text.
            var label = LabelOfLeftCell(cells, gc) ?? CleanLabel(text.Substring(0, Math.Min(8, text.Length)));
            var region = new DocxFieldRegion
            {
                FieldId = $"F{++fieldSeq}",
                DocumentPosition = $"表格 {tableIdx + 1} 第{rowIdx + 1}行 第{gc.ElementIndex + 1}列",
                TableIndex = tableIdx,
                Row = rowIdx,
                Cell = gc.ElementIndex,
                MergedAnchor = gc.Span > 1,
                LabelText = label,
                RawLabelText = text,
                ContextText = text,
                RegionType = DocxRegionType.LegacyForm,
                ExpectedInput = "single_choice",
                WritableTarget = $"TBL:{tableIdx}:{rowIdx}:{gc.ElementIndex}",
                Processed = false,
                Classified = false
            };
            foreach (var o in opts) region.Options.Add(new DocxOptionItem { Text = o });
            inv.Regions.Add(region);
            gc.Consumed = true;
        }

        // ★★ 横向相邻文本域（如：申请理由 | 空单元格）
        foreach (var gc in cells.ToList())
        {
            if (gc.IsVirtual || gc.Consumed) continue;
            var text = gc.Cell.InnerText.Trim();
            if (text.Length == 0) continue;
            var clean = CleanLabel(text);
            // 含多处留白的长标签（≥40 字符）也视为文本域
            bool isLongPromptLabel = clean.Length >= 40 && Regex.Matches(text, @"[\s_]{3,}").Count >= 2;
            if (!FreeTextKeywords.Any(k => clean.Contains(k) || text.Contains(k)) && !isLongPromptLabel) continue;
            // The value cell must start exactly where this cell ends and be real, unclaimed and
            // blank. Otherwise the target is the label cell itself, so the text goes into the same
            // cell.
            var nextGc = cells.FirstOrDefault(c =>
                c.GridCol == gc.GridCol + gc.Span && !c.IsVirtual && !c.Consumed && IsBlankCell(c.Cell));
            var writableTarget = nextGc is null
                ? $"TBL:{tableIdx}:{rowIdx}:{gc.ElementIndex}:MULTI"
                : $"TBL:{tableIdx}:{rowIdx}:{nextGc.ElementIndex}:MULTI";
            // Keyword hits keep the cleaned cell text as the label; long prompts take the left
            // neighbor's label or the literal fallback.
            var finalLabel = !isLongPromptLabel ? clean : (LabelOfLeftCell(cells, gc) ?? "补充说明");
            var field = new DocxFieldRegion
            {
                FieldId = $"F{++fieldSeq}",
                DocumentPosition = $"表格 {tableIdx + 1} 第{rowIdx + 1}行 第{gc.ElementIndex + 1}列",
                TableIndex = tableIdx,
                Row = rowIdx,
                Cell = gc.ElementIndex,
                MergedAnchor = gc.Span > 1,
                LabelText = finalLabel,
                RawLabelText = text,
                ContextText = text,
                RegionType = DocxRegionType.LongText,
                ExpectedInput = "long_text",
                WritableTarget = writableTarget,
                Processed = false,
                Classified = false
            };
            (field.TargetWidthEmu, field.TargetHeightEmu) = MeasureCell(nextGc?.Cell ?? gc.Cell);
            inv.Regions.Add(field);
            gc.Consumed = true;
            // Claiming the value cell keeps it from being registered again by the fallback pass.
            if (nextGc is not null) nextGc.Consumed = true;
        }

        // ★ 签名/盖章或由组织填写的单元格
        foreach (var gc in cells)
        {
            if (gc.IsVirtual || gc.Consumed) continue;
            var text = gc.Cell.InnerText.Trim();
            if (text.Length == 0) continue;
            bool hasManual = ManualKeywords.Any(k => text.Contains(k));
            bool isExternalChoice = AppConfig.ExternalOwnerKeywords.Any(k => text.Contains(k));
            bool hasOrgChoice = AppConfig.OrganizationOwnerKeywords.Any(k => text.Contains(k));
            // A signature keyword makes the region ManualOnly even when an organization keyword
            // also matches; otherwise it is OrganizationOwned.
            if (hasManual || isExternalChoice || hasOrgChoice)
            {
                inv.Regions.Add(new DocxFieldRegion
                {
                    FieldId = $"F{++fieldSeq}",
                    DocumentPosition = $"表格 {tableIdx + 1} 第{rowIdx + 1}行 第{gc.ElementIndex + 1}列",
                    TableIndex = tableIdx,
                    Row = rowIdx,
                    Cell = gc.ElementIndex,
                    LabelText = CleanLabel(text),
                    RawLabelText = text,
                    ContextText = text,
                    RegionType = hasManual ? DocxRegionType.ManualOnly : DocxRegionType.OrganizationOwned,
                    ExpectedInput = "none",
                    WritableTarget = $"TBL:{tableIdx}:{rowIdx}:{gc.ElementIndex}",
                    Processed = false,
                    Classified = false
                });
                gc.Consumed = true;
            }
        }

        // ★★★ 左标签 + 右侧空白单元格 → Open 或 Date
        foreach (var gc in cells.ToList())
        {
            if (gc.IsVirtual || gc.Consumed) continue;
            var text = gc.Cell.InnerText.Trim();
            if (text.Length == 0) continue;
            var clean = CleanLabel(text);
            if (!IsPlausibleLabel(clean)) continue;
            // Subjective labels are not paired with a blank cell here.
            if (AppConfig.IsSubjectiveLabel(clean)) continue;
            // 找紧邻右侧的单元格
            var nextGc = cells.FirstOrDefault(c => c.GridCol == gc.GridCol + gc.Span && !c.IsVirtual && !c.Consumed);
            if (nextGc is null || !IsBlankCell(nextGc.Cell)) continue;
            bool isDate = IsDateLabel(clean) || IsDateLabel(text);
            inv.Regions.Add(new DocxFieldRegion
            {
                FieldId = $"F{++fieldSeq}",
                DocumentPosition = $"表格 {tableIdx + 1} 第{rowIdx + 1}行 第{gc.ElementIndex + 1}列",
                TableIndex = tableIdx,
                Row = rowIdx,
                Cell = gc.ElementIndex,
                MergedAnchor = gc.Span > 1,
                LabelText = clean,
                RawLabelText = text,
                ContextText = text,
                RegionType = isDate ? DocxRegionType.Date : DocxRegionType.Open,
                ExpectedInput = isDate ? "date" : "text",
                WritableTarget = $"TBL:{tableIdx}:{rowIdx}:{nextGc.ElementIndex}",
                Processed = false,
                Classified = false
            });
            gc.Consumed = true;
            nextGc.Consumed = true;
        }

        // ★★★ 整行空白 → 按上方表头行的列登记
        bool wasHeaderRow = false;
        // Virtual cells count as blank here whatever their text, so a row whose only text comes
        // from a vertical merge still qualifies.
        if (cells.Count >= 2 && cells.All(c => c.IsVirtual || IsBlankCell(c.Cell)) && headerRowCells is not null)
        {
            wasHeaderRow = headerRowCells.Count(c => !c.IsVirtual && !IsBlankCell(c.Cell) && IsPlausibleLabel(CleanLabel(c.Cell.InnerText.Trim()))) >= 2;
        }

        if (cells.Count >= 2 && wasHeaderRow)
        {
            foreach (var gc in cells)
            {
                if (gc.Consumed) continue;
                if (gc.IsVirtual)
                {
                    // A blank row crossing a merged block with a plausible label registers one
                    // LongText at the restart cell's own row and element index. The anchorTarget
                    // check stops the columns and rows it spans from adding duplicates.
                    if (gc.IsVMergeContinue)
                    {
                        var text0 = gc.Cell.InnerText.Trim();
                        if (text0.Length > 0)
                        {
                            var label0 = CleanLabel(text0);
                            if (IsPlausibleLabel(label0))
                            {
                                var anchorPos = LocateCell(table, gc.Cell);
                                if (anchorPos is not null)
                                {
                                    var anchorTarget = $"TBL:{tableIdx}:{anchorPos.Value.row}:{anchorPos.Value.col}:MULTI";
                                    if (!inv.Regions.Any(x => x.WritableTarget == anchorTarget))
                                    {
                                        inv.Regions.Add(new DocxFieldRegion
                                        {
                                            FieldId = $"F{++fieldSeq}",
                                            DocumentPosition = $"表格 {tableIdx + 1} 第{anchorPos.Value.row + 1}行 第{anchorPos.Value.col + 1}列（纵向合并区域）",
                                            TableIndex = tableIdx,
                                            Row = anchorPos.Value.row,
                                            Cell = anchorPos.Value.col,
                                            LabelText = label0,
                                            RawLabelText = text0,
                                            ContextText = text0,
                                            RegionType = DocxRegionType.LongText,
                                            ExpectedInput = "long_text",
                                            WritableTarget = anchorTarget,
                                            Processed = false,
                                            Classified = false
                                        });
                                    }
                                }
                            }
                        }
                    }
                    // Virtual cells are never claimed, so they can't reach the fallback pass.
                    continue;
                }
                // 找上方表头
                var headerGc = headerRowCells!.FirstOrDefault(c => !c.IsVirtual && c.GridCol <= gc.GridCol && gc.GridCol < c.GridCol + c.Span);
                if (headerGc is null) continue;
                var headerText = headerGc.Cell.InnerText.Trim();
                if (headerText.Length == 0) continue;
                var headerLabel = CleanLabel(headerText);
                if (!IsPlausibleLabel(headerLabel)) continue;

                inv.Regions.Add(new DocxFieldRegion
                {
                    FieldId = $"F{++fieldSeq}",
                    DocumentPosition = $"表格 {tableIdx + 1} 第{rowIdx + 1}行 第{gc.ElementIndex + 1}列（表头：{headerLabel}）",
                    TableIndex = tableIdx,
                    Row = rowIdx,
                    Cell = gc.ElementIndex,
                    MergedAnchor = gc.Span > 1,
                    LabelText = headerLabel,
                    RawLabelText = headerText,
                    ContextText = $"表头：{headerText}",
                    RegionType = DocxRegionType.Open,
                    ExpectedInput = "text",
                    WritableTarget = $"TBL:{tableIdx}:{rowIdx}:{gc.ElementIndex}",
                    Processed = false,
                    Classified = false
                });
                gc.Consumed = true;
            }
        }

        // ★★★ 兜底：未被识别的空白单元格 → 登记为未知字段，附左右上下文
        foreach (var gc in cells)
        {
            // Any blank real cell still unclaimed gets an Unknown region with an empty label,
            // carrying its neighbors' text as context.
            if (gc.Consumed || gc.IsVirtual || !IsBlankCell(gc.Cell)) continue;
            string ctx = SurroundingContext(cells, gc);
            var field = new DocxFieldRegion
            {
                FieldId = $"F{++fieldSeq}",
                DocumentPosition = $"表格 {tableIdx + 1} 第{rowIdx + 1}行 第{gc.ElementIndex + 1}列",
                TableIndex = tableIdx,
                Row = rowIdx,
                Cell = gc.ElementIndex,
                MergedAnchor = gc.Span > 1,
                LabelText = "", // 未知标签
                RawLabelText = "",
                ContextText = ctx,
                RegionType = DocxRegionType.Unknown,
                ExpectedInput = "text",
                WritableTarget = $"TBL:{tableIdx}:{rowIdx}:{gc.ElementIndex}",
                Processed = false,
                Classified = false
            };
            (field.TargetWidthEmu, field.TargetHeightEmu) = MeasureCell(gc.Cell);
            inv.Regions.Add(field);
            gc.Consumed = true;
        }
    }

    // ★ 复选框识别：
    // 形式 a：字体符号占据整段（Wingdings/Segoe UI Symbol）
    // 形式 b：短 Run 形如 "☑批准" / "☐不批准"（SymbolChar 后跟文字）
    private static DocxFieldRegion BuildCheckboxRegion(DocxFieldInventory inv, List<GridCell> cells, GridCell gc, List<SymbolChar> syms, int tableIdx, int rowIdx, ref int fieldSeq)
    {
        // Yields one multi_choice region per cell. Its Options list holds the paragraph group
        // headers first, then one option per symbol whose following text in the same paragraph is
        // 1–12 characters long.
        var region = new DocxFieldRegion
        {
            FieldId = $"F{++fieldSeq}",
            DocumentPosition = $"表格 {tableIdx + 1} 第{rowIdx + 1}行 第{gc.ElementIndex + 1}列",
            TableIndex = tableIdx,
            Row = rowIdx,
            Cell = gc.ElementIndex,
            MergedAnchor = gc.Span > 1,
            RegionType = DocxRegionType.Checkbox,
            ExpectedInput = "multi_choice",
            WritableTarget = $"TBL:{tableIdx}:{rowIdx}:{gc.ElementIndex}:SYM",
            Processed = false,
            Classified = false
        };
        region.LabelText = LabelOfLeftCell(cells, gc) ?? "选项";
        region.RawLabelText = gc.Cell.InnerText.Trim();
        region.ContextText = gc.Cell.InnerText.Trim().Replace("\n", " ");

        // 按段落 + SymbolChar/文字拼装选项
        // 扁平化：收集 (文字, Kind, 段落索引)
        // Kind = -1 文字，否则为 SymbolChar 在单元格内的序号
        var paragraphs = gc.Cell.Elements<Paragraph>().ToList();
        var orderedNodes = new List<(string? text, int symbolOrder, int para)>();
        // Counts symbols across the whole cell, not per paragraph; SymRunIndex stores this
        // cell-wide ordinal.
        int symOrder = 0;
        for (int p = 0; p < paragraphs.Count; p++)
        {
            foreach (var run in paragraphs[p].Elements<Run>())
            {
                foreach (var sym in run.Elements<SymbolChar>().ToList())
                {
                    orderedNodes.Add((null, symOrder++, p));
                }
                var txt = run.InnerText.Trim();
                if (txt.Length > 0)
                    orderedNodes.Add((txt, -1, p));
            }
        }

        var options = new List<DocxOptionItem>();
        // Example: runs [sym]"批准" and [sym]"不批准" in one paragraph give "批准" at ordinal 0 and "不批准"
        // at ordinal 1; a symbol with no text after it before the next symbol yields no option.
        for (int i = 0; i < orderedNodes.Count; i++)
        {
            if (orderedNodes[i].symbolOrder < 0) continue;
            var sb = new StringBuilder();
            int j = i + 1;
            int paraOfSym = orderedNodes[i].para;
            while (j < orderedNodes.Count && orderedNodes[j].symbolOrder < 0)
            {
                // Text after a paragraph break never joins an option from the previous paragraph.
                if (orderedNodes[j].para != paraOfSym) break;
                sb.Append(orderedNodes[j].text);
                j++;
            }
            var optText = sb.ToString().Trim().Trim('_', ' ', '\u3000');
            if (optText.Length > 0 && optText.Length <= 12)
            {
                options.Add(new DocxOptionItem
                {
                    Text = optText,
                    SymParagraphIndex = orderedNodes[i].para,
                    SymRunIndex = orderedNodes[i].symbolOrder,
                    IsGroupHeader = false
                });
            }
        }

        var groupHeaders = new List<DocxOptionItem>();
        // For each paragraph with a symbol, text before its first symbol becomes a header.
        // Example: "性别：" [sym]"男" [sym]"女" gives header "性别：" and options "男" and "女".
        foreach (var pIdx in orderedNodes.Where(t => t.symbolOrder >= 0).Select(t => t.para).Distinct())
        {
            var sbHeader = new StringBuilder();
            foreach (var node in orderedNodes)
            {
                if (node.para != pIdx) continue;
                if (node.symbolOrder >= 0) break;
                sbHeader.Append(node.text);
            }
            var headerText = sbHeader.ToString().Trim();
            if (headerText.Length > 0)
            {
                groupHeaders.Add(new DocxOptionItem
                {
                    Text = headerText,
                    SymParagraphIndex = pIdx,
                    SymRunIndex = -1, // Symbol Run is not applicable for paragraph headers
                    IsGroupHeader = true
                });
            }
        }

        region.Options = groupHeaders.Concat(options).ToList();
        if (options.Count == 0 && syms.Count == 0) return null!;
        return region;
    }

    // ★ 判断左侧单元格是否为可分类的表头标签（用于给多选项复选框起一个语义名）。
    private static string? LabelOfLeftCell(List<GridCell> cells, GridCell gc)
    {
        // Finds the real cell ending exactly where gc starts and returns its cleaned text only if
        // it passes IsPlausibleLabel; null lets callers supply their own fallback.
        if (cells is null) return null;
        var left = cells.FirstOrDefault(c => c.GridCol + c.Span == gc.GridCol && !c.IsVirtual);
        if (left is null) return null;
        var text = CleanLabel(left.Cell.InnerText.Trim());
        if (!IsPlausibleLabel(text)) return null;
        return text;
    }

    // ★ 求单元格在表格内的 (行, 列) 坐标（用行内元素索引，避免虚拟单元格重复）
    private static (int row, int col)? LocateCell(Table table, TableCell target)
    {
        // Matches by reference to return element indices, not grid columns. Returns the first hit,
        // or null if the cell isn't a direct child of this table's rows.
        var rows = table.Elements<TableRow>().ToList();
        for (int rr = 0; rr < rows.Count; rr++)
        {
            var cs = rows[rr].Elements<TableCell>().ToList();
            for (int cc = 0; cc < cs.Count; cc++)
            {
                if (ReferenceEquals(cs[cc], target)) return (rr, cc);
            }
        }
        return null;
    }

    // ★ 取单元格上下文：左侧格 + 右侧格文本，便于 LLM 推断字段身份
    private static string SurroundingContext(List<GridCell> cells, GridCell gc)
    {
        // Uses the real neighbors ending at or starting after gc, whether claimed or not. Each
        // part gets a direction prefix and the parts are joined with a full-width semicolon; with
        // no text on either side the result is "".
        var parts = new List<string>();
        var left = cells.FirstOrDefault(c => c.GridCol + c.Span == gc.GridCol && !c.IsVirtual);
        if (left is not null && left.Cell.InnerText.Trim().Length > 0)
            parts.Add("左侧：" + left.Cell.InnerText.Trim());
        var right = cells.FirstOrDefault(c => c.GridCol == gc.GridCol + gc.Span && !c.IsVirtual);
        if (right is not null && right.Cell.InnerText.Trim().Length > 0)
            parts.Add("右侧：" + right.Cell.InnerText.Trim());
        return parts.Count == 0 ? "" : string.Join("；", parts);
    }

    /// <summary>
    /// Example: "____（区号）____" trims to "（区号）", the regex removes it and nothing remains, so the
    /// cell counts as blank. A lone dash is removed only by the second trim.
    /// </summary>
    private static bool IsBlankCell(TableCell cell)
    {
        var t = cell.InnerText.Trim();
        if (t.Length == 0) return true;
        var stripped = t.Trim('_', ' ', '\u3000', '·', '.', '．');
        if (stripped.Length == 0) return true;
        stripped = Regex.Replace(stripped, @"[（(]?\s*区号\s*[)）]?", "");
        stripped = stripped.Trim('－', '-', '—', '–', '_', ' ', '\u3000');
        return stripped.Length == 0;
    }
    /// <summary>
    /// Either dimension stays 0 when its value is missing, unparsable or not positive; found values
    /// are converted through TwipsToEmu.
    /// </summary>
    private static (long w, long h) MeasureCell(TableCell cell)
    {
        long w = 0, h = 0;
        var tcp = cell.TableCellProperties;
        var tcw = tcp?.TableCellWidth?.Width?.Value;
        if (tcw != null && long.TryParse(tcw, out var tw) && tw > 0)
            w = TwipsToEmu(tw);
        var trh = tcp?.GetFirstChild<TableRowHeight>()?.Val?.Value;
        if (trh is { } hv && hv > 0) h = TwipsToEmu(hv);
        return (w, h);
    }

    /// <summary>
    /// An inch is 1440 twips and 914400 EMU, hence 635 EMU per twip; 2000 twips become 1,270,000
    /// EMU.
    /// </summary>
    private static long TwipsToEmu(long twips) => twips * 635L;

    /// <summary>
    /// Removes parenthesized asides (either width of bracket), all whitespace and trailing colons.
    /// Example: "出生日期（年/月）：" becomes "出生日期".
    /// </summary>
    public static string CleanLabel(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return "";
        s = s.Trim();
        s = Regex.Replace(s, @"[（(][^）)]*[）)]", "");
        s = Regex.Replace(s, @"[\s\u3000]+", "");
        s = s.TrimEnd('：', ':', ' ');
        return s.Trim();
    }

    /// <summary>
    /// Plain substring tests, so "填表日期" and "毕业时间" both count as dates.
    /// </summary>
    private static bool IsDateLabel(string s) =>
        s.Contains("出生年月") || s.Contains("出生日期") || s.Contains("日期") || s.Contains("年月") ||
        s.Contains("入学时间") || s.Contains("毕业时间") || s.Contains("入党时间") || s.Contains("入团时间");

    /// <summary>
    /// Only an underline element with an explicit val other than none counts; one without a val
    /// attribute is ignored.
    /// </summary>
    private static bool HasUnderline(RunProperties rPr)
    {
        var u = rPr.Underline;
        return u is not null && u.Val is not null && u.Val.Value != UnderlineValues.None;
    }
    // ==================== 带编号选项提取（"① 未婚   ② 已婚  ③ 离婚  ④ 丧偶"）====================

    // 单元格内文本里的带编号选项模式，支持的编号风格：
    // ① ② ③  / 1. 2. 3.（空白分隔）
    private static readonly Regex NumberedChoiceRegex = new(
        @"(?:^|\s)(?:[①②③④⑤⑥⑦⑧]|\d+[\.、．])\s*([\u4e00-\u9fa5A-Za-z0-9]{1,12})(?=\s*(?:[①②③④⑤⑥⑦⑧]|\d+[\.、．])|$)",
        RegexOptions.Compiled);

    /// <summary>从文本中提取带编号的选项列表（如“① 未婚   ② 已婚  ③ 离婚  ④ 丧偶”），无法提取时返回空列表。</summary>
    private static List<string> ExtractNumberedOptions(string text)
    {
        // Each marker (circled ① to ⑧, or digits followed by 、 or a period) must be at the start
        // or after whitespace, and its text must be followed by another marker or the end.
        // Example: "1.党员 2.团员 3.群众" gives three options.
        var list = new List<string>();
        // NBSP and ideographic spaces are deleted, not turned into spaces, so they don't count as
        // the whitespace a marker needs in front of it.
        var cleaned = text.Replace("\u00A0", "").Replace("\u3000", "");
        foreach (Match m in NumberedChoiceRegex.Matches(cleaned))
        {
            var val = m.Groups[1].Value.Trim();
            // Repeated option texts are kept once, in first-seen order.
            if (val.Length > 0 && !list.Contains(val)) list.Add(val);
        }
        // 至少2个选项才认为是真实的带编号选择题
        if (list.Count < 2) return new List<string>();
        return list;
    }

    private static bool IsPlausibleLabel(string label)
    {
        // Labels longer than 20 characters are rejected before any lookup, so even a mapped label
        // longer than 20 characters fails.
        if (string.IsNullOrWhiteSpace(label) || label.Length > 20) return false;
        // ★ 真实标签表命中即有效
        if (AppConfig.TryMapLabel(label) is not null || AppConfig.IsSubjectiveLabel(label) || AppConfig.IsDocumentRequiredLabel(label)) return true;
        // The fallback allows no colons or spaces, so callers pass text through CleanLabel first;
        // "联系电话：" fails here while "联系电话" passes.
        return Regex.IsMatch(label, @"^[\u4e00-\u9fa5A-Za-z0-9（）()·、]{2,12}$");
    }
}
