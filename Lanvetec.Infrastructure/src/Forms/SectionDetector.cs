/*
 * Splits each visible worksheet's used range into row sections that start at title-like rows, and
 * records them in a FormCoverageManifest with an A1 range, a kind and an owner label. It also
 * takes a document title and instructions from the rows above the first boundary. Build drives the
 * private detectors; section ids keep counting across sheets, so each id is unique within one
 * manifest. BuildChunks then takes that manifest and groups its sections into slices of at most
 * 1200 cells. It looks worksheets up by each section's sheet name, so it needs the same workbook
 * that Build read.
 */
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using Lanvetec.Core.AI;
using Lanvetec.Core.Configuration;
using Lanvetec.Core.Models;

namespace Lanvetec.Infrastructure.Forms;

/// <summary>
/// 把一整张表按"板块标题行"切成多个 FormSection(仅可见工作表,标题行作为所在板块的第一行)。
/// </summary>
public static class SectionDetector
{
    /// <summary>
    /// Matched by substring against the joined row text, and only for rows below the used range's
    /// first row whose non-empty cells are all 18 characters or shorter.
    /// </summary>
    private static readonly string[] ModuleKeywords =
    {
        "基本信息","个人资料","学籍","在校信息","家庭","简历","经历","奖励","处分","奖惩",
        "思想","政治","现实表现","培养","考察","审查","政审","意见","承诺","签名","签名确认",
        "社会关系","联系方式","健康","婚姻","入党","团组织"
    };

    /// <summary>
    /// Matches a leading prefix of one to three Chinese numerals or digits, optionally opened by a
    /// bracket and closed by an enumeration comma, period or bracket, such as "二、" or "(3)".
    /// </summary>
    private static readonly Regex NumberedHeader = new(@"^[（(]?[一二三四五六七八九十百\d]{1,3}[、.．)）]");

    public static FormCoverageManifest Build(XLWorkbook wb, string fileName)
    {
        var manifest = new FormCoverageManifest { TargetFileName = fileName };
        // Shared by all sheets, so if the first sheet yields S1–S4, the next sheet starts at S5.
        int idx = 0;
        foreach (var ws in wb.Worksheets)
        {
            if (ws.Visibility != XLWorksheetVisibility.Visible) continue; // 隐藏 sheet 不参与填充
            var used = ws.RangeUsed();
            if (used is null) continue;
            int firstRow = used.RangeAddress.FirstAddress.RowNumber, lastRow = used.RangeAddress.LastAddress.RowNumber;
            int firstCol = used.RangeAddress.FirstAddress.ColumnNumber, lastCol = used.RangeAddress.LastAddress.ColumnNumber;
            if (lastRow < firstRow) continue;

            // 1) 找所有"边界行":板块标题行(标题行本身作为该板块的第一行)。
            var boundaryRows = new List<int>();
            for (int r = firstRow; r <= lastRow; r++)
                if (IsBoundaryRow(ws, r, firstCol, lastCol, firstRow)) boundaryRows.Add(r);
            // When no row qualifies, the whole used range becomes one section, and the title loop
            // below reads nothing because no rows come before it.
            if (boundaryRows.Count == 0) boundaryRows.Add(firstRow);

            // 文档大标题/填表说明:取第一个边界之前的非空文本行。
            for (int r = firstRow; r < boundaryRows[0]; r++)
            {
                string rt = RowText(ws, r, firstCol, lastCol);
                if (string.IsNullOrEmpty(rt)) continue;
                // The manifest is shared by all sheets, so only the first qualifying row sets the
                // title. The next row longer than 10 characters starts the instructions, and later
                // rows are appended while they are under 200 characters, so the total can pass 200
                // by one row.
                if (manifest.DocTitle.Length == 0 && rt.Length > 4) manifest.DocTitle = rt;
                else if (manifest.DocInstructions.Length == 0 && rt.Length > 10) manifest.DocInstructions = rt;
                else if (manifest.DocInstructions.Length > 0 && manifest.DocInstructions.Length < 200) manifest.DocInstructions += " " + rt;
            }

            // 2) 每个边界行到下一个边界行之前(区间不重叠)。
            for (int bi = 0; bi < boundaryRows.Count; bi++)
            {
                int sRow = boundaryRows[bi];
                // Each section ends just before the next boundary, and the last one ends at the
                // used range's end; boundaries 3, 9 and 15 with lastRow 20 give 3–8, 9–14 and
                // 15–20.
                int endRow = bi + 1 < boundaryRows.Count ? boundaryRows[bi + 1] - 1 : lastRow;
                if (endRow < sRow) endRow = sRow;
                // The last section on a sheet gains one blank row below the used range while that
                // row is within 500 rows of the first used row; for example, rows 1–20 become
                // 1–21.
                if (bi + 1 >= boundaryRows.Count && endRow + 1 <= firstRow + 500 && RowText(ws, endRow + 1, firstCol, lastCol).Length == 0) endRow++;
                idx++;
                string title = RowText(ws, sRow, firstCol, lastCol);
                if (title.Length > 30) title = title[..30];
                // Range stops at the used range's last column, but LastCol is one column further,
                // capped at firstCol + 60; columns 1–8 give A…H but LastCol 9. BuildChunks sizes
                // its slices from LastCol.
                manifest.Sections.Add(new FormSection
                {
                    SectionId = $"S{idx}",
                    // 优先使用显式标题行；纯数据/孤立表格允许无标题。
                    Title = title.Length == 0 ? $"第{idx}部分" : title,
                    SheetName = ws.Name,
                    Range = $"{CellName(firstCol)}{sRow}:{CellName(lastCol)}{endRow}",
                    FirstRow = sRow,
                    LastRow = endRow,
                    FirstCol = firstCol,
                    LastCol = Math.Min(lastCol + 1, firstCol + 60),
                    Kind = DetectRepeating(ws, sRow, endRow, firstCol, lastCol) ? "repeating" : "normal",
                    Owner = DetectOwner(ws, sRow, endRow, firstCol, lastCol),
                    Processed = false,
                });
                // Repeating sections are also listed by their A1 range in RepeatingRegions.
                if (manifest.Sections[^1].Kind == "repeating") manifest.RepeatingRegions.Add(manifest.Sections[^1].Range);
            }
        }
        return manifest;
    }

    /// <summary>板块标题行判定(对外暴露):该行本身就是标题。</summary>
    public static bool IsLikelyTitleRow(IXLWorksheet ws, int r, int firstCol, int lastCol, int sheetFirstRow) =>
        IsBoundaryRow(ws, r, firstCol, lastCol, sheetFirstRow);

    /// <summary>边界行:多数非空单元格加粗/有填充且位于跨 ≥3 列的合并区，或带"N、"编号前缀，或(非 sheet 首行)全为短文本且命中模块关键词。</summary>
    private static bool IsBoundaryRow(IXLWorksheet ws, int r, int firstCol, int lastCol, int sheetFirstRow)
    {
        // The counter named bold counts non-empty cells of 18 characters or fewer, while bands
        // counts cells that are bold or filled.
        int bold = 0, bands = 0, nonEmpty = 0; var sb = new System.Text.StringBuilder();
        for (int c = firstCol; c <= lastCol; c++)
        {
            var cell = ws.Cell(r, c);
            string t = cell.GetFormattedString().Trim();
            if (t.Length == 0) continue;
            nonEmpty++; sb.Append(t).Append(' ');
            if (t.Length <= 18) bold++;
            var f = cell.Style.Font;
            var fill = cell.Style.Fill.BackgroundColor;
            // A background colour counts as a fill only when it has a value and is a theme colour,
            // or is not transparent and not NoColor.
            bool filled = fill is not null && fill.HasValue
                          && (fill.ColorType == XLColorType.Theme || (fill.Color.A > 0 && !fill.Color.Equals(XLColor.NoColor)));
            if (f.Bold || filled) bands++;
        }
        if (nonEmpty == 0) return false;
        // At least half of the non-empty cells must be styled (integer division, minimum 1), so 5
        // cells need 2. The row must also lie inside a merged range that spans three or more
        // columns.
        if (bands >= Math.Max(1, nonEmpty / 2))
        {
            foreach (var mr in ws.MergedRanges)
            {
                var ma = mr.RangeAddress.FirstAddress; var mb = mr.RangeAddress.LastAddress;
                if (r >= ma.RowNumber && r <= mb.RowNumber && (mb.ColumnNumber - ma.ColumnNumber) >= 2) return true;
            }
        }
        string rowText = sb.ToString().Trim();
        // This test also applies to the sheet's first row, and the 60-character limit includes the
        // separator spaces.
        if (NumberedHeader.IsMatch(rowText) && rowText.Length <= 60) return true;
        // The keyword test never fires on the used range's first row.
        if (r > sheetFirstRow && nonEmpty <= 8 && bold == nonEmpty && rowText.Length <= 60)
            foreach (var kw in ModuleKeywords) if (rowText.Contains(kw)) return true;
        return false;
    }

    /// <summary>重复记录区:某行有 ≥2 个短表头样单元格，且其后区域内至少有 2 个空行。</summary>
    private static bool DetectRepeating(IXLWorksheet ws, int sRow, int eRow, int firstCol, int lastCol)
    {
        // Header candidates stop two rows before the end so that two rows can follow. Blank rows
        // after the header are counted anywhere, not just consecutively: a header at row 5 with
        // rows 9 and 11 blank in a 5–12 section makes the section repeating.
        for (int r = sRow; r <= eRow - 2; r++)
        {
            int headerish = 0;
            for (int c = firstCol; c <= lastCol; c++)
            { int len = ws.Cell(r, c).GetFormattedString().Trim().Length; if (len is >= 2 and <= 12) headerish++; }
            if (headerish < 2) continue;
            int emptyRun = 0;
            for (int rr = r + 1; rr <= eRow; rr++)
            {
                int ne = 0;
                for (int c = firstCol; c <= lastCol; c++) if (ws.Cell(rr, c).GetFormattedString().Trim().Length > 0) ne++;
                if (ne == 0) emptyRun++;
            }
            if (emptyRun >= 2) return true;
        }
        return false;
    }

    /// <summary>节主人判定:取节前 4 行文本，依次匹配手工签名、组织、外部人员、主观内容关键词。</summary>
    private static string DetectOwner(IXLWorksheet ws, int sRow, int eRow, int firstCol, int lastCol)
    {
        var sb = new System.Text.StringBuilder();
        // Reads at most the first four rows, clipped to the section's last row.
        for (int r = sRow; r <= Math.Min(eRow, sRow + 3); r++)
            for (int c = firstCol; c <= lastCol; c++) sb.Append(ws.Cell(r, c).GetFormattedString().Trim()).Append(' ');
        string areaText = sb.ToString();
        // The lists are checked in a fixed order and the first hit wins, so text matching both a
        // manual-action and an organization keyword gives manual_signature.
        foreach (var kw in AppConfig.ManualActionKeywords) if (areaText.Contains(kw)) return "manual_signature";
        foreach (var kw in AppConfig.OrganizationOwnerKeywords) if (areaText.Contains(kw)) return "organization";
        foreach (var kw in AppConfig.ExternalOwnerKeywords) if (areaText.Contains(kw)) return "external_person";
        foreach (var kw in AppConfig.SubjectiveKeywords) if (areaText.Contains(kw)) return "ai_draft_for_user";
        return "user";
    }

    /// <summary>
    /// Joins trimmed non-empty cells with single spaces; an all-blank row gives "".
    /// </summary>
    private static string RowText(IXLWorksheet ws, int r, int firstCol, int lastCol)
    {
        var sb = new System.Text.StringBuilder();
        for (int c = firstCol; c <= lastCol; c++)
        {
            string t = ws.Cell(r, c).GetFormattedString().Trim();
            if (t.Length > 0) sb.Append(t).Append(' ');
        }
        return sb.ToString().Trim();
    }

    private static string CellName(int col)
    {
        string s = "";
        // Bijective base 26: 28 becomes 27, giving 'B', then 1 becomes 0, giving 'A', so the
        // result is "AB". Zero or less returns "".
        while (col > 0) { col--; s = (char)('A' + col % 26) + s; col /= 26; }
        return s;
    }

    /// <summary>把一份长表的板块按行数切成 token 安全的块;一个块内的板块共享同一份结构快照片段。</summary>
    public static List<Chunk> BuildChunks(XLWorkbook wb, FormCoverageManifest manifest)
    {
        // 每个板块按列数折算行数，切成不超过 1200 个单元格的片段。
        var sliceList = new List<(FormSection sec, int s, int e)>();
        foreach (var sec in manifest.Sections)
        {
            int cols = Math.Max(1, sec.LastCol - sec.FirstCol + 1);
            // For 9 columns that is 133 rows per slice, so a 300-row section yields slices of 133,
            // 133 and 34 rows.
            int rowsPerSlice = Math.Max(1, 1200 / cols);
            for (int r = sec.FirstRow; r <= sec.LastRow; r += rowsPerSlice)
                sliceList.Add((sec, r, Math.Min(sec.LastRow, r + rowsPerSlice - 1)));
        }
        var chunks = new List<Chunk>();
        Chunk? cur = null; int curBudget = 0;
        foreach (var (sec, s, e) in sliceList)
        {
            int size = (e - s + 1) * Math.Max(1, sec.LastCol - sec.FirstCol + 1);
            // A slice joins the current chunk only if the chunk stays within 1200 cells and either
            // already holds its section or has fewer than 20 sections; otherwise a new chunk
            // starts.
            bool ok = cur is not null && curBudget + size <= 1200 && (cur.Sections.Contains(sec) || cur.Sections.Count < 20);
            if (!ok) { cur = new Chunk(); chunks.Add(cur); curBudget = 0; }
            // A section split into several slices is listed once per chunk.
            if (!cur!.Sections.Contains(sec)) cur.Sections.Add(sec);
            cur.SliceRanges.Add((sec.SheetName, s, e, sec.FirstCol, sec.LastCol));
            curBudget += size;
        }
        foreach (var chunk in chunks)
        {
            // One snapshot is built per sheet per chunk, covering all of that sheet's slices;
            // names the workbook cannot resolve are skipped, so that chunk gets no snapshot for
            // them.
            foreach (var g in chunk.SliceRanges.GroupBy(s => s.Sheet))
            {
                if (!wb.TryGetWorksheet(g.Key, out var ws)) continue;
                var ranges = g.Select(s => (s.SRow, s.ERow, s.FirstCol, s.LastCol)).ToList();
                chunk.Snapshots.Add(XlsxSnapshotBuilder.BuildScoped(ws, ranges));
            }
        }
        return chunks;
    }

    public sealed class Chunk
    {
        public List<FormSection> Sections { get; } = new();
        public List<SheetSnapshot> Snapshots { get; } = new();
        /// <summary>每个板块的真实快照区域(含列范围),供 scoped 审计。</summary>
        public List<(string Sheet, int SRow, int ERow, int FirstCol, int LastCol)> SliceRanges { get; } = new();
    }
}
