/*
 * Plans how a workbook is split into AI requests and then runs those requests with bounded
 * parallelism. PlanChunks takes SectionDetector's section chunks and either folds them into one
 * request or greedily merges neighbours under token, section and cell limits. RunAsync turns each
 * chunk into a ChunkRun, builds its request, calls the AI with a per-attempt soft timeout, and
 * passes the response to applyChunk. Both the budget check and applyChunk run under one shared
 * lock, so they are serialized across workers. Progress and log entries are emitted per chunk. The
 * run totals in FormUnderstandingRunResult are filled in a finally block.
 */
using System.Diagnostics;
using ClosedXML.Excel;
using Lanvetec.Core.AI;
using Lanvetec.Core.Models;
using Lanvetec.Infrastructure.Logging;

namespace Lanvetec.Infrastructure.Forms;

/// <summary>
/// Per-chunk bookkeeping shared between the worker that owns the chunk, the progress reports and
/// the final totals.
/// </summary>
public sealed class ChunkRun
{
    public int Index { get; init; }
    public SectionDetector.Chunk Chunk { get; init; } = new();
    public List<string> SectionIds { get; init; } = new();
    public string FieldRangeText { get; set; } = "";
    public ChunkRunState State { get; set; }
    public int Attempts { get; set; }
    /// <summary>累计耗时（含全部尝试）。</summary>
    public long ElapsedMs { get; set; }
    /// <summary>本块请求的估算 Token 数。</summary>
    public int TokenEstimate { get; set; }
    public string Error { get; set; } = "";
}

public sealed class FormUnderstandingRunResult
{
    public List<ChunkRun> Chunks { get; } = new();
    public int Succeeded => Chunks.Count(c => c.State == ChunkRunState.Succeeded);
    /// <summary>
    /// Cancelled chunks count as failed in this total.
    /// </summary>
    public int Failed => Chunks.Count(c => c.State is ChunkRunState.Failed or ChunkRunState.Cancelled);
    public int AiCalls { get; set; }
    public double AiCostCny { get; set; }
    public long TotalElapsedMs { get; set; }
    public long LongestChunkMs { get; set; }
    public bool Cancelled { get; set; }
}

/// <summary>
/// 大表单分段理解运行器。把按模块拆好的块送进 AI 逐块理解，结果在锁内串行写入共享计划；
/// 默认最多 2 块并行；每块默认最多一次超时重试；耗尽重试后该块记为失败，不阻塞其他块；
/// 进度事件按块上报；每块成功或失败都写日志。取消会停止后续调用并向上传播。
/// </summary>
public static class FormUnderstandingRunner
{
    /// <summary>小表单整表仍是一块；大表单按业务模块切块，相邻模块在阈值内并成更大的块省掉往返。
    /// 小块只是降低候选不完整的风险，不能反过来推翻已经识别出的业务分界。</summary>
    public static List<SectionDetector.Chunk> PlanChunks(XLWorkbook wb,
        Lanvetec.Core.Models.FormCoverageManifest manifest)
    {
        var chunks = SectionDetector.BuildChunks(wb, manifest);
        // Zero or one chunk needs no merging.
        if (chunks.Count <= 1) return chunks;

        long totalTokens = chunks.Sum(c => SnapshotTokens(c));
        int totalSections = chunks.SelectMany(c => c.Sections).Distinct().Count();
        int totalCells = chunks.Sum(c => CellCount(c));

        // 整表足够小：全部模块并成一块，单请求完成
        if (totalTokens <= 14000 && totalSections <= 20 && totalCells <= 1200)
        {
            // Sections are de-duplicated, while slice ranges and snapshots are simply
            // concatenated.
            var whole = new SectionDetector.Chunk();
            foreach (var c in chunks)
            {
                foreach (var s in c.Sections)
                    if (!whole.Sections.Contains(s)) whole.Sections.Add(s);
                whole.SliceRanges.AddRange(c.SliceRanges);
                whole.Snapshots.AddRange(c.Snapshots);
            }
            return new List<SectionDetector.Chunk> { whole };
        }

        // 相邻模块在阈值内并成一块；与当前块有相同模块时另起一块
        var merged = new List<SectionDetector.Chunk>();
        // Running totals for the output chunk being filled; they reset whenever a new one is
        // started.
        SectionDetector.Chunk current = null;
        long curTokens = 0;
        int curSections = 0, curCells = 0;
        foreach (var c in chunks)
        {
            long tokens = SnapshotTokens(c);
            int sections = c.Sections.Count;
            int cells = CellCount(c);
            // A chunk starts a new output chunk when any limit would be crossed or when it repeats
            // a section already in the current one. Example: current 6000 tokens plus 5000 more
            // exceeds 10000, so a new chunk begins. Because the token rule needs curTokens > 0, a
            // chunk whose own estimate is over 10000 still fills an empty output chunk on its own.
            // Input chunks are never dropped or split.
            if (current == null ||
                (curTokens > 0 && curTokens + tokens > 10000) ||
                curSections + sections > 20 ||
                curCells + cells > 1200 ||
                current.Sections.Any(s => c.Sections.Contains(s)))
            {
                current = new SectionDetector.Chunk();
                merged.Add(current);
                curTokens = 0;
                curSections = 0;
                curCells = 0;
            }
            // Only sections new to the output chunk raise curSections. The limit check above,
            // however, adds the input chunk's full section count.
            foreach (var s in c.Sections)
            {
                if (!current.Sections.Contains(s))
                {
                    current.Sections.Add(s);
                    curSections++;
                }
            }
            current.SliceRanges.AddRange(c.SliceRanges);
            current.Snapshots.AddRange(c.Snapshots);
            curTokens += tokens;
            curCells += cells;
        }
        return merged;

        // Cell count is the product of the two inclusive spans in each slice tuple (Item2..Item3
        // and Item4..Item5). For example, (…,1,10,1,3) gives 30.
        static int CellCount(SectionDetector.Chunk c) =>
            c.SliceRanges.Sum(r => (r.Item3 - r.Item2 + 1) * (r.Item5 - r.Item4 + 1));
    }

    /// <summary>单块快照的估算 Token 数（快照 JSON 长度 / 3）。</summary>
    private static long SnapshotTokens(SectionDetector.Chunk c) => XlsxSnapshotBuilder.ToJson(c.Snapshots).Length / 3;

    /// <summary>估算一次请求的 Token 数：工作表结构 + 记录 + 身份条目。</summary>
    public static int EstimateRequestTokens(FormUnderstandingRequest request)
    {
        // A non-empty DocxStructure replaces the sheet snapshots in the estimate.
        string thinSheets = string.IsNullOrEmpty(request.DocxStructure)
            ? XlsxSnapshotBuilder.ToJson(request.Sheets) : request.DocxStructure;
        int recordChars = request.Records.Sum(r => 40 + r.Title.Length +
            r.Attributes.Values.Sum(v => v.Length));
        int identityChars = request.Identity.Sum(i => i.Key.Length + i.Value.Length);
        // Characters are divided by 3 (integer division), and a flat 700 is added. Example: 3000
        // characters give 1000 + 700 = 1700.
        return (thinSheets.Length + recordChars + identityChars) / 3 + 700;
    }

    /// <param name="callAi">单块理解调用。</param>
    /// <param name="buildRequest">从单块构造请求。</param>
    /// <param name="applyChunk">把单块 AI 响应经校验写入共享 FormPlan（在锁内串行调用）。</param>
    /// <param name="budgetCheck">预算闸门；返回 false 表示预算已爆，该块记为失败。</param>
    /// <param name="softTimeoutSeconds">软超时（秒），默认 300。</param>
    public static async Task<FormUnderstandingRunResult> RunAsync(
        IReadOnlyList<SectionDetector.Chunk> chunks,
        Func<SectionDetector.Chunk, FormUnderstandingRequest> buildRequest,
        Func<FormUnderstandingRequest, CancellationToken, Task<FormUnderstandingResponse>> callAi,
        Func<SectionDetector.Chunk, FormUnderstandingResponse, bool> applyChunk,
        Func<bool> budgetCheck,
        IProgress<FillProgress> progress,
        FileLogger log,
        string taskId,
        CancellationToken ct,
        int? maxParallel = null,
        int? softTimeoutSeconds = null,
        int? maxRetriesPerChunk = null)
    {
        // Parallelism is clamped to 1–4 and retries to 0–2, while the soft timeout is taken as
        // given.
        int parallel = Math.Clamp(maxParallel ?? 2, 1, 4);
        int softTimeout = softTimeoutSeconds ?? 300;
        int maxRetries = Math.Clamp(maxRetriesPerChunk ?? 1, 0, 2);
        var result = new FormUnderstandingRunResult();
        // Index is 1-based for display. Every run is created before any work starts, so the result
        // lists every chunk even after cancellation.
        var runs = chunks.Select((c, i) => new ChunkRun
        {
            Index = i + 1, Chunk = c,
            SectionIds = c.Sections.Select(s => s.SectionId).ToList(),
            FieldRangeText = BuildFieldRangeText(c)
        }).ToList();
        foreach (var r in runs) result.Chunks.Add(r);
        var swTotal = Stopwatch.StartNew();
        int succeeded = 0, failed = 0;
        // One lock shared by the budget check and applyChunk, so the budget state and the shared
        // plan are never touched by two workers at once.
        var applyGate = new object();

        progress?.Report(new FillProgress
        {
            Stage = 3, ChunkTotal = runs.Count, SucceededChunks = 0, FailedChunks = 0,
            Message = $"正在理解字段（共 {runs.Count} 块，最多 {parallel} 块并行）…"
        });

        try
        {
            // Only up to `parallel` chunks are in flight at once. A failed chunk returns normally,
            // so it does not stop the others.
            await Parallel.ForEachAsync(runs,
                new ParallelOptions { MaxDegreeOfParallelism = parallel, CancellationToken = ct },
                async (run, token) =>
                {
                    run.State = ChunkRunState.Running;
                    ReportChunk(progress, run, runs.Count, "running", null, succeeded, failed);

                    FormUnderstandingRequest request;
                    try { request = buildRequest(run.Chunk); }
                    catch (Exception ex) { FinishFailed(progress, log, taskId, run, runs.Count, ex.Message, ref failed); return; }
                    // A buildRequest exception fails the chunk without calling the AI.
                    run.TokenEstimate = EstimateRequestTokens(request);

                    Exception lastError = null;
                    for (int attempt = 0; attempt <= maxRetries; attempt++)
                    {
                        token.ThrowIfCancellationRequested();
                        if (attempt > 0)
                            ReportChunk(progress, run, runs.Count, "retrying",
                                $"第 {run.Index}/{runs.Count} 块处理超时，正在重试 {attempt}/{maxRetries}…", succeeded, failed);

                        // When the budget check fails, the loop stops before Attempts is updated,
                        // so that attempt is not counted as an AI call.
                        lock (applyGate) // 预算检查与 apply 串行化
                        {
                            if (!budgetCheck())
                            {
                                lastError = new AiException("已达到本份表格的 AI 安全上限", "BUDGET_EXHAUSTED");
                                break; // 预算爆 → 该块不再发起请求
                            }
                        }
                        // Attempts is set before the call, so a call that later fails or times out
                        // still counts toward AiCalls.
                        run.Attempts = attempt + 1;

                        var sw = Stopwatch.StartNew();
                        try
                        {
                            // The linked source fires either on the caller's cancellation or after
                            // softTimeout. The catch filters below tell the two apart by checking
                            // the outer token.
                            using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
                            cts.CancelAfter(TimeSpan.FromSeconds(softTimeout));
                            var aiResult = await callAi(request, cts.Token);
                            sw.Stop();
                            run.ElapsedMs += sw.ElapsedMilliseconds;

                            bool applied;
                            // applyChunk may run on any worker thread, but never concurrently with
                            // another applyChunk or budget check.
                            lock (applyGate)
                            {
                                applied = applyChunk(run.Chunk, aiResult);
                            }
                            if (applied)
                            {
                                run.State = ChunkRunState.Succeeded;
                                Interlocked.Increment(ref succeeded);
                                ReportChunk(progress, run, runs.Count, "done", null, succeeded, failed);
                                log?.Info($"表单理解块成功 task={taskId} chunk={run.Index}/{runs.Count} " +
                                    $"sections={run.SectionIds.Count} tokens≈{run.TokenEstimate} elapsed={run.ElapsedMs}ms");
                                return;
                            }
                            // A response rejected by applyChunk is not retried; only timeouts lead
                            // to another attempt.
                            lastError = new AiException("AI 返回内容未通过校验", "INVALID_RESPONSE");
                            break;
                        }
                        catch (OperationCanceledException) when (!token.IsCancellationRequested)
                        {
                            sw.Stop();
                            run.ElapsedMs += sw.ElapsedMilliseconds;
                            lastError = new TimeoutException($"超过 {softTimeout} 秒未返回");
                            // Retries happen only here. With the default maxRetries of 1, a chunk
                            // gets at most two calls.
                            if (attempt < maxRetries) continue; // 超时重试
                            break;
                        }
                        catch (OperationCanceledException)
                        {
                            sw.Stop();
                            run.ElapsedMs += sw.ElapsedMilliseconds;
                            // The chunk is marked Cancelled before rethrowing, so FinishFailed is
                            // never reached for it.
                            run.State = ChunkRunState.Cancelled;
                            throw; // 用户取消：向上传播，不把该块算作失败
                        }
                        catch (Exception ex)
                        {
                            sw.Stop();
                            run.ElapsedMs += sw.ElapsedMilliseconds;
                            lastError = ex; // 其他错误不重试
                            break;
                        }
                    }

                    FinishFailed(progress, log, taskId, run, runs.Count, lastError?.Message ?? "AI 未理解", ref failed);
                });
        }
        catch (OperationCanceledException)
        {
            // Chunks still Queued or Running are marked Cancelled. The exception is rethrown, so
            // on cancellation the caller gets no result object.
            result.Cancelled = true;
            foreach (var r in runs)
                if (r.State is ChunkRunState.Queued or ChunkRunState.Running) r.State = ChunkRunState.Cancelled;
            throw;
        }
        finally
        {
            swTotal.Stop();
            result.TotalElapsedMs = swTotal.ElapsedMilliseconds;
            // The totals are computed in finally, so they are set even when the run ends by
            // cancellation.
            result.AiCalls = runs.Sum(r => r.Attempts);
            result.LongestChunkMs = runs.Max(r => r.ElapsedMs);
        }
        return result;
    }

    /// <summary>单块耗尽重试仍未理解成功；记为失败，不阻塞其他块。</summary>
    private static void FinishFailed(IProgress<FillProgress> progress, FileLogger log, string taskId,
        ChunkRun run, int total, string error, ref int failed)
    {
        // Called from inside the parallel body; failed is updated with Interlocked because several
        // workers may fail at once.
        run.State = ChunkRunState.Failed;
        run.Error = error;
        Interlocked.Increment(ref failed);
        ReportChunk(progress, run, total, "failed", $"第 {run.Index}/{total} 块暂未理解成功：{error}", 0, failed);
        log?.Warn($"表单理解块失败 task={taskId} chunk={run.Index}/{total} sections={run.SectionIds.Count} " +
            $"tokens≈{run.TokenEstimate} attempts={run.Attempts} elapsed={run.ElapsedMs}ms error={error}");
    }

    private static string BuildFieldRangeText(SectionDetector.Chunk chunk)
    {
        // Leading 'S' characters are stripped and the remainder parsed; ids that do not yield a
        // positive number are ignored.
        var nums = chunk.Sections.Select(s =>
            int.TryParse(s.SectionId.TrimStart('S'), out int n) ? n : 0)
            .Where(n => n > 0).OrderBy(n => n).ToList();
        if (nums.Count == 0) return $"块 {chunk.Sections.Count} 个模块";
        // Example: S3, S5 and S4 give "第 3～5 部分"; only the lowest and highest numbers appear, so
        // gaps are not shown.
        return nums.Count == 1 ? $"第 {nums[0]} 部分" : $"第 {nums[0]}～{nums[^1]} 部分";
    }

    /// <summary>推一条块级进度。</summary>
    private static void ReportChunk(IProgress<FillProgress> progress, ChunkRun run, int total,
        string state, string message, int succeeded, int failed)
    {
        // With no progress sink, chunk updates are skipped; a null message is sent as an empty
        // string.
        if (progress == null) return;
        progress.Report(new FillProgress
        {
            Stage = 3,
            IsChunkUpdate = true,
            ChunkIndex = run.Index,
            ChunkTotal = total,
            ChunkState = state,
            ChunkFieldRange = run.FieldRangeText,
            ChunkElapsedMs = run.ElapsedMs,
            SucceededChunks = succeeded,
            FailedChunks = failed,
            Message = message ?? ""
        });
    }
}
