/*
 * Answers archive questions from the personal database, adding an optional work database when
 * FederatedReader exposes one. Structured queries run through LocalQueryExecutor. Wide recall
 * builds a RetrievalInput in which every record and file is tagged "personal" or "work", and each
 * record's evidence is read from the store of its tag. BuildCatalogSupplement adds recall hits
 * that the executor's rows do not already contain. ClassifyAskRoute picks a route,
 * TryAnswerFromFileIntelligence answers progress, image, portrait and document-kind questions from
 * file intelligence, and AppendUnprocessedDisclosure adds a caveat to not-found answers. A
 * work-store exception is caught and the answer falls back to the personal data.
 */
using System.Net.Http;
using System.Text.RegularExpressions;
using Lanvetec.Core.AI;
using Lanvetec.Core.Configuration;
using Lanvetec.Core.Models;
using Lanvetec.Core.Services;
using Lanvetec.Infrastructure.Archive;
using Lanvetec.Infrastructure.Logging;

namespace Lanvetec.Infrastructure.Services;

/// <summary> 档案核心服务。</summary>
public sealed partial class ArchiveService : IArchiveService
{
    /// <summary>
    /// 结构化查询执行:FederatedReader 可用时把 work 域记录、职场身份、work 文件认知纳入联合执行;
    /// 不可用或读取失败时等价于单库 LocalQueryExecutor.Execute。
    /// </summary>
    private QueryResult RunExecutorFederated(QueryPlan plan, List<ArchiveRecord> personalConfirmed)
    {
        // The reader is read once, so the availability check and the three merged reads all use
        // the same instance.
        var r = FederatedReader;
        // Comparing with true makes a null reader count as unavailable.
        if (r?.WorkAvailable == true)
        {
            try
            {
                // In this branch personalConfirmed is ignored: the executor gets the reader's
                // merged records, identities and files, each with a label.
                var (work, labelW) = r.RecordsMerged();
                var (ident, labelI) = r.IdentityMerged();
                var (intel, labelF) = r.FilesMerged(false);
                return LocalQueryExecutor.Execute(plan, work, ident, intel, labelW, labelI, labelF);
            }
            catch (Exception ex) { _log.Warn("职场档案读取失败（本次仅用个人档案回答）: " + ex.Message); }
        }
        // Reached when the reader is null, work is unavailable, or any of the three merged reads
        // threw.
        return LocalQueryExecutor.Execute(plan, personalConfirmed, _db.GetIdentity(), _db.GetFiles(false));
    }

    /// <summary>
    /// 联合已确认记录与已确认身份:个人 ∪ 职场旁路;旁路不可用时仅用个人库。
    /// </summary>
    private (List<ArchiveRecord> recs, List<UserIdentity> ident) FederatedEvidence()
    {
        var recs = _db.GetRecords(status: RecordStatus.Confirmed);
        // Only identities whose status string is exactly "confirmed" count as evidence.
        var ident = _db.GetIdentity().Where(x => x.VerificationStatus == "confirmed").ToList();
        try
        {
            var wdb = FederatedReader?.WorkDatabase;
            if (wdb != null)
            {
                // Nothing is deduplicated. If the work identity read below throws after this line,
                // recs keeps the work records while ident stays personal-only.
                recs = recs.Concat(wdb.GetRecords(status: RecordStatus.Confirmed)).ToList();
                ident = ident.Concat(wdb.GetIdentity().Where(x => x.VerificationStatus == "confirmed")).ToList();
            }
        }
        catch { /* 旁路失败静默,沿用个人证据 */ }
        return (recs, ident);
    }

    /// <summary>
    /// 宽召回:联合个人库与职场旁路的记录、文件认知一并召回。
    /// </summary>
    private ArchiveRetrievalService.Outcome RunRetrievalRecall(string query) =>
        new ArchiveRetrievalService().Recall(query, BuildRetrievalInput());

    private OwnerIdentity BuildOwnerIdentity()
    {
        // Uses the same confirmed-identity union as FederatedEvidence. The result becomes the
        // Owner that recall uses to attach relation notes.
        var idn = _db.GetIdentity().Where(x => x.VerificationStatus == "confirmed").ToList();
        try
        {
            var wdb = FederatedReader?.WorkDatabase;
            if (wdb != null) idn = idn.Concat(wdb.GetIdentity().Where(x => x.VerificationStatus == "confirmed")).ToList();
        }
        catch { /* 旁路失败静默，沿用个人身份 */ }
        return OwnerIdentity.From(idn);
    }

    /// <summary>
    /// 补充候选：执行器给出精准结果后，把召回层中「未进入精准结果」的记录，以及召回的文件、
    /// 摘录与关系说明带入主问答上下文；全部为空时返回 null。
    /// </summary>
    private QueryCatalogSupplement? BuildCatalogSupplement(QueryResult exec, ArchiveRetrievalService.Outcome outcome)
    {
        // This text travels with every supplement. It tells the answer layer to treat these items
        // only as possibly related.
        const string reason = "已把问题同时当作文档/经历类开放问题，复查了个人档案 + 职场档案 + 资料文件认知；"
            + "以下为精确结果之外的补充候选（只能按「可能相关」表述；「报名/参赛登记」类材料不等于已完成比赛或获奖）";
        var sup = new QueryCatalogSupplement { Reason = reason };

        // 档案记录候选（执行器精准行之外的召回层记录）
        if (exec.Rows.Count > 0)
        {
            // Record candidates are added only when the executor returned rows. Files, excerpts
            // and notes below are added either way.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // An executor row with a null Domain is keyed as personal. For example, row "r1" gives
            // "personal|r1", so a personal recall hit for r1 is skipped, while "work|r1" is still
            // added.
            foreach (var r in exec.Rows) seen.Add((r.Domain ?? "personal") + "|" + r.RecordId);
            foreach (var c in outcome.Records)
            {
                if (seen.Contains(c.Domain + "|" + c.Record.RecordId)) continue;
                // The row is built the same way as executor rows, then given the recall domain and
                // the owner relation note.
                var row = LocalQueryExecutor.BuildRow(c.Record);
                row.Domain = c.Domain;
                if (!string.IsNullOrEmpty(c.OwnerRelationNote)) row.RelationNote = c.OwnerRelationNote;
                sup.Rows.Add(row);
            }
        }
        // 资料文件候选
        foreach (var f in outcome.Files)
        {
            // When a file has no summary, it falls back to its search text. For example, 250
            // characters become the first 100 plus "…". Empty text becomes a null Summary.
            var summary = f.Summary;
            if (string.IsNullOrWhiteSpace(summary))
            {
                var st = f.Intelligence?.SearchText ?? "";
                summary = st.Length > 100 ? st.Substring(0, 100) + "…" : st;
            }
            sup.Files.Add(new QueryFallbackFile
            {
                FileName = f.File.Filename,
                RelativePath = f.File.RelativePath,
                Domain = f.Domain,
                Summary = string.IsNullOrWhiteSpace(summary) ? null : summary,
                MissingSource = f.MissingSource,
                RelationNote = string.IsNullOrEmpty(f.OwnerRelationNote) ? null : f.OwnerRelationNote
            });
        }
        // 摘录（最多前 6 条）
        foreach (var excerpt in outcome.Excerpts.Take(6)) sup.Excerpts.Add(excerpt);
        // Relation notes are copied in full, unlike excerpts, which are capped at six.
        foreach (var n in outcome.RelationNotes) sup.RelationNotes.Add(n);

        // Null means nothing at all was added, so callers can skip the supplement entirely.
        return (sup.Rows.Count == 0 && sup.Files.Count == 0 && sup.Excerpts.Count == 0 && sup.RelationNotes.Count == 0) ? null : sup;
    }

    /// <summary>联合个人库 + 职场旁路的召回输入:记录与文件认知逐条带域,
    /// 证据按记录真实所属域取。</summary>
    private ArchiveRetrievalService.RetrievalInput BuildRetrievalInput()
    {
        // Each entry carries its domain tag, which later selects where evidence is read.
        var records = new List<(ArchiveRecord, string)>();
        var files = new List<(ArchiveFile, FileIntelligence?, string)>();
        foreach (var r in _db.GetRecords(status: RecordStatus.Confirmed))
            records.Add((r, "personal"));
        // Deleted files are read too, but kept only if they still have intelligence. Excluded and
        // missing files are always dropped.
        foreach (var f in _db.GetFiles(includeDeleted: true))
        {
            if (f.Status is FileStatus.Excluded or FileStatus.Missing) continue;
            var intel = _db.GetFileIntelligence(f.FileId);
            if (f.Deleted && intel == null) continue;
            files.Add((f, intel, "personal"));
        }
        try
        {
            var wdb = FederatedReader?.WorkDatabase;
            if (wdb != null)
            {
                // Work entries mirror the personal rules. If an exception is thrown midway,
                // entries already added stay in the lists.
                foreach (var r in wdb.GetRecords(status: RecordStatus.Confirmed))
                    records.Add((r, "work"));
                foreach (var f in wdb.GetFiles(includeDeleted: true))
                {
                    if (f.Status is FileStatus.Excluded or FileStatus.Missing) continue;
                    var intel = wdb.GetFileIntelligence(f.FileId);
                    if (f.Deleted && intel == null) continue;
                    files.Add((f, intel, "work"));
                }
            }
        }
        catch (Exception ex) { _log.Warn("宽召回读取职场档案失败（本次仅用个人档案）: " + ex.Message); }
        // Owner is built by a separate call, which reads the identity tables again.
        return new ArchiveRetrievalService.RetrievalInput
        {
            Records = records,
            Files = files,
            Owner = BuildOwnerIdentity(),
            // 证据与记录域一致:记录来自哪个库,取哪个库的证据。
            EvidenceOf = (rec, d) =>
            {
                // Any domain other than "work" is looked up in the personal database. The work
                // database is read at call time, and if it is gone, the record gets no evidence.
                if (d != "work") return _db.GetRecordEvidence(rec.RecordId);
                var wdb = FederatedReader?.WorkDatabase;
                if (wdb != null) return wdb.GetRecordEvidence(rec.RecordId);
                return Array.Empty<RecordEvidence>();
            }
        };
    }

    /// <summary>判断问题应走哪条问答路线。</summary>
    public AskRouteKind ClassifyAskRoute(string query)
    {
        // Checks run in order and the first match wins. Normalized queries shorter than two
        // characters go straight to General.
        var q = AppConfig.Normalize(query);
        if (q.Length < 2) return AskRouteKind.General;
        if (AskIntentClassifier.IsLocalImageInventory(q)) return AskRouteKind.LocalImageInventory;
        if (IsIntelligenceStatusQuery(q)) return AskRouteKind.IntelligenceStatus;
        if (IsPortraitQuery(q)) return AskRouteKind.Portrait;
        if (WouldAnswerKindFileQuery(q)) return AskRouteKind.FileKind;
        // A work-family match routes to Structured unless the router would answer it as a
        // non-identity query. In that case the general WouldAnswer check below still decides.
        if (SimpleQueryRouter.MatchedWorkFamilies(q).Count > 0 && !SimpleQueryRouter.WouldAnswerNonIdentity(q))
            return AskRouteKind.Structured;
        if (SimpleQueryRouter.WouldAnswer(q)) return AskRouteKind.Structured;
        if (OwnerSelfQuestion.Matches(q)) return AskRouteKind.Structured;
        return AskRouteKind.General;
    }

    /// <summary>回答为「没找到」且仍有文件未完成理解时,补一句不能完全确认的说明。</summary>
    private string AppendUnprocessedDisclosure(string answer, QueryResult execResult, string query)
    {
        // Item2 counts files still being processed and Item3 counts failures, across the merged
        // stores.
        var stats = GetIntelligenceStatsMerged();
        if (stats.Item2 + stats.Item3 == 0) return answer;
        // The caveat is added only to answers with a not-found phrase that do not already carry a
        // disclosure, which avoids adding it twice.
        if (!Regex.IsMatch(answer, "没有|未找到|找不到|不存在|暂无|无相关")
            || answer.Contains("尚未完成理解")
            || answer.Contains("不能完全确认"))
            return answer;
        // For example, three pending and zero failed gives the single part "3 个文件正在理解".
        var pending = stats.Item2 > 0 ? $"{stats.Item2} 个文件正在理解" : "";
        var failed = stats.Item3 > 0 ? $"{stats.Item3} 个文件理解失败" : "";
        var parts = new[] { pending, failed }.Where(s => s.Length > 0).ToList();
        if (parts.Count == 0) return answer;
        return answer + "\n\n目前已经理解的档案中没有找到。还有 " + string.Join(",", parts) + ",因此暂时不能完全确认。";
    }

    /// <summary>
    /// 直接用文件认知回答:理解进度、图片清单、本人照片、按证件/文书类别找文件。
    /// 未能回答时 handled 为 false 并返回空串。
    /// </summary>
    private string TryAnswerFromFileIntelligence(string query, out bool handled, List<AskSource> sources)
    {
        // handled stays false unless a branch produces an answer. An empty return then means "not
        // answered here".
        handled = false;
        var q = AppConfig.Normalize(query);
        if (q.Length < 2) return "";

        // Unlike the recall path, this method reads only the personal database.
        var allIntel = _db.GetAllFileIntelligence();
        var files = _db.GetFiles(false).ToDictionary(f => f.FileId);
        // Partial understanding counts as understood for portrait and kind lookups.
        var understood = allIntel
            .Where(fi => fi.ProcessingStatus is IntelligenceStatus.UNDERSTOOD or IntelligenceStatus.Partial)
            .ToList();
        // Item1 plus Item4 are reported as completed, Item2 as pending, Item3 as failed and Item5
        // as unsupported.
        var stats = _db.GetIntelligenceStats();

        // 理解进度
        if (IsIntelligenceStatusQuery(q))
        {
            handled = true;
            // For example, stats (10, 0, 0, 2, 0) give "共 12 个".
            if (stats.Item2 + stats.Item3 + stats.Item5 == 0)
                return $"档案中的文件都已完成理解(共 {stats.Item1 + stats.Item4} 个)。";
            var parts = new List<string>();
            if (stats.Item2 > 0) parts.Add($"{stats.Item2} 个正在理解/等待理解");
            if (stats.Item3 > 0) parts.Add($"{stats.Item3} 个理解失败");
            if (stats.Item5 > 0) parts.Add($"{stats.Item5} 个暂不支持");
            return $"档案中还有 {string.Join(",", parts)}的文件。已完成理解 {stats.Item1 + stats.Item4} 个。";
        }

        // 图片清单
        if (AskIntentClassifier.IsLocalImageInventory(q))
        {
            // Images are sorted by FileId so the first-20 listing is stable between calls.
            var images = files.Values
                .Where(f => !f.Deleted && f.Status != FileStatus.Missing && IsImageFile(f))
                .OrderBy(f => f.FileId)
                .ToList();
            handled = true;
            if (images.Count == 0)
            {
                var pendingNote = stats.Item2 + stats.Item3 > 0 ? $"\n\n还有 {stats.Item2 + stats.Item3} 个文件尚未完成理解。" : "";
                return "档案里没有找到图片文件。把照片/截图/证件图片放进档案目录后，我会自动整理。" + pendingNote;
            }
            var lines = images.Take(20).Select(f => $"• {f.Filename}({f.RelativePath})").ToList();
            // Only images present on disk become sources, but every listed line is shown
            // regardless.
            foreach (var f in images.Take(20))
            {
                var full = GetFullPath(f);
                if (File.Exists(full))
                    sources.Add(new AskSource { FileName = f.Filename, FullPath = full, Note = "图片文件" });
            }
            // The count is the total number of images, while the list shows at most 20.
            return $"档案里找到 {images.Count} 个图片文件:\n" + string.Join("\n", lines);
        }

        // 本人照片
        if (IsPortraitQuery(q))
        {
            // Both flags must be true, and a null flag counts as false.
            var portraits = understood
                .Where(fi => fi.IsPortrait.GetValueOrDefault() && fi.PhotoLibraryEligibility.GetValueOrDefault())
                .ToList();
            // Assets of kind "card" are excluded from the photo answers.
            var photos = _db.GetProfileAssets("profile_photo").Where(p => p.PhotoKind != "card").ToList();
            var confirmed = photos.Where(p => p.Confirmed).ToList();
            var unconfirmed = photos.Where(p => !p.Confirmed).ToList();

            // Every combination returns inside this block. The order of preference is confirmed
            // photos, then unconfirmed photos, then intelligence portraits.
            if (portraits.Count == 0 && confirmed.Count == 0 && unconfirmed.Count == 0)
            {
                handled = true;
                var pendingNote = stats.Item2 + stats.Item3 > 0
                    ? $"\n\n还有 {stats.Item2 + stats.Item3} 个文件尚未完成理解,因此暂时不能完全确认。"
                    : "";
                return "目前已经理解的档案中没有找到人像照片。" + pendingNote;
            }
            if (confirmed.Count > 0)
            {
                handled = true;
                var lines = confirmed
                    .Select(p => $"• {Path.GetFileName(p.Path)}({(p.PhotoKind == "id_photo" ? "证件照" : "人像照片")},已确认是你本人)")
                    .ToList();
                // Counting questions also list intelligence portraits as pending. The output is
                // cut to 10 lines, so confirmed photos come first.
                if (q.Contains("有哪些") || q.Contains("几张") || q.Contains("多少") || q.Contains("哪些"))
                {
                    lines.AddRange(portraits
                        .Where(fi => files.ContainsKey(fi.FileId))
                        .Select(fi => "• " + files[fi.FileId].Filename + "(人像照片,待确认是否本人)"));
                }
                // Only confirmed photos that exist on disk are attached as sources.
                foreach (var p in confirmed.Take(10))
                {
                    if (File.Exists(p.Path))
                        sources.Add(new AskSource { FileName = Path.GetFileName(p.Path), FullPath = p.Path, Note = "我的照片" });
                }
                return $"有。档案里有 {confirmed.Count} 张已确认是你本人的照片:\n" + string.Join("\n", lines.Take(10));
            }
            if (unconfirmed.Count > 0)
            {
                handled = true;
                return $"发现 {unconfirmed.Count} 张人物照片,但还没有确认照片中的人是否是你。\n"
                    + string.Join("\n", unconfirmed.Select(p => "• " + Path.GetFileName(p.Path)).Take(10))
                    + "\n\n请到「我的档案 → 我的照片」确认。";
            }
            if (portraits.Count > 0)
            {
                handled = true;
                return $"发现 {portraits.Count} 张单人人像照片,但还没有确认照片中的人是否是你。\n"
                    + string.Join("\n", portraits
                        .Where(fi => files.ContainsKey(fi.FileId))
                        .Select(fi => "• " + files[fi.FileId].Filename)
                        .Take(10))
                    + "\n\n请到「我的档案 → 我的照片」确认。";
            }
        }

        // 按证件/文书类别找文件
        var (kind, hits) = FindKindHits(q, understood, files);
        var asksWhere = q.Contains("在哪") || q.Contains("哪里") || q.Contains("在哪儿") || q.Contains("什么文件") || q.Contains("哪个文件");
        var asksCount = q.Contains("有哪些") || q.Contains("几个") || q.Contains("多少") || q.Contains("哪些");
        if (kind != null && hits.Count > 0)
        {
            // The kind lookup answers only when the query asks where, how many, or contains "有" or
            // "找".
            if (asksWhere || asksCount || q.Contains("有") || q.Contains("找"))
            {
                handled = true;
                // Two short kind keys are expanded into readable labels. Other kinds are shown as
                // they are.
                var label = kind switch
                {
                    "社保" => "社保卡",
                    "录取" => "录取通知书",
                    _ => kind
                };
                var lines = hits.Take(10)
                    .Select(h => $"• {h.Item2?.Filename ?? "(文件已不在目录)"}({h.Item2?.RelativePath})")
                    .ToList();
                // The counting wording uses the total hits, while the list is capped at 10.
                var head = asksCount ? $"档案里找到 {hits.Count} 份{label}相关文件:" : "找到了。" + label + "相关文件在:";
                foreach (var h in hits.Take(10))
                {
                    if (h.Item2 == null) continue;
                    var full = GetFullPath(h.Item2);
                    if (File.Exists(full))
                    {
                        sources.Add(new AskSource
                        {
                            FileName = h.Item2.Filename,
                            FullPath = full,
                            Note = FileIntelligenceService.DocumentKindLabel(h.Item1.DocumentKind ?? "other")
                        });
                    }
                }
                return head + "\n" + string.Join("\n", lines);
            }
        }
        // Returns an empty string, with handled false, when no branch answered.
        return "";
    }
}
