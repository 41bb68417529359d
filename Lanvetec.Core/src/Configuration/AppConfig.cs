/*
 * Static lookup tables and small pure helpers shared across the core. They decide which file
 * extensions count as images or analysable material, and give rough AI cost estimates per model.
 * They normalize labels and map form labels to canonical archive keys, classify keys by how their
 * values are saved, and run keyword checks on labels. They also parse loosely written AI strings
 * into enums. Most helpers first pass text through Normalize, so every lookup compares normalized
 * forms. FieldLabelMap is built once, from FieldTable, during static initialization.
 */
using System.Text;
using Lanvetec.Core.Models;

namespace Lanvetec.Core.Configuration;

/// <summary>
/// 全局静态配置：表单标签 → 档案规范键映射、身份/当前状态键、关键词表、文件扩展名与 AI 计价。
/// </summary>
public static class AppConfig
{
    // ---------------- 文件类型 ----------------

    /// <summary>交给视觉模型理解的图片扩展名（小写，带点）。</summary>
    public static readonly HashSet<string> IntelligenceImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".webp", ".bmp",
    };

    /// <summary>视为图片文件的扩展名（照片库、证件照查找等），比可理解图片更宽。</summary>
    public static readonly HashSet<string> ImageExtensions = new(
        IntelligenceImageExtensions.Concat([".gif", ".tif", ".tiff", ".heic"]), StringComparer.OrdinalIgnoreCase);

    /// <summary>扫描后可解析/理解的资料扩展名：文档、表格、PDF、纯文本与可理解图片。</summary>
    public static readonly string[] SupportedExtensions =
        [".docx", ".xlsx", ".pdf", ".txt", ".md", ".csv", .. IntelligenceImageExtensions];

    // ---------------- 成本 ----------------

    /// <summary>自动整理单次会话的默认花费上限（元）；达到即暂停。</summary>
    public const double DefaultAutoSessionLimitCny = 2.0;

    /// <summary>模型名前缀 → 每百万 token 的输入 / 输出单价（元）。未列出的模型按 qwen-plus 计。</summary>
    private static readonly (string Prefix, double InputPerMillion, double OutputPerMillion)[] ModelRates =
    [
        ("qwen3-vl-flash", 0.6, 1.5),
        ("qwen-vl-plus", 1.5, 4.5),
        ("qwen-plus", 0.8, 2.0),
    ];

    /// <summary>缓存命中的输入 token 按输入单价的该比例计费。</summary>
    private const double CachedInputRatio = 0.2;

    /// <summary>按模型与 token 用量粗估费用（元，保留 6 位小数）；inputTokens 含 cachedTokens，mock 不计费。</summary>
    public static double EstimateCostCny(string? model, int inputTokens, int outputTokens, int cachedTokens = 0)
    {
        // The model name is trimmed and lowercased before prefix matching; a null, blank or mock
        // model costs 0.
        var m = (model ?? "").Trim().ToLowerInvariant();
        if (m.Length == 0 || m == "mock") return 0;
        // FirstOrDefault over value tuples yields a tuple with a null Prefix when nothing matches,
        // which is how the next line detects a miss; the first matching row wins, so a longer
        // prefix must sit above any shorter prefix it begins with.
        var rate = ModelRates.FirstOrDefault(r => m.StartsWith(r.Prefix, StringComparison.Ordinal));
        // The last row doubles as the default rate, so an unlisted model such as qwen-max is
        // priced as qwen-plus; reordering the table changes that default.
        if (rate.Prefix is null) rate = ModelRates[^1];
        var input = Math.Max(0, inputTokens);
        // Cached tokens are clamped into 0..input, so a cached count above the input total cannot
        // make the uncached share negative.
        var cached = Math.Clamp(cachedTokens, 0, input);
        // Example: qwen-plus with 10000 input tokens, 2000 of them cached, and 1000 output costs
        // (8000 + 2000 × 0.2) × 0.8 / 1e6 + 1000 × 2.0 / 1e6 = 0.00672 + 0.002 = 0.00872.
        var cost = ((input - cached) + cached * CachedInputRatio) * rate.InputPerMillion / 1_000_000.0
                   + Math.Max(0, outputTokens) * rate.OutputPerMillion / 1_000_000.0;
        return Math.Round(cost, 6);
    }

    // ---------------- 标签归一与映射 ----------------

    /// <summary>
    /// 标签/文本归一：全角转半角、小写，去掉空白、冒号、星号与句读问号等标点。
    /// 保留下划线（蛇形 key 原样可查）以及 / 、 · 括号。
    /// </summary>
    public static string Normalize(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return "";
        // FormKC folds full-width forms to ASCII, so a full-width colon becomes ':' and a
        // full-width space becomes a plain space, and both are then dropped; lowercasing runs
        // before the filter, so E-mail and e-mail match.
        var t = s.Normalize(NormalizationForm.FormKC).ToLowerInvariant();
        var sb = new StringBuilder(t.Length);
        foreach (var c in t)
        {
            if (char.IsWhiteSpace(c)) continue;
            // The ideographic full stop and the stars are listed explicitly because FormKC does
            // not map them to ASCII. Example: '（本人）姓名：' becomes '(本人)姓名'.
            if (c is ':' or '*' or '?' or '!' or ',' or ';' or '。' or '※' or '★' or '☆') continue;
            sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>规范字段表：类别、规范键、可出现的表单标签。规范键本身也可被映射。</summary>
    private static readonly (string Category, string Key, string[] Labels)[] FieldTable =
    [
        ("basic_info", "name", ["姓名", "名字", "本人姓名", "申请人姓名", "学生姓名"]),
        ("basic_info", "gender", ["性别"]),
        ("basic_info", "birth_date", ["出生日期", "出生年月", "出生年月日", "生日"]),
        ("basic_info", "id_number", ["身份证号", "身份证号码", "公民身份号码", "证件号码", "身份证"]),
        ("basic_info", "ethnicity", ["民族"]),
        ("basic_info", "political_status", ["政治面貌"]),
        ("basic_info", "native_place", ["籍贯"]),
        ("basic_info", "hukou", ["户籍", "户籍所在地", "户口所在地", "户籍地址"]),
        ("basic_info", "marriage_status", ["婚姻状况"]),
        ("basic_info", "phone", ["手机", "手机号", "手机号码", "联系电话", "移动电话", "电话"]),
        ("basic_info", "home_phone", ["家庭电话", "固定电话"]),
        ("basic_info", "email", ["邮箱", "电子邮箱", "电子邮件", "email", "e-mail"]),
        ("basic_info", "address", ["地址", "家庭住址", "家庭地址", "现住址", "通讯地址", "联系地址"]),
        ("basic_info", "postcode", ["邮编", "邮政编码"]),
        ("basic_info", "issuing_authority", ["签发机关", "发证机关"]),
        ("basic_info", "blood_type", ["血型"]),
        ("basic_info", "height", ["身高"]),
        ("basic_info", "weight", ["体重"]),
        ("basic_info", "age", ["年龄"]),
        ("basic_info", "health_status", ["健康状况"]),
        ("education", "school", ["学校", "就读学校", "所在学校", "毕业学校", "毕业院校"]),
        ("education", "college", ["学院", "所在学院", "院系"]),
        ("education", "major", ["专业", "所学专业", "所在专业"]),
        ("education", "degree", ["学历", "学位", "最高学历"]),
        ("education", "grade", ["年级"]),
        ("education", "grade_class", ["班级"]),
        ("education", "student_id", ["学号"]),
        ("education", "advisor", ["导师"]),
        ("education", "gpa", ["绩点", "平均学分绩点"]),
        ("award", "award_name", ["获奖情况", "获奖名称", "奖项", "奖项名称", "所获荣誉"]),
        ("certificate", "certificate_number", ["证书编号"]),
        ("project", "project_name", ["项目名称"]),
        ("student_work", "work_unit", ["工作单位", "所在单位"]),
        ("student_work", "department", ["部门", "所在部门"]),
        ("student_work", "position", ["职务", "职位", "岗位", "现任职务"]),
        ("organization", "company_name", ["公司名称", "企业名称", "单位名称"]),
        ("organization", "credit_code", ["统一社会信用代码", "社会信用代码"]),
        ("organization", "registered_address", ["注册地址"]),
        ("organization", "office_address", ["办公地址"]),
        ("organization", "legal_representative", ["法定代表人", "法人代表"]),
        ("organization", "company_phone", ["公司电话", "单位电话", "办公电话"]),
        ("organization", "company_email", ["公司邮箱", "企业邮箱"]),
        ("organization", "business_scope", ["经营范围", "业务范围"]),
        ("intent", "intended_dept", ["意向部门", "志愿部门"]),
        ("intent", "accept_transfer", ["是否服从调剂", "服从调剂", "是否接受调剂", "接受调剂"]),
    ];

    /// <summary>归一后的表单标签（及规范键本身）→ (类别, 规范键)。</summary>
    public static readonly Dictionary<string, (string Category, string Key)> FieldLabelMap = BuildFieldLabelMap();

    /// <summary>
    /// Called from FieldLabelMap's static initializer, which runs after FieldTable's because it is
    /// declared later; placing FieldLabelMap above FieldTable would hand this method a null table.
    /// </summary>
    private static Dictionary<string, (string Category, string Key)> BuildFieldLabelMap()
    {
        var map = new Dictionary<string, (string Category, string Key)>(StringComparer.Ordinal);
        foreach (var (category, key, labels) in FieldTable)
            foreach (var label in labels.Prepend(key))
                map.TryAdd(Normalize(label), (category, key));
        return map;
    }

    /// <summary>
    /// 表单标签 → (类别, 规范键)；只做确定性查表：先查归一标签，再去掉括号注释或「本人」前缀重查。查不到返回 null。
    /// </summary>
    public static (string Category, string Key)? TryMapLabel(string? label)
    {
        var n = Normalize(label);
        // Blank or punctuation-only labels normalize to empty and map to nothing.
        if (n.Length == 0) return null;
        if (FieldLabelMap.TryGetValue(n, out var hit)) return hit;
        // Full-width brackets are already half-width after Normalize, so only 【】 needs its own
        // pattern; every bracketed span is removed, not just a trailing one.
        var stripped = System.Text.RegularExpressions.Regex.Replace(n, @"\([^)]*\)|\[[^\]]*\]|【[^】]*】", "");
        // Only one leading 本人 is removed. Example: '本人手机号码(必填)' misses, strips to '本人手机号码', then
        // drops 本人 to '手机号码' and maps to basic_info phone.
        if (stripped.StartsWith("本人", StringComparison.Ordinal)) stripped = stripped[2..];
        // The retry is skipped when stripping changed nothing, since that string already missed
        // above.
        if (stripped.Length > 0 && stripped != n && FieldLabelMap.TryGetValue(stripped, out hit)) return hit;
        return null;
    }

    /// <summary>规范键的中文显示名；没有显示名时原样返回该键。</summary>
    public static string IdentityLabel(string key) => RecordLabels.AttributeLabel(key);

    // ---------------- 键分类 ----------------

    /// <summary>稳定的本人身份资料键：写入身份表、按字段语义规范化后填表。</summary>
    public static readonly HashSet<string> IdentityKeys = new(StringComparer.Ordinal)
    {
        "name", "gender", "birth_date", "id_number", "ethnicity", "political_status", "native_place",
        "hukou", "marriage_status", "phone", "home_phone", "email", "address", "postcode",
        "registered_postcode", "blood_type", "height", "weight", "issuing_authority", "street_or_community",
    };

    /// <summary>会随时间变化、只取最新观测值的键（各自的保鲜期见 <see cref="FreshnessDays"/>）。</summary>
    public static readonly HashSet<string> CurrentStateKeys = new(StringComparer.Ordinal)
    {
        "age", "grade", "height", "weight", "health_status", "work_unit", "department", "position",
    };

    /// <summary>
    /// Only four of the eight CurrentStateKeys are listed; keys such as height, work_unit and
    /// position return null from FreshnessDays.
    /// </summary>
    private static readonly Dictionary<string, int> FreshnessTable = new(StringComparer.Ordinal)
    {
        ["age"] = 180,
        ["grade"] = 180,
        ["weight"] = 180,
        ["health_status"] = 180,
    };

    /// <summary>当前状态键的保鲜期（天）；未配置返回 null，由调用方按 365 天处理。</summary>
    public static int? FreshnessDays(string key) => FreshnessTable.TryGetValue(key, out var d) ? d : null;

    /// <summary>只能由职场（Work）档案回答的单位/企业资料键。</summary>
    public static readonly HashSet<string> OrganizationKeys = new(StringComparer.Ordinal)
    {
        "company_name", "credit_code", "registered_address", "office_address",
        "legal_representative", "company_phone", "company_email", "business_scope",
    };

    /// <summary>Work 域表单匹配时允许从档案记录取值的键：单位资料加部门、职务、工作单位。</summary>
    public static readonly HashSet<string> WorkFormMatchKeys = new(
        OrganizationKeys.Concat(["work_unit", "department", "position"]), StringComparer.Ordinal);

    /// <summary>只在本次任务使用、不记档的键（意向类）。</summary>
    private static readonly HashSet<string> TaskOnlyKeys = new(StringComparer.Ordinal)
    {
        "intended_dept", "accept_transfer",
    };

    /// <summary>规范键的保存类别：当前状态 / 仅本次任务 / 长期稳定。</summary>
    public static SaveValueKind SaveKindOf(string key)
    {
        // Current state is tested first, so height and weight, which are also IdentityKeys, save
        // as CurrentState; any key in neither set, including unknown ones, counts as
        // StaticLongLived.
        if (CurrentStateKeys.Contains(key)) return SaveValueKind.CurrentState;
        if (TaskOnlyKeys.Contains(key)) return SaveValueKind.TaskOnly;
        return SaveValueKind.StaticLongLived;
    }

    // ---------------- 关键词 ----------------

    /// <summary>需要本人主观撰写（AI 可起草）的栏目关键词。</summary>
    public static readonly string[] SubjectiveKeywords =
    [
        "自我评价", "自我介绍", "自我鉴定", "个人简介", "个人陈述", "个人总结", "申请理由", "申请原因",
        "入党动机", "入团动机", "思想汇报", "主要事迹", "先进事迹", "学习计划", "工作计划", "工作设想",
        "职业规划", "心得体会", "个人特长", "兴趣爱好",
    ];

    /// <summary>标签是否属于主观内容栏目。</summary>
    public static bool IsSubjectiveLabel(string? label)
    {
        var n = Normalize(label);
        // A substring test on the normalized label, so '自我评价(300字以内)' matches; a null or blank
        // label is never subjective.
        return n.Length > 0 && SubjectiveKeywords.Any(n.Contains);
    }

    /// <summary>必须本人手写/签章的栏目关键词。</summary>
    public static readonly string[] ManualActionKeywords =
        ["签名", "签字", "签章", "盖章", "手写", "手印"];

    /// <summary>应由他人（介绍人、老师等）填写的栏目关键词。</summary>
    public static readonly string[] ExternalOwnerKeywords =
        ["介绍人", "培养联系人", "推荐人", "推荐意见", "导师意见", "班主任意见", "辅导员意见", "教师评语", "老师评语"];

    /// <summary>应由组织/单位填写的栏目关键词。</summary>
    public static readonly string[] OrganizationOwnerKeywords =
        ["党支部意见", "党委意见", "团支部意见", "团委意见", "学院意见", "单位意见", "审核意见", "审批意见", "组织意见", "考察意见"];

    /// <summary>档案无记录不能推出「无」的栏目（需本人确认后填“无”）。</summary>
    public static readonly string[] NegativeEvidenceLabels =
        ["家庭成员", "社会关系", "处分", "违纪", "犯罪", "病史", "过敏史"];

    /// <summary>
    /// Private, and read only through IsDocumentRequiredLabel's substring check.
    /// </summary>
    private static readonly string[] DocumentRequiredKeywords =
        ["户口本", "户口簿", "户口性质", "户口类型", "户籍证明", "证明材料", "复印件", "扫描件"];

    /// <summary>是否需要提供证件/证明材料才能填写的栏目（如户口本页面）。</summary>
    public static bool IsDocumentRequiredLabel(string? label)
    {
        var n = Normalize(label);
        // Same substring test as IsSubjectiveLabel: '户口本首页复印件' matches on both 户口本 and 复印件, while
        // an empty label returns false.
        return n.Length > 0 && DocumentRequiredKeywords.Any(n.Contains);
    }

    /// <summary>是否为「是/否」问答类标签。</summary>
    public static bool IsYesNoLabel(string? label)
    {
        var n = Normalize(label);
        // No length guard is needed because an empty string contains neither marker; '是否服从调剂'
        // matches via 是否 and '党员与否' via the suffix.
        return n.Contains("是否") || n.Contains("有无") || n.EndsWith("与否", StringComparison.Ordinal);
    }

    /// <summary>常见固定选项栏目：标签 → 候选项（按顺序匹配，先命中者优先）。</summary>
    public static readonly Dictionary<string, string[]> FixedOptionCatalog = new(StringComparer.Ordinal)
    {
        ["性别"] = ["男", "女"],
        ["政治面貌"] = ["中共党员", "中共预备党员", "共青团员", "民主党派", "群众"],
        ["婚姻状况"] = ["未婚", "已婚", "离异", "丧偶"],
        ["血型"] = ["A", "B", "AB", "O"],
        ["学历"] = ["高中", "大专", "本科", "硕士研究生", "博士研究生"],
        ["健康状况"] = ["健康", "良好", "一般", "较差"],
    };

    // ---------------- 枚举解析 ----------------

    /// <summary>AI 给出的输入形态字符串 → <see cref="FieldInputKind"/>；缺省时有 2 个以上候选项视为枚举，否则为文本。</summary>
    public static FieldInputKind ParseInputKind(string? aiKind, List<string>? aiOptions)
    {
        // Case, hyphens and spaces are folded first, so 'Multi-Choice' and 'multi choice' both
        // become multi_choice and parse as Enum.
        var k = (aiKind ?? "").Trim().ToLowerInvariant().Replace('-', '_').Replace(' ', '_');
        // Only an empty kind looks at the options: empty with two or more options gives Enum,
        // empty with none or one gives Text, and any unrecognised non-empty kind gives Text
        // whatever the options.
        return k switch
        {
            "text" or "short_text" or "string" => FieldInputKind.Text,
            "long_text" or "longtext" or "multiline" or "multiline_text" or "textarea" or "paragraph" => FieldInputKind.LongText,
            "enum" or "choice" or "single_choice" or "multi_choice" or "multi_enum" or "select" or "radio" or "checkbox"
                => FieldInputKind.Enum,
            "boolean" or "bool" or "yes_no" or "yesno" => FieldInputKind.Boolean,
            "date" => FieldInputKind.Date,
            "number" or "numeric" or "integer" => FieldInputKind.Number,
            "image" or "photo" => FieldInputKind.Image,
            "signature" => FieldInputKind.Signature,
            "manual" => FieldInputKind.Manual,
            "external" or "external_owner" => FieldInputKind.External,
            "" when aiOptions is { Count: >= 2 } => FieldInputKind.Enum,
            _ => FieldInputKind.Text,
        };
    }

    /// <summary>记录类型字符串（AI 输出 / 查询计划）→ <see cref="RecordType"/>；不认识的归 Other。</summary>
    public static RecordType ParseRecordType(string? s)
    {
        // Uses the same folding as ParseInputKind, so 'Student Work' becomes student_work and maps
        // to StudentRole; null, blank or unknown strings give Other.
        var k = (s ?? "").Trim().ToLowerInvariant().Replace('-', '_').Replace(' ', '_');
        return k switch
        {
            "identity" or "basic_info" or "profile" or "personal_profile" => RecordType.Identity,
            "education" => RecordType.Education,
            "award" or "honor" or "award_certificate" => RecordType.Award,
            "competition" or "contest" => RecordType.Competition,
            "certificate" => RecordType.Certificate,
            "student_role" or "studentrole" or "student_work" => RecordType.StudentRole,
            "project" => RecordType.Project,
            "research" or "publication" or "paper" => RecordType.Research,
            "internship" => RecordType.Internship,
            "work" or "job" or "employment" => RecordType.Work,
            "volunteer" => RecordType.Volunteer,
            "social_practice" or "socialpractice" or "practice" => RecordType.SocialPractice,
            "contact" => RecordType.Contact,
            "family" or "family_member" => RecordType.Family,
            "organization" or "company" or "enterprise" => RecordType.Organization,
            _ => RecordType.Other,
        };
    }
}
