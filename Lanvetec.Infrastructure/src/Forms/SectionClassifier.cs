/*
 * Walks the sections of a coverage manifest over a ClosedXML workbook and turns each one into
 * FillItem entries that say where a value goes, where it came from and whether it is ready. Normal
 * sections are scanned cell by cell: each short text is tested against keyword lists in a fixed
 * order, then a blank target cell is searched for to its right or below. In repeating sections a
 * header row is found first; award sections get one list built from confirmed award records, and
 * other repeating sections get one prompt per column. Values come from the identity map, dated
 * current states and confirmed records, all supplied to the constructor.
 */
using Lanvetec.Core.Configuration;
using Lanvetec.Core.Models;
using ClosedXML.Excel;

namespace Lanvetec.Infrastructure.Forms;

/// <summary>
/// 分两步：(1) 识别“这是不是栏目标题”；(2) 对非标题格识别“这是不是标签”，再找它右侧/下方的空白格。
/// 对每个已知字段归入 FillItem，给出来源与状态。
/// </summary>
public sealed class SectionClassifier
{
    /// <summary>
    /// Key-to-value identity data, consulted before any confirmed record, both in _archiveValue and
    /// in BuildMappedItem.
    /// </summary>
    private readonly Dictionary<string, string> _identity;
    private readonly List<ArchiveRecord> _confirmedRecords;
    /// <summary>
    /// Values with the time they were confirmed; BuildMappedItem only reads a key here when
    /// AppConfig.CurrentStateKeys contains it, and then compares its age with
    /// AppConfig.FreshnessDays.
    /// </summary>
    private readonly Dictionary<string, (string Value, DateTime ConfirmedAt)> _currentStates;

    public SectionClassifier(Dictionary<string, string> identity,
                             List<ArchiveRecord> confirmedRecords,
                             Dictionary<string, (string, DateTime)> currentStates)
    {
        _identity = identity;
        _confirmedRecords = confirmedRecords;
        _currentStates = currentStates;
        // Lookup order is identity first, then the first confirmed record whose attribute is
        // non-blank; an identity entry is returned even when its value is blank, while record
        // values must be non-blank.
        _archiveValue = key =>
        {
            if (_identity.TryGetValue(key, out var idv)) return idv;
            foreach (var rec in _confirmedRecords)
                if (rec.Attributes().TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v)) return v;
            return null;
        };
    }

    /// <summary>
    /// Only FindConfirmedAbsence calls this lookup.
    /// </summary>
    private readonly Func<string, string?> _archiveValue;

    /// <summary>遍历整份表格，生成“表单能力地图”里的字段清单与职责分类。</summary>
    public List<FillItem> ClassifyAll(XLWorkbook wb, FormCoverageManifest manifest)
    {
        var items = new List<FillItem>();
        // Items are deduplicated across all sections by "Location|Label"; manual and external
        // items have a null Location, so two cells both labelled, say, 签名 collapse into a single
        // "|签名" entry.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var section in manifest.Sections)
        {
            // A missing worksheet is skipped before the section is marked, so a later call on the
            // same manifest can still process it.
            if (!wb.TryGetWorksheet(section.SheetName, out var ws)) continue;
            // 已处理过的栏目不再重复归类
            if (section.Processed) continue;
            // The section is marked before it is classified, so a second ClassifyAll on the same
            // manifest skips it even if this pass produced nothing.
            section.Processed = true;
            section.ProcessedBy = "local";
            var local = section.Kind == "repeating" ? ClassifyRepeating(ws, section) : ClassifyNormal(ws, section);
            foreach (var it in local)
            {
                var key = $"{it.Location}|{it.Label}";
                if (!seen.Add(key)) continue;
                it.SectionId = section.SectionId;
                items.Add(it);
            }
            // 由他人/组织/手写签名负责的栏目，若未产生相应条目，至少保留一条说明
            if (section.Owner is "external_person" or "organization" or "manual_signature" &&
                !local.Any(i => i.Status is FieldStatus.External or FieldStatus.ManualSignature))
            {
                items.Add(new FillItem
                {
                    Label = section.Title, SectionId = section.SectionId,
                    Owner = section.Owner == "manual_signature" ? FieldOwner.Signature
                          : (section.Owner == "organization" ? FieldOwner.Organization : FieldOwner.ExternalPerson),
                    Source = FillSource.AppSuggested,
                    Status = section.Owner == "manual_signature" ? FieldStatus.ManualSignature : FieldStatus.External,
                    SourceNote = section.Owner == "manual_signature" ? "需本人手写签名，已保留位置" :
                                 (section.Owner == "organization" ? OrgFieldCopy.NoteFor(section.Title)
                                  : "该栏目应由培养联系人/介绍人填写，已保留空白"),
                });
            }
        }
        return items;
    }

    /// <summary>非整行重复的栏目：逐格扫描标签-空白值对。</summary>
    private List<FillItem> ClassifyNormal(IXLWorksheet ws, FormSection section)
    {
        var items = new List<FillItem>();
        // Shared by every label in this section, so two labels can never claim the same blank
        // cell; addresses are A1-style strings such as "C7".
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var merged = ws.MergedRanges.ToList();

        // The first row is skipped as a title only when the section spans more than one row; a
        // single-row section is always scanned.
        for (int r = section.FirstRow; r <= section.LastRow; r++)
        {
            // 跳过栏目首行的标题行
            if (r == section.FirstRow && section.LastRow > section.FirstRow &&
                SectionDetector.IsLikelyTitleRow(ws, r, section.FirstCol, section.LastCol, section.FirstRow))
                continue;
            for (int c = section.FirstCol; c <= section.LastCol; c++)
            {
                var cell = ws.Cell(r, c);
                if (cell.HasFormula) continue; // 公式格不当作标签

                // 跳过合并区左上角以外的部分
                bool skipMergedInner = false;
                // The first merged range that contains the cell decides: its top-left cell is
                // still scanned as a possible label, and every other cell of the range is skipped.
                foreach (var m in merged)
                {
                    if (r >= m.RangeAddress.FirstAddress.RowNumber && r <= m.RangeAddress.LastAddress.RowNumber &&
                        c >= m.RangeAddress.FirstAddress.ColumnNumber && c <= m.RangeAddress.LastAddress.ColumnNumber)
                    {
                        if (r != m.RangeAddress.FirstAddress.RowNumber || c != m.RangeAddress.FirstAddress.ColumnNumber)
                            skipMergedInner = true;
                        break;
                    }
                }
                if (skipMergedInner) continue;

                var raw = cell.GetFormattedString().Trim();
                if (raw.Length == 0 || raw.Length > 60) continue; // 空格或过长的文字段，不当作标签
                // Both full-width and ASCII colons are stripped, so "姓名：" becomes "姓名"; the
                // unstripped raw text is kept because LooksLikeLabel treats a trailing colon as
                // evidence.
                var labelText = raw.TrimEnd('：', ':', '：').Trim();

                // 手写签名/日期
                if (AppConfig.ManualActionKeywords.Any(k => labelText.Contains(k)))
                {
                    // Manual keywords are tested before owner keywords, so a label matching both
                    // lists becomes a manual item; neither kind reserves a target cell.
                    items.Add(ManualItem(labelText));
                    continue;
                }
                if (AppConfig.ExternalOwnerKeywords.Any(k => labelText.Contains(k)) ||
                    AppConfig.OrganizationOwnerKeywords.Any(k => labelText.Contains(k)))
                {
                    items.Add(ExternalItem(labelText));
                    continue;
                }

                // The search runs before the subjective check and adds the chosen cell to taken,
                // so even a subjective label claims its blank cell.
                var target = FindTarget(ws, section, r, c, taken);
                // Subjective labels are kept even when no blank target exists; the suggestion then
                // hints that an attached page may be needed.
                if (AppConfig.IsSubjectiveLabel(labelText))
                {
                    items.Add(new FillItem
                    {
                        Label = labelText,
                        Location = target,
                        FieldType = FieldType.LongText,
                        Source = FillSource.UserIdea,
                        Status = FieldStatus.NeedsUserOpinion,
                        Owner = FieldOwner.User,
                        NeedsUserInput = true,
                        IsDraftable = true,
                        Suggestion = target == null
                            ? "可输入真实内容（该栏目可能需另附页），或点击 AI 起草生成初稿"
                            : "可输入真实内容，或点击 AI 起草生成初稿",
                    });
                    continue;
                }
                if (target == null) continue;
                // Other labels need a target, must look like a label in either form, and may be at
                // most 20 characters after trimming.
                if (!(LooksLikeLabel(labelText) || LooksLikeLabel(raw)) || labelText.Length > 20) continue;

                var map = AppConfig.TryMapLabel(labelText);
                if (map != null)
                {
                    items.Add(BuildMappedItem(labelText, target, map.Value.Key, map.Value.Category));
                }
                else if (AppConfig.NegativeEvidenceLabels.Any(k => labelText.Contains(k)))
                {
                    // A label about something that may not exist is filled with "无" only when the
                    // archive holds a confirmed absence; otherwise the user is asked, because a
                    // missing record proves nothing.
                    var absence = FindConfirmedAbsence(labelText);
                    if (absence != null)
                    {
                        items.Add(new FillItem
                        {
                            Label = labelText, Location = target, Value = absence,
                            Source = FillSource.ConfirmedArchive, Status = FieldStatus.Ready,
                            SourceNote = "档案中有你确认过的记录",
                            SaveKind = AppConfig.SaveKindOf("other"),
                        });
                    }
                    else
                    {
                        items.Add(new FillItem
                        {
                            Label = labelText, Location = target,
                            FieldType = FieldType.Choice, Source = FillSource.PreviousForm,
                            Status = FieldStatus.Missing, NeedsUserInput = true,
                            Suggestion = "档案中没有记录不代表没有，请确认后填写（如无请明确填“无”）",
                        });
                    }
                }
                else
                {
                    // Short label-like text with no mapping still yields a prompt at its target
                    // cell.
                    items.Add(new FillItem
                    {
                        Label = labelText, Location = target,
                        FieldType = FieldType.Unknown, Source = FillSource.PreviousForm,
                        Status = FieldStatus.Missing, NeedsUserInput = true, Suggestion = "请直接输入",
                    });
                }
            }
        }
        return items;
    }

    /// <summary>整行重复的栏目：先找出“实际列名行”，再按后续行布局生成。</summary>
    private List<FillItem> ClassifyRepeating(IXLWorksheet ws, FormSection section)
    {
        var items = new List<FillItem>();
        // 找第一行含 ≥2 个短文本的栏目行（处理“序号/学位类别/学位名称”这种一行两列头）
        int headerRow = -1;
        var headers = new List<(string Text, int Col)>();
        // The search stops one row before the end so at least one data row stays below the header;
        // a row qualifies when at least two of its cells hold 2 to 12 characters, e.g. "序号" and
        // "学位类别".
        for (int r = section.FirstRow; r <= section.LastRow - 1; r++)
        {
            var row = new List<(string, int)>();
            for (int c = section.FirstCol; c <= section.LastCol; c++)
            {
                var t = ws.Cell(r, c).GetFormattedString().Trim();
                int len = t.Length;
                if (len >= 2 && len <= 12) row.Add((t, c));
            }
            if (row.Count >= 2) { headerRow = r; headers = row; break; }
        }
        if (headerRow < 0)
        {
            // 找不到列名行：整块作为一条待补充项
            var firstCol = $"{ColName(section.FirstCol)}{section.FirstRow}";
            // With no header row, the whole block becomes one prompt anchored at its top-left
            // cell.
            items.Add(new FillItem
            {
                Label = section.Title, Location = $"S:{section.SheetName}:{section.FirstRow}:{section.FirstCol}",
                FieldType = FieldType.Choice, Source = FillSource.PreviousForm, Status = FieldStatus.Missing, NeedsUserInput = true,
                Suggestion = $"该区域共 {section.LastRow - section.FirstRow + 1} 行，请补充内容（{firstCol} 开始）",
            });
            return items;
        }

        // Data rows below the header; header at row 5 with LastRow 9 gives a capacity of 4.
        int capacity = section.LastRow - headerRow;
        var allHeaders = string.Join(" ", headers.Select(h => h.Text));

        if (allHeaders.Contains("奖") || allHeaders.Contains("奖励") || section.Title.Contains("奖"))
        {
            // Newest first by the date string, with RecordId as tiebreak; records without a date
            // sort last under the default string comparer.
            var recs = _confirmedRecords.Where(r => r.RecordType == RecordType.Award)
                .OrderByDescending(r => TryDate(r)).ThenBy(r => r.RecordId).ToList();
            var item = new FillItem
            {
                Label = section.Title,
                Location = $"S:{section.SheetName}:{headerRow + 1}:{section.FirstCol}:{section.LastRow}:{section.FirstCol}",
                FieldType = FieldType.Award,
                Source = FillSource.ConfirmedArchive,
                Status = recs.Count > 0 ? FieldStatus.Ready : FieldStatus.Missing,
                NeedsUserInput = recs.Count == 0,
                ListCapacity = capacity,
                SaveKind = SaveValueKind.ListNewLines,
            };
            foreach (var r in recs)
            {
                // The first capacity options in date order are preselected; with capacity 3 and
                // five awards, the three newest are selected and all five stay listed.
                item.ListOptions.Add(new ListOption { RecordId = r.RecordId, Title = r.Title, Date = TryDate(r), Selected = item.ListOptions.Count < capacity });
                item.SourceRecordIds.Add(r.RecordId);
            }
            var chosenAwards = item.ListOptions.Where(o => o.Selected).ToList();
            item.RowValues.AddRange(chosenAwards.Select(o => o.Title));
            // Value mirrors the first selected title; the full selection is carried in RowValues.
            item.Value = item.RowValues.Count > 0 ? item.RowValues[0] : null;
            if (recs.Count > capacity)
                item.Suggestion = $"本表该区域可填写 {capacity} 项，档案中找到 {recs.Count} 项，已按时间优先选取，可调整。";
            else if (recs.Count > 0)
                item.Suggestion = $"档案中找到 {recs.Count} 项获奖，将全部填写。";
            else
                item.Suggestion = "档案中没有获奖记录，请直接输入";
            items.Add(item);
            return items;
        }

        // 其它类型的重复区域：不填入档案，把表格布局的各列作为补充信息字段逐列提示给用户。
        foreach (var (headerText, col) in headers)
        {
            items.Add(new FillItem
            {
                Label = $"{section.Title}·{headerText}", Location = $"S:{section.SheetName}:{headerRow + 1}:{col}",
                FieldType = FieldType.Choice, Source = FillSource.PreviousForm, Status = FieldStatus.Missing, NeedsUserInput = true,
                SaveKind = SaveValueKind.PlainText,
                Suggestion = $"该列共 {capacity} 行，可在补充信息里一并告诉我",
            });
        }
        return items;
    }

    private FillItem BuildMappedItem(string label, string location, string key, string category)
    {
        // Current states take priority; a value confirmed 400 days ago with no configured
        // freshness period exceeds the 365-day default and comes back as NeedsFreshness, with the
        // old value prefilled.
        if (AppConfig.CurrentStateKeys.Contains(key) && _currentStates.TryGetValue(key, out var st))
        {
            var age = (DateTime.Now - st.ConfirmedAt).TotalDays;
            var max = AppConfig.FreshnessDays(key) ?? 365;
            var note = $"档案中记录为 {st.Value}（上次确认于 {st.ConfirmedAt:yyyy-MM-dd}）";
            if (age <= max)
                return new FillItem { Label = label, Location = location, Value = st.Value, Source = FillSource.ConfirmedArchive,
                    Status = FieldStatus.Ready, SourceNote = note, FreshnessNote = note, SaveKind = SaveValueKind.EnumName, ArchiveKey = key };
            return new FillItem { Label = label, Location = location, Value = st.Value, Source = FillSource.ConfirmedArchive,
                Status = FieldStatus.NeedsFreshness, SourceNote = note + "，请确认是否仍然有效", FreshnessNote = note,
                NeedsUserInput = true, SaveKind = SaveValueKind.EnumName, ArchiveKey = key };
        }
        // Identity values are normalized to the form's format; when normalization changed the
        // value, the item is marked LowConfidence instead of Ready.
        if (_identity.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v))
        {
            var normalizedVal = ValueNormalizer.NormalizeIdentityValue(key, v);
            return new FillItem { Label = label, Location = location, Value = normalizedVal.Value, Source = FillSource.ConfirmedArchive,
                Status = normalizedVal.Transformed ? FieldStatus.LowConfidence : FieldStatus.Ready,
                SourceNote = normalizedVal.Transformed ? "来自档案（已按表格格式转换）" : "来自已确认档案",
                SaveKind = AppConfig.SaveKindOf(key), ArchiveKey = key };
        }
        if (category == "award")
        {
            // Uses the same ordering as repeating award sections, so a single award field receives
            // the newest award title.
            var latest = _confirmedRecords.Where(r => r.RecordType == RecordType.Award)
                .OrderByDescending(r => TryDate(r)).ThenBy(r => r.RecordId).FirstOrDefault();
            if (latest != null)
                return new FillItem { Label = label, Location = location, Value = latest.Title, Source = FillSource.ConfirmedArchive,
                    Status = FieldStatus.Ready, SourceNote = "来自档案获奖记录", SourceRecordIds = { latest.RecordId }, SaveKind = SaveValueKind.ListNewLines };
        }
        // Falls back to the first confirmed record that carries a non-blank value for the key.
        var rec = _confirmedRecords.FirstOrDefault(r => AttrOf(r, key) != null);
        if (rec != null)
        {
            var attr = AttrOf(rec, key);
            return new FillItem { Label = label, Location = location, Value = attr, Source = FillSource.ConfirmedArchive,
                Status = FieldStatus.Ready, SourceNote = "来自档案记录", SourceRecordIds = { rec.RecordId },
                SaveKind = AppConfig.SaveKindOf(key), ArchiveKey = key };
        }
        // Even with no value found, ArchiveKey and SaveKind are kept so the user's answer can be
        // saved back under the same key.
        return new FillItem { Label = label, Location = location, FieldType = FieldType.Choice, Source = FillSource.PreviousForm,
            Status = FieldStatus.Missing, NeedsUserInput = true, Suggestion = "请直接输入", SaveKind = AppConfig.SaveKindOf(key), ArchiveKey = key };
    }

    private static string? AttrOf(ArchiveRecord r, string key) =>
        r.Attributes().TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v) ? v : null;

    /// <summary>
    /// Returns "无" only for labels that map to an archive key; the first check uses the lookup's
    /// single winning value, then every confirmed record is scanned, because the lookup stops at
    /// the first non-blank record.
    /// </summary>
    private string? FindConfirmedAbsence(string label)
    {
        // 1) 档案字段可能已来自用户手动确认或参考表格
        var mapped = AppConfig.TryMapLabel(label);
        if (mapped != null)
        {
            var val = _archiveValue(mapped.Value.Key);
            if (val != null && ValueNormalizer.IsConfirmedAbsence(val)) return "无";
        }
        // 2) 用户确认的记录里也要查
        foreach (var r in _confirmedRecords)
            if (mapped != null && r.Attributes().TryGetValue(mapped.Value.Key, out var v) && ValueNormalizer.IsConfirmedAbsence(v))
                return "无";
        return null;
    }

    /// <summary>
    /// Returns a location "S:sheet:row:col" and records the chosen address in taken, or returns
    /// null. A row with at least two 2-to-14-character cells (the label itself counts) is treated
    /// as a header row.
    /// </summary>
    private static string? FindTarget(IXLWorksheet ws, FormSection section, int r, int c, HashSet<string> taken)
    {
        // 1) 统计本行的短文本个数
        int labelCnt = 0;
        for (int cc = section.FirstCol; cc <= section.LastCol; cc++)
        {
            int len = ws.Cell(r, cc).GetFormattedString().Trim().Length;
            if (len >= 2 && len <= 14) labelCnt++;
        }

        if (labelCnt >= 2)
        {
            // 2) 本行有多列标签（表头式布局）：先取同列正下方的空白格
            for (int rr = r + 1; rr <= section.LastRow; rr++)
            {
                var addr = $"{ColName(c)}{rr}";
                if (taken.Contains(addr)) break;
                if (!IsBlank(ws, rr, c)) break;
                taken.Add(addr);
                return $"S:{section.SheetName}:{rr}:{c}";
            }
        }
        // 3) 右侧：同一行的空白格
        for (int cc = c + 1; cc <= section.LastCol; cc++)
        {
            var addr = $"{ColName(cc)}{r}";
            if (!IsBlank(ws, r, cc)) break;  // 紧挨着有文字就停止
            if (!taken.Contains(addr))
            {
                taken.Add(addr);
                return $"S:{section.SheetName}:{r}:{cc}";
            }
        }
        // 4) 下方留白（某些栏目“标签在左、填写框在下 1～2 行”）
        for (int rr = r + 1; rr <= section.LastRow; rr++)
        {
            var addr = $"{ColName(c)}{rr}";
            if (!IsBlank(ws, rr, c)) break;
            if (!taken.Contains(addr))
            {
                taken.Add(addr);
                return $"S:{section.SheetName}:{rr}:{c}";
            }
        }
        return null;
    }

    /// <summary>
    /// Formula cells and cells in hidden rows or columns never count as blank, so they are never
    /// chosen as targets.
    /// </summary>
    private static bool IsBlank(IXLWorksheet ws, int r, int c)
    {
        var cell = ws.Cell(r, c);
        if (cell.HasFormula) return false;
        if (ws.Row(r).IsHidden || ws.Column(c).IsHidden) return false;
        var text = cell.GetFormattedString();
        return string.IsNullOrWhiteSpace(text);
    }

    /// <summary>
    /// A trailing colon or a match in any keyword list is enough to count as label-like.
    /// </summary>
    private static bool LooksLikeLabel(string text)
    {
        if (text.EndsWith("：") || text.EndsWith(":")) return true;
        if (AppConfig.TryMapLabel(text) != null) return true;
        if (AppConfig.IsSubjectiveLabel(text)) return true;
        if (AppConfig.NegativeEvidenceLabels.Any(text.Contains)) return true;
        if (AppConfig.ManualActionKeywords.Any(text.Contains)) return true;
        if (AppConfig.ExternalOwnerKeywords.Any(text.Contains) || AppConfig.OrganizationOwnerKeywords.Any(text.Contains)) return true;
        return false;
    }

    /// <summary>
    /// There is no location because the signature or date is left for the person to write by hand.
    /// </summary>
    private static FillItem ManualItem(string label) => new()
    {
        Label = label, Location = null, FieldType = FieldType.Unknown, Source = FillSource.AppSuggested,
        Status = FieldStatus.ManualSignature,
        SourceNote = "需本人手写/签名，已保留位置（日期可另行填写）",
    };

    private static FillItem ExternalItem(string label)
    {
        // Organization keywords select the organization note; any other owner gets the
        // contact-person note.
        var isOrg = AppConfig.OrganizationOwnerKeywords.Any(k => label.Contains(k));
        return new()
        {
            Label = label, Location = null, FieldType = FieldType.Unknown, Source = FillSource.AppSuggested,
            Status = FieldStatus.External,
            SourceNote = isOrg ? OrgFieldCopy.NoteFor(label) : "该栏目应由培养联系人/介绍人填写，已保留空白",
        };
    }

    /// <summary>
    /// Returns the record's start date, or else its "date" attribute, as a raw string; sorting
    /// therefore compares text, not parsed dates.
    /// </summary>
    private static string? TryDate(ArchiveRecord r) =>
        r.StartDate ?? (r.Attributes().TryGetValue("date", out var d) ? d : null);

    /// <summary>
    /// Converts a 1-based column number to letters in bijective base 26: 28 becomes 27, giving 'B'
    /// with 1 left, then 0, giving 'A', so "AB"; 0 or less gives an empty string.
    /// </summary>
    private static string ColName(int col)
    {
        var s = "";
        while (col > 0)
        {
            col--;
            s = (char)('A' + col % 26) + s;
            col /= 26;
        }
        return s;
    }
}
