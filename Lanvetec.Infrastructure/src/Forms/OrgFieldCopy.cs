/*
 * Supplies the placeholder note for an organisation-filled field left blank, choosing the
 * party/youth wording when the field's surrounding text names such a body.
 */
using System.Linq;

namespace Lanvetec.Infrastructure.Forms;

/// <summary>
/// 组织/团组织/政治审查栏目无数据时的提示语。
/// <para>绝不将这些栏目静默解释为"无异议"等结论，只提示由相关组织填写并保留空白。</para>
/// </summary>
public static class OrgFieldCopy
{
    /// <summary>中性提示：该栏目需相关组织或单位填写。</summary>
    public const string Neutral = "该栏目需要由相关组织或单位填写，已保留空白。";

    /// <summary>党群/政审栏目提示：应由党组织/团组织填写。</summary>
    public const string PartyYouth = "该栏目应由党组织/团组织填写，已保留空白。";

    /// <summary>
    /// 根据上下文文本（党组织 / 支部 / 政审 / 考察 / 团 等关键词）选择提示语；
    /// 不含上述关键词时落到中性 Neutral。
    /// </summary>
    public static string NoteFor(string contextText)
    {
        // This is a plain substring search. For example, "团支部意见" contains "团支部" and gets
        // PartyYouth, while null, "" or "本人签名" get Neutral.
        if (!string.IsNullOrEmpty(contextText)
            && PartyTokens.Any(t => contextText.Contains(t)))
            return PartyYouth;
        return Neutral;
    }

    private static readonly string[] PartyTokens =
        { "党组织", "党支部", "党总支", "党小组", "党委", "团组织", "团支部", "团总支", "团委",
          "政审", "政治审查", "培养联系人", "培养考察", "考察意见" };
}
