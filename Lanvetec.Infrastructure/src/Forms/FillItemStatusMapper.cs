/*
 * Sets an item's Status and related flags in place from its FillSource, and every branch assigns
 * some Status. Before that, a label that AppConfig can map also records its archive key and save
 * kind; for unmapped labels those properties are left untouched.
 */
using Lanvetec.Core.Configuration;
using Lanvetec.Core.Models;

namespace Lanvetec.Infrastructure.Forms;

/// <summary>按本地填充来源（<see cref="FillItem.Source"/>）给填充条目定状态：
/// 档案还原值确认（身份类先归一）、补充值作为建议、档案无记录提醒用户、需本人填写的归本人并可草拟。</summary>
public static class FillItemStatusMapper
{
    /// <summary>按填充来源应用状态；能映射到档案键的标签同时记下档案键与保存类别。</summary>
    public static void ApplyLocal(FillItem item)
    {
        var arch = AppConfig.TryMapLabel(item.Label);
        if (arch != null)
        {
            item.ArchiveKey = arch.Value.Item2;
            item.SaveKind = AppConfig.SaveKindOf(arch.Value.Item2);
        }
        switch (item.Source)
        {
            case FillSource.Restored:
                // 身份类字段按档案键归一；归一有改动则需确认
                if (arch != null && AppConfig.IdentityKeys.Contains(arch.Value.Item2) &&
                    !string.IsNullOrWhiteSpace(item.Value))
                {
                    // Identity values are normalized under their archive key. If normalization
                    // changes the value, the item needs confirmation instead of being confirmed.
                    var n = ValueNormalizer.NormalizeIdentityValue(arch.Value.Item2, item.Value!);
                    item.Value = n.Value;
                    item.Status = n.Transformed ? FieldStatus.NeedsConfirmation : FieldStatus.Confirmed;
                }
                else item.Status = FieldStatus.Confirmed;
                break;
            case FillSource.Supplemental:
                item.Status = FieldStatus.Suggested;
                item.NeedsUserInput = true;
                break;
            case FillSource.Negative:
                item.Status = FieldStatus.UnfilledAllowed;
                item.NeedsUserInput = true;
                // The reminder is attached only when the label contains one of the configured
                // keywords.
                if (AppConfig.NegativeEvidenceLabels.Any(k => item.Label.Contains(k)))
                    item.Suggestion = "档案中没有记录不代表没有，请确认后填写（如无请明确填“无”）";
                break;
            case FillSource.UserRequired:
                item.Status = FieldStatus.UserInputRequired; item.Owner = FieldOwner.Self;
                item.NeedsUserInput = true; item.IsDraftable = true;
                break;
            case FillSource.KnownEmpty:
                item.Status = FieldStatus.Confirmed;
                break;
            // Any other source value is marked FailedToParse.
            default:
                item.Status = FieldStatus.FailedToParse;
                break;
        }
    }
}
