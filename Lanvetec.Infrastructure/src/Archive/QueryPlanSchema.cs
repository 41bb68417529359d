/*
 * Holds a fixed Chinese-language description of the queryable personal archive and has no logic of
 * its own. The description covers three areas: identity attributes, typed records with their
 * attribute keys, and a file index. It then lists the query intents and the filter and aggregation
 * conventions that go with them.
 */
namespace Lanvetec.Infrastructure.Archive;

public static class QueryPlanSchema
{
    /// <summary>
    /// Raw string literal, so line breaks and text are kept exactly as written. The award_scope and
    /// award_grade lists run from highest to lowest.
    /// </summary>
    public const string SchemaText = """
可查询的个人档案结构：
1. identity：CanonicalProfile 身份属性。key 有 name/gender/birth_date/id_number/ethnicity/political_status/native_place/hukou/phone/email/address。
2. records：档案记录。record_type 有 award(获奖/竞赛，绝大多数获奖包括化学竞赛都存为 award)/education(教育经历)/student_role(学生职务)/certificate(证书)/project/research/internship/work/volunteer/social_practice/contact/family/other。competition/student_work 仅为旧数据兼容类型。
   常用属性 key：title、date(YYYY-MM-DD)、award_name、award_level、award_scope(奖项层级)、award_grade(奖项等次)、school、stage(学段)、issuer(颁发机构)、instructor、position、major、student_id、recipient。
   award_scope 层级（从高到低）：international(国际) > national(国家) > provincial(省级) > prefecture_city(市级) > county_district(县级) > university(校级-大学) > college_department(院级) > school(校级-中学) > class(班级) > other > unknown。
   award_grade 等次（从高到低）：特等奖 > 一等奖 > 二等奖 > 三等奖 > 金奖 > 银奖 > 铜奖 > 优秀奖 > 荣誉称号 > 其他。
3. files：文件索引（filename/relativePath），回答“xx在哪里”用。
intent 语义：identity_lookup(查身份属性)；file_location(找文件)；filter_list(筛选列出)；exists(是否存在)；count(数量)；min/max(极值，比较 aggregateField)；latest/earliest(日期最晚/最早)；group_count(分组计数，groupBy=year/school/stage/scope)；timeline(时间线)。
学段问题（高中/初中/大学）用 filter: {field: education_stage, op: eq, value: 高中}。
问“最高级别奖项”默认 aggregateField=award_scope_rank + returnAllTies=true；只有明确问等次（一等奖还是二等奖）才用 award_grade_rank。
""";
}
