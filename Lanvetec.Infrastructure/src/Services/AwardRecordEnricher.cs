/*
 * Fills in missing award_scope and award_grade attributes on award records, either persisting them
 * through injected delegates or returning an enriched copy. Enrich loads every record, keeps the
 * award-type ones and runs inference only for the keys that are absent or blank. Scope inference
 * tries title and attribute keywords, then award_level, issuer and school; the instance path also
 * scans evidence text when that chain ends in Unknown. Grade inference tries an ordinal in the
 * title, then award_level, then honorary-title aliases. Each written value is paired with a
 * confidence string, and an EnrichmentReport counts what was scanned and filled.
 */
using Lanvetec.Core.Models;

namespace Lanvetec.Infrastructure.Services;

/// <summary>
/// Backfills award_scope and award_grade for award records from title, attributes and evidence.
/// Every inferred value is recorded with a confidence in attributes (<c>scope_confidence</c> /
/// <c>grade_confidence</c>).
/// </summary>
public sealed class AwardRecordEnricher
{
    private readonly Func<List<ArchiveRecord>> _getRecords;
    /// <summary>
    /// Receives the record id together with the whole mutated attribute dictionary, not only the
    /// newly added keys.
    /// </summary>
    private readonly Action<long, Dictionary<string, string>> _updateAttributes;
    /// <summary>
    /// Only called through SafeEvidence, so any exception it throws is swallowed and treated as no
    /// evidence.
    /// </summary>
    private readonly Func<long, List<RecordEvidence>> _getEvidence;

    public AwardRecordEnricher(
        Func<List<ArchiveRecord>> getRecords,
        Action<long, Dictionary<string, string>> updateAttributes,
        Func<long, List<RecordEvidence>> getRecordEvidence)
    {
        _getRecords = getRecords;
        _updateAttributes = updateAttributes;
        _getEvidence = getRecordEvidence;
    }

    /// <summary>Backfill award_scope and award_grade from record title/attributes/evidence.</summary>
    public EnrichmentReport Enrich(bool persist = true)
    {
        var report = new EnrichmentReport { Persist = persist };
        // Filtering happens in memory after the full record set is loaded, so cost grows with the
        // whole archive, not just the awards.
        var awards = _getRecords().Where(r => r.RecordType == RecordType.Award).ToList();

        foreach (var r in awards)
        {
            var attrs = r.Attributes();
            // A key that is present but blank counts as missing, and its value gets overwritten
            // below.
            bool hasScope = attrs.ContainsKey("award_scope") && !string.IsNullOrWhiteSpace(attrs["award_scope"]);
            bool hasGrade = attrs.ContainsKey("award_grade") && !string.IsNullOrWhiteSpace(attrs["award_grade"]);
            
            // If both normalized keys exist, skip
            if (hasScope && hasGrade) continue;

            // Scanned counts only records that still needed at least one key; fully populated
            // records are skipped before this line.
            report.Scanned++;
            bool changed = false;

            if (!hasScope)
            {
                var (scope, conf) = InferScope(r, attrs);
                // The enum name is lowercased as stored, e.g. PrefectureCity is written as
                // "prefecturecity".
                attrs["award_scope"] = scope.ToString().ToLowerInvariant();
                attrs["scope_confidence"] = conf.ToString("F2");
                changed = true;
                
                if (scope != AwardScope.Unknown)
                    report.ScopeFilled++;
                else
                    report.ScopeUnknown++;
            }

            if (!hasGrade)
            {
                var grade = InferGrade(r, attrs);
                attrs["award_grade"] = grade.ToString().ToLowerInvariant();
                // Any inferred grade gets the same fixed confidence, whichever rule produced it.
                attrs["grade_confidence"] = grade != AwardGrade.Unknown ? "0.95" : "0.00";
                changed = true;
                
                if (grade != AwardGrade.Unknown)
                    report.GradeFilled++;
            }

            // With persist false the local dictionary is still changed, but nothing is written, so
            // the report acts as a dry run.
            if (changed && persist)
            {
                _updateAttributes(r.RecordId, attrs);
            }
        }

        return report;
    }

    /// <summary>Enrichment on a copy of the attributes, without persistence.</summary>
    public static Dictionary<string, string> EnrichAttributesInMemory(ArchiveRecord rec, Dictionary<string, string> attrs)
    {
        bool hasScope = attrs.ContainsKey("award_scope") && !string.IsNullOrWhiteSpace(attrs["award_scope"]);
        bool hasGrade = attrs.ContainsKey("award_grade") && !string.IsNullOrWhiteSpace(attrs["award_grade"]);

        // The caller's dictionary stays untouched; every inference step below reads and writes the
        // copy.
        var enriched = new Dictionary<string, string>(attrs);

        if (!hasScope)
        {
            // Unlike Enrich, this path never consults evidence, so a scope that appears only in
            // evidence text stays Unknown here.
            var (scope, conf) = InferScopeStatic(rec, enriched);
            enriched["award_scope"] = scope.ToString().ToLowerInvariant();
            enriched["scope_confidence"] = conf.ToString("F2");
        }
        if (!hasGrade)
        {
            // Grade inference runs after scope is written, so the new award_scope and
            // scope_confidence values are among the attribute values it scans.
            var grade = InferGradeStatic(rec, enriched);
            enriched["award_grade"] = grade.ToString().ToLowerInvariant();
            enriched["grade_confidence"] = grade != AwardGrade.Unknown ? "0.95" : "0.00";
        }
        return enriched;
    }

    private (AwardScope, double) InferScope(ArchiveRecord rec, Dictionary<string, string> attrs)
    {
        // Try deterministic inference first
        var (scope, conf) = InferScopeStatic(rec, attrs);
        
        // If unknown, try pulling from evidence text
        if (scope == AwardScope.Unknown)
        {
            var evidences = SafeEvidence(rec.RecordId);
            foreach (var ev in evidences)
            {
                if (string.IsNullOrEmpty(ev.EvidenceText)) continue;
                // Only aliases of at least two characters and only the five administrative levels
                // count; school, college or class matches found in evidence are ignored.
                foreach (var (aliasScope, aliases) in AwardModel.ScopeAliases)
                {
                    foreach (var alias in aliases)
                    {
                        if (alias.Length >= 2 && ev.EvidenceText.Contains(alias) &&
                            (aliasScope is AwardScope.International or AwardScope.National or AwardScope.Provincial or
                             AwardScope.PrefectureCity or AwardScope.CountyDistrict))
                        {
                            // The first evidence item and alias that match decide, so the
                            // iteration order of ScopeAliases settles conflicts between scopes.
                            return (aliasScope, 0.6); // Found in evidence, fairly confident but inferred
                        }
                    }
                }
            }
        }
        
        return (scope, conf);
    }

    // Evidence is best-effort; if the store is unavailable inference falls back to title/attrs only.
    private List<RecordEvidence> SafeEvidence(long recordId)
    {
        try { return _getEvidence(recordId); }
        catch { return new List<RecordEvidence>(); }
    }

    internal static (AwardScope scope, double confidence) InferScopeStatic(ArchiveRecord rec, Dictionary<string, string> attrs)
    {
        // Joins the title with every non-null attribute value, so a keyword anywhere in the
        // attributes counts as strongly as one in the title.
        var titleAndAttrs = rec.Title + " " + string.Join(" ", attrs.Values.Where(v => v != null)!);

        // Strong keywords in title/attributes
        var keywords = new (AwardScope scope, string alias)[]
        {
            (AwardScope.International, "国际"),
            (AwardScope.National, "国家级"),
            (AwardScope.National, "全国"),
            (AwardScope.National, "部级"),
            (AwardScope.National, "省部级"),
            (AwardScope.Provincial, "省级"),
            (AwardScope.PrefectureCity, "市级"),
            (AwardScope.CountyDistrict, "县级"),
            (AwardScope.School, "校级"),
            (AwardScope.CollegeDepartment, "院级"),
            (AwardScope.Class, "班级")
        };

        // The first keyword in array order wins, so broader levels are tested first; a title
        // holding both the international and the county keyword yields International at 0.9.
        foreach (var kv in keywords)
        {
            if (titleAndAttrs.Contains(kv.alias))
            {
                return (kv.scope, 0.9);
            }
        }

        // Check explicit award_level attribute
        if (attrs.TryGetValue("award_level", out var level) && !string.IsNullOrWhiteSpace(level))
        {
            // award_level is consulted only when no keyword matched, and at a lower confidence.
            var parsed = AwardModel.ParseScope(level);
            if (parsed != AwardScope.Unknown)
            {
                return (parsed, 0.8);
            }
        }

        // Check issuer
        var issuer = attrs.GetValueOrDefault("issuer") ?? "";
        // The order of these tests decides ties; an issuer containing both the university keyword
        // and the province keyword returns School at 0.7, because that test comes first.
        if (issuer.Length > 0)
        {
            if (issuer.Contains("国际") || issuer.Contains("世界")) return (AwardScope.International, 0.7);
            if (issuer.StartsWith("中国") || issuer.Contains("全国") || issuer.Contains("国家")) return (AwardScope.National, 0.7);
            if (issuer.Contains("大学")) return (AwardScope.School, 0.7);
            if (issuer.Contains("中学") || issuer.Contains("小学") || issuer.Contains("高中")) return (AwardScope.School, 0.7); // high school level
            if (issuer.Contains("省")) return (AwardScope.Provincial, 0.7);
            // County or district is tested before city, so an issuer containing both yields
            // CountyDistrict at 0.6.
            if (issuer.Contains("县") || issuer.Contains("区")) return (AwardScope.CountyDistrict, 0.6);
            if (issuer.Contains("市")) return (AwardScope.PrefectureCity, 0.6);
        }

        // Check school
        var school = attrs.GetValueOrDefault("school") ?? "";
        // Weakest signal, used only when title, award_level and issuer all gave nothing.
        if (school.Length > 0 && school.Contains("大学"))
        {
            return (AwardScope.School, 0.5);
        }

        return (AwardScope.Unknown, 0.0);
    }

    /// <summary>
    /// Thin wrapper; unlike scope inference, grade inference has no evidence fallback.
    /// </summary>
    private AwardGrade InferGrade(ArchiveRecord rec, Dictionary<string, string> attrs)
    {
        return InferGradeStatic(rec, attrs);
    }

    internal static AwardGrade InferGradeStatic(ArchiveRecord rec, Dictionary<string, string> attrs)
    {
        // First, parse ordinal from title
        var titleGrade = AwardModel.ExtractGradeFromText(rec.Title);
        // Any extracted ordinal decides the result, even if ParseGrade maps it to Unknown, and
        // award_level is then never checked.
        if (titleGrade != null)
        {
            return AwardModel.ParseGrade(titleGrade);
        }

        // Check explicit award_level attribute
        if (attrs.TryGetValue("award_level", out var level) && !string.IsNullOrWhiteSpace(level))
        {
            var parsed = AwardModel.ParseGrade(level);
            if (parsed != AwardGrade.Unknown)
            {
                return parsed;
            }
        }

        // If no ordinal, check for honour aliases
        foreach (var (grade, aliases) in AwardModel.GradeAliases)
        {
            // Only the HonoraryTitle aliases are searched in this last step; other grades come
            // only from an ordinal or award_level.
            if (grade != AwardGrade.HonoraryTitle) continue;
            foreach (var alias in aliases)
            {
                if (rec.Title.Contains(alias) || attrs.Values.Any(v => v != null && v.Contains(alias)))
                {
                    return AwardGrade.HonoraryTitle;
                }
            }
        }

        return AwardGrade.Unknown;
    }

    public sealed class EnrichmentReport
    {
        /// <summary>
        /// ScopeFilled plus ScopeUnknown equals the number of scanned records whose scope had to be
        /// inferred.
        /// </summary>
        public int Scanned { get; set; }
        public int ScopeFilled { get; set; }
        public int GradeFilled { get; set; }
        public int ScopeUnknown { get; set; }
        public bool Persist { get; set; }
    }
}
