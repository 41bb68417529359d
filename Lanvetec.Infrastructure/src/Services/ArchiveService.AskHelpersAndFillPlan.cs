/*
 * Supports the question-answering flow and builds form fill plans. The question helpers sort a
 * question by plain substring tests and match unprocessed intelligence entries against
 * KindKeywordTable. They also attach open conflicts to query rows, gather AI usage for one task,
 * and turn answer sources into openable paths, checking the main database first and the work
 * database from FederatedReader second. BuildFillPlanAsync normalizes the target file, picks a
 * docx, xlsx, text or visual builder by the detected source kind, then sets the output path and
 * coverage. It charges the summed AI cost when any call cost more than zero. Normalization and
 * planning failures come back as user text in plan.Error with detail in ErrorTechnical, but
 * cancellation is rethrown.
 */
using Lanvetec.Core.AI;
using Lanvetec.Core.Models;
using Lanvetec.Core.Services;
using Lanvetec.Core.Configuration;
using Lanvetec.Infrastructure.Archive;
using Lanvetec.Infrastructure.Data;
using Lanvetec.Infrastructure.Forms;
using Lanvetec.Infrastructure.Logging;
using Lanvetec.Infrastructure.Scanning;
using Lanvetec.Infrastructure.Settings;

namespace Lanvetec.Infrastructure.Services;

/// <summary>UI 与数据/扫描/导出之间的协调服务。</summary>
public sealed partial class ArchiveService : IArchiveService
{
    /// <summary>判断文件是否为图片(按扩展名或 MIME 类型)。</summary>
    private static bool IsImageFile(ArchiveFile f)
    {
        // A null extension becomes an empty string, and trimming plus lowercasing lets padded or
        // upper-case extensions match the configured set.
        var ext = (f.Extension ?? "").Trim().ToLowerInvariant();
        if (AppConfig.ImageExtensions.Contains(ext)) return true;
        // The MIME check is only a fallback for extensions not in the set; lowercasing first means
        // a value like Image/PNG still passes the ordinal prefix test.
        var mime = (f.MimeType ?? "").ToLowerInvariant();
        return mime.StartsWith("image/", StringComparison.Ordinal);
    }

    /// <summary>
    /// IsIntelligenceStatusQuery: 判定用户是不是在问"档案理解进度 / 还有多少没整理"。
    ///   这类问法 TryStructuredDocQuery 命中不了任何文件 → 后面会撞 PersonalContextSplitter
    ///   误判为处理请求。因此先判到底层,返回一条直答。
    /// </summary>
    private static bool IsIntelligenceStatusQuery(string q)
    {
        // Every rule is a bare substring test that returns true at once, so the order of the
        // checks never changes the result.
        if (q.Contains("未完成理解") || q.Contains("完成理解") || q.Contains("没理解")) return true;
        if (q.Contains("没整理") || q.Contains("正在理解")) return true;
        if (q.Contains("还有多少")) return true;
        // Pairing the two characters catches phrasings where they are split by other words.
        if (q.Contains("整理") && q.Contains("完")) return true;
        if (q.Contains("理解完")) return true;
        return false;
    }

    private static bool IsPortraitQuery(string q)
    {
        if (q.Contains("人像") || q.Contains("人物照片") || q.Contains("我的照片")) return true;
        // This rule fires for any question holding both 照片 and 有, wherever they appear.
        if (q.Contains("照片") && q.Contains("有")) return true;
        if (q.Contains("证件照")) return true;
        return false;
    }

    /// <summary>
    /// True only when a short question names a document kind that matches at least one pending or
    /// too-large entry and is phrased as location, listing or existence.
    /// </summary>
    private bool WouldAnswerKindFileQuery(string q)
    {
        // 这类问法不会在「未完成的文件理解」里给出「体检时间 / 有效期 / 电子邮箱」这些具体数值;
        // 其价值在于文件种类、是否存在、有没有遗漏理解。所以匹配范围加宽 ——
        // 凡是匹配到理解目录的「类型关键词 / 关键词 / 摘要」的文件,都算可直答。
        if (q.Length > 40) return false; // 保留对正文内容型问题的拦截

        // Both lists are reloaded on every call; ToDictionary throws if two files share a FileId.
        var understood = _db.GetAllFileIntelligence();
        var files      = _db.GetFiles().ToDictionary(f => f.FileId);
        // Only Pending and TooLarge entries count here; FindKindHits receives this list under the
        // name understood.
        var unprocessed = understood.Where(fi =>
            fi.ProcessingStatus == IntelligenceStatus.Pending ||
            fi.ProcessingStatus == IntelligenceStatus.TooLarge).ToList();

        var (kw, kindHits) = FindKindHits(q, unprocessed, files);
        // A null keyword means no table keyword appears in the question; zero hits means a keyword
        // matched but no unprocessed file fits it.
        if (kw == null || kindHits.Count == 0) return false;

        // 能匹配上来的未付理解文件,要求问法体现出「这是类型 / 是否存在 / 有没有遗漏」,
        // 以区分「体检是否需要准备 PET/CT」「怎么没有健康计划」这类,它们不是在问未计理解的文件。
        var locOrExist =
            q.Contains("在哪") || q.Contains("哪里") || q.Contains("在哪儿") || q.Contains("什么文件") || q.Contains("哪个文件");
        var listStyle =
            q.Contains("有哪些") || q.Contains("几个") || q.Contains("多少") || q.Contains("哪些");
        // A bare 有 or 找 anywhere is enough, so a short question that names a matched kind and
        // contains 有 passes without any location or list words.
        return locOrExist || listStyle || q.Contains("有") || q.Contains("找");
    }

    /// <summary>
    /// Only the first table entry whose keyword appears in q is used, so table order decides the
    /// result; later keywords are not tried even if that first entry has no hits.
    /// </summary>
    private (string kw, List<(FileIntelligence fi, ArchiveFile? af)> hits) FindKindHits(
        string q, List<FileIntelligence> understood, Dictionary<long, ArchiveFile> files)
    {
        foreach (var (kw, kinds, aliases) in KindKeywordTable)
        {
            if (!q.Contains(kw)) continue;
            var hits = understood.Where(fi =>
            {
                // An entry matches by DocumentKind first, otherwise by the keyword or any alias
                // found in its joined search text, summary and keywords.
                if (kinds.Contains(fi.DocumentKind)) return true;
                var hay = fi.SearchText + " " + fi.ShortSummary + " " + string.Join(" ", fi.Keywords);
                if (hay.Contains(kw)) return true;
                return aliases.Any(a => hay.Contains(a));
            }).Select(fi =>
            {
                // af stays null when the FileId has no file row, and the hit is still kept with a
                // null file.
                files.TryGetValue(fi.FileId, out var af);
                return (fi, af);
            }).ToList();
            return (kw, hits);
        }
        // A null keyword with an empty list signals "no keyword", which callers test with kw ==
        // null.
        return (null!, new List<(FileIntelligence fi, ArchiveFile? af)>());
    }

    private void InjectConflicts(Lanvetec.Core.AI.QueryResult execResult)
    {
        try
        {
            // Open conflicts are grouped by RecordId, so each row can look up its own conflicts in
            // one step.
            var conflictMap = _db.GetOpenConflicts()
                .GroupBy(c => c.RecordId)
                .ToDictionary(g => g.Key, g => g.ToList());
            Dictionary<long, List<RecordConflict>>? wConflicts = null;
            // The work database is optional; if it is absent or throws, wConflicts stays null and
            // work rows fall back to the main map.
            try { wConflicts = FederatedReader?.WorkDatabase?.GetOpenConflicts()
                .GroupBy(c => c.RecordId).ToDictionary(g => g.Key, g => g.ToList()); }
            catch { }
            foreach (var r in execResult.Rows)
            {
                // Rows with Domain "work" use the work conflicts when they loaded; all other rows
                // use the main database's conflicts.
                var cmap = (r.Domain == "work" && wConflicts != null) ? wConflicts : conflictMap;
                if (!cmap.TryGetValue(r.RecordId, out var conflicts)) continue;
                foreach (var c in conflicts)
                {
                    // Conflicts are keyed by field, so a second open conflict on the same field
                    // overwrites the first.
                    r.Conflicts[c.Field] = $"A={c.OptionAText};B={c.OptionBText}";
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// 从 ai_usage 表收集当次 ASK 的 AI 调用信息,装入 result.AiCalls。
    /// 以 taskId 精确匹配本轮 ASK 产生的 usage 行。
    /// </summary>
    private void CollectAiCallInfo(AskResult result, string taskId)
    {
        // Only the rows returned by GetAiUsage(100) are searched. Matching is an exact ordinal
        // TaskId test, and ascending UsageId keeps AiCalls in recorded order.
        var usage = _db.GetAiUsage(100)
            .Where(x => string.Equals(x.TaskId, taskId, StringComparison.Ordinal))
            .OrderBy(x => x.UsageId)
            .ToList();
        foreach (var u in usage)
        {
            result.AiCalls.Add(new AskAiCallInfo
            {
                Model = u.Model,
                InputTokens = u.InputTokens,
                OutputTokens = u.OutputTokens,
                LatencyMs = u.LatencyMs,
                CostCny = u.EstimatedCostCny,
            });
        }
        // AiCall becomes null when no usage row matched the task.
        result.AiCall = result.AiCalls.LastOrDefault(); // 后向兼容: 首要调用 = 最后一轮
    }

    private static AiUsage MockUsage(string taskId, IAIProvider provider, string operation, long latencyMs)
    {
        // Tokens and cost are left at defaults; RuntimeSeconds comes from the latency, so 1500 ms
        // gives 1.5, and CreatedAt is local time.
        return new AiUsage
        {
            TaskId = taskId,
            Provider = provider.Name,
            Model = provider.Model,
            Operation = operation,
            LatencyMs = latencyMs,
            RuntimeSeconds = latencyMs / 1000.0,
            Success = true,
            CreatedAt = DateTime.Now
        };
    }

    /// <summary>今日 Q&A 用量:(总费用, 主计划调用次数)。供界面控制因追问/结果采用产生的高频调用。</summary>
    private (double TotalCostCny, int PlanCount) QaTodayUsage()
    {
        // Any failure while reading usage yields (0, 0).
        try
        {
            var today = DateTime.Today;
            // Rows count from local midnight. Cost sums query_plan and query_compose, but only
            // plan rows are counted: 3 plan rows and 2 compose rows give the cost of five rows and
            // a count of 3.
            var rows = _db.GetAiUsage(100000)
                .Where(u => (u.Operation == "query_plan" || u.Operation == "query_compose") && u.CreatedAt >= today)
                .ToList();
            return (rows.Sum(u => u.EstimatedCostCny), rows.Count(u => u.Operation == "query_plan"));
        }
        catch { return (0, 0); }
    }

    /// <summary>检测用户提问是否像"请给我找一个具体文件"。</summary>
    private static bool IsFileLocationQuery(string q)
    {
        return q.Contains("哪里") || q.Contains("哪个文件") || q.Contains("在哪")
            || q.Contains("找一下") || q.Contains("找找");
    }

    /// <summary>从用户提问中提取可能的文件名关键词(去掉常见前缀后缀)。</summary>
    private static string? ExtractFileKeyword(string q)
    {
        var s = q;
        // Each entry is removed everywhere in the string, in list order, so 在哪里 is stripped before
        // 哪里 and 在, and 哪个文件 before 文件.
        foreach (var junk in new[] { "我的", "一下", "在哪里", "哪里", "哪个文件", "文件", "在", "找找", "找", "帮我", "请", "应该", "能", "可以", "吗", "呢", "?", "？", "!", "！", "。", ",", "，", ".", "．", ";", "；", ":", "：" })
            s = s.Replace(junk, "");
        s = s.Trim();
        // Fewer than two characters left, such as a question made only of filler words, yields
        // null.
        if (s.Length < 2) return null;
        return s;
    }

    /// <summary>
    /// Each resolved path is added once per call, compared case-insensitively, even when several
    /// sources point to the same file.
    /// </summary>
    private void ResolveQaSources(AskResult result, ArchiveQueryResponse resp)
    {
        // v2.73.0: 抽取分域记录来源(所有档案)。
        var added = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var src in resp.Sources)
        {
            // A positive RecordId takes the record path; otherwise a non-empty File value is read
            // as a path relative to a root.
            if (src.RecordId > 0)
            {
                var record = _db.GetRecord(src.RecordId.Value);
                var db = _db;
                var domainPrefix = "";
                // When the main database has no such record, the work database is tried; a hit
                // switches db to the work database and sets the prefix that marks work results.
                if (record == null && FederatedReader?.WorkDatabase is { } wdb)
                {
                    try { record = wdb.GetRecord(src.RecordId.Value); } catch { record = null; }
                    if (record != null) { db = wdb; domainPrefix = "（职场档案）"; }
                }

                if (record != null)
                {
                    var evidences = db.GetRecordEvidence(src.RecordId.Value);
                    var hasEvidence = false;
                    foreach (var ev in evidences)
                    {
                        var file = db.GetFile(ev.FileId);
                        if (file is { Deleted: false })
                        {
                            // A non-empty prefix marks a work record, so its file is resolved
                            // under WorkRootPath, which may be null.
                            var fullPath = domainPrefix.Length > 0 ? GetWorkFullPath(file) : GetFullPath(file);
                            // The file must be non-deleted, have a path, exist on disk and not be
                            // listed already.
                            if (!string.IsNullOrEmpty(fullPath) && File.Exists(fullPath) && added.Add(fullPath))
                            {
                                result.Sources.Add(new AskSource
                                {
                                    FileName = file.Filename,
                                    FullPath = fullPath,
                                    Note = (src.Note ?? record.Title) + domainPrefix,
                                });
                                // hasEvidence turns true only for a file actually added, so a
                                // record whose files were all skipped still gets a title entry.
                                hasEvidence = true;
                            }
                        }
                    }
                    // 记录存在但无可打开的证据文件 → 至少显示记录标题
                    if (!hasEvidence)
                    {
                        // The fallback entry has an empty FullPath, so it names the record but
                        // points to no file.
                        result.Sources.Add(new AskSource
                        {
                            FileName = record.Title,
                            FullPath = "",
                            Note = (src.Note ?? "档案记录") + domainPrefix,
                        });
                    }
                }
            }
            else if (!string.IsNullOrEmpty(src.File))
            {
                // 旧格式:直接 file 路径
                var candidate = Path.Combine(RootPath, src.File);
                // RootPath is tried first, and the work root only when that file is missing and a
                // work root is set.
                if (!File.Exists(candidate) && !string.IsNullOrEmpty(WorkRootPath))
                    candidate = Path.Combine(WorkRootPath, src.File);
                if (File.Exists(candidate) && added.Add(candidate))
                {
                    result.Sources.Add(new AskSource
                    {
                        FileName = Path.GetFileName(candidate),
                        FullPath = candidate,
                        Note = src.Note,
                    });
                }
            }
        }
    }

    /// <summary>
    /// Returns null when no work root is configured; ResolveQaSources then skips the file through
    /// its IsNullOrEmpty check.
    /// </summary>
    private string? GetWorkFullPath(ArchiveFile file)
    {
        if (!string.IsNullOrEmpty(WorkRootPath))
            return Path.Combine(WorkRootPath, file.RelativePath);
        return null;
    }

    public async Task<FillPlan> BuildFillPlanAsync(string targetPath, CancellationToken ct,
        string? taskIntent = null,
        IProgress<FillProgress>? progress = null)
    {
        ct.ThrowIfCancellationRequested();
        progress?.Report(new FillProgress { Stage = 1, Message = "正在读取文件..." });

        var plan = new FillPlan
        {
            TargetPath = targetPath,
            TargetFileName = Path.GetFileName(targetPath),
            TaskIntent = string.IsNullOrWhiteSpace(taskIntent) ? "" : taskIntent.Trim(),
        };
        // A missing file returns a plan with Error set instead of throwing.
        if (!File.Exists(targetPath)) { plan.Error = "文件不存在或已被移动。"; return plan; }

        // 统一文件输入层(FormInputNormalizer):文档预处理 → 格式识别 → 派发统一外壳。
        NormalizedFormSource source;
        try
        {
            // Settings are reloaded from the store here, and a null BackendUrl becomes an empty
            // string for the normalizer options.
            var settings = _settingsStore.Load();
            var dmOpts = new Infrastructure.Forms.DocumentMindNormalizer.Options
            {
                BackendBaseUrl = settings.BackendUrl ?? "",
                DevMode = settings.DevMode,
            };
            source = await Infrastructure.Forms.FormInputNormalizer.NormalizeAsync(
                targetPath, RootPath, ct, progress, dmOpts);
        }
        catch (Infrastructure.Forms.FileLockedException lockedEx)
        {
            // The technical detail comes from the lock exception's inner exception and may be
            // null.
            plan.Error = FriendlyFileLockMessage(targetPath);
            plan.ErrorTechnical = lockedEx.InnerException?.Message;
            return plan;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // Only the message is logged; the full ToString goes into ErrorTechnical for the plan.
            _log.Error($"文件输入规范化失败 file={targetPath} error={ex.Message}");
            // v2.12.69(2026-06-03):用差异化文案。COM 桥(doc.Close/doc.Open)失败、
            // Normalizer 抛 InvalidDataException、python subprocess 失败等情形,
            // 原本统一归报"文件可能不是标准格式",实际原因很多不同。FriendlyNormalizeError
            // 用 NormalizeServiceException 的定制文案,用 C# 层异常按类型给有用的提示。
            plan.Error = FriendlyNormalizeError(ex, _settings.DevMode);
            plan.ErrorTechnical = ex.ToString();
            return plan;
        }

        // These fields are copied before dispatch so the builders and callers see the normalized
        // kind, origin and template.
        plan.SourceKind = source.Kind;
        plan.DocumentOrigin = source.Origin;
        plan.SourceTemplatePath = source.TemplatePath;
        if (!string.IsNullOrEmpty(source.UserNotice)) plan.FormatNote = source.UserNotice;
        if (source.IsLarge) plan.Warnings.Add("文件较大,分析可能需要一些时间。");

        try
        {
            switch (source.Kind)
            {
                case FormSourceKind.Docx:
                {
                    // When normalization produced a template file, its bytes are read instead of
                    // the original's, and the same template path goes to the docx builder.
                    var sourceBytes = source.TemplatePath != null
                        ? Forms.FileSnapshot.ReadShared(source.TemplatePath)
                        : Forms.FileSnapshot.ReadShared(targetPath);
                    await BuildDocxPlanAsync(plan, sourceBytes, ct, progress, source.TemplatePath);
                    break;
                }
                case FormSourceKind.Xlsx:
                {
                    var sourceBytes = source.TemplatePath != null
                        ? Forms.FileSnapshot.ReadShared(source.TemplatePath)
                        : Forms.FileSnapshot.ReadShared(targetPath);
                    await BuildXlsxPlanAsync(plan, sourceBytes, ct, progress);
                    break;
                }
                // PDF and text share one builder, which takes the whole normalized source rather
                // than a byte snapshot.
                case FormSourceKind.Pdf:
                case FormSourceKind.Text:
                    await BuildTextPlanAsync(plan, source, ct, progress);
                    break;
                case FormSourceKind.Image:
                    await BuildVisualPlanAsync(plan, source, ct, progress);
                    break;
                default:
                    // Unsupported kinds return before OutputPath and CanGenerate are set.
                    plan.Error = "这个文件不属于文档、表格、PDF 或图片类型,暂时无法处理。";
                    return plan;
            }
        }
        catch (Infrastructure.Forms.FileLockedException lockedEx)
        {
            // 文档模型执行阶段也可能遇到文件锁(如 BuildDocxPlanAsync 中的 FileSnapshot 读取)。
            plan.Error = FriendlyFileLockMessage(targetPath);
            plan.ErrorTechnical = lockedEx.InnerException?.Message;
            return plan;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _log.Error($"生成填写计划失败 file={targetPath} error={ex.Message}");
            // v2.12.69:用"这份表格暂时无法解析"而不是"可能不是标准格式"——
            // 后者是骗人的诊断;表格文件(xlsx)可以是完全合法的,只是暂时无法解析。
            plan.Error = $"这份表格暂时无法解析:{FriendlyException(ex)}";
            plan.ErrorTechnical = ex.ToString();
            return plan;
        }

        // Only xlsx sources keep an xlsx output; docx, PDF, text and image sources all produce a
        // docx.
        var outExt = plan.SourceKind == FormSourceKind.Xlsx ? ".xlsx" : ".docx";
        plan.OutputPath = OutputPathHelper.Build(targetPath, outExt);
        // A plan can be generated only when at least one item was built.
        plan.CanGenerate = plan.Items.Count > 0;
        plan.RecomputeCoverage();

        // AI 理解本身也是一次 AI 调用,要计费。仅有真实 AI 调用(AiCalls 非空)且
        // 总费用 >0 时扣一次 form_understanding;Mock/离线路径费为 0,自然不扣。
        if (plan.AiCalls.Count > 0 && plan.AiCalls.Any(c => c.CostCny > 0))
        {
            try
            {
                // The charge is the sum over all calls, zero-cost ones included, and is tied to
                // this plan by its PlanId.
                var totalCost = plan.AiCalls.Sum(c => c.CostCny);
                var provider = CreateProvider(Guid.NewGuid().ToString("N"));
                _billing.Charge(_billing.DefaultSubject, "form_understanding",
                    $"form_understanding:{plan.PlanId}",
                    $"智能理解表格 {plan.TargetFileName}",
                    totalCost, plan.PlanId, null);
            }
            catch (Exception ex)
            {
                // 计费失败不阻断业务(用户已经生成了理解结果),但日志记录。
                _log.Warn($"表单理解扣费失败(不阻断业务)error={ex.Message}");
            }
        }

        return plan;
    }

    /// <summary>
    /// 判断 AI 返回的 FormUnderstandingResponse 是否有可用字段。
    /// v2.12.60: 有效条件仍为"至少有一个字段含具体定位 (target/region_id/field_name)"。
    /// </summary>
    private static bool HasUsableFields(FormUnderstandingResponse resp)
    {
        // A null or empty field list fails at once; otherwise one field with a non-blank Target,
        // RegionId or FieldName is enough.
        if (resp.Fields is null || resp.Fields.Count == 0) return false;
        return resp.Fields.Any(f =>
            !string.IsNullOrWhiteSpace(f.Target) ||
            !string.IsNullOrWhiteSpace(f.RegionId) ||
            !string.IsNullOrWhiteSpace(f.FieldName));
    }

    /// <summary>把 AI 异常译成用户可读的一段话(不带"AI 理解错误"等内部前缀)。</summary>
    private static string PlanFailureMessage(Exception ex)
    {
        // Only the two service-availability codes get the "unavailable" text; every other AI code
        // and every non-AI exception share the retry text.
        if (ex is AiException aiEx)
            return aiEx.Code switch
            {
                "BACKEND_UNREACHABLE" or "AI_UNAVAILABLE" => "服务暂不可用，请稍后重试。",
                _ => "这次没有正确理解你的问题，请重试一下。"
            };
        return "这次没有正确理解你的问题，请重试一下。";
    }

    /// <summary>
    /// v2.12.69(2026-06-03):把规范化失败的异常译成面向客户的报错文案。
    /// 不含"AI 理解失败"前缀——Normalizer 已经在自己的第一层离线诊断上定制了文案,
    /// 这里只补充 BuildFillPlanAsync 这一层抓到但类型更精确的异常(COM 桥 doc.Open
    /// 失败等)。
    ///
    /// 原则:
    /// <list type="bullet">
    ///   <item>C#-layer 异常(FileNotFoundException / IOException / COM COR_E_*),
    ///         给"检查文件"+"浏览器看看"之类的根因提示。</item>
    ///   <item>其他未知情形保持"暂时无法处理"——但不捏造归因。</item>
    /// </list>
    /// </summary>
    private static string FriendlyNormalizeError(Exception ex, bool devMode)
    {
        // NormalizeServiceException 已经 Normalizer 在自己的层基于 stderr_tail /
        // COM HRESULT 给了定制文案,这里直接透传。
        if (ex is Infrastructure.Forms.NormalizeServiceException) return ex.Message;

        // The raw message is tested in order: corruption first, then text that is already
        // user-facing, then a generic prefixed fallback.
        var raw = ex.Message;

        // docx 损坏/扩展名错位:WordprocessingDocument.Open 抛
        // "File contains corrupted data." (v2.12.71 用真实异常消息检测,
        // 不再用已被 normalizer 改写的"不是标准的新版 Word 格式" 文案。)
        if (raw.Contains("File contains corrupted data", StringComparison.OrdinalIgnoreCase) ||
            raw.Contains("corrupted", StringComparison.OrdinalIgnoreCase))
        {
            // 无论 devMode 卡式如何,这条禁止把 "doc.Open 失败" 这样的内部术语显示给客户。
            if (!devMode)
                return "这个文件不是标准的新版 Word 格式,正在尝试兼容处理。";
            // Developer mode only changes the wording, pointing to the technical detail and
            // suggesting the scan or image mode.
            return "这个文件不是标准的新版 Word 格式,自动修复也未能完成(技术原因见下)。" +
                   "你可以尝试使用扫描/图片模式。";
        }

        // 其他 FormatException(FormatNotSupportedException 系列): 尊重 message。
        if (raw.Contains("暂时无法处理") || raw.Contains("暂时无法") || raw.Contains("不属于"))
            return raw;

        // 兜底:不知道是什么导致,但一定不是"文件可能不是标准格式"这种笼统猜测。
        return $"这个文件暂时无法直接填写:{raw}";
    }
}
