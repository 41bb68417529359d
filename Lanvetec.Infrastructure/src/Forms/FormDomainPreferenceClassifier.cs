/*
 * Guesses whether a form field asks for organization or personal data. It matches the normalized
 * labels by substring against two fixed term lists and returns Ambiguous when nothing matches.
 */
using Lanvetec.Core.Configuration;

namespace Lanvetec.Infrastructure.Forms;

/// <summary>
/// 根据表单字段标签判断它更偏向单位信息还是个人信息。字段文本只参与本地含义判断。
/// </summary>
public static class FormDomainPreferenceClassifier
{
    /// <summary>
    /// 含"联系人"的字段按个人信息处理；其次匹配单位复合术语，再匹配个人术语，
    /// 都不命中时视为无法判断。
    /// </summary>
    public static FormDomainPreference Classify(string? sourceLabel, string? aiLabel)
    {
        var combined = AppConfig.Normalize(sourceLabel + "|" + aiLabel);
        if (combined.Length == 0) return FormDomainPreference.Ambiguous;

        // This check comes first, so "法人联系人" is personal even though it contains the work term
        // "法人".
        if (combined.Contains("联系人")) return FormDomainPreference.PersonalPreferred;

        // Work terms are checked before personal ones, so "法定代表人姓名" is work despite containing
        // "姓名". Matching is by substring, so each term also hits any longer label that contains
        // it.
        foreach (var term in WorkCompoundTerms)
        {
            if (combined.Contains(AppConfig.Normalize(term)))
                return FormDomainPreference.WorkPreferred;
        }
        foreach (var term in PersonalTerms)
        {
            if (combined.Contains(AppConfig.Normalize(term)))
                return FormDomainPreference.PersonalPreferred;
        }
        return FormDomainPreference.Ambiguous;
    }

    private static readonly string[] WorkCompoundTerms =
    {
        "公司名称", "企业名称", "单位名称", "公司全称", "企业全称", "统一社会信用代码", "社会信用代码", "信用代码",
        "营业执照号", "营业执照注册号", "注册地址", "公司注册地址", "企业注册地址", "办公地址", "公司地址", "企业地址",
        "单位地址", "公司电话", "企业电话", "办公电话", "单位电话", "公司邮箱", "企业邮箱", "单位邮箱", "法定代表人",
        "法人代表", "法人", "所属部门", "所在部门", "供应商名称", "客户名称", "企业类型", "业务范围",
    };

    private static readonly string[] PersonalTerms =
    {
        "姓名", "名字", "性别", "出生", "生日", "民族", "籍贯", "政治面貌", "身份证", "证件号", "手机", "联系电话",
        "联系方式", "家庭住址", "通讯地址", "通信地址", "户籍", "户口", "身高", "体重", "血型", "婚姻", "健康状况",
        "学号", "学校", "院校", "班级", "专业", "学历", "学位", "导师", "个人邮箱", "个人电话", "个人手机", "个人地址",
        "个人邮箱地址",
    };
}
