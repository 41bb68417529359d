/*
 * Holds fixed archive-domain wording: a display label for each domain, plus Chinese prompt and
 * reply text for when the work archive is analyzed, has no material or cannot be reached.
 */
namespace Lanvetec.Core.Models;

/// <summary>Domain prompt prefixes — archive-specific wording only.</summary>
public static class ArchiveDomainText
{
    /// <summary>
    /// Only ArchiveDomain.Work gets the work-archive label; every other value gets the
    /// personal-archive label.
    /// </summary>
    public static string Label(this ArchiveDomain domain) =>
        domain == ArchiveDomain.Work ? "职场档案" : "个人档案";

    /// <summary>Analyze prompt 增补：职场档案里组织/公司资料也要作为组织类记录输出（attributes 里放组织信息）。</summary>
    public const string WorkAnalyzeBrief =
        "【职场档案资料】本文档属于用户的“职场档案”。除用户本人的职场信息（职位/部门/工作与实习经历/项目/职责）外，"
        + "公司、组织与单位的资料也属于本档案：公司名称/企业名称、统一社会信用代码、注册地址、办公地址、法定代表人（或法人）、"
        + "公司电话、公司邮箱、部门、业务范围，以及与工作直接相关的供应商/客户等组织。这些组织事实请照常输出为 records："
        + "组织类记录 record_type 用 \"organization\"（组织资料），subject_is_user 填 false 或 null，并把具体值放入 attributes"
        + "（company_name/credit_code/registered_address/office_address/legal_representative/company_phone/company_email 等）。"
        + "与用户工作无关的第三方自然人不要输出为 records，可放入 related_entities。\n\n";

    /// <summary>
    /// Two-line reply, joined with "\n", that tells the user where to choose the work-archive
    /// folder.
    /// </summary>
    public const string WorkNotConfiguredAnswer =
        "职场档案还没有资料可以支持这个问题。\n"
        + "可以在「我的档案 → 职场档案」里选择你的职场资料文件夹。";

    public const string WorkUnavailableAnswer = "职场档案目录暂时无法访问，请检查文件夹是否可用。";
}
