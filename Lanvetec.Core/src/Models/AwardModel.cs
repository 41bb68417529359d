/*
 * Turns free-form award text into AwardScope and AwardGrade values, and turns those values back
 * into Chinese labels. ParseScope and ParseGrade normalize both the input and each alias, then
 * scan the alias tables in order and return the first entry whose alias is a substring, so table
 * order decides overlaps. ExtractGradeFromText instead returns the matching alias string itself,
 * found in the raw text.
 */
namespace Lanvetec.Core.Models;

/// <summary>
/// 奖项颗粒度枚举与中文解析。
/// </summary>
public static class AwardModel
{
    // AwardScope / AwardGrade: the top-level enums of Models/ModelsExtra.cs, whose values are the ranks.

    public const string AttrScope = "award_scope";
    public const string AttrGrade = "award_grade";
    public const string AttrScopeConfidence = "scope_confidence";
    public const string AttrGradeConfidence = "grade_confidence";

    // 单位别名 → 层级。顺序扫描、首个命中胜出（归一化后的子串匹配）。
    public static readonly (AwardScope Scope, string[] Names)[] ScopeAliases =
    {
        (AwardScope.International, new[] { "international", "国际", "国际级", "全球", "世界" }),
        (AwardScope.National, new[] { "national", "国家级", "国家", "全国", "中国", "部级", "省部级" }),
        (AwardScope.Provincial, new[] { "provincial", "省级", "省" }),
        (AwardScope.PrefectureCity, new[] { "prefecture_city", "市级", "地市级", "市" }),
        (AwardScope.CountyDistrict, new[] { "county_district", "县级", "县", "区级", "区" }),
        (AwardScope.School, new[] { "school", "中学", "高中", "初中", "小学" }),
        (AwardScope.University, new[] { "university", "校级", "大学" }),
        (AwardScope.CollegeDepartment, new[] { "college_department", "院级", "学院" }),
        (AwardScope.Class, new[] { "class", "班级", "班" }),
        (AwardScope.Other, new[] { "other", "其他" }),
        (AwardScope.Unknown, new[] { "unknown", "未知", "不确定" }),
    };

    // 等级别名 → 称谓。这里只负责纯字面匹配。
    public static readonly (AwardGrade Grade, string[] Names)[] GradeAliases =
    {
        (AwardGrade.SpecialPrize, new[] { "特等奖", "特别奖" }),
        (AwardGrade.FirstPrize, new[] { "一等奖", "一等" }),
        (AwardGrade.SecondPrize, new[] { "二等奖", "二等" }),
        (AwardGrade.ThirdPrize, new[] { "三等奖", "三等" }),
        (AwardGrade.Gold, new[] { "金奖", "金牌" }),
        (AwardGrade.Silver, new[] { "银奖", "银牌" }),
        (AwardGrade.Bronze, new[] { "铜奖", "铜牌" }),
        (AwardGrade.Excellence, new[] { "优秀奖", "优胜奖", "鼓励奖" }),
        (AwardGrade.HonoraryTitle, new[] {
            "荣誉称号", "优秀学生干部", "优秀团员", "三好学生",
            "优秀志愿者", "奖学金",
        }),
        (AwardGrade.Other, new[] { "其他", "other" }),
        (AwardGrade.Unknown, new[] { "未知", "unknown" }),
    };

    // ---- 解析（字面 + 别名归一） ----------------------------------------------

    /// <summary>把原始字符串解析成层级枚举；无法识别时返回 Unknown。</summary>
    public static AwardScope ParseScope(string? raw)
    {
        var k = Normalize(raw);
        // Null, blank, or input made only of spaces, underscores and hyphens normalizes to an
        // empty key and returns Unknown.
        if (k.Length == 0) return AwardScope.Unknown;
        // Substring matching takes the first hit in table order, so broader entries must come
        // first. For example "国家级" hits National before "省" could match, and "市级" would match
        // Provincial if "省" were listed first. School stands before University, so a middle
        // school's "中学校级" is not taken for a university's "校级".
        foreach (var (scope, names) in ScopeAliases)
            foreach (var n in names)
                if (k.Contains(Normalize(n))) return scope;
        // Input that matches no alias ends here as Unknown, the same result as input that matches
        // the Unknown aliases.
        return AwardScope.Unknown;
    }

    /// <summary>把原始字符串解析成等级枚举；无法识别时返回 Unknown。</summary>
    public static AwardGrade ParseGrade(string? raw)
    {
        var k = Normalize(raw);
        if (k.Length == 0) return AwardGrade.Unknown;
        // Uses the same first-hit scan as ParseScope. For example, "一等奖学金" contains "一等奖" and
        // yields FirstPrize, because FirstPrize comes before HonoraryTitle's "奖学金" in
        // GradeAliases.
        foreach (var (grade, names) in GradeAliases)
            foreach (var n in names)
                if (k.Contains(Normalize(n))) return grade;
        return AwardGrade.Unknown;
    }

    /// <summary>
    /// Any value without its own arm, including Unknown, is labelled "未知". University and School
    /// both read as 校级 and are told apart by the qualifier in brackets.
    /// </summary>
    public static string ScopeLabel(AwardScope s) => s switch
    {
        AwardScope.International => "国际级",
        AwardScope.National => "国家级",
        AwardScope.Provincial => "省级",
        AwardScope.PrefectureCity => "市级",
        AwardScope.CountyDistrict => "县级",
        AwardScope.University => "校级（大学）",
        AwardScope.CollegeDepartment => "院级",
        AwardScope.School => "校级（中学）",
        AwardScope.Class => "班级",
        AwardScope.Other => "其他",
        _ => "未知",
    };

    public static string GradeLabel(AwardGrade g) => g switch
    {
        AwardGrade.SpecialPrize => "特等奖",
        AwardGrade.FirstPrize => "一等奖",
        AwardGrade.SecondPrize => "二等奖",
        AwardGrade.ThirdPrize => "三等奖",
        AwardGrade.Gold => "金奖",
        AwardGrade.Silver => "银奖",
        AwardGrade.Bronze => "铜奖",
        AwardGrade.Excellence => "优秀奖",
        AwardGrade.HonoraryTitle => "荣誉称号",
        AwardGrade.Other => "其他",
        _ => "未知",
    };

    /// <summary>层级序数（Unknown=0）。</summary>
    public static int ScopeRank(AwardScope s) => (int)s;

    /// <summary>等级序数（Unknown=0）。</summary>
    public static int GradeRank(AwardGrade g) => (int)g;

    /// <summary>从原文中抠等级称谓（只匹配别名表里的称谓，荣誉称号与其他不计）。</summary>
    public static string? ExtractGradeFromText(string? text)
    {
        // Returns the first alias, in table order, that appears verbatim in the text, rather than
        // an enum. The text is not normalized, so matching is exact and case-sensitive. Null or
        // blank text returns null.
        if (string.IsNullOrWhiteSpace(text)) return null;
        foreach (var (grade, names) in GradeAliases)
        {
            foreach (var n in names)
            {
                if (n.Length < 2) continue;
                // Within each grade the longer alias comes first, so "荣获二等奖" returns "二等奖" rather
                // than "二等".
                if (!text.Contains(n)) continue;
                // Aliases of Other and HonoraryTitle are skipped, so text that holds only terms
                // such as "三好学生" or "奖学金" returns null.
                if (grade == AwardGrade.Other || grade == AwardGrade.HonoraryTitle) continue;
                return n;
            }
        }
        return null;
    }

    /// <summary>
    /// Trims the input, lowercases it with the invariant culture and removes ASCII spaces,
    /// underscores and hyphens. For example, "Prefecture-City" and the alias "prefecture_city" both
    /// become "prefecturecity". Full-width spaces are kept.
    /// </summary>
    private static string Normalize(string? s) =>
        (s ?? "").Trim().ToLowerInvariant().Replace(" ", "").Replace("_", "").Replace("-", "");

    /// <summary>
    /// Every value except Unknown counts as known, including Other.
    /// </summary>
    public static bool IsKnown(AwardScope s) => s != AwardScope.Unknown;
    public static bool IsKnown(AwardGrade g) => g != AwardGrade.Unknown;
}
