/*
 * Answers a small set of fixed personal questions straight from already-loaded identity entries,
 * profile photos, archive files and records, so the caller can skip an AI call; a null result
 * means the caller continues with AI. Questions are normalized by removing spaces, question marks
 * and filler particles, and each keyword is normalized the same way before every Contains check.
 * TryAnswer tries identity fields, photo count, ID card location and schools in that order and
 * returns on the first category that matches, even when the archive holds no value for it. The
 * Matched*Families and *FactValue helpers let callers resolve personal and work slots themselves.
 */
using Lanvetec.Core.Models;

namespace Lanvetec.Infrastructure.Archive;

/// <summary>
/// 简单查询短路路由器 —— 高频「预定义问题」直接从档案数据返回答案，跳过 AI 调用。
///
/// 设计原则：
///   · 只在「联系方式/学校/证件在哪/照片数量」等固定模式命中时才尝试回答；
///   · **未命中保持原样**：返回 null 让上层继续走 AI 流程；
///   · **回答里不带大段档案内容**，只给出结论 + 简短来源指引；
///   · 不读文件内容、不调用 AI。</summary>
public static class SimpleQueryRouter
{
    /// <summary>身份键 对应的中文标题与多关键词模式。
    /// 把「手机号」「手机号码」「联系电话」「电话是多少」统统指向同一个 phone 键。</summary>
    private static readonly (string[] patterns, string key, string label)[] IdentityPatterns =
    {
        (new[] { "手机号", "手机号码", "电话号码", "电话是多少", "联系电话", "联系方式", "mobile" }, "phone", "联系电话"),
        (new[] { "姓名", "名字", "我叫什么" }, "name", "姓名"),
        (new[] { "生日", "出生日期", "出生年月" }, "birth_date", "出生日期"),
        (new[] { "民族" }, "ethnicity", "民族"),
        (new[] { "籍贯" }, "native_place", "籍贯"),
        (new[] { "政治面貌" }, "political_status", "政治面貌"),
        (new[] { "邮箱", "电子邮件" }, "email", "邮箱"),
        (new[] { "地址", "住址", "家庭住址", "现住址", "通讯地址" }, "address", "地址"),
        (new[] { "户籍", "户口" }, "hukou", "户籍"),
        (new[] { "身份证号", "身份证号码", "证件号" }, "id_number", "证件号"),
    };

    /// <summary>
    /// 工作 / 公司类槽位：字段名（family）、中文标题与关键词模式。
    /// 「职位」「部门」只在问题里同时提到公司/企业/单位/工作/职场时才算命中（见 <see cref="MatchedWorkFamilies"/>）。
    /// </summary>
    private static readonly (string family, string label, string[] patterns)[] WorkFactFamilies =
    {
        ("credit_code", "统一社会信用代码", new[] { "统一社会信用代码", "社会信用代码", "信用代码" }),
        ("registered_address", "注册地址", new[] { "注册地址", "注册地" }),
        ("office_address", "办公地址", new[] { "办公地址", "办公地点" }),
        ("company_name", "公司名称", new[] { "公司名称", "企业名称", "单位名称", "公司全称", "企业全称", "公司叫什么" }),
        ("legal_representative", "法定代表人", new[] { "法定代表人", "法人代表" }),
        ("company_phone", "公司电话", new[] { "公司电话", "企业电话", "办公电话", "单位电话" }),
        ("company_email", "公司邮箱", new[] { "公司邮箱", "企业邮箱", "单位邮箱" }),
        ("position", "职位", new[] { "职位", "岗位" }),
        ("department", "部门", new[] { "部门" }),
    };

    /// <summary>判断某个查询是否属于「简单事实查询」。检测到就返回 true（让上层尝试短路）。</summary>
    public static bool WouldAnswer(string query)
    {
        // Example: 我的手机号是什么？ normalizes to 我手机号, which still contains the normalized pattern 手机号.
        // The 2–60 limit applies to the normalized length.
        var q = AppConfigNormalize(query);
        if (q.Length < 2 || q.Length > 60) return false;

        if (IdentityPatterns.Any(p => p.patterns.Any(k => q.Contains(AppConfigNormalize(k)))))
            return true;
        // The && binds tighter than the ||, so 本人照片 alone qualifies without a count word; because
        // 的 is stripped, 本人的照片 also matches.
        if (q.Contains("照片") && (q.Contains("几张") || q.Contains("多少") || q.Contains("数量") || q.Contains("多少张")) ||
            q.Contains("本人照片")) return true;
        if (q.Contains("身份证") && (q.Contains("在哪") || q.Contains("哪里") || q.Contains("文件") || q.Contains("找")))
            return true;
        if (q.Contains("学校") || q.Contains("院校") || q.Contains("上学") || q.Contains("就读"))
            return true;
        return false;
    }

    /// <summary>尝试当场回答。命中返回构造好的 <see cref="AskResult"/>，未命中返回 null（继续走 AI 流程）。</summary>
    public static AskResult? TryAnswer(
        string query,
        List<ArchiveRecord> confirmedRecords,
        List<UserIdentity> identity,
        List<ArchiveFile> files,
        List<ProfileAsset> profileAssets,
        Func<ArchiveFile, string> fullPathResolver)
    {
        if (!WouldAnswer(query)) return null;
        var q = AppConfigNormalize(query);

        // —— 身份字段（手机号、姓名、生日、邮箱、地址…）——
        foreach (var (patterns, key, label) in IdentityPatterns)
        {
            // Groups are tried in array order and the first hit returns, before any photo or
            // school check: 学校地址 contains 地址 and is answered as an address, and a question naming
            // both phone and address gets only the phone.
            if (!patterns.Any(k => q.Contains(AppConfigNormalize(k)))) continue;
            // Only confirmed entries count and the most recently updated one is used; if that
            // newest value is blank, the not-yet-confirmed reply is returned instead of trying
            // older entries.
            var hits = identity
                .Where(x => x.VerificationStatus == UserIdentity.StatusConfirmed && x.Key == key)
                .OrderByDescending(x => x.UpdatedAt)
                .ToList();
            var best = hits.FirstOrDefault();
            if (best is null || string.IsNullOrWhiteSpace(best.Value))
            {
                return new AskResult
                {
                    Answer = $"档案里还没有确认过你的{label}。到「我的档案」补充后我就能直接回答。",
                    Outcome = AskOutcome.NoMatch,
                    UsedAi = false,
                };
            }
            return new AskResult
            {
                Answer = $"你的{label}是：{best.Value}",
                Outcome = AskOutcome.Answered,
                UsedAi = false,
            };
        }

        // —— 照片数量（问「几张照片 / 多少张照片 / 照片数量 / 本人的照片」）——
        if (q.Contains("照片") && (q.Contains("几张") || q.Contains("多少") || q.Contains("数量") || q.Contains("多少张")) ||
            q.Contains("本人照片"))
        {
            // Confirmed assets of every kind except card are counted; the primary-photo note is
            // appended when one of them is marked IsPrimary.
            var primaryCount = profileAssets.Where(a => a.Confirmed && a.PhotoKind != "card").ToList();
            if (primaryCount.Count == 0)
            {
                return new AskResult
                {
                    Answer = "你的相册里还没有确认过本人照片。可以到「我的照片」确认哪些照片是你。",
                    Outcome = AskOutcome.NoMatch,
                    UsedAi = false,
                };
            }
            return new AskResult
            {
                Answer = $"你的相册里有 {primaryCount.Count} 张已确认是你本人的照片。" +
                         (primaryCount.Any(a => a.IsPrimary) ? "（已设置主要照片）" : ""),
                Outcome = AskOutcome.Answered,
                UsedAi = false,
            };
        }

        // —— 身份证位置 ——
        if (q.Contains("身份证"))
        {
            // Without a location word this branch falls through to the school check and then to
            // null.
            if (q.Contains("在哪") || q.Contains("哪里") || q.Contains("文件") || q.Contains("找"))
            {
                // Deleted and archived files are skipped; sorting descending on the boolean puts
                // AutoClassified files first, and among those the lowest FileId wins.
                var idFile = files
                    .Where(f => !f.Deleted && f.Status != FileStatus.Archived &&
                                f.Filename.Contains("身份证"))
                    .OrderByDescending(f => f.Status == FileStatus.AutoClassified)
                    .ThenBy(f => f.FileId)
                    .FirstOrDefault();
                if (idFile is not null)
                {
                    var result = new AskResult
                    {
                        Answer = $"你的身份证相关文件：{idFile.Filename}\n位置：{idFile.RelativePath}",
                        Outcome = AskOutcome.Answered,
                        UsedAi = false,
                    };
                    var full = fullPathResolver(idFile);
                    // A source link is attached only when the resolver yields a non-empty path;
                    // the answer text is returned either way.
                    if (!string.IsNullOrEmpty(full))
                        result.Sources.Add(new AskSource { FileName = idFile.Filename, FullPath = full });
                    return result;
                }
                return new AskResult
                {
                    Answer = "档案里没有找到身份证文件。把身份证照片放进档案目录后，我会自动整理。",
                    Outcome = AskOutcome.NoMatch,
                    UsedAi = false,
                };
            }
        }

        // —— 学校 / 教育经历 ——
        if (q.Contains("学校") || q.Contains("院校") || q.Contains("上学") || q.Contains("就读"))
        {
            // Type and status are rechecked here, so records in the list that are not Confirmed
            // education entries with a school are left out. Missing start dates sort as empty
            // strings and come first, and string ordering matches date order for zero-padded ISO
            // dates.
            var edu = confirmedRecords
                .Where(r => r.RecordType == RecordType.Education && r.Status == RecordStatus.Confirmed &&
                            r.Attributes().ContainsKey("school"))
                .OrderBy(r => r.StartDate ?? "")
                .ToList();
            if (edu.Count == 0)
            {
                return new AskResult
                {
                    Answer = "档案里还没有确认过教育经历。到「我的档案」确认后我就能回答。",
                    Outcome = AskOutcome.NoMatch,
                    UsedAi = false,
                };
            }
            var lines = edu.Select(r =>
            {
                r.Attributes().TryGetValue("school", out var s);
                var dates = "";
                // Example: StartDate 2015-09-01 with no EndDate gives （2015-09 起）, while only an
                // EndDate of 2019-06 with an empty start gives （–2019-06）.
                if (!string.IsNullOrEmpty(r.StartDate) || !string.IsNullOrEmpty(r.EndDate))
                {
                    var sd = ShortDate(r.StartDate);
                    var ed = ShortDate(r.EndDate);
                    dates = ed is null ? $"（{sd} 起）" : $"（{sd}–{ed}）";
                }
                return $"· {s}{dates}";
            });
            return new AskResult
            {
                Answer = "档案里记录的学校：\n" + string.Join("\n", lines),
                Outcome = AskOutcome.Answered,
                UsedAi = false,
            };
        }

        return null;
    }

    private static string? ShortDate(string? iso)
    {
        // A value shorter than seven characters, such as a bare year 2015, is returned unchanged.
        if (string.IsNullOrWhiteSpace(iso)) return null;
        // 兼容 "YYYY-MM-DD" 或 "YYYY-MM"，统一显示成 YYYY-MM。
        if (iso.Length >= 7) return iso[..7];
        return iso;
    }

    /// <summary>
    /// A null input becomes an empty string. Lowercasing affects only Latin text such as mobile.
    /// Removing 的, 是, 什么, 吗 and 呢 also strips them from inside keywords, so 公司叫什么 becomes 公司叫 and
    /// 电话是多少 becomes 电话多少.
    /// </summary>
    private static string AppConfigNormalize(string s) =>
        (s ?? "").Trim().ToLowerInvariant()
            .Replace(" ", "").Replace("\u3000", "")
            .Replace("？", "").Replace("?", "")
            .Replace("的", "").Replace("是", "").Replace("什么", "").Replace("吗", "").Replace("呢", "");

    /// <summary>列出问题命中的工作槽位；「职位」「部门」只在问题提到公司/企业/单位/工作/职场时才算。</summary>
    public static List<(string family, string label)> MatchedWorkFamilies(string? query)
    {
        // Null is accepted and normalizes to an empty string, which returns no hits. Unlike
        // WouldAnswer there is no upper length limit, and several families can match at once, in
        // array order.
        var q = AppConfigNormalize(query);
        var hits = new List<(string, string)>();
        if (q.Length < 2) return hits;
        var looksLikeCompany = q.Contains("公司") || q.Contains("企业") || q.Contains("单位") || q.Contains("工作") || q.Contains("职场");
        foreach (var (family, label, pats) in WorkFactFamilies)
        {
            if (pats.Any(k => q.Contains(AppConfigNormalize(k))))
            {
                // Example: 我的职位 normalizes to 我职位, which has no company word, so it is skipped,
                // while 我在公司的职位 contains 公司 and matches position.
                if ((family == "position" || family == "department") && !looksLikeCompany) continue;
                hits.Add((family, label));
            }
        }
        return hits;
    }

    /// <summary>列出问题命中的个人信息槽位；先去掉「公司电话」「注册地址」这类工作复合词，避免误判成个人电话/地址。</summary>
    public static List<(string family, string label)> MatchedPersonalFamilies(string? query)
    {
        // Work compounds are removed after normalizing, so "公司电话" no longer matches the personal
        // "电话" patterns and "注册地址" no longer matches "地址". Matching is ordinal and case-sensitive.
        var q = StripWorkCompoundTerms(AppConfigNormalize(query ?? ""));
        var hits = new List<(string, string)>();
        // Example: 公司电话 strips to an empty string and returns no hits, while 公司电话和我的手机号 keeps
        // 和我手机号 and matches phone.
        if (q.Length < 2) return hits;
        foreach (var (pats, key, label) in IdentityPatterns)
        {
            if (pats.Any(k => q.Contains(AppConfigNormalize(k))))
                hits.Add((key, label));
        }
        return hits;
    }

    private static string StripWorkCompoundTerms(string query)
    {
        var result = query;
        foreach (var term in new[]
                 {
                     "统一社会信用代码", "社会信用代码", "信用代码",
                     "公司名称", "企业名称", "单位名称", "公司全称", "企业全称",
                     "公司电话", "企业电话", "办公电话", "单位电话",
                     "公司邮箱", "企业邮箱", "单位邮箱",
                     "公司地址", "企业地址", "单位地址", "注册地址", "办公地址", "办公地点", "注册地",
                     "法定代表人", "法人代表",
                 })
        {
            // Every occurrence of each term is removed in list order, with the longer credit-code
            // forms before their shorter tails.
            result = result.Replace(term, "", StringComparison.Ordinal);
        }
        return result;
    }

    /// <summary>
    /// 判断 query 是否属于身份字段以外的简单查询（照片数量 / 身份证位置 / 学校）。
    /// </summary>
    public static bool WouldAnswerNonIdentity(string query)
    {
        // Uses the same checks and 2–60 bounds as WouldAnswer minus the identity keywords, so a
        // question that matches only identity fields returns false.
        var q = AppConfigNormalize(query);
        if (q.Length < 2 || q.Length > 60) return false;
        if (q.Contains("照片") && (q.Contains("几张") || q.Contains("多少") || q.Contains("数量") || q.Contains("多少张")) ||
            q.Contains("本人照片")) return true;
        if (q.Contains("身份证") && (q.Contains("在哪") || q.Contains("哪里") || q.Contains("文件") || q.Contains("找")))
            return true;
        if (q.Contains("学校") || q.Contains("院校") || q.Contains("上学") || q.Contains("就读"))
            return true;
        return false;
    }

    /// <summary>从 UserIdentity 确认项里取单个槽位的值——字段名为 family（同 <see cref="UserIdentity.Key"/>）。</summary>
    public static string? PersonalFactValue(string family, List<UserIdentity> identity)
    {
        // Uses the same selection as the identity branch of TryAnswer: the newest confirmed entry
        // for the key, with a blank value reported as null.
        var best = identity.Where(x => x.VerificationStatus == UserIdentity.StatusConfirmed && x.Key == family)
            .OrderByDescending(x => x.UpdatedAt)
            .FirstOrDefault();
        return string.IsNullOrWhiteSpace(best?.Value) ? null : best!.Value!;
    }

    /// <summary>
    /// 从工作记录集合里汇总同名槽位的值。
    /// 「职位」「部门」取任何记录里的值；其他槽位只取工作记录或主体为组织的记录。
    /// 仅当这些非空值去重后只剩一个时才返回；若出现多个不同值，返回 null 以便上层让用户指定具体场景再问。
    /// </summary>
    public static string? WorkFactValue(string family, List<ArchiveRecord> workRecords)
    {
        var values = new List<string>();
        foreach (var r in workRecords)
        {
            var a = r.Attributes();
            // Example: position values 工程师 and " 工程师 " trim to one distinct value, which is
            // returned; 工程师 together with 经理 gives two values and returns null.
            if (family == "position" || family == "department")
            {
                if (a.TryGetValue(family, out var v) && !string.IsNullOrWhiteSpace(v)) values.Add(v.Trim());
            }
            else if (r.RecordType == RecordType.Work || a.GetValueOrDefault("subject_entity_kind") is "organization")
            {
                if (a.TryGetValue(family, out var v) && !string.IsNullOrWhiteSpace(v)) values.Add(v.Trim());
            }
        }
        // The comparison is ordinal, so values differing only in letter case count as separate
        // values.
        var distinct = values.Distinct(StringComparer.Ordinal).ToList();
        if (distinct.Count != 1) return null; // 0 个或多个不同值 → 不短路（可能多职业）
        return distinct[0];
    }

    /// <summary><see cref="WorkFactValue"/> 的多值版本：返回去重后的所有命中值（用于上层多值询问）。</summary>
    public static List<string> WorkFactValues(string family, List<ArchiveRecord> workRecords)
    {
        // Uses the same filtering and trimming as WorkFactValue, but returns every distinct value;
        // an empty list means nothing was found.
        var values = new List<string>();
        foreach (var r in workRecords)
        {
            var a = r.Attributes();
            if (family == "position" || family == "department")
            {
                if (a.TryGetValue(family, out var v) && !string.IsNullOrWhiteSpace(v)) values.Add(v.Trim());
            }
            else if (r.RecordType == RecordType.Work || a.GetValueOrDefault("subject_entity_kind") is "organization")
            {
                if (a.TryGetValue(family, out var v) && !string.IsNullOrWhiteSpace(v)) values.Add(v.Trim());
            }
        }
        return values.Distinct(StringComparer.Ordinal).ToList();
    }
}
