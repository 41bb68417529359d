/*
 * Checks a filled DOCX for human readability without changing it. It combines the per-field fit
 * results from the write step with a direct scan of the saved file. Verify walks each fit entry
 * that has a target region and raises at most one fail issue per entry, checking in a fixed order:
 * overflow, micro text, small multi-line text, small single-line text, then near-vertical
 * wrapping. Entries that pass those checks feed the per-topic minimum font sizes. Verify then
 * warns when sizes within one section differ by more than about 2pt, and merges a count of small
 * runs found in the saved file.
 */
namespace Lanvetec.Infrastructure.Forms;

using Lanvetec.Core.Models;
using DocumentFormat.OpenXml.Packaging;

/// <summary>
/// 最终 DOCX 可读性候选门控。只读扫描输出文档，不修改文档。
/// </summary>
public static class HumanReadabilityVerifier {
    /// <summary>
    /// MinMultiLinePt and MinSingleLineSpecialPt are compared with a 0.01pt tolerance, so a size
    /// such as 8.995pt still passes; MicroTextThresholdPt is compared with a plain less-than.
    /// </summary>
    public const double MinMultiLinePt = 9.0;
    public const double MinSingleLineSpecialPt = 8.5;
    public const double MicroTextThresholdPt = 8.5;

    public static HumanReadabilityReport Verify(
        IReadOnlyList<TextFitEntry> fitEntries,
        IReadOnlyList<FillItem> items,
        int mergedRegions,
        string outputDocxPath) {
        var report = new HumanReadabilityReport {
            WrittenEntries = fitEntries.Count,
            MergedRegions = mergedRegions,
        };

        // Only entries with a target region are checked or grouped, while WrittenEntries still
        // counts every entry passed in.
        var targetEntries = fitEntries.Where(e => !string.IsNullOrWhiteSpace(e.TargetRegion)).ToList();
        foreach (var e in targetEntries) {
            // A size of zero or less is treated as unknown and kept out of the observed minimum.
            if (e.FinalFontPt > 0) {
                report.MinFontPtObserved = Math.Min(report.MinFontPtObserved, e.FinalFontPt);
            }

            // Overflow is checked first and ends the entry, so an overflowing field never also
            // counts as micro text or joins the per-topic minimums.
            if (e.OverflowAfter) {
                report.ClippedOrOverflow++;
                report.Issues.Add(new HumanReadabilityIssue {
                    Level = "fail",
                    Field = e.SemanticPath ?? e.TargetRegion,
                    Detail = $"最小字号仍放不下（{e.FinalFontPt}pt，{e.LineCount} 行）——文本可能被裁切，请检查逻辑区域。",
                });
                continue;
            }

            // 结构性异常优先于微文本（避免问题被归入 microText 统计）
            if (e.FinalFontPt > 0 && e.FinalFontPt < 8.5) {
                // 写入已做极限缩小但仍无法满足最低字号，留痕供人工审
                report.MicroTextRuns++;
                report.Issues.Add(new HumanReadabilityIssue {
                    Level = "fail",
                    Field = e.SemanticPath ?? e.TargetRegion,
                    Detail = $"写入字号 {e.FinalFontPt}pt 低于最低可读字号 {MicroTextThresholdPt}pt。",
                });
                continue;
            }

            // 字号异常（不允许低于最低可读字号）
            var item = FindItem(items, e);
            // When no item matches, the field counts as not single-line and its text as empty,
            // which also skips the vertical-stack test below.
            var single = item != null && PostWriteTextFit.IsSingleLineField(item);
            if (e.LineCount > 1 && e.FinalFontPt > 0 && e.FinalFontPt < MinMultiLinePt - 0.01) {
                report.Issues.Add(new HumanReadabilityIssue {
                    Level = "fail",
                    Field = e.SemanticPath ?? e.TargetRegion,
                    Detail = $"多行内容字号 {e.FinalFontPt}pt 低于最低 {MinMultiLinePt}pt。",
                });
                continue;
            }

            if (single && e.FinalFontPt > 0 && e.FinalFontPt < MinSingleLineSpecialPt - 0.01) {
                report.Issues.Add(new HumanReadabilityIssue {
                    Level = "fail",
                    Field = e.SemanticPath ?? e.TargetRegion,
                    Detail = $"单行特殊字段字号 {e.FinalFontPt}pt 低于最低 {MinSingleLineSpecialPt}pt。",
                });
                continue;
            }

            // 近似竖排：逐字换行文本
            var text = item?.EffectiveValue ?? "";
            // Counts characters at or above U+2E80, a range that takes in CJK scripts among
            // others, so plain Latin text counts zero.
            var cjk = text.Count(c => c >= 0x2E80);
            // Six or more such chars on three or more lines with at most two per line, e.g. 8 chars
            // on 4 lines, reads as text wrapped about one char per line.
            if (cjk >= 6 && e.LineCount >= 3 && cjk <= e.LineCount * 2) {
                report.VerticalStackSuspects++;
                report.Issues.Add(new HumanReadabilityIssue {
                    Level = "fail",
                    Field = e.SemanticPath ?? e.TargetRegion,
                    Detail = $"“{Truncate(text, 14)}”{cjk} 字折成 {e.LineCount} 行（近似竖排）——语义可写区域可能未合并。",
                });
                continue;
            }

            // 按语义路径聚类最小字号
            var path = (e.SemanticPath ?? "") + (e.TargetRegion ?? "");
            if (SchoolPaths.Any(p => path.Contains(p, StringComparison.OrdinalIgnoreCase))) {
                report.SchoolMinFontPt = Math.Min(report.SchoolMinFontPt, e.FinalFontPt);
                if (e.OverflowAfter) report.SchoolOverflow++;
            }
            if (AddressPaths.Any(p => path.Contains(p, StringComparison.OrdinalIgnoreCase))) {
                report.AddressMinFontPt = Math.Min(report.AddressMinFontPt, e.FinalFontPt);
            }
            if (HonorOrgPaths.Any(p => path.Contains(p, StringComparison.OrdinalIgnoreCase))) {
                report.HonorOrgMinFontPt = Math.Min(report.HonorOrgMinFontPt, e.FinalFontPt);
            }
        }

        // 同区块字号协调
        foreach (var g in targetEntries
            .GroupBy(e => SectionKeyOf(e.SemanticPath))
            .Where(g => g.Count() >= 2)) {
            // Groups include entries that failed above, and sizes of zero or less are dropped, so
            // a section needs two positive sizes to be compared.
            var sizes = g.Select(x => x.FinalFontPt).Where(x => x > 0).ToList();
            if (sizes.Count < 2) continue;
            var spread = sizes.Max() - sizes.Min();
            // A spread of exactly 2pt, such as 10.5 and 8.5, passes; 11 and 8.5 give 2.5 and raise
            // a warning.
            if (spread > 2.01) {
                report.FontCoordinationWarnings++;
                report.Issues.Add(new HumanReadabilityIssue {
                    Level = "warn",
                    Field = g.Key,
                    Detail = $"同一区块内字号差 {spread:F1}pt（{sizes.Min():F1}~{sizes.Max():F1}pt），视觉协调度偏低。",
                });
            }
        }

        // 直接检查输出 DOCX 里实际写出的正文 run 字号（防御性兜底，防止写入侧漏缩）
        try {
            // Opened read-only. A missing or unreadable file lands in the empty catch, and the
            // report then stays as built from the entries alone.
            using var doc = WordprocessingDocument.Open(outputDocxPath, false);
            var body = doc.MainDocumentPart?.Document?.Body;
            if (body != null) {
                int microRuns = 0;
                foreach (var run in body.Descendants<DocumentFormat.OpenXml.Wordprocessing.Run>()) {
                    // FontSize is stored in half-points, so 17 means 8.5pt and passes while 16
                    // means 8pt and counts. Runs with no explicit size, or a non-numeric one, are
                    // skipped.
                    var raw = run.RunProperties?.FontSize?.Val?.Value;
                    if (raw == null) continue;
                    if (!double.TryParse(raw, out double halfPt)) continue;
                    double pt = halfPt / 2.0;
                    // Runs holding only whitespace are not counted.
                    if (pt < MicroTextThresholdPt && !string.IsNullOrWhiteSpace(run.InnerText)) {
                        microRuns++;
                    }
                }
                // Keeps the larger of the entry-based and document-based counts rather than adding
                // them together.
                report.MicroTextRuns = Math.Max(report.MicroTextRuns, microRuns);
                if (microRuns > 0) {
                    report.Issues.Add(new HumanReadabilityIssue {
                        Level = "fail",
                        Field = "document",
                        Detail = $"文档中存在 {microRuns} 处小于 {MicroTextThresholdPt}pt 的正文 run。",
                    });
                }
            }
        } catch {
            // 只读扫描失败不影响主流程，仅少了一层防御性检查
        }

        return report;
    }

    /// <summary>
    /// An exact semantic path match wins. Otherwise the first item whose Location equals the
    /// entry's target region is used, or null if none does.
    /// </summary>
    private static FillItem? FindItem(IReadOnlyList<FillItem> items, TextFitEntry e) {
        if (!string.IsNullOrWhiteSpace(e.SemanticPath)) {
            var byPath = items.FirstOrDefault(i => i.SemanticPath == e.SemanticPath);
            if (byPath != null) return byPath;
        }
        return items.FirstOrDefault(i => i.Location == e.TargetRegion);
    }

    /// <summary>
    /// The key is the text before the first '.' or, failing that, before the first '['. For
    /// example, "education[0].school" gives "education[0]" and "honor[2]" gives "honor". Null, or a
    /// path with neither separator after position zero, gives "other".
    /// </summary>
    private static string SectionKeyOf(string? semanticPath) {
        var s = semanticPath ?? "unknown";
        var dot = s.IndexOf('.');
        if (dot > 0) return s.Substring(0, dot);
        var br = s.IndexOf('[');
        if (br > 0) return s.Substring(0, br);
        return "other";
    }

    /// <summary>
    /// Cuts to max characters and appends an ellipsis, so a 20-character value shows its first 14.
    /// </summary>
    private static string Truncate(string s, int max) => s.Length <= max ? s : s.Substring(0, max) + "…";

    /// <summary>
    /// Substrings searched for in the joined path; the Latin entries match in any letter case.
    /// </summary>
    private static readonly string[] SchoolPaths = { "education", "school", "院校" };
    private static readonly string[] AddressPaths = { "address", "地址", "住址", "hukou", "籍贯", "street" };
    private static readonly string[] HonorOrgPaths = { "honor", "荣誉", "issuer", "颁发", "organization", "单位", "机构" };
}
