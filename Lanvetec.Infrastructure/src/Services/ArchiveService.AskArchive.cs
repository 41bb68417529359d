/*
 * Answers a free-text question about the user's archive by trying cheap local answers first and
 * calling the AI pipeline only when none of them apply. The method first rejects empty input and
 * enforces the daily spend and call caps. Unless forceAi is set, it then tries several local
 * answerers in a fixed order, and the first one that succeeds returns. When neither the personal
 * store nor the work store has confirmed records, it explains why instead of calling AI. Otherwise
 * it enriches award records, plans the query with AI, normalizes the plan and runs it across both
 * stores, widening the search when nothing matches. It then composes and validates the answer,
 * attaches sources and conflict flags, and bills the session.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Lanvetec.Core.Models;
using Lanvetec.Core.Services;
using Lanvetec.Core.AI;
using Lanvetec.Infrastructure.AI;
using Lanvetec.Infrastructure.Archive;
using Lanvetec.Infrastructure.Data;
using Lanvetec.Infrastructure.Logging;

namespace Lanvetec.Infrastructure.Services
{
    /// <summary>
    /// 个人档案服务门面。
    /// </summary>
    public sealed partial class ArchiveService : IArchiveService
    {
        /// <summary>
        /// 「问我的档案」走真 AI：Query Planner → 本地执行 → Answer Composer。
        /// 绝不拿未处理文件当事实。开发阶段上限 200 次：超限明确提示「今日问答已超过开发阶段上限」。
        /// </summary>
        // 费用模型:开发期统一上限 2 元/天;
        // AI 次数上限 200 次/天(正常使用绰绰有余,仅防失控刷调用)。
        private const double QaStudioDailyLimitCny = 2.0;
        /// <summary>
        /// Both caps are checked against QaTodayUsage before any provider is created. Reaching
        /// either one blocks the question.
        /// </summary>
        private const int QaDailyMaxCalls = 200;

        /// <summary>
        /// Returns the first result that some stage can produce. Setting forceAi skips every local
        /// shortcut and goes straight to the confirmed-records check and the AI pipeline.
        /// </summary>
        public async Task<AskResult> AskArchiveAsync(string query, bool forceAi = false, CancellationToken ct = default)
        {
            var result = new AskResult();
            // Trimming first makes whitespace-only input count as empty, so it gets the example
            // prompt without reading usage.
            query = query.Trim();
            if (query.Length == 0)
            {
                result.Answer = "先输入一个问题,例如:\n• 我的化学竞赛是什么时候获奖的?\n• 我高中有哪些奖?\n• 我的大学是哪所学校?";
                result.Outcome = AskOutcome.NotFound;
                return result;
            }

            // 费用保护：双阈值 ¥2/天 + 200 次/天（任一超出即拦截）。
            var (spent, calls) = QaTodayUsage();
            // The comparison is >=, so spending exactly 2.00 already blocks. The spend check runs
            // first, so its message wins when both caps are exceeded.
            if (spent >= QaStudioDailyLimitCny)
            {
                result.Answer = $"今日问答已达到费用保护上限(¥{QaStudioDailyLimitCny:F2}),明天再来问吧。你的档案数据没有丢失。";
                result.Outcome = AskOutcome.MockMode;
                return result;
            }
            // For example, 199 calls so far lets this question through even though it can add two
            // provider calls (plan and compose), while 200 blocks it.
            if (calls >= QaDailyMaxCalls)
            {
                result.Answer = $"今日问答次数已达开发阶段上限({QaDailyMaxCalls} 次),明天再来问吧。";
                result.Outcome = AskOutcome.MockMode;
                return result;
            }

            // ★ 档案已知身份属性（姓名/性别/出生日期等）先本地直答。
            if (!forceAi)
            {
                // TryAnswerFromFileIntelligence fills this list. The sources are copied into the
                // result only when usedIdentity is true.
                var identityAnswerSources = new List<AskSource>();
                var identityAnswer = TryAnswerFromFileIntelligence(query, out var usedIdentity, identityAnswerSources);
                if (usedIdentity)
                {
                    result.Answer = identityAnswer;
                    result.Outcome = AskOutcome.MockMode;
                    result.AnswerSource = AskAnswerSource.Local;
                    result.Sources.AddRange(identityAnswerSources);
                    return result;
                }
            }

            // ★ 找文件/在哪里 → 本地直接出结果（不再先调 AI）
            if (!forceAi && IsFileLocationQuery(query))
            {
                var kw = ExtractFileKeyword(query);
                // A null keyword does not return here. Control falls through to the later local
                // stages.
                if (kw != null)
                {
                    var files = _db.GetFiles();
                    // Filename matching uses string.Contains, which is ordinal and case-sensitive.
                    // Ordering descending on a bool puts ANALYZED files first, and FileId breaks
                    // ties. For example, with id 3 pending and id 9 analyzed, id 9 is chosen.
                    var hit = files.Where(f => !f.Deleted && f.Filename.Contains(kw))
                                   .OrderByDescending(f => f.Status == FileStatus.ANALYZED)  // 已确认优先
                                   .ThenBy(f => f.FileId).FirstOrDefault();
                    if (hit != null)
                    {
                        // The answer is returned even when the file is missing on disk. In that
                        // case only the clickable source is omitted.
                        var path = GetFullPath(hit);
                        result.Answer = $"找到相关文件:{hit.Filename}\n({hit.RelativePath})";
                        result.Outcome = AskOutcome.MockMode;   // 非零回答，MockMode 仅用于标记
                        result.AnswerSource = AskAnswerSource.Local;
                        if (System.IO.File.Exists(path))
                        {
                            result.Sources.Add(new AskSource { FileName = hit.Filename, FullPath = path });
                        }
                        return result;
                    }
                }
            }

            // ★ forceAi 用户已看过本地回答 → 强制走 AI，跳过本地检索
            if (!forceAi)
            {
                // A non-null value is a finished result and is returned unchanged. Null means the
                // question continues to the next stage.
                var workOrDual = TryAnswerWorkOrDualLocal(query);
                if (workOrDual != null)
                    return workOrDual;
            }

            // ★ 简单高频查询短路。证据明确的问题确定性直答、零 AI、
            // 无外发；不确定就返回 null 继续走下面的 AI 复杂路线。仅 personal 记录。
            if (!forceAi)
            {
                // Any exception from the router is logged and swallowed, so the question still
                // reaches the later stages.
                try
                {
                    var quick = SimpleQueryRouter.TryAnswer(
                        query,
                        confirmedRecords: _db.GetRecords(RecordStatus.Confirmed),
                        identity: _db.GetIdentity().ToList(),
                        files: _db.GetFiles(),
                        profileAssets: _db.GetProfileAssets("profile_photo"),
                        fullPathResolver: f => GetFullPath(f));
                    if (quick != null)
                    {
                        // The router's result is re-marked here, so a quick answer always reports
                        // local origin and no AI use.
                        quick.UsedAi = false;
                        quick.AnswerSource = AskAnswerSource.Local;
                        return quick;
                    }
                }
                catch (Exception qex)
                {
                    _log.Warn($"简单查询快路径异常(回退复杂路线): {qex.Message}");
                }
            }

            // ★ user_self_relation（我有没有报名 X / 我参加过 X 吗）→ 本地确定性直答，
            // 不进复杂 AI 检索链。
            if (!forceAi && Lanvetec.Infrastructure.Archive.OwnerSelfQuestion.Matches(query))
            {
                // The owner identity is built only when the question matches the self-relation
                // pattern. A null answer falls through to the record checks.
                var owner = BuildOwnerIdentity();
                var ownAns = Lanvetec.Infrastructure.Archive.OwnerSelfQuestion.TryAnswer(query, owner);
                if (ownAns != null)
                {
                    result.Answer = ownAns;
                    result.Outcome = AskOutcome.MockMode;
                    result.UsedAi = false;
                    result.AnswerSource = AskAnswerSource.Local;
                    return result;
                }
            }

            // ★ 单用户架构：直接用 _db.GetRecords 读已确认记录
            var all = _db.GetRecords(RecordStatus.Confirmed);
            bool workHasRecords = false;
            // Any failure reading the work store, or a missing store, counts as no work records. A
            // null count compared with > 0 is false.
            try { workHasRecords = FederatedReader?.WorkDatabase?.GetRecords(RecordStatus.Confirmed).Count > 0; } catch { }
            // The explanation order matters. Unanalyzed files are reported first, then unconfirmed
            // candidates, then plain not-found. No AI is called on any of these paths.
            if (all.Count == 0 && !workHasRecords)
            {
                var (_, _, _, unanalyzed, _) = _db.GetFileStats();
                if (unanalyzed > 0)
                {
                    // 还有文件没跑完理解流水线:明确告诉用户。
                    // ★ 从未分析的文件里如实报出看起来像档案资料的数量。
                    var (eligibleCount, excludedCount) = SummarizeCandidates();
                    // For example, 3 eligible and 2 excluded files add "其中 5 份…". When both are
                    // zero, the suffix is empty.
                    string summaryStr = (eligibleCount + excludedCount) > 0
                        ? $"其中 {eligibleCount + excludedCount} 份看起来像个人档案资料(证书/成绩单/证明等)。"
                        : "";
                    result.Answer =
                        $"我目前还不能确定。\n" +
                        $"你的档案中还有 {unanalyzed} 份资料尚未整理(未完成理解),其中可能包含相关信息。{summaryStr}\n" +
                        $"这些资料会自动整理,稍后再问我一次。";
                    result.Outcome = AskOutcome.FileNotProcessed;
                    result.UnanalyzedCount = unanalyzed;
                    return result;
                }

                var pendingCount = _db.GetRecords(RecordStatus.Candidate).Count;
                if (pendingCount > 0)
                {
                    result.Answer =
                        "找到可能相关的资料,但还没有经过你的确认。\n" +
                        "请先到「待处理」确认这些记录,之后我就能回答这类问题。";
                    result.Outcome = AskOutcome.OnlyCandidates;
                    result.CandidateCount = pendingCount;
                    return result;
                }

                result.Answer =
                    "当前已确认档案中没有相关记录。\n" +
                    "把相关资料放进档案目录后,我会自动整理,之后就能回答这类问题。";
                result.Outcome = AskOutcome.NotFound;
                return result;
            }

            // ====================================================
            // 真 AI 路径：Planner → Executor → Composer
            // ====================================================
            // ★ 补全奖项结构化字段:走 AwardRecordEnricher(personal + work 各一次)。
            try
            {
                // Enrichment writes through these delegates to the personal store. A failure is
                // only logged, and the question continues with unenriched records.
                new AwardRecordEnricher(
                    getRecords: () => _db.GetRecords(RecordStatus.Confirmed),
                    updateAttributes: (id, attrs) => _db.UpdateRecordAttributes(id, attrs),
                    getRecordEvidence: id => _db.GetRecordEvidence(id)
                ).Enrich(true);
                all = _db.GetRecords(RecordStatus.Confirmed);
            }
            catch (Exception ex)
            {
                _log.Warn($"AwardRecord 补全失败(不影响问答): {ex.Message}");
            }
            try
            {
                // The work store is enriched with its own delegates, so attribute updates go back
                // to the database each record came from.
                var workDb = FederatedReader?.WorkDatabase;
                if (workDb != null)
                {
                    new AwardRecordEnricher(
                        getRecords: () => workDb.GetRecords(RecordStatus.Confirmed),
                        updateAttributes: (id, attrs) => workDb.UpdateRecordAttributes(id, attrs),
                        getRecordEvidence: id => workDb.GetRecordEvidence(id)
                    ).Enrich(true);
                }
            }
            catch (Exception ex)
            {
                _log.Warn($"职场档案奖项补全失败(不影响问答): {ex.Message}");
            }

            // This one id ties together the provider, mock ledger entries, collected call info and
            // the billing reference.
            var sessionId = Guid.NewGuid().ToString("N");
            var ai = CreateProvider(sessionId);

            // ---- Query Planner ----
            QueryPlan? plan;
            bool aiPlannerSucceeded = false;
            // The timing is used only when the provider is MockAIProvider, for the ledger entry
            // written here.
            var plannerSw = Stopwatch.StartNew();
            try
            {
                var resp = await ai.QueryPlanAsync(new QueryPlanRequest
                {
                    Query = query,
                    Schema = "可查询的个人档案结构：\n1. identity：CanonicalProfile 身份属性。key 有 name/gender/birth_date/id_number/ethnicity/political_status/native_place/hukou/phone/email/address。\n2. records：档案记录。record_type 有 award(获奖/竞赛，绝大多数获奖包括化学竞赛都存为 award)/education(教育经历)/student_role(学生职务)/certificate(证书)/project/research/internship/work/volunteer/social_practice/contact/family/other。competition/student_work 仅为旧数据兼容类型。\n   常用属性 key：title、date(YYYY-MM-DD)、award_name、award_level、award_scope(奖项层级)、award_grade(奖项等次)、school、stage(学段)、issuer(颁发机构)、instructor、position、major、student_id、recipient。\n   award_scope 层级（从高到低）：international(国际) > national(国家) > provincial(省级) > prefecture_city(市级) > county_district(县级) > university(校级-大学) > college_department(院级) > school(校级-中学) > class(班级) > other > unknown。\n   award_grade 等次（从高到低）：特等奖 > 一等奖 > 二等奖 > 三等奖 > 金奖 > 银奖 > 铜奖 > 优秀奖 > 荣誉称号 > 其他。\n3. files：文件索引（filename/relativePath），回答“xx在哪里”用。\nintent 语义：identity_lookup(查身份属性)；file_location(找文件)；filter_list(筛选列出)；exists(是否存在)；count(数量)；min/max(极值，比较 aggregateField)；latest/earliest(日期最晚/最早)；group_count(分组计数，groupBy=year/school/stage/scope)；timeline(时间线)。\n学段问题（高中/初中/大学）用 filter: {field: education_stage, op: eq, value: 高中}。\n问“最高级别奖项”默认 aggregateField=award_scope_rank + returnAllTies=true；只有明确问等次（一等奖还是二等奖）才用 award_grade_rank。"
                }, ct);
                plannerSw.Stop();
                // This is set as soon as the call returns, before the response is inspected. It
                // later decides UsedAi on compose failure and whether billing runs.
                aiPlannerSucceeded = true;
                if (ai is Lanvetec.Infrastructure.AI.MockAIProvider)
                    _ledger.Record(MockUsage(sessionId, ai, "query_plan", plannerSw.ElapsedMilliseconds));

                // Substituting a locally built plan keeps plan non-null from here on. For a
                // non-mock provider, the missing-plan check below still rejects, because it tests
                // resp?.Plan rather than plan.
                plan = resp?.Plan;
                if (plan == null)
                    plan = Lanvetec.Infrastructure.AI.MockAIProvider.BuildPlan(query);

                // A reject reason takes priority over a missing plan and is shown to the user
                // verbatim.
                if (!string.IsNullOrEmpty(resp?.RejectReason))
                {
                    result.Answer = resp.RejectReason;
                    result.Outcome = AskOutcome.ValidationRejected;
                    result.UsedAi = true;
                    result.AiUnavailable = true;
                    CollectAiCallInfo(result, sessionId);
                    return result;
                }
                if (resp?.Plan == null && ai is not Lanvetec.Infrastructure.AI.MockAIProvider)
                {
                    result.Answer = "这次没有正确理解你的问题，请重试一下。";
                    result.Outcome = AskOutcome.ValidationRejected;
                    result.UsedAi = true;
                    result.AiUnavailable = true;
                    CollectAiCallInfo(result, sessionId);
                    return result;
                }
            }
            catch (Exception ex)
            {
                plannerSw.Stop();
                _log.Warn($"Query Planner 失败: {ex.Message}");
                // For a real provider, the method returns without collecting call info and with
                // UsedAi false. For the mock provider, it continues with a locally built plan.
                if (ai is not Lanvetec.Infrastructure.AI.MockAIProvider)
                {
                    result.Answer = PlanFailureMessage(ex);
                    result.Outcome = AskOutcome.ValidationRejected;
                    result.UsedAi = false;
                    result.AiUnavailable = true;
                    return result;
                }
                plan = Lanvetec.Infrastructure.AI.MockAIProvider.BuildPlan(query);
            }

            // The report drives the warning logs, the broadened-search note and the decision to
            // run the fallback plan.
            var planReport = QueryPlanNormalizer.Normalize(plan);
            foreach (var drift in PlanDriftLog.Drain())
                _log.Warn($"QueryPlan 类型漂移: {drift}");
            if (planReport.AliasedFields.Count > 0)
                _log.Info($"QueryPlan 字段归一: {string.Join(", ", planReport.AliasedFields)}");
            if (planReport.IgnoredFields.Count > 0)
                _log.Warn($"QueryPlan 未识别筛选字段（已忽略）: {string.Join(", ", planReport.IgnoredFields)}");

            // Only six plan fields go into the debug view.
            result.QueryPlanDebug = JsonSerializer.Serialize(new { plan.Intent, plan.RecordTypes, plan.Filters, plan.AggregateField, plan.OrderBy, plan.GroupBy }, JsonOpts);

            // ---- 跨库检索:资料库(personal) + 职场档案(work)统一读口 ----

            // ★ 读 FederatedArchiveReader
            var queryResult = RunExecutorFederated(plan, all);
            // Conflicts are attached before the result reaches the composer, so the composer can
            // mention them.
            InjectConflicts(queryResult);

            // The note is added only when something matched. With zero hits, the fallback and
            // recall paths explain the result instead.
            if (planReport.IgnoredFields.Count > 0 && queryResult.TotalMatched > 0)
                queryResult.Notes.Add($"有 {planReport.IgnoredFields.Count} 个筛选条件未能准确理解，已忽略并按更宽条件检索（结果可能偏宽）。");

            // The fallback runs only when normalization changed the plan. For example, an aliased
            // filter that matches 0 records triggers it, while an unchanged plan with 0 hits goes
            // straight to recall.
            bool needFallback = queryResult.TotalMatched == 0 && planReport.Changed
                && plan.Intent is not ("identity_lookup" or "file_location");

            // ★ 兜底执行:计划经过归一仍然 0 命中时,按兜底计划再查一次,
            // 把命中的记录作为 Fallback 一起交给 Composer 判断。
            if (needFallback)
            {
                var fallbackPlan = QueryPlanNormalizer.BuildFallbackPlan(plan, planReport);
                var fallbackResult = RunExecutorFederated(fallbackPlan, all);
                // A fallback that also finds nothing is dropped, so queryResult.Fallback stays null and
                // the recall below can trigger.
                if (fallbackResult.TotalMatched > 0)
                    queryResult.Fallback = new QueryFallback
                    {
                        Reason = "原查询条件（含自动修正或无法识别的筛选）未匹配到记录",
                        TotalMatched = fallbackResult.TotalMatched,
                        Rows = fallbackResult.Rows,
                    };
            }

            // ★ 跨域宽召回兜底（两种触发）：
            // ① 0 命中；② 全局目录/清册类问题即使命中也补档案目录语境。
            var qkind = QuerySemantics.Classify(query);
            // Recall runs on zero hits with no fallback for non-identity, non-file intents. It
            // also runs whenever the question kind needs the federated catalog, even when there
            // are hits.
            if ((!(plan.Intent is "identity_lookup" or "file_location")
                    && queryResult.TotalMatched == 0 && queryResult.Fallback == null)
                || QuerySemantics.NeedsFederatedCatalog(qkind))
            {
                try
                {
                    var outcome = RunRetrievalRecall(query);
                    // 归属关系问题：命中候选却没有发现与本人的直接关系时，给出提示。
                    if (QuerySemantics.IsOwnerRelationQuery(query) && outcome.HasCandidates
                        && outcome.RelationNotes.Count == 0
                        && BuildOwnerIdentity().IsKnown)
                    {
                        outcome.RelationNotes.Add("找到可能相关的材料，但当前档案认知里没有发现你与它的直接关系（未在你名下识别到报名 / 参赛登记）。");
                    }
                    if (queryResult.TotalMatched == 0)
                    {
                        if (outcome.HasCandidates)
                        {
                            // An existing fallback is reused. This can happen when catalog-type
                            // questions trigger recall after the fallback plan already matched.
                            var fb = queryResult.Fallback ?? new QueryFallback
                            {
                                Kind = "mixed",
                                Reason = "原查询条件未精确匹配到记录（已放宽记录类型/关键词，并对资料文件与原文证据做了宽召回）",
                            };
                            queryResult.Fallback = fb;

                            foreach (var c in outcome.Records)
                            {
                                var fr = LocalQueryExecutor.BuildRow(c.Record, null);
                                fr.Domain = c.Domain;
                                if (c.OwnerRelationNote.Length > 0) fr.RelationNote = c.OwnerRelationNote;
                                // Duplicates are detected by record id plus domain, with a null
                                // domain treated as personal. The same id in the personal and work
                                // stores is kept twice.
                                if (!fb.Rows.Any(r => r.RecordId == c.Record.RecordId && (r.Domain ?? "personal") == c.Domain))
                                    fb.Rows.Add(fr);
                            }
                            foreach (var c in outcome.Files)
                            {
                                var summary = c.Summary;
                                if (string.IsNullOrWhiteSpace(summary))
                                {
                                    var s = c.Intelligence?.SearchText ?? "";
                                    // For example, 250 characters of search text become the first
                                    // 100 characters plus an ellipsis. An empty result becomes a
                                    // null Summary.
                                    summary = s.Length > 100 ? s.Substring(0, 100) + "…" : s;
                                }
                                if (!fb.Files.Any(f => f.FileName == c.File.Filename && (f.Domain ?? "personal") == c.Domain))
                                {
                                    fb.Files.Add(new QueryFallbackFile
                                    {
                                        FileName = c.File.Filename,
                                        RelativePath = c.File.RelativePath,
                                        Domain = c.Domain,
                                        Summary = string.IsNullOrWhiteSpace(summary) ? null : summary,
                                        MissingSource = c.MissingSource,
                                        RelationNote = c.OwnerRelationNote.Length > 0 ? c.OwnerRelationNote : null,
                                    });
                                }
                            }
                            foreach (var ex in outcome.Excerpts)
                                fb.Excerpts.Add(ex);
                            foreach (var rn in outcome.RelationNotes)
                                fb.Excerpts.Add($"· {rn}");
                            // The count covers rows and files only. Excerpts and relation notes
                            // are not counted.
                            fb.TotalMatched = fb.Rows.Count + fb.Files.Count;
                        }
                        // Recall notes are added whenever the main query had zero hits, even when
                        // recall found no candidates.
                        foreach (var n in outcome.Notes)
                            queryResult.Notes.Add(n);
                    }
                    else
                    {
                        // When there are hits, recall only adds catalog context. A null supplement
                        // leaves queryResult.Catalog unchanged.
                        var supplement = BuildCatalogSupplement(queryResult, outcome);
                        if (supplement != null)
                            queryResult.Catalog = supplement;
                    }
                }
                catch (Exception ex)
                {
                    _log.Warn($"宽召回检索失败（不影响主流程）: {ex.Message}");
                }
            }

            // ---- 诊断行 ----
            result.ExecutorDebug = $"遍历 {queryResult.TraversedRecords} 条已确认记录,匹配 {queryResult.TotalMatched} 条" +
                (queryResult.Rows.Count > 0 ? $",结果 {queryResult.Rows.Count} 行" : "") +
                (queryResult.ExcludedUnknownScopeCount > 0 ? $",层级未知未参与比较 {queryResult.ExcludedUnknownScopeCount} 项" : "");

            // ---- Answer Composer ----
            var composeSw = Stopwatch.StartNew();
            QueryComposeResponse composeResp;
            try
            {
                // The composer receives the plan and the full query result, including any
                // fallback, catalog and notes built above.
                composeResp = await ai.QueryComposeAsync(new QueryComposeRequest { Query = query, Plan = plan, Result = queryResult }, ct);
                composeSw.Stop();
                if (ai is Lanvetec.Infrastructure.AI.MockAIProvider)
                    _ledger.Record(MockUsage(sessionId, ai, "query_compose", composeSw.ElapsedMilliseconds));
            }
            catch (Exception ex)
            {
                composeSw.Stop();
                _log.Warn($"Answer Composer 失败: {ex.Message}");
                if (ai is not Lanvetec.Infrastructure.AI.MockAIProvider)
                {
                    result.Answer = "AI 服务暂时不可用，请稍后重试。";
                    result.Outcome = AskOutcome.ValidationRejected;
                    result.UsedAi = aiPlannerSucceeded;
                    result.AiUnavailable = true;
                    return result;
                }
                // On a mock failure, the static Compose produces the answer and no ledger entry is
                // written for it.
                composeResp = Lanvetec.Infrastructure.AI.MockAIProvider.Compose(new QueryComposeRequest
                {
                    Query = query,
                    Plan = plan,
                    Result = queryResult,
                });
            }

            // ---- 结构校验 ----
            var v = AiResponseValidator.ValidateArchiveQuery(new ArchiveQueryResponse
            {
                Answer = composeResp.Answer,
                Sources = composeResp.Sources,
                Conflicts = composeResp.Conflicts,
            });
            // Both a failed validation and a blank answer produce the same generic reply.
            if (!v.IsValid || string.IsNullOrWhiteSpace(composeResp.Answer))
            {
                result.Answer = "暂时无法回答这个问题,请换个说法再试。";
                result.Outcome = AskOutcome.ValidationRejected;
                result.UsedAi = aiPlannerSucceeded;
                result.AiUnavailable = true;
                return result;
            }

            result.Answer = composeResp.Answer;
            result.Outcome = AskOutcome.ValidationRejected;   // 非空回答路径统一标记
            result.UsedAi = true;
            // The disclosure is appended after composition, so it comes after the composer's text.
            result.Answer = AppendUnprocessedDisclosure(result.Answer, queryResult, query);

            // 使用来源必须与回答卡来源一致。
            ResolveQaSources(result, new ArchiveQueryResponse { Sources = composeResp.Sources });

            // 冲突角标(personal + work 跨库)
            foreach (var c in composeResp.Conflicts)
            {
                // Conflict ids of zero or below are skipped. Each remaining conflict is looked up
                // in the personal store's open conflicts first, then in the work store, where
                // errors are ignored. Any match turns on the action.
                if (c.RecordId <= 0) continue;
                var openConflict = _db.GetOpenConflicts()
                    .FirstOrDefault(x => x.RecordId == c.RecordId && x.Field == c.Field);
                if (openConflict is null)
                {
                    try { openConflict = FederatedReader?.WorkDatabase?.GetOpenConflicts()
                                       .FirstOrDefault(x => x.RecordId == c.RecordId && x.Field == c.Field); }
                    catch { /* best-effort */ }
                }
                if (openConflict != null) result.ShowConflictAction = true;
            }

            // Call info has to be collected before billing, because the charged cost is summed
            // from result.AiCalls.
            CollectAiCallInfo(result, sessionId);
            // ★ 仅当 AI 实际被调用时才扣费记账。
            if (aiPlannerSucceeded || result.AiCalls.Count > 0)
            {
                try
                {
                    // For example, calls costing 0.012 and 0.020 charge 0.032.
                    double totalCost = result.AiCalls.Sum(c => c.CostCny);
                    _billing.Charge(
                        _billing.DefaultSubject,
                        featureCode: "archive_query_ai",
                        referenceId: $"archive_query_ai:{sessionId}",
                        reason: $"问我的档案:{Truncate(query, 40)}",
                        actualAiCostCny: totalCost,
                        taskId: sessionId);
                    ReportStudioUsage("archive_query_ai", $"archive_query_ai:{sessionId}", ai, sessionId, true);
                }
                catch (Exception ex)
                {
                    // A billing failure is only logged, and the composed answer is still returned.
                    _log.Warn($"问答扣费失败(不阻断业务)error={ex.Message}");
                }
            }
            return result;
        }
    }
}
