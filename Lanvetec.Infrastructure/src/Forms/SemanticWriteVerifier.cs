/*
 * Reopens a written Word document read-only and checks it against the fill plan. It looks for the
 * candidate's name, taken from the first non-blank basic.name item, in the cells of
 * candidate-owned, student-number or honors items, and for education slots whose values repeat.
 * Findings go into a SemanticVerificationReport. A plan without Scanned data yields an empty
 * report. Exceptions raised while opening or reading become a detail rather than propagating.
 * GetCellText resolves "TBL:table:row:cell" locations against the body's top-level tables.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Lanvetec.Core.Models;

namespace Lanvetec.Infrastructure.Forms;

/// <summary>语义写入验证器：检测本人姓名是否写入不该出现的单元格，以及教育经历是否被重复写入。</summary>
public static class SemanticWriteVerifier
{
    public static SemanticVerificationReport Verify(FillPlan plan, string outputPath)
    {
        var report = new SemanticVerificationReport();
        if (plan.Scanned is null) return report;

        // 1) 收集本人真实姓名（从 basic.name 填写项中提取）
        string realName = plan.Items
            .Where(i => i.SemanticPath == "basic.name" && !string.IsNullOrWhiteSpace(i.EffectiveValue))
            .Select(i => i.EffectiveValue.Trim())
            .FirstOrDefault() ?? "";

        try
        {
            using var doc = WordprocessingDocument.Open(outputPath, isEditable: false);
            var body = doc.MainDocumentPart?.Document?.Body;
            if (body is null) { report.ContaminationDetails.Add("输出文档无正文"); return report; }
            // Only tables directly under the body are indexed, so the table index in a location
            // refers to this order and nested tables are not reached.
            var tables = body.Elements<Table>().ToList();

            // 2) 检查：指定归属、角色或荣誉类填写项所在单元格不应包含本人姓名
            if (realName.Length > 0)
            {
                // The name check is a substring match, so a two-character name also matches a
                // longer name that contains it.
                foreach (var item in plan.Items.Where(i =>
                    i.SemanticOwner is SemanticOwnerKind.Candidate or SemanticOwnerKind.CandidateCollection
                    || i.SemanticRole is SemanticRoleKind.StudentNo
                    || (i.SemanticPath is not null && i.SemanticPath.StartsWith("honors", StringComparison.Ordinal))))
                {
                    string cellText = GetCellText(item.Location, tables);
                    if (!string.IsNullOrEmpty(cellText) && cellText.Contains(realName))
                    {
                        report.CrossSectionContaminations++;
                        report.ContaminationDetails.Add($"本人姓名「{realName}」出现在「{item.Label}」({item.Location})");
                    }
                }
            }

            // 3) 教育经历记录计数：检测是否同一源记录被复制到多行
            var eduRows = plan.Items
                .Where(i => i.SemanticPath == "education_experiences" && i.GroupSlotIndex.HasValue)
                .GroupBy(i => i.GroupSlotIndex!.Value)
                .OrderBy(g => g.Key)
                .ToList();
            // Each slot is reduced to school|start|end|major, and all-blank slots are dropped; two
            // slots both reading "X|2018|2022|Y" form one duplicate group.
            var eduFingerprints = new List<string>();
            foreach (var grp in eduRows)
            {
                string school = grp.FirstOrDefault(i => i.GroupColumnKey == "school")?.EffectiveValue?.Trim() ?? "";
                string sd = grp.FirstOrDefault(i => i.GroupColumnKey == "start_date")?.EffectiveValue?.Trim() ?? "";
                string ed = grp.FirstOrDefault(i => i.GroupColumnKey == "end_date")?.EffectiveValue?.Trim() ?? "";
                string major = grp.FirstOrDefault(i => i.GroupColumnKey == "major")?.EffectiveValue?.Trim() ?? "";
                string fingerprint = $"{school}|{sd}|{ed}|{major}";
                if (fingerprint.Replace("|", "").Length > 0) eduFingerprints.Add(fingerprint);
            }
            // Counts distinct joined source-id lists across all education items, but only when at
            // least one slotted education item has ids; otherwise it is 0. For example, ids [a],
            // [a] and [b] give 2.
            report.EducationRecordsAvailable = plan.Items.Count(i => i.SemanticPath == "education_experiences" && i.SourceRecordIds.Count > 0 && i.GroupSlotIndex is not null) > 0
                ? plan.Items.Where(i => i.SemanticPath == "education_experiences").Select(i => i.SourceRecordIds.Count > 0 ? string.Join(",", i.SourceRecordIds) : "").Where(s => s.Length > 0).Distinct().Count()
                : 0;
            report.EducationRowsFilled = eduFingerprints.Count;
            // Counts fingerprint values that occur more than once, not the extra rows, so three
            // identical slots count as 1.
            report.DuplicateEducationRows = eduFingerprints
                .GroupBy(t => t)
                .Count(g => g.Count() > 1);
            if (report.DuplicateEducationRows > 0)
                report.ContaminationDetails.Add($"教育经历重复写入 {report.DuplicateEducationRows} 行（同一条记录被复制）");
        }
        catch (Exception ex) { report.ContaminationDetails.Add("语义验证异常:" + ex.Message); }

        return report;
    }

    /// <summary>从 TBL 位置读取 docx 单元格文本。</summary>
    private static string GetCellText(string location, List<Table> tables)
    {
        // Any malformed part or out-of-range index returns "", which the caller treats as no
        // contamination.
        if (string.IsNullOrEmpty(location) || !location.StartsWith("TBL:")) return "";
        var parts = location.Split(':');
        if (parts.Length < 4) return "";
        if (!int.TryParse(parts[1], out int ti) || ti >= tables.Count) return "";
        if (!int.TryParse(parts[2], out int ri) || !int.TryParse(parts[3], out int ci)) return "";
        var rows = tables[ti].Elements<TableRow>().ToList();
        if (ri >= rows.Count) return "";
        // The cell index counts TableCell elements directly under the row, so a merged cell counts
        // once.
        var cells = rows[ri].Elements<TableCell>().ToList();
        if (ci >= cells.Count) return "";
        return (cells[ci].InnerText ?? "").Trim();
    }
}
