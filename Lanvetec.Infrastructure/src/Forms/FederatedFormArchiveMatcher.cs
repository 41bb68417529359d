/*
 * Combines per-domain archive matches into one form-field answer. TryMatch resolves the label to a
 * canonical key and runs FormArchiveMatcher.TryMatch once for each supplied domain. It then
 * reconciles the results according to the domain preference. Domains that agree on a trimmed value
 * have their domains and record ids merged. Disagreeing values are returned as cross-domain
 * candidates or conflict values, with no value chosen, except that a preferred domain holding a
 * value always supplies Value.
 */
using Lanvetec.Core.Configuration;
using Lanvetec.Core.Models;
using Lanvetec.Infrastructure.Archive;

namespace Lanvetec.Infrastructure.Forms;

/// <summary>多档案联合时的表单匹配：逐域调用单域 FormArchiveMatcher 后合并结果。
/// 多域值一致时合并来源；值不同时只收集候选与冲突值，不替用户选择。</summary>
public static class FederatedFormArchiveMatcher
{
    /// <summary>联合匹配的结果。</summary>
    public sealed class FederatedMatch
    {
        /// <summary>规范化表单标签 key。</summary>
        public string? CanonicalKey { get; set; }
        /// <summary>归档大类。</summary>
        public string? Category { get; set; }
        /// <summary>选中的值。</summary>
        public string? Value { get; set; }
        /// <summary>是否从档案命中值。</summary>
        public bool FromArchive { get; set; }
        /// <summary>单域匹配器给出的转换标记。</summary>
        public bool Transformed { get; set; }
        /// <summary>命中的 current_* 状态是否已陈旧。</summary>
        public bool StaleCurrentState { get; set; }
        /// <summary>时效提示（来自命中的记录）。</summary>
        public string? FreshnessNote { get; set; }
        /// <summary>命中值来自哪些域。多域值一致时合并。</summary>
        public List<ArchiveDomain> Domains { get; } = new();
        /// <summary>单域内互相冲突的不同值。只在候选页如实展示，不帮用户选。</summary>
        public List<string> ConflictValues { get; } = new();
        /// <summary>跨域候选：各域读到的不同值及其来源域，由调用方决定要不要使用。</summary>
        public List<(ArchiveDomain Domain, string Value)> CrossDomainCandidates { get; } = new();
        /// <summary>匹配到的记录 id（域内）。</summary>
        public List<long> RecordIds { get; } = new();
    }

    /// <summary>
    /// Marks the result as archive-sourced even if m.FromArchive is false. Callers here pass only
    /// matches already filtered to FromArchive with a non-blank value. It appends to Domains
    /// without a duplicate check, so it is only called on a fresh result.
    /// </summary>
    private static void FillFromMatch(FederatedMatch target, ArchiveDomain domain, FormArchiveMatcher.Match m)
    {
        target.Value = m.Value;
        target.FromArchive = true;
        target.Transformed = m.Transformed;
        target.StaleCurrentState = m.StaleCurrentState;
        target.FreshnessNote = m.FreshnessNote;
        target.Domains.Add(domain);
        target.RecordIds.AddRange(m.RecordIds);
    }

    /// <summary>
    /// The order of domainData matters: when agreeing values are merged, the first domain's raw
    /// value and first non-empty FreshnessNote are kept. If the label cannot be resolved, the
    /// result is entirely empty.
    /// </summary>
    public static FederatedMatch TryMatch(
        string? sourceLabel,
        string? aiLabel,
        IReadOnlyList<FederatedArchiveReader.DomainFormData> domainData,
        FormDomainPreference preference)
    {
        var result = new FederatedMatch();

        // 解析规范化 key / category。
        var key = FormArchiveMatcher.ResolveKey(sourceLabel, aiLabel);
        if (key is null) return result;

        var (category, canonicalKey) = key.Value;
        result.CanonicalKey = canonicalKey;
        result.Category = category;

        var organizationOnly = AppConfig.OrganizationKeys.Contains(canonicalKey);

        // 按 preference 逐域调用单域匹配器，再合并结果。
        var domainMatches = new List<(ArchiveDomain Domain, FormArchiveMatcher.Match? Match)>();

        foreach (var dd in domainData)
        {
            // Organization keys are matched only against the Work domain; other domains are
            // skipped, so they add no candidates or conflicts.
            if (organizationOnly && dd.Domain != ArchiveDomain.Work) continue;

            // The Work domain passes AppConfig.WorkFormMatchKeys as allowed keys; every other
            // domain passes null.
            var allowedKeys = dd.Domain == ArchiveDomain.Work
                ? AppConfig.WorkFormMatchKeys
                : null;

            var m = FormArchiveMatcher.TryMatch(
                sourceLabel, aiLabel,
                dd.Identity, dd.Records, dd.CurrentStates,
                allowedKeys);

            domainMatches.Add((dd.Domain, m));
        }

        // ---- 优先偏好域 ----
        if (preference is FormDomainPreference.HealthPreferred or FormDomainPreference.WorkPreferred)
        {
            // Only HealthPreferred and WorkPreferred take this branch; any other preference falls
            // through to the unweighted merge below.
            var prefDomain = preference == FormDomainPreference.WorkPreferred
                ? ArchiveDomain.Work
                : ArchiveDomain.Health;

            // When no entry for the preferred domain has a match, FirstOrDefault yields a default
            // tuple with a null Match, which the pattern checks below treat as having no value.
            var pref = domainMatches.FirstOrDefault(p => p.Domain == prefDomain && p.Match is not null);
            var nonPref = domainMatches.Where(p => p.Domain != prefDomain && p.Match is not null).ToList();

            // 如果偏好域有一个有效值：优先使用，不再展开冲突。
            // 非偏好域的不同值只作为候选补充展示。
            if (pref.Match is { FromArchive: true } prefOk && !string.IsNullOrWhiteSpace(prefOk.Value))
            {
                FillFromMatch(result, prefDomain, prefOk);

                // Other domains never replace the preferred value. An equal value adds only its
                // domain and record ids; its Transformed, stale and freshness flags are not
                // merged.
                foreach (var other in nonPref)
                {
                    if (!other.Match!.FromArchive || string.IsNullOrWhiteSpace(other.Match.Value))
                        continue;

                    // 两个域值相同：合并域列表。
                    if (string.Equals(other.Match.Value.Trim(), result.Value!.Trim(), StringComparison.Ordinal))
                    {
                        // Equality is ordinal after trimming, so " A " from one domain joins "A"
                        // from another, while "a" becomes a candidate.
                        if (!result.Domains.Contains(other.Domain))
                            result.Domains.Add(other.Domain);
                        result.RecordIds.AddRange(other.Match.RecordIds);
                    }
                    else
                    {
                        // 不同：不加 Domains，只记为跨域候选。
                        if (!result.CrossDomainCandidates.Any(c => c.Domain == other.Domain && c.Value == other.Match.Value))
                        {
                            // The candidate keeps the untrimmed value, and the duplicate check
                            // compares untrimmed values.
                            result.CrossDomainCandidates.Add((other.Domain, other.Match.Value));
                        }
                    }
                }

                return result;
            }

            // 偏好域无有效值：改用非偏好域的值或候选。
            var altValues = nonPref
                .Where(p => p.Match!.FromArchive && !string.IsNullOrWhiteSpace(p.Match.Value))
                .ToList();

            if (altValues.Count == 1)
            {
                FillFromMatch(result, altValues[0].Domain, altValues[0].Match!);
                return result;
            }

            if (altValues.Count > 1)
            {
                // 非偏好域之间值一致则合并，否则列为候选。
                var distinctAlt = altValues
                    .Select(p => p.Match!.Value!.Trim())
                    .Distinct(StringComparer.Ordinal)
                    .ToList();

                // The other domains agree after trimming. Transformed and StaleCurrentState become
                // true if any of them set it, and Value is the first domain's raw text.
                if (distinctAlt.Count == 1)
                {
                    result.Value = altValues[0].Match!.Value;
                    result.FromArchive = true;
                    result.Transformed = altValues.Any(p => p.Match!.Transformed);
                    result.StaleCurrentState = altValues.Any(p => p.Match!.StaleCurrentState);
                    result.FreshnessNote = altValues.Select(p => p.Match!.FreshnessNote).FirstOrDefault(n => !string.IsNullOrEmpty(n));

                    foreach (var a in altValues)
                    {
                        result.Domains.Add(a.Domain);
                        result.RecordIds.AddRange(a.Match!.RecordIds);
                    }
                }
                else
                {
                    // Disagreeing values are all listed without de-duplication, and Value stays
                    // null.
                    foreach (var a in altValues)
                        result.CrossDomainCandidates.Add((a.Domain, a.Match!.Value!));
                }
            }

            // 偏好域自身有冲突值时也暴露出来。
            if (pref.Match is { ConflictValues.Count: > 1 })
            {
                // Also reached after a value was filled from other domains, so a result can carry
                // both a Value and the preferred domain's conflicts. A single conflict value is
                // not reported.
                if (!result.Domains.Contains(prefDomain))
                    result.Domains.Add(prefDomain);
                result.ConflictValues.AddRange(pref.Match.ConflictValues);
            }

            return result;
        }

        // ---- 无偏好：多域一致则合并，否则暴露候选与冲突 ----
        var valid = domainMatches
            .Where(p => p.Match is { FromArchive: true } && !string.IsNullOrWhiteSpace(p.Match.Value))
            .ToList();

        if (valid.Count >= 2)
        {
            var values = valid
                .Select(p => p.Match!.Value!.Trim())
                .Distinct(StringComparer.Ordinal)
                .ToList();

            if (values.Count == 1)
            {
                // Example: Health gives "Beijing" with no note, and Work gives "Beijing " that is
                // stale and has a note. With Health first, the result is Value "Beijing",
                // StaleCurrentState true, Work's note, and Domains [Health, Work].
                result.Value = valid[0].Match!.Value;
                result.FromArchive = true;
                result.Transformed = valid.Any(p => p.Match!.Transformed);
                result.StaleCurrentState = valid.Any(p => p.Match!.StaleCurrentState);
                result.FreshnessNote = valid.Select(p => p.Match!.FreshnessNote).FirstOrDefault(n => !string.IsNullOrEmpty(n));

                foreach (var v in valid)
                {
                    result.Domains.Add(v.Domain);
                    result.RecordIds.AddRange(v.Match!.RecordIds);
                }
                return result;
            }

            // On disagreement Value stays null and every valid domain becomes a candidate.
            // Conflict values are appended from each domain reporting more than one, without
            // adding that domain to Domains.
            foreach (var v in valid)
                result.CrossDomainCandidates.Add((v.Domain, v.Match!.Value!));

            foreach (var p in domainMatches.Where(p => p.Match is { ConflictValues.Count: > 1 }))
                result.ConflictValues.AddRange(p.Match!.ConflictValues);

            return result;
        }

        if (valid.Count == 1)
        {
            var (domain, m) = valid[0];
            FillFromMatch(result, domain, m!);
            return result;
        }

        // No domain has a value: only domains with more than one conflict value are reported, so a
        // search that finds nothing returns empty lists.
        foreach (var p in domainMatches.Where(p => p.Match is { ConflictValues.Count: > 1 }))
        {
            result.Domains.Add(p.Domain);
            result.ConflictValues.AddRange(p.Match!.ConflictValues);
        }

        return result;
    }

    /// <summary>档案域的显示名称。</summary>
    public static string DomainLabel(ArchiveDomain domain) => domain switch
    {
        ArchiveDomain.Work => "职场档案",
        _ => "个人档案"
    };
}
