/*
 * Builds the owner's confirmed names and phones, then decides whether person text in a record
 * refers to the owner. OwnerIdentity.From keeps only confirmed name and phone entries, without
 * duplicates, and derives given-name parts from suitable names. OwnerRelationResolver.Resolve
 * pairs each name with role words and keeps the highest-ranked match, returning at once on a
 * participant hit. If no role matches, it falls back to the first bare mention of a name.
 * ClipAround turns a hit position into a one-line evidence snippet. FindRolePerson separately
 * pulls the first CJK name that follows a role word, without comparing it to the owner.
 */
namespace Lanvetec.Infrastructure.Archive;

/// <summary>
/// 使用者本人的稳定特征。第一版只取已确认的基础身份：姓名、手机号。
/// 数据来自档案里已确认的身份条目，而不是任何一条记录自信填写的字段。
/// </summary>
public sealed class OwnerIdentity
{
    public List<string> Names { get; } = new();

    /// <summary>
    /// 姓名去掉首字后得到的名（按单姓处理）。参赛表等材料里常只写名，
    /// 用于「X是不是我」这类提问的匹配，不进精确检索条件。
    /// </summary>
    public List<string> GivenParts { get; } = new();

    public List<string> Phones { get; } = new();

    /// <summary>
    /// Only names count, so an identity with confirmed phones but no confirmed name is still
    /// unknown and Resolve returns null for it.
    /// </summary>
    public bool IsKnown => Names.Count > 0;

    public static OwnerIdentity From(IEnumerable<Core.Models.UserIdentity>? confirmed)
    {
        var id = new OwnerIdentity();
        // A null source yields an empty, unknown identity rather than an exception.
        if (confirmed is null) return id;

        foreach (var u in confirmed)
        {
            if (u is null) continue;
            if (!string.Equals(u.VerificationStatus, "confirmed", StringComparison.OrdinalIgnoreCase))
                continue; // 第一版只信任已确认的身份，未确认的留给候选身份层

            // Keys are trimmed and compared case-insensitively, so " Name " counts as name. Keys
            // other than name and phone are ignored.
            var key = (u.Key ?? "").Trim().ToLowerInvariant();
            var value = (u.Value ?? "").Trim();
            if (value.Length == 0) continue;

            if (key == "name")
            {
                if (!id.Names.Contains(value)) id.Names.Add(value);
            }
            else if (key == "phone")
            {
                if (!id.Phones.Contains(value)) id.Phones.Add(value);
            }
        }

        // 派生别称：按单姓处理，去掉首字即为名
        foreach (var full in id.Names)
        {
            if (full.Length is < 2 or > 4) continue;
            // Every character must lie in the CJK unified ideograph range, so names containing
            // Latin letters, digits or other symbols get no given part.
            if (!full.All(ch => ch >= 0x4E00 && ch <= 0x9FFF)) continue;

            var given = full[1..];
            // A two-character name leaves a one-character remainder, which is dropped. Only three-
            // and four-character names produce given parts, e.g. a three-character name yields its
            // last two characters.
            if (given.Length >= 2 && !id.GivenParts.Contains(given)) id.GivenParts.Add(given);
        }

        return id;
    }
}

/// <summary>
/// 判断一条记录里的人物原文（参赛成员表/报名表/联系人表）是否在"讲你本人"。
///
/// 设计取舍：只做【显式姓名 + 角色词】两个信号的组合，不做隐式推断（用户是团队唯一工科生之类），
/// 因为后者靠猜；也不做层级/职能语义推断。
/// 证据必须能回原文——返回的 Evidence 是可以直接展示给用户看的那一段原文。
/// </summary>
public static class OwnerRelationResolver
{
    /// <summary>返回的 Kind 按可信度从高到低：参赛 > 报名 > 联系人 > 签名 > 提及。</summary>
    public sealed class RelationMatch
    {
        public string Kind { get; init; } = "";   // 见下方常量
        public string Note { get; init; } = "";   // 一句话结论，对用户友好
        public string Evidence { get; init; } = ""; // 命中处附近的一小段原文
    }

    public const string Participant = "participant";
    public const string Registrant = "registrant";
    public const string Contact = "contact";
    public const string Signer = "signer";
    public const string Mentioned = "mentioned";

    /// <summary>
    /// A later match replaces the current best only when its kind ranks strictly higher. The first
    /// hit of the top kind therefore supplies the evidence, so the order of words and kinds here
    /// matters.
    /// </summary>
    private static readonly (string Kind, string[] Roles)[] RoleSets =
    {
        (Participant, new[] { "参赛者", "参赛队员", "参赛选手", "选手", "团队成员", "队员" }),
        (Registrant, new[] { "报名人", "报名者", "申报人", "申请人" }),
        (Contact, new[] { "联系人" }),
        (Signer, new[] { "签名人", "签字人", "签署人" })
    };

    /// <summary>
    /// texts 是【按材料级隔离】后的一侧文本（报名表 vs 获奖证书 vs 其他附件）。
    /// 调用方负责先按材料分组，再把每组单独送进来——同一人在不同材料的不同角色（有人可能既报名又获奖）
    /// 如果混在一起判，就会把角色张冠李戴到错的那份文件上。
    /// </summary>
    public static RelationMatch? Resolve(IEnumerable<string?> texts, OwnerIdentity owner)
    {
        if (owner is null || !owner.IsKnown) return null;
        // Blank entries are dropped, and a null sequence behaves like an empty one, which also
        // returns null.
        var all = texts?.Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => t!).ToList() ?? new List<string>();
        if (all.Count == 0) return null;

        RelationMatch? best = null;
        RelationMatch? mentionOnly = null;

        // Names are tried in order, and a participant hit for an earlier name returns before later
        // names are searched.
        foreach (var needle in owner.Names)
        {
            foreach (var text in all)
            {
                foreach (var (kind, roles) in RoleSets)
                {
                    foreach (var role in roles)
                    {
                        int idx = 0;
                        while (true)
                        {
                            // idx moves past each hit, so every occurrence of the role word is
                            // tried, not only the first.
                            idx = text.IndexOf(role, idx, StringComparison.Ordinal);
                            if (idx < 0) break;
                            var roleAt = idx;
                            idx += role.Length;
                            // 从角色词起的窗口内出现姓名即视为绑定（容许行首的序号/学号/括号）
                            int window = Math.Min(role.Length + 80, text.Length - roleAt);
                            var tail = text.Substring(roleAt, window);
                            int nameAt = tail.IndexOf(needle, StringComparison.Ordinal);
                            if (nameAt < 0) continue; // 这个角色词后面没跟姓名，换下一个词继续找
                            // The name must start within 40 characters after the role word ends.
                            // For example, with a 2-character role, nameAt 42 is accepted and 43
                            // is rejected, even though the window reaches 82.
                            if (nameAt > role.Length + 40) continue; // 角色词过远，可能是两个无关行拼起来的
                            var evidence = ClipAround(text, roleAt, needle.Length + role.Length + 30);
                            var match = new RelationMatch
                            {
                                Kind = kind,
                                Note = kind switch
                                {
                                    Participant => "材料显示你被列为参赛者（报名 / 参赛登记类材料）",
                                    Registrant => "材料显示你被列为报名人",
                                    Contact => "材料显示你被列为联系人",
                                    Signer => "材料显示你出现在签名 / 签署语境",
                                    _ => "材料中出现你的姓名"
                                },
                                Evidence = evidence
                            };
                            if (best is null || Rank(kind) > Rank(best.Kind)) best = match;
                            // A participant hit cannot be outranked, so later occurrences of this
                            // role word are skipped and the check below returns it.
                            if (kind == Participant) break;
                        }
                        if (best?.Kind == Participant) return best;
                    }
                }

                // 没抓到角色词，但姓名本身出现了——提到你，但不能说"你参加了"
                if (mentionOnly is null && text.Contains(needle, StringComparison.Ordinal))
                {
                    var evidence = ClipAround(text, text.IndexOf(needle, StringComparison.Ordinal), needle.Length + 20);
                    mentionOnly = new RelationMatch { Kind = Mentioned, Note = "材料中出现你的姓名（未识别到明确角色）", Evidence = evidence };
                }
            }
        }

        return best ?? mentionOnly;
    }

    /// <summary>
    /// A higher number means more trustworthy. Unknown kinds rank 0, below Mentioned.
    /// </summary>
    private static int Rank(string kind) => kind switch
    {
        Participant => 5,
        Registrant => 4,
        Contact => 3,
        Signer => 2,
        Mentioned => 1,
        _ => 0
    };

    /// <summary>从一段文本中抓「角色 + 姓名」对：供结构化抽取场景使用。
    /// 不做匹配只做抽取，上游负责与档案比对。</summary>
    public static string? FindRolePerson(IEnumerable<string?> texts, params string[] roleWords)
    {
        // Texts are scanned first and role words second, so an earlier text wins regardless of
        // role-word order.
        if (texts is null || roleWords is null || roleWords.Length == 0) return null;
        foreach (var t in texts.Where(t => !string.IsNullOrWhiteSpace(t)))
        {
            foreach (var rw in roleWords)
            {
                int idx = 0;
                while (true)
                {
                    idx = t!.IndexOf(rw, idx, StringComparison.Ordinal);
                    if (idx < 0) break;
                    idx += rw.Length;
                    // Looks at up to 60 characters after the role word and skips leading spaces,
                    // tabs, colons, bars, dashes and commas in half- and full-width forms, so
                    // "role: name" still matches.
                    var tail = t.Substring(idx, Math.Min(60, t.Length - idx))
                        .TrimStart(' ', '\t', ':', '：', '|', '｜', '-', '—', '=', '　', '，', ',', '、');
                    // The match is greedy, so a run of five or more CJK characters yields its
                    // first four.
                    var m = System.Text.RegularExpressions.Regex.Match(
                        tail,
                        @"^([\u4e00-\u9fa5]{2,4})");
                    if (!m.Success) continue;
                    var name = m.Groups[1].Value;
                    if (!name.All(ch => ch >= 0x4E00 && ch <= 0x9FFF)) continue;
                    return name;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// The snippet runs from ten characters before idx to margin + 20 characters after that start.
    /// For example, idx 50 with margin 40 gives text[40..100]. idx is clamped into the text, and
    /// anything over 120 characters is cut with an ellipsis.
    /// </summary>
    private static string ClipAround(string text, int idx, int margin)
    {
        if (text.Length == 0) return "";
        idx = Math.Max(0, Math.Min(idx, text.Length - 1));
        int start = Math.Max(0, idx - 10);
        int end = Math.Min(start + margin + 20, text.Length);
        var s = text[start..end];
        // 抽成单行供 UI 展示；取原文真值而不是自己重新拼（避免证据被改写后看不出是原文）。
        var clipped = s.Replace("\r", " ").Replace("\n", " ").Trim();
        return clipped.Length > 120 ? string.Concat(clipped.AsSpan(0, 120), "…") : clipped;
    }
}
