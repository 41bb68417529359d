/*
 * Ranks archive records and files against a free-text question, and separately pulls one labeled
 * field value out of record attributes, evidence text and file content. Recall analyzes the query
 * once into direct terms, soft terms and unknown anchors. It then scores every record and file
 * haystack, keeps those at MinScore or above, filters them by the anchors, sorts, deduplicates and
 * truncates them, and finally annotates owner relations and builds excerpt lines for the
 * survivors. TryFieldFallback reuses the same stop-word stripping and gram extraction to turn a
 * field label into tokens, collects candidate values with a strength, and returns up to three
 * distinct values. The static tables are shared read-only state; per-call data arrives only
 * through RetrievalInput, whose EvidenceOf delegate is invoked again by each later stage.
 */
using System.Text;
using Lanvetec.Core.Configuration;
using Lanvetec.Core.Models;

namespace Lanvetec.Infrastructure.Archive;

public sealed class ArchiveRetrievalService
{
    /// <summary>
    /// Each entry is replaced by a space in StripStopWords, working longest first, so the text that
    /// remains splits into runs. Array order does not matter because the entries are sorted by
    /// length before use. Punctuation is listed here so that it acts as a run separator.
    /// </summary>
    private static readonly string[] StopWords =
    [
        
        "有没有","参加过","报名过","参加过什么","我想问","我想要","有没有我","是什么","什么的","哪些","哪一些","哪个","什么","怎么","如何","关于","相关","我的","我","你","请问","帮我","找找","找一下","看看","一下","一些","这些","那些","这个","那个","记得","好像","大概","印象","曾经","之前","以前","时候","之类","东西","一个","有个","是不是","记录","资料","材料","信息","情况","证明","文件","内容","参加","过没","有没有","有吗","是否","还有","多少","几个","哪些","吗","呢","吧","啊","了","过","的","地","得","有","是","在","把","被","和","与","及","或","给","对","从","到","都","也","还","就","会","能","可以","应该","请","麻烦","问","想","要","这","那","我有没有","？","?","！","!","。","，",",","、","：",":","；",";","（","）","(",")","《","》","\"","'","“","”",
    ];

    /// <summary>
    /// Compared ordinally. ExtractGrams never emits these as 2–4 character grams, nor as the
    /// whole-run term, so they never become direct terms or field tokens. They do not affect
    /// unknown-anchor detection, which uses KnownVocab instead.
    /// </summary>
    private static readonly HashSet<string> NoiseGrams = new(
        new[] { "习记", "赛签", "名表", "大赛签", "赛签名", "大赛签名", "赛签名表", "微软实", "软实习",
                "没有", "什么", "哪些", "记录", "资料", "材料", "信息" }, StringComparer.Ordinal);

    /// <summary>
    /// A family fires when any of its Trigger words appears anywhere in the raw query, checked
    /// before stop-word removal. Its Boost words that are not already direct terms then become soft
    /// terms. Triggers and boosts also feed KnownVocab, so they are never treated as unknown
    /// anchors.
    /// </summary>
    private static readonly (string Id, string[] Trigger, string[] Boost)[] Families =
    [
        ("internship_work", ["实习", "实践", "工作", "职场", "兼职", "任职"],
            ["实习", "实践", "工作", "兼职", "职位", "岗位", "部门", "任职", "项目", "职责", "单位", "职场", "实习生"]),
        ("competition", ["比赛", "竞赛", "大赛", "赛事", "参赛", "报名", "获奖", "奖", "荣誉"],
            ["比赛", "竞赛", "大赛", "赛事", "参赛", "报名", "获奖", "奖", "奖项", "荣誉", "选手", "团队", "队伍"]),
        ("education", ["学校", "大学", "学历", "教育", "就读", "毕业", "学籍", "高考", "中考", "预科"],
            ["学校", "大学", "学历", "教育", "就读", "毕业", "学籍", "学院", "专业", "预科"]),
        ("qualification", ["证书", "资格", "执照", "证件"],
            ["证书", "资格", "执照", "证件"]),
        ("organization", ["公司", "单位", "企业", "组织", "机构"],
            ["公司", "单位", "企业", "组织", "机构"])
    ];

    /// <summary>
    /// When the concept string occurs in the raw query, each alias that is not already a direct or
    /// soft term is added as a soft term. Both the concept and its aliases are also part of
    /// KnownVocab.
    /// </summary>
    private static readonly (string Concept, string[] Aliases)[] ConceptExpansions =
    [
        ("大创", ["创新创业", "创新", "创业", "竞赛", "比赛", "大赛", "报名", "项目", "训练计划", "大学生"]),
    ];

    /// <summary>
    /// Built once on first access and reused across calls. SplitUnknownChunks cuts every word in
    /// this set out of a query run, and whatever remains becomes an unknown anchor that candidates
    /// must match. Adding a word here therefore stops it from acting as an anchor filter.
    /// </summary>
    private static readonly Lazy<HashSet<string>> KnownVocab = new(() =>
    {
        var set = new HashSet<string>(StringComparer.Ordinal);
        foreach (var f in Families)
        {
            foreach (var t in f.Trigger) set.Add(t);
            foreach (var b in f.Boost) set.Add(b);
        }
        foreach (var (concept, aliases) in ConceptExpansions)
        {
            set.Add(concept);
            foreach (var a in aliases) set.Add(a);
        }
        // Known words that belong to no family or expansion; listing them only keeps them from
        // becoming unknown anchors.
        foreach (var extra in new[] { "计算机", "软件", "应用", "华北", "五省", "省市", "自治区", "港澳台",
                                      "大学生", "报名表", "签名", "手写", "公章" })
            set.Add(extra);
        return set;
    });

    /// <summary>
    /// A leftover chunk made up only of these characters is discarded by SplitUnknownChunks, so
    /// function-word residue never turns into an anchor.
    /// </summary>
    private static readonly HashSet<char> FillerChars = new("是的不了个一有过在我你他她它这那就也都会能要想问请吗呢吧啊把被给对从到和与及或些没很太真更最还又再个");

    /// <summary>
    /// Applied only after sorting and deduplication, so duplicate entries do not use up these
    /// slots.
    /// </summary>
    private const int MaxRecordCandidates = 8;
    private const int MaxFileCandidates = 6;
    /// <summary>
    /// A single 2-character direct-term hit scores 2 and passes. A lone soft hit outside the title
    /// scores 1 and fails, but the same soft hit inside the title scores 2 and passes.
    /// </summary>
    private const int MinScore = 2;
    
    /// <summary>
    /// The order of the stages matters. Anchor filtering runs on the scored set. Sorting precedes
    /// deduplication so that each dedupe keeps the higher-ranked copy. Truncation follows
    /// deduplication. Owner annotation and excerpt building then see only the final candidates.
    /// </summary>
    public ArchiveRetrievalService.Outcome Recall(string query, ArchiveRetrievalService.RetrievalInput input)
    {
        var result = new ArchiveRetrievalService.Outcome();
        // A blank query returns an Outcome with no Notes at all, unlike the empty-result path at
        // the end, which adds a note.
        if (string.IsNullOrWhiteSpace(query)) return result;
        var analysis = ArchiveRetrievalService.QueryAnalysis.Analyze(query);

        foreach (var (rec, domain) in input.Records)
        {
            var hay = ArchiveRetrievalService.BuildRecordHaystack(rec);
            // The title is part of the haystack and is also passed as titleHay, so a term found in
            // the title earns its base points plus a title bonus.
            var (score, terms) = ArchiveRetrievalService.Score(hay, analysis, rec.Title);
            if (score >= MinScore && terms.Count > 0)
            {
                var candidate = new ArchiveRetrievalService.RecordCandidate { Record = rec, Domain = domain, Score = score };
                candidate.MatchedTerms.AddRange(terms);
                result.Records.Add(candidate);
            }
        }

        foreach (var (file, intel, domain) in input.Files)
        {
            var hay = ArchiveRetrievalService.BuildFileHaystack(file, intel);
            var (score, terms) = ArchiveRetrievalService.Score(hay, analysis, file.Filename);
            if (score >= MinScore && terms.Count > 0)
            {
                // MissingSource mirrors the file's Deleted flag. Summary is the trimmed short
                // summary, or empty when there is no intelligence.
                var candidate = new ArchiveRetrievalService.FileCandidate
                {
                    File = file,
                    Intelligence = intel,
                    Domain = domain,
                    Score = score,
                    MissingSource = file.Deleted,
                    Summary = (intel?.ShortSummary ?? "").Trim()
                };
                candidate.MatchedTerms.AddRange(terms);
                result.Files.Add(candidate);
            }
        }

        // Unknown anchors are query chunks outside the known vocabulary, for example a specific
        // project name. If no candidate matches any anchor, everything is dropped, even candidates
        // that scored on generic family words. Otherwise only candidates matching at least one
        // anchor survive.
        if (analysis.UnknownAnchors.Count > 0)
        {
            // The haystacks are rebuilt here from the candidate's record or file instead of being
            // kept from scoring; the result is the same text.
            bool anyMatch =
                analysis.UnknownAnchors.Any(a =>
                    result.Records.Any(c => ArchiveRetrievalService.AnchorMatches(a, ArchiveRetrievalService.BuildRecordHaystack(c.Record))) ||
                    result.Files.Any(c => ArchiveRetrievalService.AnchorMatches(a, ArchiveRetrievalService.BuildFileHaystack(c.File, c.Intelligence))));

            if (!anyMatch)
            {
                result.Records.Clear();
                result.Files.Clear();
                // Because Notes becomes non-empty here, the generic no-candidate note at the end
                // is not added as well.
                result.Notes.Add($"已对档案记录、资料文件与证据进行检索：没有找到与「{string.Join("、", analysis.UnknownAnchors)}」相关的内容。");
            }
            else
            {
                result.Records.RemoveAll(c => !analysis.UnknownAnchors.Any(a => ArchiveRetrievalService.AnchorMatches(a, ArchiveRetrievalService.BuildRecordHaystack(c.Record))));
                result.Files.RemoveAll(c => !analysis.UnknownAnchors.Any(a =>
                        ArchiveRetrievalService.AnchorMatches(a, ArchiveRetrievalService.BuildFileHaystack(c.File, c.Intelligence))));
            }
        }

        // Order is score descending, then domain ordinal ascending ("personal" sorts before
        // "work"), then id ascending. This makes deduplication and truncation deterministic across
        // calls.
        result.Records.Sort((a, b) => b.Score != a.Score ? b.Score - a.Score
            : a.Domain != b.Domain ? string.CompareOrdinal(a.Domain, b.Domain)
            : a.Record.RecordId.CompareTo(b.Record.RecordId));
        result.Files.Sort((a, b) => b.Score != a.Score ? b.Score - a.Score
            : a.Domain != b.Domain ? string.CompareOrdinal(a.Domain, b.Domain)
            : a.File.FileId.CompareTo(b.File.FileId));

        // The list is already sorted at this point, so the first candidate seen for each SHA is
        // the higher-ranked one.
        DedupeFilesBySha(result.Files);
        DedupeRecordsByTitleAndSource(result.Records, input);

        if (result.Records.Count > MaxRecordCandidates) result.Records.RemoveRange(MaxRecordCandidates, result.Records.Count - MaxRecordCandidates);
        if (result.Files.Count > MaxFileCandidates) result.Files.RemoveRange(MaxFileCandidates, result.Files.Count - MaxFileCandidates);

        // Only candidates that survived truncation are annotated, so EvidenceOf runs for at most
        // eight records here.
        AnnotateOwnerRelations(result, input);

        BuildExcerpts(result, input);

        // This note is added only when nothing was found and no anchor note already explains why.
        if (!result.HasCandidates && result.Notes.Count == 0)
            result.Notes.Add("已对档案记录、资料文件与证据进行检索：没有找到相关候选。");
        return result;
    }
    
    /// <summary>
    /// The SHA key is compared case-insensitively, and candidates without a SHA are all kept. For
    /// each SHA the first (highest-ranked) candidate is kept, unless it is deleted and a later one
    /// is not, in which case the later one replaces it. Once a non-deleted copy is held, further
    /// copies are skipped.
    /// </summary>
    private static void DedupeFilesBySha(List<ArchiveRetrievalService.FileCandidate> files)
    {
        var seen = new Dictionary<string, ArchiveRetrievalService.FileCandidate>(StringComparer.OrdinalIgnoreCase);
        var kept = new List<ArchiveRetrievalService.FileCandidate>();
        foreach (var c in files)
        {
            var key = c.File.Sha256 ?? "";
            if (key.Length == 0) { kept.Add(c); continue; }
            if (seen.TryGetValue(key, out var prior))
            {
                // prefer the non-deleted row
                if (prior.MissingSource && !c.MissingSource)
                {
                    // The replacement is appended rather than put in the prior's slot. For
                    // example, [A deleted sha X, B, C active sha X] becomes [B, C], so C now ranks
                    // below B.
                    kept.Remove(prior);
                    kept.Add(c);
                    seen[key] = c;
                }
                // else keep prior, skip c
            }
            else
            {
                seen[key] = c;
                kept.Add(c);
            }
        }
        files.Clear();
        files.AddRange(kept);
    }
    
    /// <summary>
    /// Two record candidates count as duplicates when their first evidence file with a known SHA
    /// has the same SHA and their normalized titles are equal. One representative is kept per
    /// group. The method returns early when there are fewer than two records or when no input file
    /// has a SHA, since no group could form.
    /// </summary>
    private static void DedupeRecordsByTitleAndSource(List<ArchiveRetrievalService.RecordCandidate> records, ArchiveRetrievalService.RetrievalInput input)
    {
        if (records.Count < 2) return;
        if (input.Files.Count == 0) return;

        // The key includes the domain so that equal FileIds from different domains are not
        // conflated.
        var shaByFileKey = new Dictionary<(long FileId, string Domain), string>();
        foreach (var (f, _, d) in input.Files)
        {
            if (!string.IsNullOrEmpty(f.Sha256)) shaByFileKey[(f.FileId, d)] = f.Sha256;
        }
        if (shaByFileKey.Count == 0) return;

        var info = new Dictionary<ArchiveRetrievalService.RecordCandidate, (string Sha, bool AllMissing, bool HasAny)>();
        foreach (var cand in records)
        {
            // allMissing starts true, so a record with no evidence ends up HasAny=false and
            // AllMissing=true and is never preferred as representative.
            var sha = ""; bool hasAny = false, allMissing = true;
            try
            {
                // If EvidenceOf throws, the values gathered so far stand. A record that got no SHA
                // is kept unchanged by the grouping below.
                foreach (var ev in input.EvidenceOf(cand.Record, cand.Domain))
                {
                    hasAny = true;
                    if (!ev.SourceMissing) allMissing = false;
                    // Only the first evidence row whose FileId maps to a SHA decides the record's
                    // key; later rows cannot change it.
                    if (sha.Length == 0 && ev.FileId > 0 &&
                        shaByFileKey.TryGetValue((ev.FileId, cand.Domain), out var s)) sha = s;
                }
            }
            catch { }
            info[cand] = (sha, allMissing, hasAny);
        }

        // SHA+title key: each group keeps only one representative (active evidence preferred).
        var groups = new Dictionary<string, List<ArchiveRetrievalService.RecordCandidate>>(StringComparer.Ordinal);
        foreach (var cand in records)
        {
            var (sha, _, _) = info[cand];
            if (sha.Length == 0) continue;
            var key = sha + "|" + ArchiveRetrievalService.NormalizeTitle(cand.Record.Title);
            if (!groups.TryGetValue(key, out var list)) groups[key] = list = new List<ArchiveRetrievalService.RecordCandidate>();
            list.Add(cand);
        }

        var kept = new List<ArchiveRetrievalService.RecordCandidate>();
        // Iterating the sorted list again keeps the survivors in rank order.
        foreach (var cand in records)
        {
            var (sha, _, _) = info[cand];
            if (sha.Length == 0) { kept.Add(cand); continue; }
            var key = sha + "|" + ArchiveRetrievalService.NormalizeTitle(cand.Record.Title);
            var members = groups[key];
            if (members.Count <= 1) { kept.Add(cand); continue; }
            // For example, if two records share a title and SHA, and the higher-ranked one has all
            // its evidence missing while the other has active evidence, the second is kept and the
            // first is dropped. When no member has active evidence, the highest-ranked member is
            // kept.
            var representative = members.FirstOrDefault(m => info[m].Item3 && !info[m].Item2) // hasAny, !allMissing
                               ?? members[0];
            if (ReferenceEquals(representative, cand)) kept.Add(cand);
            // else: dropped
        }
        records.Clear();
        records.AddRange(kept);
    }
    
    /// <summary>
    /// Does nothing unless the owner is known. Each record gets lines from its evidence text plus
    /// the intelligence text of the evidence's source file, matched by FileId and domain. Each file
    /// uses its own three intelligence texts. These lines go to OwnerRelationResolver. A
    /// "mentioned" result sets only the kind; any other kind also sets the note and adds a relation
    /// note that names its source.
    /// </summary>
    private void AnnotateOwnerRelations(ArchiveRetrievalService.Outcome outcome, ArchiveRetrievalService.RetrievalInput input)
    {
        var owner = input.Owner;
        if (owner is null || !owner.IsKnown) return;

        var sourceText = new Dictionary<(long FileId, string Domain), string>();
        foreach (var (f, intel, d) in input.Files)
        {
            if (intel is null) continue;
            // The three intelligence fields are joined with newlines, skipping blank ones; a file
            // whose fields are all blank gets no entry.
            var text = string.Join("\n", new[] { intel.SearchText, intel.DetailedSummary, intel.ImportantTextSummary }
                .Where(s => !string.IsNullOrWhiteSpace(s)));
            if (text.Length > 0) sourceText[(f.FileId, d)] = text;
        }

        foreach (var rec in outcome.Records)
        {
            var evLines = new List<string>();
            try
            {
                foreach (var ev in input.EvidenceOf(rec.Record, rec.Domain))
                {
                    evLines.Add(ev.EvidenceText);
                    if (ev.FileId > 0 && sourceText.TryGetValue((ev.FileId, rec.Domain), out var src)) evLines.Add(src);
                    // The count is checked after each evidence row adds one or two lines, so the
                    // list can end with 6 or 7 lines.
                    if (evLines.Count >= 6) break;
                }
            }
            catch { }

            var hit = OwnerRelationResolver.Resolve(evLines, owner);
            if (hit is null) continue;
            rec.OwnerRelationKind = hit.Kind;
            if (hit.Kind != "mentioned")
            {
                rec.OwnerRelationNote = hit.Note;
                outcome.RelationNotes.Add($"{hit.Note}（来源：{ArchiveRetrievalService.DomainLabel(rec.Domain)}《{rec.Record.Title}》）");
            }
        }

        foreach (var fc in outcome.Files)
        {
            var hit = OwnerRelationResolver.Resolve(new List<string> { fc.Intelligence?.SearchText, fc.Intelligence?.DetailedSummary, fc.Intelligence?.ImportantTextSummary }, owner);
            if (hit is null) continue;
            fc.OwnerRelationKind = hit.Kind;
            if (hit.Kind != "mentioned")
            {
                fc.OwnerRelationNote = hit.Note;
                outcome.RelationNotes.Add($"{hit.Note}（来源：{ArchiveRetrievalService.DomainLabel(fc.Domain)}《{fc.File.Filename}》）");
            }
        }

        var seen = new HashSet<string>(StringComparer.Ordinal);
        // HashSet.Add returns false for a repeat, so later duplicate notes are removed and the
        // first occurrence keeps its position.
        outcome.RelationNotes.RemoveAll(n => !seen.Add(n));
    }
    
    /// <summary>
    /// Any domain other than exactly "work", including unexpected values, gets the personal label.
    /// </summary>
    private static string DomainLabel(string domain) => domain == "work" ? "职场档案" : "个人档案";

    /// <summary>
    /// Removes ASCII and full-width spaces, both styles of parentheses and the enumeration comma;
    /// case and other punctuation are kept. For example, "A (B)" and "A（B）" both normalize to "AB".
    /// </summary>
    private static string NormalizeTitle(string? t) =>
        (t ?? "").Replace(" ", "").Replace("　", "").Replace("（", "").Replace("）", "")
                  .Replace("(", "").Replace(")", "").Replace("、", "");

    /// <summary>
    /// Total cap on excerpt lines. Records are processed first and can take up to 6 lines (3
    /// records × 2); files fill in after that.
    /// </summary>
    private const int MaxExcerpts = 8;
    private const int TopRecords = 3;
    private const int TopFiles = 3;

    /// <summary>
    /// Excerpts come from the top three records' evidence and then from the top three files'
    /// summary and content. Each line is flattened, clipped, and marked when its source file is
    /// missing.
    /// </summary>
    private void BuildExcerpts(ArchiveRetrievalService.Outcome outcome, ArchiveRetrievalService.RetrievalInput input)
    {
        foreach (var c in outcome.Records.Take(TopRecords))
        {
            if (outcome.Excerpts.Count >= MaxExcerpts) break;
            int taken = 0;
            try
            {
                foreach (var ev in input.EvidenceOf(c.Record, c.Domain))
                {
                    if (taken >= 2 || outcome.Excerpts.Count >= MaxExcerpts) break;
                    // Collapse newlines so the excerpt sits on one line.
                    var text = (ev.EvidenceText ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
                    if (text.Length == 0) continue;
                    // For example, a 200-character evidence text becomes its first 140 characters
                    // followed by "…", while text of 140 characters or less is kept whole.
                    var clipped = text.Length > RetrievalExcerptClip ? text[..RetrievalExcerptClip] + "…" : text;
                    var missing = ev.SourceMissing ? "（来源文件已移出档案目录）" : "";
                    outcome.Excerpts.Add($"【档案记录】{c.Record.Title}{missing}：{clipped}");
                    taken++;
                }
            }
            catch { /* excerpt extraction is best-effort */ }
        }

        // file candidates → intelligence summary + content snippet
        foreach (var fc in outcome.Files.Take(TopFiles))
        {
            // A return rather than a break, since nothing follows the file loop.
            if (outcome.Excerpts.Count >= MaxExcerpts) return;
            var missing = fc.MissingSource ? "（来源文件已移出档案目录，档案认知已保留）" : "";
            if (!string.IsNullOrWhiteSpace(fc.Summary))
                outcome.Excerpts.Add($"【资料】{fc.File.Filename}{missing}：{(fc.Summary.Length > RetrievalSummaryClip ? fc.Summary[..RetrievalSummaryClip] + "…" : fc.Summary)}");

            var content = (fc.Intelligence?.SearchText ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            if (content.Length > 0)
            {
                var clipped = content.Length > RetrievalContentClip ? content[..RetrievalContentClip] + "…" : content;
                outcome.Excerpts.Add($"【资料片段】{fc.File.Filename}{missing}：{clipped}");
            }
        }
    }

    /// <summary>
    /// Concatenates the title, the record-type label and every non-blank attribute value, each
    /// followed by a space, so that Score can do plain substring tests across all fields at once.
    /// </summary>
    private static string BuildRecordHaystack(ArchiveRecord rec)
    {
        var sb = new StringBuilder();
        sb.Append(rec.Title).Append(' ').Append(RecordLabels.RecordTypeLabel(rec.RecordType)).Append(' ');
        var attrs = rec.Attributes();
        foreach (var (_, value) in attrs)
        {
            if (!string.IsNullOrWhiteSpace(value)) sb.Append(value).Append(' ');
        }
        // Make the competition grade query-visible even when the stored value is a bare
        // number ("2") rather than "国三"/"省级". Adds the canonical token so a question
        // scoring on it can match.
        if (attrs.TryGetValue("award_scope", out var aw) && !string.IsNullOrWhiteSpace(aw))
        {
            var scope = AwardModel.ParseScope(aw);
            if (scope != AwardScope.Unknown) sb.Append(AwardModel.ScopeLabel(scope)).Append(' ');
        }
        if (attrs.TryGetValue("award_grade", out var gr) && !string.IsNullOrWhiteSpace(gr))
        {
            var grade = AwardModel.ParseGrade(gr);
            if (grade != AwardGrade.Unknown) sb.Append(AwardModel.GradeLabel(grade)).Append(' ');
        }
        return sb.ToString();
    }

    /// <summary>
    /// Without intelligence the haystack is just the filename. Otherwise it also holds the search
    /// text, short summary and keywords, joined with spaces.
    /// </summary>
    private static string BuildFileHaystack(ArchiveFile file, FileIntelligence? fi)
    {
        var sb = new StringBuilder();
        sb.Append(file.Filename).Append(' ');
        if (fi is not null)
        {
            sb.Append(fi.SearchText ?? "").Append(' ');
            sb.Append(fi.ShortSummary ?? "").Append(' ');
            sb.Append(string.Join(' ', fi.Keywords)).Append(' ');
        }
        return sb.ToString();
    }

    /// <summary>
    /// Each direct term found adds min(length, 4), plus 1 if it is also in the title. Soft hits add
    /// at most 2, plus 1 if any soft hit is in the title. The overlapping grams of a phrase all
    /// score: if the run "ABC" (all CJK) appears in the haystack, "AB", "BC" and "ABC" give 2+2+3 =
    /// 7. Two soft hits, one of them in the title, add 2+1 = 3.
    /// </summary>
    private static (int Score, List<string> Terms) Score(string hay, ArchiveRetrievalService.QueryAnalysis analysis, string titleHay)
    {
        var matched = new List<string>();
        var score = 0;
        // Direct terms do a WHOLE-PHRASE match only.
        foreach (var t in analysis.DirectTerms)
        {
            if (hay.Contains(t, StringComparison.OrdinalIgnoreCase))
            {
                score += Math.Min(t.Length, 4);
                if (titleHay.Contains(t, StringComparison.OrdinalIgnoreCase)) score += 1;
                matched.Add(t);
            }
        }

        var softHits = 0;
        var titleSoftHit = false;
        foreach (var t in analysis.SoftTerms)
        {
            if (hay.Contains(t, StringComparison.OrdinalIgnoreCase))
            {
                softHits++;
                matched.Add(t);
                if (titleHay.Contains(t, StringComparison.OrdinalIgnoreCase)) titleSoftHit = true;
            }
        }
        score += Math.Min(softHits, 2);
        if (titleSoftHit) score += 1;

        return (score, matched);
    }

    private static bool AnchorMatches(string anchor, string hay)
    {
        // A 2-character anchor can match only as a whole, because the bigram fallback below needs
        // at least 3 characters.
        if (hay.Contains(anchor, StringComparison.OrdinalIgnoreCase)) return true;
        // The query can be more specific than the stored title ("口腔医学大学生挑战赛报名表"
        // vs a record named "报名表"). In that direction try the anchor's own bigrams so a
        // shared core phrase still counts as an anchor hit. Restricted to CJK bigrams — a
        // Latin/ASCII anchor ("航天开源2.0") matches whole-phrase or nothing, so its letters
        // can't accidentally clear the anchor filter.
        if (anchor.Length >= 3)
        {
            for (int i = 0; i + 2 <= anchor.Length; i++)
            {
                var g = anchor.Substring(i, 2);
                // '一'..'鿿' is the CJK Unified Ideographs block; any bigram containing a character
                // outside it is skipped.
                if (g.Any(ch => ch < '一' || ch > '鿿')) continue;
                if (hay.Contains(g, StringComparison.OrdinalIgnoreCase)) return true;
            }
        }
        return false;
    }

    private const string ArchiveRecordLabel = "档案记录";
    private const string ArchiveFileLabel = "资料";

    /// <summary>
    /// Returns no candidates for labels shorter than 2 trimmed characters or labels that yield no
    /// tokens. Attribute values score 4 when the label matches exactly and 3 when at least two
    /// tokens occur in the attribute's label. Values taken from evidence text or file content score
    /// 2. The result holds up to three distinct values.
    /// </summary>
    public ArchiveRetrievalService.FieldFallbackOutcome TryFieldFallback(string label, ArchiveRetrievalService.RetrievalInput input)
    {
        var result = new ArchiveRetrievalService.FieldFallbackOutcome();
        if (string.IsNullOrWhiteSpace(label) || label.Trim().Length < 2)
        {
            return result;
        }

        var normalizedLabel = label.Trim();
        var tokens = ArchiveRetrievalService.ExtractFieldTokens(normalizedLabel);
        if (tokens.Count == 0)
        {
            return result;
        }

        var candidates = new List<(ArchiveRetrievalService.FieldCandidate Candidate, int Strength)>();

        foreach (var (rec, domain) in input.Records)
        {
            foreach (var (key, value) in rec.Attributes())
            {
                // Blank values and values over 80 characters are skipped, since they are unlikely
                // to be a single field value.
                if (string.IsNullOrWhiteSpace(value) || value.Length > 80) continue;
                var attrLabel = RecordLabels.AttributeLabel(key);
                var hitInAttr = tokens.Count(t => attrLabel.Contains(t, StringComparison.OrdinalIgnoreCase));
                // The exact test ignores spaces and both kinds of colon and is case-insensitive,
                // so "Label:" matches "label".
                var exact = string.Equals(ArchiveRetrievalService.StripPunct(attrLabel), ArchiveRetrievalService.StripPunct(normalizedLabel), StringComparison.OrdinalIgnoreCase);
                if (exact || hitInAttr >= 2)
                {
                    candidates.Add((
                        new ArchiveRetrievalService.FieldCandidate
                        {
                            Value = value.Trim(),
                            Provenance = $"{ArchiveRetrievalService.ArchiveRecordLabel}《{rec.Title}》（{ArchiveRetrievalService.DomainLabel(domain)}）",
                            Excerpt = $"{attrLabel}：{value.Trim()}",
                            RecordId = rec.RecordId,
                            Domain = domain
                        },
                        exact ? 4 : 3));
                }
            }
        }

        // A second pass over the same records scans evidence text. A record whose EvidenceOf call
        // throws is skipped.
        foreach (var (rec, domain) in input.Records)
        {
            IEnumerable<RecordEvidence> evs;
            try { evs = input.EvidenceOf(rec, domain); }
            catch { continue; }
            foreach (var ev in evs)
            {
                var text = ev.EvidenceText ?? "";
                if (text.Length == 0) continue;
                var value = ArchiveRetrievalService.ExtractLabeledValue(text, normalizedLabel, tokens);
                if (value is null) continue;
                candidates.Add((
                    new ArchiveRetrievalService.FieldCandidate
                    {
                        Value = value,
                        Provenance = $"{ArchiveRetrievalService.ArchiveRecordLabel}《{rec.Title}》的原文片段（{ArchiveRetrievalService.DomainLabel(domain)}）",
                        Excerpt = ArchiveRetrievalService.Clip(text, 120),
                        RecordId = rec.RecordId,
                        FileName = ev.FileName,
                        Domain = domain
                    },
                    2));
            }
        }

        // Deleted files still contribute, but their provenance is marked to say the source has
        // been moved out.
        foreach (var (file, intel, domain) in input.Files)
        {
            var content = intel?.SearchText ?? "";
            if (content.Length == 0) continue;
            var value = ArchiveRetrievalService.ExtractLabeledValue(content, normalizedLabel, tokens);
            if (value is null) continue;
            candidates.Add((
                new ArchiveRetrievalService.FieldCandidate
                {
                    Value = value,
                    Provenance = $"{ArchiveRetrievalService.ArchiveFileLabel}《{file.Filename}》的内容（{ArchiveRetrievalService.DomainLabel(domain)}）{(file.Deleted ? "（来源已移出）" : "")}",
                    Excerpt = ArchiveRetrievalService.Clip(content, 120),
                    FileName = file.Filename,
                    RelativePath = file.RelativePath,
                    Domain = domain
                },
                2));
        }

        // Candidates are grouped by exact value, and each group keeps its strongest candidate;
        // with equal strength, the first one added wins because OrderByDescending is stable. For
        // example, a value found both as an attribute (4) and in evidence (2) appears once with
        // the attribute's provenance and strength 4. Ties between groups are broken by ordinal
        // value order.
        foreach (var picked in candidates
            .GroupBy(x => x.Candidate.Value, StringComparer.Ordinal)
            .Select(g => { var best = g.OrderByDescending(x => x.Strength).First().Item1; return (Item1: best, Strength: g.Max(x => x.Strength)); })
            .OrderByDescending(x => x.Strength)
            .ThenBy(x => x.Item1.Value, StringComparer.Ordinal)
            .Take(3))
        {
            result.Candidates.Add(picked.Item1);
        }

        return result;
    }

    private const int RetrievalExcerptClip = 140;
    private const int RetrievalSummaryClip = 120;
    private const int RetrievalContentClip = 160;
    
    /// <summary>
    /// If stop-word stripping and gram extraction leave nothing, for instance when the label is
    /// only stop words, the whole trimmed label becomes the single token. That fallback keeps the
    /// label's original case, whereas grams come from lowercased text.
    /// </summary>
    private static List<string> ExtractFieldTokens(string label)
    {
        var cleaned = ArchiveRetrievalService.StripStopWords(label);
        var grams = new List<string>();
        foreach (var chunk in cleaned)
        {
            ArchiveRetrievalService.ExtractGrams(chunk, grams);
        }
        if (grams.Count == 0 && label.Length >= 2)
        {
            grams.Add(label);
        }
        return grams.Where(t => t.Length >= 2).Distinct().ToList();
    }

    /// <summary>
    /// An exact occurrence of the label wins first. Otherwise at least two tokens must occur in the
    /// text, and the value is read after the first occurrence of the longest one; among tokens of
    /// equal length, the earlier one in the list is used.
    /// </summary>
    private static string? ExtractLabeledValue(string text, string label, List<string> tokens)
    {
        var idx = text.IndexOf(label, StringComparison.OrdinalIgnoreCase);
        if (idx >= 0)
        {
            return ArchiveRetrievalService.ExtractAfter(text, idx + label.Length);
        }

        var present = tokens.Where(t => text.Contains(t, StringComparison.OrdinalIgnoreCase)).ToList();
        if (present.Count >= 2)
        {
            var focal = present.OrderByDescending(t => t.Length).First();
            var i = text.IndexOf(focal, StringComparison.OrdinalIgnoreCase);
            if (i >= 0) return ArchiveRetrievalService.ExtractAfter(text, i + focal.Length);
        }

        // Single-anchor match is intentionally NOT accepted here: accepting "the only known
        // anchor" would let a vague question pick a random unrelated paragraph as the
        // answer — the exact fabricated-field failure mode this fallback exists to avoid.
        return null;
    }
    
    /// <summary>
    /// Skips leading separators and then takes text up to the first delimiter. For example, reading
    /// from just after "Label" in "Label: Value, rest" yields "Value". An empty result, or one over
    /// 60 characters, returns null, so long prose is not taken as a value.
    /// </summary>
    private static string? ExtractAfter(string text, int start)
    {
        if (start >= text.Length) return null;
        var rest = text[start..];
        rest = rest.TrimStart(' ', '\t', ':', '：', '|', '｜', '-', '—', '=', '　', ',', '，');
        if (rest.Length == 0) return null;

        var stop = rest.IndexOfAny([' ', '\t', '|', '｜', '\n', '\r', ',', '，', '。', ';', '；', '、']);
        var raw = (stop >= 0 ? rest[..stop] : rest).Trim();

        if (raw.Length < 1 || raw.Length > 60) return null;
        return raw;
    }

    /// <summary>
    /// Adds "…" only when the string was actually cut.
    /// </summary>
    private static string Clip(string s, int n) => s.Length > n ? s[..n] + "…" : s;
    /// <summary>
    /// Removes only ASCII spaces and the ASCII and full-width colons; other punctuation still
    /// affects the comparison.
    /// </summary>
    private static string StripPunct(string s) => s.Replace(" ", "").Replace("：", "").Replace(":", "");

    /// <summary>
    /// All spaces are removed before stop words are replaced, so whitespace alone never separates
    /// runs: "foo bar" becomes the single run "foobar". Only the space left by a replaced stop word
    /// or punctuation entry splits the text.
    /// </summary>
    private static List<string> StripStopWords(string query)
    {
        var normalized = (query ?? "").Trim().ToLowerInvariant()
            .Replace("　", " ")
            .Replace(" ", "");

        // Longest first, so a long entry such as "参加过什么" is removed whole before its shorter parts
        // "参加过" and "什么" can split it differently.
        foreach (var sw in ArchiveRetrievalService.StopWords.OrderByDescending(w => w.Length))
            normalized = normalized.Replace(sw, " ", StringComparison.Ordinal);

        return normalized.Split([' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
    }
    
    /// <summary>
    /// A run with no CJK character is added whole if it has at least 2 characters. Otherwise every
    /// 2–4 character substring that contains a CJK character and is not a noise gram is added, plus
    /// the whole run when it has 2–6 characters. A 5-character CJK run gives 4+3+2 grams plus
    /// itself, 10 terms; a 7-character run does not add itself. Entries already in the shared list
    /// are not repeated.
    /// </summary>
    private static void ExtractGrams(string run, List<string> into)
    {
        if (run.Length == 0) return;
        if (run.All(ch => ch < '一' || ch > '鿿'))
        {
            if (run.Length >= 2 && !into.Contains(run)) into.Add(run);
            return;
        }

        for (var len = 2; len <= 4; len++)
        {
            if (run.Length < len) continue;
            for (var i = 0; i + len <= run.Length; i++)
            {
                var g = run.Substring(i, len);
                if (NoiseGrams.Contains(g)) continue;                       // never fire on a junk gram
                if (g.All(ch => ch < '一' || ch > '鿿')) continue;
                if (!into.Contains(g)) into.Add(g);
            }
        }

        var rlen = run.Length;
        if (rlen >= 2 && rlen <= 6 && !NoiseGrams.Contains(run) && !into.Contains(run))
            into.Add(run);
    }

    /// <summary>
    /// A greedy scan tries the longest known word first, from 6 characters down to 2. Known words
    /// are cut out and unknown characters are buffered into chunks. For "XY实习Z", "实习" is known,
    /// which leaves "XY" and "Z"; "Z" is dropped for being shorter than 2 characters.
    /// </summary>
    private static IEnumerable<string> SplitUnknownChunks(string run)
    {
        var known = ArchiveRetrievalService.KnownVocab.Value;
        var chunks = new List<string>();
        var i = 0;
        var buffer = new StringBuilder();
        while (i < run.Length)
        {
            var matched = false;
            for (var len = Math.Min(6, run.Length - i); len >= 2; len--)
            {
                var piece = run.Substring(i, len);
                if (known.Contains(piece))
                {
                    if (buffer.Length > 0) { chunks.Add(buffer.ToString()); buffer.Clear(); }
                    i += len;
                    matched = true;
                    break;
                }
            }
            if (!matched)
            {
                buffer.Append(run[i]);
                i++;
            }
        }
        if (buffer.Length > 0) chunks.Add(buffer.ToString());
        return chunks.Where(c => c.Length >= 2 && c.Any(ch => !ArchiveRetrievalService.FillerChars.Contains(ch)));
    }

    /// <summary>
    /// EvidenceOf defaults to an empty sequence. It is called separately by record deduplication,
    /// owner annotation, excerpt building and the field fallback, so each of these re-enumerates
    /// the evidence.
    /// </summary>
    public sealed class RetrievalInput
    {
        public OwnerIdentity? Owner { get; init; }

        public List<(ArchiveRecord Record, string Domain)> Records { get; init; } = [];
        public List<(ArchiveFile File, FileIntelligence? Intelligence, string Domain)> Files { get; init; } = [];

        public Func<ArchiveRecord, string, IEnumerable<RecordEvidence>> EvidenceOf { get; init; }
            = (_, _) => [];
    }

    /// <summary>
    /// OwnerRelationKind and OwnerRelationNote stay empty when no owner is known or no relation is
    /// found; a "mentioned" relation leaves the note empty.
    /// </summary>
    public sealed class RecordCandidate
    {
        public ArchiveRecord Record { get; init; } = new();
        public string Domain { get; init; } = "personal";
        public int Score { get; set; }
        public List<string> MatchedTerms { get; } = [];
        public string OwnerRelationKind { get; set; } = "";
        public string OwnerRelationNote { get; set; } = "";
    }

    public sealed class FileCandidate
    {
        public ArchiveFile File { get; init; } = new();
        public FileIntelligence? Intelligence { get; init; }
        public string Domain { get; init; } = "personal";
        public int Score { get; set; }
        public bool MissingSource { get; set; }
        public string Summary { get; set; } = "";
        public List<string> MatchedTerms { get; } = [];
        public string OwnerRelationKind { get; set; } = "";
        public string OwnerRelationNote { get; set; } = "";
    }

    /// <summary>
    /// Notes carry search-status messages, such as the unmatched-anchor or no-candidate text.
    /// RelationNotes are de-duplicated owner-relation lines. HasCandidates looks only at Records
    /// and Files.
    /// </summary>
    public sealed class Outcome
    {
        public List<ArchiveRetrievalService.RecordCandidate> Records { get; } = [];
        public List<ArchiveRetrievalService.FileCandidate> Files { get; } = [];
        public List<string> Excerpts { get; } = [];
        public List<string> Notes { get; } = [];
        public List<string> RelationNotes { get; } = [];
        public bool HasCandidates => Records.Count > 0 || Files.Count > 0;
    }

    /// <summary>
    /// RecordId is set for attribute and evidence sources, and RelativePath only for file sources.
    /// FileName comes from the evidence row or from the file itself.
    /// </summary>
    public sealed class FieldCandidate
    {
        public string Value { get; set; } = "";
        public string Provenance { get; set; } = "";
        public string Excerpt { get; set; } = "";
        public long? RecordId { get; set; }
        public string? FileName { get; set; }
        public string? RelativePath { get; set; }
        public string? Domain { get; set; }
    }

    public sealed class FieldFallbackOutcome
    {
        public List<ArchiveRetrievalService.FieldCandidate> Candidates { get; } = [];
        public bool HasValue => Candidates.Count > 0;
    }

    /// <summary>
    /// Holds the three term lists that Score and Recall consume. Direct terms come from the
    /// stop-word-stripped runs, soft terms from family triggers and concept expansions, and unknown
    /// anchors from chunks outside KnownVocab.
    /// </summary>
    internal sealed class QueryAnalysis
    {
        public List<string> DirectTerms { get; } = [];
        public List<string> SoftTerms { get; } = [];
        public List<string> UnknownAnchors { get; } = [];

        public static ArchiveRetrievalService.QueryAnalysis Analyze(string query)
        {
            var q = new ArchiveRetrievalService.QueryAnalysis();
            var runs = ArchiveRetrievalService.StripStopWords(query);
            foreach (var run in runs)
            {
                ArchiveRetrievalService.ExtractGrams(run, q.DirectTerms);
            }

            foreach (var family in ArchiveRetrievalService.Families)
            {
                // Triggers are checked against the raw query with a case-insensitive ordinal test,
                // so a trigger still fires even when it sits inside a stop-word phrase that
                // stripping would remove.
                if (family.Trigger.Any(t => query.Contains(t, StringComparison.OrdinalIgnoreCase)))
                {
                    foreach (var b in family.Boost)
                        if (!q.DirectTerms.Contains(b)) q.SoftTerms.Add(b);
                }
            }

            foreach (var (concept, aliases) in ArchiveRetrievalService.ConceptExpansions)
            {
                if (!query.Contains(concept, StringComparison.OrdinalIgnoreCase)) continue;
                foreach (var a in aliases)
                    if (!q.DirectTerms.Contains(a) && !q.SoftTerms.Contains(a)) q.SoftTerms.Add(a);
            }

            // Anchors come from the same stripped runs as the direct terms, and repeated chunks
            // are added only once.
            foreach (var run in runs)
            {
                foreach (var chunk in ArchiveRetrievalService.SplitUnknownChunks(run))
                {
                    if (chunk.Length >= 2 && !q.UnknownAnchors.Contains(chunk)) q.UnknownAnchors.Add(chunk);
                }
            }
            return q;
        }
    }
}
