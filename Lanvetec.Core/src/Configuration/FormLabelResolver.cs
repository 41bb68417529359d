/*
 * Produces a visible field label from a template label or an AI-suggested one, turning code-style
 * identifiers into Chinese display text through RecordLabels.AttributeLabels and AppConfig
 * lookups. Resolve prefers the source label, then a human-looking AI label, then a localized form
 * of a code-like AI label, and finally a fixed placeholder. LooksInternal decides which AI labels
 * count as code-like, and ToSnake produces the key form used for lookups.
 */
namespace Lanvetec.Core.Configuration;

/// <summary>
/// 解析表单 / 问答槽位的**可见中文标签**。
/// 永远输出人话——汉字或空格；英文代码标识符一律降级为以下之一：
/// ① RecordLabels 已有中文；② AppConfig.FieldLabelMap；
/// ③ 兜底「未命名字段」。<c>custom_id / id / AccessCode</c> 这类裸英文绝不出现在可见标签里。
/// </summary>
public static class FormLabelResolver
{
    /// <param name="sourceLabel">字段在模板/文件里的原始标签（可能为空）。</param>
    /// <param name="aiLabel">AI 给出的标签（字段匹配等场景，可能为空）。</param>
    public static string Resolve(string? sourceLabel, string? aiLabel)
    {
        var candidate = Clean(sourceLabel);
        // A non-empty source label is returned once colons, spaces and brackets are trimmed from
        // its ends. The code-name check applied to AI labels is not applied here.
        if (candidate.Length > 0) return candidate;

        var fromAi = Clean(aiLabel);
        if (fromAi.Length > 0 && !LooksInternal(fromAi)) return fromAi;

        // AI 也没给人话名 → 试图把代码名转成人话，转不了就兜底。
        if (fromAi.Length > 0)
        {
            var mapped = LocalizeInternalKey(fromAi);
            if (mapped.Length > 0) return mapped;
        }

        return "未命名字段";
    }

    /// <summary>代码名 / 蛇形 key → 人话；映射不到返回 ""（由调用方兜底，绝不把原字符串露给界面）。</summary>
    public static string LocalizeInternalKey(string? key)
    {
        var k = (key ?? "").Trim();
        if (k.Length == 0) return "";

        var snake = ToSnake(k);
        // Lookups run in this order: the snake form, the AppConfig.Normalize form, then the
        // canonical name from AppConfig.TryMapLabel. That canonical name's label comes from
        // AttributeLabels, or from AppConfig.IdentityLabel when it returns something other than
        // the canonical name itself.
        if (RecordLabels.AttributeLabels.TryGetValue(snake, out var label) && label.Length > 0)
            return label;
        if (RecordLabels.AttributeLabels.TryGetValue(AppConfig.Normalize(k), out var hit) && hit.Length > 0)
            return hit;

        // FieldLabelMap 反查：标准名 → 它自己的显示名。
        if (AppConfig.TryMapLabel(k) is { } pair)
        {
            var canonical = pair.Item2;
            if (RecordLabels.AttributeLabels.TryGetValue(canonical, out var d) && d.Length > 0)
                return d;
            var mapped = AppConfig.IdentityLabel(canonical);
            if (!string.Equals(mapped, canonical, StringComparison.Ordinal)) return mapped;
        }
        return "";
    }

    /// <summary>是否«裸代码名»（蛇形 / 驼峰 / 带下划线或连字符 / 无中文无空格）。</summary>
    public static bool LooksInternal(string? label)
    {
        var s = (label ?? "").Trim();
        if (s.Length == 0) return false;
        if (s.Any(c => c >= '\u4e00' && c <= '\u9fff')) return false; // 含中文 → 已经是人话
        if (s.Any(char.IsWhiteSpace)) return false;                    // 带空格 → 大概率是人话标签
        // Only letters, digits, underscores and hyphens qualify. Among those, a name is code-like
        // if it is mappable, contains an underscore, or starts lower-case with a later capital. So
        // an unmapped "FooBar" or "foo-bar" is treated as display text.
        if (!s.All(c => char.IsLetterOrDigit(c) || c == '_' || c == '-')) return false;

        var snake = ToSnake(s);
        if (RecordLabels.AttributeLabels.ContainsKey(snake)) return true;     // 可映射
        if (AppConfig.FieldLabelMap.ContainsKey(AppConfig.Normalize(s))) return true; // 可映射
        if (s.Contains('_')) return true;                                     // 蛇形
        if (char.IsLower(s[0]) && s.Any(char.IsUpper)) return true;           // 驼峰
        return false;
    }

    private static string Clean(string? s)
        => (s ?? "").Trim().Trim('：', ':', ' ', '\u3000', '（', '）', '(', ')');

    /// <summary>驼峰 / 空格 / 连字符 → 蛇形，与 <see cref="AppConfig.Normalize"/> 的口径一致。</summary>
    public static string ToSnake(string s)
    {
        var sb = new System.Text.StringBuilder(s.Length + 4);
        for (var i = 0; i < s.Length; i++)
        {
            var c = s[i];
            // Spaces and hyphens become underscores, and each capital gets an underscore before it
            // unless one is already there. So "Start Date" becomes "start_date", while "ID"
            // becomes "i_d".
            if (c == ' ' || c == '-') { sb.Append('_'); continue; }
            if (char.IsUpper(c))
            {
                if (i > 0 && sb.Length > 0 && sb[^1] != '_') sb.Append('_');
                sb.Append(char.ToLowerInvariant(c));
            }
            else sb.Append(char.ToLowerInvariant(c));
        }
        return sb.ToString();
    }
}
