/*
 * Runs a query plan against in-memory archive records, identity entries and files without changing
 * them, and renders the result as text. Execute sends identity_lookup and file_location straight
 * to their own handlers. Every other intent narrows records by type, applies the plan's filters,
 * deduplicates and turns each match into a ResultRow. It then shapes those rows by intent: sorting
 * and limiting, picking date ties, min/max aggregation or group counts. BuildRow derives the scope
 * and grade ranks and the date that ordering and aggregation read later, and ToComposerText turns
 * the finished result into line-based text.
 */
using Lanvetec.Core.AI;
using Lanvetec.Core.Configuration;
using Lanvetec.Core.Models;
using Lanvetec.Infrastructure.Services;

namespace Lanvetec.Infrastructure.Archive;

/// <summary>
/// 对一份已加载的档案作本地只读检索。
///
/// 不改动任何档案数据；只按计划做筛选/排序/聚合，并在行里给出可溯源引用（记录 ID、类型、属性）。
/// </summary>
public static class LocalQueryExecutor
{
    /// <summary>
    /// The three optional domain functions only tag rows and hits with a domain key. When
    /// recordDomainOf is given, it also changes how duplicate records are collapsed.
    /// </summary>
    public static QueryResult Execute(
        QueryPlan plan, List<ArchiveRecord> allConfirmed, List<UserIdentity> identity, List<ArchiveFile> files,
        Func<ArchiveRecord, ArchiveDomain>? recordDomainOf = null,
        Func<UserIdentity, ArchiveDomain>? identityDomainOf = null,
        Func<ArchiveFile, ArchiveDomain>? fileDomainOf = null)
    {
        // TraversedRecords counts every confirmed record passed in, before any type or filter
        // narrowing.
        var result = new QueryResult { Intent = plan.Intent, TraversedRecords = allConfirmed.Count };

        // These two intents never touch record filtering, so TotalMatched and Rows keep their
        // defaults for them.
        switch (plan.Intent)
        {
            case "identity_lookup":
                ExecuteIdentityLookup(plan, identity, result, identityDomainOf);
                return result;
            case "file_location":
                ExecuteFileLocation(plan, files, result, fileDomainOf);
                return result;
        }

        var pool = allConfirmed;
        if (plan.RecordTypes.Count > 0)
        {
            // Requested types are widened: "competition" also pulls in "award", and "student_work"
            // also pulls in "student_role", compared case-insensitively.
            var expanded = new List<string>(plan.RecordTypes);
            if (plan.RecordTypes.Contains("competition", StringComparer.OrdinalIgnoreCase) &&
                !expanded.Contains("award", StringComparer.OrdinalIgnoreCase)) expanded.Add("award");
            if (plan.RecordTypes.Contains("student_work", StringComparer.OrdinalIgnoreCase) &&
                !expanded.Contains("student_role", StringComparer.OrdinalIgnoreCase)) expanded.Add("student_role");

            // A name that parses to RecordType.Other is kept only if "other" was literally
            // requested, so an unrecognised type name does not pull in every Other record.
            var types = expanded
                .Select(AppConfig.ParseRecordType)
                .Where(t => t != RecordType.Other || expanded.Contains("other", StringComparer.OrdinalIgnoreCase))
                .ToHashSet();
            // If every requested name was dropped, the set is empty and the pool stays unfiltered
            // rather than becoming empty.
            if (types.Count > 0) pool = pool.Where(r => types.Contains(r.RecordType)).ToList();
        }

        // Only the first education_stage filter's value is used to build stage windows.
        string? stageFilter = null;
        foreach (var f in plan.Filters)
            if (f.Field == "education_stage") { stageFilter = f.Value; break; }

        var stageWindows = new List<(string School, DateTime? Start, DateTime? End)>();
        // Windows come from allConfirmed, not the type-narrowed pool, so education records still
        // define windows when the query asks only for awards.
        if (!string.IsNullOrEmpty(stageFilter))
            stageWindows = FindStageEducationWindows(allConfirmed, stageFilter);

        var matched = new List<ArchiveRecord>();
        foreach (var rec in pool)
        {
            if (MatchesFilters(rec, plan.Filters, stageFilter, stageWindows))
                matched.Add(rec);
        }
        // Without a domain function, records sharing a RecordId collapse to the first one seen.
        // With one, Distinct uses ArchiveRecord's own equality, so equal IDs are not merged by ID
        // alone.
        matched = (recordDomainOf == null ? matched.GroupBy(r => r.RecordId).Select(g => g.First()).ToList() : matched.Distinct().ToList())
            .ToList();

        var rows = matched
            .Select(r => BuildRow(r, domainOf: recordDomainOf))
            .ToList();

        // TotalMatched is the count before any Limit is applied.
        result.TotalMatched = matched.Count;

        switch (plan.Intent)
        {
            // An exists query sets Exists and Count but leaves Rows empty.
            case "exists":
                result.Exists = matched.Count > 0;
                result.Count = matched.Count;
                break;
            case "count":
                result.Count = matched.Count;
                result.Rows = rows;
                break;
            case "filter_list":
            case "sort":
            case "timeline":
                // Ordering defaults to date. Direction defaults to ascending for timeline and
                // descending for filter_list and sort.
                rows = OrderRows(rows, plan.OrderBy ?? "date", plan.OrderDirection ??
                    (plan.Intent == "timeline" ? "asc" : "desc"));
                // A Limit of zero or less means no limit.
                if (plan.Limit > 0)
                    rows = rows.Take(plan.Limit).ToList();
                result.Rows = rows;
                break;
            case "latest":
            case "earliest":
                // TryDate returns null only for an empty Date, so undated rows are excluded here
                // and cannot be picked.
                var datedRows = rows.Where(r => TryDate(r) != null).ToList();
                if (datedRows.Count > 0)
                {
                    var dated = datedRows
                        .OrderBy(r => TryDate(r))
                        .ThenBy(r => r.RecordId)
                        .ToList();
                    // All rows sharing the picked date are returned, not just one. With dates
                    // 2020-01-01, 2021-05-03 and 2021-05-03, latest returns both 2021 rows,
                    // ordered by RecordId.
                    var pick = plan.Intent == "earliest" ? dated.First() : dated.Last();
                    var pickDate = TryDate(pick);
                    result.Rows = datedRows
                        .Where(r => TryDate(r) == pickDate)
                        .OrderBy(r => r.RecordId)
                        .ToList();
                }
                else result.Rows = new List<ResultRow>();
                break;
            case "min":
            case "max":
                ExecuteAggregate(plan, rows, result);
                break;
            case "group_count":
                // Rows are grouped by year unless the plan names another key.
                var groupKey = plan.GroupBy ?? "year";
                result.GroupKey = groupKey;
                result.Rows = rows;
                var groupCounts = new Dictionary<string, int>(StringComparer.Ordinal);
                foreach (var row in rows)
                {
                    var key = GroupKeyOf(row, groupKey);
                    // Rows whose key is empty are left out of the counts.
                    if (key.Length > 0)
                        groupCounts[key] = groupCounts.TryGetValue(key, out var c) ? c + 1 : 1;
                }
                // Only the largest groups survive. Counts of 2019:3, 2020:3 and 2021:1 give
                // GroupCounts {2019:3, 2020:3} and Count 3, while Rows still holds every matched
                // row.
                var maxCount = groupCounts.Count > 0 ? groupCounts.Values.Max() : 0;
                result.GroupCounts = groupCounts
                    .Where(kv => kv.Value == maxCount)
                    .OrderBy(kv => kv.Key)
                    .ToDictionary(kv => kv.Key, kv => kv.Value);
                result.Count = maxCount;
                break;
            default:
                // Unrecognised intents get all matched rows in match order.
                result.Rows = rows;
                break;
        }

        return result;
    }

    /// <summary>
    /// With an IdentityKey, only an exact, confirmed key counts, and a miss adds nothing: it does
    /// not fall back to the filters.
    /// </summary>
    private static void ExecuteIdentityLookup(QueryPlan plan, List<UserIdentity> identity, QueryResult result, Func<UserIdentity, ArchiveDomain>? identityDomainOf = null)
    {
        if (!string.IsNullOrEmpty(plan.IdentityKey))
        {
            var hit = identity.FirstOrDefault(i => i.Key == plan.IdentityKey && i.VerificationStatus == "confirmed");
            if (hit != null)
            {
                AddIdentityHit(result, hit, identityDomainOf);
                return;
            }
        }
        else
        {
            // Without a key, each filter value is matched against identity labels by substring in
            // either direction, adding at most one hit per filter. An empty filter value matches
            // the first confirmed identity, because every string contains the empty string.
            foreach (var f in plan.Filters)
            {
                var hit = identity.FirstOrDefault(i => i.VerificationStatus == "confirmed" &&
                    (AppConfig.IdentityLabel(i.Key).Contains(f.Value) || f.Value.Contains(AppConfig.IdentityLabel(i.Key))));
                if (hit != null) AddIdentityHit(result, hit, identityDomainOf);
            }
        }
    }

    private static void AddIdentityHit(QueryResult result, UserIdentity hit, Func<UserIdentity, ArchiveDomain>? identityDomainOf)
    {
        // Hits are keyed by identity key, so the same identity found by several filters appears
        // once.
        result.IdentityHits[hit.Key] = hit.Value;
        if (identityDomainOf != null)
            result.IdentityHitsDomain[hit.Key] = FederatedArchiveReader.DomainKey(identityDomainOf(hit));
    }

    private static void ExecuteFileLocation(QueryPlan plan, List<ArchiveFile> files, QueryResult result, Func<ArchiveFile, ArchiveDomain>? fileDomainOf = null)
    {
        // Only the first filter's value is the search term. With no filters, the term is empty and
        // every non-deleted file is listed.
        var term = plan.Filters.FirstOrDefault()?.Value ?? "";
        foreach (var f in files.Where(f => !f.Deleted))
        {
            if (term.Length == 0 || f.Filename.Contains(term, StringComparison.OrdinalIgnoreCase))
                result.FileHits.Add(new FileSummary { FileName = f.Filename, RelativePath = f.RelativePath,
                    Domain = fileDomainOf != null ? FederatedArchiveReader.DomainKey(fileDomainOf(f)) : null });
        }
    }

    /// <summary>
    /// Handles min and max. The two award rank fields compare by enum rank, and any other field
    /// compares by each row's normalized date.
    /// </summary>
    private static void ExecuteAggregate(QueryPlan plan, List<ResultRow> rows, QueryResult result)
    {
        var field = plan.AggregateField ?? "";
        result.AggregateField = field;
        var isScope = field == "award_scope_rank";
        var isGrade = field == "award_grade_rank";

        if (isScope)
        {
            // Only a scope comparison records how many rows had no known scope. For a grade
            // comparison, rank-less rows are dropped silently.
            var excluded = rows.Where(r => r.ScopeRank <= 0).ToList();
            result.ExcludedUnknownScopeCount = excluded.Count;
            if (excluded.Count > 0)
                result.Notes.Add($"另有 {excluded.Count} 项奖项的层级目前无法从档案中确定，因此未参与最高层级比较。");
        }

        var comparable = isScope ? rows.Where(r => r.ScopeRank > 0).ToList()
            : isGrade ? rows.Where(r => r.GradeRank > 0).ToList()
            : rows;

        // With nothing comparable, Rows is emptied and AggregateValue stays unset.
        if (comparable.Count == 0)
        {
            result.Rows = new List<ResultRow>();
            return;
        }

        if (isScope || isGrade)
        {
            int Key(ResultRow r) => isScope ? r.ScopeRank : r.GradeRank;
            // All rows at the extreme rank are kept as ties. With scope ranks 3, 5 and 5, max
            // keeps the two rank-5 rows.
            var target = plan.Intent == "max" ? comparable.Max(Key) : comparable.Min(Key);
            result.Rows = comparable.Where(r => Key(r) == target).OrderBy(r => r.RecordId).ToList();
            var first = result.Rows[0];
            var rawValue = isScope ? first.Scope : first.Grade;
            // The value shown is the first tied row's raw scope or grade text, or its award_level
            // attribute when that text is blank.
            result.AggregateValue = string.IsNullOrWhiteSpace(rawValue) ? first.Attributes.GetValueOrDefault("award_level") : rawValue;
            result.AggregateLabel = isScope ? AwardModel.ScopeLabel((AwardScope)first.ScopeRank) : AwardModel.GradeLabel((AwardGrade)first.GradeRank);
            // Ties are always returned in Rows. ReturnAllTies only controls whether a note about
            // them is added.
            if (plan.ReturnAllTies && result.Rows.Count > 1)
                result.Notes.Add($"有 {result.Rows.Count} 项奖项并列该最高层级。");
        }
        else
        {
            // 日期范围的最早/最新：按归一化日期排序
            var dated = comparable.Where(r => TryDate(r) != null).ToList();
            // Mirrors the latest/earliest branch of Execute: max means the latest date, and all
            // rows on that date are kept.
            if (dated.Count > 0)
            {
                var ordered = dated
                    .OrderBy(r => TryDate(r))
                    .ThenBy(r => r.RecordId)
                    .ToList();
                var pick = plan.Intent == "max" ? ordered.Last() : ordered.First();
                var pickDate = TryDate(pick);
                result.Rows = dated
                    .Where(r => TryDate(r) == pickDate)
                    .OrderBy(r => r.RecordId)
                    .ToList();
                // For date aggregation, AggregateValue is the normalized date string itself, and
                // AggregateLabel is left unset.
                result.AggregateValue = pickDate;
            }
            else result.Rows = comparable;
        }
    }

    // ===== 过滤 =====

    /// <summary>收集与指定教育阶段对应的教育记录，得到各阶段的学校与起止日期范围。</summary>
    private static List<(string School, DateTime? Start, DateTime? End)> FindStageEducationWindows(List<ArchiveRecord> all, string stage)
    {
        // A window comes from an Education record whose stage attribute or title contains the
        // stage. For "高中" there is an extra rule: a school containing "中学" also qualifies unless
        // the title says "初中" or "小学".
        var windows = new List<(string, DateTime?, DateTime?)>();
        foreach (var rec in all.Where(r => r.RecordType == RecordType.Education &&
            (((r.Attributes()!.GetValueOrDefault("stage") ?? "").Contains(stage) || r.Title.Contains(stage)) ||
             (stage == "高中" && (r.Attributes()!.GetValueOrDefault("school") ?? "").Contains("中学") &&
              !r.Title.Contains("初中") && !r.Title.Contains("小学")))))
        {
            var attrs = rec.Attributes()!;
            var school = attrs.GetValueOrDefault("school") ?? "";
            // The record's own StartDate is preferred over the start_date attribute. If neither
            // parses, that end of the window is left open.
            var start = DateTime.TryParse(rec.StartDate ?? attrs.GetValueOrDefault("start_date"), out var st) ? st : (DateTime?)null;
            var end = DateTime.TryParse(rec.EndDate ?? attrs.GetValueOrDefault("end_date"), out var en) ? en : (DateTime?)null;
            // 只保留带有学校或日期信息的阶段
            if (school.Length > 0 || start.HasValue || end.HasValue)
                windows.Add((school, start, end));
        }
        return windows;
    }

    /// <summary>记录是否落在任一教育阶段范围内（先按学校，否则按日期）。</summary>
    private static bool PassesAnyStageWindow(ArchiveRecord rec, Dictionary<string, string> attrs,
        List<(string School, DateTime? Start, DateTime? End)> windows)
    {
        // Windows are tried in order, and the first that accepts the record wins.
        var school = attrs.GetValueOrDefault("school") ?? "";
        foreach (var w in windows)
        {
            // When both sides name a school, only the school comparison decides for that window,
            // and its dates are not consulted.
            if (w.School.Length > 0 && school.Length > 0)
            {
                // 双方都有学校时按学校匹配
                if (school.Contains(w.School) || w.School.Contains(school))
                    return true;
                continue;
            }

            // 否则按日期范围判断；记录没有可用日期时视为通过
            var date = TryDateOf(rec);
            if (date != null && DateTime.TryParse(date, out var d2))
            {
                if (w.Start.HasValue && d2 < w.Start.Value) continue;
                if (w.End.HasValue && d2 > w.End.Value) continue;
            }
            // A record whose date is missing or cannot be parsed passes the first date-checked
            // window it reaches.
            return true;
        }
        return false;
    }

    private static bool MatchesFilters(ArchiveRecord rec, List<QueryFilter> filters,
        string? stageFilter, List<(string School, DateTime? Start, DateTime? End)> stageWindows)
    {
        var attrs = rec.Attributes()!;
        foreach (var f in filters)
        {
            if (f.Field == "education_stage")
            {
                // If no window was found, the stage filter is ignored rather than excluding every
                // record.
                if (string.IsNullOrEmpty(stageFilter) || stageWindows.Count == 0 ||
                    PassesAnyStageWindow(rec, attrs, stageWindows)) continue;
                return false;
            }

            // Filters combine with AND, and the first failure rejects the record.
            if (!MatchFilter(rec, attrs, f)) return false;
        }
        return true;
    }

    private static bool MatchFilter(ArchiveRecord rec, Dictionary<string, string> attrs, QueryFilter f)
    {
        // Rank fields become numeric strings so that gt, lt, gte and lte compare them as numbers.
        // Any unlisted field is read from the attributes.
        var v = f.Field switch
        {
            "date" => TryDateOf(rec),
            "year" => YearOf(rec, attrs),
            "award_scope" => attrs.GetValueOrDefault("award_scope"),
            "award_grade" => attrs.GetValueOrDefault("award_grade"),
            "award_scope_rank" => (ScopeRankOf(attrs)).ToString(),
            "award_grade_rank" => (GradeRankOf(attrs)).ToString(),
            "title" => rec.Title,
            "start_date" => rec.StartDate,
            "end_date" => rec.EndDate,
            _ => attrs.GetValueOrDefault(f.Field),
        };
        // A missing value satisfies only neq. Every other operator, "has" included, fails on it.
        if (v == null) return f.Op == "neq";

        switch (f.Op)
        {
            case "eq":
                return NormalizeEq(v, f.Value);
            case "neq":
                return !NormalizeEq(v, f.Value);
            case "contains":
                return v.Contains(f.Value, StringComparison.OrdinalIgnoreCase);
            case "startswith":
                return v.StartsWith(f.Value, StringComparison.OrdinalIgnoreCase);
            case "endswith":
                return v.EndsWith(f.Value, StringComparison.OrdinalIgnoreCase);
            case "has":
                return !string.IsNullOrWhiteSpace(v);
            case "gt":
            case "lt":
            case "gte":
            case "lte":
                return CompareOp(v, f.Value, f.Op);
            // An unrecognised operator lets the record pass.
            default:
                return true;
        }
    }

    /// <summary>
    /// If either side parses as an award scope, equality is decided only by scope, and both must be
    /// known. A scope word therefore never falls through to a text comparison. Grade works the same
    /// way before plain text is compared.
    /// </summary>
    private static bool NormalizeEq(string a, string b)
    {
        var sa = ParseScope(a);
        var sb = ParseScope(b);
        if (sa != AwardScope.Unknown || sb != AwardScope.Unknown) return sa == sb && sa != AwardScope.Unknown;
        var ga = ParseGrade(a);
        var gb = ParseGrade(b);
        if (ga != AwardGrade.Unknown || gb != AwardGrade.Unknown) return ga == gb && ga != AwardGrade.Unknown;
        // Text matches either after trimming, compared case-insensitively, or after
        // RecordEngine.NormalizeText on both sides.
        return string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase) ||
               string.Equals(RecordEngine.NormalizeText(a), RecordEngine.NormalizeText(b));
    }

    private static bool CompareOp(string v, string target, string op)
    {
        // Numbers are compared numerically when both sides parse.
        if (double.TryParse(v, out var a) && double.TryParse(target, out var b))
        {
            return op switch { "gt" => a > b, "gte" => a >= b, "lt" => a < b, "lte" => a <= b, _ => true };
        }
        // Otherwise the strings are compared ordinally, which orders yyyy-MM-dd dates correctly.
        // For example, "2020-05-01" gt "2019" is true.
        var cmp = string.Compare(v, target, StringComparison.Ordinal);
        return op switch { "gt" => cmp > 0, "gte" => cmp >= 0, "lt" => cmp < 0, "lte" => cmp <= 0, _ => true };
    }

    // ===== 结果行 =====

    public static ResultRow BuildRow(ArchiveRecord rec, List<RecordConflict>? conflicts = null, Func<ArchiveRecord, ArchiveDomain>? domainOf = null)
    {
        // Ranks are computed once here so sorting, aggregation and rendering all read the same
        // numbers.
        var attrs = rec.Attributes()!;
        var scope = attrs.GetValueOrDefault("award_scope");
        var grade = attrs.GetValueOrDefault("award_grade");

        var row = new ResultRow
        {
            RecordId = rec.RecordId,
            Domain = domainOf != null ? FederatedArchiveReader.DomainKey(domainOf(rec)) : null,
            Type = RecordLabels.RecordTypeLabel(rec.RecordType),
            Title = rec.Title,
            Date = TryDateOf(rec),
            EndDate = rec.EndDate,
            Attributes = attrs,
            Scope = scope,
            ScopeRank = ScopeRankOf(attrs),
            Grade = grade,
            GradeRank = GradeRankOf(attrs),
        };
        // Conflicts are keyed by field, so a later conflict on the same field replaces an earlier
        // one.
        if (conflicts != null)
            foreach (var c in conflicts)
                row.Conflicts[c.Field] = "A=" + c.OptionAText + "；B=" + c.OptionBText;
        return row;
    }

    private static int ScopeRankOf(Dictionary<string, string> attrs)
    {
        // A non-blank award_scope decides the rank outright, even when it does not parse.
        if (attrs.TryGetValue("award_scope", out var s) && !string.IsNullOrWhiteSpace(s))
            return (int)ParseScope(s);
        // 兼容旧数据
        if (attrs.TryGetValue("award_level", out var lvl) && !string.IsNullOrWhiteSpace(lvl))
        {
            // award_level is used only when award_scope is blank, and only a recognised scope from
            // it counts. Otherwise the rank is 0.
            var sc = ParseScope(lvl);
            if (sc != AwardScope.Unknown) return (int)sc;
        }
        return 0;
    }

    private static int GradeRankOf(Dictionary<string, string> attrs)
    {
        if (attrs.TryGetValue("award_grade", out var g) && !string.IsNullOrWhiteSpace(g))
            return (int)ParseGrade(g);
        // Unlike scope, a blank award_grade lets award_level's parsed grade through whether or not
        // it is recognised.
        if (attrs.TryGetValue("award_level", out var lvl) && !string.IsNullOrWhiteSpace(lvl))
            return (int)ParseGrade(lvl);
        return 0;
    }

    public static AwardScope ParseScope(string s) => AwardModel.ParseScope(s);
    public static AwardGrade ParseGrade(string s) => AwardModel.ParseGrade(s);

    /// <summary>
    /// The date attribute wins when RecordEngine.NormalizeDate accepts it. Otherwise the record's
    /// StartDate is returned as stored.
    /// </summary>
    public static string? TryDateOf(ArchiveRecord rec)
    {
        var attrs = rec.Attributes()!;
        if (attrs.TryGetValue("date", out var d) && !string.IsNullOrWhiteSpace(d))
        {
            var n = RecordEngine.NormalizeDate(d);
            if (n != null) return n;
        }
        return rec.StartDate;
    }

    private static string? TryDate(ResultRow r)
    {
        if (string.IsNullOrEmpty(r.Date)) return null;
        // Parseable dates are rewritten as yyyy-MM-dd so that rows with mixed formats sort and
        // compare consistently. Unparseable text is returned unchanged and sorts as raw text.
        return DateTime.TryParse(r.Date, out var d) ? d.ToString("yyyy-MM-dd") : r.Date;
    }

    private static string YearOf(ArchiveRecord rec, Dictionary<string, string> attrs)
    {
        var d = TryDateOf(rec);
        // This takes the first four characters, for example 2019-07-01 → 2019, and gives an empty
        // string for shorter or missing dates.
        return d != null && d.Length >= 4 ? d[..4] : "";
    }

    /// <summary>
    /// Year uses the row's Date text directly, not TryDate. Scope maps an empty value to the "未知"
    /// bucket, so scope grouping never drops rows, while the other keys can yield empty keys that
    /// are not counted.
    /// </summary>
    private static string GroupKeyOf(ResultRow row, string key) => key switch
    {
        "year" => row.Date is { Length: >= 4 } ? row.Date[..4] : "",
        "school" => row.Attributes.GetValueOrDefault("school") ?? "",
        "stage" => row.Attributes.GetValueOrDefault("stage") ?? "",
        "scope" => string.IsNullOrEmpty(row.Scope) ? "未知" : row.Scope!,
        _ => row.Attributes.GetValueOrDefault(key) ?? "",
    };

    private static List<ResultRow> OrderRows(List<ResultRow> rows, string orderBy, string direction)
    {
        // Descending order is produced by swapping the comparison arguments. The RecordId tiebreak
        // stays ascending either way.
        Comparer<string> cmp = direction == "desc"
            ? Comparer<string>.Create((a, b) => string.Compare(b, a, StringComparison.Ordinal))
            : Comparer<string>.Default;
        // Ranks are zero-padded with D4 so that string order matches numeric order. Missing dates
        // become "9999", which puts them last in ascending order and first in descending order.
        return rows
            .OrderBy(r => orderBy switch
            {
                "award_scope_rank" => r.ScopeRank.ToString("D4"),
                "award_grade_rank" => r.GradeRank.ToString("D4"),
                "title" => r.Title,
                _ => TryDate(r) ?? "9999",
            }, cmp)
            .ThenBy(r => r.RecordId)
            .ToList();
    }

    /// <summary>渲染成供 AI 阅读的文本摘要。</summary>
    public static string ToComposerText(QueryResult result)
    {
        // The first line summarises intent, the pre-limit match count and any count, existence or
        // aggregate value.
        var sb = new System.Text.StringBuilder();
        sb.Append($"intent={result.Intent} matched={result.TotalMatched}");
        // Count has a value only after exists, count, group_count, or when the caller set it.
        if (result.Count.HasValue) sb.Append($" count={result.Count}");
        if (result.Exists) sb.Append(" exists=true");
        if (!string.IsNullOrEmpty(result.AggregateValue)) sb.Append($" aggregate({result.AggregateField})={result.AggregateValue} ({result.AggregateLabel})");
        sb.AppendLine();

        // Identity hits and file hits get a source label only when a domain was recorded for them.
        foreach (var kv in result.IdentityHits)
        {
            var src = result.IdentityHitsDomain.TryGetValue(kv.Key, out var dom) ? $"（来源：{ComposerDomainLabel(dom)}）" : "";
            sb.AppendLine($"identity.{kv.Key}={kv.Value}{src}");
        }
        foreach (var fhit in result.FileHits)
        {
            var fsrc = fhit.Domain == null ? "" : $"（来源：{ComposerDomainLabel(fhit.Domain)}）";
            sb.AppendLine($"file: {fhit.FileName}（{fhit.RelativePath}）{fsrc}");
        }

        if (result.GroupCounts.Count > 0)
        {
            sb.AppendLine($"分组结果（{result.GroupKey}）:");
            foreach (var kv in result.GroupCounts)
                sb.AppendLine($"  {kv.Key}: {kv.Value} 项");
        }
        foreach (var n in result.Notes)
            sb.AppendLine($"注意: {n}");

        sb.AppendLine("rows:");
        foreach (var r in result.Rows)
            AppendRow(sb, r);

        // Execute never sets Fallback or Catalog, so these sections appear only when they are
        // already present on the result.
        if (result.Fallback != null)
        {
            sb.AppendLine($"回退检索（主条件未匹配；以下为放宽后的候选，可能相关但未经证实、可能不完全满足原始条件）: {result.Fallback.Reason}。");
            if (result.Fallback.Rows.Count > 0)
            {
                sb.AppendLine("可能的档案记录：");
                foreach (var r in result.Fallback.Rows)
                    AppendRow(sb, r);
            }
            foreach (var f in result.Fallback.Files)
            {
                var fsrc = f.Domain == null ? "" : $"（来源：{ComposerDomainLabel(f.Domain)}）";
                var missingNote = f.MissingSource ? "（来源文件已移出档案目录）" : "";
                sb.AppendLine($"可能相关的资料文件: {f.FileName}（{f.RelativePath}）{fsrc}{missingNote}" +
                    (string.IsNullOrWhiteSpace(f.Summary) ? "" : " 摘要：" + f.Summary));
            }
            if (result.Fallback.Excerpts.Count > 0)
            {
                sb.AppendLine("相关原文片段（供如实转述，禁止加工成用户未确认的事实）:");
                foreach (var ex in result.Fallback.Excerpts)
                    sb.AppendLine("  " + ex);
            }
        }

        // 目录宽召回补充
        if (result.Catalog != null)
        {
            sb.AppendLine($"目录宽召回补充（开放/复杂查询复查；候选只能按“可能相关”表述）: {result.Catalog.Reason}");
            foreach (var r in result.Catalog.Rows)
                AppendRow(sb, r);
            foreach (var f in result.Catalog.Files)
            {
                var fsrc = string.IsNullOrEmpty(f.Domain) ? "" : $"（来源：{ComposerDomainLabel(f.Domain)}）";
                var m = f.MissingSource ? "（来源文件已移出档案目录）" : "";
                sb.AppendLine($"补充资料: {f.FileName}（{f.RelativePath}）{fsrc}{m}");
            }
            foreach (var ex in result.Catalog.Excerpts)
                sb.AppendLine("  补充片段: " + ex);
            foreach (var rn in result.Catalog.RelationNotes)
                sb.AppendLine("  关系: " + rn);
        }

        return sb.ToString();
    }

    private static void AppendRow(System.Text.StringBuilder sb, ResultRow r)
    {
        // Each row renders as one line of key="value" pairs.
        sb.Append("id=").Append(r.RecordId).Append(" type=").Append(r.Type).Append(" title=\"").Append(r.Title).Append('"');
        if (r.Domain != null) sb.Append(" 来源=\"").Append(ComposerDomainLabel(r.Domain)).Append('"');
        if (!string.IsNullOrEmpty(r.Date)) sb.Append(" date=\"").Append(r.Date).Append('"');
        // Scope and grade are printed only when their rank is recognised, so unparsed text is not
        // shown as a level.
        if (!string.IsNullOrEmpty(r.Scope) && r.ScopeRank > 0) sb.Append(" scope=\"").Append(r.Scope).Append('"');
        if (!string.IsNullOrEmpty(r.Grade) && r.GradeRank > 0) sb.Append(" grade=\"").Append(r.Grade).Append('"');
        foreach (var kv in r.Attributes)
        {
            var (k, v) = kv;
            if (string.IsNullOrEmpty(v)) continue;
            // The date attribute is skipped when it equals the normalized Date already printed.
            if (k == "date" && r.Date != null && v == r.Date) continue; // 已作为独立字段输出
            // Attribute values are cut to their first 60 characters to keep each line bounded.
            sb.Append(" ").Append(k).Append("=\"").Append(v.Length > 60 ? v[..60] : v).Append('"');
        }
        foreach (var c in r.Conflicts)
        {
            var (k, v) = c;
            sb.Append(" [冲突:").Append(k).Append(" ").Append(v).Append(']');
        }
        sb.AppendLine();
    }

    /// <summary>
    /// Any domain key other than "work", including an unrecognised one, gets the personal-archive
    /// label.
    /// </summary>
    private static string ComposerDomainLabel(string domainKey) => domainKey == "work" ? "职场档案" : "个人档案";
}
