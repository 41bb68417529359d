/*
 * Builds a fill plan for a form whose content is plain text, and builds single fill items for
 * fields of a scanned form. BuildTextPlanAsync parses the extracted text into a field inventory
 * and a section manifest. When the provider is not the mock, it asks the AI to understand the form
 * and merges the answer through ApplyTextPlan. It then classifies every inventory field the AI
 * left uncovered against archive records. Items are keyed by "T:" plus the field id, and both
 * passes skip an id already in the plan. BuildScannedFieldItem separately turns one semantic
 * field, its optional cell binding and its archive match into an item.
 */
using System.Diagnostics;
using Lanvetec.Core.AI;
using Lanvetec.Core.Configuration;
using Lanvetec.Core.Models;
using Lanvetec.Core.Services;
using Lanvetec.Infrastructure.AI;
using Lanvetec.Infrastructure.Data;
using Lanvetec.Infrastructure.Forms;
using Lanvetec.Infrastructure.Logging;

namespace Lanvetec.Infrastructure.Services;

public sealed partial class ArchiveService : IArchiveService
{
    /// <summary>
    /// Merges one AI understanding response into the plan. Each AI field is resolved to an
    /// inventory field, then its owner and source type decide the item. Owner is checked first, so
    /// an AI value for a third-party, organization or signature field is never copied into Value.
    /// </summary>
    private static void ApplyTextPlan(FillPlan plan, FormUnderstandingResponse resp, TextFormInventory inventory)
    {
        foreach (var m in resp.Missing) plan.MissingSummaries.Add(m);
        foreach (var w in resp.Warnings) plan.Warnings.Add(w);
        // ToDictionary throws if two inventory fields share a FieldId, so the inventory must carry
        // unique ids.
        var byId = inventory.Fields.ToDictionary(f => f.FieldId, f => f);
        // Labels are compared after AppConfig.Normalize, and the first field wins when two labels
        // normalize alike. Empty labels are left out, so they can never be matched by name.
        var byLabel = inventory.Fields.Where(f => f.Label.Length > 0)
            .GroupBy(f => AppConfig.Normalize(f.Label)).ToDictionary(g => g.Key, g => g.First());
        foreach (var f in resp.Fields)
        {
            TextFormField? tf = null;
            // A RegionId takes precedence, but a RegionId that is present and unknown still falls
            // through to the label lookup by normalized FieldName.
            if (!string.IsNullOrWhiteSpace(f.RegionId) && byId.TryGetValue(f.RegionId.Trim(), out var b)) tf = b;
            else { var nl = AppConfig.Normalize(f.FieldName); if (nl.Length > 0) byLabel.TryGetValue(nl, out tf); }
            if (tf is null) { plan.Warnings.Add($"AI 建议字段「{f.FieldName}」不在文本表单清单中,已忽略。"); continue; }
            // Only the first AI suggestion for an inventory field is used, and later ones for the
            // same id are dropped without a warning.
            if (plan.Items.Any(i => i.Location == "T:" + tf.FieldId)) continue;

            string syncedLabel = FormLabelResolver.Resolve(tf.Label, f.FieldName);
            var owner = ParseOwner(f.Owner);
            var it = new FillItem
            {
                Label = syncedLabel, Location = "T:" + tf.FieldId, RegionId = tf.FieldId,
                Confidence = f.Confidence, SourceRecordIds = f.SourceIds, Suggestion = f.Suggestion,
                NeedsUserInput = f.NeedsUserInput, Owner = owner,
            };
            // Kind and options come from the AI answer. A long-text field is then forced to
            // MultiLine whatever the AI said.
            ApplyInputKindAndOptions(it, syncedLabel, f.FieldKind, f.Options, null);
            if (tf.IsLongText) it.InputKind = FieldInputKind.MultiLine;

            if (owner is FieldOwner.Person3rd or FieldOwner.Organization)
            { it.Source = FillSource.IntentionallyBlank; it.Status = FieldStatus.Skipped; it.SourceNote = "该栏目应由他人/组织填写,已保留空白"; }
            else if (owner == FieldOwner.TargetFormOriginal)
            { it.Source = FillSource.IntentionallyBlank; it.Status = FieldStatus.WaitingSignature; it.SourceNote = "需本人手写签名,已保留位置"; }
            else switch (f.SourceType)
            {
                // Both archive-backed source types are written verbatim from the AI value.
                case "canonical_profile":
                case "archive_record":
                    it.Source = FillSource.ArchiveVerbatim; it.Value = f.Value;
                    var m = AppConfig.TryMapLabel(syncedLabel);
                    // Only labels that map to an identity key get normalized and bound to
                    // ArchiveKey and SaveKind. Status becomes NormalizedForLayout only when the
                    // normalizer actually changed the value.
                    if (m is not null && AppConfig.IdentityKeys.Contains(m.Value.Key))
                    {
                        // A null AI value is normalized as an empty string.
                        var nv = ValueNormalizer.NormalizeIdentityValue(m.Value.Key, f.Value ?? "");
                        it.Value = nv.Value;
                        it.Status = nv.Transformed ? FieldStatus.NormalizedForLayout : FieldStatus.WrittenFromArchive;
                        it.ArchiveKey = m.Value.Key; it.SaveKind = AppConfig.SaveKindOf(m.Value.Key);
                    }
                    else it.Status = FieldStatus.WrittenFromArchive;
                    it.SourceNote = "来自已确认个人资料(AI匹配)";
                    break;
                // A draft is forced to the user's own archive and marked for confirmation. The AI
                // value is not copied, so the text stays for drafting.
                case "ai_draft":
                    it.Source = FillSource.DraftFromMaterials; it.Status = FieldStatus.DraftNeedsConfirm; it.Owner = FieldOwner.UserArchive;
                    it.NeedsUserInput = true; it.IsDraftable = true; break;
                // Any other source type, including null or an unrecognized string, becomes a blank
                // waiting for input. It keeps the AI suggestion only when one is non-empty.
                default:
                    it.Source = FillSource.SourceBlank; it.Status = FieldStatus.WaitingUserInput; it.NeedsUserInput = true;
                    it.Suggestion = string.IsNullOrEmpty(f.Suggestion) ? "请直接输入" : f.Suggestion;
                    it.SourceNote = "档案中没有这方面的记录，请补充。"; break;
            }
            plan.Items.Add(it);
        }
    }
    /// <summary>
    /// Runs in stages, reporting progress 3, 4, 5 and 7: parse, optional AI understanding, local
    /// archive matching, then coverage. With no recognized fields it sets plan.Error and returns
    /// before any manifest or item is built.
    /// </summary>
    private async Task BuildTextPlanAsync(FillPlan plan, NormalizedFormSource norm, CancellationToken ct, IProgress<FillProgress>? progress = null)
    {
        var inventory = TextFormAdapter.Parse(norm.ExtractedText ?? "", plan.TargetFileName);
        if (inventory.Fields.Count == 0)
        { plan.Error = "没有从这个文本文件里识别出表格字段(内容可能不是表单格式)。"; return; }
        var ext = Path.GetExtension(plan.TargetPath).ToLowerInvariant();
        // An existing FormatNote is kept, so only an empty note is replaced by the PDF or
        // extension wording.
        if (string.IsNullOrEmpty(plan.FormatNote))
            plan.FormatNote = ext == ".pdf"
                ? $"PDF 文字层已提取:识别到 {inventory.DetectedCount} 个字段。"
                : $"文本表单({ext}):识别到 {inventory.DetectedCount} 个字段。";
        plan.Manifest = BuildTextManifest(inventory, plan.TargetFileName);
        progress?.Report(new FillProgress { Stage = 3, Message = $"已识别 {inventory.DetectedCount} 个字段", DetectedRegions = inventory.DetectedCount });

        // With the mock provider the whole AI step is skipped and aiFailed stays false. Local
        // items are then not flagged as misunderstood.
        var provider = CreateProvider(Guid.NewGuid().ToString("N"));
        bool isReal = provider is not Infrastructure.AI.MockAIProvider;
        bool aiFailed = false;
        if (isReal)
        {
            plan.Analysis.AiParticipated = true;
            plan.Analysis.ChunkTotal = 1;
            progress?.Report(new FillProgress { Stage = 4, Message = "正在理解字段含义...", DetectedRegions = inventory.DetectedCount });
            try
            {
                // The request is sent as ".txt" with the inventory's structure text, even when the
                // text came from a PDF.
                var req = BuildFormUnderstandingRequest(plan, ".txt", null,
                    TextFormAdapter.BuildStructureText(inventory), null, plan.Manifest);
                var sw = Stopwatch.StartNew();
                // The linked source cancels on either the caller's token or a 300-second limit.
                // The limit raises OperationCanceledException as well, so it is rethrown like a
                // caller cancel and not recorded as an AI failure.
                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeoutCts.CancelAfter(TimeSpan.FromSeconds(300));
                var resp = await provider.FormUnderstandingAsync(req, timeoutCts.Token);
                sw.Stop(); RecordMockUsage(provider, "form_understanding", sw.ElapsedMilliseconds);
                RecordFormAiCall(plan, "form_understanding", provider, sw.ElapsedMilliseconds);
                // An invalid response applies nothing and only sets aiFailed, leaving every field
                // to the local pass.
                if (AiResponseValidator.ValidateFormUnderstanding(resp).IsValid)
                {
                    ApplyTextPlan(plan, resp, inventory);
                    plan.Analysis.SucceededChunks = 1;
                    if (!string.IsNullOrEmpty(resp.StructureNote)) plan.StructureNote = resp.StructureNote;
                }
                else aiFailed = true;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { aiFailed = true; _log.Error("文本表单 AI 理解失败 error=" + ex.Message); }
        }

        progress?.Report(new FillProgress { Stage = 5, Message = "正在匹配个人档案...", DetectedRegions = inventory.DetectedCount });
        // Confirmed records and all records are summarized separately for FieldClassifier to
        // weigh.
        var confirmed = BuildFactSummaries(_db.GetRecords(RecordStatus.Confirmed, null));
        var all = BuildFactSummaries(_db.GetRecords(null, null));
        foreach (var f in inventory.Fields)
        {
            // Fields already produced from the AI answer are skipped, so the local pass only fills
            // gaps.
            if (plan.Items.Any(i => i.Location == "T:" + f.FieldId)) continue;
            var fm = new FormField { Label = f.Label, Location = "T:" + f.FieldId, Token = f.RawLine };
            var it = FieldClassifier.BuildItem(fm, confirmed, all);
            FillItemStatusMapper.ApplyLocal(it);
            it.RegionId = f.FieldId;
            // Only 2 to 8 parsed options count as a choice list. For example, options 是, 否, 是 pass
            // the count check at three, Distinct leaves two, and the list becomes YesNo.
            if (f.Options.Count >= 2 && f.Options.Count <= 8)
            {
                it.FixedOptions = f.Options.Distinct().Take(8).ToList();
                it.InputKind = it.FixedOptions.Count == 2 && it.FixedOptions.All(o => o is "是" or "否")
                    ? FieldInputKind.YesNo : FieldInputKind.Pick;
            }
            else
            {
                // 文本里没有选项时，按标签补上固定选项。
                ApplyFixedOptionCatalogFallback(it, f.Label);
            }
            // Long text always becomes MultiLine, but it is draftable only if the item is still
            // waiting for user input.
            if (f.IsLongText) { it.InputKind = FieldInputKind.MultiLine; if (it.Status == FieldStatus.WaitingUserInput) it.IsDraftable = true; }
            // Local items are flagged only when a real provider was tried and failed.
            if (aiFailed && isReal) MarkAiNotUnderstood(it);
            plan.Items.Add(it);
        }
        // Every section is marked processed by "local", even when the AI took part.
        foreach (var s in plan.Manifest.Sections) { s.Processed = true; s.ProcessedBy = "local"; }
        // ??= keeps a StructureNote already set from the AI response.
        plan.StructureNote ??= aiFailed && isReal
            ? $"已识别 {inventory.DetectedCount} 个字段(AI 未理解成功,语义待人工确认)"
            : $"已识别 {inventory.DetectedCount} 个字段(文本表单结构化解析)";
        // Coverage is recomputed only after both passes have added their items.
        plan.RecomputeCoverage();
        progress?.Report(new FillProgress { Stage = 7, Message = "✓ 分析完成", DetectedRegions = inventory.DetectedCount, ClassifiedRegions = inventory.DetectedCount, Done = true });
    }

    /// <summary>
    /// Numbers sections S1, S2 and so on in inventory order, for example sections A and B become S1
    /// and S2. An inventory without sections gets a single section titled "表单".
    /// </summary>
    private static FormCoverageManifest BuildTextManifest(TextFormInventory inventory, string fileName)
    {
        var m = new FormCoverageManifest { TargetFileName = fileName, DocTitle = inventory.DocTitle ?? "" };
        int i = 1;
        foreach (var sec in (inventory.Sections.Count > 0 ? inventory.Sections : ["表单"]))
            m.Sections.Add(new FormSection { SectionId = "S" + i++, Title = sec, SheetName = sec, Kind = "normal", Owner = "user" });
        return m;
    }

    /// <summary>
    /// The checks run in a fixed order. An unknown catalog path returns first, and long text and
    /// photo fields return before slotIdle and the archive match are looked at. Other kinds then
    /// reach a reserved blank for an idle slot, an archive value, or a missing source.
    /// </summary>
    private static FillItem BuildScannedFieldItem(string sectionId, SemanticField field, SemanticBinding? binding,
        Lanvetec.Infrastructure.Forms.ScannedMatchValue? match, string? slotLabel, int? slotIndex, bool slotIdle)
    {
        // GroupPath, when set, replaces SemanticPath. Location is the binding target and stays
        // null without a binding.
        var item = new FillItem
        {
            Label = slotLabel ?? field.Label,
            SectionId = sectionId,
            SemanticPath = string.IsNullOrEmpty(field.GroupPath) ? field.SemanticPath : field.GroupPath,
            SemanticOwner = field.Owner, SemanticRole = field.Role,
            GroupSlotIndex = slotIndex,
            GroupColumnKey = string.IsNullOrEmpty(field.GroupColumnKey) ? null : field.GroupColumnKey,
            Location = binding?.Target,
        };
        // Cell size is copied here because the long-text branch estimates its character limit from
        // it. Without a binding the sizes keep their defaults.
        if (binding is not null)
        {
            item.TargetWidthTwips = binding.CellWidthTwips;
            item.TargetHeightTwips = binding.CellHeightTwips;
            item.MergeRegionElementIndexes = binding.RegionElementIndexes.ToList();
        }

        // Only unknown paths recognized by "catalog" stop here. They get no input kind and no
        // archive lookup.
        if (field.SemanticPath.StartsWith("unknown.", StringComparison.Ordinal) && field.RecognizedBy == "catalog")
        {
            item.Status = FieldStatus.NeedsClarification;
            item.Source = FillSource.SourceBlank;
            item.NeedsUserInput = true;
            item.RegionType = DocxRegionType.Unsupported;
            item.Suggestion = "这个区域暂时无法确定含义，请确认它是什么（可直接输入内容）。";
            return item;
        }

        // Unlike the text path, the options are not deduplicated here. A missing box character in
        // the binding falls back to □.
        if (field.Options.Count is >= 2 and <= 8)
        {
            item.FixedOptions = field.Options.ToList();
            item.InputKind = field.Options.Count == 2 && field.Options.Contains("是") && field.Options.Contains("否")
                ? FieldInputKind.YesNo
                : FieldInputKind.Pick;
            item.RegionType = DocxRegionType.CheckboxGroup;
            var boxChar = string.IsNullOrEmpty(binding?.OptionBoxChar) ? "□" : binding!.OptionBoxChar;
            item.Options = field.Options.Select(o => new DocxOptionItem { Text = o, BoxChar = boxChar }).ToList();
        }
        else if (field.DataType == "date")
        {
            item.InputKind = FieldInputKind.Date;
            item.RegionType = DocxRegionType.DateGroup;
        }
        else if (field.DataType == "number")
        {
            item.InputKind = FieldInputKind.Number;
        }
        else if (field.DataType == "long_text")
        {
            item.InputKind = FieldInputKind.MultiLine;
            item.RegionType = DocxRegionType.SmallTable;
            // Estimates the maximum characters from the copied cell width and height with 10.5 as
            // the size argument.
            item.MaxLengthHint = ScannedFormAdapter.EstimateMaxChars(item.TargetWidthTwips, item.TargetHeightTwips, 10.5);
            // Long text is always offered as a draft, even when an archive match exists.
            item.Status = FieldStatus.DraftNeedsConfirm;
            item.Owner = FieldOwner.UserArchive;
            item.Source = FillSource.DraftFromMaterials;
            item.IsDraftable = true;
            item.NeedsUserInput = true;
            item.AllowRowGrow = true;
            item.Suggestion = "AI 可以根据你的档案起草（可修改），也可直接输入。";
            return item;
        }
        else if (field.DataType == "photo")
        {
            item.RegionType = DocxRegionType.PhotoPlaceholder;
            item.InputKind = FieldInputKind.Photo;
            item.Status = FieldStatus.WaitingUserInput;
            item.Source = FillSource.SourceBlank;
            item.NeedsUserInput = true;
            item.Suggestion = "请在「我的档案 → 我的照片」设置主照片，这里会自动填上。";
            return item;
        }
        else
        {
            item.RegionType = DocxRegionType.TextInput;
            item.InputKind = FieldInputKind.Plain;
        }
        item.NoWrap = field.Role is SemanticRoleKind.Name or SemanticRoleKind.Id or SemanticRoleKind.Date;
        // The `is ... or ...` pattern binds tighter than `&&`, so this reads as not NoWrap and
        // TextInput-or-SmallTable. SmallTable has already returned, so in practice only wrapping
        // text inputs may grow.
        item.AllowRowGrow = !item.NoWrap && item.RegionType is DocxRegionType.TextInput or DocxRegionType.SmallTable;

        // 模板预留的空槽行：保持空白
        if (slotIdle)
        {
            item.Status = FieldStatus.ReservedBlank;
            item.Source = FillSource.IntentionallyBlank;
            item.SourceNote = "模板预留行（档案无更多记录），保持空白";
            return item;
        }

        // A match counts only if it comes from the archive and has a non-empty value. Anything
        // else falls to the missing branch.
        if (match is not null && match.FromArchive && !string.IsNullOrEmpty(match.Value))
        {
            item.Value = match.Value;
            // 档案值不在选项表里时，按 Male/M/男 → 男、Female/F/女 → 女 折叠后再试。
            if (item.FixedOptions.Count > 0 && !item.FixedOptions.Contains(item.Value))
            {
                // For example, an archive "M" against options 男 and 女 folds to 男 and is then
                // accepted. Values with no folding, or a folded value not in the list, stay as
                // they were.
                var folded = item.Value switch
                {
                    "Male" or "M" or "男" => "男",
                    "Female" or "F" or "女" => "女",
                    _ => null,
                };
                if (folded is not null && item.FixedOptions.Contains(folded)) item.Value = folded;
            }
            item.Source = FillSource.ArchiveVerbatim;
            item.Status = FieldStatus.WrittenFromArchive;
            item.SourceRecordIds = match.SourceRecordIds;
            item.SourceNote = "来自个人档案（语义匹配）";
            item.Provenance = new FactProvenance
            {
                State = FactState.Confirmed,
                SemanticPath = field.SemanticPath, Field = field.Label,
            };
            item.Provenance.RecordIds.AddRange(match.SourceRecordIds);
            // 身份类事实绑定 ArchiveKey 与 SaveKind。
            if (ScannedSemanticMatcher.IdentityPathMap.TryGetValue(field.SemanticPath, out var akScan)
                && akScan != "__never_match__")
            {
                item.ArchiveKey = akScan;
                item.SaveKind = AppConfig.SaveKindOf(akScan);
            }
        }
        else
        {
            item.Status = FieldStatus.WaitingUserInput;
            item.Source = FillSource.SourceBlank;
            item.NeedsUserInput = true;
            // Third-person and organization fields get wording that says the user's own data will
            // not be used in their place.
            item.Suggestion = field.Owner is SemanticOwnerKind.ThirdPerson or SemanticOwnerKind.Organization
                ? "档案中没有这项资料（不会用本人信息代替），请补充。"
                : "档案中没有这方面的记录，请补充。";
            item.Provenance = new FactProvenance { State = FactState.MissingSource, SemanticPath = field.SemanticPath, Field = field.Label };
        }
        return item;
    }
}
