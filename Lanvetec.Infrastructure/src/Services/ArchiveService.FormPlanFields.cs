/*
 * Turns one chunk of a form's sections into a request for form understanding, then merges the
 * response back into a FillPlan. BuildFormUnderstandingRequest packs the confirmed identity
 * entries, up to 30 confirmed records and the section labels. ApplyChunk takes the response, lets
 * it upgrade section owners and sends each returned field through MapFormPlanField, which decides
 * location, value, status and note. MapFormPlanField works in a fixed order: owner first, then
 * location, then validation, then source type, then the absence and manual-confirm checks. The
 * plan and the manifest sections are changed in place, and the database is queried again on each
 * call rather than cached.
 */
using Lanvetec.Core.AI;
using Lanvetec.Core.Configuration;
using Lanvetec.Core.Models;
using Lanvetec.Core.Services;
using Lanvetec.Infrastructure.Data;
using Lanvetec.Infrastructure.Forms;

namespace Lanvetec.Infrastructure.Services;

/// <summary>ArchiveService 分片生成计划相关方法</summary>
public sealed partial class ArchiveService
{
    /// <summary>
    /// Leaves ChunkSections unset when chunk is null, and the record ranking below then falls back
    /// to all manifest section titles.
    /// </summary>
    private FormUnderstandingRequest BuildFormUnderstandingRequest(FillPlan plan, string ext,
        List<SheetSnapshot> sheets, string docxStructure,
        SectionDetector.Chunk? chunk, FormCoverageManifest? manifest)
    {
        // A null sheets list is replaced with an empty one, so the request never carries a null
        // Sheets.
        var req = new FormUnderstandingRequest
        {
            FileName = plan.TargetFileName,
            Extension = ext,
            TaskIntent = plan.TaskIntent,
            Sheets = sheets ?? new List<SheetSnapshot>(),
            DocxStructure = docxStructure
        };
        if (manifest != null)
        {
            req.DocTitle = manifest.DocTitle;
            req.DocInstructions = manifest.DocInstructions;
            // Each section is labelled as id, middle dot, title; for example id "s2" with title
            // "Education" gives "s2·Education".
            req.AllSections = manifest.Sections.Select(s => s.SectionId + "·" + s.Title).ToList();
            if (chunk != null)
                req.ChunkSections = chunk.Sections.Select(s => s.SectionId + "·" + s.Title).ToList();
        }

        // 身份资料(当前片章节可能引用)。
        foreach (var ident in _db.GetIdentity().Where(x => x.VerificationStatus == "confirmed"))
            req.Identity.Add(new IdentitySummaryItem { Key = ident.Key, Value = ident.Value });
        // 档案记录全给 AI;超过 30 条时按与章节标题的相关性挑前 30 条。
        foreach (var r in _db.GetRecords(RecordStatus.Confirmed))
            req.Records.Add(new RecordSummaryItem
            {
                RecordId = r.RecordId,
                Type = RecordLabels.RecordTypeLabel(r.RecordType),
                Title = r.Title,
                Date = r.StartDate,
                EndDate = r.EndDate,
                Attributes = r.Attributes()
            });
        // Ranking only runs above 30 records; with 30 or fewer, every confirmed record is sent in
        // database order.
        if (req.Records.Count > 30)
        {
            // Section titles come from the chunk first, then the manifest; if neither exists the
            // query text is empty.
            var queryText = string.Join(" ", chunk?.Sections.Select(s => s.Title)
                                            ?? manifest?.Sections.Select(s => s.Title)
                                            ?? new List<string>());
            var terms = Tokenize(queryText);
            req.Records = req.Records
                .OrderByDescending(r =>
                {
                    // Each term adds at most one point when it occurs as an ordinal,
                    // case-sensitive substring of the title plus attribute values. A record
                    // matching 2 terms sorts ahead of one matching 1, and ties go to the later
                    // Date before the first 30 are kept.
                    var text = r.Title + " " + string.Join(" ", r.Attributes.Values);
                    var score = 0;
                    foreach (var t in terms) if (text.Contains(t)) score++;
                    return score;
                })
                .ThenByDescending(r => r.Date)
                .Take(30)
                .ToList();
        }
        return req;
    }

    /// <summary>
    /// Mutates plan, the manifest's sections and the chunk's sections; it is safe to call again for
    /// a retried chunk because items are deduplicated by location and label.
    /// </summary>
    private void ApplyChunk(FillPlan plan, FormUnderstandingResponse resp,
                            ClosedXML.Excel.XLWorkbook? wb, SectionDetector.Chunk chunk,
                            FormCoverageManifest manifest)
    {
        // Subjective entries go into MissingSummaries with a suffix asking the user to supply or
        // draft them, rather than into a separate list.
        foreach (var m in resp.Missing) plan.MissingSummaries.Add(m);
        foreach (var s in resp.Subjective) plan.MissingSummaries.Add(s + "(需要你补充/AI起草)");
        foreach (var w in resp.Warnings) plan.Warnings.Add(w);
        foreach (var (sectionId, owner) in resp.SectionOwners)
        {
            // Unknown section ids are ignored. A local "user" section with AI owner
            // "manual_signature" becomes "manual_signature", while a local "organization" with AI
            // "external_person" stays "organization".
            var sec = manifest.Sections.FirstOrDefault(x => x.SectionId == sectionId);
            // 可信原则:AI 判出的非 user owner 仅作**加强**,从不覆盖本地已识别的非 user owner
            // (本地 owner_inference 是证据驱动真值,AI 幻觉 external_person 让我们填错联系人)。
            // AI 只能把本地判 user 的栏目升级到非 user(填补语义空白)。
            if (sec != null && (owner == "user" || owner == "ai_draft_for_user"
                                || owner == "external_person" || owner == "organization"
                                || owner == "manual_signature")
                && sec.Owner == "user" && owner != "user")
                sec.Owner = owner;
        }

        // Confirmed record ids serve two purposes: they filter each field's SourceIds, and they
        // are passed to KnownArchiveValues.
        var recordIds = new HashSet<long>(_db.GetRecords(RecordStatus.Confirmed).Select(r => r.RecordId));
        // Current State 实时取值(来同步快照 = 可查询/额定/即时状态)。
        var currentStates = _db.GetCurrentStates().ToDictionary(cs => cs.Key, cs => (cs.Value, cs.ObservedAt));
        // 去重:同一 (Location, Label) 在分片重试时不会被重复 Add。
        var addedKeys = new HashSet<string>(plan.Items
            .Select(i => ((i.Location ?? "") + "|" + i.Label)), StringComparer.Ordinal);
        // Counts fields for which MapFormPlanField returned null, meaning no usable location and
        // no need of user input.
        var unmappedCount = 0;
        foreach (var f in resp.Fields)
        {
            var item = MapFormPlanField(f, recordIds, currentStates, wb, f.SectionId);
            if (item == null) { unmappedCount++; continue; }
            var key = (item.Location ?? "") + "|" + item.Label;
            // A duplicate is dropped before the ManualConfirmLabels step, so that list only names
            // items actually added.
            if (!addedKeys.Add(key)) continue;
            plan.Items.Add(item);
            if (item.NeedsManualConfirm) plan.ManualConfirmLabels.Add(item.Label);
        }
        if (unmappedCount > 0)
        {
            plan.Warnings.Add($"有 {unmappedCount} 个字段的位置无法识别，已跳过（其他字段不受影响，可重试）。");
            plan.MissingSummaries.Add($"{unmappedCount} 个字段位置无法识别");
        }

        // Every section in the chunk is marked processed by the AI, even one that got no field
        // back.
        foreach (var s in chunk.Sections) { s.Processed = true; s.ProcessedBy = "ai"; }
        // owner 为联系人/组织/签名的栏目 AI 可能未给 field——补一个表达栏目含义的空白项（不会被填进无关字段）
        var representedLabels = new HashSet<string>(plan.Items.Select(i => i.Label), StringComparer.Ordinal);
        foreach (var s in chunk.Sections)
        {
            if (s.Owner is not ("external_person" or "organization" or "manual_signature")) continue;
            if (!representedLabels.Add(s.Title)) continue;
            // Placeholders get no Location, so they carry the section's meaning and status without
            // pointing at any cell.
            plan.Items.Add(new FillItem
            {
                Label = s.Title,
                SectionId = s.SectionId,
                Owner = ParseOwner(s.Owner),
                Source = FillSource.OwnerUnresolved,
                Status = s.Owner == "manual_signature" ? FieldStatus.ManualSignature : FieldStatus.ReservedForOthers,
                SourceNote = s.Owner == "manual_signature" ? "需本人手写签名,已保留位置" : s.Owner == "organization" ? OrgFieldCopy.NoteFor(s.Title) : "该栏目应由培养联系人/介绍人填写,已保留空白"
            });
        }
    }

    /// <summary>
    /// Returns null only for a field with no usable location that needs no user input. Every other
    /// field yields an item, and the checks after the switch can still downgrade Confirmed to
    /// ManualConfirm.
    /// </summary>
    private FillItem? MapFormPlanField(FormPlanField f,
        HashSet<long> recordIds, Dictionary<string, (string Value, DateTime ObservedAt)> currentStates,
        ClosedXML.Excel.XLWorkbook? wb, string? sectionId)
    {
        var owner = ParseOwner(f.Owner);
        var item = new FillItem
        {
            Label = Lanvetec.Core.Configuration.FormLabelResolver.Resolve(null, f.FieldName),
            Confidence = f.Confidence,
            SourceRecordIds = f.SourceIds.Where(recordIds.Contains).ToList(),
            Suggestion = f.Suggestion,
            NeedsUserInput = f.NeedsUserInput,
            Owner = owner,
            SectionId = sectionId
        };
        // 字段输入类别: 复刻表格的真实控件,而不是统一成"可以输入一些文字"。
        ApplyInputKindAndOptions(item, f.FieldName, f.FieldKind, f.Options);

        // 可信原则 1(正确性): 不替用户选联系人/组织/签名。
        // owner=null/空/AI 幻觉 "single"(单值占位)/ 未知值 一律按 user 处理。
        if (owner is FieldOwner.ExternalPerson or FieldOwner.Organization)
        {
            // Reserved owners return before location parsing and validation, so the AI's target
            // and value are never used for them.
            item.Location = null;
            item.Source = FillSource.OwnerUnresolved;
            item.Status = FieldStatus.ReservedForOthers;
            item.SourceNote = owner == FieldOwner.ExternalPerson ? "该栏目应由培养联系人/介绍人填写,已保留空白" : OrgFieldCopy.NoteFor(f.FieldName);
            return item;
        }
        if (owner == FieldOwner.Signature)
        {
            item.Location = null;
            item.Source = FillSource.OwnerUnresolved;
            item.Status = FieldStatus.ManualSignature;
            item.SourceNote = "需本人手写签名,已保留位置";
            return item;
        }

        // 可信原则 2: 用 target 地址表达位置(AI 给的地址 → 归一化为带哨兵的地址串)。
        item.Location = NormalizeXlsxLocation(f.Sheet, f.Target);
        if (item.Location == null)
        {
            // A field with no location but needing user input is kept as an item with null
            // Location, so the user can still be asked for it.
            if (f.NeedsUserInput || f.SourceType == "user_input")
            {
                item.Location = null; item.Status = FieldStatus.UserInputRequired; item.Source = FillSource.NeedsUserInput;
                item.NeedsUserInput = true; item.Suggestion = string.IsNullOrEmpty(f.Suggestion) ? "请直接输入" : f.Suggestion;
                item.SourceNote = "档案中没有这方面的记录，请补充。";
                return item;
            }
            return null; // 无位置且不需用户输入:属于布局字段,丢弃
        }

        // 取已知档案值的集合:用于判定"AI 是否复制了一个真实存在的档案值"
        // (fact_transcription_failure 的硬门槛:复制 ≠ 可信转录)。
        var knownValues = KnownArchiveValues(recordIds);
        bool MatchesKnownValue(string? v) => knownValues.Contains((v ?? "").Trim());

        // 位置校验(xlsx):
        //  - 校验未通过:强制人工确认,不进入写入路径;
        //  - 需要人工确认时:标记 NeedsManualConfirm + 【需人工确认】原因。
        var dr = FormPlanValidator.ValidateXlsx(f, wb);
        // Failed validation returns before the source-type switch, so Value is never copied from
        // the AI for these items.
        if (!dr.Ok)
        {
            // 校验失败 → 强制 ManualConfirm,绝不让 AI 抽到的值进入写入路径。
            // 这是 hallucination firewall 的最后一道闸门:AI 输出可以"传达语义",
            // 但不能直接"决定写到哪里"。
            item.NeedsManualConfirm = true;
            item.Source = FillSource.OwnerUnresolved;
            item.Status = FieldStatus.ManualConfirm;
            item.NeedsUserInput = true;
            item.SourceNote = "校验未通过:" + dr.Reason + "(需人工确认)";
            return item;
        }
        // Only "S:" locations are narrowed. For example "S:Sheet1:5:2:9:2" with a redirect to row
        // 6, column 3 becomes the single cell "S:Sheet1:6:3", dropping the range.
        if (dr.RedirectTarget != null && FormPlanValidator.ParseAddr(dr.RedirectTarget) is var red && red != null
            && item.Location.StartsWith("S:"))
        {
            // 段落型证据栏(如"申请入党原因及个人成长经历"):把写入位置收缩到本栏目的正文单元格。
            var part = item.Location.Split(':');
            if (part.Length >= 4)
                item.Location = $"S:{part[1]}:{red.Value.Row}:{red.Value.Col}";
        }
        // Unlike a failure, this only flags the item; the switch below still runs, and its archive
        // branches honour the flag.
        if (dr.NeedsManual)
        {
            item.NeedsManualConfirm = true;
            item.SourceNote = dr.Reason + "(需人工确认)";
        }

        switch (f.SourceType)
        {
            case "canonical_profile":
            case "archive_record":
                // Source 先标为 Archive;后续按键类别把 Status 调成 Confirmed/ManualConfirm。
                item.Source = FillSource.Archive;
                item.Value = f.Value;
                // When the field name maps to no configured label, ArchiveKey stays null and
                // SaveKind defaults to Fact.
                var ck = AppConfig.TryMapLabel(f.FieldName);
                item.ArchiveKey = ck?.Key;
                item.SaveKind = ck != null ? AppConfig.SaveKindOf(ck.Value.Key) : SaveValueKind.Fact;
                // The order of these branches matters. Manual confirmation wins first, then
                // current-state keys and identity keys, which skip the known-value check; only the
                // remaining values must match the archive, and only then is confidence checked.
                if (item.NeedsManualConfirm)
                {
                    // 边界校验已经要求人工确认:不再走档案确认链覆盖,保持 ManualConfirm。
                    item.Status = FieldStatus.ManualConfirm;
                    item.NeedsUserInput = true;
                }
                else if (ck != null && AppConfig.CurrentStateKeys.Contains(ck.Value.Key))
                {
                    // 当前状态字段:返回最新 Value + ObservedAt;超过保鲜期(默认 365 天)降级为人工确认,不说"当前"。
                    ApplyCurrentStateValue(item, ck.Value.Key, currentStates);
                }
                else if (ck != null && AppConfig.IdentityKeys.Contains(ck.Value.Key))
                {
                    // 身份/稳定资料按用户在表格里的格式转换(如「2004.08.12(男)」→「男」)。
                    var norm = ValueNormalizer.NormalizeIdentityValue(ck.Value.Key, f.Value ?? "");
                    // For identity keys the normalized value replaces the AI value; the
                    // known-value check is not applied here.
                    item.Value = norm.Value;
                    item.Status = norm.Transformed
                        ? FieldStatus.FormatTransformedConfirmed
                        : FieldStatus.Confirmed;
                    item.SourceNote = norm.Transformed ? "来自已确认个人资料(已按表格格式转换)" : "来自已确认个人资料(AI匹配)";
                }
                else if (!MatchesKnownValue(item.Value))
                {
                    // 边界校验:值不在已知档案值集合里,且不是当前状态/身份键 — AI 推断,需人工确认。
                    // 这是 Copying Is Not Fact Transcription 的硬边界:即便来源类型宣称是 archive_record,
                    // 值也必须真的能从已确认档案里被验证,否则视为不可信转录。
                    item.Status = FieldStatus.ManualConfirm;
                    item.NeedsUserInput = true;
                    item.SourceNote = "该值无法从已确认档案直接对应(AI推断),需人工确认";
                }
                else if (f.Confidence < 0.6)
                {
                    item.Status = FieldStatus.ManualConfirm;
                    item.NeedsUserInput = true;
                    item.SourceNote = "来自档案记录(AI匹配,置信度低,需确认)";
                }
                else
                {
                    item.Status = FieldStatus.Confirmed;
                    item.SourceNote = "来自档案记录(AI匹配)";
                }
                break;

            case "list_from_archive":
                item.Source = FillSource.Archive;
                item.Value = f.Value;
                // Blank rows are removed before counting and matching, so they affect neither the
                // capacity fallback nor confirmation.
                item.RowValues = f.Values.Where(v => !string.IsNullOrWhiteSpace(v)).ToList();
                // A range location has 6 parts, so "S:Sheet1:3:2:8:2" gives a capacity of |8−3|+1
                // = 6 rows. A single-cell location, including one shortened by a redirect, uses
                // the row count instead.
                item.ListCapacity = item.Location.Split(':').Length >= 6
                    ? Math.Abs(int.Parse(item.Location.Split(':')[4]) - int.Parse(item.Location.Split(':')[2])) + 1
                    : item.RowValues.Count;
                // Confirmed requires at least one row and every row to be a known archive value;
                // an empty list always ends in ManualConfirm.
                if (!item.NeedsManualConfirm && item.RowValues.Count > 0 && item.RowValues.All(MatchesKnownValue))
                {
                    item.Status = FieldStatus.Confirmed;
                    item.SourceNote = $"来自档案记录({item.RowValues.Count} 条)";
                }
                else
                {
                    // 边界校验:列表类型同样要求每一行都对应到已知档案值;
                    // 否则就是模型幻觉出来的"列表"(典型场景:家庭成员/社会关系)。
                    item.Status = FieldStatus.ManualConfirm;
                    item.NeedsUserInput = true;
                    // The earlier validation note is kept when validation already asked for
                    // confirmation.
                    if (!item.NeedsManualConfirm)
                        item.SourceNote = "来自档案记录(部分无法对应,需人工确认)";
                }
                break;

            // The AI value is not copied into the item; the item waits in PendingGeneration, and
            // the owner is forced to AiDraftForUser whatever the AI said.
            case "ai_draft":
                item.Source = FillSource.FormToDraft;
                item.Status = FieldStatus.PendingGeneration;
                item.Owner = FieldOwner.AiDraftForUser;
                item.NeedsUserInput = true;
                item.IsDraftable = true;
                item.Suggestion = string.IsNullOrEmpty(f.Suggestion) ? "可输入真实内容,或点击 AI 起草生成初稿" : f.Suggestion;
                break;

            case "user_input":
                // When the fallback reports success, its settings stand and the user-input
                // defaults below are skipped.
                if (TryApplyFormRetrievalFallback(item, item.Label, f.FieldName)) break;
                item.Source = FillSource.NeedsUserInput;
                item.Status = FieldStatus.UserInputRequired;
                item.NeedsUserInput = true;
                item.Suggestion = string.IsNullOrEmpty(f.Suggestion) ? "请直接输入" : f.Suggestion;
                item.SourceNote = "档案中没有这方面的记录，请补充。";
                break;

            // Handles unknown or missing source types; unlike "user_input", it ignores the AI
            // suggestion and always uses the plain prompt.
            default:
                if (!TryApplyFormRetrievalFallback(item, item.Label, f.FieldName))
                {
                    item.Source = FillSource.NeedsUserInput;
                    item.Status = FieldStatus.UserInputRequired;
                    item.NeedsUserInput = true;
                    item.Suggestion = "请直接输入";
                    item.SourceNote = "档案中没有这方面的记录，请补充。";
                }
                break;
        }

        // 缺档(未知 / 缺失)的字段发中性提示，不用"需要用户输入"这类人话暴露技术语言。
        if (item.Status == FieldStatus.UserInputRequired)
        {
            // Labels are matched by substring, so any label containing a configured
            // negative-evidence word gets the prompt telling the user that no record is not the
            // same as none.
            if (AppConfig.NegativeEvidenceLabels.Any(l => item.Label.Contains(l)))
                item.Suggestion = "档案中没有记录不代表没有,请确认后填写(如无请明确填“无”)";
        }

        // 负向证据护栏: 家庭成员/社会关系这类字段被填成“无”,
        // 但档案中没有已确认的“无”类证据时,不静默 Confirmed,必须让用户确认。
        if (item.Status is FieldStatus.Confirmed or FieldStatus.FormatTransformedConfirmed
            && AppConfig.NegativeEvidenceLabels.Any(l => item.Label.Contains(l))
            && ValueNormalizer.IsConfirmedAbsence(item.Value) && !ArchiveHasConfirmedAbsence(item.ArchiveKey))
        {
            // Only reached by a Confirmed or format-transformed item whose value reads as an
            // absence while the archive holds no confirmed absence.
            item.Status = FieldStatus.ManualConfirm;
            item.NeedsUserInput = true;
            item.SourceNote = "档案中没有该记录;填“无”需要你确认(Absence is not negative evidence)";
        }

        // 来自档案但已移交人工确认的字段:说明中注明不会自动写入。
        if (item.NeedsManualConfirm && item.Source == FillSource.Archive)
        {
            var sn = item.SourceNote ?? "";
            // The note is never suffixed twice. "X(需人工确认)" becomes "X(需人工确认),不会自动写入"; any other
            // note gets the full parenthetical.
            if (!sn.Contains("不会自动写入")) item.SourceNote = sn.Contains("需人工确认") ? sn + ",不会自动写入" : sn + "(不会自动写入,需人工确认)";
        }
        return item;
    }

    /// <summary>该档案是否有可确认的“无”类证据。
    /// 身份层键直接看键;业务记录层键看记录中的否定证据字段。</summary>
    private bool ArchiveHasConfirmedAbsence(string? key)
    {
        var negativeKeys = new HashSet<string>(StringComparer.Ordinal)
        {
            "religion", "overseas_relations", "hmt_relations", "punishment", "criminal_record"
        };
        if (key != null
            && _db.GetIdentityKey(key) is { VerificationStatus: "confirmed" } profile
            && ValueNormalizer.IsConfirmedAbsence(profile.Value))
            return true;

        foreach (var r in _db.GetRecords(RecordStatus.Confirmed))
        {
            var attrs = r.Attributes();
            if (key != null && attrs.TryGetValue(key, out var direct)
                && ValueNormalizer.IsConfirmedAbsence(direct))
                return true;
            foreach (var k in negativeKeys)
                if (attrs.TryGetValue(k, out var neg) && ValueNormalizer.IsConfirmedAbsence(neg))
                    return true;
        }
        return false;
    }

    /// <summary>AI owner 字符串 → FieldOwner。owner=null/空/其他 → User(可信原则 1:禁止替用户瞎选)。</summary>
    private static FieldOwner ParseOwner(string? owner) => (owner ?? "").ToLowerInvariant() switch
    {
        "ai_draft_for_user" => FieldOwner.AiDraftForUser,
        "external_person" => FieldOwner.ExternalPerson,
        "organization" => FieldOwner.Organization,
        "manual_signature" => FieldOwner.Signature,
        _ => FieldOwner.User
    };

    /// <summary>Current State 字段用最新观测值;超过保鲜期(默认 365 天)降级为需人工确认。</summary>
    private void ApplyCurrentStateValue(FillItem item, string key, Dictionary<string, (string Value, DateTime ObservedAt)> currentStates)
    {
        if (currentStates.TryGetValue(key, out var state))
        {
            // Age is measured in fractional days. With the default 365, a value observed 400 days
            // ago goes to ManualConfirm, and one observed 200 days ago is Confirmed.
            var age = (DateTime.Now - state.ObservedAt).TotalDays;
            var freshnessDays = AppConfig.FreshnessDays(key) ?? 365;
            var note = $"档案中记录为 {state.Value}(上次确认于 {state.ObservedAt:yyyy-MM-dd})";
            item.Value = state.Value;
            // FreshnessNote is set on both the fresh and the stale path, but not on the identity
            // fallback below.
            item.FreshnessNote = note;
            if (age <= freshnessDays)
            {
                item.Status = FieldStatus.Confirmed;
                item.SourceNote = note;
            }
            else
            {
                item.Status = FieldStatus.ManualConfirm;
                item.NeedsUserInput = true;
                item.SourceNote = note + ",请确认是否仍然有效";
            }
            return;
        }
        // 退化:从身份资料表回退
        if (_db.GetIdentityKey(key) is { VerificationStatus: "confirmed" } ident)
        {
            var n = Lanvetec.Infrastructure.Forms.ValueNormalizer.NormalizeIdentityValue(key, ident.Value);
            item.Value = n.Value;
            item.Status = n.Transformed ? FieldStatus.FormatTransformedConfirmed : FieldStatus.Confirmed;
            item.SourceNote = "来自已确认个人资料";
        }
        else
        {
            // The Value copied from the AI by the caller is left in place; only status, source and
            // suggestion change.
            item.Status = FieldStatus.UserInputRequired;
            item.NeedsUserInput = true;
            item.Source = FillSource.NeedsUserInput;
            item.Suggestion = "请直接输入";
        }
    }

    /// <summary>已知档案值集合: confirmed 身份资料 + confirmed 记录的标题与属性值。
    /// 用于判定 AI 输出是否实际对应到了已存档案(Copying Is Not Fact Transcription 边界校验)。</summary>
    private HashSet<string> KnownArchiveValues(HashSet<long> recordIds)
    {
        // Holds confirmed identity values, every confirmed record title and each non-blank
        // attribute value, compared ordinally with no trimming.
        var set = new HashSet<string>(StringComparer.Ordinal);
        foreach (var ident in _db.GetIdentity().Where(x => x.VerificationStatus == "confirmed"))
            set.Add(ident.Value);
        foreach (var r in _db.GetRecords(RecordStatus.Confirmed))
        {
            set.Add(r.Title);
            foreach (var v in r.Attributes().Values)
                if (!string.IsNullOrWhiteSpace(v)) set.Add(v);
        }
        return set;
    }

    /// <summary>把 AI 给的 target(单个地址或"起:止"区间)+ sheet 拼成归一化的 xlsx 地址串。</summary>
    private static string? NormalizeXlsxLocation(string? sheet, string? target)
    {
        // Returns null for a blank sheet or target, more than one colon, or any address ParseAddr
        // rejects. If ParseAddr reads "B3" as row 3, column 2, then sheet "Sheet1" with "B3" gives
        // "S:Sheet1:3:2" and "B3:B8" gives "S:Sheet1:3:2:8:2".
        if (string.IsNullOrWhiteSpace(sheet) || string.IsNullOrWhiteSpace(target)) return null;
        var parts = target.Trim().Split(':');
        if (parts.Length is 0 or > 2) return null;
        var start = FormPlanValidator.ParseAddr(parts[0]);
        if (start == null) return null;
        if (parts.Length == 2)
        {
            var end = FormPlanValidator.ParseAddr(parts[1]);
            if (end == null) return null;
            return $"S:{sheet}:{start.Value.Row}:{start.Value.Col}:{end.Value.Row}:{end.Value.Col}";
        }
        return $"S:{sheet}:{start.Value.Row}:{start.Value.Col}";
    }
}
