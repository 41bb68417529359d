using System.Text.RegularExpressions;

namespace Lanvetec.Infrastructure.Archive;

/// <summary>
/// 直接回答"某某是不是我"这类身份自查。
///
/// 为什么不硬编码名字：本地用的人名因人而异，提问里的「{名}」只有用户自己知道，
/// 程序只抽出"对话里指的是谁"这一步，判断时对的是档案本人已确认的姓名及由其派生的名。
///
/// 只匹配「X是不是我 / X是我吗 / X是我本人吗」这种形状的句子；
/// 其他明细查询（"是不是参赛者"）的判断交给 OwnerRelationResolver。
/// </summary>
public static class OwnerSelfQuestion
{
    // 让正则只负责「捞出被指的名字」这一步，其余一律走字符串包含判断
    private static readonly Regex Rx = new(
        @"^(.{1,6}?)(是不是我|是我吗|是我的名字吗|是我本人吗)",
        RegexOptions.Compiled);

    public static bool Matches(string? query) => TryCapture(query, out _);

    private static bool TryCapture(string? query, out string name)
    {
        name = "";
        // Both full- and half-width question and exclamation marks are removed, so the regex
        // anchor sees the bare sentence.
        var q = (query ?? "").Trim().Replace("？", "").Replace("?", "").Replace("！", "").Replace("!", "");
        if (q.Length == 0) return false;

        var m = Rx.Match(q);
        if (!m.Success) return false;
        var named = m.Groups[1].Value.Trim();
        // The lazy group takes the shortest prefix before the marker; anything outside two to four
        // characters is not treated as a name.
        if (named.Length is < 2 or > 4) return false;
        if (!named.All(ch => ch >= 0x4E00 && ch <= 0x9FFF)) return false;
        // Any of these characters (except a leading 张, which is a surname) means the subject is a
        // demonstrative or a document, like "这张照片", not a person's name.
        foreach (var generic in new[] { "这", "那", "照", "片", "图", "张", "份", "个", "人" })
            if (named.IndexOf(generic, generic == "张" ? 1 : 0, StringComparison.Ordinal) >= 0) return false;

        name = named;
        return true;
    }

    /// <summary>本地回答身份自查。返回 null 表示不属于身份自查，继续走后续流程。</summary>
    public static string? TryAnswer(string? query, OwnerIdentity? owner)
    {
        if (!TryCapture(query, out var name)) return null;

        if (owner is null || !owner.IsKnown)
            return "档案里还没有确认过你的姓名，暂时无法判断。到「我的档案」补充后我就能回答。";

        // Matches exact full names or derived given names only; the comparison is ordinal, so no
        // partial match counts.
        var asked = owner.Names.Any(n => string.Equals(n, name, StringComparison.Ordinal))
                    || owner.GivenParts.Any(g => string.Equals(g, name, StringComparison.Ordinal));
        if (!asked)
            return $"不是。档案里记录的你是{owner.Names[0]}，{name}是资料中的其他人。";
        return $"是的，档案里记录的你就是{name}。";
    }
}
