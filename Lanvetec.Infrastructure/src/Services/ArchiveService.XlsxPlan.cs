/*
 * Builds and retries the field plan for an .xlsx target. BuildXlsxPlanAsync loads the workbook
 * from bytes and detects its sections into a manifest stored on the plan. With a non-mock
 * provider, it batches those sections into chunks for FormUnderstandingRunner, merging each
 * accepted response through ApplyChunk. Local rule classification then runs over every section.
 * Rule items for sections the AI failed on are first rewritten as not-understood placeholders,
 * then merged. RetryFailedChunksAsync reuses the stored manifest and FailedSectionIds to rerun
 * only the affected chunks, and it bills just the cost added in that round.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Lanvetec.Core.AI;
using Lanvetec.Core.Configuration;
using Lanvetec.Core.Models;
using Lanvetec.Core.Services;
using Lanvetec.Infrastructure.AI;
using Lanvetec.Infrastructure.Data;
using Lanvetec.Infrastructure.Forms;
using Lanvetec.Infrastructure.Logging;

namespace Lanvetec.Infrastructure.Services;

/// 归档服务:建计划(AI 优先识别 + 本地规则兜底)、确认、执行。
public sealed partial class ArchiveService : IArchiveService
{
    /// 统一表格形态识别(增强版):
    private async Task BuildXlsxPlanAsync(
        FillPlan plan, byte[] bytes, CancellationToken ct, IProgress<FillProgress>? progress = null)
    {
        // The workbook is read from an in-memory copy of the bytes and lives until the method
        // ends, because the rule classifier below reads it too.
        using var wb = new ClosedXML.Excel.XLWorkbook(new MemoryStream(bytes));

        // 1) 表格结构发现(块模型 + 覆盖清单)
        var manifest = SectionDetector.Build(wb, Path.GetFileName(plan.TargetPath));
        // The manifest is kept on the plan so RetryFailedChunksAsync can later reset and rerun its
        // failed sections without detecting them again.
        plan.Manifest = manifest;
        progress?.Report(new FillProgress
        {
            Stage = 3,
            Message = $"已识别 {manifest.TotalSections} 个模块",
            DetectedRegions = manifest.TotalSections
        });

        // 2) 表单理解(分批 + 完成校验):真实 AI 可用时规划批次并交 BatchRunner
        //    调度,成功的批次经 ApplyChunk 合并;mock 只走本地规则识别。
        var provider = CreateProvider(Guid.NewGuid().ToString("N"));
        var aiNotes = new List<string>();
        // Only a non-mock provider triggers chunked understanding. With the mock, FailedSectionIds
        // stays empty, so no rule item is marked as not understood.
        bool isReal = provider is not MockAIProvider;
        // This single lock serialises the call recording, the empty-response counter and the
        // budget check, which all touch shared plan state from the runner's callbacks.
        var aiRecordLock = new object();
        if (isReal)
        {
            // ChunkTotal is recorded before any call. The final StructureNote choice uses it to
            // tell "AI ran but nothing succeeded" apart from "AI not used".
            var chunks = FormUnderstandingRunner.PlanChunks(wb, manifest);
            plan.Analysis.ChunkTotal = chunks.Count;
            plan.Analysis.AiParticipated = true;
            var understandingSw = Stopwatch.StartNew();
            int emptyResponseChunks = 0;
            var result = await FormUnderstandingRunner.RunAsync(
                chunks,
                chunk => BuildFormUnderstandingRequest(
                    plan, ".xlsx", chunk.Snapshots, null, chunk, manifest),
                async (req, tok) =>
                {
                    var sw = Stopwatch.StartNew();
                    var resp = await provider.FormUnderstandingAsync(req, tok);
                    sw.Stop();
                    // 用量记录与 plan.AiCalls 同锁添加(锁内仅同步代码,不跨 await)。
                    lock (aiRecordLock)
                    {
                        RecordMockUsage(provider, "form_understanding", sw.ElapsedMilliseconds);
                        RecordFormAiCall(plan, "form_understanding", provider, sw.ElapsedMilliseconds);
                    }
                    return resp;
                },
                (chunk, resp) =>
                {
                    // A response is merged only if it passes validation and carries usable fields.
                    // Returning false leaves the chunk failed, so its sections end up in
                    // FailedSectionIds.
                    if (!AiResponseValidator.ValidateFormUnderstanding(resp).IsValid)
                        return false;
                    // AI 偷懒校验:回复了但没有可用字段 = 失败块,可由
                    // RetryFailedChunksAsync 重试。
                    if (!HasUsableFields(resp))
                    {
                        // Empty-but-valid replies are counted separately so the warning can point
                        // the user at a retry instead of a generic failure.
                        lock (aiRecordLock) emptyResponseChunks++;
                        return false;
                    }
                    // ApplyChunk runs only after both checks pass, so a rejected response adds no
                    // items to the plan.
                    ApplyChunk(plan, resp, wb, chunk, manifest);
                    // The first non-empty note from any chunk is kept; later chunks never
                    // overwrite it.
                    if (!string.IsNullOrEmpty(resp.StructureNote) && plan.StructureNote == null)
                        plan.StructureNote = resp.StructureNote;
                    // The note lists at most four section IDs. For example, a chunk with 6
                    // sections shows its first four followed by an ellipsis.
                    aiNotes.Add($"{chunk.Sections.Count} 个模块(" +
                                $"{string.Join("、", chunk.Sections.Select(s => s.SectionId).Take(4))}" +
                                $"{(chunk.Sections.Count > 4 ? "..." : "")})");
                    return true;
                },
                () =>
                {
                    // Budget gate: calls continue only while fewer than 30 are recorded and their
                    // summed cost stays under 2. It reads under the same lock that the recording
                    // uses.
                    lock (aiRecordLock)
                        return plan.AiCalls.Count < 30
                            && plan.AiCalls.Sum(c => c.CostCny) < 2d;
                },
                progress,
                _log, plan.PlanId,
                ct: ct);
            understandingSw.Stop();

            // FailedSectionIds collects sections from both Failed and Skipped chunks, so sections
            // that were never attempted are also offered for retry.
            plan.Analysis.SucceededChunks = result.Succeeded;
            plan.Analysis.FailedChunks = result.Failed;
            plan.Analysis.AiCalls = result.AiCalls;
            plan.Analysis.AiCostCny = plan.AiCalls.Sum(c => c.CostCny);
            plan.Analysis.TotalElapsedMs = result.TotalElapsedMs;
            plan.Analysis.LongestChunkMs = result.LongestChunkMs;
            foreach (var c in result.Chunks.Where(c =>
                c.State is ChunkRunState.Failed or ChunkRunState.Skipped))
                plan.Analysis.FailedSectionIds.AddRange(c.SectionIds);

            // The empty-response warning is added whenever such chunks exist. The all-failed
            // warning is added only when none of the failures were empty responses. With 5 chunks
            // of which 2 failed, the partial warning reads "2/5".
            if (result.Failed > 0)
            {
                // 空响应(有效但无字段)单独提示,引导「重试未完成部分」
                if (emptyResponseChunks > 0)
                    plan.Warnings.Add("AI 没有返回可填写字段，已保留未完成项，可以重试。");
                if (result.Succeeded == 0)
                {
                    // 空响应已有专门提示(上方),这里不再叠加
                    if (emptyResponseChunks == 0)
                    {
                        plan.Warnings.Add(
                            $"本次没有成功理解任何区块，可以重试" +
                            $"（{plan.Analysis.FailedSectionIds.Count} 个模块待确认，" +
                            $"可点击“重试未完成部分”）。");
                    }
                }
                else
                {
                    plan.Warnings.Add(
                        $"有 {result.Failed}/{result.Chunks.Count} 块字段暂未理解成功" +
                        $"(已保留成功部分;{plan.Analysis.FailedSectionIds.Count} 个模块待确认," +
                        $"可点击“重试未完成部分”)。");
                }
                progress?.Report(new FillProgress
                {
                    Stage = 4,
                    ChunkTotal = result.Chunks.Count,
                    SucceededChunks = result.Succeeded,
                    FailedChunks = result.Failed,
                    Message = $"字段理解:{result.Succeeded}/{result.Chunks.Count} 块已完成," +
                              $"{result.Failed} 块暂未理解(可重试未完成部分)"
                });
            }
            else if (result.Succeeded > 0)
            {
                // The ??= keeps any note the AI supplied and fills in a summary only when none
                // exists. Milliseconds are shown as whole seconds, so 42300 ms becomes "42".
                plan.StructureNote ??= $"AI 完整理解:{result.Succeeded} 块、{result.AiCalls} 次调用、" +
                                       $"共 {result.TotalElapsedMs / 1000.0:F0} 秒";
            }
        }

        // 4) 本地规则补齐其余字段
        progress?.Report(new FillProgress
        {
            Stage = 5,
            Message = "正在匹配个人档案...",
            DetectedRegions = manifest.TotalSections,
            ClassifiedRegions = manifest.ProcessedSections
        });
        // Only confirmed identity entries are used. When a key repeats, the first value in the
        // returned order wins.
        var qmap = _db.GetIdentity().Where(x => x.VerificationStatus == "confirmed")
            .GroupBy(x => x.Key).ToDictionary(g => g.Key, g => g.First().Value);
        var localStates = _db.GetCurrentStates()
            .ToDictionary(cs => cs.Key, cs => (cs.Value, cs.ObservedAt));
        var localRecords = _db.GetRecords(RecordStatus.Confirmed);
        var classifier = new SectionClassifier(qmap, localRecords, localStates);
        // Rule classification covers every section, including ones the AI handled. MergeItems then
        // combines these items with the AI items under the "local" source tag.
        var ruleItems = classifier.ClassifyAll(wb, manifest);

        // 失败模块(AI 没能理解)的规则项在 MergeItems 之前改写成
        // 明确的「AI 未理解此部分」。
        var failedSet = new HashSet<string>(plan.Analysis.FailedSectionIds,
            StringComparer.Ordinal);
        // Rewriting happens before the merge, so failed sections carry a placeholder rather than a
        // rule guess. Items with no SectionId are left as they are.
        foreach (var ri in ruleItems)
            if (ri.SectionId != null && failedSet.Contains(ri.SectionId))
                MarkAiNotUnderstood(ri);

        MergeItems(plan, ruleItems, sourceTag: "local");
        // The note is set only if still null. The "unavailable" text is chosen when the AI ran
        // with at least one chunk and none succeeded; otherwise the local-rules text is used.
        plan.StructureNote ??= isReal && plan.Analysis.ChunkTotal > 0
            && plan.Analysis.SucceededChunks == 0
                ? "AI 服务暂时不可用或未理解成功:结构发现已完成,字段语义未理解(请人工确认或重试)。"
                : "本地规则识别(AI 未参与)";

        // 5) 覆盖/完成守卫:未处理模块必须明确告知用户,不得静默成功
        if (!manifest.AllProcessed && manifest.TotalSections > 0)
            plan.Warnings.Add("内部错误:存在未处理的模块,请反馈。");
        // An empty manifest replaces any earlier note unconditionally.
        if (manifest.TotalSections == 0)
            plan.StructureNote = "没有识别到可填写字段。";
        progress?.Report(new FillProgress
        {
            Stage = 7,
            Message = "✓ 分析完成",
            DetectedRegions = manifest.TotalSections,
            ClassifiedRegions = manifest.ProcessedSections,
            Done = true
        });

        // Coverage is recomputed last, after every merge and rewrite.
        plan.RecomputeCoverage();
    }

    /// AI 失败模块的项:清掉规则给出的值,写成明确的未理解文案,
    /// 引导用户人工填写或重试。
    private static void MarkAiNotUnderstood(FillItem item)
    {
        // The rule value is cleared so no guess reaches the form. RetryFailedChunksAsync later
        // deletes Uncertain items of sections that succeed on retry.
        item.Status = FieldStatus.Uncertain;
        item.Source = FillSource.NotProcessed;
        item.SourceNote = "AI 未理解此部分,请人工确认";
        item.NeedsManualConfirm = true;
        item.Value = null;
        item.Suggestion = "AI 未能理解这部分字段。可以直接填写,或点击“重试未完成部分”。";
    }

    /// 统一入口:按 AI 给的 input_kind 与候选项、Word 区域选项、固定候选目录
    /// 依次确定输入形态与候选项,写到条目上。
    public static void ApplyInputKindAndOptions(FillItem item, string label,
        string? aiKind, List<string>? aiOptions, DocxFieldRegion? docxRegion = null)
    {
        // The parsed kind stays in place unless one of the option sources below overrides it.
        item.InputKind = AppConfig.ParseInputKind(aiKind, aiOptions);
        // AI options count only when there are 2 to 8 of them. After blanks and duplicates are
        // dropped, fewer than 2 may remain (two identical entries leave 1), and control then falls
        // through to the Word options.
        if (aiOptions is { Count: >= 2 and <= 8 })
        {
            // 优先级:AI 选项 > Word 列表 > 固定候选项目录 > 是/否。
            var normalized = aiOptions
                .Where(o => !string.IsNullOrWhiteSpace(o))
                .Distinct()
                .Take(8)
                .ToList();
            if (normalized.Count >= 2)
            {
                item.FixedOptions = normalized;
                // Exactly two options that are the yes and no values become YesNo. Otherwise a
                // non-Text parsed kind is kept, and Text is upgraded to Choice.
                item.InputKind = normalized.Count == 2
                    && normalized.All(o => o == "是" || o == "否")
                        ? FieldInputKind.YesNo
                        : item.InputKind != FieldInputKind.Text
                            ? item.InputKind
                            : FieldInputKind.Choice;
                return;
            }
        }

        // Word options drop group headers and are trimmed, keeping only texts of 1 to 8 characters
        // with duplicates removed. A null region gives an empty list and falls through to the
        // catalog.
        var docxOptions = docxRegion?.Options
            .Where(o => !o.IsGroupHeader)
            .Select(o => o.Text.Trim())
            // 只保留短选项(不超过 8 个字)
            .Where(t => t.Length > 0 && t.Length <= 8)
            .Distinct()
            .ToList()
            ?? new List<string>();
        if (docxOptions is { Count: >= 2 and <= 8 })
        {
            item.FixedOptions = docxOptions;
            item.InputKind = docxOptions.Count == 2
                && docxOptions.All(o => o == "是" || o == "否")
                    ? FieldInputKind.YesNo
                    : item.InputKind != FieldInputKind.Text
                        ? item.InputKind
                        : FieldInputKind.Choice;
            return;
        }

        // Reached only when neither the AI nor the Word region yields 2 to 8 usable options.
        ApplyFixedOptionCatalogFallback(item, label);
    }

    /// 固定选项兜底:标签命中固定候选目录时改为可选字段(两项且均为是/否时
    /// 为是否题);否则标签属于是否类时给出是/否两个选项。
    public static void ApplyFixedOptionCatalogFallback(FillItem item, string? label)
    {
        // An empty normalised label skips the catalog entirely, since any key contains the empty
        // string. Otherwise both sides are normalised and matched by equality or containment in
        // either direction, and the first matching entry in enumeration order wins.
        var norm = AppConfig.Normalize(label);
        if (norm.Length > 0)
            foreach (var kv in AppConfig.FixedOptionCatalog)
            {
                var key = AppConfig.Normalize(kv.Key);
                if (norm == key || norm.Contains(key) || key.Contains(norm))
                {
                    item.FixedOptions = kv.Value.ToList();
                    item.InputKind = kv.Value.Length == 2
                        && kv.Value.All(v => v == "是" || v == "否")
                            ? FieldInputKind.YesNo
                            : FieldInputKind.Choice;
                    return;
                }
            }
        // The yes/no label check runs only when no catalog entry matched. If it also fails,
        // FixedOptions and InputKind are left untouched.
        if (AppConfig.IsYesNoLabel(label))
        {
            item.FixedOptions = new List<string> { "是", "否" };
            item.InputKind = FieldInputKind.YesNo;
        }
    }

    /// 重试上一轮没理解成功的块:按 FailedSectionIds 定位 manifest 里的模块,
    /// 重新读取原文件并只对这些模块所在的批次重试;成功模块的未理解占位
    /// 条目随后清掉,失败模块清单按本轮结果更新,超出原花费的部分扣费。
    public async Task<FillPlan> RetryFailedChunksAsync(
        FillPlan plan, CancellationToken ct, IProgress<FillProgress>? progress = null)
    {
        // With no manifest or no failed sections there is nothing to rerun, so the plan is
        // returned unchanged.
        if (plan.Manifest == null || plan.Analysis.FailedSectionIds.Count == 0)
            return plan;
        if (!File.Exists(plan.TargetPath))
        {
            plan.Warnings.Add("原文件已移动,无法重试未完成部分。");
            return plan;
        }
        byte[] bytes;
        // A read failure becomes a warning rather than an exception. It prefers the friendly
        // file-lock message and otherwise uses the exception text.
        try { bytes = FileSnapshot.ReadShared(plan.TargetPath); }
        catch (Exception ex)
        {
            plan.Warnings.Add("重试未完成部分失败:" + (FriendlyFileLockMessage(plan.TargetPath) ?? ex.Message));
            return plan;
        }
        using var wb = new ClosedXML.Excel.XLWorkbook(new MemoryStream(bytes));
        var manifest = plan.Manifest;

        // 重建失败模块所在的批次:先把这些模块重置为未处理。
        var provider = CreateProvider(Guid.NewGuid().ToString("N"));
        // The mock check comes before the reset below, so a mock provider returns the plan with
        // its manifest and items untouched.
        if (provider is MockAIProvider)
            return plan;
        // Failed sections are marked unprocessed before chunk planning, so the manifest reflects
        // that they are being attempted again.
        foreach (var s in manifest.Sections)
            if (plan.Analysis.FailedSectionIds.Contains(s.SectionId))
            {
                s.Processed = false;
                s.ProcessedBy = "";
            }
        // A chunk is kept if it holds at least one failed section, so it may also include sections
        // that were already understood.
        var retryChunks = FormUnderstandingRunner.PlanChunks(wb, manifest)
            .Where(c => c.Sections.Any(s => plan.Analysis.FailedSectionIds.Contains(s.SectionId)))
            .ToList();
        if (retryChunks.Count == 0)
            return plan;

        // This snapshot lets billing charge only for calls made in this round.
        double costBefore = plan.AiCalls.Sum(c => c.CostCny);
        var aiRecordLock = new object();
        // The round number feeds the billing reference and is stored on the plan after the run.
        var round = plan.Analysis.RetryRounds + 1;
        progress?.Report(new FillProgress
        {
            Stage = 4, ChunkTotal = retryChunks.Count,
            Message = $"正在重试未完成部分({retryChunks.Count} 块)..."
        });
        var result = await FormUnderstandingRunner.RunAsync(
            retryChunks,
            chunk => BuildFormUnderstandingRequest(
                plan, ".xlsx", chunk.Snapshots, null, chunk, manifest),
            async (req, tok) =>
            {
                var sw = Stopwatch.StartNew();
                var resp = await provider.FormUnderstandingAsync(req, tok);
                sw.Stop();
                lock (aiRecordLock)
                {
                    RecordMockUsage(provider, "form_understanding", sw.ElapsedMilliseconds);
                    RecordFormAiCall(plan, "form_understanding", provider, sw.ElapsedMilliseconds);
                }
                return resp;
            },
            (chunk, resp) =>
            {
                // Acceptance uses the same two checks as the first build, but without the
                // empty-response counter or chunk notes.
                if (!AiResponseValidator.ValidateFormUnderstanding(resp).IsValid)
                    return false;
                // AI 偷懒校验(同首次 build)
                if (!HasUsableFields(resp))
                    return false;
                ApplyChunk(plan, resp, wb, chunk, manifest);
                return true;
            },
            () =>
            {
                lock (aiRecordLock)
                    return plan.AiCalls.Count < 30
                        && plan.AiCalls.Sum(c => c.CostCny) < 2d;
            },
            progress,
            _log, plan.PlanId,
            ct: ct);

        // 新理解成功的模块:删掉其未理解占位条目,让 AI 新值补位。
        var succeededIds = new HashSet<string>(
            result.Chunks.Where(c => c.State == ChunkRunState.Succeeded)
                .SelectMany(c => c.SectionIds),
            StringComparer.Ordinal);
        // The loop walks backwards so that RemoveAt does not shift indices still to be visited.
        // Any Uncertain item whose section lies in a succeeded chunk is removed, including
        // sections that had not failed.
        if (succeededIds.Count > 0)
        {
            for (int i = plan.Items.Count - 1; i >= 0; i--)
            {
                var it = plan.Items[i];
                if (it.Status == FieldStatus.Uncertain && it.SectionId != null
                    && succeededIds.Contains(it.SectionId))
                    plan.Items.RemoveAt(i);
            }
        }

        // Successes, calls and elapsed time accumulate across rounds. FailedChunks is replaced
        // with this round's count, and LongestChunkMs keeps the larger value.
        plan.Analysis.SucceededChunks += result.Succeeded;
        plan.Analysis.FailedChunks = result.Failed;
        plan.Analysis.AiCalls += result.AiCalls;
        plan.Analysis.AiCostCny = plan.AiCalls.Sum(c => c.CostCny);
        plan.Analysis.TotalElapsedMs += result.TotalElapsedMs;
        plan.Analysis.LongestChunkMs = Math.Max(plan.Analysis.LongestChunkMs, result.LongestChunkMs);
        plan.Analysis.RetryRounds = round;
        var stillFailed = new HashSet<string>(result.Chunks
            .Where(c => c.State is ChunkRunState.Failed or ChunkRunState.Skipped)
            .SelectMany(c => c.SectionIds), StringComparer.Ordinal);

        // FailedSectionIds is replaced entirely by this round's Failed and Skipped sections. Since
        // every failed section sat in some retry chunk, the list now holds exactly what is still
        // unresolved.
        plan.Analysis.FailedSectionIds.Clear();
        plan.Analysis.FailedSectionIds.AddRange(stillFailed);
        if (result.Failed > 0)
            plan.Warnings.Add($"重试后仍有 {result.Failed} 块未理解成功,请人工确认这些字段。");

        var costAfter = plan.AiCalls.Sum(c => c.CostCny);
        // Only a positive increase is charged; a cost rising from 0.8 to 1.1 charges 0.3. The
        // reference combines the plan ID and the round number.
        if (costAfter > costBefore)
        {
            try
            {
                _billing.Charge(_billing.DefaultSubject, "form_understanding",
                    $"form_understanding:{plan.PlanId}:retry{round}",
                    "智能理解表格重试 " + plan.TargetFileName, costAfter - costBefore,
                    plan.PlanId, null);
            }
            catch (Exception ex)
            {
                // A billing failure is only logged, and the plan is still returned.
                _log.Warn("表单理解重试扣费失败(不阻断业务)error=" + ex.Message);
            }
        }
        // Coverage is recomputed after the item removals and the ApplyChunk merges.
        plan.RecomputeCoverage();
        return plan;
    }
}
