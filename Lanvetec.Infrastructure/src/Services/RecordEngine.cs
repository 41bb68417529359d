/*
 * Turns raw extracted record candidates into normalized records, computes rule-based fingerprints
 * and loose match keys, and decides how an incoming record relates to records already stored.
 * Normalize is the entry point: it maps field keys, cleans values, reformats dates and fills in a
 * missing title. Its output is then fed to ComputeSignature, to the Award/Education loose-key
 * helpers, or to Decide. Decide compares attributes pairwise using ConflictCompareValue, the
 * date-precision helpers and the award-level compatibility check. The only shared state is the
 * static regexes and lookup tables, which are read-only after type initialization.
 * UpgradeDatePrecision is the only member that mutates a caller's dictionary.
 */
using System.Text;
using System.Text.RegularExpressions;
using Lanvetec.Core.AI;
using Lanvetec.Core.Configuration;
using Lanvetec.Core.Models;

namespace Lanvetec.Infrastructure.Services;

/// <summary>
/// 记录引擎（规则版 · 不依赖 AI）：给定抽取出的 RecordCandidate，产出：
///  1) 归一化后的字段（日期、名称符号）
///  2) 记录指纹（signature）—— 用于辨别「同一份资料」
///  3) 与既有记录的合并决定（新建 / 合并 / 冲突 / 重复）
///  4) 冲突字段详细说明
///
/// 设计原则：
///  ─ 不学习、不存储任何样本文本；只用规则 + 字段值
///  ─ 先把"能确定为同一份资料"的记录合并到一条
///  ─ 真正矛盾的字段才留待对比确认，避免噪音
/// </summary>
public static class RecordEngine
{
    // 组件 1：normalize

    public static string NormalizeText(string s)
    {
        // Null, empty or all-whitespace input yields "", never null, so callers can compare and
        // call Contains on the result directly.
        if (string.IsNullOrWhiteSpace(s)) return "";
        var sb = new System.Text.StringBuilder();
        foreach (var c in s)
        {
            // Dashes, brackets and fullwidth punctuation are all dropped, along with spaces and
            // symbols. For example "Hello, World!" becomes "helloworld", and "2020—2023" becomes
            // "20202023".
            if (char.IsWhiteSpace(c) || char.IsPunctuation(c) || char.IsSymbol(c)) continue;
            sb.Append(char.ToLowerInvariant(c));
        }
        return sb.ToString();
    }

    /// 日期归一化：支持 2024年9月 / 2024-09-15 / 2024/9/5 / 2024 / 范围（2020—2023） / 学年 等常见格式
    /// 输出统一：
    ///   - 完整日期 → yyyy-MM-dd；
    ///   - 仅年月 → yyyy-MM；
    ///   - 仅年 → yyyy；
    ///   - 范围 / 学年 → 原样保留（"2020—2023" / "2024-2025学年"），避免被误判；
    ///   - 解析不出 → 返回原文。
    ///
    /// 改进（2026-04-27）：
    ///   原版"任何 2010-2029 年都被转成 yyyy"导致日期精度丢失
    ///   （"2026-3-12" 被压成 "2026"）。现在先尝试 yyyy-M-d / yyyy-M 两种完整格式，
    ///   只有当字符串里没有月/日信息时才退到纯年份。
    private static readonly Regex DateFullRegex      = new(@"(\d{4})\s*[年./\-]\s*(\d{1,2})\s*[月./\-]?\s*(\d{1,2})?");
    private static readonly Regex DateYearMonthRegex = new(@"(\d{4})\s*[年./\-]\s*(\d{1,2})\s*月");
    /// <summary>
    /// The year must be 19xx or 20xx and stand as a whole word between word boundaries. It is also
    /// used to pull the year back out of already-normalized dates.
    /// </summary>
    private static readonly Regex DateYearRegex      = new(@"\b(19\d{2}|20\d{2})\b");
    /// <summary>
    /// Entries are removed in array order, so "一等奖" is stripped before "一等奖学金" is tried; "一等奖学金"
    /// therefore loses its first three characters and leaves "学金".
    /// </summary>
    private static readonly string[] LevelSuffixes   = { "一等奖", "二等奖", "三等奖", "特等奖", "优秀奖", "金奖", "银奖", "铜奖", "一等奖学金", "二等奖学金", "三等奖学金" };
    private static readonly string[] TitleSuffixes   = { "证书", "证明", "奖状", "荣誉证书" };
    private static readonly string[] AwardNoiseWords = { "荣誉", "证书", "奖状", "证明", "评优", "五四", "活动", "称号", "荣获", "获得", "同学", "年度" };
    /// <summary>
    /// Matches a four-digit year optionally followed by a separator, up to four more digits and
    /// "年". After NormalizeText, "2020-2021学年" becomes "20202021学年", and the match removes
    /// "20202021".
    /// </summary>
    private static readonly Regex YearTokenRegex      = new(@"\d{4}[年—~－-]?\d{0,4}年?");
    /// <summary>
    /// Removes the whole ordinal, so "第十九届" and "第3次" disappear entirely rather than leaving the
    /// number behind.
    /// </summary>
    private static readonly Regex OrdinalRegex        = new(@"第[一二三四五六七八九十0-9]+[届次期]");

    /// 单独清除的噪声前缀：孤立的第X（后面不接届/次/期），连同数字整体去掉，如"第十九"→""。
    private static readonly Regex OrdinalPrefixRegex  = new(@"第[一二三四五六七八九十0-9]*");

    /// 清除 ≥2 位孤立数字（年份后缀"20"、排名值"10"等），避免被误当作 title 关键词。
    /// 不去除单个数字（"3D"设计、"985"工程等项目名需要保留）。
    private static readonly Regex PureDigitTokenRegex = new(@"(?:^|\D)\d{2,4}(?:\D|$)");

    /// 中文数字 → 阿拉伯数字映射（单个中文数字字符）。
    private static string NormalizeChineseDigits(string s) =>
        s.Replace("零", "0").Replace("一", "1").Replace("二", "2").Replace("三", "3").Replace("四", "4")
         .Replace("五", "5").Replace("六", "6").Replace("七", "7").Replace("八", "8").Replace("九", "9");

    // 组件 2：signature（指纹）

    public static string NormalizeDate(string? raw)
    {
        // Blank input returns null even though the declared return type is non-nullable; YearOf
        // and Normalize rely on that null to skip or fall back.
        if (string.IsNullOrWhiteSpace(raw)) return null!;
        raw = raw.Trim();
        if (raw.Length == 0) return null!;

        // 范围 / 学年：原样保留
        // 2020—2023 / 2020~2023 / 2024-2025学年度 / 2024-2025学年
        if (raw.Contains('—') || raw.Contains('~') || raw.Contains("学年度") || raw.Contains("学年"))
            return raw;

        // 完整日期优先试 yyyy-M-d / yyyy.M.d / yyyy年M月d日
        var m = DateFullRegex.Match(raw);
        // Only a match that also captured a day is treated as a full date. For example "2024/9/5"
        // gives 2024, 9, 5 and returns "2024-09-05". The day is checked only against 1–31, not
        // against the month, so "2024-02-31" is returned as "2024-02-31".
        if (m.Success && m.Groups[3].Success)
        {
            var mm = int.Parse(m.Groups[2].Value);
            var dd = int.Parse(m.Groups[3].Value);
            // 合法范围校验：1–12 月，1–31 日
            if (mm >= 1 && mm <= 12 && dd >= 1 && dd <= 31)
                return $"{m.Groups[1].Value}-{mm:D2}-{dd:D2}";
            // 月/日不合法：退到纯年份
            return m.Groups[1].Value;
        }

        // 次优：yyyy-M（无日）→ yyyy-MM
        m = DateFullRegex.Match(raw);
        // The same regex is run again here, so this branch is reached only when a match exists but
        // has no day group. For example "2024年9月" returns "2024-09", while "2024-13" returns just
        // "2024".
        if (m.Success)
        {
            var mm = int.Parse(m.Groups[2].Value);
            if (mm >= 1 && mm <= 12)
                return $"{m.Groups[1].Value}-{mm:D2}";
            return m.Groups[1].Value;
        }

        // 再退：纯年份
        m = DateYearRegex.Match(raw);
        // Returns only the year digits. For example "Summer 2019" gives "2019".
        if (m.Success)
            return m.Groups[1].Value;

        // Unparseable text is returned trimmed but otherwise unchanged, so callers can receive a
        // non-date string here.
        return raw;
    }

    /// 统一取一条记录的「年份」：
    /// 优先 date / start_date / end_date / issue_date 四个可能字段里的年份，
    /// 都没有就退到已规范化的 startDate。
    public static string YearOf(Dictionary<string, string> attrs, string? startDate)
    {
        // Keys are tried in this fixed order, and the first one whose normalized value contains a
        // year wins. A preserved range like "2020—2023" yields its first year, 2020.
        foreach (var key in new[] { "date", "start_date", "end_date", "issue_date" })
        {
            if (!attrs.TryGetValue(key, out var raw)) continue;
            var norm = NormalizeDate(raw);
            if (norm is null) continue;
            var m = DateYearRegex.Match(norm);
            if (m.Success) return m.Groups[1].Value;
        }
        if (!string.IsNullOrEmpty(startDate))
        {
            var m = DateYearRegex.Match(startDate);
            if (m.Success) return m.Groups[1].Value;
        }
        // An empty string means no year. The loose matchers and signatures treat an empty year as
        // "unknown", not as a value to compare.
        return "";
    }

    /// <summary>
    /// Reduces an award name to the core words used for matching. For example "第十九届校园歌手大赛一等奖" loses
    /// "一等奖" and then the ordinal "第十九届", leaving "校园歌手大赛". The steps run in a fixed order:
    /// ordinals are removed before Chinese digits are converted, so "第一届" is still caught by the
    /// ordinal regex.
    /// </summary>
    private static string AwardCore(string title, Dictionary<string, string> attrs)
    {
        // A non-empty award_name attribute takes precedence over the title; an empty award_name
        // falls back to the title.
        var name = attrs.TryGetValue("award_name", out var an) && an.Length > 0 ? an : title;
        var n = NormalizeText(name);

        foreach (var suf in LevelSuffixes) n = n.Replace(NormalizeText(suf), "");

        // 「第X届 / 第X次 / 第X期」先整体清掉
        n = OrdinalRegex.Replace(n, "");

        // 孤立的「第X」（后面不接届/次/期）整体去掉（"第十九"→""）
        n = OrdinalPrefixRegex.Replace(n, "");

        // 中文数字 一/二/三 → 1/2/3；让"第一届"和"第1届"被识别为同一个数字 token
        n = NormalizeChineseDigits(n);

        // 年份 / 学年种类噪声（"2021年"、"2020-2021学年"、"2021学年"...）
        n = YearTokenRegex.Replace(n, "");

        // 连字符清空让"20-21"和"20—21"被合并成同一段数字；
        // 数字相邻则会被当成一个 token，不会影响单个"3D"这类独立数字。
        n = n.Replace("-", "");

        // 2–4 位孤立数字（如「排名10」里的 10、「20」学年后缀）→ 空格分隔
        n = PureDigitTokenRegex.Replace(n, " ");

        // 结构化词
        n = n.Replace("学年度", "").Replace("学年", "").Replace("学期", "").Replace("上", "").Replace("下", "");

        // Noise words and the structural words above are removed as substrings anywhere in the
        // string. This includes lone "上" and "下". The digit-token step before it also replaces the
        // adjacent non-digit on each side of a match with the space: "排名10强" becomes "排 ".
        foreach (var w in AwardNoiseWords) n = n.Replace(w, "");

        // Trim only removes spaces at the ends, so inner spaces left by the digit-token step stay
        // part of the core.
        return n.Trim();
    }

    /// 把 award_level 字面值归一：
    /// 地理/层级维度词（省级/县级/市级/校级/厅级/部级/国家级/省部级）返回空串，表示"不参与比对"；
    /// 其他值（单一等次词如特等/金/银/铜/优秀/一等 等）返回归一化后的原值。
    private static string NormalizeAwardLevel(string level)
    {
        var n = NormalizeText(level);
        // Scope-type levels return "", which AwardLooseMatch and ComputeSignature treat as "no
        // level". Grade words pass through normalized, for example "一等奖" stays "一等奖".
        return n is "省级" or "县级" or "市级" or "校级" or "厅级" or "部级" or "国家级" or "省部级"
            ? "" : n;
    }

    /// 放宽级别进行奖项记录匹配：
    /// 不要求完全一致，key = (年份, 标准化级别, 标准化奖项名)。
    public static (string Year, string Level, string Core) AwardLooseKey(string title, Dictionary<string, string> attrs, string? startDate)
    {
        var year = YearOf(attrs, startDate);
        // A missing award_level gives "", which is the same as a scope-only level.
        var lv = attrs.TryGetValue("award_level", out var l) ? NormalizeAwardLevel(l) : "";
        return (year, lv, AwardCore(title, attrs));
    }

    /// 判定两条 key 是否视为"同一份奖项"：
    ///   ① 核心名必须非空；
    ///   ② 年份尊重缺失：一方为空 → 视为可能；
    ///   ③ 级别尊重缺失：一方为空 → 视为可能；
    ///   ④ 年份双方同缺或同有：核心名相等或互相包含即匹配；仅一方有年份：核心名须精确相等。
    public static bool AwardLooseMatch(
        (string Year, string Level, string Core) a,
        (string Year, string Level, string Core) b)
    {
        // Trace: ("2021","","校园歌手大赛") against ("","一等奖","歌手大赛"). The year and level checks pass
        // because one side of each is empty. Only one side has a year, so the cores must be equal,
        // and they are not, so the result is false. With both years "2021", containment alone
        // would make it true.
        if (a.Core.Length == 0 || b.Core.Length == 0) return false;
        if (a.Year.Length > 0 && b.Year.Length > 0 && a.Year != b.Year) return false;
        if (a.Level.Length > 0 && b.Level.Length > 0 && a.Level != b.Level) return false;
        // 同缺或同有年份：核心名"完全相等"或"包含"即匹配
        if ((a.Year.Length == 0) == (b.Year.Length == 0))
            return a.Core == b.Core || a.Core.Contains(b.Core) || b.Core.Contains(a.Core);
        // 仅一方有年份 → 核心名精确相等
        return a.Core == b.Core;
    }

    /// 剥掉「就读经历」「学习」等结构化词，让「建华学校就读经历」和「建华学校」归成同一项。
    ///
    /// 仅在指纹/匹配阶段使用，不修改已落库的原文（避免丢失用户原始表达）。
    private static readonly string[] SchoolNoiseSuffixes = { "就读经历", "学习经历", "就读", "学习", "经历" };

    /// <summary>
    /// Used only for matching keys; the stored school text is left as it was.
    /// </summary>
    private static string SchoolCore(string schoolOrTitle)
    {
        var n = NormalizeText(schoolOrTitle);
        // Longer suffixes come first, so "就读经历" is removed whole before "就读" or "经历" could split
        // it. For example "建华学校初中就读经历" becomes "建华学校初中". Removal happens anywhere in the string,
        // not just at the end.
        foreach (var suf in SchoolNoiseSuffixes) n = n.Replace(suf, "");
        return n;
    }

    /// 从 title 推断学段：title 含「初中/高中/小学/本科/预科/硕士/博士/专科」之一就视为学段。
    /// 用于 stage 字段为空时，仍能把"建华学校初中"和"建华学校初中就读经历"判为可能同一项。
    private static string InferStage(string title)
    {
        // The first stage in list order wins, so a title containing both "初中" and "高中" reports
        // "初中".
        var n = NormalizeText(title);
        foreach (var st in new[] { "初中", "高中", "小学", "本科", "预科", "硕士", "博士", "专科" })
            if (n.Contains(st)) return st;
        return "";
    }

    /// 学业跨记录宽匹配键 (v0.4.7T-r8)：只看核心意图
    ///   school_core = SchoolCore(school || title)  剥「就读经历」"学习经历" 后缀
    ///   stage       = stage 字段值；为空时从 title 推断
    ///   year        = YearOf(...) 用作弱约束（值缺失时不强制）
    public static (string SchoolCore, string Stage, string Year) EducationLooseKey(
        string title, Dictionary<string, string> attrs, string? startDate)
    {
        // Without a school attribute the whole title is used, so the core can include stage words.
        // For example "建华学校初中" still contains "建华学校" and matches by containment.
        var schoolRaw = attrs.TryGetValue("school", out var sr) && sr.Length > 0 ? sr : title;
        var schoolCore = SchoolCore(schoolRaw);
        // An explicit stage field always wins over inference, even if the title suggests a
        // different stage.
        var stage = attrs.TryGetValue("stage", out var st) && st.Length > 0
            ? NormalizeText(st)
            : InferStage(title);
        var year = YearOf(attrs, startDate);
        return (schoolCore, stage, year);
    }

    /// 学业宽匹配判定 (v0.4.7T-r8)：
    ///   1) school_core 必须非空且至少一方"包含"另一方（`建华小学` 包含在 `建华小学第二分校`）
    ///   2) stage 双方都填了且不一致 → 视为不同（初中 vs 高中）；缺失则放行
    ///   3) year 双方都填了且不一致 → 视为不同；缺失则放行
    public static bool EducationLooseMatch(
        (string SchoolCore, string Stage, string Year) a,
        (string SchoolCore, string Stage, string Year) b)
    {
        // Unlike Decide's school check, containment here has no minimum length, so a very short
        // core such as a single character can contain-match many schools.
        if (a.SchoolCore.Length == 0 || b.SchoolCore.Length == 0) return false;
        if (a.SchoolCore != b.SchoolCore &&
            !a.SchoolCore.Contains(b.SchoolCore) &&
            !b.SchoolCore.Contains(a.SchoolCore)) return false;
        // Stage and year are weak constraints: each rejects the pair only when both sides are
        // non-empty and the values differ.
        if (a.Stage.Length > 0 && b.Stage.Length > 0 && a.Stage != b.Stage) return false;
        if (a.Year.Length > 0 && b.Year.Length > 0 && a.Year != b.Year) return false;
        return true;
    }

    /// <summary>
    /// 规则指纹：把「同一份资料」定义为 (类型, 归一化名称, 归一化日期, 关键附加特征)。
    /// 不同 STAGE/班级/排名等次的重复资料会有不同附加特征，被判定为不同指纹 → 进入冲突判定。
    ///
    /// 改进（2026-02-?）：award 类型用"核心名 + 年份 + award_level"组合指纹
    ///   - 同一张获奖证书，AI 这次抽"第十九届"明天抽"十九"，原 title 前缀被剥掉后核心名一致 → 合并到一条；
    ///   - 不同奖项（课堂三等奖 vs 精神文明学生）核心名 / level 任一不同 → 指纹差 → 冲突判定。
    /// </summary>
    public static string ComputeSignature(
        RecordType type, string title,
        Dictionary<string, string> attrs, string? startDate = null)
    {
        // The same year rule as the loose keys is used, so a record with no recognizable date has
        // an empty year segment in its signature.
        var year = YearOf(attrs, startDate);

        // 按类型取关键附加特征
        var keyPart = "";
        switch (type)
        {
            // Award signatures return early and omit the normalized title and type name. Two
            // titles that differ only in ordinal, level suffix or year therefore share a
            // signature, provided the level agrees.
            case RecordType.Award:
            {
                var core = AwardCore(title, attrs);
                var level = attrs.TryGetValue("award_level", out var lv) ? NormalizeAwardLevel(lv) : "";
                return $"award|{core}|{year}|{level}";
            }
            case RecordType.Education:
            {
                // Raw school and stage are normalized but not passed through SchoolCore, so
                // "建华学校就读经历" and "建华学校" produce different signatures here.
                var school = attrs.TryGetValue("school", out var s) ? NormalizeText(s) : "";
                var stage  = attrs.TryGetValue("stage",  out var g) ? NormalizeText(g) : "";
                keyPart = $"{school}|{stage}";
                break;
            }
            case RecordType.Certificate:
            {
                // The number attribute is consulted only when certificate_number is absent. A
                // present but empty certificate_number gives an empty key part.
                keyPart = attrs.TryGetValue("certificate_number", out var cn) ? NormalizeText(cn)
                         : attrs.TryGetValue("number",            out var n)  ? NormalizeText(n) : "";
                break;
            }
            case RecordType.Work:
            {
                var pos = attrs.TryGetValue("position", out var p) ? NormalizeText(p) : "";
                var org = attrs.TryGetValue("organization", out var o) ? NormalizeText(o) : "";
                keyPart = $"{pos}|{org}";
                break;
            }
            // Every attribute takes part, sorted by key so that dictionary insertion order cannot
            // change the signature. Any differing value, such as another dose, gives another
            // signature.
            case RecordType.Vaccination:
                // 疫苗接种：记录按接种剂次/日期区分，名称可匹配，剂次不同→ 不是同一条
                keyPart = string.Join("|",
                    attrs.OrderBy(kv => kv.Key).Select(kv => kv.Key + "=" + NormalizeText(kv.Value)));
                break;
            // Basic records depend only on title and year. Types not listed in the switch also get
            // an empty key part.
            case RecordType.Basic:
                keyPart = ""; // 每个用户基本信息只有一条
                break;
        }

        // Example: a Work record titled "Intern" with position "Intern", no organization and no
        // date gives "work|intern||intern|". Empty segments keep the field positions fixed.
        return $"{type.ToString().ToLowerInvariant()}|{NormalizeText(title)}|{year}|{keyPart}";
    }

    /// 剥掉常见等次后缀与证书类后缀（"一等奖"→""、"证书"→""）。
    private static string StripLevelAndSuffix(string s)
    {
        // The suffixes are normalized before replacing, so the input must already be NormalizeText
        // output for them to match.
        foreach (var suf in LevelSuffixes) s = s.Replace(NormalizeText(suf), "");
        foreach (var suf in TitleSuffixes) s = s.Replace(NormalizeText(suf), "");
        return s;
    }

    /// 供 Discovery 报告使用；award 走 AwardCore，其它类型走 NormalizeText。
    public static string LooseCore(
        RecordType type, string title, Dictionary<string, string> attrs)
    {
        // Only awards get the stripping treatment. Every other type is compared by its normalized
        // title alone, and its attributes are ignored.
        return type == RecordType.Award
            ? AwardCore(title, attrs)
            : NormalizeText(title);
    }

    /// <summary>
    /// 真实姓名启发式（0.4.5）：
    /// 命中"2–4 个纯汉字 + 不含通用黑名单词"即视为可信的真实姓名；
    /// 否则视为占位/污染（如「用户」「同学」），由调用方忽略或降权。
    /// </summary>
    public static bool LooksLikeRealName(string name)
    {
        // Example: "用户名" passes the length and ideograph checks but contains "用户", so it is
        // rejected.
        if (string.IsNullOrWhiteSpace(name)) return false;
        var s = name.Trim();
        // The length is counted in UTF-16 units after trimming, so names of 1 or 5+ characters
        // fail before the character check.
        if (s.Length < 2 || s.Length > 4) return false;
        // 必须全部是汉字（CJK Unified Ideographs 基本区 U+4E00–U+9FFF）
        if (!s.All(c => c >= 0x4E00 && c <= 0x9FFF)) return false;
        // The check is a substring test, so any name containing single-character entries such as
        // "男", "女" or "无" is rejected.
        if (GenericNameBlocklist.Any(s.Contains)) return false;
        return true;
    }

    private static readonly HashSet<string> GenericNameBlocklist = new(StringComparer.Ordinal)
    {
        "用户", "同学", "学生", "本人", "姓名", "某某", "未知", "申请人", "考生",
        "家长", "监护人", "新生儿", "儿童", "婴儿", "小朋友", "无", "男", "女",
    };

    // ═══════════════════════════════════════════════════════════════
    //   A 阶段（归一化抽取）：字段别名映射
    //   LLM 偶尔会吐出非规范 key（如 issuing_organization / company），
    //   归一化层统一把它们映射到 AppConfig.IdentityKeys 中的规范 key；不认识的保留原样。
    // ═══════════════════════════════════════════════════════════════

    private static readonly Dictionary<string, string> KeyAliases = new(StringComparer.Ordinal)
    {
        // 身份字段别名
        ["issuing_organization"] = "issuer",
        ["issuingorg"]           = "issuer",
        ["颁发机构"]             = "issuer",
        ["颁发单位"]             = "issuer",
        ["issue_date"]           = "date",
        ["颁发日期"]             = "date",
        ["获奖日期"]             = "date",
        // 业务字段别名
        ["award"]                = "award_name",
        ["奖项"]                 = "award_name",
        ["level"]                = "award_level",
        ["等级"]                 = "award_level",
        ["teacher"]              = "instructor",
        ["指导老师"]             = "instructor",
        ["指导教师"]             = "instructor",
        ["class"]                = "grade_class",
        ["班级"]                 = "grade_class",
        ["school_name"]          = "school",
        ["学校"]                 = "school",
        ["name_of_award"]        = "award_name",
        ["organization"]         = "organization",
    };

    /// <summary>
    /// Maps an incoming key to its canonical form. Lookup happens after lowercasing and removing
    /// all whitespace, so alias keys must be written lowercase with no spaces. For example "
    /// School_Name " becomes "school_name" and then "school"; unknown keys come back in the cleaned
    /// form.
    /// </summary>
    public static string CanonicalKey(string key)
    {
        // A null key becomes "", which then maps to "" since it has no alias.
        var k = (key ?? "").Trim().ToLowerInvariant()
                            .Where(c => !char.IsWhiteSpace(c))
                            .ToArray() is { } arr ? new string(arr) : "";
        return KeyAliases.TryGetValue(k, out var canonical) ? canonical : k;
    }

    /// 把抽取候选归一化为一条记录：
    ///   - 主体不是用户的候选，仅在机构档案中且确为机构资料时保留（标记为机构主体），否则丢弃；
    ///   - 标题或字段提到疫苗/接种的一律归为疫苗记录；
    ///   - 字段 key 走别名映射，值去掉"（推断）"等尾注，日期字段统一格式；
    ///   - 身份字段单独存放，可信姓名同时记为 recipient；
    ///   - 标题缺失时按类型由关键字段拼出。
    public static NormalizedRecord? Normalize(RecordCandidate c, ArchiveDomain domain = default)
    {
        // Builds a NormalizedRecord from a candidate, or returns null when the candidate is null
        // or its subject is rejected.
        if (c is null) return null;

        var asOrganization = false;
        // Only an explicit false counts as "not the user"; an unset value is treated as the user's
        // own record.
        if (c.SubjectIsUser == false)
        {
            // Non-user candidates survive only in an organization archive and only when they pass
            // the organization test; otherwise the whole candidate is dropped.
            if (domain != ArchiveDomain.Organization || !LooksLikeOrganizationRecord(c))
                return null;
            asOrganization = true;
        }

        var type = AppConfig.ParseRecordType(c.RecordType);
        var allText = c.Title + " " + string.Join(" ", c.Attributes.Values);
        // The vaccine keywords override any parsed type, including Award, when they appear in the
        // title or in any attribute value.
        if (allText.Contains("疫苗") || allText.Contains("接种"))
            type = RecordType.Vaccination;

        var rec = new NormalizedRecord
        {
            Type = type,
            Confidence = c.Confidence,
            SubjectIsUser = c.SubjectIsUser != false,
            Summary = string.IsNullOrWhiteSpace(c.Summary) ? null : c.Summary.Trim(),
            StartDate = NormalizeDate(c.StartDate),
            EndDate = NormalizeDate(c.EndDate),
        };
        if (asOrganization)
        {
            rec.SubjectIsUser = false;
            rec.Attributes["subject_entity_kind"] = "organization";
        }

        foreach (var (rawKey, rawValue) in c.Attributes)
        {
            if (rawValue is null) continue;
            var value = rawValue.Trim();
            if (value.Length == 0) continue;
            // Only a trailing annotation is removed. For example "2021年（推断）" becomes "2021年". A
            // value that was nothing but the annotation is then skipped.
            value = Regex.Replace(value, "[（(]?(?:推断|未明示|疑似|待确认)[）)]?$", "").Trim();
            if (value.Length == 0) continue;

            // When two raw keys map to the same canonical key, the later one in enumeration order
            // overwrites the earlier value.
            var key = CanonicalKey(rawKey);
            // This runs after alias mapping, so "level" and "等级" have already become award_level;
            // only the listed scope and grade keys are renamed here, and only for awards.
            if (type == RecordType.Award)
            {
                key = key switch
                {
                    "scope" or "级别" or "获奖级别" => "award_scope",
                    "grade" or "等次" or "奖项等级" => "award_grade",
                    _ => key
                };
            }

            if (AppConfig.IdentityKeys.Contains(key))
            {
                // A name that fails the real-name test is kept as an ordinary attribute. It is not
                // treated as identity and does not become the recipient.
                if (key == "name" && !LooksLikeRealName(value))
                {
                    rec.Attributes[key] = value;
                }
                else
                {
                    rec.IdentityAttributes[key] = value;
                    if (key == "name") rec.Attributes["recipient"] = value;
                }
            }
            else if (key is "start_date" or "end_date")
            {
                var date = NormalizeDate(value);
                // The candidate's own StartDate or EndDate takes precedence; the attribute fills
                // it only when that normalized to null.
                if (key == "start_date" && rec.StartDate is null) rec.StartDate = date;
                if (key == "end_date" && rec.EndDate is null) rec.EndDate = date;
                rec.Attributes[key] = date ?? value;
            }
            else if (key == "date")
            {
                rec.Attributes["date"] = NormalizeDate(value) ?? value;
            }
            else
            {
                rec.Attributes[key] = value;
            }
        }

        var title = (c.Title ?? "").Trim();
        // A fallback title is built only when the candidate gave none. Certificate titles can use
        // the name attribute only when that name failed the real-name test, since accepted names
        // are kept in IdentityAttributes.
        if (title.Length == 0)
        {
            title = type switch
            {
                RecordType.Award       => JoinAttr(rec.Attributes, "award_name", "award_level", "period"),
                RecordType.Education   => JoinAttr(rec.Attributes, "school", "stage", "grade_class"),
                RecordType.Certificate => JoinAttr(rec.Attributes, "title", "name", "number"),
                RecordType.Work        => JoinAttr(rec.Attributes, "position", "organization"),
                RecordType.Basic       => "基本信息",
                _ => rec.Attributes.TryGetValue("title", out var t) ? t : rec.Summary ?? "",
            };
        }
        // If the fallback produced nothing, vaccination records get a fixed placeholder and other
        // types get their type label.
        if (title.Length == 0)
            title = type == RecordType.Vaccination ? "未命名资料" : RecordLabels.RecordTypeLabel(type);
        // The title is cut to 200 UTF-16 units.
        rec.Title = title.Length > 200 ? title.Substring(0, 200) : title;

        // This covers a candidate that supplied a recipient field but no accepted name: the
        // recipient is promoted to the identity name.
        if (!rec.IdentityAttributes.ContainsKey("name") && rec.Attributes.TryGetValue("recipient", out var recipient))
            rec.IdentityAttributes["name"] = recipient;

        // Null evidence entries are skipped; the rest are added in their original order.
        foreach (var ev in c.Evidence)
        {
            if (ev is not null) rec.Evidence.Add(ev);
        }
        return rec;
    }

    /// 按给定顺序取出存在且非空的字段值，去重后以 " · " 连接。
    private static string JoinAttr(Dictionary<string, string> attrs, params string[] keys)
    {
        // Missing keys and empty values are skipped, and duplicates are removed. Example:
        // award_name "歌手大赛", award_level "一等奖" and no period give "歌手大赛 · 一等奖".
        var values = keys.Where(attrs.ContainsKey)
                         .Select(k => attrs[k])
                         .Where(v => v.Length > 0)
                         .Distinct()
                         .ToList();
        return string.Join(" · ", values);
    }

    // ═══════════════════════════════════════════════════════════════
    //   A 阶段：组织实体识别（防止 LLM 把机构资料错误归到 user_profile）
    // ═══════════════════════════════════════════════════════════════

    /// 命中这些 key 时极大概率是机构主体（公司/学校/单位）的属性，
    /// 与"人"的身份属性 (name/身份证/身份证号) 明显不同。
    private static readonly HashSet<string> OrganizationAttributeKeys = new(StringComparer.Ordinal)
    {
        "company_name", "credit_code", "registered_address", "office_address",
        "legal_representative", "company_phone", "company_email", "business_scope",
        "org_name", "unified_social_credit_code", "uscc",
    };

    /// <summary>
    /// These keywords are matched as substrings of the raw title, so any title containing "有限" or
    /// "银行" counts as an organization.
    /// </summary>
    private static readonly string[] OrganizationTitleKeywords =
        { "公司", "集团", "企业", "有限", "股份", "事务所", "银行", "研究院", "工作室", "工厂", "商行" };

    /// 判断候选记录的主体是否为机构：
    ///   显式类型为 Organization → 是；
    ///   含机构专属属性 key（公司名、统一社会信用代码等，或同时含 credit 与 code 的 key）→ 是；
    ///   否则看 title 是否含公司/集团/银行等机构关键词。
    public static bool LooksLikeOrganizationRecord(RecordCandidate c)
    {
        if (c is null) return false;
        if (AppConfig.ParseRecordType(c.RecordType) == RecordType.Organization)
            return true;
        foreach (var key in c.Attributes.Keys)
        {
            // Keys are only trimmed and lowercased here, without alias mapping. A key like
            // "CreditCode" becomes "creditcode" and passes the credit+code test below.
            var canon = (key ?? "").Trim().ToLowerInvariant();
            if (OrganizationAttributeKeys.Contains(canon)) return true;
            if (canon.Contains("credit") && canon.Contains("code")) return true;
        }
        var title = c.Title ?? "";
        return OrganizationTitleKeywords.Any(title.Contains);
    }

    /// 冲突比较用的归一值：award_name 走 AwardCore（剥"第X届 / 枚举后缀"），
    /// 其他字段走 NormalizeText + 中文数字→阿拉伯。
    ///
    /// 解决："第一届东岭高中校园歌手大赛" 和 "东岭高中校园歌手大赛" 被判冲突的问题——
    /// 同一件事 AI 这次抽"第..."，明天抽不带"第..."的；原先逐字比较必冲。
    /// 现在两者都剥成"东岭高中校园歌手大赛"，判定为同一项。
    private static string ConflictCompareValue(string key, string value)
    {
        // A synthetic attribute dictionary makes AwardCore strip this value itself instead of
        // falling back to any title.
        if (key == "award_name")
            return AwardCore(value, new() { ["award_name"] = value });
        // Formatting-only differences compare equal. For example "2024-07-19" and "2024/07/19"
        // both become "20240719", and "第一届" equals "第1届".
        return NormalizeChineseDigits(NormalizeText(value));
    }

    private static bool IsDateKey(string key) => key switch
    {
        "date" or "start_date" or "end_date" or "issue_date" => true,
        _ => false
    };

    /// 判断两个日期字符串是否可视为「同义重复」——精度可不同但不矛盾。
    /// 例：一方完整 "2024-07-19"、另一方只有年月 "2024-07" 或年 "2024" → 可视为同义。
    /// 跨年或跨月则不同义。
    public static bool DatesCompatibleByPrecision(string a, string b)
    {
        // A blank value on either side never counts as compatible.
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
        var x = a.Trim(); var y = b.Trim();
        if (string.Equals(x, y, StringComparison.Ordinal)) return true;
        // 精度溢出视作"同义"：短格式是长格式的字符串前缀
        // （2026-vs-2026-3-12、2026-3-vs-2026-3-12 等）
        var shortKey = x.Length <= y.Length ? x : y;
        var longKey  = x.Length <= y.Length ? y : x;
        // Only digits and hyphens are allowed, so forms like "2024年7月" are compatible only when
        // the text matches exactly, which is handled above.
        if (!shortKey.All(c => char.IsDigit(c) || c == '-')) return false;
        if (!longKey.All(c => char.IsDigit(c) || c == '-')) return false;
        // The prefix must end at a hyphen in the longer value. For example "2024-07" against
        // "2024-07-19" is compatible, but "2024-1" against "2024-12" is not, because the next
        // character is "2".
        if (!longKey.StartsWith(shortKey, StringComparison.Ordinal)) return false;
        return longKey.Length == shortKey.Length ||
               longKey[shortKey.Length] == '-';
    }

    /// 若两者是同义重复且 incoming 精度更高，就地把 merged 中的日期字段向上抬一档
    /// （year ⇒ year-month ⇒ day）（0.4.5）。
    ///
    /// 例：现有记录身份证只有年月（"2002-06"），照片 OCR 重命中后 incoming 补出日
    /// ("2002-06-09")，本函数把 merged 跟着抬上去，避免只按字典序保留旧值。
    public static void UpgradeDatePrecision(
        Dictionary<string, string> merged, Dictionary<string, string> incoming)
    {
        // Only date keys that already hold a non-blank value in merged are touched. A date key
        // present only in incoming is left for the caller to add.
        foreach (var (k, v) in incoming)
        {
            if (!IsDateKey(k) || string.IsNullOrWhiteSpace(v)) continue;
            if (!merged.TryGetValue(k, out var existing)) continue;
            if (string.IsNullOrWhiteSpace(existing)) continue;
            // The value is replaced only when the incoming one is longer and compatible. For
            // example "2002-06" becomes "2002-06-09", while "2002-07-01" never replaces "2002-06".
            if (v.Length > existing.Length && DatesCompatibleByPrecision(existing, v))
                merged[k] = v;
        }
    }

    /// <summary>
    /// Uses the same conditions as UpgradeDatePrecision without mutating anything. Decide uses it
    /// to avoid calling a record Duplicate when merging would still raise a date's precision, so
    /// the two must stay in step.
    /// </summary>
    private static bool NeedsDatePrecisionUpgrade(
        Dictionary<string, string> incoming, Dictionary<string, string> existing)
    {
        foreach (var (k, v) in incoming)
        {
            if (!IsDateKey(k) || string.IsNullOrWhiteSpace(v)) continue;
            if (!existing.TryGetValue(k, out var e)) continue;
            if (string.IsNullOrWhiteSpace(e)) continue;
            if (v.Length > e.Length && DatesCompatibleByPrecision(e, v))
                return true;
        }
        return false;
    }

    /// 判断两个 award_level 字面值是否可视为「维度互补的同义」
    /// （一方单一等次，如"银奖"；另一方是地理/层级维度，如"县级"），
    /// 这类组合不应被判为矛盾 —— 真实世界里同一张证书很常见地同时出现两种抽法。
    public static bool AwardLevelDimensionsCompatible(string a, string b)
    {
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
        // Each value is classified by the AwardModel parsers as scope, grade, both or neither.
        bool aScope = AwardModel.ParseScope(a) != AwardScope.Unknown;
        bool aGrade = AwardModel.ParseGrade(a) != AwardGrade.Unknown;
        bool bScope = AwardModel.ParseScope(b) != AwardScope.Unknown;
        bool bGrade = AwardModel.ParseGrade(b) != AwardGrade.Unknown;
        // a 是单一等次（纯等次），b 是维度（纯 scope）
        if (aGrade && !aScope && bScope && !bGrade) return true;
        // 反向：a 是 scope 维度，b 是纯等次
        if (aScope && !aGrade && bGrade && !bScope) return true;
        // Two grades, two scopes, or any value that parses as both grade and scope are not treated
        // as complementary, so they stay eligible for conflict.
        return false;
    }

    /// 主身份字段：任一字段冲突即视为另一份资料，不参与合并。
    private static readonly HashSet<string> PrimaryIdentityFields = new(StringComparer.Ordinal)
    {
        "award_name", "vaccine_name", "name", "position", "school", "stage",
        "title", "certificate_number", "number", "subject", "organization",
    };

    /// 与既有记录逐条比对，给出决定：
    ///   - 没有既有记录，或所有既有记录都在主身份字段上冲突 → 新建；
    ///   - 找到主身份字段不冲突的记录：其余字段有冲突 → 冲突（附冲突明细）；
    ///     没有新字段、无需抬高日期精度、日期与摘要一致 → 重复；否则 → 合并。
    public static MergeResult Decide(NormalizedRecord n, List<ArchiveRecord> existing)
    {
        // Picks the first existing record whose primary identity fields agree with the incoming
        // one, and reports New, Conflict, Duplicate or Merge against it.
        var result = new MergeResult();
        if (existing.Count == 0)
        {
            result.Decision = MergeDecision.New;
            return result;
        }

        // Records are checked in list order, so when several could match, the first usable one
        // becomes the target.
        foreach (var ex in existing)
        {
            var exAttrs = ex.Attributes();
            var conflicts = new Dictionary<string, (string, string)>();

            // Only keys present on both sides are compared; a key that only the incoming record
            // has never causes a conflict.
            foreach (var (key, value) in n.Attributes)
            {
                if (!exAttrs.TryGetValue(key, out var old)) continue;
                var oldCmp = ConflictCompareValue(key, old);
                var newCmp = ConflictCompareValue(key, value);
                var same = oldCmp == newCmp;
                // 校名互相包含（足够长时）视为同一所学校
                if (!same && key == "school" && oldCmp.Length >= 4 && newCmp.Length >= 4 &&
                    (oldCmp.Contains(newCmp) || newCmp.Contains(oldCmp)))
                    same = true;
                if (!same && IsDateKey(key) && DatesCompatibleByPrecision(old, value))
                    same = true;
                // A grade-only value against a scope-only value, such as "银奖" against "县级", is not
                // a conflict.
                if (!same && key == "award_level" && AwardLevelDimensionsCompatible(old, value))
                    same = true;
                if (!same)
                    conflicts[key] = (old, value);
            }

            // Start dates are compared only when both exist. They conflict only if their
            // normalized text differs, their precisions are incompatible, and no date or
            // start_date conflict was already recorded. For example "2021-09" against "2021-09-01"
            // does not conflict.
            if (ex.StartDate != null && n.StartDate != null &&
                NormalizeText(ex.StartDate) != NormalizeText(n.StartDate) &&
                !DatesCompatibleByPrecision(ex.StartDate, n.StartDate) &&
                !conflicts.ContainsKey("date") && !conflicts.ContainsKey("start_date"))
            {
                conflicts["start_date"] = (ex.StartDate, n.StartDate);
            }

            // A conflict on any primary identity field means this is a different record, so the
            // loop moves on instead of reporting a conflict.
            if (conflicts.Keys.Any(PrimaryIdentityFields.Contains)) continue;

            result.Target = ex;
            // A start_date conflict is never a primary field, so by itself it yields Conflict
            // against this target rather than skipping it.
            if (conflicts.Count > 0)
            {
                result.Decision = MergeDecision.Conflict;
                result.Conflicts = conflicts;
                return result;
            }

            // Duplicate requires all of the following: no new keys, no pending date upgrade, and
            // equal start dates when both are present, with "2021-09" against "2021-09-01"
            // counting as unequal. A new summary must also match ignoring case. EndDate and
            // IdentityAttributes are not compared.
            var duplicate =
                !n.Attributes.Keys.Any(k => !exAttrs.ContainsKey(k)) &&
                !NeedsDatePrecisionUpgrade(n.Attributes, exAttrs) &&
                (n.StartDate == null || ex.StartDate == null ||
                 NormalizeText(n.StartDate) == NormalizeText(ex.StartDate)) &&
                (n.Summary == null || string.Equals(ex.Summary, n.Summary, StringComparison.OrdinalIgnoreCase));

            result.Decision = duplicate ? MergeDecision.Duplicate : MergeDecision.Merge;
            return result;
        }

        // Reached only when every existing record conflicted on a primary field; Target stays null
        // as for an empty list.
        result.Decision = MergeDecision.New;
        result.Target = null;
        return result;
    }

    /// <summary>
    /// Result of Normalize. Identity fields such as an accepted name live apart from Attributes, so
    /// Decide and the signatures never compare them.
    /// </summary>
    public sealed class NormalizedRecord
    {
        public RecordType Type { get; set; }
        public string? Summary { get; set; }
        public string? StartDate { get; set; }
        public string? EndDate { get; set; }
        public double Confidence { get; set; }
        public string Title { get; set; } = "";
        public bool SubjectIsUser { get; set; } = true;
        /// <summary>
        /// Both dictionaries are get-only; they are filled in place and never replaced.
        /// </summary>
        public Dictionary<string, string> Attributes { get; } = new();
        public Dictionary<string, string> IdentityAttributes { get; } = new();
        public List<EvidenceRef> Evidence { get; } = new();
    }

    /// <summary>
    /// Target is set for Conflict, Merge and Duplicate, and null for New.
    /// </summary>
    public sealed class MergeResult
    {
        public MergeDecision Decision { get; set; }
        public ArchiveRecord? Target { get; set; }
        /// <summary>
        /// Each entry maps an attribute key to (existing value, incoming value), in that order.
        /// </summary>
        public Dictionary<string, (string, string)> Conflicts { get; set; } = new();
    }

    /// <summary>
    /// Each member has an explicit number, so reordering the members does not change their numeric
    /// values.
    /// </summary>
    public enum MergeDecision
    {
        New = 0,
        Merge = 1,
        Conflict = 2,
        Duplicate = 3,
    }
}
