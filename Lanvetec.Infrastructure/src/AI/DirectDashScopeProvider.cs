/*
 * Implements IAIProvider by calling the DashScope OpenAI-compatible chat/completions endpoint
 * directly, using the API key and base URL from DashScopeTestCredential. Each public operation
 * builds a Chinese prompt, and for images a data-URL message, then sends it through CallTextAsync
 * or a vision path into SendWithRetryAsync. ExtractData takes choices[0].message.content and
 * parses it as JSON, and a hand-written parser or System.Text.Json turns that into the response
 * model. If a reply has invalid or missing JSON, the operation sends one more request with a
 * stricter system message. Successful calls record token usage and an estimated cost in the
 * CostLedger; other failures are recorded, logged and rethrown as AiException with a user-facing
 * message and a code.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Lanvetec.Core.AI;
using Lanvetec.Core.Models;
using Lanvetec.Core.Services;
using Lanvetec.Infrastructure.Logging;

namespace Lanvetec.Infrastructure.AI;

/// <summary>
/// 直连阿里云百炼 DashScope（兼容 OpenAI HTTP 协议）。
/// API Key 来自本机测试凭据；异常时会把准确原因返回给用户。
/// </summary>
public sealed class DirectDashScopeProvider : IAIProvider
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching. The same options
    /// serialise every request payload in SendWithRetryAsync and drive the generic fallback in
    /// Deserialize.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Each provider instance has its own HttpClient. When the 120-second timeout expires, the call
    /// throws an OperationCanceledException while the caller's token is not cancelled;
    /// SendWithRetryAsync treats that as a timeout and retries it, unlike a caller cancellation.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(120) };
    /// <summary>
    /// RecordUsage adds one row to the ledger for each call whose reply parsed. RecordFailure adds
    /// a Success=false row for each non-AiException failure and logs a warning. The logger also
    /// receives an error when the ledger itself throws.
    /// </summary>
    private readonly CostLedger _ledger;
    private readonly FileLogger _log;
    /// <summary>
    /// The task id is stamped onto every usage row that this instance writes, successful or failed.
    /// </summary>
    private readonly string _taskId;
    private readonly string _textModel;
    private readonly string _visionModel;
    /// <summary>
    /// Only AnalyzeImageIntelligenceAsync uses the fast vision model. VisualDocumentParsingAsync
    /// and AnalyzeImageAsync both use _visionModel.
    /// </summary>
    private readonly string _visionFastModel;
    /// <summary>
    /// Holds the credential after the first successful read of Cred and reuses it for the rest of
    /// the instance's lifetime.
    /// </summary>
    private DashScopeTestCredential? _cred;

    /// <summary>
    /// A model name that is null, empty or whitespace falls back to its default. The service does
    /// not check model names here, so an unknown model first shows up as an HTTP error on a real
    /// call; a 404 maps to ENDPOINT_NOT_FOUND.
    /// </summary>
    public DirectDashScopeProvider(CostLedger ledger, FileLogger log, string taskId,
        string? textModel = null, string? visionModel = null, string? visionFastModel = null)
    {
        _ledger = ledger;
        _log = log;
        _taskId = taskId;
        // 默认模型：文本 = qwen-plus、视觉 = qwen-vl-plus、快速视觉 = qwen3-vl-flash
        _textModel = string.IsNullOrWhiteSpace(textModel) ? "qwen-plus" : textModel;
        _visionModel = string.IsNullOrWhiteSpace(visionModel) ? "qwen-vl-plus" : visionModel;
        _visionFastModel = string.IsNullOrWhiteSpace(visionFastModel) ? "qwen3-vl-flash" : visionFastModel;
    }

    /// <summary>
    /// Name is written as Provider on every usage row. Model reports only the text model; the fast
    /// vision model is not exposed through a property.
    /// </summary>
    public string Name => "direct-dashscope";
    public string Model => _textModel;
    public string VisionModel => _visionModel;

    /// <summary>
    /// ??= assigns only a non-null result. When Load returns null, the throw happens before any
    /// assignment, so _cred stays null and the next access calls Load again; credentials configured
    /// later therefore take effect without a new provider. Every operation except
    /// TestConnectionAsync reads Cred before its try block, so this exception reaches those callers
    /// unwrapped and is not recorded as a failure.
    /// </summary>
    private DashScopeTestCredential Cred => _cred ??= DashScopeTestCredential.Load()
        ?? throw new AiException("尚未配置本机测试 AI 凭据。请到「设置 → AI 服务 → 本机真实 Qwen（开发测试）」点击「自动配置测试凭据」，或在下载目录放置百炼导出的 API Key CSV 后重试。", "CREDENTIAL_NOT_CONFIGURED");

    /// <summary>测试凭据可用（本机默认能真实调用）。</summary>
    public bool IsAvailable => DashScopeTestCredential.IsConfigured;

    // ---------------- 契约 system prompts ----------------
    internal const string RecordSystemPrompt = "你是一个个人档案整理助手。你必须只输出一个合法 JSON 对象，不要输出任何其他文字，不要使用 Markdown 代码块。JSON 字段名使用 camelCase。内容必须基于文档原文，禁止编造。无法确定的内容放入 uncertainties，不要猜测。铁律：1. 一条记录（record）表示一件完整现实中的事（获奖/教育经历/职务/证书…），同一件事的所有信息合并为一条 record。2. 绝不要把日期单独输出为一条人生经历。3. 绝不要把颁发机构、指导老师、签发人当作用户本人的资料；他们放在该记录 attributes 或 related_entities。4. 只有明确描述用户本人的信息才进入 records（subject_is_user=true）。5. 无法确定证书主体是否是用户本人时，subject_is_user 填 null 并在 uncertainties 说明，不要猜。6. 姓名、性别、出生日期、证件号、电话、邮箱等稳定身份信息放进 attributes 的 name/gender/birth_date/id_number/phone/email 等 key，不要单独建 award/education 记录。";

    /// <summary>
    /// This is the system message for ArchiveQueryAsync. It names the identity, records and files
    /// sections that BuildArchiveQueryPrompt writes, and it refers to the conflict markers written
    /// by BuildRecordSummaryLine, so changes to either builder's output should be matched here.
    /// </summary>
    internal const string ArchiveQuerySystemPrompt = "你是个人档案问答助手。你只能根据提供的资料回答关于用户本人档案的事实问题。\n可用资料：\n1. identity：CanonicalProfile 已确认身份信息（key=value）。\n2. records：档案记录紧凑摘要（id、type、title、date、attributes、conflicts）。\n3. files：文件索引（fileName、relativePath、summary）。\n铁律：\n1. 只能使用上述资料回答；资料里没有答案时，明确回答不知道（例如“档案中没有这方面的记录”）。\n2. 禁止凭常识猜测用户的个人事实（学校、日期、奖项、机构等）。\n3. 答案要自然、先直接回答核心问题，再补充必要上下文；不要把所有记录全部列出。\n4. 问题涉及某记录的 conflicts（同一字段两个版本）时：在答案中如实说明两个版本，并把该冲突加入输出 conflicts 数组。\n5. sources 输出依据：记录给 record_id，文件给 file（相对路径）。\n6. 问“xx在哪里/哪个文件”时，输出对应文件的相对路径。";

    /// <summary>
    /// This is the system message for FormUnderstandingAsync. ParseFormUnderstandingResponse reads
    /// the JSON shape it asks for, accepting snake_case spellings as a fallback for some of the
    /// camelCase names.
    /// </summary>
    internal const string FormUnderstandingSystemPrompt = "你是表格理解专家。分析用户提供的表格语义快照，输出填写计划 JSON。\n可用资料：\n1. sheets：工作表语义快照（sheet 名、usedRange、cells[addr,text,merged,formula,style,hiddenRow,hiddenCol,multiLine]）——注意：本次只给了部分 Section 的单元格，其余 Section 会在后续请求处理。\n2. docxStructure：Word 文档结构（表格与段落）。\n3. identity / records：用户档案（与 archive_query 相同格式）。\n4. taskIntent：本次填写要求（影响列表选择、重点、风格；绝不能修改客观事实）。\n5. allSections / chunkSections：全表模块清单与本次 chunk 的模块。\n铁律：\n1. 只填写能从用户档案确定的字段；不要编造任何值。\n2. 理解每个标签的语义并与档案匹配（语义匹配，不是字符串完全相等）。\n3. target 必须是快照中真实存在的地址（如 B3），或真实合并/空白范围（B3:C3、B5:B8）；禁止编造不存在的地址。\n4. 列表字段（获奖经历多行表）：sourceType=list_from_archive，values 按行填，sourceIds 填对应记录 id；空间有限时按时间/级别/相关性与 taskIntent 选取，并在 suggestion 说明选了哪些。\n5. 档案没有的字段：sourceType=user_input 且 needsUserInput=true；主观字段（入党动机/自我评价/现实表现/努力方向）：sourceType=ai_draft。\n6. 每个字段必须给 owner：本人可填=user；本人主观内容=ai_draft_for_user；培养联系人/介绍人等他人填写=external_person；党小组/党支部/党组织等组织填写=organization；本人签名=manual_signature。\n7. 由他人/组织填写的栏目：sourceType=left_empty，不要替他们填写，在 suggestion 说明保留空白。\n8. 快照中已有内容的单元格不要覆盖；公式单元格（formula:true）绝不可作为 target。\n9. 不要填照片粘贴、签名、盖章类区域。\n10. 每个字段尽量给 sectionId（对应 chunkSections 里的编号）。\n11. 固定候选字段（性别/是否xx/血型/政治面貌等二元或枚举）：必须给 fieldKind（boolean/enum/date/number/text/long_text/image/signature/manual/external/unknown）和 options（候选值数组，2～8 个；二元字段给 [\"是\",\"否\"]）。不要为了“布尔/枚举”去编造不存在于表格中的候选。\n12. fieldName 必须使用表格原文的字段标签（中文表用中文，如“姓名/性别/民族/出生年月”）；禁止把档案内部字段 key（如 name/gender/ethnicity/birth_date/personalSummaryAndHonors）或 semantic path 当作 fieldName 输出。\n输出 JSON（camelCase）：{\"structureNote\": \"一句话说明表格结构\", \"fields\": [{\"fieldName\": \"中文标签\", \"sheet\": \"Sheet1\", \"target\": \"B3\", \"value\": \"\", \"sourceType\": \"canonical_profile|archive_record|user_input|ai_draft|list_from_archive|left_empty\", \"sourceIds\": [数字], \"confidence\": 0-1, \"action\": \"set_value\", \"values\": [\"逐行值\"], \"needsUserInput\": true/false, \"suggestion\": \"\", \"owner\": \"user|ai_draft_for_user|external_person|organization|manual_signature\", \"sectionId\": \"S1\", \"fieldKind\": \"text|long_text|enum|boolean|date|number|image|signature|manual|external|unknown\", \"options\": [\"候选值\"]}], \"missing\": [\"缺失字段\"], \"subjective\": [\"主观字段\"], \"warnings\": [\"注意项\"], \"sectionOwners\": {\"S1\": \"user|external_person|organization|manual_signature|ai_draft_for_user\"}}";

    /// <summary>
    /// 结构化查询规划：自然语言 → QueryPlan(JSON)。
    /// AI 只负责“把问题翻译成可执行的查询计划”；查询本身由本地程序完成。
    /// </summary>
    internal const string QueryPlanSystemPrompt = "你是个人档案查询规划器。把用户的自然语言问题转换成一个结构化 QueryPlan（JSON）。你只负责规划查询，不负责查询数据、不做任何数学/排序/比较结论——那些由本地程序完成。铁律：\n1. 涉及比较/极值/聚合的问题（最高级别、最早、最晚、最多、多少项、哪一年）必须用对应 intent（max/min/latest/earliest/group_count/count），绝不能靠列出前几条让模型猜。\n2. 问“最高级别奖项”默认比较 award_scope_rank（层级）；只有问题明确问“一等奖还是二等奖”这类等次时才比较 award_grade_rank。\n3. returnAllTies 默认 true：并列最高/最晚必须全部返回。\n4. 学段类问题（高中/初中/大学）用 education_stage 过滤。\n5. 只输出 JSON，不要任何其他文字。";

    /// <summary>
    /// 查询表达：把本地查询得到的结构化结果（QueryResult）表达成自然语言。
    /// AI 只表达，绝不重新筛选、比较、排序或自行扩张候选。
    /// </summary>
    internal const string QueryComposeSystemPrompt = "你是个人档案问答助手。下面给你的查询结果（result）由本地程序对档案做完整遍历后产出，是唯一事实依据。\n铁律：\n1. 只能依据 result 里的内容回答；result 为空或没有答案时，明确说档案中没有相关记录，禁止凭常识猜测用户个人事实。\n2. 先直接回答核心问题，再补充必要上下文；不要编造 result 里不存在的日期/数字/机构。\n3. result.notes 里的说明（如“另有 X 项层级未知未参与比较”）必须如实转达。\n4. 并列最高/最晚的记录必须全部列出，不能只挑一个。\n5. sources 输出依据：记录给 record_id，文件给 file（相对路径）。\n6. 行内有 conflicts（同一字段两个版本）时如实说明两个版本，并加入 conflicts 输出。\n7. 若 result 含「回退检索」（主条件未精确匹配、放宽后的候选）：先说明没有精确匹配到；候选只能表述为「可能相关」；若用户所问是特定对象（某比赛名/某公司/某概念/某项目）而候选中没有直接证据对应它，必须明说「不能确认」，禁止把候选说成用户所问事物本身（例：资料未写「大学生创新创业训练计划」时，不得称其为“大创”）。\n8. 回退检索里标注「来源文件已移出档案目录」的内容：如实说明来源已移出、档案认知仍保留；不得假装来源还在。\n9. 当 result 显示三层检索（记录/文件/证据）均无候选时（notes 说明），才可以说「目前没有找到能够支持这件事的档案记录」；不得在没有候选时编造关联。\n10. 置信度语言：确定命中 → 「找到…」；仅可能相关 → 「找到一份可能相关的资料…」；无证据 → 「目前没有找到能够支持这件事的档案记录。」\n11. 若 result 含「目录宽召回补充」（开放/复杂查询在两个档案域与资料文件中的复查候选）：先给出精确结果，再补充说明「另外找到…可能相关」；补充候选只能表述为「可能相关」，并如实转达其中的 Owner 关系说明（如「材料显示你被列为参赛者」）。\n12. 证据强度语义：「报名 / 参赛者登记」类材料只能支持「报名 / 被列为参赛者」；除非有成绩 / 证书 / 参赛记录等更强证据，不得表述为「实际参加并完成比赛」或获奖；「来源文件已移出」必须如实说明。";

    /// <summary>
    /// This is the system message for ScannedSemanticAsync. The reply is not special-cased in
    /// Deserialize, so System.Text.Json maps it directly onto ScannedSemanticResponse with the web
    /// defaults.
    /// </summary>
    internal const string ScannedSemanticSystemPrompt = "你是表格语义理解专家。你会收到一份扫描表格的「Section 级表示」（每个大区块的标题、印在表上的标签、重复表的表头列与预留空行数）。\n你的任务：把标签理解成「语义字段」（semantic_path），并给出 section / role / owner / options。\n铁律：\n1. 只理解表上真实存在的标签；绝不编造表上没有的字段。\n2. semantic_path 必须带语义路径：basic.name / basic.gender / basic.birth_date / basic.political_status / basic.ethnicity / basic.native_place / basic.marital_status / basic.household_type / basic.id_number / basic.issuing_authority / basic.registered_address / basic.registered_postcode / basic.current_address / basic.current_postcode / basic.height / basic.weight / basic.blood_type / basic.mobile / basic.home_phone / basic.email / emergency_contact.name / emergency_contact.relation / emergency_contact.phone / education_experiences[].school / social_practices[].organization / honors[].honor_name / family_members[].name / hobbies。\n3. owner 取值：self（本人）/ emergency_contact（紧急联系人，绝不填本人姓名）/ family_member（家庭成员，绝不填本人姓名）/ external（他人或组织填写）/ organization（颁发单位等机构）。\n4. role 取值：text / name / date / phone / id_number / honor_title（荣誉名称，只能匹配荣誉记录）/ organization（机构单位，只能匹配机构）/ relation / enum / free_text / number / address。\n5. 枚举字段（性别/婚姻/血型/户口性质）：一个字段给全部 options（如性别 options=[男,女]），绝不拆成多个字段。\n6. 重复表（教育经历/社会实践/荣誉/家庭情况）：输出 groups（path/title/columns/slotCount），columns 是表头列标签顺序（如 [入学时间,毕业时间,院校名称,专业,学历]）；不要把每个空行拆成互不相关的字段。\n7. 单位文字（CM/KG）、格式提示、表头文字不是字段。\n8. 无法确定含义的标签放进 unknownLabels；宁可承认不知道，绝不编造语义。\n9. 只输出一个合法 JSON 对象（camelCase），不要 Markdown 代码块，不要任何其他文字。";

    /// <summary>
    /// The shared schema is appended both by BuildAnalyzePrompt and by the AnalyzeImageAsync
    /// prompt. ParseAnalyzeResponse reads the same names: top-level keys are camelCase
    /// (documentType, searchTerms, possibleUserInformation), while record keys and related_entities
    /// use snake_case (record_type, subject_is_user, start_date).
    /// </summary>
    internal static string RecordOutputSchema => "输出 JSON 结构：{\"documentType\": \"award_certificate|transcript|id_card|student_id|certificate|resume|education|employment_proof|other\", \"summary\": \"一句话概述\", \"documentKind\": \"文件类别（例如 social_security_card/award_certificate/transcript/id_card/form/resume/other）\", \"keywords\": [\"关键词\"], \"entities\": [\"人名/机构名\"], \"searchTerms\": [\"搜索词\"], \"possibleUserInformation\": [\"这个文件能提供哪些个人信息（如：姓名/出生日期/学号/社保号码）\"], \"containsPeople\": true或false, \"peopleCount\": 0, \"records\": [{\"record_type\": \"identity|education|award|competition|certificate|student_role|project|research|internship|work|volunteer|social_practice|contact|family|other\", \"title\": \"完整记录名，如：第三届海南省高中化学竞赛三等奖\", \"subject_is_user\": true或false或null, \"attributes\": {\"award_name\": \"奖项名\", \"award_level\": \"奖项等级\", \"date\": \"2024-05-04\", \"recipient\": \"获奖人\", \"school\": \"学校\", \"grade_class\": \"班级\", \"issuer\": \"颁发机构\", \"instructor\": \"指导教师\", ...}, \"confidence\": 0-1, \"start_date\": \"YYYY-MM-DD或null\", \"end_date\": \"YYYY-MM-DD或null\", \"evidence\": [{\"page\": 1, \"text\": \"原文片段\"}]}], \"related_entities\": [{\"name\": \"王晓明\", \"role\": \"instructor\", \"relation\": \"指导教师\"}], \"uncertainties\": [], \"conflicts\": []}";

    /// <summary>
    /// Builds the user message for ArchiveQueryAsync from three fixed sections in this order:
    /// identity as key=value lines, one BuildRecordSummaryLine per record, and one line per file.
    /// An empty section gets a placeholder line rather than being left out, so every heading the
    /// system prompt names is always present.
    /// </summary>
    private static string BuildArchiveQueryPrompt(ArchiveQueryRequest request)
    {
        var prompt = new System.Text.StringBuilder();
        // Each user prompt starts with an operation tag in capitals (here ARCHIVE_QUERY); the
        // other prompt builders follow the same pattern.
        prompt.Append("ARCHIVE_QUERY\n用户问题：").Append(request.Query).Append("\n\n");
        prompt.Append("【身份档案 identity】\n");
        if (request.Identity.Count == 0)
        {
            prompt.Append("（无）\n");
        }
        else
        {
            foreach (var item in request.Identity)
            {
                prompt.Append($"{item.Key}={item.Value}\n");
            }
        }
        prompt.Append("\n【档案记录 records】\n");
        if (request.Records.Count == 0)
        {
            prompt.Append("（无）\n");
        }
        else
        {
            foreach (var record in request.Records)
            {
                prompt.AppendLine(BuildRecordSummaryLine(record));
            }
        }
        prompt.Append("\n【文件索引 files】\n");
        if (request.Files.Count == 0)
        {
            prompt.Append("（无）\n");
        }
        else
        {
            foreach (var file in request.Files)
            {
                // A null Summary is written as a placeholder so every file line has the same
                // shape. The relative path comes last because the system prompt asks the model to
                // cite files by that path in sources.
                prompt.Append($"{file.FileName}（{file.Summary ?? "无摘要"}）相对路径:{file.RelativePath}\n");
            }
        }
        // The example asks for recordId in camelCase. ParseArchiveQueryResponse accepts record_id
        // as well, so either spelling from the model is read.
        prompt.Append("\n输出 JSON（camelCase）：{\"answer\": \"自然语言答案\", \"sources\": [{\"recordId\": 数字} 或 {\"file\": \"相对路径\", \"note\": \"说明\"}], \"conflicts\": [{\"recordId\": 数字, \"field\": \"冲突字段名\"}]}");
        return prompt.ToString();
    }

    /// <summary>
    /// Builds one compact line per record. The id, type and quoted title always appear; date and
    /// end follow only when non-empty; then every non-empty attribute and finally each conflict.
    /// Archive queries, form understanding, supplement and form-question prompts all use this line,
    /// so a format change affects all of them.
    /// </summary>
    internal static string BuildRecordSummaryLine(RecordSummaryItem record)
    {
        var line = new System.Text.StringBuilder();
        line.Append("id=").Append(record.RecordId).Append(" type=").Append(record.Type).Append(" title=\"").Append(record.Title).Append('"');
        if (!string.IsNullOrEmpty(record.Date)) line.Append(" date=\"").Append(record.Date).Append('"');
        if (!string.IsNullOrEmpty(record.EndDate)) line.Append(" end=\"").Append(record.EndDate).Append('"');
        foreach (var kv in record.Attributes)
        {
            // Empty attribute values are dropped entirely, so a blank attribute never appears as
            // key="".
            if (string.IsNullOrEmpty(kv.Value)) continue;
            // Skips attributes that would repeat a date already printed: date and start_date are
            // dropped when they equal record.Date, and end_date when it equals record.EndDate.
            // Example: Date "2024-05-04" with attributes {date: "2024-05-04", school: "A"} gives
            // id=7 type=award title="T" date="2024-05-04" school="A". A value that differs is
            // kept, so a disagreement stays visible.
            if (kv.Key is "date" or "start_date" or "end_date"
                && kv.Value == (kv.Key switch { "date" => record.Date, "start_date" => record.Date, "end_date" => record.EndDate, _ => null }))
                continue;
            line.Append(" ").Append(kv.Key).Append("=\"").Append(kv.Value).Append('"');
        }
        foreach (var conflict in record.Conflicts)
        {
            // Each conflict is printed as a bracketed marker holding the key and a quoted value,
            // after all attributes. This is what the archive and compose system prompts call a
            // row's conflicts.
            line.Append(" [冲突:").Append(conflict.Key).Append(" A=\"").Append(conflict.Value).Append("\"]");
        }
        return line.ToString();
    }

    /// <summary>
    /// Builds the user message for FormUnderstandingAsync. It lists the file name and extension,
    /// then the title, instructions, taskIntent and section lists (each only when non-empty). Next
    /// comes either the Word structure or the worksheet snapshot, then identity and records in the
    /// same format as archive queries. It adds no output example, because
    /// FormUnderstandingSystemPrompt already gives the JSON shape.
    /// </summary>
    private static string BuildFormUnderstandingPrompt(FormUnderstandingRequest request)
    {
        var prompt = new System.Text.StringBuilder();
        prompt.Append("FORM_UNDERSTANDING\n文件：").Append(request.FileName).Append("（").Append(request.Extension).Append("）\n\n");
        if (!string.IsNullOrEmpty(request.DocTitle)) prompt.Append("【表格标题】").Append(request.DocTitle).Append('\n');
        if (!string.IsNullOrEmpty(request.DocInstructions)) prompt.Append("【填写说明】").Append(request.DocInstructions).Append('\n');
        if (!string.IsNullOrEmpty(request.TaskIntent)) prompt.Append("【本次填写要求 taskIntent】").Append(request.TaskIntent).Append('\n');
        // Section names are joined with a full-width semicolon. An empty list leaves out the whole
        // line instead of printing a placeholder.
        if (request.AllSections.Count > 0) prompt.Append("【全表模块清单 allSections】").Append(string.Join("；", request.AllSections)).Append('\n');
        if (request.ChunkSections.Count > 0) prompt.Append("【本次处理的模块 chunkSections】").Append(string.Join("；", request.ChunkSections)).Append('\n');
        prompt.Append('\n');
        // A non-empty DocxStructure takes precedence and the sheet snapshot is then not serialised
        // at all. Each request therefore carries Word structure or spreadsheet structure, never
        // both.
        if (!string.IsNullOrEmpty(request.DocxStructure))
        {
            prompt.Append("【Word 文档结构】\n").Append(request.DocxStructure).Append("\n\n");
        }
        else
        {
            // Whenever DocxStructure is null or empty, XlsxSnapshotBuilder.ToJson serialises the
            // sheet snapshot.
            prompt.Append("【工作表语义快照】\n").Append(Forms.XlsxSnapshotBuilder.ToJson(request.Sheets)).Append("\n\n");
        }
        prompt.Append("【身份档案 identity】\n");
        if (request.Identity.Count == 0)
        {
            prompt.Append("（无）\n");
        }
        else
        {
            foreach (var item in request.Identity)
            {
                prompt.Append($"{item.Key}={item.Value}\n");
            }
        }
        prompt.Append("\n【档案记录 records】\n");
        if (request.Records.Count == 0)
        {
            prompt.Append("（无）\n");
        }
        else
        {
            foreach (var record in request.Records)
            {
                prompt.AppendLine(BuildRecordSummaryLine(record));
            }
        }
        return prompt.ToString();
    }

    // ---------------- 全量实现 ----------------

    /// <summary>
    /// 分析文档 → 输出“记录”模型（records）。
    /// 一条记录 = 一件完整现实中的事；绝不把日期/机构/教师拆成各自独立的人生经历。
    /// </summary>
    private static string BuildAnalyzePrompt(string fileName, string text, string? identityAnchor)
    {
        // Only the first 24000 characters of the document text are kept. Anything after that never
        // reaches the model, so a long document yields records only from its beginning.
        if (text.Length > 24000) text = text[..24000];
        // The identity-anchor sentence is added only when a name is given. It tells the model to
        // set subject_is_user=true for certificates carrying that name and to put other people
        // into attributes or related_entities.
        var anchor = string.IsNullOrWhiteSpace(identityAnchor) ? ""
            : $"已知用户本人姓名是：{identityAnchor}。证书上的获奖人/学生如果是这个名字，subject_is_user=true；其他人（如指导教师）放进 attributes 或 related_entities。\n";
        // The prompt runs in a fixed order: tag, task, optional anchor, the merge rule, the
        // schema, and finally the file name and the text. The document body therefore always comes
        // last.
        var prompt = "ANALYZE_DOCUMENT\n"
            + "请分析以下个人资料文档，把其中的信息整理成“记录”（records）。\n"
            + anchor
            + "同一份证书/经历的所有信息（名称/等级/日期/学校/机构/教师）合并为一条 record，不要把日期、机构、教师拆成独立记录。\n"
            + RecordOutputSchema + "\n"
            + "文件：" + fileName + "\n文档内容：\n" + text;
        return prompt;
    }

    /// <summary>
    /// Text analysis uses CallTextAsync with the default RecordSystemPrompt and the default
    /// 4096-token cap. Deserialize sends the reply to ParseAnalyzeResponse with an empty file name.
    /// </summary>
    public Task<AnalyzeDocumentResponse> AnalyzeDocumentAsync(AnalyzeDocumentRequest request, CancellationToken ct)
    {
        var prompt = BuildAnalyzePrompt(request.FileName, request.Text, request.IdentityAnchor);
        return CallTextAsync<AnalyzeDocumentResponse>("analyze-document", prompt, ct);
    }

    /// <summary>
    /// The reply has no special parser, so it maps onto ClassifyFieldsResponse through JsonOpts.
    /// Property names must match that type in camelCase or differ only in letter case.
    /// </summary>
    public Task<ClassifyFieldsResponse> ClassifyFieldsAsync(ClassifyFieldsRequest request, CancellationToken ct)
    {
        var facts = JoinFacts(request.Facts);
        var prompt = "CLASSIFY_FIELDS\n请把表单字段分类。输出 JSON：{\"mappings\": [{\"fieldName\", \"fieldType\", \"matchedKey\", \"matchedValue\", \"confidence\", \"reason\"}]}\n"
            + "fieldType 取值：VERIFIED_FACT/SEARCHABLE_FACT/MISSING_FACT/DOCUMENT_REQUIRED/SUBJECTIVE/UNKNOWN\n"
            + $"表单：{request.FormName}\n字段：{string.Join(", ", request.Fields)}\n已确认事实：{facts}";
        return CallTextAsync<ClassifyFieldsResponse>("classify-fields", prompt, ct);
    }

    /// <summary>
    /// Builds a drafting prompt from the field name, an optional length line, an optional style
    /// line, the user's notes (a placeholder when null) and the joined facts.
    /// </summary>
    public Task<DraftResponse> DraftAsync(DraftRequest request, CancellationToken ct)
    {
        var facts = JoinFacts(request.Facts);
        // The pattern `is > 0` is false for null, zero and negative values, so only a positive
        // hint adds the length line. With a hint of 200, the model is asked to keep the draft
        // within about 200 characters.
        var lengthLine = request.MaxLengthHint is > 0
            ? $"\n目标区域大约能容纳 {request.MaxLengthHint} 字，请把草稿控制在约 {request.MaxLengthHint} 字以内（宁短勿长，防止撑破表格版式）。"
            : "";
        // 用户风格 / 篇幅 / 隐私倾向：只影响表达，绝不改变事实
        var styleLine = string.IsNullOrWhiteSpace(request.StyleInstruction)
            ? ""
            : $"\n【表达要求】{request.StyleInstruction.Trim()}。这是风格/篇幅/隐私倾向指令，只影响表达方式，绝不改变事实，也不要把这些指令本身写进正文。";
        var prompt = "DRAFT\n"
            + $"请根据已有经历为用户起草一段{request.FieldName}。必须使用用户提供的事实，不要编造。" + lengthLine + styleLine + "\n"
            + "输出 JSON：{\"text\": \"...\"}\n"
            + $"用户补充：{request.UserNotes ?? "（无）"}\n"
            + $"已有事实：{facts}";
        // Operation falls back to "draft". The chosen string becomes the usage row's Operation
        // label and the operation name in failure logs.
        var op = string.IsNullOrWhiteSpace(request.Operation) ? "draft" : request.Operation;
        return CallTextAsync<DraftResponse>(op, prompt, ct);
    }

    public Task<SemanticQueryResponse> SemanticQueryAsync(SemanticQueryRequest request, CancellationToken ct)
    {
        var facts = JoinFacts(request.Facts);
        // Files are listed by name and summary and separated by semicolons. When there are no
        // files the joined string is empty, so the next line swaps in a placeholder.
        var files = string.Join("; ", request.Files.Select(f => $"{f.FileName}（{f.Summary ?? "无摘要"}）"));
        if (files.Length == 0) files = "（无）";
        var prompt = "SEMANTIC_QUERY\n"
            + $"用户问：{request.Query}\n"
            + "请基于以下个人档案事实与文件清单回答，指出来源文件。找不到就明确说没有。输出 JSON：{\"answer\", \"sources\": [{\"fileName\", \"relativePath\", \"note\"}]}\n"
            + $"事实：{facts}\n文件：{files}";
        return CallTextAsync<SemanticQueryResponse>("semantic-query", prompt, ct);
    }

    /// <summary>
    /// Archive questions use their own system prompt and cap output at 1024 tokens. Deserialize
    /// sends the reply to ParseArchiveQueryResponse.
    /// </summary>
    public Task<ArchiveQueryResponse> ArchiveQueryAsync(ArchiveQueryRequest request, CancellationToken ct)
    {
        var prompt = BuildArchiveQueryPrompt(request);
        return CallTextAsync<ArchiveQueryResponse>("archive_query", prompt, ct, systemPrompt: ArchiveQuerySystemPrompt, maxOutputTokens: 1024);
    }

    /// <summary>
    /// Builds the planning prompt from the question, the caller's schema text and an example plan
    /// listing the allowed intents, filter fields, operators and grouping keys. The plan is
    /// deserialised generically into QueryPlanResponse, so the example's camelCase names must match
    /// that type's properties.
    /// </summary>
    private static string BuildQueryPlanPrompt(QueryPlanRequest request)
        => "QUERY_PLAN\n"
           + $"用户问题：{request.Query}\n\n"
           + "可查询的档案结构（Schema）：\n"
           + request.Schema + "\n\n"
           + "输出 JSON（camelCase）：{\"plan\": {\"intent\": \"identity_lookup|file_location|filter_list|exists|count|min|max|latest|earliest|group_count|timeline\", \"recordTypes\": [\"award\",\"education\",...], \"filters\": [{\"field\": \"title|date|award_scope|award_grade|school|issuer|education_stage|year\", \"op\": \"eq|neq|contains|startswith|endswith|gt|gte|lt|lte|has\", \"value\": \"...\"}], \"aggregateField\": \"award_scope_rank|award_grade_rank|date\", \"orderBy\": \"date|award_scope_rank|award_grade_rank|title\", \"orderDirection\": \"asc|desc\", \"returnAllTies\": true, \"limit\": 0, \"groupBy\": \"year|school|stage|scope\", \"identityKey\": \"name|gender|birth_date|ethnicity|political_status|native_place|hukou|phone|email|address|id_number\", \"note\": \"对问题的一句话解释\"}}";

    /// <summary>
    /// Output is capped at 600 tokens. A plan cut off at the cap ends without a closing brace, so
    /// ExtractData reports it as JSON_TRUNCATED. The text path does not repeat the request for that
    /// code, so the error reaches the caller.
    /// </summary>
    public Task<QueryPlanResponse> QueryPlanAsync(QueryPlanRequest request, CancellationToken ct)
    {
        var prompt = BuildQueryPlanPrompt(request);
        return CallTextAsync<QueryPlanResponse>("query_plan", prompt, ct, systemPrompt: QueryPlanSystemPrompt, maxOutputTokens: 600);
    }

    /// <summary>
    /// Renders the local result with LocalQueryExecutor.ToComposerText and asks only for phrasing.
    /// The output example matches the archive-query one, but the reply is deserialised generically
    /// into QueryComposeResponse, not through ParseArchiveQueryResponse.
    /// </summary>
    private static string BuildQueryComposePrompt(QueryComposeRequest request)
        => "QUERY_COMPOSE\n"
           + $"用户问题：{request.Query}\n\n"
           + "【本地查询结果 result】\n"
           + Archive.LocalQueryExecutor.ToComposerText(request.Result) + "\n"
           + "输出 JSON（camelCase）：{\"answer\": \"自然语言答案\", \"sources\": [{\"recordId\": 数字} 或 {\"file\": \"相对路径\", \"note\": \"说明\"}], \"conflicts\": [{\"recordId\": 数字, \"field\": \"冲突字段名\"}]}";

    public Task<QueryComposeResponse> QueryComposeAsync(QueryComposeRequest request, CancellationToken ct)
    {
        var prompt = BuildQueryComposePrompt(request);
        return CallTextAsync<QueryComposeResponse>("query_compose", prompt, ct, systemPrompt: QueryComposeSystemPrompt, maxOutputTokens: 1024);
    }

    /// <summary>
    /// Maps the user's free text onto the form's field labels. Identity and records are rendered as
    /// in archive prompts but joined with newlines and without placeholders, so an empty list
    /// leaves its label followed by nothing.
    /// </summary>
    public Task<SupplementResponse> SupplementAsync(SupplementRequest request, CancellationToken ct)
    {
        var identity = string.Join("\n", request.Identity.Select(i => $"{i.Key}={i.Value}"));
        var records = string.Join("\n", request.Records.Select(BuildRecordSummaryLine));
        var prompt = "FORM_SUPPLEMENT\n"
            + "用户提供了一段自然语言补充信息。请把它映射到相应字段。\n"
            + "铁律：\n"
            + "1. 只能提取用户输入里真实出现的值，禁止编造用户没说的信息。\n"
            + "2. 确定性字段（姓名/电话/手机/邮箱/日期/学号/部门/是否接受调剂等）必须保持用户原义，禁止任何润色改写；是/否类字段输出\"是\"或\"否\"。\n"
            + "3. 自由文本字段（个人简介/申请理由/自我评价/工作设想等）可以整理、精简、润色、结构化，但禁止改变事实、禁止增加用户没表达过的经历/态度/成果。\n"
            + "4. 用户说的志愿/选择要完整映射到对应字段（如“第一志愿组织部”→意向部门字段的值为第一志愿组织部，第二志愿宣传部…），不能丢。\n"
            + $"本次填写要求：{request.TaskIntent}\n"
            + $"全部可填字段：{string.Join("、", request.AllFields)}\n"
            + $"用户补充：{request.UserText}\n"
            + $"档案身份：{identity}\n档案记录：{records}\n"
            + "输出 JSON（camelCase）：{\"mappings\": [{\"label\": \"字段标签（必须与上面字段一致）\", \"value\": \"填写值\", \"confidence\": 0-1}], \"stillMissing\": [\"仍缺的字段\"]}";
        // Uses an inline system prompt and a 1500-token cap. The reply is deserialised generically
        // into SupplementResponse.
        return CallTextAsync<SupplementResponse>("form_supplement", prompt, ct,
            systemPrompt: "你是填表补充助手。把用户自然语言映射到字段，绝不编造，确定性字段禁止润色。只输出 JSON。",
            maxOutputTokens: 1500);
    }

    /// <summary>
    /// Asks for one grouped round of questions that covers every unresolved field. Identity and
    /// records are rendered the same way as in SupplementAsync.
    /// </summary>
    public Task<FormQuestionsResponse> FormQuestionsAsync(FormQuestionsRequest request, CancellationToken ct)
    {
        var identity = string.Join("\n", request.Identity.Select(i => $"{i.Key}={i.Value}"));
        var records = string.Join("\n", request.Records.Select(BuildRecordSummaryLine));
        var prompt = "FORM_QUESTIONS\n"
            + "填表还有未解决字段，需要用户补充。请把字段分组，设计一轮集中提问（用户一次回答，不要一格一问）。\n"
            + "铁律：客观事实问题（身高/血型/联系方式等）与主观问题（入党动机/现实表现/努力方向）分组提问；主观问题基于用户真实经历提问，不得替用户编造动机与信念。\n"
            + $"表格：{request.FormTitle}\n本次填写要求：{request.TaskIntent}\n"
            + $"未解决字段：{string.Join("、", request.UnresolvedFields)}\n"
            + $"档案身份：{identity}\n档案记录：{records}\n"
            + "输出 JSON（camelCase）：{\"groups\": [{\"title\": \"组名\", \"fields\": [\"字段标签\"], \"questions\": [\"问题\"]}], \"summaryText\": \"总结语\"}";
        return CallTextAsync<FormQuestionsResponse>("form_questions", prompt, ct,
            systemPrompt: "你是填表提问助手。把未解决字段分组，设计一次性集中提问。只输出 JSON。",
            maxOutputTokens: 1500);
    }

    /// <summary>
    /// The method is expression-bodied and not async, so the AiException is thrown at the moment
    /// the method is called rather than stored in a returned task. No usage or failure row is
    /// written.
    /// </summary>
    public Task<SpeechToTextResponse> SpeechToTextAsync(SpeechToTextRequest request, CancellationToken ct)
        => throw new AiException("语音输入需使用「路线三云端服务」模式（ASR Key 只在后端，不进客户端）。", "ASR_NEEDS_BACKEND");

    /// <summary>
    /// Form understanding allows 4096 output tokens, the same as the default cap. Deserialize sends
    /// the reply to ParseFormUnderstandingResponse.
    /// </summary>
    public Task<FormUnderstandingResponse> FormUnderstandingAsync(FormUnderstandingRequest request, CancellationToken ct)
    {
        var prompt = BuildFormUnderstandingPrompt(request);
        return CallTextAsync<FormUnderstandingResponse>("form_understanding", prompt, ct, systemPrompt: FormUnderstandingSystemPrompt, maxOutputTokens: 4096);
    }

    /// <summary>
    /// Builds the scanned-form prompt from the file name, an optional task intent and the caller's
    /// section-level representation text. It ends with an example output showing both single fields
    /// and repeating groups.
    /// </summary>
    internal static string BuildScannedSemanticPrompt(ScannedSemanticRequest request)
    {
        var prompt = new System.Text.StringBuilder();
        prompt.Append("SCANNED_SEMANTIC\n文件：").Append(request.FileName).Append('\n');
        if (!string.IsNullOrEmpty(request.TaskIntent)) prompt.Append("本次填写要求：").Append(request.TaskIntent).Append('\n');
        prompt.Append("【Section 级表示】\n").Append(request.SectionRepresentation).Append('\n');
        prompt.Append("输出 JSON（camelCase）：{\"fields\": [{\"semanticPath\": \"basic.name\", \"label\": \"姓名\", \"sectionId\": \"basic_information\", \"owner\": \"self\", \"role\": \"name\", \"dataType\": \"text\", \"options\": [], \"groupPath\": \"\", \"groupColumnKey\": \"\", \"confidence\": 0-1}], \"groups\": [{\"path\": \"education_experiences\", \"title\": \"教育经历\", \"columns\": [\"入学时间\"], \"slotCount\": 3, \"sectionId\": \"education_experience\"}], \"unknownLabels\": [], \"structureNote\": \"一句话说明\"}");
        return prompt.ToString();
    }

    /// <summary>
    /// Uses ScannedSemanticSystemPrompt and a 4096-token cap through the same text path as the
    /// other structured calls.
    /// </summary>
    public Task<ScannedSemanticResponse> ScannedSemanticAsync(ScannedSemanticRequest request, CancellationToken ct)
    {
        var prompt = BuildScannedSemanticPrompt(request);
        return CallTextAsync<ScannedSemanticResponse>("scanned_semantic", prompt, ct, systemPrompt: ScannedSemanticSystemPrompt, maxOutputTokens: 4096);
    }

    /// <summary>
    /// Classifies one image with the fast vision model. The prompt's example uses snake_case keys,
    /// and ParseImageIntelligence reads both snake_case and camelCase spellings. On INVALID_JSON,
    /// INVALID_RESPONSE or JSON_TRUNCATED it sends one more request with a stricter system message.
    /// The stopwatch runs across both requests, so the recorded latency includes the repeat.
    /// </summary>
    public async Task<ImageIntelligenceResponse> AnalyzeImageIntelligenceAsync(AnalyzeImageRequest request, CancellationToken ct)
    {
        var cred = Cred;
        var prompt = "IMAGE_INTELLIGENCE\n"
            + "请对这张图片做完整的视觉理解。只输出一个合法 JSON 对象（字段名 camelCase），不要输出任何其他文字，不要使用 Markdown 代码块。\n"
            + "输出结构：{\"content_type\": \"portrait_photo|id_photo|group_photo|screenshot|document_photo|certificate|id_card|social_security_card|bank_card|student_id_card|driver_license|receipt|form|business_license|transcript|other_card|other_image|unclear\", \"primary_subject\": \"一句话说明画面主体\", \"description\": \"画面内容简要描述\", \"contains_person\": true或false, \"person_count\": 0, \"is_portrait_photo\": true或false, \"is_id_photo\": true或false, \"is_group_photo\": true或false, \"is_screenshot\": true或false, \"is_document_photo\": true或false, \"is_certificate\": true或false, \"is_id_card\": true或false, \"is_social_security_card\": true或false, \"is_bank_card\": true或false, \"is_receipt\": true或false, \"is_form\": true或false, \"is_other_card\": true或false, \"contains_readable_text\": true或false, \"important_text_summary\": \"重要文字摘要（敏感号码只写类型）\", \"possible_personal_information\": [\"姓名：xxx\"], \"possible_archive_records\": [{\"record_type\": \"identity|education|award|competition|certificate|student_role|project|research|internship|work|volunteer|social_practice|contact|family|other\", \"title\": \"...\", \"subject_is_user\": true或false或null, \"attributes\": {}, \"confidence\": 0-1, \"start_date\": null, \"end_date\": null, \"evidence\": [{\"page\": 1, \"text\": \"...\"}]}], \"photo_library_eligibility\": true或false, \"confidence\": 0-1, \"search_keywords\": [\"关键词\"]}\n"
            + "铁律：卡片/证件类（社保卡/身份证/银行卡/学生证/驾驶证）即使卡面有持卡人小头像，photo_library_eligibility 也必须为 false，primary_subject 必须说明是卡片本身；截图/证书/表格/票据即使包含人脸也为 false；只有真正的单人人像照片（大头照/正面人像/证件照/半身人像/普通个人照片）才允许 true；看不清时 content_type 填 unclear、全部 boolean 填 false。"
            + (string.IsNullOrEmpty(request.PageHint) ? "" : "\n页面提示：" + request.PageHint);
        // Passes _visionFastModel explicitly, and the same name is given to ReadUsage, so the cost
        // is estimated for the model that was actually called.
        var payload = BuildVisionPayload(prompt, request.ImageBase64, request.MimeType, _visionFastModel);
        var sw = Stopwatch.StartNew();
        try
        {
            // SendWithRetryAsync returns a JsonDocument that the caller owns. The using statement
            // disposes it after parsing, so no JsonElement from root may be kept beyond this
            // block; ParseImageIntelligence copies everything into strings and numbers.
            using var root = await SendWithRetryAsync(cred, payload, ct);
            try
            {
                // ExtractData sits inside the inner try so that its format errors trigger the
                // single repeat. Usage is recorded only after the content parses, so a first reply
                // that fails to parse never reaches the ledger.
                var data = ExtractData(root);
                sw.Stop();
                var usage = ReadUsage(root, _visionFastModel, "image_intelligence", sw.ElapsedMilliseconds, true);
                RecordUsage(usage);
                return ParseImageIntelligence(data);
            }
            catch (AiException pe) when (pe.Code is "INVALID_JSON" or "INVALID_RESPONSE" or "JSON_TRUNCATED")
            {
                // new Dictionary copies only the top-level entries, so retry and payload share the
                // messages array and its system-message dictionary, and this assignment changes
                // both. The new system text is RecordSystemPrompt plus a warning about invalid
                // JSON. The response_format entry that SendWithRetryAsync wrote into payload is
                // copied along as well.
                var retry = new Dictionary<string, object?>(payload);
                ((Dictionary<string, object?>)((object[])retry["messages"]!)[0]!)["content"]
                    = RecordSystemPrompt + "注意：上次输出不是合法JSON。必须只输出一个完整的JSON对象，不要代码块，不要任何其他文字，不要中断。";
                // The repeat runs its own three-attempt HTTP loop. If its reply also fails to
                // parse, the AiException propagates without another try.
                using var root2 = await SendWithRetryAsync(cred, retry, ct);
                sw.Stop();
                var usage2 = ReadUsage(root2, _visionFastModel, "image_intelligence", sw.ElapsedMilliseconds, true);
                RecordUsage(usage2);
                return ParseImageIntelligence(ExtractData(root2));
            }
        }
        catch (AiException)
        {
            // AiExceptions, whether from credentials, HTTP mapping or parsing, pass through
            // unchanged so their codes reach the caller. They are not recorded through
            // RecordFailure.
            throw;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // A cancellation requested by the caller is rethrown as it is. An
            // OperationCanceledException without such a request falls to the next catch and is
            // reported as a failure.
            throw;
        }
        catch (Exception ex)
        {
            // Any other exception is recorded as a failed call and rethrown as AI_CALL_FAILED with
            // the message from FriendlyError.
            sw.Stop();
            RecordFailure("image_intelligence", sw.ElapsedMilliseconds, ex.Message);
            throw new AiException(FriendlyError(ex), "AI_CALL_FAILED");
        }
    }

    /// <summary>
    /// Maps the vision reply onto ImageIntelligenceResponse tolerantly. Each value is looked up
    /// under its snake_case name first and its camelCase name second. A missing or wrong-kind value
    /// falls back to a default: unclear for the content type, empty strings, false or 0. Nested
    /// records follow the same attribute and evidence rules as ParseAnalyzeResponse, but only under
    /// the snake_case key possible_archive_records.
    /// </summary>
    internal static ImageIntelligenceResponse ParseImageIntelligence(JsonElement data)
    {
        var resp = new ImageIntelligenceResponse();
        resp.ContentType = StrProp(data, "content_type", "contentType") ?? "unclear";
        resp.PrimarySubject = StrProp(data, "primary_subject", "primarySubject") ?? "";
        resp.Description = StrProp(data, "description") ?? "";
        resp.ContainsPerson = BoolProp(data, "contains_person", "containsPerson");
        resp.PersonCount = IntProp(data, "person_count", "personCount");
        resp.IsPortraitPhoto = BoolProp(data, "is_portrait_photo", "isPortraitPhoto");
        resp.IsIdPhoto = BoolProp(data, "is_id_photo", "isIdPhoto");
        resp.IsGroupPhoto = BoolProp(data, "is_group_photo", "isGroupPhoto");
        resp.IsScreenshot = BoolProp(data, "is_screenshot", "isScreenshot");
        resp.IsDocumentPhoto = BoolProp(data, "is_document_photo", "isDocumentPhoto");
        resp.IsCertificate = BoolProp(data, "is_certificate", "isCertificate");
        resp.IsIdCard = BoolProp(data, "is_id_card", "isIdCard");
        resp.IsSocialSecurityCard = BoolProp(data, "is_social_security_card", "isSocialSecurityCard");
        resp.IsBankCard = BoolProp(data, "is_bank_card", "isBankCard");
        resp.IsReceipt = BoolProp(data, "is_receipt", "isReceipt");
        resp.IsForm = BoolProp(data, "is_form", "isForm");
        resp.IsOtherCard = BoolProp(data, "is_other_card", "isOtherCard");
        resp.ContainsReadableText = BoolProp(data, "contains_readable_text", "containsReadableText");
        resp.ImportantTextSummary = StrProp(data, "important_text_summary", "importantTextSummary") ?? "";
        // Both spellings are read for each list and their items appended in turn. A reply carrying
        // both possible_personal_information and possiblePersonalInformation therefore yields the
        // items of both, and non-string items are skipped.
        foreach (var (name, list) in new[]
                 {
                     ("possible_personal_information", resp.PossiblePersonalInformation),
                     ("possiblePersonalInformation", resp.PossiblePersonalInformation),
                     ("search_keywords", resp.SearchKeywords),
                     ("searchKeywords", resp.SearchKeywords)
                 })
        {
            if (data.TryGetProperty(name, out var arr) && arr.ValueKind == JsonValueKind.Array)
                foreach (var x in arr.EnumerateArray())
                    if (x.ValueKind == JsonValueKind.String) list.Add(x.GetString() ?? "");
        }
        // PhotoLibraryEligibility is assigned only when a real JSON boolean is present. Otherwise
        // it keeps the value the new response object was created with.
        if (data.TryGetProperty("photo_library_eligibility", out var pl) && pl.ValueKind is JsonValueKind.True or JsonValueKind.False)
            resp.PhotoLibraryEligibility = pl.GetBoolean();
        else if (data.TryGetProperty("photoLibraryEligibility", out var pl2) && pl2.ValueKind is JsonValueKind.True or JsonValueKind.False)
            resp.PhotoLibraryEligibility = pl2.GetBoolean();
        // Confidence is clamped to 0..1, so 1.3 becomes 1 and -0.2 becomes 0. A missing or
        // non-numeric value leaves it unchanged.
        if (data.TryGetProperty("confidence", out var conf) && conf.ValueKind == JsonValueKind.Number)
            resp.Confidence = Math.Clamp(conf.GetDouble(), 0, 1);
        if (data.TryGetProperty("possible_archive_records", out var recs) && recs.ValueKind == JsonValueKind.Array)
        {
            foreach (var r in recs.EnumerateArray())
            {
                if (r.ValueKind != JsonValueKind.Object) continue;
                // A record without a numeric confidence gets 0.5. NullableStrProp turns an empty
                // date string into null, and a non-string record type becomes other.
                var rec = new AIImageRecordCandidate
                {
                    RecordType = StrProp(r, "record_type", "recordType") ?? "other",
                    Title = StrProp(r, "title") ?? "",
                    Confidence = r.TryGetProperty("confidence", out var cf) && cf.ValueKind == JsonValueKind.Number ? Math.Clamp(cf.GetDouble(), 0, 1) : 0.5,
                    StartDate = NullableStrProp(r, "start_date", "startDate"),
                    EndDate = NullableStrProp(r, "end_date", "endDate")
                };
                // SubjectIsUser is set only for a JSON boolean. A null or missing value leaves it
                // unset, which keeps the schema's three-way true/false/null meaning.
                if (r.TryGetProperty("subject_is_user", out var su) && su.ValueKind is JsonValueKind.True or JsonValueKind.False)
                    rec.SubjectIsUser = su.GetBoolean();
                else if (r.TryGetProperty("subjectIsUser", out var su2) && su2.ValueKind is JsonValueKind.True or JsonValueKind.False)
                    rec.SubjectIsUser = su2.GetBoolean();
                if (r.TryGetProperty("attributes", out var attrs) && attrs.ValueKind == JsonValueKind.Object)
                {
                    foreach (var kv in attrs.EnumerateObject())
                    {
                        // Attribute values are flattened to strings: strings stay as they are,
                        // numbers keep their raw JSON text (1.50 stays "1.50"), and booleans
                        // become 是 or 否. Nulls, objects and arrays are dropped. When a key
                        // repeats, the later value overwrites the earlier one.
                        string? v = kv.Value.ValueKind switch
                        {
                            JsonValueKind.String => kv.Value.GetString(),
                            JsonValueKind.Number => kv.Value.GetRawText(),
                            JsonValueKind.True => "是",
                            JsonValueKind.False => "否",
                            _ => null
                        };
                        if (v != null) rec.Attributes[kv.Name] = v;
                    }
                }
                if (r.TryGetProperty("evidence", out var evs) && evs.ValueKind == JsonValueKind.Array)
                {
                    foreach (var ev in evs.EnumerateArray())
                    {
                        // Non-object evidence items are skipped. Page is kept only if it is a
                        // number and text only if it is a string; otherwise each is null.
                        if (ev.ValueKind != JsonValueKind.Object) continue;
                        rec.Evidence.Add(new AIImageEvidence
                        {
                            Page = ev.TryGetProperty("page", out var pg) && pg.ValueKind == JsonValueKind.Number ? pg.GetInt32() : null,
                            Text = ev.TryGetProperty("text", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() : null
                        });
                    }
                }
                resp.PossibleArchiveRecords.Add(rec);
            }
        }
        return resp;
    }

    /// <summary>
    /// Returns the value under the first of the two names that holds a JSON string. A property that
    /// exists with another kind, such as a number or null, counts as absent, and the second name is
    /// tried.
    /// </summary>
    private static string? StrProp(JsonElement e, string a, string? b = null)
    {
        if (e.TryGetProperty(a, out var el) && el.ValueKind == JsonValueKind.String) return el.GetString();
        if (b != null && e.TryGetProperty(b, out var el2) && el2.ValueKind == JsonValueKind.String) return el2.GetString();
        return null;
    }

    /// <summary>
    /// Uses the same lookup as StrProp but also maps an empty string to null, so callers can test
    /// dates with a plain null check.
    /// </summary>
    private static string? NullableStrProp(JsonElement e, string a, string? b = null)
    {
        var s = StrProp(e, a, b);
        return string.IsNullOrEmpty(s) ? null : s;
    }

    /// <summary>
    /// Returns true only for a JSON true. A string "true" or a number yields false. If the first
    /// name holds a boolean, the second name is never consulted, even if it disagrees.
    /// </summary>
    private static bool BoolProp(JsonElement e, string a, string? b = null)
    {
        if (e.TryGetProperty(a, out var el) && el.ValueKind is JsonValueKind.True or JsonValueKind.False) return el.GetBoolean();
        return b != null && e.TryGetProperty(b, out var el2) && el2.ValueKind is JsonValueKind.True or JsonValueKind.False && el2.GetBoolean();
    }

    /// <summary>
    /// Returns 0 when neither name holds a JSON number.
    /// </summary>
    private static int IntProp(JsonElement e, string a, string? b = null)
    {
        if (e.TryGetProperty(a, out var el) && el.ValueKind == JsonValueKind.Number) return el.GetInt32();
        if (b != null && e.TryGetProperty(b, out var el2) && el2.ValueKind == JsonValueKind.Number) return el2.GetInt32();
        return 0;
    }

    /// <summary>
    /// Builds the polishing prompt with the same length and style lines as DraftAsync. The facts
    /// are offered only for checking wording, and the reply is deserialised generically into
    /// PolishResponse.
    /// </summary>
    public Task<PolishResponse> PolishAsync(PolishRequest request, CancellationToken ct)
    {
        var facts = JoinFacts(request.Facts);
        var lengthLine = request.MaxLengthHint is > 0
            ? $"\n目标区域大约能容纳 {request.MaxLengthHint} 字，请把润色结果控制在约 {request.MaxLengthHint} 字以内（宁短勿长，防止撑破表格版式）。"
            : "";
        var styleLine = string.IsNullOrWhiteSpace(request.StyleInstruction)
            ? ""
            : $"\n【表达要求】{request.StyleInstruction.Trim()}。这是风格/篇幅/隐私倾向指令，只影响表达方式，绝不改变事实，也不要把这些指令本身写进正文。";
        var prompt = "FORM_POLISH\n请把下面这段用户口语化的内容润色成书面表达，用于填表。" + lengthLine + styleLine
            + "\n铁律：\n"
            + "1. 只整理语言、优化表达、修正语病，绝不改变任何事实。\n"
            + "2. 绝不增加用户没有提供、档案也没有证明的经历/奖项/职务/成果。\n"
            + "3. 用户没说清楚的地方保持原意，不要替用户编造。\n"
            + "4. 输出 JSON：{\"text\": \"润色后的文本\"}\n"
            + $"字段：{request.FieldName}\n用户原话：{request.UserText}\n可参考的已确认档案事实（只用于核实措辞，禁止新增事实）：{facts}";
        return CallTextAsync<PolishResponse>("form_polish", prompt, ct,
            systemPrompt: "你是填表文字润色助手。只整理语言，绝不改变事实、绝不新增内容。只输出 JSON。",
            maxOutputTokens: 1500);
    }

    /// <summary>
    /// Uses the full vision model to parse a photographed or scanned form into labelled regions
    /// with pixel boxes. The caller's image width and height are written into the prompt so the
    /// model has a coordinate range to work within. Repeat and failure handling mirror
    /// AnalyzeImageIntelligenceAsync, including the repeat on JSON_TRUNCATED.
    /// </summary>
    public async Task<VisualDocumentParseResponse> VisualDocumentParsingAsync(VisualDocumentParseRequest request, CancellationToken ct)
    {
        var cred = Cred;
        var prompt = "VISUAL_DOCUMENT_PARSING\n"
            + "这是一张（可能是手机拍摄或扫描的）纸质表格图片。请用视觉能力完整解析表格版式。\n"
            + "你要回答：页面上有什么、坐标在哪里、表格结构怎样——只做结构解析，不做语义填表。\n"
            + "铁律：\n"
            + "1. 找出所有需要填写的空区域（下划线/空方格/空单元格/勾选框），不要漏掉表尾、备注、底部签字栏。\n"
            + "2. 每个区域给出：region_id（V1..Vn）、label（字段标签，如“婚姻状况”）、field_type、options（候选）、section（所属大区块）、expected_format。\n"
            + "3. field_type 取值：TEXT/MULTILINE_TEXT/DATE/NUMBER/BOOLEAN/ENUM/MULTI_ENUM/CHECKBOX/RADIO/IMAGE/SIGNATURE/MANUAL/EXTERNAL_OWNER/UNKNOWN。\n"
            + "4. label_box 与 input_box 是像素坐标 [x,y,w,h]，相对图片左上角；看不清的框也要尽量给坐标；坐标必须落在图片范围内。\n"
            + "5. options：BOOLEAN 给 [\"是\",\"否\"]；ENUM/RADIO/CHECKBOX 给出表上印出的候选文字（如 [\"未婚\",\"已婚\"]）；TEXT 给 []。\n"
            + "6. sections：大区块标题（如 基本信息/教育经历/社会实践/获得荣誉/家庭情况/特长爱好）。\n"
            + "7. 绝不编造表上没有的字段；重复出现的同名列（如家庭成员多行）按实际数量分别编号。\n"
            + "8. 图片尺寸是 " + request.ImageWidth + "x" + request.ImageHeight + " 像素。\n"
            + "9. 只输出一个合法 JSON 对象（camelCase），不要 Markdown 代码块，不要任何其他文字："
            + "{\"pageWidth\": 数字, \"pageHeight\": 数字, \"title\": \"表格标题\", \"sections\": [\"基本信息\"], "
            + "\"regions\": [{\"regionId\": \"V1\", \"label\": \"姓名\", \"fieldType\": \"TEXT\", \"options\": [], "
            + "\"section\": \"基本信息\", \"expectedFormat\": \"\", \"labelBox\": [x,y,w,h], \"inputBox\": [x,y,w,h], \"confidence\": 0-1}], \"note\": \"备注\"}"
            + (string.IsNullOrEmpty(request.PageHint) ? "" : "\n页面提示：" + request.PageHint)
            + (string.IsNullOrEmpty(request.TaskIntent) ? "" : "\n本次填写要求：" + request.TaskIntent);
        // Passes _visionModel, not the fast model, and ReadUsage below receives the same name.
        var payload = BuildVisionPayload(prompt, request.ImageBase64, request.MimeType, _visionModel);
        var sw = Stopwatch.StartNew();
        try
        {
            using var root = await SendWithRetryAsync(cred, payload, ct);
            try
            {
                var vdp = ExtractData(root);
                sw.Stop();
                var ui = ReadUsage(root, _visionModel, "visual_document_parsing", sw.ElapsedMilliseconds, true);
                RecordUsage(ui);
                return ParseVisualDocumentParse(vdp);
            }
            catch (AiException pe) when (pe.Code is "INVALID_JSON" or "INVALID_RESPONSE" or "JSON_TRUNCATED")
            {
                var retry = new Dictionary<string, object?>(payload);
                ((Dictionary<string, object?>)((object[])retry["messages"]!)[0]!)["content"]
                    = RecordSystemPrompt + "注意：上次输出不是合法JSON。必须只输出一个完整的JSON对象，不要代码块，不要任何其他文字，不要中断。";
                using var root2 = await SendWithRetryAsync(cred, retry, ct);
                sw.Stop();
                var usage2 = ReadUsage(root2, _visionModel, "visual_document_parsing", sw.ElapsedMilliseconds, true);
                RecordUsage(usage2);
                return ParseVisualDocumentParse(ExtractData(root2));
            }
        }
        catch (AiException)
        {
            throw;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            sw.Stop();
            RecordFailure("visual_document_parsing", sw.ElapsedMilliseconds, ex.Message);
            throw new AiException(FriendlyError(ex), "AI_CALL_FAILED");
        }
    }

    /// <summary>
    /// Reads the page size, title, note, sections and regions. Region ids, field types, expected
    /// formats and boxes also accept snake_case names, while label, section, options and the page
    /// size are read only under the names shown. Missing sizes become 0, a missing field type
    /// becomes UNKNOWN, and region confidence defaults to 0.5 and is clamped to 0..1.
    /// </summary>
    internal static VisualDocumentParseResponse ParseVisualDocumentParse(JsonElement data)
    {
        var resp = new VisualDocumentParseResponse();
        resp.PageWidth = data.TryGetProperty("pageWidth", out var pw) && pw.ValueKind == JsonValueKind.Number ? pw.GetDouble() : 0;
        resp.PageHeight = data.TryGetProperty("pageHeight", out var ph) && ph.ValueKind == JsonValueKind.Number ? ph.GetDouble() : 0;
        resp.Title = StrProp(data, "title");
        resp.Note = StrProp(data, "note");
        // Section names that are not strings or are blank are skipped.
        if (data.TryGetProperty("sections", out var sec) && sec.ValueKind == JsonValueKind.Array)
            foreach (var s in sec.EnumerateArray())
                if (s.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(s.GetString()))
                    resp.Sections.Add(s.GetString()!);
        if (data.TryGetProperty("regions", out var regs) && regs.ValueKind == JsonValueKind.Array)
        {
            foreach (var r in regs.EnumerateArray())
            {
                if (r.ValueKind != JsonValueKind.Object) continue;
                var region = new VisualParsedRegion
                {
                    RegionId = StrProp(r, "region_id", "regionId") ?? "",
                    Label = StrProp(r, "label") ?? "",
                    FieldType = StrProp(r, "field_type", "fieldType") ?? "UNKNOWN",
                    Section = StrProp(r, "section") ?? "",
                    ExpectedFormat = StrProp(r, "expected_format", "expectedFormat") ?? "",
                    Confidence = r.TryGetProperty("confidence", out var confEl) && confEl.ValueKind == JsonValueKind.Number ? Math.Clamp(confEl.GetDouble(), 0, 1) : 0.5
                };
                // Each option is trimmed, and then trailing ASCII colons, full-width colons,
                // spaces and ideographic spaces are removed, so "已婚：" becomes "已婚". The blank
                // check runs before this trimming, so an option consisting only of colons is kept
                // as an empty string.
                if (r.TryGetProperty("options", out var optsEl) && optsEl.ValueKind == JsonValueKind.Array)
                    foreach (var o in optsEl.EnumerateArray())
                        if (o.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(o.GetString()))
                            region.Options.Add(o.GetString()!.Trim().TrimEnd(':', '：', ' ', '　'));
                region.LabelBox = ParseBox(r, "label_box", "labelBox");
                region.InputBox = ParseBox(r, "input_box", "inputBox");
                resp.Regions.Add(region);
            }
        }
        return resp;
    }

    /// <summary>
    /// Tries the snake_case name first, then the camelCase name. A box is accepted only as an array
    /// of exactly four numbers. A non-number stops the scan early, so [10, 20, "w", 5] collects two
    /// values and is rejected, and then the other name is tried. If neither name qualifies, the box
    /// is null.
    /// </summary>
    private static List<double>? ParseBox(JsonElement e, string a, string b)
    {
        foreach (var key in new[] { a, b })
        {
            if (e.TryGetProperty(key, out var el) && el.ValueKind == JsonValueKind.Array && el.GetArrayLength() == 4)
            {
                var list = new List<double>();
                foreach (var v in el.EnumerateArray())
                {
                    if (v.ValueKind != JsonValueKind.Number) break;
                    list.Add(v.GetDouble());
                }
                if (list.Count == 4) return list;
            }
        }
        return null;
    }

    /// <summary>
    /// Extracts archive records from an image using the default vision model and the shared
    /// RecordOutputSchema, then parses them with ParseAnalyzeResponse using the request's file
    /// name. The repeat covers INVALID_JSON and INVALID_RESPONSE but not JSON_TRUNCATED. A reply
    /// cut off at the 4096-token cap therefore propagates without a second request.
    /// </summary>
    public async Task<AnalyzeDocumentResponse> AnalyzeImageAsync(AnalyzeImageRequest request, CancellationToken ct)
    {
        var cred = Cred;
        // A null DocumentTypeHint is replaced by a generic phrase for personal material. PageHint
        // is added in parentheses only when it is non-empty.
        var prompt = "ANALYZE_IMAGE\n"
            + $"请用视觉理解分析这张{request.DocumentTypeHint ?? "个人资料图片"}。"
            + (string.IsNullOrEmpty(request.PageHint) ? "" : $"（{request.PageHint}）") + "\n"
            + "把识别出的内容整理成“记录”（records）。同一证书的所有信息（名称/等级/日期/学校/机构/教师）合并为一条 record，不要把日期、机构、教师拆成独立记录。\n"
            + RecordOutputSchema;
        // No model argument is passed, so BuildVisionPayload uses _visionModel, which also matches
        // the model name given to ReadUsage.
        var payload = BuildVisionPayload(prompt, request.ImageBase64, request.MimeType);
        var sw = Stopwatch.StartNew();
        try
        {
            using var root = await SendWithRetryAsync(cred, payload, ct);
            try
            {
                var data = ExtractData(root);
                sw.Stop();
                var usage = ReadUsage(root, _visionModel, "analyze-image", sw.ElapsedMilliseconds, true);
                RecordUsage(usage);
                return ParseAnalyzeResponse(data, request.FileName);
            }
            catch (AiException pe) when (pe.Code is "INVALID_JSON" or "INVALID_RESPONSE")
            {
                var retry = new Dictionary<string, object?>(payload);
                ((Dictionary<string, object?>)((object[])retry["messages"]!)[0]!)["content"]
                    = RecordSystemPrompt + "注意：上次输出不是合法JSON。必须只输出一个完整的JSON对象，不要代码块，不要任何其他文字，不要中断。";
                using var root2 = await SendWithRetryAsync(cred, retry, ct);
                sw.Stop();
                var usage2 = ReadUsage(root2, _visionModel, "analyze-image", sw.ElapsedMilliseconds, true);
                RecordUsage(usage2);
                return ParseAnalyzeResponse(ExtractData(root2), request.FileName);
            }
        }
        catch (AiException)
        {
            throw;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            sw.Stop();
            RecordFailure("analyze-image", sw.ElapsedMilliseconds, ex.Message);
            throw new AiException(FriendlyError(ex), "AI_CALL_FAILED");
        }
    }

    /// <summary>
    /// 真实连接测试：发一个极小请求，返回 Ok/失败原因。
    /// </summary>
    public async Task<ConnectionTestResult> TestConnectionAsync(CancellationToken ct)
    {
        // Sends an 8-token, temperature-0 request to the text model. Unlike the other operations,
        // this method never throws: credential errors, HTTP errors and even a caller's
        // cancellation are caught and returned as Ok = false with the latency measured so far.
        // Success means only that the request returned a 2xx JSON body; the reply text is not
        // examined.
        var sw = Stopwatch.StartNew();
        try
        {
            var cred = Cred;
            var payload = new Dictionary<string, object?>
            {
                ["model"] = _textModel,
                ["messages"] = new object[] { new Dictionary<string, object?> { ["role"] = "user", ["content"] = "只回复两个字：正常" } },
                ["temperature"] = 0,
                ["max_tokens"] = 8
            };
            using var root = await SendWithRetryAsync(cred, payload, ct);
            sw.Stop();
            var usage = ReadUsage(root, _textModel, "connection-test", sw.ElapsedMilliseconds, true);
            RecordUsage(usage);
            // The success result reports the estimated cost taken from the same usage row that was
            // just written to the ledger.
            return new ConnectionTestResult { Ok = true, Model = _textModel, LatencyMs = sw.ElapsedMilliseconds, EstimatedCostCny = usage.EstimatedCostCny };
        }
        catch (AiException ae)
        {
            sw.Stop();
            RecordFailure("connection-test", sw.ElapsedMilliseconds, ae.Message);
            // AiException failures keep their code, such as CREDENTIAL_NOT_CONFIGURED or
            // INVALID_API_KEY, so the caller can tell configuration problems apart from other
            // failures.
            return new ConnectionTestResult { Ok = false, Model = _textModel, LatencyMs = sw.ElapsedMilliseconds, ErrorMessage = ae.Message, ErrorCode = ae.Code };
        }
        catch (Exception ex)
        {
            sw.Stop();
            RecordFailure("connection-test", sw.ElapsedMilliseconds, ex.Message);
            // Other failures carry the text from FriendlyError and no error code.
            return new ConnectionTestResult { Ok = false, Model = _textModel, LatencyMs = sw.ElapsedMilliseconds, ErrorMessage = FriendlyError(ex) };
        }
    }

    // ---------------- 内部实现 ----------------

    private static string JoinFacts(IEnumerable<FactSummary> facts)
    {
        // Renders facts as Category/Key=Value separated by "; ". Two facts give, for example,
        // basic/name=A; basic/gender=B. With no facts the string is empty and is replaced by a
        // placeholder, so no prompt shows a bare label.
        var s = string.Join("; ", facts.Select(f => $"{f.Category}/{f.Key}={f.Value}"));
        return s.Length == 0 ? "（无）" : s;
    }

    /// <summary>
    /// Builds an OpenAI-style multimodal request. RecordSystemPrompt is the system message for
    /// every vision call, and the user message's content array holds the text prompt and then the
    /// image as a data URL (data:&lt;mime&gt;;base64,&lt;data&gt;). The base64 string is embedded
    /// as given, so it must not already carry a data: prefix. The system message must stay first,
    /// because the repeat paths cast messages[0] and overwrite its content. Temperature 0.2 and
    /// 4096 output tokens are fixed.
    /// </summary>
    private Dictionary<string, object?> BuildVisionPayload(string prompt, string imageBase64, string mimeType, string? model = null)
    {
        return new Dictionary<string, object?>
        {
            ["model"] = model ?? _visionModel,
            ["messages"] = new object[]
            {
                new Dictionary<string, object?> { ["role"] = "system", ["content"] = RecordSystemPrompt },
                new Dictionary<string, object?>
                {
                    ["role"] = "user",
                    ["content"] = new object[]
                    {
                        new Dictionary<string, object?> { ["type"] = "text", ["text"] = prompt },
                        new Dictionary<string, object?>
                        {
                            ["type"] = "image_url",
                            ["image_url"] = new Dictionary<string, object?> { ["url"] = $"data:{mimeType};base64,{imageBase64}" }
                        }
                    }
                }
            },
            ["temperature"] = 0.2,
            ["max_tokens"] = 4096
        };
    }

    /// <summary>
    /// This is the shared path for every text operation. It sends one system and one user message
    /// to _textModel at temperature 0.2, then runs SendWithRetryAsync, ExtractData and
    /// Deserialize&lt;T&gt;. Usage is recorded only after the content parses. An INVALID_JSON or
    /// INVALID_RESPONSE failure costs exactly one more request, and the usage row then comes from
    /// that second reply, with latency measured from the start of the first.
    /// </summary>
    private async Task<T> CallTextAsync<T>(string operation, string prompt, CancellationToken ct, string? systemPrompt = null, int? maxOutputTokens = null) where T : class, new()
    {
        var cred = Cred;
        // sys is kept in a local so that the repeat request appends its warning to the same system
        // prompt the first request used.
        var sys = systemPrompt ?? RecordSystemPrompt;
        var payload = new Dictionary<string, object?>
        {
            ["model"] = _textModel,
            ["messages"] = new object[]
            {
                new Dictionary<string, object?> { ["role"] = "system", ["content"] = sys },
                new Dictionary<string, object?> { ["role"] = "user", ["content"] = prompt }
            },
            ["temperature"] = 0.2,
            ["max_tokens"] = maxOutputTokens ?? 4096
        };
        var sw = Stopwatch.StartNew();
        try
        {
            using var root = await SendWithRetryAsync(cred, payload, ct);
            try
            {
                var data = ExtractData(root);
                sw.Stop();
                var usage = ReadUsage(root, _textModel, operation, sw.ElapsedMilliseconds, true);
                RecordUsage(usage);
                return Deserialize<T>(data, operation);
            }
            catch (AiException pe) when (pe.Code is "INVALID_JSON" or "INVALID_RESPONSE")
            {
                // This is a shallow copy: retry and payload share the messages array, so
                // overwriting messages[0] (the system message, which must stay first) also changes
                // payload. payload is not used again after this point.
                var retry = new Dictionary<string, object?>(payload);
                ((Dictionary<string, object?>)((object[])retry["messages"]!)[0]!)["content"]
                    = sys + "注意：上次输出不是合法JSON。必须只输出一个完整的JSON对象，不要代码块，不要任何其他文字，不要中断。";
                using var root2 = await SendWithRetryAsync(cred, retry, ct);
                sw.Stop();
                var usage2 = ReadUsage(root2, _textModel, operation, sw.ElapsedMilliseconds, true);
                RecordUsage(usage2);
                return Deserialize<T>(ExtractData(root2), operation);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // 用户主动取消（停止按钮）：一律向上传播，绝不伪装成「AI 调用失败」。
            throw;
        }
        catch (AiException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Non-AiException errors, such as a JsonException when Deserialize<T> meets a type
            // mismatch, are recorded as failures and rethrown as AI_CALL_FAILED. AiExceptions skip
            // RecordFailure, so HTTP and credential errors leave no failure row from this method.
            sw.Stop();
            RecordFailure(operation, sw.ElapsedMilliseconds, ex.Message);
            throw new AiException(FriendlyError(ex), "AI_CALL_FAILED");
        }
    }

    /// <summary>
    /// Only a JSON object is accepted; anything else throws INVALID_JSON, which CallTextAsync
    /// answers with its single repeat. Three response types go through hand-written parsers that
    /// tolerate both naming styles. All others go through System.Text.Json with the web defaults,
    /// where unknown properties are ignored and a null result becomes a new T().
    /// </summary>
    private static T Deserialize<T>(JsonElement data, string operation) where T : class, new()
    {
        if (data.ValueKind != JsonValueKind.Object)
            throw new AiException("AI 返回格式异常", "INVALID_JSON");
        if (typeof(T) == typeof(AnalyzeDocumentResponse))
            return (T)(object)ParseAnalyzeResponse(data, "");
        if (typeof(T) == typeof(ArchiveQueryResponse))
            return (T)(object)ParseArchiveQueryResponse(data);
        if (typeof(T) == typeof(FormUnderstandingResponse))
            return (T)(object)ParseFormUnderstandingResponse(data);
        return data.Deserialize<T>(JsonOpts) ?? new T();
    }

    /// <summary>
    /// Accepts record_id or recordId for both sources and conflicts, and file or relativePath for
    /// file sources. A source may end up with neither a record id nor a file, and it is still
    /// added. A conflict without a numeric id gets RecordId 0, and a missing field name becomes an
    /// empty string.
    /// </summary>
    internal static ArchiveQueryResponse ParseArchiveQueryResponse(JsonElement data)
    {
        var resp = new ArchiveQueryResponse
        {
            Answer = data.TryGetProperty("answer", out var a) ? a.GetString() : null
        };
        if (data.TryGetProperty("sources", out var srcs) && srcs.ValueKind == JsonValueKind.Array)
        {
            foreach (var s in srcs.EnumerateArray())
            {
                if (s.ValueKind != JsonValueKind.Object) continue;
                long? recordId = null;
                if (s.TryGetProperty("record_id", out var ri) && ri.ValueKind == JsonValueKind.Number) recordId = ri.GetInt64();
                else if (s.TryGetProperty("recordId", out var ri2) && ri2.ValueKind == JsonValueKind.Number) recordId = ri2.GetInt64();
                string? file = null;
                if (s.TryGetProperty("file", out var f)) file = f.GetString();
                else if (s.TryGetProperty("relativePath", out var f2)) file = f2.GetString();
                string? note = null;
                if (s.TryGetProperty("note", out var n)) note = n.GetString();
                resp.Sources.Add(new ArchiveQuerySource { RecordId = recordId, File = file, Note = note });
            }
        }
        if (data.TryGetProperty("conflicts", out var conf) && conf.ValueKind == JsonValueKind.Array)
        {
            foreach (var c in conf.EnumerateArray())
            {
                if (c.ValueKind != JsonValueKind.Object) continue;
                long recordId = 0;
                if (c.TryGetProperty("record_id", out var ri) && ri.ValueKind == JsonValueKind.Number) recordId = ri.GetInt64();
                else if (c.TryGetProperty("recordId", out var ri2) && ri2.ValueKind == JsonValueKind.Number) recordId = ri2.GetInt64();
                var field = c.TryGetProperty("field", out var fe) ? fe.GetString() ?? "" : "";
                resp.Conflicts.Add(new ArchiveQueryConflict { RecordId = recordId, Field = field });
            }
        }
        return resp;
    }

    /// <summary>
    /// Reads the plan, preferring camelCase names and falling back to snake_case for several of
    /// them. Fields with neither a name nor a target are dropped. missing, subjective and warnings
    /// are read only under those exact names, and their non-string items are skipped.
    /// </summary>
    internal static FormUnderstandingResponse ParseFormUnderstandingResponse(JsonElement data)
    {
        var resp = new FormUnderstandingResponse();
        if (data.TryGetProperty("structureNote", out var sn)) resp.StructureNote = sn.GetString();
        // The snake_case note is used only when structureNote is absent or JSON null.
        if (data.TryGetProperty("structure_note", out var sn2) && resp.StructureNote is null) resp.StructureNote = sn2.GetString();
        if (data.TryGetProperty("fields", out var fields) && fields.ValueKind == JsonValueKind.Array)
        {
            foreach (var f in fields.EnumerateArray())
            {
                if (f.ValueKind != JsonValueKind.Object) continue;
                // FieldName, Target, SourceType and Action go through Str, so a missing or
                // non-string value becomes its fallback: empty, empty, left_empty and set_value
                // respectively. Str treats the default(JsonElement) chosen when no key matches as
                // absent.
                var field = new FormPlanField
                {
                    FieldName = Str(f.TryGetProperty("fieldName", out var fn) ? fn : (f.TryGetProperty("field_name", out var fn2) ? fn2 : default)),
                    Sheet = f.TryGetProperty("sheet", out var sh) ? sh.GetString() : null,
                    Target = Str(f.TryGetProperty("target", out var tg) ? tg : default),
                    Value = f.TryGetProperty("value", out var vv) ? vv.GetString() : null,
                    SourceType = Str(f.TryGetProperty("sourceType", out var st) ? st : (f.TryGetProperty("source_type", out var st2) ? st2 : default), "left_empty"),
                    Action = Str(f.TryGetProperty("action", out var ac) ? ac : default, "set_value"),
                    Suggestion = f.TryGetProperty("suggestion", out var sg) ? sg.GetString() : null
                };
                // Field confidence is clamped to 0..1 and is set only when the value is numeric.
                if (f.TryGetProperty("confidence", out var cf) && cf.ValueKind == JsonValueKind.Number) field.Confidence = Math.Clamp(cf.GetDouble(), 0, 1);
                if (f.TryGetProperty("sourceIds", out var si) && si.ValueKind == JsonValueKind.Array)
                    foreach (var s in si.EnumerateArray()) if (s.ValueKind == JsonValueKind.Number) field.SourceIds.Add(s.GetInt64());
                // The two id lists are not merged. source_ids is read only when sourceIds produced
                // no numeric ids.
                if (f.TryGetProperty("source_ids", out var si2) && si2.ValueKind == JsonValueKind.Array && field.SourceIds.Count == 0)
                    foreach (var s in si2.EnumerateArray()) if (s.ValueKind == JsonValueKind.Number) field.SourceIds.Add(s.GetInt64());
                if (f.TryGetProperty("values", out var vs) && vs.ValueKind == JsonValueKind.Array)
                    foreach (var x in vs.EnumerateArray()) if (x.ValueKind == JsonValueKind.String) field.Values.Add(x.GetString() ?? "");
                // NeedsUserInput is true only for a JSON true. When the camelCase key is present
                // it always wins, even if it holds false or null.
                if (f.TryGetProperty("needsUserInput", out var nu)) field.NeedsUserInput = nu.ValueKind == JsonValueKind.True;
                else if (f.TryGetProperty("needs_user_input", out var nu2)) field.NeedsUserInput = nu2.ValueKind == JsonValueKind.True;
                if (f.TryGetProperty("regionId", out var vr) && vr.ValueKind == JsonValueKind.String) field.RegionId = vr.GetString();
                else if (f.TryGetProperty("region_id", out var vr2) && vr2.ValueKind == JsonValueKind.String) field.RegionId = vr2.GetString();
                // A field is kept when it has a name or a target; one with neither is discarded.
                if (!string.IsNullOrWhiteSpace(field.FieldName) || !string.IsNullOrWhiteSpace(field.Target))
                    resp.Fields.Add(field);
            }
        }
        foreach (var (name, list) in new[] { ("missing", resp.Missing), ("subjective", resp.Subjective), ("warnings", resp.Warnings) })
        {
            if (data.TryGetProperty(name, out var arr) && arr.ValueKind == JsonValueKind.Array)
                foreach (var x in arr.EnumerateArray())
                    if (x.ValueKind == JsonValueKind.String) list.Add(x.GetString() ?? "");
        }
        return resp;
    }

    /// <summary>
    /// Returns the string for a JSON string and the fallback for any other kind. A
    /// default(JsonElement) has kind Undefined, so the `: default` branches above yield the
    /// fallback without throwing.
    /// </summary>
    private static string Str(JsonElement el, string fallback = "")
        => el.ValueKind == JsonValueKind.String ? (el.GetString() ?? fallback) : fallback;

    /// <summary>旧的英语 category → 新记录类型。</summary>
    private static string LegacyCategoryToType(string category) => category switch
    {
        "basic_info" => "identity",
        "education" => "education",
        "award" => "award",
        "student_work" => "student_role",
        "project" => "project",
        "research" => "research",
        "internship" => "internship",
        "practice" => "social_practice",
        "volunteer" => "volunteer",
        "certificate" => "certificate",
        "publication" => "research",
        _ => "other"
    };

    // ---------------- HTTP ----------------

    private async Task<JsonDocument> SendWithRetryAsync(DashScopeTestCredential cred, Dictionary<string, object?> payload, CancellationToken ct)
    {
        // Posts payload to BaseUrl + /chat/completions, with any trailing slash removed first,
        // using a bearer key, and makes at most three attempts. For 429 and 5xx it waits 500, 1000
        // and then 1500 ms; network errors, bodies that are not JSON and HttpClient timeouts wait
        // 500 and then 1000 ms. A 400 whose body mentions response_format drops JSON mode and
        // tries again at once. Other non-success statuses throw straight away with a mapped
        // message and code.
        var url = cred.BaseUrl.TrimEnd('/') + "/chat/completions";
        // The header value is built once and added to each new request message.
        // TryAddWithoutValidation skips the client's format checks on the value.
        var headers = new Dictionary<string, string> { ["Authorization"] = $"Bearer {cred.ApiKey}" };
        string? lastError = null;
        // jsonModeFailed persists across attempts within this call. Once the service rejects
        // response_format, every later attempt leaves it out, and the next call starts with JSON
        // mode again.
        bool jsonModeFailed = false;
        for (var attempt = 0; attempt <= 2; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Post, url);
                req.Headers.TryAddWithoutValidation("Authorization", headers["Authorization"]);
                // This writes into the caller's dictionary, so after the call the payload still
                // holds the last response_format state. The repeat copies in the operations carry
                // it along.
                if (!jsonModeFailed)
                    payload["response_format"] = new Dictionary<string, object?> { ["type"] = "json_object" };
                else
                    payload.Remove("response_format");
                req.Content = JsonContent.Create(payload, options: JsonOpts);
                using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
                // The whole body is read as text before the status is checked, so MapHttpError can
                // pull details out of an error body.
                var body = await resp.Content.ReadAsStringAsync(ct);
                if (resp.StatusCode is HttpStatusCode.TooManyRequests || (int)resp.StatusCode >= 500)
                {
                    lastError = $"HTTP {(int)resp.StatusCode}";
                    // Delays grow with the attempt number: 500 ms after the first attempt, 1000
                    // after the second and 1500 after the third. The loop then ends and reports
                    // this status as the last error.
                    await Task.Delay(500 * (attempt + 1), ct);
                    continue;
                }
                // The !jsonModeFailed check lets this fallback happen once per call. A second 400
                // of this kind falls through to the generic error below.
                if (resp.StatusCode == HttpStatusCode.BadRequest && body.Contains("response_format", StringComparison.OrdinalIgnoreCase) && !jsonModeFailed)
                {
                    jsonModeFailed = true;
                    lastError = "response_format unsupported";
                    continue;
                }
                if (!resp.IsSuccessStatusCode)
                    throw new AiException(MapHttpError(resp.StatusCode, body), MapHttpCode(resp.StatusCode));
                // A 2xx body that is not valid JSON throws JsonException here. The catch below
                // treats it as transient and tries again.
                return JsonDocument.Parse(body);
            }
            catch (AiException)
            {
                throw;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or OperationCanceledException)
            {
                // TaskCanceledException derives from OperationCanceledException, so an HttpClient
                // timeout arrives here with ct not cancelled and is retried as a timeout. A
                // cancellation requested by the caller is rethrown at once in the next branch.
                if (ex is OperationCanceledException && !ct.IsCancellationRequested)
                {
                    lastError = "请求超时";
                    // The delay is skipped after the last attempt, so a final timeout is reported
                    // without waiting.
                    if (attempt < 2) await Task.Delay(500 * (attempt + 1), ct);
                }
                else if (ex is OperationCanceledException)
                {
                    throw;
                }
                else
                {
                    lastError = ex.Message;
                    if (attempt < 2) await Task.Delay(500 * (attempt + 1), ct);
                }
            }
        }
        // Reached only after three attempts that did not succeed. For example, two 503 answers
        // followed by a timeout report the timeout text, because lastError holds the most recent
        // failure.
        throw new AiException("AI 服务暂时不可用：" + lastError, "AI_UNAVAILABLE");
    }

    /// <summary>dashscope OpenAI 兼容返回：取 choices[0].message.content</summary>
    internal static JsonElement ExtractData(JsonDocument root)
    {
        // A reply with no choices, or an empty choices array, throws INVALID_RESPONSE. Only the
        // first choice's message content is used, and null content counts as empty text.
        if (!root.RootElement.TryGetProperty("choices", out var choices) || choices.GetArrayLength() == 0)
            throw new AiException("AI 响应缺少内容", "INVALID_RESPONSE");
        var content = choices[0].GetProperty("message").GetProperty("content").GetString() ?? "";
        try
        {
            // The content text goes to JsonResponseParser.Parse. Its AiException failures are
            // sorted into truncated and other cases below.
            return JsonResponseParser.Parse(content).Root;
        }
        catch (AiException)
        {
            // 用 StripFence 后文本的末尾判断是否被截断，截断时走 JSON_TRUNCATED 重试修复。
            var stripped = JsonResponseParser.StripFence(content);
            // Content that, after StripFence, ends with neither } nor ] counts as cut off, for
            // example text that stops in the middle of a title string, and becomes JSON_TRUNCATED.
            // Content that ends with a bracket but still fails to parse keeps the parser's
            // original exception.
            if (!stripped.TrimEnd().EndsWith("}") && !stripped.TrimEnd().EndsWith("]"))
                throw new AiException("AI 输出被截断（JSON 解析失败）", "JSON_TRUNCATED");
            throw;
        }
    }

    /// <summary>
    /// Maps the analysis reply onto AnalyzeDocumentResponse. Top-level fields use camelCase names,
    /// while records and related entities use snake_case, with camelCase fallbacks only for
    /// subject, dates and nothing else. Non-string list items are skipped for keywords, entities,
    /// search terms and possible user information.
    /// </summary>
    internal static AnalyzeDocumentResponse ParseAnalyzeResponse(JsonElement data, string fileName)
    {
        var resp = new AnalyzeDocumentResponse
        {
            DocumentType = data.TryGetProperty("documentType", out var dt) ? dt.GetString() : null,
            Summary = data.TryGetProperty("summary", out var sm) ? sm.GetString() : null,
            DocumentKind = data.TryGetProperty("documentKind", out var dk) ? dk.GetString() : null,
        };
        foreach (var (name, list) in new[] { ("keywords", resp.Keywords), ("entities", resp.Entities), ("searchTerms", resp.SearchTerms), ("possibleUserInformation", resp.PossibleUserInformation) })
        {
            if (data.TryGetProperty(name, out var arr) && arr.ValueKind == JsonValueKind.Array)
                foreach (var x in arr.EnumerateArray())
                    if (x.ValueKind == JsonValueKind.String) list.Add(x.GetString() ?? "");
        }
        if (data.TryGetProperty("containsPeople", out var cp) && cp.ValueKind is JsonValueKind.True or JsonValueKind.False)
            resp.ContainsPeople = cp.GetBoolean();
        if (data.TryGetProperty("peopleCount", out var pc) && pc.ValueKind == JsonValueKind.Number)
            resp.PeopleCount = pc.GetInt32();

        // 解析记录模型（records）。
        if (data.TryGetProperty("records", out var recs) && recs.ValueKind == JsonValueKind.Array)
        {
            foreach (var r in recs.EnumerateArray())
            {
                // Each record is parsed in its own try. A throw while reading one record, for
                // example GetString on a non-string sheet or cell inside evidence, drops only that
                // record, and the others are kept.
                try
                {
                    // record_type, title and summary are read only under these names. A non-string
                    // record_type becomes other, and summary stays null when the key is absent.
                    var rec = new RecordCandidate
                    {
                        RecordType = r.TryGetProperty("record_type", out var rt) ? Str(rt, "other") : "other",
                        Title = r.TryGetProperty("title", out var ti) ? Str(ti, "") : "",
                        Summary = r.TryGetProperty("summary", out var sm2) ? Str(sm2, "") : null
                    };
                    // Sets SubjectIsUser from a JSON boolean under either name and uses null in
                    // every other case, which keeps the schema's unknown value.
                    if (r.TryGetProperty("subject_is_user", out var su) && su.ValueKind is JsonValueKind.True or JsonValueKind.False)
                        rec.SubjectIsUser = su.GetBoolean();
                    else if (r.TryGetProperty("subjectIsUser", out var su2) && su2.ValueKind is JsonValueKind.True or JsonValueKind.False)
                        rec.SubjectIsUser = su2.GetBoolean();
                    else rec.SubjectIsUser = null;
                    // Here the confidence is taken as the raw number, or 0.5 when absent or not
                    // numeric.
                    rec.Confidence = r.TryGetProperty("confidence", out var cf) && cf.ValueKind == JsonValueKind.Number ? cf.GetDouble() : 0.5;
                    // The snake_case date wins whenever it is present, even if it holds null or a
                    // non-string value. Str then yields "", which the lines below turn into null.
                    // The camelCase key is therefore consulted only when the snake_case key is
                    // absent.
                    rec.StartDate = r.TryGetProperty("start_date", out var sd) ? Str(sd, "") : (r.TryGetProperty("startDate", out var sd2) ? Str(sd2, "") : null);
                    rec.EndDate = r.TryGetProperty("end_date", out var ed) ? Str(ed, "") : (r.TryGetProperty("endDate", out var ed2) ? Str(ed2, "") : null);
                    if (rec.StartDate == "") rec.StartDate = null;
                    if (rec.EndDate == "") rec.EndDate = null;
                    if (r.TryGetProperty("attributes", out var attrs) && attrs.ValueKind == JsonValueKind.Object)
                    {
                        // Attribute values are flattened as in ParseImageIntelligence: strings and
                        // raw number text are kept, booleans become 是 or 否, other kinds are
                        // dropped, and a repeated key keeps the last value.
                        foreach (var kv in attrs.EnumerateObject())
                        {
                            string? v = kv.Value.ValueKind switch
                            {
                                JsonValueKind.String => kv.Value.GetString(),
                                JsonValueKind.Number => kv.Value.GetRawText(),
                                JsonValueKind.True => "是",
                                JsonValueKind.False => "否",
                                _ => null
                            };
                            if (v != null) rec.Attributes[kv.Name] = v;
                        }
                    }
                    if (r.TryGetProperty("evidence", out var evs) && evs.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var ev in evs.EnumerateArray())
                        {
                            if (ev.ValueKind != JsonValueKind.Object) continue;
                            rec.Evidence.Add(new EvidenceRef
                            {
                                Page = ev.TryGetProperty("page", out var pg) && pg.ValueKind == JsonValueKind.Number ? pg.GetInt32() : null,
                                Sheet = ev.TryGetProperty("sheet", out var sh) ? sh.GetString() : null,
                                Cell = ev.TryGetProperty("cell", out var cll) ? cll.GetString() : null,
                                Text = ev.TryGetProperty("text", out var t) ? t.GetString() : null
                            });
                        }
                    }
                    resp.Records.Add(rec);
                }
                catch
                {
                    // 单条记录解析失败不影响整个文档
                }
            }
        }

        // Related entities keep name, role and relation as strings, with empty strings for missing
        // keys. Non-object items are skipped.
        if (data.TryGetProperty("related_entities", out var rels) && rels.ValueKind == JsonValueKind.Array)
        {
            foreach (var r in rels.EnumerateArray())
            {
                if (r.ValueKind != JsonValueKind.Object) continue;
                resp.RelatedEntities.Add(new RelatedEntity
                {
                    Name = r.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "",
                    Role = r.TryGetProperty("role", out var ro) ? ro.GetString() ?? "" : "",
                    Relation = r.TryGetProperty("relation", out var rel) ? rel.GetString() ?? "" : ""
                });
            }
        }
        // Uncertainty and conflict items that are not strings are kept as their raw JSON text, so
        // an object conflict arrives in its serialised form.
        if (data.TryGetProperty("uncertainties", out var unc) && unc.ValueKind == JsonValueKind.Array)
            foreach (var x in unc.EnumerateArray()) resp.Uncertainties.Add(x.ValueKind == JsonValueKind.String ? x.GetString() ?? "" : x.GetRawText());
        if (data.TryGetProperty("conflicts", out var conf) && conf.ValueKind == JsonValueKind.Array)
            foreach (var x in conf.EnumerateArray()) resp.Conflicts.Add(x.ValueKind == JsonValueKind.String ? x.GetString() ?? "" : x.GetRawText());
        return resp;
    }

    // ---------------- 用量 ----------------

    private AiUsage ReadUsage(JsonDocument root, string model, string operation, long latencyMs, bool success)
    {
        // Builds the usage row for one call: latency in milliseconds and in seconds (1500 ms gives
        // 1.5 s), a local timestamp, the provider name and the model that was called. Success is
        // whatever the caller passes; every caller in this class passes true.
        var usage = new AiUsage
        {
            TaskId = _taskId, Provider = Name, Model = model, Operation = operation,
            LatencyMs = latencyMs, RuntimeSeconds = latencyMs / 1000.0,
            Success = success, CreatedAt = DateTime.Now
        };
        // A response without a usage block, or with a null one or null counts, leaves the token
        // counts at their defaults, and the cost is estimated from those.
        if (root.RootElement.TryGetProperty("usage", out var u) && u.ValueKind == JsonValueKind.Object)
        {
            if (u.TryGetProperty("prompt_tokens", out var it) && it.ValueKind != JsonValueKind.Null) usage.InputTokens = it.GetInt32();
            if (u.TryGetProperty("completion_tokens", out var ot) && ot.ValueKind != JsonValueKind.Null) usage.OutputTokens = ot.GetInt32();
            // Cached tokens come only from prompt_tokens_details.cached_tokens. They are passed to
            // AppConfig.EstimateCostCny along with the input and output counts.
            if (u.TryGetProperty("prompt_tokens_details", out var td) && td.ValueKind == JsonValueKind.Object
                && td.TryGetProperty("cached_tokens", out var ct) && ct.ValueKind != JsonValueKind.Null) usage.CachedTokens = ct.GetInt32();
        }
        usage.EstimatedCostCny = Core.Configuration.AppConfig.EstimateCostCny(model, usage.InputTokens, usage.OutputTokens, usage.CachedTokens);
        return usage;
    }

    private void RecordUsage(AiUsage usage)
    {
        // A ledger failure is logged and swallowed, so a bookkeeping error never turns an AI call
        // whose reply parsed into a failed one.
        try { _ledger.Record(usage); }
        catch (Exception ex) { _log.Error("记录AI用量失败(direct)", ex); }
    }

    private void RecordFailure(string operation, long latencyMs, string error)
    {
        try
        {
            // The failure row has no token counts and always names the text model, even when the
            // failed call was a vision request.
            _ledger.Record(new AiUsage
            {
                TaskId = _taskId, Provider = Name, Model = _textModel, Operation = operation,
                LatencyMs = latencyMs, RuntimeSeconds = latencyMs / 1000.0,
                Success = false, CreatedAt = DateTime.Now
            });
            // The warning is logged only after the ledger write returns. If the ledger throws, the
            // empty catch below swallows it and no warning is written, so reporting a failure
            // never replaces the original error.
            _log.Warn($"AI调用失败(direct) operation={operation} latency={latencyMs}ms error={error}");
        }
        catch { }
    }

    /// <summary>
    /// Reads error.message, or a plain string error, from a JSON body; a body that is not JSON
    /// leaves the detail empty. The detail appears only in the generic branch, so 401, 403, 404,
    /// 413 and 429 always give fixed messages. Example: a 400 with {"error":{"message":"x"}} yields
    /// the generic text for HTTP 400 followed by x.
    /// </summary>
    private static string MapHttpError(HttpStatusCode status, string body)
    {
        var detail = "";
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("error", out var err))
            {
                if (err.TryGetProperty("message", out var m)) detail = m.GetString() ?? "";
                else if (err.ValueKind == JsonValueKind.String) detail = err.GetString() ?? "";
            }
        }
        catch { }
        return status switch
        {
            HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => "API Key 无效或没有权限（请检查测试凭据是否有效）",
            HttpStatusCode.NotFound => "接口地址或模型不存在（请确认下载的凭据文件是百炼官方导出的 CSV）",
            HttpStatusCode.RequestEntityTooLarge => "请求内容过大，请拆分后重试",
            HttpStatusCode.TooManyRequests => "请求太频繁，请稍后重试",
            _ => $"AI 服务返回错误（HTTP {(int)status}）" + (detail.Length > 0 ? "：" + detail : "")
        };
    }

    /// <summary>
    /// Codes pair with MapHttpError's messages, except for 413, which has its own message but the
    /// generic DASHSCOPE_ERROR code.
    /// </summary>
    private static string MapHttpCode(HttpStatusCode status) => status switch
    {
        HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => "INVALID_API_KEY",
        HttpStatusCode.NotFound => "ENDPOINT_NOT_FOUND",
        HttpStatusCode.TooManyRequests => "RATE_LIMITED",
        _ => "DASHSCOPE_ERROR"
    };

    /// <summary>
    /// TaskCanceledException is tested before HttpRequestException. Any other exception passes its
    /// own message through unchanged.
    /// </summary>
    private static string FriendlyError(Exception ex) => ex switch
    {
        TaskCanceledException => "连接超时，请检查网络或稍后重试",
        HttpRequestException => "无法连接 AI 服务，请检查网络",
        _ => ex.Message
    };
}
