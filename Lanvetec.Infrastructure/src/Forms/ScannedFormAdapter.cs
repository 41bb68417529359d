/*
 * Reads the tables of a .docx form without changing it and produces a semantic model of the form's
 * fields plus a binding that says where each value can be written. BuildAsync runs the steps in a
 * fixed order: BuildPhysicalCellMap builds a grid of real and virtual cells, FilterCells gives
 * each cell a PhysicalKind, SplitSections cuts rows into sections at title cells,
 * BuildCatalogModel matches labels against the static catalogs, an optional AI callback is merged
 * in by MergeAiResult, and Bind turns fields into "TBL:table:row:element" targets. The
 * PhysicalCellMap is the shared state: FilterCells rewrites its kinds in place, and every later
 * step selects cells by those kinds, so the order of calls matters. The font helpers at the end
 * estimate text sizes from twips widths for the code that writes the values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Lanvetec.Core.AI;
using Lanvetec.Core.Configuration;
using Lanvetec.Core.Models;

namespace Lanvetec.Infrastructure.Forms;

/// <summary>
/// 扫描件语义承接：物理层（PhysicalCellInfo）→ 过滤/分段 → 目录建模 → 可选 AI 语义补齐 → 绑定回写。
/// 全程只用 OpenXml SDK 读 docx。
/// </summary>
public static class ScannedFormAdapter
{
    /// <summary>
    /// Copied into the ParserVersion of every model that BuildCatalogModel creates.
    /// </summary>
    public const string ParserVersion = "scanned-semantic-v1";

    /// <summary>判定某格是否落在紧急联系人上下文行（同行存在含"紧急联系人"/"紧急时"的格）。
    /// 该行的姓名/关系/电话裸名据此归属 emergency_contact，防止被写进"本人"字段。</summary>
    private static bool IsEmergencyContextRow(PhysicalCellMap map, PhysicalCellInfo c) =>
        map.Cells.Any(x => x.TableIndex == c.TableIndex && x.RowIndex == c.RowIndex && !x.IsVirtual
            && (x.Text.Contains("紧急联系人") || x.Text.Contains("紧急时")));

    /// <summary>判定某格是否落在"户籍"行（同行存在含"户籍"/"户口"的格），用于邮编的上下文消歧。</summary>
    private static bool IsHukouRow(PhysicalCellMap map, PhysicalCellInfo c) =>
        map.Cells.Any(x => x.TableIndex == c.TableIndex && x.RowIndex == c.RowIndex && !x.IsVirtual
            && (x.Text.Contains("户籍") || x.Text.Contains("户口")));

    /// <summary>回调类型。ct 透传给实现（调用方用 .WaitAsync(ct)）。</summary>
    public delegate Task<ScannedSemanticResponse> AiSemanticCaller(ScannedSemanticRequest request, System.Threading.CancellationToken ct);

    /// <summary>建模流水：物理层（过滤）→ 建模 → AI 补全（DI 注入 AiSemanticCaller）→ 绑定回写。</summary>
    public static async Task<ScannedFormResult> BuildAsync(string docxPath, AiSemanticCaller? aiCaller, string taskIntent, System.Threading.CancellationToken ct)
    {
        // FilterCells must run before SplitSections. SplitSections looks only at cells already
        // marked "title", so with the order swapped every form would collapse into a single
        // basic_information range.
        var physical = BuildPhysicalCellMap(docxPath);
        // FilterCells also calls SplitSections internally, after its first pass has set the
        // titles, because it needs section ranges to mark group header rows.
        FilterCells(physical);
        var sections = SplitSections(physical);
        // The catalog model is built from the same section list and never depends on the AI. The
        // AI step below only patches this model in place.
        var model = BuildCatalogModel(physical, sections);

        // Stays false when no caller is supplied or when the callback itself throws. When
        // MergeAiResult runs, it sets the flag from whether the response carried any field or
        // group.
        bool aiParticipated = false;
        if (aiCaller is not null)
        {
            try
            {
                // Cancellation is checked before any work is done, and OperationCanceledException
                // is rethrown by the first catch. Every other exception from building the text,
                // calling the AI or merging is swallowed, so the catalog result is still bound and
                // returned.
                ct.ThrowIfCancellationRequested();
                // The AI receives only this plain-text rendering of the sections, not the
                // document. For that reason MergeAiResult matches the labels it returns back to
                // cells by their normalized text.
                var sectionRepr = BuildSectionRepresentation(physical, sections);
                var req = new ScannedSemanticRequest { FileName = "", SectionRepresentation = sectionRepr, TaskIntent = taskIntent };
                // The token is passed through to the callback. The response is then merged into
                // the existing model rather than replacing it.
                var resp = await aiCaller(req, ct);
                MergeAiResult(model, physical, resp, out aiParticipated);
            }
            catch (OperationCanceledException) { throw; }
            catch { /* 网络/合并/解析异常：保持目录层结果，不崩 */ }
        }

        // Binding always runs on the final model, whether or not the AI took part. The result also
        // carries the physical map, so a caller can resolve the element indexes in the targets
        // back to cells.
        var binding = Bind(physical, model);
        return new ScannedFormResult { Physical = physical, Model = model, Binding = binding, AiParticipated = aiParticipated };
    }

    /// <summary>
    /// Bundles the products of one build. Physical, Model and Binding must be set at construction,
    /// and AiParticipated defaults to false.
    /// </summary>
    public sealed class ScannedFormResult
    {
        public required PhysicalCellMap Physical { get; init; }
        public required SemanticFormModel Model { get; init; }
        public required SemanticToDocxBinding Binding { get; init; }
        public bool AiParticipated { get; init; }
    }

    // =====================================================================
    // 物理层——仅用 OpenXml SDK 从 docx 正文提取原始单元格网格信息
    // =====================================================================

    /// <summary>从 docx 正文查询文档 body 的物理单元格（仅读不写）。</summary>
    public static PhysicalCellMap BuildPhysicalCellMap(string docxPath)
    {
        // A document without a body yields an empty map with TableCount 0. Only tables that are
        // direct children of the body are read, so paragraphs outside tables do not appear in the
        // grid.
        var map = new PhysicalCellMap();
        using var w = WordprocessingDocument.Open(docxPath, isEditable: false);
        Body? body = w.MainDocumentPart?.Document?.Body;
        if (body is null) return map;
        var tables = body.Elements<Table>().ToList();
        map.TableCount = tables.Count;

        // Each table is walked row by row while a running grid column is kept. A real cell gets
        // ElementIndex equal to its position among the row's tc elements, while merge
        // continuations get virtual cells with ElementIndex -1. This keeps GridCol aligned across
        // rows even where a row stores fewer tc elements.
        for (int t = 0; t < tables.Count; t++)
        {
            var rows = tables[t].Elements<TableRow>().ToList();
            // Maps a grid column to the anchor cell of a vertical merge that is still open in this
            // table. It lives across rows so that later rows can recognise continuations at the
            // same column.
            var activeSpans = new Dictionary<int, PhysicalCellInfo>();
            for (int r = 0; r < rows.Count; r++)
            {
                var cells = rows[r].Elements<TableCell>().ToList();
                // Counts grid columns, not tc elements. For example, a cell with gridSpan 3 at col
                // 0 makes the next cell start at col 3.
                int col = 0;
                // Holds the most recent cell in this row that started a horizontal merge. It is
                // reset for every row.
                PhysicalCellInfo? spanAnchor = null;
                for (int i = 0; i < cells.Count; i++)
                {
                    var tc = cells[i];
                    var hm = tc.TableCellProperties?.HorizontalMerge;
                    // A merge element without a val attribute counts as a continuation, and only
                    // an explicit restart opens a merge. The same rule is applied to vertical
                    // merges below.
                    bool hContinue = hm is not null &&
                        (hm.Val is null || hm.Val.Value == MergedCellValues.Continue);
                    bool hRestart = hm?.Val?.Value == MergedCellValues.Restart;
                    var vm = tc.TableCellProperties?.VerticalMerge;
                    bool vContinue = vm is not null &&
                        (vm.Val is null || vm.Val.Value == MergedCellValues.Continue);
                    bool vRestart = vm?.Val?.Value == MergedCellValues.Restart;
                    // A missing or zero gridSpan is treated as 1, so col always advances past
                    // every cell.
                    int gridSpan = Math.Max(1, tc.TableCellProperties?.GridSpan?.Val?.Value ?? 1);

                    if (hContinue)
                    {
                        // Each continuation cell widens the restart anchor by its own grid span,
                        // so the anchor's Span ends up as the number of grid columns it covers. The
                        // placeholder added below keeps every grid column of the row present in
                        // the map.
                        if (spanAnchor is not null) spanAnchor.Span += gridSpan;
                        map.Cells.Add(new PhysicalCellInfo
                        {
                            TableIndex = t, RowIndex = r, GridCol = col, Span = 1,
                            ElementIndex = -1, IsVirtual = true, IsBlank = true,
                            PhysicalKind = "merge_cont",
                            WidthTwips = 0, HeightTwips = RowHeightOf(tc)
                        });
                        col += gridSpan;
                        continue;
                    }

                    // A vertical continuation becomes a virtual cell only when an anchor is open
                    // at the same column. A continuation with no open anchor falls through and is
                    // recorded as an ordinary real cell.
                    if (vContinue && activeSpans.ContainsKey(col))
                    {
                        map.Cells.Add(new PhysicalCellInfo
                        {
                            TableIndex = t, RowIndex = r, GridCol = col, Span = 1,
                            ElementIndex = -1, IsVirtual = true, IsVMergeContinue = true,
                            IsBlank = true, PhysicalKind = "merge_cont",
                            WidthTwips = 0, HeightTwips = RowHeightOf(tc)
                        });
                        col += gridSpan;
                        continue;
                    }

                    // A real cell at a column closes that column's vertical merge. A later
                    // continuation at that column therefore no longer counts as merged.
                    if (activeSpans.ContainsKey(col)) activeSpans.Remove(col);

                    // Every real cell starts as "spacer" until FilterCells reclassifies it. Text
                    // is normalized here, but IsBlank is computed from the raw inner text with
                    // underscores, dots and dashes trimmed. So a cell containing "____" is blank
                    // even though its stored Text is not empty.
                    var ci = new PhysicalCellInfo
                    {
                        TableIndex = t, RowIndex = r, GridCol = col, Span = gridSpan, ElementIndex = i,
                        Text = NormalizeCellText(tc.InnerText),
                        IsBlank = IsBlankText(tc.InnerText),
                        IsVirtual = false,
                        IsVMergeContinue = false,
                        IsVMergeAnchor = vRestart,
                        WidthTwips = CellWidthOf(tc),
                        HeightTwips = RowHeightOf(tc),
                        PhysicalKind = "spacer"
                    };
                    // Only real cells can become anchors. A restart replaces whatever anchor was
                    // recorded before at the same row or column.
                    map.Cells.Add(ci);
                    if (hRestart) spanAnchor = ci;
                    if (vRestart) activeSpans[col] = ci;
                    col += gridSpan;
                }

                // A row shorter than the grid gets a virtual continuation for each open vertical
                // merge at or beyond the last column it reached. These are added in column order
                // and take the anchor's height, because there is no tc here to read a height from.
                // For example, a row ending at col 2 while anchors are open at cols 3 and 5 gains
                // placeholders at GridCol 3 and 5.
                foreach (var k in activeSpans.Where(k => k.Key >= col).OrderBy(k => k.Key).ToList())
                    map.Cells.Add(new PhysicalCellInfo
                    {
                        TableIndex = t, RowIndex = r, GridCol = k.Key, Span = 1, ElementIndex = -1,
                        IsVirtual = true, IsVMergeContinue = true, IsBlank = true,
                        PhysicalKind = "merge_cont", WidthTwips = 0, HeightTwips = k.Value.HeightTwips
                    });
            }
            // Widths are computed only after all rows of the table are in the map. Both width
            // lists are indexed by table position, which ColWidthOf relies on.
            map.TableColumnWidths.Add(ComputeColumnWidths(map, t));
            map.TableTotalWidths.Add(map.TableColumnWidths[^1].Sum());
        }
        return map;
    }

    /// <summary>各列宽度 = 取该列所有非虚拟单元格宽度（twips）的最大值（tblLayout=fixed 的等效列宽）。</summary>
    private static List<long> ComputeColumnWidths(PhysicalCellMap map, int tableIndex)
    {
        // Each real cell with a known width spreads that width evenly over the grid columns it
        // spans, and each column keeps the largest share it sees. For example, a 2400-twip cell
        // spanning two columns gives 1200 to each; if another row has a 1500-twip single cell in
        // the first of them, that column becomes 1500.
        var colWidths = new Dictionary<int, List<long>>();
        int maxGridCol = 0;
        foreach (var c in map.Cells.Where(x => x.TableIndex == tableIndex && !x.IsVirtual && x.WidthTwips > 0))
        {
            // Integer division with a floor of 1 keeps every share positive, even for very narrow
            // cells.
            long perGrid = Math.Max(1L, c.WidthTwips / Math.Max(1, c.Span));
            for (int g = c.GridCol; g < c.GridCol + c.Span; g++)
            {
                if (!colWidths.TryGetValue(g, out var l)) colWidths[g] = l = [];
                l.Add(perGrid);
                maxGridCol = Math.Max(maxGridCol, g);
            }
        }
        var cols = new List<long>();
        // Columns are listed up to the highest one that received a width. Any column in between
        // with no share gets 680, and a table with no widths at all still yields one entry of 680.
        for (int c = 0; c <= maxGridCol; c++)
            cols.Add(colWidths.TryGetValue(c, out var l) && l.Count > 0 ? l.Max() : 680L);
        return cols;
    }

    private static List<long> ReadGridWidths(Table table)
    {
        var list = new List<long>();
        var tg = table.Elements<TableGrid>().FirstOrDefault();
        if (tg is not null)
            foreach (var gc in tg.Elements<GridColumn>())
            {
                // twips
                if (gc.Width?.Value is { } wv && long.TryParse(wv, out long gw) && gw > 0) list.Add(gw);
                else list.Add(0);
            }

        var rows = table.Elements<TableRow>().ToList();
        int maxCells = rows.Select(r => r.Elements<TableCell>().Count()).DefaultIfEmpty(0).Max();
        if (list.Count != maxCells || list.Count == 0 || list.All(x => x == 0))
        {
            // 网格缺失或与行不符：按单元格最多的行推算（gridSpan 均分）
            var widest = rows.OrderByDescending(r => r.Elements<TableCell>().Count()).FirstOrDefault();
            if (widest is not null)
            {
                var fromRow = new List<long>();
                foreach (var tc in widest.Elements<TableCell>())
                {
                    int span = Math.Max(1, tc.TableCellProperties?.GridSpan?.Val?.Value ?? 1);
                    long width = CellWidthOf(tc);
                    long perGrid = span > 1 && width > 0 ? width / span : width;
                    for (int s = 0; s < span; s++) fromRow.Add(perGrid);
                }
                if (fromRow.Count == maxCells && fromRow.Sum() > 0) return fromRow;
            }
            if (list.Count == 0 || list.All(x => x == 0))
            {
                var first = rows.FirstOrDefault();
                if (first is not null)
                    foreach (var tc in first.Elements<TableCell>())
                    {
                        long width = CellWidthOf(tc);
                        if (width > 0) list.Add(width);
                    }
            }
        }
        return list;
    }

    /// <summary>
    /// Parses the tcW width as a whole number. A missing, non-numeric or non-positive value gives
    /// 0, which callers treat as unknown and replace with column widths or fixed fallbacks.
    /// </summary>
    private static long CellWidthOf(TableCell tc) =>
        tc.TableCellProperties?.TableCellWidth?.Width?.Value is { } gw && long.TryParse(gw, out long gWidth) && gWidth > 0 ? gWidth : 0;

    /// <summary>
    /// The height comes from the trHeight of the row that contains the cell, so every cell in a row
    /// reports the same value. 0 means the row sets no height.
    /// </summary>
    private static long RowHeightOf(TableCell tc)
    {
        var tr = tc.Ancestors<TableRow>().FirstOrDefault();
        var trh = tr?.TableRowProperties?.GetFirstChild<TableRowHeight>();
        if (trh?.Val?.Value is { } v && v > 0) return v;
        return 0;
    }

    private static long MaxRowWidth(List<TableRow> rows)
    {
        long max = 0;
        foreach (var r in rows)
        {
            long w = 0;
            foreach (var tc in r.Elements<TableCell>())
                if (tc.TableCellProperties?.TableCellWidth?.Width?.Value is { } gw && long.TryParse(gw, out long gWidth))
                    w += gWidth;
            max = Math.Max(max, w);
        }
        return max;
    }

    // =====================================================================
    // 过滤（决定 PhysicalKind）
    // =====================================================================

    private static void FilterCells(PhysicalCellMap map)
    {
        // 第一趟：逐格物理分类
        foreach (var c in map.Cells)
        {
            // The order of the tests decides the kind, because each match ends with continue.
            // Blank cells become "input" before any text test runs. Free-text keywords are tested
            // before titles, so a cell holding "特长" becomes free_text_label even though it would
            // also match a section title.
            if (c.IsVirtual) { c.PhysicalKind = "merge_cont"; continue; }
            var text = c.Text;
            if (c.IsBlank) { c.PhysicalKind = "input"; continue; }
            // 自由文本行不参与表格语义矩阵匹配
            if (FreeTextCatalog.Any(f => f.Keywords.Any(k => text.Contains(k)))) { c.PhysicalKind = "free_text_label"; continue; }
            // For example, a long note such as "紧急时请联系亲友" is ignored here. This happens before the
            // emergency-row label test, so it is never taken for a field label.
            if ((text.Contains("紧急时") || text.Contains("亲友")) && text.Length > 6) { c.PhysicalKind = "ignored"; continue; } // 含"紧急时"/"亲友"的长文本说明格不作标签
            // In a row that also holds an emergency cell, a cell whose text contains 姓名, 关系, 称谓,
            // 电话 or 手机 becomes a label. This happens before the unit, option and basic-catalog
            // tests run.
            if (IsEmergencyContextRow(map, c) && EmergencyRowLabelMap.Keys.Any(k => AppConfig.Normalize(text).Contains(k))) { c.PhysicalKind = "label"; continue; } // 紧急联系人行的姓名/关系/电话裸名
            // A unit matches either as the whole text or after bracketed parts are removed. For
            // example, "岁（周岁）" trims to "岁" and counts as a unit.
            if (UnitTexts.Contains(text) || UnitTexts.Contains(TrimParen(text))) { c.PhysicalKind = "unit"; continue; }
            if (IsOptionCell(text)) { c.PhysicalKind = "option"; continue; }
            // 章节标题须独占该行或几乎占满整行，避免把值列中含"荣誉"等词的内容行当作段切分点。
            if (MatchSectionTitle(text) is not null && IsTitleCell(map, c)) { c.PhysicalKind = "title"; continue; }
            if (text.Contains("照片") || text.Contains("相片") || text.Contains("一寸") || text.Contains("免冠")) { c.PhysicalKind = "photo"; continue; }
            // Catalog labels, matched exactly or by containing a catalog keyword, are labels.
            // Other text is a label only if it looks like a field name and has a blank real cell
            // somewhere to its right in the same row. Everything left over is ignored.
            if (MatchBasic(text) is not null) { c.PhysicalKind = "label"; continue; }
            // 目录外的新增字段：像字段名且右侧有空输入格 → 按扫描件结构视为标签
            bool isHeaderLikeText = IsPlausibleLabel(text) && HasRightBlankInput(map, c);
            if (isHeaderLikeText) { c.PhysicalKind = "label"; continue; }
            c.PhysicalKind = "ignored";
        }

        // 第二趟：按段判表头——同一行命中同一重复组目录 ≥2 个列键即为表头行
        foreach (var (sectionId, tableIndex, startRow, endRow) in SplitSections(map))
            foreach (var (groupPath, _, cols) in GroupCatalog)
            {
                // Sections are recomputed here from the titles the first pass just set. A group
                // tied to another section id in GroupSectionMap is skipped, so family_members
                // columns are sought only inside the family section.
                if (GroupSectionMap.TryGetValue(groupPath, out var expectedSection) && expectedSection != sectionId) continue;
                foreach (var rowGroup in map.Cells
                    .Where(c => c.TableIndex == tableIndex && c.RowIndex >= startRow && c.RowIndex <= endRow && !c.IsVirtual)
                    .GroupBy(c => c.RowIndex))
                {
                    // Collects distinct column keys from the non-blank cells of one row. For
                    // example, a row with 入学时间 and 专业 yields start_date and major. With two or
                    // more keys, every cell in that row matching any key is marked header,
                    // overwriting its first-pass kind.
                    var matched = new HashSet<string>();
                    foreach (var c in rowGroup)
                    {
                        var key = MatchColumnKey(cols, c.Text);
                        if (key is not null && !c.IsBlank) matched.Add(key);
                    }
                    if (matched.Count >= 2)
                        foreach (var c in rowGroup)
                            if (MatchColumnKey(cols, c.Text) is not null) c.PhysicalKind = "header";
                }
            }

        // The count covers merge continuations, units, ignored cells and any cell still marked
        // spacer. BuildCatalogModel copies it into FilteredCellCount.
        map.FilteredCount = map.Cells.Count(c => c.PhysicalKind is "merge_cont" or "unit" or "ignored" or "spacer");
    }

    // =====================================================================
    // 表→语义建模：语义路径 + 标签 + 段 + 角色 + 数据类型 + 待选值 + 置信度
    // =====================================================================

    public static string? MatchSectionTitle(string text)
    {
        // Catalog entries are scanned in declaration order and the first contained keyword wins.
        // So "获得荣誉" gives honors, while a text holding both "家庭情况" and "特长" gives family, because
        // family is listed earlier.
        foreach (var (id, kws) in SectionCatalog)
            if (kws.Any(k => text.Contains(k))) return id;
        return null;
    }

    // 单元格是否为章节标题：该行仅此一个非空格，或其跨度几乎占满整行（≥ max(2, 总跨度-1)）。
    private static bool IsTitleCell(PhysicalCellMap map, PhysicalCellInfo c)
    {
        // Blank cells count toward totalSpan but not toward the single-non-blank test. For
        // example, a title spanning 5 columns next to a text cell of span 1 has totalSpan 6 and
        // threshold max(2,5)=5, so it is a title. A title of span 4 in that row would not be.
        var rowCells = map.Cells.Where(x => x.TableIndex == c.TableIndex && x.RowIndex == c.RowIndex && !x.IsVirtual).ToList();
        if (rowCells.Where(x => !x.IsBlank).ToList().Count == 1) return true;   // 该行仅此一个非空格
        int totalSpan = rowCells.Sum(x => x.Span);
        return c.Span >= Math.Max(2, totalSpan - 1);
    }

    /// <summary>按基本信息目录匹配标签 → 返回语义路径；匹配不上 → null。</summary>
    public static string? MatchBasic(string text)
    {
        // Runs two passes: an exact normalized match anywhere in the catalog beats any containment
        // match. So "紧急联系电话" resolves to emergency_contact.phone exactly, instead of basic.mobile
        // through the contained keyword "联系电话". In the containment pass, the earliest catalog
        // entry wins.
        var n = AppConfig.Normalize(text);
        foreach (var (keys, def) in BasicCatalog)
            if (keys.Any(k => AppConfig.Normalize(k) == n)) return def.Path;
        foreach (var (keys, def) in BasicCatalog)
            if (keys.Any(k => n.Contains(AppConfig.Normalize(k)))) return def.Path;
        return null;
    }

    /// <summary>
    /// Unlike MatchBasic, equality and containment are tested together for each entry, so the first
    /// column whose keyword the text equals or contains wins. For example, in the honors group
    /// "获奖时间" matches the date column first.
    /// </summary>
    private static string? MatchColumnKey((string[] Keywords, GroupColDef Col)[] cols, string text)
    {
        var n = AppConfig.Normalize(text);
        foreach (var (keywords, def) in cols)
            if (keywords.Any(k => AppConfig.Normalize(k) == n || n.Contains(AppConfig.Normalize(k)))) return def.ColumnKey;
        return null;
    }

    /// <summary>状态选项单元格判定：按 □/口 切分后有 2–8 个短项（≤6 字），
    /// 或为孤立的枚举选项词组（如「未婚已婚」）。</summary>
    private static bool IsOptionCell(string text)
    {
        // Half-width and full-width spaces are removed first. Text that is empty or longer than 32
        // characters is never an option cell.
        var t = text.Replace(" ", "").Replace("　", "");
        if (t.Length == 0 || t.Length > 32) return false;
        // "户口" is removed first, so "户口所在地" stays one item. The text is then split on both "□"
        // and "口", and separator punctuation is trimmed off each piece. For example, "□男□女" gives
        // two items of length 1, which counts as an option cell.
        var items = Regex.Split(t.Replace("户口", ""), "[□口]").Select(x => x.Trim('：', ':', '。', '、')).Where(x => x.Length > 0).ToList();
        int segments = items.Count;
        // The fixed words below catch options printed without boxes, which the split above would
        // leave as a single item.
        if (segments >= 2 && segments <= 8 && items.All(x => x.Length <= 6)) return true;
        return t is "未婚已婚" or "已婚未婚" or "是否" or "男女" or "是□否" or "非农业农业" or "农业非农业";
    }

    /// <summary>标签是否足够像字段名：归一化后 2–12 个汉字/拉丁字母/数字，且不含圈号序号。</summary>
    private static bool IsPlausibleLabel(string text)
    {
        // Slashes, enumeration commas and middle dots are removed before counting, so "手机/电话"
        // counts as four characters. Any other character outside CJK ideographs, Latin letters and
        // digits makes the pattern fail.
        var t = AppConfig.Normalize(text).Replace("/", "").Replace("、", "").Replace("·", "");
        if (t.Length < 2 || t.Length > 12) return false;
        return Regex.IsMatch(t, @"^[\u4e00-\u9fa5A-Za-z0-9]{2,12}$")
            && !t.Any(c => "①②③④⑤⑥⑦⑧⑨⑩".Contains(c));
    }

    /// <summary>标签同行右侧有空输入格即返回 true（凭扫描件结构证据，不凭目录知识）。</summary>
    private static bool HasRightBlankInput(PhysicalCellMap map, PhysicalCellInfo c) =>
        map.Cells.Any(x => x.TableIndex == c.TableIndex && x.RowIndex == c.RowIndex
            && !x.IsVirtual && x.GridCol >= c.GridCol + c.Span && x.IsBlank);

    /// <summary>
    /// Removes every bracketed part, and half-width and full-width brackets may be mixed. For
    /// example, "身高（cm）" becomes "身高". A bracket that is never closed is left in place.
    /// </summary>
    private static string TrimParen(string s) => Regex.Replace(s, @"[（(][^）)]*[）)]", "").Trim();

    // =====================================================================
    // 分段——identifies semantic section boundaries
    // =====================================================================

    /// <summary>将物理行序列切成语义段。按目录关键词识别段标题，后续行归属该段。</summary>
    private static List<(string SectionId, int TableIndex, int StartRow, int EndRow)> SplitSections(PhysicalCellMap map)
    {
        // Titles come in map order, which is table order and then row order. Each title's range
        // runs from its own row to the row before the next title in the same table, or otherwise
        // to that table's last row.
        var titles = map.Cells.Where(c => c.PhysicalKind == "title")
            .Select(c => (Norm: MatchSectionTitle(c.Text), c.TableIndex, c.RowIndex))
            .ToList();
        var result = new List<(string, int, int, int)>();
        if (titles.Count == 0)
        {
            // Without any title, a single basic_information range is made on table 0. Its end row
            // is the highest row index found in any table.
            int maxRow = map.Cells.Count > 0 ? map.Cells.Max(c => c.RowIndex) : 0;
            result.Add(("basic_information", 0, 0, maxRow));
            return result;
        }

        // 标题行之前的行归属 basic_information
        var first = titles[0];
        // Tables before the first title's table, and rows before the first title within its table,
        // are basic_information.
        for (int t = 0; t < first.TableIndex; t++)
            result.Add(("basic_information", t, 0, map.Cells.Where(c => c.TableIndex == t).Select(c => c.RowIndex).DefaultIfEmpty(0).Max()));
        // For example, if the first title is at table 1 row 4, the whole of table 0 and rows 0 to
        // 3 of table 1 become basic_information ranges.
        if (first.RowIndex > 0)
            result.Add(("basic_information", first.TableIndex, 0, first.RowIndex - 1));

        for (int i = 0; i < titles.Count; i++)
        {
            int startRow = titles[i].RowIndex;
            int endRow = i + 1 < titles.Count && titles[i + 1].TableIndex == titles[i].TableIndex
                ? titles[i + 1].RowIndex - 1
                : map.Cells.Where(c => c.TableIndex == titles[i].TableIndex).Max(c => c.RowIndex);
            result.Add((titles[i].Norm!, titles[i].TableIndex, startRow, endRow));
        }
        return result;
    }

    /// <summary>物理识别 + 目录映射构建建模（纯规则层，不依赖 AI）。</summary>
    private static SemanticFormModel BuildCatalogModel(
        PhysicalCellMap map,
        List<(string SectionId, int TableIndex, int StartRow, int EndRow)> sections)
    {
        // ParserSource starts as "catalog" and is changed only by MergeAiResult. freeTextLines
        // gathers free-text labels from all ranges under their catalog section, to be emitted
        // later as free_text sections. pendingCounts keeps the unknown-field counter for each
        // section id across all ranges that share that id.
        var model = new SemanticFormModel { PhysicalCellCount = map.Cells.Count, FilteredCellCount = map.FilteredCount, ParserVersion = ParserVersion, ParserSource = "catalog" };
        var sectionsList = new List<SemanticSection>();
        var freeTextLines = new Dictionary<string, List<SemanticField>>(StringComparer.Ordinal);
        var pendingCounts = new Dictionary<string, int>(StringComparer.Ordinal);

        foreach (var (sectionId, tableIndex, startRow, endRow) in sections)
        {
            // One SemanticSection is created per range. A section id that covers several ranges,
            // such as basic_information spread over two tables, therefore appears as several
            // sections.
            var section = new SemanticSection { SectionId = sectionId, Title = SectionTitleOf(sectionId), Kind = "normal" };
            var physicalRows = map.Cells.Where(c => c.TableIndex == tableIndex && c.RowIndex >= startRow && c.RowIndex <= endRow).ToList();

                // ---- 重复组识别（教育/社会/获奖/家庭）----
                RepeatedGroupDef? group = null;
                // A group is tried only in its mapped section. It needs a header row with at least
                // two header cells and at least two distinct match results; Distinct also counts a
                // null as one value. The loop stops at the first group that BuildGroup accepts,
                // and BuildGroup returns null below two columns.
                foreach (var catalogGroup in GroupCatalog)
                {
                    if (GroupSectionMap.TryGetValue(catalogGroup.Path, out var expectedSection) && expectedSection != sectionId) continue;
                    // 表头特征：同一 header 行 ≥2 格，且命中的目录列键（去重）≥2
                    var hdrRow = physicalRows
                        .Where(c => c.PhysicalKind == "header")
                        .GroupBy(c => c.RowIndex)
                        .FirstOrDefault(rg => rg.Count() >= 2 && rg.Select(c => MatchColumnKey(catalogGroup.Cols, c.Text)).Distinct().Count() >= 2);
                    if (hdrRow is null) continue;
                    group = BuildGroup(map, catalogGroup, hdrRow.Key, tableIndex, endRow);
                    if (group is not null && group.Columns.Count >= 2) break;
                }
                if (group is not null) section.Group = group;

                // ---- 标签字段（物理级 = label）----
                int pendingCount = pendingCounts.GetValueOrDefault(sectionId);
                // Labels are processed in row order and then column order. When a group was found,
                // labels lying on the section's first header row are skipped.
                foreach (var c in physicalRows.Where(x => x.PhysicalKind == "label").OrderBy(x => x.RowIndex).ThenBy(x => x.GridCol))
                {
                    if (group is not null && c.RowIndex == physicalRows.First(x => x.PhysicalKind == "header").RowIndex) continue;
                    var labelText = TrimLabel(c.Text);
                    // Labels in an emergency row try the bare-name map first, by containment.
                    // Otherwise a basic-catalog emergency_contact path is taken only if no other
                    // label in the row already maps to it. For example, with "紧急联系人" and "电话" in
                    // one row, the first gets emergency_contact.name and the second gets
                    // emergency_contact.phone. With "紧急联系人" and "姓名", only "姓名" is kept.
                    if (IsEmergencyContextRow(map, c))
                    {
                        // 紧急联系人上下文行（姓名/关系/电话裸名）→ owner 显式 = emergency_contact
                        var emergencyPath = EmergencyRowLabelMap.FirstOrDefault(kv => AppConfig.Normalize(labelText).Contains(kv.Key)).Value
                            ?? (MatchBasic(labelText) is { } bp && bp.StartsWith("emergency_contact.")
                                && !physicalRows.Any(x => x != c && x.PhysicalKind == "label" && x.RowIndex == c.RowIndex
                                    && EmergencyRowLabelMap.FirstOrDefault(kv => AppConfig.Normalize(TrimLabel(x.Text)).Contains(kv.Key)).Value == bp) ? bp : null);
                        if (emergencyPath is not null)
                            section.Fields.Add(new SemanticField
                            {
                                SemanticPath = emergencyPath, Label = labelText, SectionId = sectionId,
                                Owner = SemanticOwnerKind.EmergencyContact,
                                Role = emergencyPath.EndsWith(".name") ? SemanticRoleKind.Name : emergencyPath.EndsWith(".phone") ? SemanticRoleKind.Phone : SemanticRoleKind.Relation,
                                DataType = "text", RecognizedBy = "catalog", Confidence = 1.0,
                            });
                    }
                    else
                    {
                        var path = MatchBasic(labelText);
                        // 邮编行上下文消歧：户籍行的"邮编"→ registered_postcode，而非 current_postcode
                        if (path == "basic.current_postcode" && IsHukouRow(map, c)) path = "basic.registered_postcode";
                        if (path is null)
                        {
                            // Unmatched labels get "unknown.{section}.{n}" with n counting from 1
                            // across all ranges of the section id, at confidence 0.3.
                            section.Fields.Add(new SemanticField
                            {
                                SemanticPath = $"unknown.{sectionId}.{++pendingCount}", Label = labelText,
                                SectionId = sectionId, Owner = SemanticOwnerKind.User, Role = SemanticRoleKind.Unknown,
                                DataType = "text", RecognizedBy = "catalog", Confidence = 0.3,
                            });
                        }
                        else
                        {
                            // The path, including the postcode substitution above, is always a
                            // BasicCatalog path, so First finds its entry. Options are looked up
                            // by the normalized label and then by the entry's first keyword. For
                            // example, the label "婚姻" falls back to the "婚姻状况" options 未婚 and 已婚.
                            var entry = BasicCatalog.First(b => b.Def.Path == path);
                            var info = entry.Def;
                            var field = new SemanticField
                            {
                                SemanticPath = path, Label = labelText, SectionId = sectionId,
                                Owner = info.Owner, Role = info.Role, DataType = info.DataType,
                                RecognizedBy = "catalog", Confidence = 1.0,
                            };
                            if (EnumCatalog.TryGetValue(AppConfig.Normalize(field.Label), out var opts) || EnumCatalog.TryGetValue(entry.Keywords[0], out opts))
                                field.Options = [.. opts];
                            section.Fields.Add(field);
                        }
                    }
                }
                // Stored so that a later range with the same id continues the numbering. For
                // example, unknown.basic_information.1 and .2 in table 0 are followed by .3 in
                // table 1.
                pendingCounts[sectionId] = pendingCount;

                foreach (var ft in physicalRows.Where(x => x.PhysicalKind == "free_text_label"))
                {
                    // The section is the first FreeTextCatalog entry whose keyword the cell
                    // contains. hobbies is listed first, so a label holding keywords of both
                    // entries goes to hobbies. Every key other than hobbies gets the
                    // self_statement path.
                    var key = FreeTextCatalog.First(entry => entry.Keywords.Any(k => ft.Text.Contains(k))).SectionId;
                    var path = key switch { "hobbies" => "hobbies", _ => "self_statement" };
                    var f = new SemanticField { SemanticPath = path, Label = TrimLabel(ft.Text), SectionId = key, Owner = SemanticOwnerKind.User, Role = SemanticRoleKind.FreeText, DataType = "long_text", RecognizedBy = "catalog", Confidence = 1.0 };
                    if (!freeTextLines.TryGetValue(key, out var lines)) freeTextLines[key] = lines = [];
                    lines.Add(f);
                }

                // Each photo cell adds one basic.photo field. When binding, Bind targets the first
                // photo cell in the whole map for every such field.
                foreach (var c in physicalRows.Where(x => x.PhysicalKind == "photo"))
                    section.Fields.Add(new SemanticField { SemanticPath = "basic.photo", Label = "照片", SectionId = sectionId, Owner = SemanticOwnerKind.User, Role = SemanticRoleKind.Unknown, DataType = "photo", RecognizedBy = "catalog", Confidence = 1.0 });

                sectionsList.Add(section);
            }

        // One free_text section per collected key is appended after all the normal sections,
        // holding that key's labels from every range.
        foreach (var (key, lines) in freeTextLines)
        {
            var ftSection = new SemanticSection { SectionId = key, Title = SectionTitleOf(key), Kind = "free_text" };
            ftSection.Fields.AddRange(lines);
            sectionsList.Add(ftSection);
        }
        model.Sections.AddRange(sectionsList);

        return model;
    }

    /// <summary>
    /// Removes bracketed notes, then trailing colons and spaces. For example, "出生年月（公历）：" becomes
    /// "出生年月".
    /// </summary>
    private static string TrimLabel(string s) => TrimParen(s).TrimEnd('：', ':', ' ', '　');

    /// <summary>
    /// Reads the header cells from left to right and takes each catalog column key once, from the
    /// first cell that matches it. The column's label keeps the header text with brackets removed,
    /// which BindGroup later compares against. A group with fewer than two distinct columns is
    /// rejected.
    /// </summary>
    private static RepeatedGroupDef? BuildGroup(
        PhysicalCellMap map,
        (string Path, string Title, (string[] Keywords, GroupColDef Col)[] Cols) catalogGroup,
        int headerRow,
        int tableIndex,
        int sectionEnd)
    {
        var headerCells = map.Cells
            .Where(c => c.TableIndex == tableIndex && c.RowIndex == headerRow && !c.IsVirtual)
            .OrderBy(c => c.GridCol)
            .ToList();

        var group = new RepeatedGroupDef { Path = catalogGroup.Path, Title = catalogGroup.Title };
        foreach (var hc in headerCells)
        {
            var key = MatchColumnKey(catalogGroup.Cols, hc.Text);
            if (key is null || group.Columns.Any(x => x.GroupColumnKey == key)) continue;
            var col = catalogGroup.Cols.First(c => c.Col.ColumnKey == key).Col;
            group.Columns.Add(new SemanticField
            {
                SemanticPath = catalogGroup.Path + "[]." + key,
                Label = TrimParen(hc.Text), GroupPath = catalogGroup.Path,
                GroupColumnKey = key, Owner = col.Owner,
                Role = col.Role, DataType = col.DataType,
                RecognizedBy = "catalog", Confidence = 1.0,
            });
        }

        if (group.Columns.Count < 2) return null;

        int slotRowCount = 0;
        // Rows below the header count as slots while every real cell in them is blank or a unit.
        // The first row with any other text ends the count, while rows holding only virtual cells
        // are skipped without ending it. For example, header row 5, blank rows 6 to 8 and a text
        // row 9 give 3 slots.
        for (int r = headerRow + 1; r <= sectionEnd; r++)
        {
            var rowCells = map.Cells.Where(c => c.TableIndex == tableIndex && c.RowIndex == r && !c.IsVirtual).ToList();
            if (rowCells.Count == 0) continue;
            if (!rowCells.All(c => c.IsBlank || c.PhysicalKind == "unit")) break;
            slotRowCount++;
        }
        // Clamped to the range 1 to 12. A header followed directly by text still gets one slot,
        // and a long blank table gets at most twelve.
        group.SlotCount = Math.Clamp(slotRowCount, 1, 12);

        return group;
    }

    /// <summary>
    /// Ids outside this list, including section ids invented by the AI, are used as their own
    /// title.
    /// </summary>
    private static string SectionTitleOf(string id) => id switch
    {
        "basic_information" => "基本信息",
        "education_experience" => "教育经历",
        "social_practice" => "社会实践",
        "honors" => "获得荣誉",
        "family" => "家庭情况",
        "hobbies" => "特长爱好",
        "self_statement" => "个人简介",
        _ => id,
    };

    // =====================================================================
    // AI 段表达（SectionRepresentation）：按语义段逐行列出格子类型与文本、空输入格数
    // =====================================================================

    private static string BuildSectionRepresentation(
        PhysicalCellMap map,
        List<(string SectionId, int TableIndex, int StartRow, int EndRow)> sections)
    {
        // Produces one block per range. Each row lists its real non-blank cells as kind:text in
        // column order, followed by the number of blank inputs, for example "[行1] label:姓名 |
        // label:性别 | 空输入格×2". Row numbers restart at 1 in each range, and rows holding only
        // virtual cells are left out.
        var sb = new StringBuilder();
        foreach (var (sectionId, tableIndex, startRow, endRow) in sections)
        {
            sb.AppendLine($"SECTION {sectionId}（{SectionTitleOf(sectionId)}）:");

            foreach (var rg in map.Cells.Where(c => c.TableIndex == tableIndex && c.RowIndex >= startRow && c.RowIndex <= endRow)
                .GroupBy(c => c.RowIndex).OrderBy(g => g.Key))
            {
                var labels = rg.Where(c => !c.IsVirtual && !c.IsBlank).OrderBy(c => c.GridCol)
                    .Select(c => c.PhysicalKind + ":" + TrimParen(c.Text)).ToList();
                int blanks = rg.Count(c => !c.IsVirtual && c.IsBlank);
                if (labels.Count == 0 && blanks == 0) continue;
                sb.Append($"  [行{rg.Key - startRow + 1}] ");
                if (labels.Count > 0) sb.Append(string.Join(" | ", labels));
                if (blanks > 0) sb.Append(labels.Count > 0 ? $" | 空输入格×{blanks}" : $"空输入格×{blanks}");
                sb.AppendLine();
            }
        }
        return sb.ToString();
    }

    // =====================================================================
    // AI 补齐回写
    // =====================================================================

    private static void MergeAiResult(
        SemanticFormModel model,
        PhysicalCellMap map,
        ScannedSemanticResponse resp,
        out bool participated)
    {
        // participated reflects only whether the response is non-empty, before any field is
        // accepted. The dictionary keys each existing field by its normalized label and keeps the
        // first field when labels repeat.
        participated = resp.Fields.Count > 0 || resp.Groups.Count > 0;
        var allFieldsDict = new Dictionary<string, SemanticField>(StringComparer.Ordinal);
        foreach (var s in model.Sections)
            foreach (var f in s.Fields)
                if (!allFieldsDict.ContainsKey(AppConfig.Normalize(f.Label))) allFieldsDict[AppConfig.Normalize(f.Label)] = f;

        foreach (var fOut in resp.Fields)
        {
            // Entries missing a label or a path are skipped without any effect.
            if (string.IsNullOrWhiteSpace(fOut.Label) || string.IsNullOrWhiteSpace(fOut.SemanticPath)) continue;
            var key = AppConfig.Normalize(fOut.Label);
            {
                var aiOwner = ParseOwner(fOut.Owner);
                SemanticField? f = null;
                // separate duplicate name fields occurring in different sections (emergency_contact vs child): match by (label,owner)
                if (allFieldsDict.TryGetValue(key, out var matched))
                {
                    // For a repeated label such as "姓名", used both for the user and for an
                    // emergency contact, a non-user owner from the AI selects the first field that
                    // has that owner and label. Otherwise the first field with the label is the
                    // one overwritten.
                    if (aiOwner != SemanticOwnerKind.User)
                    {
                        var sameSectionAI = model.Sections.SelectMany(s => s.Fields).FirstOrDefault(x => x.Owner == aiOwner && AppConfig.Normalize(x.Label) == key);
                        if (sameSectionAI is not null) f = sameSectionAI;
                    }
                    if (f is null) f = matched;
                }
                if (f is null)
                {
                    // 物理证据门：AI 给出的标签在扫描件中无对应格则不落入模型
                    bool hasPhysicalAnchor = map.Cells.Any(c => !c.IsVirtual && AppConfig.Normalize(c.Text) == key && IsPlausibleLabel(c.Text));
                    // A new field is created only if some real cell has exactly this normalized
                    // text and passes IsPlausibleLabel. It goes into the section with the AI's
                    // section id, otherwise the first section, otherwise a new section added once.
                    // It is also registered under its label, so a repeated AI entry updates the
                    // same field.
                    if (!hasPhysicalAnchor) continue;
                    var sec = model.Sections.FirstOrDefault(s => s.SectionId == fOut.SectionId)
                        ?? model.Sections.FirstOrDefault()
                        ?? new SemanticSection { SectionId = fOut.SectionId, Title = fOut.SectionId };
                    if (model.Sections.All(s => !ReferenceEquals(s, sec))) model.Sections.Add(sec);
                    f = new SemanticField { Label = fOut.Label, RecognizedBy = "ai" };
                    sec.Fields.Add(f);
                    allFieldsDict[key] = f;
                }
                // Path, owner, role, confidence and source are overwritten for every accepted
                // entry. Section id, data type, options and group fields change only when the AI
                // supplied them. Unrecognised owner and role strings become User and Unknown, and
                // option lists lose blank and duplicate entries.
                f.SemanticPath = fOut.SemanticPath;
                f.SectionId = string.IsNullOrWhiteSpace(fOut.SectionId) ? f.SectionId : fOut.SectionId;
                f.Owner = aiOwner;
                f.Role = ParseRole(fOut.Role);
                f.DataType = string.IsNullOrWhiteSpace(fOut.DataType) ? f.DataType : fOut.DataType;
                if (fOut.Options.Count > 0) f.Options = fOut.Options.Where(o => !string.IsNullOrWhiteSpace(o)).Distinct().ToList();
                if (!string.IsNullOrWhiteSpace(fOut.GroupPath))
                {
                    f.GroupPath = fOut.GroupPath;
                    f.GroupColumnKey = fOut.GroupColumnKey;
                }
                f.Confidence = fOut.Confidence;
                f.RecognizedBy = "ai";
            }
        }

        // ---- Owner 与路径一致化：
        // owner = emergency_contact 但路径不在 emergency_contact.* → 按标签补路径，补不上则退回 user；
        // 路径属 emergency_contact.* 而 owner = user → 纠正为 emergency_contact。
        foreach (var f in model.Sections.SelectMany(s => s.Fields))
        {
            // The check runs over every field in the model, including catalog fields the AI never
            // touched. For example, an EmergencyContact field labelled "联系电话" gets
            // emergency_contact.phone, because the label contains "电话".
            if (f.Owner == SemanticOwnerKind.EmergencyContact && !f.SemanticPath.StartsWith("emergency_contact."))
            {
                var emergencyPath = EmergencyRowLabelMap.FirstOrDefault(kv => AppConfig.Normalize(f.Label).Contains(kv.Key)).Value;
                if (emergencyPath is not null) f.SemanticPath = emergencyPath;
                else f.Owner = SemanticOwnerKind.User;
            }
            if (f.SemanticPath.StartsWith("emergency_contact.") && f.Owner == SemanticOwnerKind.User)
                f.Owner = SemanticOwnerKind.EmergencyContact;
        }

        // ---- AI 重复组回写（title/columns/slotCount）----
        foreach (var gOut in resp.Groups)
        {
            // Groups without a path or with fewer than two columns are ignored. The target section
            // is one already marked repeated with the same group path, otherwise one with the AI's
            // section id, otherwise a new section added to the model.
            if (string.IsNullOrWhiteSpace(gOut.Path) || gOut.Columns.Count < 2) continue;
            var sec = model.Sections.FirstOrDefault(s => s.Kind == "repeated" && s.Group?.Path == gOut.Path)
                ?? model.Sections.FirstOrDefault(s => s.SectionId == gOut.SectionId);
            if (sec is null)
            {
                sec = new SemanticSection { SectionId = gOut.SectionId, Title = gOut.Title };
                model.Sections.Add(sec);
            }
            // An existing group is extended, not replaced. A column is added only when no current
            // column has the same normalized label.
            var group = sec.Group ?? new RepeatedGroupDef { Path = gOut.Path, Title = gOut.Title };
            foreach (var colLabel in gOut.Columns)
            {
                if (!group.Columns.Any(x => AppConfig.Normalize(x.Label) == AppConfig.Normalize(colLabel)))
                {
                    // When the path is not a catalog group, FirstOrDefault returns the default
                    // tuple whose Cols is null, so the chain yields null. The key then becomes
                    // col_N, where N is the current column count; for example, a fourth column
                    // added to a three-column group gets col_3.
                    var colKeywords = GroupCatalog.FirstOrDefault(g => g.Path == gOut.Path).Cols?.FirstOrDefault(c => c.Keywords.Any(k => AppConfig.Normalize(k) == AppConfig.Normalize(colLabel))).Col?.ColumnKey
                        ?? $"col_{group.Columns.Count}";
                    group.Columns.Add(new SemanticField
                    {
                        SemanticPath = gOut.Path + "[]." + colKeywords,
                        Label = colLabel, GroupPath = gOut.Path, GroupColumnKey = colKeywords,
                        Owner = SemanticOwnerKind.User, Role = SemanticRoleKind.Unknown,
                        DataType = "text", RecognizedBy = "ai",
                    });
                }
            }
            // SlotCount changes only for a positive value from the AI. Marking the section
            // repeated makes Bind handle it through BindGroup.
            if (gOut.SlotCount > 0) group.SlotCount = gOut.SlotCount;
            sec.Group = group;
            sec.Kind = "repeated";
        }

        // Uses the same condition as participated, so the source label and the flag always agree.
        if (resp.Fields.Count > 0 || resp.Groups.Count > 0)
            model.ParserSource = "ai+catalog";
    }

    // AI 角色解析：将 AI 返回的字符串转为枚举
    public static SemanticOwnerKind ParseOwner(string? s) => (s ?? "").Trim().ToLowerInvariant() switch
    {
        "emergency_contact" => SemanticOwnerKind.EmergencyContact,
        "family_member" => SemanticOwnerKind.FamilyMember,
        "external" => SemanticOwnerKind.External,
        "organization" => SemanticOwnerKind.Organization,
        _ => SemanticOwnerKind.User,
    };
    /// <summary>
    /// Matching ignores case and surrounding spaces. Null, empty and unrecognised strings give
    /// Unknown, just as ParseOwner gives User for them.
    /// </summary>
    public static SemanticRoleKind ParseRole(string? s) => (s ?? "").Trim().ToLowerInvariant() switch
    {
        "name" => SemanticRoleKind.Name,
        "date" => SemanticRoleKind.Date,
        "phone" => SemanticRoleKind.Phone,
        "id_number" => SemanticRoleKind.IdNumber,
        "honor_title" => SemanticRoleKind.HonorTitle,
        "organization" => SemanticRoleKind.Organization,
        "relation" => SemanticRoleKind.Relation,
        "enum" => SemanticRoleKind.Enum,
        "free_text" => SemanticRoleKind.FreeText,
        "number" => SemanticRoleKind.Number,
        "address" => SemanticRoleKind.Address,
        _ => SemanticRoleKind.Unknown,
    };

    // =====================================================================
    // 绑定回写——语义字段 → 扫描件既有位置（docx 坐标仅在此）
    // =====================================================================

    /// <summary>绑定：把语义字段落到扫描件中的单元格（选项格 / 单位前 / 标签右侧空格 / 标签格后 / 照片格）。</summary>
    public static SemanticToDocxBinding Bind(PhysicalCellMap map, SemanticFormModel model)
    {
        // A section with a group is bound only through BindGroup, and its plain fields are not
        // visited here. Other fields try placements in order: photo cell, option cell, unit cell
        // right after the label, blank cells to the right, the label cell itself, and otherwise
        // unbound. The suffix of a target tells the writer how to place the value in that cell.
        var b = new SemanticToDocxBinding();
        foreach (var sec in model.Sections)
        {
            if (sec.Group is not null)
                BindGroup(map, b, sec, sec.Group);
            else
                foreach (var f in sec.Fields)
                {
                    if (f.DataType == "photo")
                    {
                        // Photo fields do not look for a label. The first real cell classified as
                        // photo receives an IMG target.
                        var pc = FindCellByKind(map, "photo");
                        if (pc is not null) b.Bindings.Add(new SemanticBinding { SemanticPath = f.SemanticPath, Target = $"TBL:{pc.TableIndex}:{pc.RowIndex}:{pc.ElementIndex}:IMG", Kind = "photo", LabelAnchor = $"TBL:{pc.TableIndex}:{pc.RowIndex}:{pc.ElementIndex}" });
                        else b.UnboundFields.Add(f);
                        continue;
                    }
                    // The row predicate narrows the label search. Emergency fields look only in
                    // emergency rows, the registered postcode only in 户籍 or 户口 rows, and the
                    // current postcode everywhere else, so two "邮编" cells bind to different
                    // fields.
                    Func<PhysicalCellInfo, bool>? rowPred = null;
                    if (f.Owner == SemanticOwnerKind.EmergencyContact) rowPred = c => IsEmergencyContextRow(map, c);              // 紧急联系人上下文行
                    else if (f.SemanticPath == "basic.registered_postcode") rowPred = c => IsHukouRow(map, c);                     // 户籍行邮编列
                    else if (f.SemanticPath == "basic.current_postcode") rowPred = c => !IsHukouRow(map, c);                       // 非户籍行邮编列
                    var labelCell = FindLabelCell(map, f.Label, rowPred);
                    if (labelCell is null) { b.UnboundFields.Add(f); continue; }
                    // A field with options binds to the first option cell to its right.
                    // OptionBoxChar records "口" when the cell uses that glyph, otherwise "□".
                    // Without an option cell the field falls through to the placements below.
                    if (f.Options.Count > 0)
                    {
                        var opt = RightCellOf(map, labelCell, c => c.PhysicalKind == "option");
                        if (opt is not null)
                        {
                            b.Bindings.Add(new SemanticBinding { SemanticPath = f.SemanticPath, Target = $"TBL:{opt.TableIndex}:{opt.RowIndex}:{opt.ElementIndex}:SYM", Kind = "sym", CellWidthTwips = opt.WidthTwips, CellHeightTwips = opt.HeightTwips, OptionBoxChar = opt.Text.Contains('口') ? "口" : "□", LabelAnchor = $"TBL:{labelCell.TableIndex}:{labelCell.RowIndex}:{labelCell.ElementIndex}" });
                            continue;
                        }
                    }
                    // Only the cell that starts exactly where the label ends is tested as a unit.
                    // A BEFORE target places the value ahead of the unit text, so with "身高 | cm"
                    // the number goes in front of "cm".
                    var unitCell = map.Cells.FirstOrDefault(c => c.TableIndex == labelCell.TableIndex && c.RowIndex == labelCell.RowIndex && !c.IsVirtual && c.GridCol == labelCell.GridCol + labelCell.Span);
                    // 长文本字段：遇紧邻 unit 列（如「特长爱好（限300字）」右侧「字」）也不走 BEFORE，仍按整块 MULTI 处理
                    if (unitCell is not null && unitCell.PhysicalKind == "unit" && f.DataType != "long_text")
                    {
                        b.Bindings.Add(new SemanticBinding { SemanticPath = f.SemanticPath, Target = $"TBL:{unitCell.TableIndex}:{unitCell.RowIndex}:{unitCell.ElementIndex}:BEFORE", Kind = "before", CellWidthTwips = unitCell.WidthTwips, CellHeightTwips = unitCell.HeightTwips, LabelAnchor = $"TBL:{labelCell.TableIndex}:{labelCell.RowIndex}:{labelCell.ElementIndex}" });
                        continue;
                    }
                    // Takes the first blank real cell anywhere to the right of the label, which
                    // need not be adjacent to it.
                    var blank = RightCellOf(map, labelCell, c => c.IsBlank);
                    if (blank is not null)
                    {
                        // 非长文本：把右侧连续相邻的空格并入同一值区，宽度累加，元素序号记入 RegionElementIndexes。
                        long cw = blank.WidthTwips > 0 ? blank.WidthTwips : ColWidthOf(map, blank.TableIndex, blank.GridCol);
                        // For example, a blank cell of 1200 twips followed by a blank cell of 800
                        // twips gives a region width of 2000 with two element indexes. Long text
                        // keeps only the first cell.
                        var regionEis = new List<int> { blank.ElementIndex };
                        if (f.DataType != "long_text")
                        {
                            var cursor = blank;
                            while (true)
                            {
                                // The walk stops at the first grid position that holds no real
                                // cell or holds a non-blank one. Cells are joined only while they
                                // are contiguous by grid column.
                                var next = map.Cells.FirstOrDefault(x => x.TableIndex == cursor.TableIndex && x.RowIndex == cursor.RowIndex && !x.IsVirtual && x.GridCol == cursor.GridCol + cursor.Span);
                                if (next is null || !next.IsBlank) break;
                                long nw = next.WidthTwips > 0 ? next.WidthTwips : ColWidthOf(map, next.TableIndex, next.GridCol);
                                cw += nw > 0 ? nw : 340;   // 宽度未知时按保守值 340 twips 计
                                regionEis.Add(next.ElementIndex);
                                cursor = next;
                            }
                        }
                        // Long text gets a MULTI target of kind multi on the first blank cell.
                        // Every other field gets a plain target with the joined width.
                        b.Bindings.Add(new SemanticBinding { SemanticPath = f.SemanticPath, Target = f.DataType == "long_text" ? $"TBL:{blank.TableIndex}:{blank.RowIndex}:{blank.ElementIndex}:MULTI" : $"TBL:{blank.TableIndex}:{blank.RowIndex}:{blank.ElementIndex}", Kind = f.DataType == "long_text" ? "multi" : "text", CellWidthTwips = cw, CellHeightTwips = blank.HeightTwips, LabelAnchor = $"TBL:{labelCell.TableIndex}:{labelCell.RowIndex}:{labelCell.ElementIndex}", RegionElementIndexes = [.. regionEis] });
                    }
                    else if (labelCell.Span > 1 && f.DataType != "long_text")
                    {
                        // With no blank cell but a label spanning several grid columns, the value
                        // is appended inside the label cell itself as an AFTER target.
                        b.Bindings.Add(new SemanticBinding { SemanticPath = f.SemanticPath, Target = $"TBL:{labelCell.TableIndex}:{labelCell.RowIndex}:{labelCell.ElementIndex}:AFTER", Kind = "after", CellWidthTwips = labelCell.WidthTwips, CellHeightTwips = labelCell.HeightTwips, LabelAnchor = $"TBL:{labelCell.TableIndex}:{labelCell.RowIndex}:{labelCell.ElementIndex}" });
                    }
                    else if (f.DataType == "long_text")
                    {
                        // Long text with no blank cell is written into the label cell as a
                        // multi-line block, whatever the label's span.
                        b.Bindings.Add(new SemanticBinding { SemanticPath = f.SemanticPath, Target = $"TBL:{labelCell.TableIndex}:{labelCell.RowIndex}:{labelCell.ElementIndex}:MULTI", Kind = "multi", CellWidthTwips = labelCell.WidthTwips, CellHeightTwips = labelCell.HeightTwips, LabelAnchor = $"TBL:{labelCell.TableIndex}:{labelCell.RowIndex}:{labelCell.ElementIndex}" });
                    }
                    else
                    {
                        // 无可承接的表格区域 → 记为未绑定
                        b.UnboundFields.Add(f);
                    }
                }
        }
        return b;
    }

    /// <summary>
    /// The header row is searched in the whole map, not only in the section's range. The first
    /// table-row group of header cells where at least two group column labels equal a cell's
    /// bracket-trimmed text is chosen. Without such a row, every column is reported unbound once,
    /// with no slot index.
    /// </summary>
    private static void BindGroup(PhysicalCellMap map, SemanticToDocxBinding binding, SemanticSection sec, RepeatedGroupDef group)
    {
        // header row: first header row with ≥2 cells matching ≥2 of the group's column labels
        var headerCells = map.Cells
            .Where(c => !c.IsVirtual && c.PhysicalKind == "header")
            .GroupBy(c => (c.TableIndex, c.RowIndex))
            .FirstOrDefault(rg => rg.Count() >= 2 && group.Columns.Count(col => rg.Any(c => AppConfig.Normalize(TrimParen(c.Text)) == AppConfig.Normalize(col.Label))) >= 2);
        if (headerCells is null)
        {
            foreach (var col in group.Columns)
                binding.UnboundFields.Add(new SemanticField { SemanticPath = group.Path + "[]." + col.GroupColumnKey, Label = col.Label });
            return;
        }

        var headerRowIdx = headerCells.Key.RowIndex;
        var headerCellsSorted = headerCells.OrderBy(c => c.GridCol).ToList();

        // data row slots = subsequent rows in same table until the first row with non-blank content
        var slotRows = map.Cells.Where(c => c.TableIndex == headerCellsSorted[0].TableIndex && c.RowIndex > headerRowIdx && !c.IsVirtual)
            .Select(c => c.RowIndex).Distinct().OrderBy(x => x).ToList();
        // Slot rows follow the same blank-or-unit rule as BuildGroup, but they are also capped at
        // group.SlotCount. For example, with SlotCount 2 and four blank rows below the header,
        // only the first two rows are bound.
        var validSlotRows = new List<int>();
        foreach (var r in slotRows)
        {
            var rowCells = map.Cells.Where(c => c.TableIndex == headerCellsSorted[0].TableIndex && c.RowIndex == r && !c.IsVirtual).ToList();
            if (rowCells.Count == 0) continue;
            if (!rowCells.All(c => c.IsBlank || c.PhysicalKind == "unit")) break;
            validSlotRows.Add(r);
            if (validSlotRows.Count >= group.SlotCount) break;
        }

        for (int slot = 0; slot < validSlotRows.Count; slot++)
        {
            foreach (var col in group.Columns)
            {
                // For each slot, a column binds to the first real cell in that row lying within
                // its header cell's grid span. For example, a header at GridCol 2 with Span 2
                // accepts a cell at col 2 or 3. A column whose label matches no header cell, or
                // whose span has no cell in that row, is reported unbound for that slot.
                var hc = headerCellsSorted.FirstOrDefault(c => AppConfig.Normalize(TrimParen(c.Text)) == AppConfig.Normalize(col.Label));
                if (hc is null) { binding.UnboundFields.Add(new SemanticField { SemanticPath = group.Path + "[]." + col.GroupColumnKey, Label = col.Label, GroupSlotIndex = slot }); continue; }
                var blankCell = map.Cells.FirstOrDefault(c => c.TableIndex == headerCellsSorted[0].TableIndex && c.RowIndex == validSlotRows[slot] && !c.IsVirtual && c.GridCol >= hc.GridCol && c.GridCol < hc.GridCol + hc.Span);
                if (blankCell is null) { binding.UnboundFields.Add(new SemanticField { SemanticPath = group.Path + "[]." + col.GroupColumnKey, Label = col.Label, GroupSlotIndex = slot }); continue; }
                // The width is the sum of the column widths under the header span, using 340 for
                // any column whose width lookup returns 0. All real cells under the span are
                // listed as one region. The binding path is the group path, with the slot index
                // and column key identifying the value.
                long cw = 0;
                for (int gc = hc.GridCol; gc < hc.GridCol + hc.Span; gc++)
                {
                    var w = ColWidthOf(map, hc.TableIndex, gc);
                    cw += w > 0 ? w : 340; // 宽度未知时按保守值 340 twips 计
                }
                // 表头列跨度内的所有单元格收集为同一值区
                var regionCells = map.Cells.Where(c => c.TableIndex == blankCell.TableIndex && c.RowIndex == blankCell.RowIndex && !c.IsVirtual
                    && c.GridCol >= hc.GridCol && c.GridCol < hc.GridCol + hc.Span).OrderBy(c => c.GridCol).ToList();
                binding.Bindings.Add(new SemanticBinding
                {
                    SemanticPath = group.Path, GroupSlotIndex = slot, GroupColumnKey = col.GroupColumnKey,
                    Target = $"TBL:{blankCell.TableIndex}:{blankCell.RowIndex}:{blankCell.ElementIndex}",
                    Kind = "text", CellWidthTwips = cw > 0 ? cw : blankCell.WidthTwips,
                    CellHeightTwips = blankCell.HeightTwips,
                    LabelAnchor = $"TBL:{hc.TableIndex}:{hc.RowIndex}:{hc.ElementIndex}",
                    RegionElementIndexes = regionCells.Select(c => c.ElementIndex).ToList(),
                });
            }
        }
    }

    /// <summary>
    /// Order decides which section a title gets, because MatchSectionTitle returns the first hit.
    /// The hobbies and self_statement keywords also appear in FreeTextCatalog, which FilterCells
    /// tests first, so such cells usually become free_text_label rather than title.
    /// </summary>
    private static readonly (string Id, string[] Keywords)[] SectionCatalog =
    [
        ("basic_information", ["基本信息", "个人基本情况", "基本情况"]),
        ("education_experience", ["教育经历", "学习经历", "教育背景", "在校经历"]),
        ("social_practice", ["社会实践", "实践经历", "实习经历"]),
        ("honors", ["获得荣誉", "荣誉", "获奖情况", "奖励情况", "奖惩情况"]),
        ("family", ["家庭情况", "家庭成员", "家庭主要成员", "家庭关系"]),
        ("hobbies", ["特长爱好", "爱好特长", "兴趣爱好", "特长"]),
        ("self_statement", ["个人简介", "自我介绍", "自我评价", "个人陈述"]),
    ];

    // 单位/说明文本
    private static readonly HashSet<string> UnitTexts = new(StringComparer.Ordinal)
    {
        "CM", "cm", "KG", "kg", "米", "厘米", "公斤", "千克",
        "岁", "周岁", "元", "万元", "（CM）", "（KG）", "(cm)", "(kg)",
        "年月", "年月日", "省市", "（选填）", "（必填）", "（如无则不填）", "（与身份证一致）",
        "（手机）", "（座机）"
    };

    // 枚举字段选项
    private static readonly Dictionary<string, string[]> EnumCatalog = new(StringComparer.Ordinal)
    {
        ["性别"] = ["男", "女"],
        ["婚姻状况"] = ["未婚", "已婚"],
        ["婚否"] = ["未婚", "已婚"],
        ["户口性质"] = ["非农业", "农业"],
        ["户籍性质"] = ["非农业", "农业"],
        ["户籍类别"] = ["非农业", "农业"],
        ["户籍类型"] = ["非农业", "农业"],
        ["血型"] = ["O", "A", "B", "AB", "其它"],
        ["政治面貌"] = ["中共党员", "共青团员", "群众", "其它"],
    };

    // 紧急联系人行裸名→语义路径（上下文消歧用）
    private static readonly Dictionary<string, string> EmergencyRowLabelMap = new(StringComparer.Ordinal)
    {
        ["姓名"] = "emergency_contact.name",
        ["关系"] = "emergency_contact.relation",
        ["称谓"] = "emergency_contact.relation",
        ["电话"] = "emergency_contact.phone",
        ["手机"] = "emergency_contact.phone",
    };

    // 基本信息字段目录（路径/角色/归属/数据类型的单一来源）
    private sealed record BasicDef(string Path, SemanticRoleKind Role, SemanticOwnerKind Owner, string DataType);

    /// <summary>
    /// Order matters for the containment pass of MatchBasic. The first keyword of each entry is the
    /// fallback key for EnumCatalog. "手机" here maps to basic.mobile, but in emergency rows
    /// EmergencyRowLabelMap takes precedence.
    /// </summary>
    private static readonly (string[] Keywords, BasicDef Def)[] BasicCatalog =
    [
        (["姓名", "名字"], new BasicDef("basic.name", SemanticRoleKind.Name, SemanticOwnerKind.User, "text")),
        (["性别"], new BasicDef("basic.gender", SemanticRoleKind.Enum, SemanticOwnerKind.User, "enum")),
        (["出生年月", "出生日期", "出生时间"], new BasicDef("basic.birth_date", SemanticRoleKind.Date, SemanticOwnerKind.User, "date")),
        (["政治面貌"], new BasicDef("basic.political_status", SemanticRoleKind.Enum, SemanticOwnerKind.User, "enum")),
        (["民族"], new BasicDef("basic.ethnicity", SemanticRoleKind.Unknown, SemanticOwnerKind.User, "text")),
        (["籍贯"], new BasicDef("basic.native_place", SemanticRoleKind.Unknown, SemanticOwnerKind.User, "text")),
        (["婚姻状况", "婚否", "婚姻"], new BasicDef("basic.marital_status", SemanticRoleKind.Enum, SemanticOwnerKind.User, "enum")),
        (["户口性质", "户籍性质", "户籍类别", "户口类型", "户籍类型"], new BasicDef("basic.household_type", SemanticRoleKind.Enum, SemanticOwnerKind.User, "enum")),
        (["居住地", "居住地址", "居住地或", "街道", "社区"], new BasicDef("basic.street_or_community", SemanticRoleKind.Address, SemanticOwnerKind.User, "text")),
        (["身份证号", "身份证号码", "公民身份证号码", "身份证", "证件号码"], new BasicDef("basic.id_number", SemanticRoleKind.IdNumber, SemanticOwnerKind.User, "text")),
        (["签发机关"], new BasicDef("basic.issuing_authority", SemanticRoleKind.Organization, SemanticOwnerKind.User, "text")),
        (["户籍地址", "户籍所在地", "户口地址", "户口所在地"], new BasicDef("basic.registered_address", SemanticRoleKind.Address, SemanticOwnerKind.User, "text")),
        (["户籍邮编", "户口邮编"], new BasicDef("basic.registered_postcode", SemanticRoleKind.Number, SemanticOwnerKind.User, "number")),
        (["现住址", "现居住地址", "家庭住址", "家庭地址", "住址", "通讯地址", "联系地址"], new BasicDef("basic.current_address", SemanticRoleKind.Address, SemanticOwnerKind.User, "text")),
        (["邮编", "邮政编码"], new BasicDef("basic.current_postcode", SemanticRoleKind.Number, SemanticOwnerKind.User, "number")),
        (["身高"], new BasicDef("basic.height", SemanticRoleKind.Number, SemanticOwnerKind.User, "number")),
        (["体重"], new BasicDef("basic.weight", SemanticRoleKind.Number, SemanticOwnerKind.User, "number")),
        (["血型"], new BasicDef("basic.blood_type", SemanticRoleKind.Enum, SemanticOwnerKind.User, "enum")),
        (["手机", "手机号码", "手机号", "移动电话", "联系电话"], new BasicDef("basic.mobile", SemanticRoleKind.Phone, SemanticOwnerKind.User, "text")),
        (["家庭电话", "固定电话", "座机", "住宅电话"], new BasicDef("basic.home_phone", SemanticRoleKind.Phone, SemanticOwnerKind.User, "text")),
        (["电子邮箱", "邮箱", "电子邮件", "E-mail", "email"], new BasicDef("basic.email", SemanticRoleKind.Unknown, SemanticOwnerKind.User, "text")),
        (["紧急联系人姓名", "紧急联系人"], new BasicDef("emergency_contact.name", SemanticRoleKind.Name, SemanticOwnerKind.EmergencyContact, "text")),
        (["紧急联系人关系", "与本人关系", "紧急联系人关系"], new BasicDef("emergency_contact.relation", SemanticRoleKind.Relation, SemanticOwnerKind.EmergencyContact, "text")),
        (["紧急联系人电话", "紧急联系电话"], new BasicDef("emergency_contact.phone", SemanticRoleKind.Phone, SemanticOwnerKind.EmergencyContact, "text")),
    ];

    // 重复组列字典
    private sealed record GroupColDef(
        string ColumnKey,
        SemanticRoleKind Role,
        SemanticOwnerKind Owner,
        string DataType);

    /// <summary>
    /// Within each group, column order decides MatchColumnKey, because the first keyword contained
    /// in the text wins. GroupSectionMap limits each group to its own section, and BuildGroup uses
    /// each column key at most once.
    /// </summary>
    private static readonly (string Path, string Title, (string[] Keywords, GroupColDef Col)[] Cols)[] GroupCatalog =
    [
        ("education_experiences", "教育经历", [
            (["入学时间", "入学日期", "开始时间", "起止时间"], new GroupColDef("start_date", SemanticRoleKind.Date, SemanticOwnerKind.User, "date")),
            (["毕业时间", "毕业日期", "结束时间", "截止时间"], new GroupColDef("end_date", SemanticRoleKind.Date, SemanticOwnerKind.User, "date")),
            (["院校名称", "学校名称", "学校", "院校", "就读学校", "毕业学校"], new GroupColDef("school", SemanticRoleKind.Unknown, SemanticOwnerKind.User, "text")),
            (["专业"], new GroupColDef("major", SemanticRoleKind.Unknown, SemanticOwnerKind.User, "text")),
            (["学历", "学位"], new GroupColDef("education_level", SemanticRoleKind.Unknown, SemanticOwnerKind.User, "text")),
        ]),
        ("social_practices", "社会实践", [
            (["起止时间", "起始时间", "时间", "实践时间", "参加时间"], new GroupColDef("start_date", SemanticRoleKind.Date, SemanticOwnerKind.User, "date")),
            (["结束时间", "终止时间", "截止时间"], new GroupColDef("end_date", SemanticRoleKind.Date, SemanticOwnerKind.User, "date")),
            (["单位", "组织名称", "实践单位", "机构", "单位名称", "工作单位"], new GroupColDef("organization", SemanticRoleKind.Organization, SemanticOwnerKind.User, "text")),
            (["职务", "内容", "实践内容", "主要工作", "岗位", "担任职务"], new GroupColDef("description", SemanticRoleKind.Unknown, SemanticOwnerKind.User, "text")),
        ]),
        ("honors", "获得荣誉", [
            (["时间", "获奖时间", "日期"], new GroupColDef("date", SemanticRoleKind.Date, SemanticOwnerKind.User, "date")),
            (["荣誉名称", "获奖名称", "奖项", "荣誉", "获奖项目", "奖励名称"], new GroupColDef("honor_name", SemanticRoleKind.HonorTitle, SemanticOwnerKind.User, "text")),
            (["颁发单位", "颁发机构", "授予单位", "发证单位", "获奖单位"], new GroupColDef("issuer", SemanticRoleKind.Organization, SemanticOwnerKind.Organization, "text")),
        ]),
        ("family_members", "家庭情况", [
            (["姓名", "成员姓名"], new GroupColDef("name", SemanticRoleKind.Name, SemanticOwnerKind.FamilyMember, "text")),
            (["关系", "称谓", "与本人关系", "家庭关系"], new GroupColDef("relation", SemanticRoleKind.Relation, SemanticOwnerKind.FamilyMember, "text")),
            (["年龄"], new GroupColDef("age", SemanticRoleKind.Number, SemanticOwnerKind.FamilyMember, "number")),
            (["工作单位", "单位", "职业", "职务"], new GroupColDef("occupation", SemanticRoleKind.Organization, SemanticOwnerKind.FamilyMember, "text")),
            (["工作单位"], new GroupColDef("organization", SemanticRoleKind.Organization, SemanticOwnerKind.FamilyMember, "text")),
        ]),
    ];

    /// <summary>
    /// Tested by containment before every other text classification except blank cells. The short
    /// keywords "特长" and "爱好" therefore claim any cell that contains them.
    /// </summary>
    private static readonly (string SectionId, string[] Keywords)[] FreeTextCatalog =
    [
        ("hobbies", ["特长爱好", "爱好特长", "兴趣爱好", "特长", "爱好"]),
        ("self_statement", ["个人简介", "自我介绍", "自我评价", "个人陈述", "申请理由", "申请原因", "入党动机", "竞选理由", "主要事迹", "工作设想"]),
    ];

    /// <summary>
    /// Maps each group path to the only section id in which it is sought. All four catalog groups
    /// have an entry, and the AI merge also consults this map.
    /// </summary>
    private static readonly Dictionary<string, string> GroupSectionMap = new(StringComparer.Ordinal)
    {
        ["education_experiences"] = "education_experience",
        ["social_practices"] = "social_practice",
        ["honors"] = "honors",
        ["family_members"] = "family",
    };

    // ---- Implementation helpers ----

    /// <summary>从物理网格按类型找到第一个非虚拟单元格。</summary>
    private static PhysicalCellInfo? FindCellByKind(PhysicalCellMap map, string kind) =>
        map.Cells.FirstOrDefault(c => !c.IsVirtual && c.PhysicalKind == kind);

    /// <summary>先精确、后包含匹配：找到标签单元格（目标格在右侧）。</summary>
    private static PhysicalCellInfo? FindLabelCell(PhysicalCellMap map, string label, Func<PhysicalCellInfo, bool>? rowPred = null)
    {
        // Candidates are label and free_text_label cells, compared after TrimLabel and
        // normalization. An exact match is preferred; otherwise the first cell whose text contains
        // the label is used. Both steps apply the row predicate and take cells in map order, which
        // is table, then row, then column as built.
        var n = AppConfig.Normalize(label);
        var exactLabels = map.Cells.Where(c => !c.IsVirtual && (c.PhysicalKind == "label" || c.PhysicalKind == "free_text_label") && AppConfig.Normalize(TrimLabel(c.Text)) == n);
        if (rowPred is not null) exactLabels = exactLabels.Where(rowPred);
        var best = exactLabels.FirstOrDefault();
        if (best is not null) return best;

        var partialLabels = map.Cells.Where(c => !c.IsVirtual && (c.PhysicalKind == "label" || c.PhysicalKind == "free_text_label") && AppConfig.Normalize(TrimLabel(c.Text)).Contains(n));
        if (rowPred is not null) partialLabels = partialLabels.Where(rowPred);
        return partialLabels.FirstOrDefault();
    }

    /// <summary>同一行、位于指定格子跨度之后、满足谓词的第一个格子。</summary>
    private static PhysicalCellInfo? RightCellOf(PhysicalCellMap map, PhysicalCellInfo from, Func<PhysicalCellInfo, bool> predicate) =>
        map.Cells
            .Where(c => c.TableIndex == from.TableIndex && c.RowIndex == from.RowIndex
                        && !c.IsVirtual && c.GridCol >= from.GridCol + from.Span && predicate(c))
            .OrderBy(c => c.GridCol)
            .FirstOrDefault();

    /// <summary>
    /// Returns 0 when the table or column index lies outside the computed lists. Within range the
    /// value is never 0, because ComputeColumnWidths fills gaps with 680.
    /// </summary>
    private static long ColWidthOf(PhysicalCellMap map, int tableIndex, int gridCol)
    {
        var cols = map.TableColumnWidths.ElementAtOrDefault(tableIndex);
        return cols?.ElementAtOrDefault(gridCol) ?? 0;
    }

    // =====================================================================
    // 单元格文本归一化与空白判定
    // =====================================================================

    /// <summary>归一化单元格文本：按 \r、\n、\t 拆分、各段去首尾空白后按原顺序拼接，最后去掉首尾半角/全角空格。</summary>
    public static string NormalizeCellText(string? text)
    {
        // For example, "出生\r\n 年月 " becomes "出生年月". Line breaks and tabs disappear rather than
        // becoming spaces, while spaces inside a line are kept.
        if (string.IsNullOrWhiteSpace(text)) return "";
        return string.Join("", text.Split('\r', '\n', '\t').Select(t => t.Trim())).Trim(' ', '\u3000');
    }

    /// <summary>判定单元格是否为空白输入格（去掉下划线、空格、点线、横线后为空）。</summary>
    public static bool IsBlankText(string? text) => (text ?? "").Trim('_', ' ', '\u3000', '·', '.', '．', '－', '-', '—', '–', '\r', '\n', '\t').Length == 0;

    /// <summary>单行字号适配：CJK 字符按全角、其余按半角估算所需宽度，超出单元格宽度（留 4% 余量）时
    /// 按半磅向下取整缩字，结果限定在 [minPt, basePt]。</summary>
    public static double FitFontSizePt(string? text, long cellWidthTwips, double basePt = 10.5, double minPt = 8.5)
    {
        // Widths are converted from twips at 20 per point, and characters at or above U+2E80 count
        // as full width. For example, 2000 twips is 100 pt; 12 CJK characters at 10.5 pt need 126
        // pt, which exceeds 96 pt. floor(96/12×2)/2 gives 8.0, which is clamped up to 8.5.
        if (string.IsNullOrEmpty(text) || cellWidthTwips <= 0) return basePt;
        double widthPt = cellWidthTwips / 20.0;
        // CJK 字符 ≈ 1 全角宽、其余字符约 0.5 全角，按行装填估算，留 4% 余量
        int wide = text.Count(c => c >= 0x2E80);
        int narrow = text.Length - wide;
        double needed = wide * basePt + narrow * basePt * 0.5;
        if (needed <= widthPt * 0.96) return basePt;
        double fittedPt = Math.Floor(widthPt * 0.96 / (wide + narrow * 0.5) * 2) / 2; // 半磅向下取整
        return Math.Clamp(fittedPt, minPt, basePt);
    }

    /// <summary>多行字号适配：按行距 1.25×字号估算可容行数，逐半磅缩字直至所需行数够用（下限 minPt）。</summary>
    /// <param name="cellHeightTwips">0 表示高度未知，退回单行适配。</param>
    public static double FitFontSizeMultiLine(string? text, long cellWidthTwips, long cellHeightTwips,
        double basePt = 10.5, double minPt = 9)
    {
        // The row capacity is fixed from basePt and not recomputed as the size shrinks, and every
        // character counts as one full-width unit here. For example, at 2000 by 600 twips, maxRows
        // is 2, and 40 characters step through 10.5, 10 and 9.5 down to 9, which is returned.
        if (string.IsNullOrEmpty(text) || cellWidthTwips <= 0) return basePt;
        if (cellHeightTwips <= 0) return FitFontSizePt(text, cellWidthTwips, basePt, minPt);
        double widthPt = cellWidthTwips / 20.0;
        double heightPt = cellHeightTwips / 20.0;
        int maxRows = Math.Max(1, (int)(heightPt / (basePt * 1.25)));   // 目标行距：1.25×字号
        double size = basePt;
        while (size > minPt)
        {
            int charsPerLine = Math.Max(1, (int)(widthPt * 0.96 / size));
            int rowsNeeded = (int)Math.Ceiling((double)text.Length / charsPerLine);
            if (rowsNeeded <= maxRows) break;
            size = Math.Max(minPt, Math.Floor((size - 0.5) * 2) / 2);
        }
        return size;
    }

    /// <summary>单元格在给定字号下可容纳的估算字符数（宽度未知返回 100，高度未知按 3 行计）。</summary>
    public static int EstimateMaxChars(long widthTwips, long heightTwips, double basePt = 10.5)
    {
        // Characters per line use 0.96 of the width, and lines use a 1.4× line height. For
        // example, 3000 by 800 twips at 10.5 pt gives 13 characters per line times 2 lines, which
        // is 26.
        if (widthTwips <= 0) return 100;
        double cw = widthTwips / 20.0;
        int chars = Math.Max(2, (int)(cw * 0.96 / basePt));
        int rows = heightTwips > 0 ? Math.Max(1, (int)(heightTwips / 20.0 / (basePt * 1.4))) : 3;
        return chars * rows;
    }
}
