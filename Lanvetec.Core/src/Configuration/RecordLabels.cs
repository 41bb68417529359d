/*
 * Maps record types and attribute keys to Chinese labels and icons, and formats ISO-style dates
 * for display. The two switches cover each listed RecordType value and fall back to the enum name
 * or a generic icon for anything else. AttributeLabels is the lookup table that FormLabelResolver
 * also consults for code-like field names.
 */
using Lanvetec.Core.Models;

namespace Lanvetec.Core.Configuration;

public static class RecordLabels
{
    /// <summary>
    /// Unlisted enum values show their C# name, so a new RecordType member needs a case here to get
    /// a Chinese label.
    /// </summary>
    public static string RecordTypeLabel(RecordType type) => type switch
    {
        RecordType.Identity => "基本信息",
        RecordType.Education => "教育经历",
        RecordType.Award => "获奖经历",
        RecordType.Competition => "竞赛经历",
        RecordType.Certificate => "证书资格",
        RecordType.StudentRole => "学生工作",
        RecordType.Project => "项目经历",
        RecordType.Research => "科研经历",
        RecordType.Internship => "实习经历",
        RecordType.Work => "工作经历",
        RecordType.Volunteer => "志愿服务",
        RecordType.SocialPractice => "社会实践",
        RecordType.Contact => "联系方式",
        RecordType.Family => "家庭成员",
        RecordType.Other => "其他",
        RecordType.Organization => "组织资料",
        _ => type.ToString(),
    };

    public static string RecordTypeIcon(RecordType type) => type switch
    {
        RecordType.Identity => "👤",
        RecordType.Education => "🎓",
        RecordType.Award => "🏆",
        RecordType.Competition => "🥇",
        RecordType.Certificate => "📜",
        RecordType.StudentRole => "🗂\uFE0F",
        RecordType.Project => "🛠\uFE0F",
        RecordType.Research => "🔬",
        RecordType.Internship => "💼",
        RecordType.Work => "💼",
        RecordType.Volunteer => "🤝",
        RecordType.SocialPractice => "🌱",
        RecordType.Contact => "📞",
        RecordType.Family => "👪",
        RecordType.Other => "📦",
        RecordType.Organization => "🏢",
        _ => "📄",
    };

    /// <summary>属性键 / 字段标准名 / 别名 → 面向用户的中文标签。</summary>
    public static readonly Dictionary<string, string> AttributeLabels = new()
    {
        ["name"] = "姓名",
        ["gender"] = "性别",
        ["birth_date"] = "出生日期",
        ["id_number"] = "证件号",
        ["ethnicity"] = "民族",
        ["political_status"] = "政治面貌",
        ["native_place"] = "籍贯",
        ["hukou"] = "户籍",
        ["phone"] = "联系电话",
        ["email"] = "邮箱",
        ["address"] = "地址",
        ["school"] = "学校",
        ["stage"] = "阶段",
        ["grade"] = "年级",
        ["grade_class"] = "班级",
        ["class"] = "班级",
        ["major"] = "专业",
        ["degree"] = "学历/学位",
        ["student_id"] = "学号",
        ["advisor"] = "导师",
        ["start_date"] = "开始时间",
        ["end_date"] = "结束时间",
        ["award_name"] = "奖项名称",
        ["award_level"] = "奖项等级",
        ["award_reason"] = "获奖原因",
        ["recipient"] = "获奖人",
        ["date"] = "日期",
        ["period"] = "学期/时段",
        ["issuer"] = "颁发机构",
        ["issuing_organization"] = "颁发机构",
        ["issue_date"] = "颁发日期",
        ["instructor"] = "指导教师",
        ["signatory"] = "签发人",
        ["certificate_number"] = "证书编号",
        ["number"] = "编号",
        ["company_name"] = "公司名称",
        ["credit_code"] = "统一社会信用代码",
        ["registered_address"] = "注册地址",
        ["office_address"] = "办公地址",
        ["legal_representative"] = "法定代表人",
        ["company_phone"] = "公司电话",
        ["company_email"] = "公司邮箱",
        ["business_scope"] = "业务范围",
        ["subject_entity_kind"] = "主体类型",
        ["project_name"] = "项目名称",
        ["work_unit"] = "工作单位",
        ["responsibilities"] = "工作内容",
        ["team_name"] = "团队名称",
        ["year"] = "年份",
        ["mentor_name"] = "指导教师",
        ["mentor_title"] = "教师职称",
        ["proof_person"] = "证明人",
        ["college"] = "学院",
        ["position"] = "职务",
        ["department"] = "部门",
        ["organization"] = "组织/单位",
        ["company"] = "单位",
        ["role"] = "角色",
        ["title"] = "名称",
        ["description"] = "说明",
        ["summary"] = "概述",
        ["score"] = "成绩",
        ["gpa"] = "绩点",
        ["rank"] = "名次",
        ["subject"] = "科目/主题",
        ["location"] = "地点",
        ["teammates"] = "队友",
        ["hours"] = "时长",
        ["relation"] = "关系",
    };

    /// <summary>
    /// Falls back to the raw key when the key is missing, unlike FormLabelResolver, which never
    /// shows one. The dictionary uses its default case-sensitive comparer, so keys must be the
    /// lower-case snake form such as "birth_date". Several keys share a label; for example, class
    /// and grade_class both show 班级.
    /// </summary>
    public static string AttributeLabel(string key)
        => AttributeLabels.TryGetValue(key, out var label) ? label : key;

    public static string FormatDate(string? iso)
    {
        if (string.IsNullOrWhiteSpace(iso)) return "";
        // Parsing uses the current culture and drops any time of day, so "2023-09-01" gives
        // "2023年9月1日". Unparseable text is returned unchanged, and blank input gives an empty
        // string.
        if (DateTime.TryParse(iso, out var d)) return $"{d.Year}年{d.Month}月{d.Day}日";
        return iso;
    }

    public static string FormatDateRange(string? start, string? end)
    {
        var s = FormatDate(start);
        var e = FormatDate(end);
        if (s.Length == 0) return e;
        if (e.Length == 0) return s;
        // The sides are compared after formatting, so a start and end that format to the same day
        // print once. Otherwise they are joined with a dash, and a missing side leaves just the
        // other.
        return s == e ? s : s + " — " + e;
    }
}
