/*
 * Rewrites the field names in a model-produced query plan to known field names and reports what
 * changed. Normalize sends each filter through ResolveField, which tries the alias table, then
 * RecordEngine's canonical key, then a snake_case form, each against aliases and the known-field
 * set. Resolved filters are renamed in place and unresolved ones are removed. Both renamed and
 * removed filters are marked suspect in the Report, which BuildFallbackPlan then uses to copy the
 * plan without them.
 */
using Lanvetec.Core.AI;
using Lanvetec.Core.Configuration;
using Lanvetec.Infrastructure.Services;

namespace Lanvetec.Infrastructure.Archive;

/// <summary>
/// 清洗模型给出的查询计划：把「模型爱自创的字段名」收口到真实字段集合里。
///
/// 为什么需要：本地模型输出的 JSON 是自由文本，字段名没有硬约束。它常见两种走样：
/// 换一种写法（education_stage 写成 stage / school_stage）和换一种大小写（EducationStage）。
/// 前者查不到，后者查不到。结果就是「带具体条件、被解析成过宽的类型」然后挤进候选窗口、
/// 最后挑出来的已经不满足原条件。这里只做确定无疑的归一（别名表 + 确定性改写），
/// 不碰分类类别之类带语义词表——那是规则之上再塞词表的老路。
/// </summary>
public static class QueryPlanNormalizer
{
    // 固定核心字段 + 过渡字段 + 结构化档案里所有属性键。
    // 跨类型的查询（competition/practice/internship/award…同时查）每类字段子集都不一样，
    // 只用档案属性键会把 award_scope_rank 这类字段误判成「未知」。
    private static HashSet<string> BuildKnownFields()
    {
        // The set ignores case, so a name differing only in case is still recognized.
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "title", "date", "start_date", "end_date",
            // 属性表里没登记、但查询方案常会点名的过渡字段
            "year", "education_stage", "award_scope", "award_grade", "award_scope_rank", "award_grade_rank"
        };
        foreach (var key in RecordLabels.AttributeLabels.Keys)
            set.Add(key);
        return set;
    }
    /// <summary>
    /// The set is a snapshot taken at type initialization.
    /// </summary>
    private static readonly HashSet<string> KnownFields = BuildKnownFields();

    // 明确的别名 → 真实字段名。只收「同一个意思换了个词」的映射，绝不收分类类别值。
    private static readonly Dictionary<string, string> FieldAliases = new(StringComparer.Ordinal)
    {
        ["stage"] = "education_stage",
        ["school_stage"] = "education_stage",
        ["edu_stage"] = "education_stage",
        ["教育阶段"] = "education_stage",
        ["学段"] = "education_stage"
    };

    public sealed class Report
    {
        /// <summary>
        /// Entries take the form raw→resolved.
        /// </summary>
        public List<string> AliasedFields { get; } = new();
        /// <summary>
        /// Raw names as received, including an empty string for a filter whose field is null.
        /// </summary>
        public List<string> IgnoredFields { get; } = new();
        /// <summary>
        /// Holds the filter instances themselves, which BuildFallbackPlan looks up to exclude them.
        /// </summary>
        internal List<QueryFilter> SuspectFilters { get; } = new();
        public bool Changed => AliasedFields.Count > 0 || IgnoredFields.Count > 0;
    }

    /// <summary>原地清洗计划，返回改动摘要（空表示无改动）。</summary>
    public static Report Normalize(QueryPlan plan)
    {
        var report = new Report();
        // An empty filter list returns an empty report without touching the plan.
        if (plan.Filters.Count == 0) return report;

        var kept = new List<QueryFilter>(plan.Filters.Count);
        foreach (var filter in plan.Filters)
        {
            var raw = filter.Field ?? "";
            var resolved = ResolveField(raw);
            if (resolved is null)
            {
                report.IgnoredFields.Add(raw);
                report.SuspectFilters.Add(filter);
                continue;
            }
            // A result that differs from the raw name only in case is written back silently and
            // not marked suspect. Any other rename is recorded and marked.
            if (!string.Equals(resolved, raw, StringComparison.OrdinalIgnoreCase))
            {
                report.AliasedFields.Add($"{raw}→{resolved}");
                report.SuspectFilters.Add(filter);
            }
            // Kept filters are renamed in place, so the plan and the report's suspect list share
            // the same objects.
            filter.Field = resolved;
            kept.Add(filter);
        }

        // The list is rebuilt only when a filter was dropped, because renames have already taken
        // effect on the shared objects.
        if (kept.Count != plan.Filters.Count)
        {
            plan.Filters.Clear();
            plan.Filters.AddRange(kept);
        }
        return report;
    }

    /// <summary>
    /// 把解析出来的字段名映射回真实字段。优先级：别名表（字面/规范化）→ 已知字段原样返回（含大小写规范化）。
    /// 命不中返回 null，由调用方降回宽查询，绝不静默塞一个编的字段名。
    /// </summary>
    private static string? ResolveField(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var trimmed = raw.Trim();

        // The trimmed raw name is tried first, which covers the Chinese aliases and exact English
        // ones.
        if (FieldAliases.TryGetValue(trimmed, out var aliased)) return aliased;

        var canonical = RecordEngine.CanonicalKey(trimmed);
        // Aliases are checked again on the canonical form before known fields, so an alias still
        // maps after canonicalization.
        if (FieldAliases.TryGetValue(canonical, out var aliasedCanonical)) return aliasedCanonical;
        // Returns the canonical spelling, because the set lookup ignores case.
        if (KnownFields.Contains(canonical)) return canonical;

        // 最后兜一刀：驼峰转下划线再试一次（模型偶尔给驼峰字段名）
        var snake = ToSnakeCase(trimmed);
        if (FieldAliases.TryGetValue(snake, out var aliasedSnake)) return aliasedSnake;
        if (KnownFields.Contains(snake)) return snake;

        return null;
    }

    /// <summary>
    /// Adds an underscore before an uppercase letter that follows a lowercase one or starts a word
    /// after an acronym. For example, EducationStage becomes education_stage and HTTPCode becomes
    /// http_code.
    /// </summary>
    private static string ToSnakeCase(string name)
    {
        var sb = new System.Text.StringBuilder();
        for (var i = 0; i < name.Length; i++)
        {
            var ch = name[i];
            if (char.IsUpper(ch))
            {
                if (i > 0 && (char.IsLower(name[i - 1]) || (i + 1 < name.Length && char.IsLower(name[i + 1]))))
                    sb.Append('_');
                sb.Append(char.ToLowerInvariant(ch));
            }
            else sb.Append(ch);
        }
        return sb.ToString();
    }

    /// <summary>
    /// 构造回退计划：剔除清洗时被改名或无法识别的可疑条件。
    /// 回退计划不带任何会过窄的过滤器，候选池就不会按错误条件被挤掉。
    ///
    /// 先把要剔的条件收拢到一个 HashSet 里，再筛掉它们；保留下来的条件逐个克隆，
    /// 这样下游原地改字段名时不会把这份回退计划一起改了。
    /// </summary>
    public static QueryPlan BuildFallbackPlan(QueryPlan plan, Report report)
    {
        // Unresolved filters have already left the plan after Normalize, so in practice this
        // removes the renamed ones.
        var suspect = new HashSet<QueryFilter>(report.SuspectFilters);
        return new QueryPlan
        {
            Intent = plan.Intent,
            RecordTypes = new List<string>(plan.RecordTypes),
            Filters = plan.Filters
                .Where(f => !suspect.Contains(f))
                .Select(Clone)
                .ToList(),
            AggregateField = plan.AggregateField,
            OrderBy = plan.OrderBy,
            OrderDirection = plan.OrderDirection,
            ReturnAllTies = plan.ReturnAllTies,
            Limit = plan.Limit,
            GroupBy = plan.GroupBy,
            IdentityKey = plan.IdentityKey,
            Note = plan.Note
        };
    }

    /// <summary>
    /// Copies only Field, Op and Value.
    /// </summary>
    private static QueryFilter Clone(QueryFilter f) => new() { Field = f.Field, Op = f.Op, Value = f.Value };
}
