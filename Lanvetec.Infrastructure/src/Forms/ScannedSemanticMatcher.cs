/*
 * Turns stored archive records into form values with fixed rules. Identity fields go through a
 * path table to an identity key, and the value is read from the supplied identity map. Each
 * repeated section (education, work, honors, family) keeps only records of certain types and
 * builds one row per record. Attributes are read by their canonical key, then by aliases. The
 * record title fills in when the main name field is missing, and dates are formatted for display.
 * Every row gets a key made from chosen fields; rows with an empty key are dropped, and for each
 * key only the first row is kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lanvetec.Core.Configuration;
using Lanvetec.Core.Models;

namespace Lanvetec.Infrastructure.Forms;

/// <summary>
/// Result of one identity lookup: Value stays null and FromArchive false unless MatchIdentity finds
/// a non-blank value.
/// </summary>
public sealed class ScannedMatchValue
{
    public string? Value { get; set; }
    public bool FromArchive { get; set; }
    public List<long> SourceRecordIds { get; } = new();
}

/// <summary>
/// One row of a repeated section, built from a single archive record; Values only holds fields
/// whose text was non-blank.
/// </summary>
public sealed class ScannedGroupRow
{
    public List<long> SourceRecordIds { get; } = new();
    /// <summary>
    /// The ordinal comparer makes field names match exactly and case-sensitively.
    /// </summary>
    public Dictionary<string, string> Values { get; } = new(StringComparer.Ordinal);

    /// <summary>组内去重键。为空或重复的行会被跳过。</summary>
    public string DedupKey { get; set; } = "";
}

/// <summary>
/// 扫描模式的纯确定性语义引擎。从已入库的档案记录中按语义抽取可用值。
/// 全程零 AI。
/// </summary>
public static class ScannedSemanticMatcher
{
    /// <summary>
    /// 语义路径 → 身份属性键。
    /// </summary>
    public static readonly Dictionary<string, string> IdentityPathMap =
        new(StringComparer.Ordinal)
        {
            // 档案字段 → IdentityKeys 的键
            { "basic.name", "name" },
            { "basic.gender", "gender" },
            { "basic.birth_date", "birth_date" },
            { "basic.political_status", "political_status" },
            { "basic.ethnicity", "ethnicity" },
            { "basic.native_place", "native_place" },
            { "basic.marital_status", "marriage_status" },
            { "basic.household_type", "hukou" },
            { "basic.id_number", "id_number" },
            { "basic.mobile", "phone" },
            { "basic.home_phone", "home_phone" },
            { "basic.email", "email" },
            { "basic.current_address", "address" },
            { "basic.registered_address", "registered_address" },
            { "basic.registered_postcode", "registered_postcode" },
            { "basic.current_postcode", "postcode" },
            { "basic.height", "height" },
            { "basic.weight", "weight" },
            { "basic.blood_type", "blood_type" },
            { "basic.issuing_authority", "issuing_authority" },
            { "basic.street_or_community", "street_or_community" },
            // 紧急联系人：不可识别
            { "emergency_contact.name", "__never_match__" },
            { "emergency_contact.relation", "__never_match__" },
            { "emergency_contact.phone", "__never_match__" },
        };

    /// <summary>
    /// 基本信息：按 IdentityKeys 的 key→value 语义键精确匹配。
    /// </summary>
    public static ScannedMatchValue MatchIdentity(string semanticPath, Dictionary<string, string> identity)
    {
        ScannedMatchValue result = new();
        // A path missing from the map gives an empty result, so callers see Value null and
        // FromArchive false.
        if (!IdentityPathMap.TryGetValue(semanticPath, out string? key))
        {
            return result;
        }

        // Paths mapped to the sentinel are known but are never filled from identity data.
        if (key == "__never_match__")
        {
            return result;
        }

        // A blank identity value counts as absent; a filled value is stored trimmed.
        if (identity.TryGetValue(key, out string? v) && !string.IsNullOrWhiteSpace(v))
        {
            result.Value = v.Trim();
            result.FromArchive = true;
        }

        return result;
    }

    /// <summary>
    /// 教育经历：每条 EducationStay 记录各成一行，去重后返回。
    /// </summary>
    public static List<ScannedGroupRow> MatchEducation(IEnumerable<ArchiveRecord> records)
    {
        List<ScannedGroupRow> rows = new();
        foreach (ArchiveRecord r in records)
        {
            // 仅 EducationStay
            if (r.RecordType != RecordType.Education)
            {
                continue;
            }

            Dictionary<string, string> attrs = r.Attributes();
            // If neither "school" nor its aliases have text, the trimmed record title is used
            // instead.
            string school = Attr(attrs, "school");
            if (string.IsNullOrEmpty(school))
            {
                school = r.Title.Trim();
            }

            ScannedGroupRow row = new();
            row.SourceRecordIds.Add(r.RecordId);
            SetIf(row, "school", school);
            SetIf(row, "start_date", DateDisplay(r.StartDate));
            SetIf(row, "end_date", DateDisplay(r.EndDate));
            SetIf(row, "major", Attr(attrs, "major"));
            // 学历优先取 degree，再取 education_level
            SetIf(row, "education_level", Attr(attrs, "degree").Length > 0
                ? Attr(attrs, "degree")
                : Attr(attrs, "education_level"));
            // education_level is not part of the key, so records that differ only in level
            // collapse to the first one.
            row.DedupKey = DedupOf(row.Values, "school", "start_date", "end_date", "major");
            // The key is empty only when school (title included), dates and major are all blank;
            // such records produce no row.
            if (row.DedupKey.Length > 0)
            {
                rows.Add(row);
            }
        }

        return Deduplicate(rows);
    }

    /// <summary>
    /// 工作(职业)经历：匹配 WorkStay / PrimeMinisterResolution / AppointmentRecord / PromotionInstrument。
    /// </summary>
    public static List<ScannedGroupRow> MatchPractice(IEnumerable<ArchiveRecord> records)
    {
        List<ScannedGroupRow> rows = new();
        foreach (ArchiveRecord r in records)
        {
            // Records of any of these four types become work rows; all other types are skipped.
            if (r.RecordType != RecordType.Work
                && r.RecordType != RecordType.PrimeMinisterResolution
                && r.RecordType != RecordType.AppointmentRecord
                && r.RecordType != RecordType.PromotionInstrument)
            {
                continue;
            }

            Dictionary<string, string> attrs = r.Attributes();
            // 工作：优先 organization，其次标题
            string org = Attr(attrs, "organization");
            if (org.Length == 0)
            {
                org = r.Title.Trim();
            }

            ScannedGroupRow row = new();
            row.SourceRecordIds.Add(r.RecordId);
            SetIf(row, "organization", org);
            SetIf(row, "start_date", DateDisplay(r.StartDate));
            SetIf(row, "end_date", DateDisplay(r.EndDate));
            // The position attribute, or one of its aliases, becomes the row's description.
            SetIf(row, "description", Attr(attrs, "position"));
            row.DedupKey = DedupOf(row.Values, "organization", "start_date", "end_date", "description");
            if (row.DedupKey.Length > 0)
            {
                rows.Add(row);
            }
        }
        return Deduplicate(rows);
    }

    /// <summary>
    /// 奖惩记录：匹配 AwardDecision / PunishmentDecision / PraiseCommendation。
    /// </summary>
    public static List<ScannedGroupRow> MatchHonors(IEnumerable<ArchiveRecord> records)
    {
        List<ScannedGroupRow> rows = new();
        foreach (ArchiveRecord r in records)
        {
            if (r.RecordType != RecordType.AwardDecision
                && r.RecordType != RecordType.PunishmentDecision
                && r.RecordType != RecordType.PraiseCommendation)
            {
                continue;
            }

            Dictionary<string, string> attrs = r.Attributes();
            string name = Attr(attrs, "award_name");
            if (name.Length == 0)
            {
                name = r.Title.Trim();
            }

            ScannedGroupRow row = new();
            row.SourceRecordIds.Add(r.RecordId);
            // A "date" attribute wins over the record's StartDate; for example, "2020-05-12" is
            // shown as "2020.05".
            SetIf(row, "date", DateDisplay(Attr(attrs, "date").Length > 0 ? Attr(attrs, "date") : r.StartDate));
            SetIf(row, "honor_name", name);
            SetIf(row, "issuer", Attr(attrs, "issuer"));
            // Two records with the same honor name, date and issuer count as duplicates.
            row.DedupKey = DedupOf(row.Values, "honor_name", "date", "issuer");
            if (row.DedupKey.Length > 0)
            {
                rows.Add(row);
            }
        }
        return Deduplicate(rows);
    }

    /// <summary>
    /// 家庭成员：每条 FamilyChange 记录各成一行。
    /// </summary>
    public static List<ScannedGroupRow> MatchFamily(IEnumerable<ArchiveRecord> records)
    {
        List<ScannedGroupRow> rows = new();
        foreach (ArchiveRecord r in records)
        {
            if (r.RecordType != RecordType.Family)
            {
                continue;
            }

            Dictionary<string, string> attrs = r.Attributes();
            string name = Attr(attrs, "name");
            if (name.Length == 0)
            {
                name = r.Title.Trim();
            }

            ScannedGroupRow row = new();
            row.SourceRecordIds.Add(r.RecordId);
            SetIf(row, "name", name);
            SetIf(row, "relation", Attr(attrs, "relation"));
            SetIf(row, "age", Attr(attrs, "age"));
            // 职业取 position 属性
            SetIf(row, "occupation", Attr(attrs, "position"));
            SetIf(row, "organization", Attr(attrs, "organization"));
            // Only name and relation identify a family row, so a change of age or organization
            // alone does not add another row.
            row.DedupKey = DedupOf(row.Values, "name", "relation");
            if (row.DedupKey.Length > 0)
            {
                rows.Add(row);
            }
        }
        return Deduplicate(rows);
    }

    // ========================================================================
    // 私有辅助
    // ========================================================================

    /// <summary>
    /// 从档案属性字典中读取值：先读规范键，缺失时按候选顺序尝试别名。
    /// </summary>
    private static string Attr(Dictionary<string, string> attrs, string key)
    {
        // 1. 先直接读 key
        if (attrs.TryGetValue(key, out string? got))
        {
            // If the canonical key exists it decides the result, even when blank: aliases are not
            // tried and "" is returned, and null also becomes "".
            return (got ?? "").Trim();
        }

        // 2. 按候选顺序尝试别名
        string[] candidates = key switch
        {
            "school" => new[] { "school_name", "院校", "学校" },
            "major" => new[] { "专业", "major_name" },
            "degree" => new[] { "学历", "学位" },
            "issuer" => new[] { "issuing_organization", "颁发单位", "颁发机构" },
            "organization" => new[] { "单位", "工作单位" },
            "position" => new[] { "职务", "担任职务" },
            "relation" => new[] { "关系", "与本人关系" },
            _ => Array.Empty<string>(),
        };

        // The first alias with non-blank text wins, in array order. Keys with no alias list, such
        // as "date", "age" or "name", can only come from the direct key.
        foreach (string c in candidates)
        {
            if (attrs.TryGetValue(c, out string? v) && !string.IsNullOrWhiteSpace(v))
            {
                return v.Trim();
            }
        }
        return "";
    }

    private static void SetIf(ScannedGroupRow row, string key, string value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            // Values are trimmed, and a key set again overwrites the earlier value; blank input
            // leaves the row unchanged.
            row.Values[key] = value.Trim();
        }
    }

    /// <summary>
    /// yyyy-MM-dd / yyyy-MM → 展示 yyyy.MM；其余原样返回。
    /// </summary>
    private static string DateDisplay(string? d)
    {
        if (string.IsNullOrWhiteSpace(d))
        {
            return "";
        }

        string s = d.Trim();
        // Full dates keep year and month: "2019-07-01" becomes "2019.07".
        if (s.Length == 10 && s[4] == '-' && s[7] == '-')
        {
            return s.Substring(0, 4) + "." + s.Substring(5, 2);
        }
        // Only the separator at index 4 is checked: "2019-07" becomes "2019.07".
        if (s.Length == 7 && s[4] == '-')
        {
            return s.Substring(0, 4) + "." + s.Substring(5, 2);
        }
        if (s.Length == 4)
        {
            // 仅年：原样保留
            return s;
        }
        // Any other form, such as "2019/07", is returned trimmed but otherwise unchanged.
        return s;
    }

    /// <summary>将各键的规范化非空值按 "|" 拼接作为组内去重键。</summary>
    private static string DedupOf(Dictionary<string, string> values, params string[] keys)
    {
        // A missing key adds an empty part. Empty parts are dropped when joining, so school "A",
        // start "2010.09" and no other fields give two normalized parts joined by one "|".
        List<string> parts = keys.Select(k =>
            values.TryGetValue(k, out string? v) ? AppConfig.Normalize(v) : "").ToList();
        return string.Join("|", parts.Where(p => p.Length > 0));
    }

    private static List<ScannedGroupRow> Deduplicate(List<ScannedGroupRow> rows)
    {
        HashSet<string> seen = new(StringComparer.Ordinal);
        List<ScannedGroupRow> result = new();
        foreach (ScannedGroupRow r in rows)
        {
            // Rows with a blank key are dropped here as well, so callers cannot pass them through.
            if (string.IsNullOrEmpty(r.DedupKey))
            {
                continue;
            }

            // The first row in input order wins; later rows with the same key are discarded
            // together with their source record ids.
            if (seen.Add(r.DedupKey))
            {
                result.Add(r);
            }
        }

        return result;
    }
}
