/*
 * Turns a form label into a fill decision. Classify normalizes the label and checks, in order,
 * subjective labels, document-required labels and the deterministic TryMapLabel mapping against
 * the given facts, returning a type string and reason. BuildItem classifies against confirmed
 * facts only, converts the type with ParseType and sets the item's source, value, suggestion and
 * input flags. The file's prefilled value is the last fallback.
 */
using Lanvetec.Core.AI;
using Lanvetec.Core.Configuration;
using Lanvetec.Core.Models;

namespace Lanvetec.Infrastructure.Forms;

/// <summary>
/// 字段分类（规则版）：把表单的一个标签归为几类之一。
/// 事实命中只来自 AppConfig.TryMapLabel 的确定性映射，不做宽泛模糊匹配。
/// </summary>
public static class FieldClassifier
{
    /// <summary>
    /// 分类一个字段。facts = 用于命中的已知事实。
    /// </summary>
    public static FieldClassification Classify(string fieldName, List<FactSummary> facts)
    {
        var cls = new FieldClassification { FieldName = fieldName };
        var key = AppConfig.Normalize(fieldName);
        // A label that normalizes to empty is UNKNOWN before any rule is consulted.
        if (key.Length == 0)
        {
            cls.FieldType = "UNKNOWN"; cls.Reason = "字段名为空"; return cls;
        }

        // 1) 主观维度优先（宁可不填，绝不替用户捏造）
        if (AppConfig.IsSubjectiveLabel(key))
        {
            // Checked first, so a label that is both subjective and mappable is never filled from
            // facts.
            cls.FieldType = "SUBJECTIVE"; cls.Reason = "主观内容，需要用户真实信息，AI 可起草";
            return cls;
        }

        // 2) 需证件（户籍页）
        if (AppConfig.IsDocumentRequiredLabel(key))
        {
            // 先看有没有户籍事实
            var h = facts.FirstOrDefault(f => f.Key == "hukou" || f.Key == "native_place");
            if (h is not null)
            {
                // The first hukou or native_place fact in list order satisfies the label
                // regardless of category; Confidence keeps its default here.
                cls.FieldType = "VERIFIED_FACT"; cls.MatchedKey = h.Key; cls.MatchedValue = h.Value;
                cls.Reason = "档案已有户籍信息"; return cls;
            }
            cls.FieldType = "DOCUMENT_REQUIRED"; cls.Reason = "建议提供户口本相关页面";
            return cls;
        }

        // 3) 确定性映射 → 事实
        var mapped = AppConfig.TryMapLabel(key);
        if (mapped is not null)
        {
            // MatchedKey is set before the lookup, so it is present for both outcomes. A fact in
            // the mapped category is preferred; otherwise any fact with that key is used.
            cls.MatchedKey = mapped.Value.Key;
            // 先按类别精确查
            var f = facts.FirstOrDefault(x => x.Key == mapped.Value.Key && x.Category == mapped.Value.Category)
                    ?? facts.FirstOrDefault(x => x.Key == mapped.Value.Key);
            if (f is not null)
            {
                cls.FieldType = "VERIFIED_FACT"; cls.MatchedValue = f.Value;
                cls.Confidence = 0.95; cls.Reason = "已确认个人资料";
            }
            else
            {
                // 档案中无此事实：记为缺失
                cls.FieldType = "MISSING_FACT"; cls.Confidence = 0.8; cls.Reason = "档案中暂无该信息";
            }
            return cls;
        }

        // Labels matching no rule are left blank rather than guessed.
        cls.FieldType = "UNKNOWN"; cls.Reason = "无法识别该字段，留空不填";
        return cls;
    }

    /// <summary>把分类结果落成用户可见的填表项（这是用户确认的依据）。</summary>
    public static FillItem BuildItem(FormField field, List<FactSummary> confirmedFacts, List<FactSummary> allFacts)
    {
        // Only confirmedFacts feed classification; allFacts is read only in the SEARCHABLE_FACT
        // step below.
        var cls = Classify(field.Label, confirmedFacts);
        var item = new FillItem
        {
            Label = field.Label, Location = field.Location,
            FieldType = ParseType(cls.FieldType),
            SourceNote = cls.Reason,
            IsPlaceholder = field.IsPlaceholder, Token = field.Token
        };
        switch (cls.FieldType)
        {
            case "VERIFIED_FACT":
                item.Source = FillSource.ProfileFact;
                // Falls back to the file's prefilled value when the matched fact's value is null.
                item.Value = cls.MatchedValue ?? field.PrefilledValue;
                item.SourceNote = $"来源：已确认个人资料（{RecordLabels.AttributeLabel(cls.MatchedKey)}）";
                break;

            case "SEARCHABLE_FACT":
                item.Source = FillSource.Searched;
                break;

            case "MISSING_FACT":
                item.Source = FillSource.NeedsUserInput; item.NeedsUserInput = true;
                // The upload hint depends on the exact label text, not the normalized key.
                item.Suggestion = field.Label is "户籍所在地" or "户籍" or "户口所在地" ? "建议上传户口本相关页面，或直接输入" : "请直接输入";
                break;

            case "DOCUMENT_REQUIRED":
                item.Source = FillSource.NeedsUserInput; item.NeedsUserInput = true;
                item.Suggestion = "建议上传户口本/相关证件页面，或直接输入";
                break;

            case "SUBJECTIVE":
                // 主观内容：允许 AI 起草初稿，但仍需用户输入或确认。
                item.Source = FillSource.Subjective; item.NeedsUserInput = true;
                item.IsDraftable = true;
                item.Suggestion = "可输入真实内容，或点击“AI 起草”生成初稿";
                break;

            default:
                item.Source = FillSource.Unknown;
                item.SourceNote = "无法识别该字段，已留空";
                break;
        }

        // SEARCHABLE_FACT：档案中有与匹配值不同的候选时作为待确认值填入，仍要求用户确认；
        // 否则请用户直接输入。
        if (cls.FieldType == "SEARCHABLE_FACT")
        {
            // Takes the first fact with the matched key whose value differs from MatchedValue. The
            // value is filled in, but NeedsUserInput stays true so the user must still confirm it.
            var sf2 = allFacts.FirstOrDefault(f => f.Key == cls.MatchedKey && f.Value != cls.MatchedValue);
            if (sf2 is not null)
            {
                item.Value = sf2.Value;
                item.NeedsUserInput = true;
                item.SourceNote = $"来自档案（待确认）：{sf2.Value}";
            }
            else
            {
                item.Source = FillSource.NeedsUserInput; item.NeedsUserInput = true;
                item.Suggestion = "请直接输入";
            }
        }

        // 无需用户输入且仍无值时，使用原文件自带的预填值。
        if (!item.NeedsUserInput && string.IsNullOrEmpty(item.Value) && field.PrefilledValue != null)
        {
            // Only VERIFIED_FACT items with an empty value and unrecognized fields get here. For
            // example, an UNKNOWN label with PrefilledValue "N/A" becomes a UserFile item with
            // that value. An empty-string prefill also passes the null check.
            item.Value = field.PrefilledValue;
            item.Source = FillSource.UserFile;
            item.SourceNote = "原文件自带";
        }
        return item;
    }

    /// <summary>把分类结果字符串转换为 FieldType 枚举。</summary>
    public static FieldType ParseType(string s) => s switch
    {
        "VERIFIED_FACT" => FieldType.VerifiedFact,
        "SEARCHABLE_FACT" => FieldType.SearchableFact,
        "MISSING_FACT" => FieldType.MissingFact,
        "DOCUMENT_REQUIRED" => FieldType.DocumentRequired,
        "SUBJECTIVE" => FieldType.Subjective,
        _ => FieldType.Unknown
    };
}
