/*
 * Builds a fill plan describing what to write into a Word form, either by scanning its structure
 * or, for scanned documents, through a semantic adapter. For a normal DOCX, BuildDocxPlanAsync
 * snapshots the template to a temporary .docx and builds an inventory of regions. It then makes
 * one AI understanding pass with a 300-second timeout and one retry, and classifies the leftover
 * regions locally: free text first, then photo slots, then everything else. Scanned documents go
 * to BuildScannedPlanAsync instead. It passes its own snapshot to ScannedFormAdapter with an
 * optional AI callback, then matches confirmed archive records and identity data to the returned
 * fields and repeated groups. Both methods fill the plan in place, report progress stages 3 to 7,
 * and delete their snapshot in a finally block.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Lanvetec.Core.AI;
using Lanvetec.Core.Models;
using Lanvetec.Core.Services;
using Lanvetec.Infrastructure.AI;
using Lanvetec.Infrastructure.Data;
using Lanvetec.Infrastructure.Logging;

namespace Lanvetec.Infrastructure.Services;

public sealed partial class ArchiveService : IArchiveService
{
    /// <summary>
    /// Fills plan in place. Caller cancellation propagates, but an AI timeout, an invalid answer or
    /// an AI error only turns into warnings and manual-confirm markings, so local classification
    /// still runs.
    /// </summary>
    private async Task BuildDocxPlanAsync(
        FillPlan plan, byte[] bytes, CancellationToken ct,
        IProgress<FillProgress>? progress = null, string? templatePath = null)
    {
        // The early return stops the scanned route from also running the DOCX inventory below;
        // that route creates and deletes its own snapshot.
        if (plan.DocumentOrigin == DocumentOrigin.Scanned) { await BuildScannedPlanAsync(plan, bytes, ct, progress, templatePath); return; }
        // 0) 创建 .docx 快照副本 (DOCX 结构读取要求真实文件路径)
        string snapPath = Forms.FileSnapshot.CreateSnapshotFile(templatePath ?? plan.TargetPath, ".docx");
        // The finally block deletes the snapshot even if a step throws or the caller cancels.
        try
        {
            // 1) 结构发现 (DOCX 专家: 字段区域逐个识别)
            progress?.Report(new FillProgress { Stage = 3, Message = "正在识别填写区域..." });
            var inventory = Forms.DocxInventoryBuilder.Build(snapPath);
            // The same inventory object is assigned to both plan and manifest, so anything later
            // steps change in it is visible through both.
            plan.DocxInventory = inventory;

            var manifest = BuildDocxManifestFromInventory(inventory);
            manifest.DocxInventory = inventory;
            manifest.DocTitle = inventory.DocTitle;
            manifest.DocInstructions = inventory.DocInstructions;
            plan.Manifest = manifest;
            progress?.Report(new FillProgress { Stage = 3, Message = $"已识别 {inventory.DetectedCount} 个填写区域", DetectedRegions = inventory.DetectedCount });

            // Each build gets a new provider with a random 32-hex-digit id. A MockAIProvider skips
            // the understanding pass and free-text drafting, and failure markings below apply only
            // to a real provider.
            var provider = CreateProvider(Guid.NewGuid().ToString("N"));
            // aiCalls caps free-text drafting at 30 calls. aiFailed triggers the manual-confirm
            // markings later on. emptyDocxResponse separates a valid answer with no usable fields
            // from other failures, which changes the warning text.
            int aiCalls = 0;
            bool aiFailed = false;
            bool emptyDocxResponse = false;

            // 2) 字段规划: 由 AI 一次性理解全部填写区域的含义
            if (provider is not MockAIProvider && inventory.DetectedCount > 0)
            {
                plan.Analysis.AiParticipated = true;
                // ChunkTotal is 1 because every region goes into a single request.
                plan.Analysis.ChunkTotal = 1;
                progress?.Report(new FillProgress { Stage = 4, Message = "正在理解字段含义...", DetectedRegions = inventory.DetectedCount });
                try
                {
                    // The structure text and request are built once, outside the loop, and reused
                    // by the retry.
                    string structureText = BuildDocxStructureText(snapPath, inventory);
                    var request = BuildFormUnderstandingRequest(plan, ".docx", null, structureText, null, manifest);

                    // 真实超时: 300s 单次 + 1 次重试
                    Exception? lastError = null;

                    var understandingSw = Stopwatch.StartNew();
                    // There are at most two attempts. Any answer, valid or not, ends the loop;
                    // only a timeout leads to attempt 1.
                    for (int attempt = 0; attempt <= 1; attempt++)
                    {
                        ct.ThrowIfCancellationRequested();
                        if (attempt > 0)
                        {
                            progress?.Report(new FillProgress { Stage = 4, ChunkIndex = 1, ChunkTotal = 1,
                                ChunkState = "retrying", Message = $"字段理解超时,正在重试 {attempt}/{1}..." });
                        }
                        var sw = Stopwatch.StartNew();
                        try
                        {
                            // The linked source lets either the caller's token or the 300-second
                            // deadline cancel the call. The using declaration disposes it at the
                            // end of each attempt.
                            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                            timeoutCts.CancelAfter(TimeSpan.FromSeconds(300));
                            var response = await provider.FormUnderstandingAsync(request, timeoutCts.Token);
                            sw.Stop();
                            RecordMockUsage(provider, "form_understanding", sw.ElapsedMilliseconds);
                            RecordFormAiCall(plan, "form_understanding", provider, sw.ElapsedMilliseconds);
                            aiCalls++;
                            progress?.Report(new FillProgress { Stage = 4, ChunkIndex = 1, ChunkTotal = 1,
                                ChunkState = "done", ChunkElapsedMs = sw.ElapsedMilliseconds, SucceededChunks = 1 });

                            // An answer needs both schema validity and usable fields. For example,
                            // a valid answer with zero usable fields sets aiFailed and
                            // emptyDocxResponse, and ApplyDocxPlan is skipped.
                            var validation = Core.AI.AiResponseValidator.ValidateFormUnderstanding(response);
                            if (validation.IsValid && HasUsableFields(response))
                            {
                                ApplyDocxPlan(plan, response, inventory, snapPath);
                                plan.Analysis.SucceededChunks = 1;
                            }
                            else
                            {
                                aiFailed = true;
                                plan.Analysis.FailedChunks = 1;
                                if (validation.IsValid && !HasUsableFields(response))
                                {
                                    emptyDocxResponse = true;
                                }
                            }
                            // understandingSw has run since before attempt 0, so after a timeout
                            // and a successful retry the total includes the first 300 seconds.
                            // With one chunk, the longest chunk equals the total.
                            understandingSw.Stop();
                            plan.Analysis.TotalElapsedMs = understandingSw.ElapsedMilliseconds;
                            plan.Analysis.LongestChunkMs = understandingSw.ElapsedMilliseconds;
                            // Clearing lastError records that an answer arrived, even if the
                            // previous attempt had timed out.
                            lastError = null;
                            break;
                        }
                        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                        {
                            // The filter catches only cancellations the caller did not request,
                            // meaning the 300-second deadline. Caller cancellation passes through
                            // and reaches the rethrow below.
                            sw.Stop();
                            lastError = new TimeoutException($"超过 {300} 秒未返回");
                            // When attempt 1 times out, the loop exits with lastError still set,
                            // which produces the timeout warning below.
                            if (attempt >= 1) break; // 达到重试上限
                        }
                    }

                    // This runs after two timeouts (lastError set) or after an answer that failed
                    // the checks (aiFailed set).
                    if (lastError != null || aiFailed)
                    {
                        plan.Analysis.FailedChunks = plan.Analysis.ChunkTotal;
                        if (emptyDocxResponse)
                        {
                            plan.Warnings.Add("AI 没有返回可填写字段，已保留未完成项，可以重试。");
                        }
                        else
                        {
                            plan.Warnings.Add("AI 字段规划未理解成功:" + (lastError?.Message ?? "AI 返回内容未通过校验")
                                + "。结构发现已完成,字段语义未理解(已请人工确认,可重试)。");
                        }
                        progress?.Report(new FillProgress { Stage = 4, ChunkTotal = 1, FailedChunks = 1,
                            Message = "字段理解未成功(可重试)" });
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    // Errors other than cancellation, such as a failure while building the
                    // request, are logged and turned into a warning. The catch just above rethrows
                    // cancellations, so this one never swallows them.
                    aiFailed = true;
                    plan.Analysis.FailedChunks = plan.Analysis.ChunkTotal;
                    _log.Error("AI DOCX 字段规划失败 error=" + ex.Message);
                    plan.Warnings.Add("AI 字段规划失败:" + ex.Message + "。结构发现已完成,字段语义未理解(已请人工确认,可重试)。");
                }
            }

            // 3) 本地分类剩余区域
            progress?.Report(new FillProgress { Stage = 5, Message = "正在匹配个人档案...",
                DetectedRegions = inventory.DetectedCount, ClassifiedRegions = inventory.ClassifiedCount });
            // Only confirmed facts feed drafting. The second set, read with a null status filter,
            // is passed only to local classification.
            var confirmed = BuildFactSummaries(_db.GetRecords(RecordStatus.Confirmed));
            var allFacts = BuildFactSummaries(_db.GetRecords(null));

            // 3a) 自由文本区域
            foreach (var region in inventory.Regions.Where(r => r.RegionType == DocxRegionType.FreeText).ToList())
            {
                progress?.Report(new FillProgress { Stage = 6, Message = $"正在整理{region.LabelText}...",
                    DetectedRegions = inventory.DetectedCount, ClassifiedRegions = inventory.ClassifiedCount });
                // Matching an item already in the plan by writable target and type means the loop
                // reuses it instead of adding a duplicate. Only newly built items are appended, at
                // the end.
                var item = plan.Items.FirstOrDefault(i => i.Location == region.WritableTarget
                    && i.RegionType == DocxRegionType.FreeText);
                bool isNew = item == null;
                item ??= BuildFreeTextItem(region, confirmed);
                // There are three cases. If AI failed, an empty NeedsUser item becomes a local
                // suggestion needing manual confirmation, with no draft. Otherwise an empty
                // NeedsUser item gets a draft while under 30 calls and the cost budget. Any other
                // item is left as it is.
                if (aiFailed && provider is not MockAIProvider
                    && item.Status == FieldStatus.NeedsUser && string.IsNullOrEmpty(item.Value))
                {
                    item.Status = FieldStatus.Suggested;
                    item.Source = FillSource.Local;
                    item.SourceNote = "AI 未理解此部分,请人工确认";
                    item.NeedsManualConfirm = true;
                }
                else if (item.Status == FieldStatus.NeedsUser && string.IsNullOrEmpty(item.Value)
                    && provider is not MockAIProvider && aiCalls < 30)
                {
                    const double FreeTextBudgetCny = 2.0;
                    // The budget is checked before each draft against all costs recorded on the
                    // plan, including the understanding call. For example, with 1.8 already spent
                    // one more draft is allowed, even if it ends above 2.0.
                    if (plan.AiCalls.Sum(c => c.CostCny) < FreeTextBudgetCny)
                    {
                        try
                        {
                            var freeSw = Stopwatch.StartNew();
                            var draft = await provider.DraftAsync(new DraftRequest
                            {
                                FieldName = region.LabelText,
                                UserNotes = plan.TaskIntent,
                                Facts = confirmed,
                                Operation = "form_draft",
                                MaxLengthHint = EstimateMaxChars(region)
                            }, ct);
                            freeSw.Stop();
                            RecordMockUsage(provider, "form_draft", freeSw.ElapsedMilliseconds);
                            RecordFormAiCall(plan, "form_draft", provider, freeSw.ElapsedMilliseconds);
                            aiCalls++;
                            // A draft is used only if it validates and has visible text. Otherwise
                            // the item stays empty and waits for the user.
                            if (Core.AI.AiResponseValidator.ValidateDraft(draft).IsValid
                                && !string.IsNullOrWhiteSpace(draft.Text))
                            {
                                item.Value = draft.Text.Trim();
                                item.Source = FillSource.AiDraft;
                                item.SourceNote = "AI 草稿(基于你的档案,请确认)";
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any failure here, including a cancellation, is only logged. The item
                            // stays empty and the loop moves on to the next region.
                            _log.Warn("自由文本草稿失败,改为用户自行输入: " + ex.Message);
                        }
                    }
                }
                // RegionId links the item back to its inventory region before the region is marked
                // classified.
                item.RegionId = region.FieldId;
                MarkRegionClassified(region, item);
                if (isNew) plan.Items.Add(item);
            }

            // 3b) 照片区
            foreach (var region in inventory.Regions.Where(r => !r.Classified && r.RegionType == DocxRegionType.PhotoSlot).ToList())
            {
                progress?.Report(new FillProgress { Stage = 6, Message = "正在准备照片...",
                    DetectedRegions = inventory.DetectedCount, ClassifiedRegions = inventory.ClassifiedCount });
                // ToList materializes the region set before the loop, so marking regions
                // classified while iterating does not disturb the enumeration.
                var item = await BuildPhotoItemAsync(region);
                item.RegionId = region.FieldId;
                MarkRegionClassified(region, item);
                plan.Items.Add(item);
            }

            // 3c) 其余区域
            foreach (var region in inventory.Regions.Where(r => !r.Classified).ToList())
            {
                // Every region still unclassified, whatever its type, ends up here. This is why
                // the steps run in order: free text, then photos, then the rest.
                var item = ClassifyDocxRegionLocally(region, confirmed, allFacts, plan.TaskIntent);
                item.RegionId = region.FieldId;
                if (aiFailed && provider is not MockAIProvider)
                {
                    // When a real provider failed, even locally classified items are flagged as
                    // not understood by AI.
                    MarkAiNotUnderstood(item);
                }
                MarkRegionClassified(region, item);
                plan.Items.Add(item);
            }

            progress?.Report(new FillProgress { Stage = 7, Message = "正在完成检查...",
                DetectedRegions = inventory.DetectedCount, ClassifiedRegions = inventory.ClassifiedCount });
            plan.Structural = BuildStructuralReport(inventory);
            // The warning needs incomplete coverage and at least one listed unclassified region.
            if (!inventory.FullCoverage && inventory.UnclassifiedRegions.Count > 0)
            {
                plan.Warnings.Add($"仍有 {inventory.UnclassifiedRegions.Count} 个填写区域未完成理解,请反馈。");
            }
            // Every manifest section is marked processed by "local", including when the AI pass
            // succeeded.
            foreach (var section in manifest.Sections)
            {
                section.Processed = true;
                section.ProcessedBy = "local";
            }
            if (inventory.DetectedCount == 0)
            {
                plan.StructureNote = "没有识别到可填写字段。";
                var ext0 = Path.GetExtension(plan.TargetPath).ToLowerInvariant();
                // The extension is lowercased first, so "Form.PDF" matches ".pdf" and gets the
                // hint to use the scanned route.
                if (ext0 is ".png" or ".jpg" or ".bmp" or ".tif" or ".pdf" or ".jpeg" or ".webp" or ".tiff")
                    plan.Warnings.Add("这份文件看起来是图片/扫描件，建议使用扫描/图片识别路线。");
            }
            else if (plan.StructureNote == null)
            {
                // This runs only when no note was set earlier, so an existing note is kept.
                plan.StructureNote = aiFailed && provider is not MockAIProvider
                    ? $"已识别 {inventory.DetectedCount} 个填写区域(AI 未理解成功,语义待人工确认/重试)"
                    : $"已识别 {inventory.DetectedCount} 个填写区域(本地规则识别)";
            }
            // Coverage is recomputed only after every region has produced an item.
            plan.RecomputeCoverage();
            progress?.Report(new FillProgress { Stage = 7, Message = "✓ 分析完成",
                DetectedRegions = inventory.DetectedCount, ClassifiedRegions = inventory.ClassifiedCount, Done = true });
        }
        finally
        {
            Forms.FileSnapshot.DeleteSnapshot(snapPath);
        }
    }

    /// <summary>
    /// Builds the plan for scanned forms from the adapter's semantic model. Each grouped section
    /// gets one row per reserved slot, and every other section gets one item per field.
    /// </summary>
    private async Task BuildScannedPlanAsync(
        FillPlan plan, byte[] bytes, CancellationToken ct,
        IProgress<FillProgress>? progress = null, string? templatePath = null)
    {
        // The snapshot keeps a .docx extension and is the only file the adapter reads.
        string snapPath = Forms.FileSnapshot.CreateSnapshotFile(templatePath ?? plan.TargetPath, ".docx");
        try
        {
        var provider = CreateProvider(Guid.NewGuid().ToString("N"));
        // When useAi is false, ai stays null and the adapter runs without AI.
        bool useAi = provider is not MockAIProvider;
        progress?.Report(new FillProgress { Stage = 3, Message = "正在识别扫描表格的语义结构…" });

        Forms.ScannedFormAdapter.AiSemanticCaller? ai = null;
        if (useAi)
        {
            // The callback captures plan, so every call the adapter makes during BuildAsync
            // records timing and cost on the plan, increments AiCalls and sets AiParticipated.
            ai = async (Core.AI.ScannedSemanticRequest req, CancellationToken token) =>
            {
                var sw = Stopwatch.StartNew();
                var resp = await provider.ScannedSemanticAsync(req, token);
                sw.Stop();
                RecordMockUsage(provider, "scanned_semantic", sw.ElapsedMilliseconds);
                RecordFormAiCall(plan, "scanned_semantic", provider, sw.ElapsedMilliseconds);
                plan.Analysis.AiCalls++;
                plan.Analysis.AiParticipated = true;
                return resp;
            };
        }

        var result = await Forms.ScannedFormAdapter.BuildAsync(snapPath, ai, plan.TaskIntent, ct);
        var model = result.Model;
        // The model and the bindings are both kept on the plan. The loops below look up each
        // field's binding in result.Binding.
        plan.Scanned = model;
        plan.ScannedBinding = result.Binding;

        progress?.Report(new FillProgress { Stage = 4, Message = $"已识别 {model.SemanticFieldCount} 个业务字段（{model.Sections.Count} 个区块）", DetectedRegions = model.SemanticFieldCount, ClassifiedRegions = model.SemanticFieldCount });

        // Confirmed identity entries are grouped by key, and the latest UpdatedAt wins. For
        // example, two confirmed entries with the same key yield the more recently updated value.
        var confirmedIdentity = _db.GetIdentity().Where(x => x.VerificationStatus == "confirmed")
            .GroupBy(x => x.Key).ToDictionary(g => g.Key, g => g.OrderByDescending(x => x.UpdatedAt).First().Value);
        var pool = _db.GetRecords(RecordStatus.Confirmed);
        // The four row lists are matched once from confirmed records and then chosen per group by
        // its path.
        var eduRows = Forms.ScannedSemanticMatcher.MatchEducation(pool);
        var monRows = Forms.ScannedSemanticMatcher.MatchPractice(pool);
        var honRows = Forms.ScannedSemanticMatcher.MatchHonors(pool);
        var famRows = Forms.ScannedSemanticMatcher.MatchFamily(pool);

        progress?.Report(new FillProgress { Stage = 5, Message = "正在匹配个人档案…" });

        var manifest = new FormCoverageManifest { DocTitle = plan.TargetFileName, TargetFileName = plan.TargetFileName };
        plan.Manifest = manifest;

        foreach (var section in model.Sections)
        {
            // "repeated" becomes "repeating" and every other kind becomes "normal". The section's
            // header item is added before its fields so that item order follows section order.
            manifest.Sections.Add(new FormSection { SectionId = section.SectionId, Title = section.Title,
                Kind = section.Kind == "repeated" ? "repeating" : "normal", Owner = "user", Processed = true,
                ProcessedBy = model.ParserSource });
            if (section.Kind == "repeated") manifest.RepeatingRegions.Add(section.Title);
            plan.Items.Add(new FillItem { Label = section.Title, SectionId = section.SectionId, IsGroupHeader = true, Status = FieldStatus.Resolved, Source = FillSource.Local });

            if (section.Group != null)
            {
                var group = section.Group;
                // An unrecognized group path gets an empty list, so every slot in that group is
                // built with no archive row.
                List<Forms.ScannedGroupRow> pool2 = group.Path switch
                {
                    "education_experiences" => eduRows,
                    "social_practices" => monRows,
                    "honors" => honRows,
                    "family_members" => famRows,
                    _ => new List<Forms.ScannedGroupRow>()
                };
                // The label compares archive rows with reserved slots. With 3 records and 5 slots,
                // slots 1–3 are filled and 4–5 stay empty. With 7 records and 5 slots, only the
                // first 5 are used.
                plan.Items.Add(new FillItem { Label = $"{group.Title}（档案 {pool2.Count} 条 / 预留 {group.SlotCount} 行）", SectionId = section.SectionId, IsGroupHeader = true, Status = FieldStatus.Resolved, Source = FillSource.Local });
                for (int slot = 0; slot < group.SlotCount; slot++)
                {
                    var row = slot < pool2.Count ? pool2[slot] : null;
                    foreach (var col in group.Columns)
                    {
                        // A binding is found by path, slot and column key together; it is null if
                        // none matches.
                        var binding = result.Binding.Bindings.FirstOrDefault(b => b.SemanticPath == group.Path && b.GroupSlotIndex == slot && b.GroupColumnKey == col.GroupColumnKey);
                        // A value exists only when the slot has a row and that row has the
                        // column's key. The match then carries the row's source record ids.
                        string? valText = row != null && row.Values.TryGetValue(col.GroupColumnKey, out var v) ? v : null;
                        Forms.ScannedMatchValue? matched = null;
                        if (valText != null)
                        {
                            matched = new Forms.ScannedMatchValue { Value = valText, FromArchive = true };
                            matched.SourceRecordIds.AddRange(row!.SourceRecordIds);
                        }
                        // The label uses the one-based slot, such as "Title 2｜Label". The last
                        // argument is true for slots that have no archive row.
                        plan.Items.Add(BuildScannedFieldItem(section.SectionId, col, binding, matched, $"{group.Title} {slot + 1}｜{col.Label}", slot, row == null));
                    }
                }
            }
            else
            {
                foreach (var f in section.Fields)
                {
                    var binding = result.Binding.Bindings.FirstOrDefault(b => b.SemanticPath == f.SemanticPath);
                    // Long-text and photo fields get no identity match. Other fields are looked up
                    // by semantic path, which is assumed non-null here.
                    Forms.ScannedMatchValue? matched = (f.DataType is "long_text" or "photo") ? null
                        : Forms.ScannedSemanticMatcher.MatchIdentity(f.SemanticPath!, confirmedIdentity);
                    plan.Items.Add(BuildScannedFieldItem(section.SectionId, f, binding, matched, null, null, false));
                }
            }
        }

        // A field the adapter recognized but could not bind to a position becomes a Review item
        // that needs user input. Its label falls back to the semantic path when the label is
        // empty.
        foreach (var f in result.Binding.UnboundFields)
        {
            plan.Items.Add(new FillItem { Label = f.Label.Length > 0 ? f.Label : f.SemanticPath, SemanticPath = f.SemanticPath, Status = FieldStatus.Review, Source = FillSource.Ai, NeedsUserInput = true, Suggestion = "已识别这个字段，但未找到对应的填写位置，请手动核对。" });
        }

        // This counts Uncertain items across the whole plan, including those built by
        // BuildScannedFieldItem.
        int uncertain = plan.Items.Count(i => i.Status == FieldStatus.Uncertain);
        if (uncertain > 0) plan.Warnings.Add($"仍有 {uncertain} 个区域无法确定含义，已标记请人工确认。");

        // The note follows result.AiParticipated, the adapter's own flag. Only the AI variant
        // mentions the filtered cell count.
        plan.StructureNote = result.AiParticipated
            ? $"已识别 {model.SemanticFieldCount} 个业务字段，分为 {model.Sections.Count} 个区块（AI 语义理解 + 本地目录）。物理网格 {model.PhysicalCellCount} 格仅作为版式，过滤排版格 {model.FilteredCellCount} 个。"
            : $"已识别 {model.SemanticFieldCount} 个业务字段，分为 {model.Sections.Count} 个区块（本地语义目录）。物理网格 {model.PhysicalCellCount} 格仅作为版式。";
        plan.RecomputeCoverage();
        progress?.Report(new FillProgress { Stage = 7, Message = "✓ 分析完成", DetectedRegions = model.SemanticFieldCount, ClassifiedRegions = model.SemanticFieldCount, Done = true });
        }
        finally
        {
            // The snapshot is deleted whether the build succeeds, fails or is cancelled.
            Forms.FileSnapshot.DeleteSnapshot(snapPath);
        }
    }
}
