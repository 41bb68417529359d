/*
 * Decides which archive value, if any, may prefill one form field. The field's labels are mapped
 * to a category and record key, and intent keys are refused. The key is then tried in a fixed
 * precedence: current-state values with a freshness note, identity values normalized for their
 * field, then values from work records. Work records fill the field only when they agree. Every
 * path returns a Match, which is empty apart from key and category when nothing applies.
 */
using Lanvetec.Core.Configuration;
using Lanvetec.Core.Models;

namespace Lanvetec.Infrastructure.Forms;

/// <summary>
/// 字段 ↔ 个人档案匹配。
/// 乱填比不填更糟：稳定身份信息按 identity 中的值填充；取值型 field 取档案里记录的当前值，
/// 过期时打上提示；工作档案记录中出现多个不同取值时视为冲突，只返回候选值，不填入。
/// </summary>
public static class FormArchiveMatcher
{
    /// <summary>
    /// 解析出可以拿来查档案的规范键。来源（登记簿 AI 输出）带语言标签就直接解析它；
    /// 来源没带标签、只有这边的识别结果有标签时，退而求其次用识别结果的标签。
    /// </summary>
    public static (string Category, string RecordKey)? ResolveKey(string? sourceLabel, string? aiLabel)
    {
        // The recognized label is tried not only when the source label is blank but also when the
        // source label is present yet maps to no key.
        var key = string.IsNullOrWhiteSpace(sourceLabel) ? null : AppConfig.TryMapLabel(sourceLabel!);
        if (key == null && !string.IsNullOrWhiteSpace(aiLabel)) key = AppConfig.TryMapLabel(aiLabel!);
        return key;
    }

    // 从工作档案记录里按键去重取值的字段（学号、班级、年级）。
    private static readonly HashSet<string> RecordMatchKeys = new(StringComparer.Ordinal)
    {
        "student_id",
        "grade_class",
        "grade",
    };

    // 用户未确认的转系方向属于"意图"，不能作为可用的当前字段值。
    private static readonly HashSet<string> NeverAutoFillKeys = new(StringComparer.Ordinal)
    {
        "intended_dept",
        "accept_transfer",
    };

    /// <summary>
    /// 为一个字段解析个人档案值。取值型字段返回档案中记录的当前值及其记录时间，
    /// 身份字段返回规范化后的身份值，工作档案字段只在取值唯一时返回，否则列出冲突值。
    /// </summary>
    public static Match TryMatch(string? sourceLabel, string? aiLabel,
        IReadOnlyDictionary<string, string> identity, IReadOnlyList<ArchiveRecord> records,
        IReadOnlyDictionary<string, (string Value, DateTime At)> currentStates,
        IReadOnlyCollection<string>? extraRecordKeys = null)
    {
        var m = new Match();
        var key = ResolveKey(sourceLabel, aiLabel);
        if (key == null) return m;
        var (category, recordKey) = key.Value;

        // This check runs before CanonicalKey is set, so an intent key returns a wholly empty
        // Match, the same as an unmapped label.
        if (NeverAutoFillKeys.Contains(recordKey)) return m;

        m.CanonicalKey = recordKey;
        m.Category = category;

        // 取值型 field 已知有过期可能：像"20周岁"、"学堂1号楼201"这些，
        // 记录时间超出有效期（见 AppConfig.FreshnessDays，未配置时按 365 天）后
        // 需要提示用户确认是否仍然有效。
        if (AppConfig.CurrentStateKeys.Contains(recordKey) && currentStates != null
            && currentStates.TryGetValue(recordKey, out var cs) && !string.IsNullOrWhiteSpace(cs.Value))
        {
            m.Value = cs.Value.Trim();
            m.FromArchive = true;
            m.FreshnessNote = $"档案中记录为 {m.Value}（记录于 {cs.At:yyyy-MM-dd}）";
            // Example: a value recorded 400 days ago, with no configured period, exceeds the
            // 365-day default and is marked stale. The comparison is strict, so exactly 365.0 days
            // still counts as fresh.
            var days = (DateTime.Now - cs.At).TotalDays;
            var threshold = AppConfig.FreshnessDays(recordKey).GetValueOrDefault(365);
            if (days > threshold)
            {
                m.StaleCurrentState = true;
                m.FreshnessNote += "，请确认是否仍然有效";
            }
            return m;
        }

        // 稳定身份值按字段语义规范化后填充。
        if (AppConfig.IdentityKeys.Contains(recordKey))
        {
            // A blank or missing identity value still returns here, with key and category set but
            // no value. Records are never consulted for identity keys.
            if (identity.TryGetValue(recordKey, out var v) && !string.IsNullOrWhiteSpace(v))
            {
                var normalized = ValueNormalizer.NormalizeIdentityValue(recordKey, v!);
                m.Value = normalized.Value;
                m.Transformed = normalized.Transformed;
                m.FromArchive = true;
                return m;                        // identity.json 有了就别去遍历 records
            }
            return m;
        }

        // 从工作档案记录：集合内去重（同一个值附着多份文档不算冲突），只有
        // 区分得出来的多个值才算冲突、不自动填（宁可让人自己挑也不乱猜）。
        var recordKeySet = extraRecordKeys == null
            ? RecordMatchKeys
            : RecordMatchKeys.Concat(extraRecordKeys).ToHashSet(StringComparer.Ordinal);
        if (recordKeySet.Contains(recordKey))
        {
            var distinct = new List<string>();
            var recordIds = new List<long>();
            foreach (var rec in records)
            {
                if (rec.Attributes().TryGetValue(recordKey, out var v) && !string.IsNullOrWhiteSpace(v))
                {
                    var t = v.Trim();
                    // Values are trimmed and compared ordinally, so case differences make distinct
                    // values while surrounding spaces do not. Only the first record carrying each
                    // value keeps its id.
                    if (distinct.FindIndex(x => string.Equals(x, t, StringComparison.Ordinal)) < 0)
                    { distinct.Add(t); recordIds.Add(rec.RecordId); }
                }
            }
            // Example: records holding "2021001", " 2021001 " and "2021002" give two distinct
            // values, which is a conflict. Without the third record, Value is "2021001" and
            // RecordIds lists only the first record.
            if (distinct.Count == 1)
            {
                m.Value = distinct[0]; m.FromArchive = true;
                m.RecordIds.Add(recordIds[0]);
            }
            else if (distinct.Count > 1)
            {
                m.ConflictValues.AddRange(distinct);
            }
            return m;
        }

        // 其余字段不从档案取值。
        return m;
    }

    /// <summary>
    /// Value is set only when a fill is allowed, and ConflictValues only when work records
    /// disagree.
    /// </summary>
    public sealed class Match
    {
        public string? CanonicalKey { get; set; }
        public string? Category { get; set; }
        public string? Value { get; set; }
        public bool FromArchive { get; set; }
        public bool Transformed { get; set; }
        public string? FreshnessNote { get; set; }
        public bool StaleCurrentState { get; set; }
        public List<long> RecordIds { get; } = new();
        public List<string> ConflictValues { get; } = new();
    }
}
