/*
 * Implements the AI provider interface entirely in-process, using regular expressions, substring
 * checks and fixed sentences in place of model calls. AnalyzeDocumentAsync turns raw text into
 * record candidates through the generated regexes below. Archive questions follow one of two
 * paths: BuildPlan turns a question into a QueryPlan and Compose words the executed result, while
 * ArchiveQueryAsync matches raw record summaries on its own. The form methods (SupplementAsync,
 * FormQuestionsAsync, FormUnderstandingAsync) map labels to values by position and keyword. No
 * instance state exists; every method reads only its request, the static keyword map and the
 * generated regexes.
 */
using System.Text;
using System.Text.RegularExpressions;
using Lanvetec.Core.AI;
using Lanvetec.Core.Configuration;
using Lanvetec.Core.Services;
using Lanvetec.Infrastructure.Archive;

namespace Lanvetec.Infrastructure.AI;

/// <summary>本地 Mock 实现。按固定规则在本地生成结果，不调用网络。</summary>
public sealed partial class MockAIProvider : IAIProvider
{
    /// <summary>
    /// Every identifier reports the fixed value "mock" and IsAvailable is hard-wired to true, so an
    /// availability check on this provider always passes.
    /// </summary>
    public string Name => "mock";
    public string Model => "mock";
    public string VisionModel => "mock";
    public bool IsAvailable => true;

    /// <summary>
    /// Fills the document-wide fields first, then takes one of two branches. Text with the
    /// workplace-profile marker goes only to AddWorkRecords. All other text goes through the
    /// student regexes, and each regex that finds a value adds its own record. DocumentType starts
    /// as "general_document". The award block can change it to "award_certificate", and the GPA
    /// block changes it to "transcript". The GPA block runs later, so a certificate that also lists
    /// a GPA ends up as "transcript".
    /// </summary>
    public Task<AnalyzeDocumentResponse> AnalyzeDocumentAsync(AnalyzeDocumentRequest request, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // A null text becomes empty. Every regex then fails, Keywords falls back to "个人资料", and
        // MakeSummary returns its no-text wording.
        var text = request.Text ?? "";
        var resp = new AnalyzeDocumentResponse { DocumentType = "general_document" };
        resp.DocumentKind = DetectDocumentKind(text);
        resp.Keywords = ExtractKeywords(text);
        resp.Entities = ExtractEntities(text);
        // SearchTerms gets the same list instance as Keywords, so any later change to one list
        // shows through the other.
        resp.SearchTerms = resp.Keywords;
        resp.PossibleUserInformation = ExtractPossibleUserInformation(text);
        resp.ContainsPeople = ContainsPeoplePattern().IsMatch(text);
        // PeopleCount is only 1 or 0, driven by the people-word pattern. It never counts actual
        // persons.
        resp.PeopleCount = resp.ContainsPeople == true ? 1 : 0;

        // 公司资料（含【职场档案资料】分节标记的文档）
        if (text.Contains("【职场档案资料】"))
        {
            // This branch returns early, so the student regexes never run on work-profile text.
            // DocumentType stays "general_document" unless AddWorkRecords finds a company field.
            AddWorkRecords(resp, text);
            resp.Summary = MakeSummary(text, resp.DocumentType);
            return Task.FromResult(resp);
        }

        // MatchValue returns capture group 1 and rejects captures that look like form labels.
        // MatchFull returns the whole match, because ParsePeriod and NormalizeDateLike need the
        // complete year-month-day text rather than one group.
        var name = MatchValue(NameRegex(), text);
        var studentId = MatchValue(StudentIdRegex(), text);
        var school = MatchValue(SchoolRegex(), text);
        var major = MatchValue(MajorRegex(), text);
        var period = MatchFull(PeriodRegex(), text);
        var award = MatchValue(AwardRegex(), text);
        var gpa = MatchValue(GpaRegex(), text);
        var role = MatchValue(RoleRegex(), text);

        // The identity record depends only on the name. A student number found without a name
        // appears only on the education record.
        if (name != null)
        {
            var attrs = new Dictionary<string, string> { ["name"] = name };
            if (studentId != null) attrs["student_id"] = studentId;
            resp.Records.Add(new RecordCandidate
            {
                RecordType = "identity",
                Title = "基本信息",
                SubjectIsUser = true,
                Confidence = 0.95,
                Attributes = attrs,
                Evidence = { new EvidenceRef { Page = 1, Text = Snippet(text) } }
            });
        }

        // The title puts the major in full-width brackets after the school. If the major regex
        // failed, the title is just the school.
        if (school != null)
        {
            var attrs = new Dictionary<string, string> { ["school"] = school };
            if (major != null) attrs["major"] = major;
            if (studentId != null && !attrs.ContainsKey("student_id")) attrs["student_id"] = studentId;
            var rec = new RecordCandidate
            {
                RecordType = "education",
                Title = school + (major != null ? "（" + major + "）" : ""),
                SubjectIsUser = true,
                Confidence = 0.9,
                Attributes = attrs,
                Evidence = { new EvidenceRef { Page = 1, Text = Snippet(text) } }
            };
            // The raw period is kept as an attribute next to the split dates. For example,
            // "2019年9月至2022年6月" gives StartDate "2019-9", EndDate "2022-6" and period
            // "2019年9月至2022年6月".
            if (period != null)
            {
                var (sd, ed) = ParsePeriod(period);
                rec.StartDate = sd;
                rec.EndDate = ed;
                rec.Attributes["period"] = period;
            }
            resp.Records.Add(rec);
        }

        if (award != null)
        {
            var attrs = new Dictionary<string, string> { ["award_name"] = award };
            var level = MatchValue(AwardLevelRegex(), award);
            if (level != null) attrs["award_level"] = level;
            // The date is the first full year-month-day anywhere in the text, not necessarily the
            // one next to the award. The raw match is normalized through RecordEngine, and the
            // same normalized value becomes StartDate; a missing date stays null.
            var date = MatchFull(DateRegex(), text);
            if (date != null) attrs["date"] = NormalizeDateLike(date);
            if (school != null) attrs["school"] = school;
            if (name != null) attrs["recipient"] = name;
            var instructor = MatchValue(InstructorRegex(), text);
            if (instructor != null) attrs["instructor"] = instructor;
            var issuer = MatchValue(IssuerRegex(), text);
            if (issuer != null) attrs["issuer"] = issuer;
            // This sets the award document type, which the GPA block below can still override.
            resp.DocumentType = "award_certificate";
            resp.Records.Add(new RecordCandidate
            {
                RecordType = "award",
                Title = award + (level != null && !award.Contains(level) ? " " + level : ""),
                SubjectIsUser = true,
                Confidence = 0.97,
                Attributes = attrs,
                StartDate = NormalizeDateLike(date),
                Evidence = { new EvidenceRef { Page = 1, Text = Snippet(text) } }
            });
        }

        // The role regex needs 职务 or 担任 followed by text that ends in a role word. This record
        // therefore appears only when such a phrase exists, and it carries the school when one was
        // found.
        if (role != null)
        {
            var attrs = new Dictionary<string, string> { ["position"] = role };
            if (school != null) attrs["school"] = school;
            resp.Records.Add(new RecordCandidate
            {
                RecordType = "student_role",
                Title = role,
                SubjectIsUser = true,
                Confidence = 0.9,
                Attributes = attrs,
                Evidence = { new EvidenceRef { Page = 1, Text = Snippet(text) } }
            });
        }

        // A GPA joins the first education candidate when the school block made one. Otherwise it
        // becomes a standalone education record titled "成绩单". Either way, no second education
        // record is created for the same GPA.
        if (gpa != null)
        {
            resp.DocumentType = "transcript";
            // 附加到 education 候选、或新增单独候选
            var existing = resp.Records.FirstOrDefault(r => r.RecordType == "education");
            if (existing != null) existing.Attributes["gpa"] = gpa;
            else resp.Records.Add(new RecordCandidate
            {
                RecordType = "education",
                Title = "成绩单",
                SubjectIsUser = true,
                Confidence = 0.9,
                Attributes = new Dictionary<string, string> { ["gpa"] = gpa },
                Evidence = { new EvidenceRef { Page = 1, Text = Snippet(text) } }
            });
        }

        // The summary uses the final DocumentType. That only matters for empty text, where it
        // picks the certificate or generic wording.
        resp.Summary = MakeSummary(text, resp.DocumentType);
        return Task.FromResult(resp);
    }

    /// <summary>
    /// Each requested field is classified by FieldClassifier against the same fact list. Mappings
    /// come back one per field, in request order.
    /// </summary>
    public Task<ClassifyFieldsResponse> ClassifyFieldsAsync(ClassifyFieldsRequest request, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var resp = new ClassifyFieldsResponse();
        foreach (var field in request.Fields)
        {
            var c = Forms.FieldClassifier.Classify(field, request.Facts);
            resp.Mappings.Add(c);
        }
        return Task.FromResult(resp);
    }

    /// <summary>Mock 起草。根据字段名、用户要点与事实生成本地文本。</summary>
    public Task<DraftResponse> DraftAsync(DraftRequest request, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var facts = request.Facts;

        // For each key, the first fact with that key wins and a missing key becomes "". Only the
        // first award and the first role are ever quoted in the draft.
        var name = facts.FirstOrDefault(f => f.Key == "name")?.Value ?? "";
        var school = facts.FirstOrDefault(f => f.Key == "school")?.Value ?? "";
        var major = facts.FirstOrDefault(f => f.Key == "major")?.Value ?? "";
        var awards = facts.Where(f => f.Category == "award").Select(f => f.Value).ToList();
        var roles = facts.Where(f => f.Category == "student_role").Select(f => f.Value).ToList();

        var sb = new StringBuilder();
        // The field name picks the template. Reason markers are checked before introduction
        // markers, so a label containing both uses the reason template. Any other label gets the
        // short generic sentence, prefixed with the field name.
        var isReason = request.FieldName.Contains("申请理由") || request.FieldName.Contains("申请原因");
        var isIntro = request.FieldName.Contains("自我评价") || request.FieldName.Contains("个人简介") || request.FieldName.Contains("自我介绍");

        if (isReason)
        {
            // The major and the 专业 suffix are left out when no major fact exists. User notes are
            // trimmed and wrapped in a fixed sentence frame.
            sb.Append($"本人{name}，现就读于{school}{(string.IsNullOrEmpty(major) ? "" : major + "专业")}。");
            if (awards.Count > 0) sb.Append($"在校期间曾获得{awards[0]}。");
            if (roles.Count > 0) sb.Append($"曾担任{roles[0]}，具备一定的组织协调能力。");
            if (!string.IsNullOrWhiteSpace(request.UserNotes)) sb.Append($"此外，{request.UserNotes.Trim()}。");
            sb.Append("恳请审核并予以批准，本人将认真履行相关义务。");
        }
        else if (isIntro)
        {
            sb.Append($"本人{name}，{(string.IsNullOrEmpty(school) ? "" : "就读于" + school)}{(string.IsNullOrEmpty(major) ? "" : major + "专业")}，学习认真、做事踏实。");
            if (roles.Count > 0) sb.Append($"曾担任{roles[0]}，有较强的责任心和团队意识。");
            if (awards.Count > 0) sb.Append($"曾获{awards[0]}，能够主动学习、不断进步。");
            if (!string.IsNullOrWhiteSpace(request.UserNotes)) sb.Append($"本人{request.UserNotes.Trim()}。");
        }
        else
        {
            sb.Append($"（{request.FieldName}）本人{name}，{(string.IsNullOrEmpty(school) ? "" : "就读于" + school)}。");
            if (awards.Count > 0) sb.Append($"曾获{awards[0]}。");
        }

        // If the trimmed draft is empty, a fixed prompt asking for more experience is returned
        // instead of an empty string.
        var text = sb.ToString().Trim();
        return Task.FromResult(new DraftResponse { Text = text.Length == 0 ? "（请补充相关经历后重新生成）" : text });
    }

    /// <summary>
    /// Matching runs in two stages. First, a fact matches if its value or key contains the query,
    /// or the query contains them. Only if nothing matches, a fact matches when the query contains
    /// one of its category's keywords. For example, "我的绩点是多少" matches no value directly but
    /// contains "绩点", so every education fact is returned. An empty query matches every fact in the
    /// first stage, because any string contains "".
    /// </summary>
    public Task<SemanticQueryResponse> SemanticQueryAsync(SemanticQueryRequest request, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var resp = new SemanticQueryResponse();
        var q = request.Query ?? "";
        var matched = request.Facts.Where(f => q.Contains(f.Value) || f.Value.Contains(q) || q.Contains(f.Key) || f.Key.Contains(q)).ToList();
        if (matched.Count == 0)
        {
            foreach (var f in request.Facts)
            {
                if (CategoryKeywords(f.Category).Any(k => q.Contains(k))) matched.Add(f);
            }
        }
        if (matched.Count > 0)
        {
            resp.Answer = $"根据你的个人档案，找到 {matched.Count} 条相关信息：\n" +
                          string.Join("\n", matched.Select(f => $"- {f.Value}（{f.Category}/{f.Key}）"));
        }
        else
        {
            resp.Answer = $"本地档案中没有找到与“{q}”直接相关的信息。可以补充相关资料后再试。";
        }
        // The length check keeps an empty query from matching every file through Contains("").
        // Files are matched on name or summary and are listed as sources, not in the answer text.
        foreach (var f in request.Files.Where(f => q.Length > 0 && (f.FileName.Contains(q) || (f.Summary?.Contains(q) ?? false))))
            resp.Sources.Add(new SourceRef { FileName = f.FileName, RelativePath = f.RelativePath });
        return Task.FromResult(resp);
    }

    public Task<QueryPlanResponse> QueryPlanAsync(QueryPlanRequest request, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // A null query becomes empty and is trimmed before planning. With empty text no rule
        // fires, and the default keyword plan ends up with no filters.
        var plan = BuildPlan((request.Query ?? "").Trim());
        return Task.FromResult(new QueryPlanResponse { Plan = plan });
    }

    /// <summary>Mock 查询计划生成。按关键词规则确定性地识别问题形态。</summary>
    public static QueryPlan BuildPlan(string q)
    {
        // The rules are checked top to bottom and the first one that matches returns, so their
        // order decides the intent. File-location words beat everything else: "我的奖状在哪里" becomes
        // file_location, not an award query. Identity labels beat award words, and among award
        // questions, level questions beat grade, date, grouping, count and existence questions.
        var plan = new QueryPlan();

        // 1. 文件定位类：找/哪里/在哪
        if (q.Contains("哪里") || q.Contains("哪个文件") || q.Contains("在哪") || q.Contains("找一下") || q.Contains("找找"))
        {
            // The replacements run in order: "在哪里" is removed before "哪里", and "找一下" before "找".
            // Every "在" character anywhere in the query is removed as well. For example,
            // "帮我找一下化学竞赛证书在哪里？" loses "在哪里", "找一下" and "帮我", and after the trailing "？" is trimmed
            // the keyword is "化学竞赛证书".
            var kw = q.Replace("我的", "").Replace("在哪里", "").Replace("哪里", "").Replace("在", "").Replace("找一下", "").Replace("找", "").Replace("帮我", "").Replace("请", "").Trim();
            // 去掉句尾标点
            kw = kw.TrimEnd('？', '?', '！', '!', '。', '，', ',', '.', '；', ';', '：', ':');
            plan.Intent = "file_location";
            // If the query held only question words, the keyword can be empty, and the filter then
            // carries an empty contains value.
            plan.Filters.Add(new QueryFilter { Field = "filename", Op = "contains", Value = kw });
            plan.Note = "文件定位类问题，本地文件索引直接回答";
            return plan;
        }

        // 2. 身份事实（姓名/性别/出生/联系方式/民族等）
        foreach (var (label, key) in new[]
        {
            ("姓名", "name"), ("性别", "gender"), ("出生日期", "birth_date"), ("生日", "birth_date"),
            ("民族", "ethnicity"), ("政治面貌", "political_status"), ("籍贯", "native_place"),
            ("户籍", "hukou"), ("手机", "phone"), ("电话", "phone"), ("邮箱", "email"),
            ("地址", "address"), ("身份证", "id_number"),
        })
        {
            // The winner is the first label in table order that appears in the query, not the
            // label that comes first in the query. "出生日期和电话" resolves to birth_date because that
            // entry comes before phone. Both 生日 and 出生日期 map to birth_date, and 手机 and 电话 both map
            // to phone.
            if (q.Contains(label))
            {
                plan.Intent = "identity_lookup";
                plan.IdentityKey = key;
                plan.Note = "查询身份属性 " + label;
                return plan;
            }
        }

        // These two flags drive all the remaining rules. isAward is checked before isEdu, so
        // "大学获得的奖" is treated as an award question.
        var isAward = q.Contains("奖") || q.Contains("荣誉") || q.Contains("竞赛") || q.Contains("表彰");
        var isEdu = q.Contains("大学") || q.Contains("学校") || q.Contains("专业") || q.Contains("学号") || q.Contains("学院");

        // 3. 最高级别——默认语义（scope）。优先级高于等次比较：用户问“最高级别”时
        //    就是比较层级，不能因为话里出现“一等奖”三个字就降级为等次比较。
        if (isAward && (q.Contains("最高级别") || q.Contains("最高等级") || q.Contains("级别最高")
                        || q.Contains("等级最高") || q.Contains("最高层")))
        {
            // Level (max) plans add no stage, scope or keyword filters; the executor compares
            // award_scope_rank over every award.
            plan.Intent = "max";
            plan.RecordTypes.Add("award");
            plan.AggregateField = "award_scope_rank";
            plan.ReturnAllTies = true;
            plan.Note = "比较奖项层级（scope），默认语义；全部并列最高必须返回";
            return plan;
        }

        // 4. 等次比较——只有问题里**显式提到等次词**时才走这条路径。
        if (isAward && (q.Contains("最高奖") || q.Contains("最高的奖")))
        {
            // Without an explicit grade word, a "最高奖" question falls through. For example,
            // "我获得的最高奖是什么" matches none of the later date, group, count or existence words, so it
            // reaches the award filter_list rule ordered by date descending.
            if (q.Contains("一等奖") || q.Contains("二等奖") || q.Contains("三等奖") || q.Contains("几等奖"))
            {
                plan.Intent = "max";
                plan.RecordTypes.Add("award");
                plan.AggregateField = "award_grade_rank";
                plan.ReturnAllTies = true;
                plan.Note = "问题明确问等次（grade），比较 award_grade_rank";
                return plan;
            }
        }

        // 5. 最早的奖
        if (isAward && (q.Contains("最早") || q.Contains("第一次")))
        {
            // Each Add*Filter helper adds at most one filter. So an earliest plan has at most one
            // stage filter and one scope filter.
            plan.Intent = "earliest";
            plan.RecordTypes.Add("award");
            AddStageFilter(plan, q);
            AddScopeFilter(plan, q);
            plan.Note = "按日期最早的奖";
            return plan;
        }

        // 6. 最晚
        if (isAward && (q.Contains("最晚") || q.Contains("最近") || q.Contains("最后")))
        {
            // "最近" and "最后" count as latest alongside "最晚". A question containing both earliest
            // and latest words gets earliest, because that rule is checked first.
            plan.Intent = "latest";
            plan.RecordTypes.Add("award");
            AddStageFilter(plan, q);
            AddScopeFilter(plan, q);
            plan.Note = "按日期最晚的奖";
            return plan;
        }

        // 7. 哪一年获得最多的奖
        if (isAward && (q.Contains("哪一年") || q.Contains("哪年") || q.Contains("最多")))
        {
            plan.Intent = "group_count";
            plan.RecordTypes.Add("award");
            // The grouping defaults to year. "学校" in the question switches it to school, and "学期"
            // switches it to stage. Since "最多" alone triggers this rule, "哪个学校获奖最多" becomes a
            // group_count by school.
            plan.GroupBy = q.Contains("学校") ? "school" : (q.Contains("学期") ? "stage" : "year");
            AddScopeFilter(plan, q);
            AddStageFilter(plan, q);
            plan.Note = "分组计数，取最多的组";
            return plan;
        }

        // 8. 数量统计：多少 / 几项
        if (isAward && (q.Contains("多少") || q.Contains("几项") || q.Contains("几个") || q.Contains("几项")))
        {
            // Questions with "最多" were already taken by the grouping rule, so "多少" here reaches
            // only plain count questions.
            plan.Intent = "count";
            plan.RecordTypes.Add("award");
            AddStageFilter(plan, q);
            AddScopeFilter(plan, q);
            AddKeywordFilter(plan, q, "title");
            plan.Note = "统计数量";
            return plan;
        }

        // 9. 是否存在：有没有/是否有/获过吗
        if (isAward && (q.Contains("有没有") || q.Contains("是否有") || (q.Contains("获过") && q.Contains("吗"))))
        {
            // "获过" counts only when the question also contains "吗". Without "吗", such a question
            // drops to the filter_list rule.
            plan.Intent = "exists";
            plan.RecordTypes.Add("award");
            AddScopeFilter(plan, q);
            AddKeywordFilter(plan, q, "title");
            plan.Note = "是否存在";
            return plan;
        }

        // 9.5 其余奖项类问题：列出相关奖项
        if (isAward)
        {
            // This catches any award question that no earlier rule claimed. It lists awards newest
            // first, with whichever single stage, scope and subject filters the question supports.
            plan.Intent = "filter_list";
            plan.RecordTypes.Add("award");
            AddStageFilter(plan, q);
            AddScopeFilter(plan, q);
            AddKeywordFilter(plan, q, "title");
            plan.OrderBy = "date";
            plan.OrderDirection = "desc";
            plan.Note = "列出相关奖项（含全部属性供回答等级/时间/颁发机构）";
            return plan;
        }

        // 10. 教育经历
        if (isEdu)
        {
            // The education plan adds no stage or date filter. Only the subject keyword filter can
            // narrow it.
            plan.Intent = "filter_list";
            plan.RecordTypes.Add("education");
            AddKeywordFilter(plan, q, "title");
            plan.Note = "教育经历查询";
            return plan;
        }

        // 11. 默认：关键词检索
        plan.Intent = "filter_list";
        // A keyword filter is added only when one of the fixed subject or honor words appears.
        // Otherwise the plan has no record types and no filters at all.
        AddKeywordFilter(plan, q, "title");
        plan.OrderBy = "date";
        plan.OrderDirection = "desc";
        plan.Note = "关键词匹配";
        return plan;
    }

    /// <summary>
    /// Only the first stage in array order is used. "高中" comes first, so a question naming both 高中
    /// and 大学 filters on 高中.
    /// </summary>
    private static void AddStageFilter(QueryPlan plan, string q)
    {
        foreach (var s in new[] { "高中", "初中", "小学", "大学", "本科", "硕士", "研究生", "预科" })
            if (q.Contains(s)) { plan.Filters.Add(new QueryFilter { Field = "education_stage", Op = "eq", Value = s }); return; }
    }

    /// <summary>
    /// Both "国家级" and "全国" map to national. Only the first entry in table order that appears in the
    /// question produces a filter.
    /// </summary>
    private static void AddScopeFilter(QueryPlan plan, string q)
    {
        foreach (var (zh, code) in new[] { ("国际", "international"), ("国家级", "national"), ("全国", "national"),
            ("省级", "provincial"), ("市级", "prefecture_city"), ("县级", "county_district"),
            ("校级", "university"), ("院级", "college_department") })
            if (q.Contains(zh)) { plan.Filters.Add(new QueryFilter { Field = "award_scope", Op = "eq", Value = code }); return; }
    }

    /// <summary>
    /// Subject words are checked before honor words, and only one filter is ever added. "化学竞赛奖学金"
    /// therefore filters on "化学" alone.
    /// </summary>
    private static void AddKeywordFilter(QueryPlan plan, string q, string field)
    {
        foreach (var k in new[] { "化学", "数学", "物理", "生物", "信息学", "英语", "作文", "演讲", "书法", "体育" })
            if (q.Contains(k)) { plan.Filters.Add(new QueryFilter { Field = field, Op = "contains", Value = k }); return; }
        foreach (var k in new[] { "优秀学生干部", "三好学生", "优秀团员", "优秀志愿者", "奖学金", "标兵" })
            if (q.Contains(k)) { plan.Filters.Add(new QueryFilter { Field = field, Op = "contains", Value = k }); return; }
    }

    /// <summary>
    /// This is a synchronous wrapper; all wording is done by the static Compose.
    /// </summary>
    public Task<QueryComposeResponse> QueryComposeAsync(QueryComposeRequest request, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(Compose(request));
    }

    /// <summary>
    /// 由已执行的本地查询结果合成回答。能回答的可验证事实都带记录来源。
    /// 范围外或无依据的问题只允许返回拒答、候选补充，不编造记录。
    /// </summary>
    public static QueryComposeResponse Compose(QueryComposeRequest request)
    {
        // The intent comes from the executed result, not from the question. The question text is
        // used only for the chemistry sub-questions in the default branch. Each answered record or
        // file is also added to Sources, and the catalog section is appended at the end.
        var q = (request.Query ?? "").Trim();
        var result = request.Result;
        var resp = new QueryComposeResponse();
        var sb = new System.Text.StringBuilder();

        // Relaxed fallback candidates are shown only when the strict query matched nothing.
        // Identity and file-location intents are excluded because they word their own not-found
        // replies. This path returns early, so no catalog section is appended.
        if (result.Fallback != null && result.TotalMatched == 0
            && result.Intent != "identity_lookup" && result.Intent != "file_location")
        {
            AppendFallback(sb, resp, result);
            resp.Answer = sb.ToString().TrimEnd();
            return resp;
        }

        switch (result.Intent)
        {
            case "identity_lookup":
                // Each confirmed identity hit becomes one line, with its key translated to a
                // display label by AppConfig.IdentityLabel.
                if (result.IdentityHits.Count > 0)
                    foreach (var kv in result.IdentityHits)
                        sb.AppendLine($"根据你的个人档案（已确认）：{AppConfig.IdentityLabel(kv.Key)}是{kv.Value}。");
                else
                    sb.AppendLine("档案中没有这项已确认的信息，我无法回答。");
                break;

            case "file_location":
                // Only the first file hit is reported and cited, even when several files matched.
                var f = result.FileHits.FirstOrDefault();
                if (f != null)
                {
                    sb.AppendLine($"找到相关文件：{f.FileName}（{f.RelativePath}）。");
                    resp.Sources.Add(new ArchiveQuerySource { File = f.RelativePath, Note = f.FileName });
                }
                else
                {
                    sb.AppendLine("档案目录中没有找到相关文件。");
                }
                break;

            case "exists":
                // The yes answer quotes result.Count, so the executor's Exists and Count must
                // agree for the sentence to read correctly.
                if (result.Exists)
                    sb.AppendLine($"有的。档案中有 {result.Count} 项相关记录。");
                else
                    sb.AppendLine("没有。档案中没有这方面的记录。");
                break;

            case "count":
                sb.AppendLine($"档案中共有 {result.Count} 项相关记录。");
                break;

            case "max":
            case "min":
                // When no comparable rows exist, the reply separates two cases: awards whose level
                // could not be determined, and no awards at all. The executor's notes are appended
                // in both the empty and the non-empty case.
                if (result.Rows.Count == 0)
                {
                    if (result.ExcludedUnknownScopeCount > 0)
                        sb.AppendLine($"档案中没有可确定层级的奖项可比较（另有 {result.ExcludedUnknownScopeCount} 项层级未知）。");
                    else
                        sb.AppendLine("档案中没有这方面的记录。");
                }
                else
                {
                    // The tag type follows the aggregate field. Grade comparisons show the parsed
                    // grade label, and every other comparison shows the parsed scope label. A row
                    // whose value is empty or parses to Unknown gets no tag.
                    var isGrade = result.AggregateField == "award_grade_rank";
                    var criterion = isGrade ? "等次最高" : "最高级别";
                    sb.AppendLine($"你获得的{criterion}的奖项是：");
                    foreach (var r in result.Rows)
                    {
                        var gradeTag = isGrade
                            ? (string.IsNullOrEmpty(r.Grade) || LocalQueryExecutor.ParseGrade(r.Grade) == Core.Models.AwardGrade.Unknown ? "" : "（" + Core.Models.AwardModel.GradeLabel(LocalQueryExecutor.ParseGrade(r.Grade)) + "）")
                            : (string.IsNullOrEmpty(r.Scope) || LocalQueryExecutor.ParseScope(r.Scope) == Core.Models.AwardScope.Unknown ? "" : "（" + Core.Models.AwardModel.ScopeLabel(LocalQueryExecutor.ParseScope(r.Scope)) + "）");
                        sb.AppendLine("- " + r.Title + gradeTag + (string.IsNullOrEmpty(r.Date) ? "" : "（" + r.Date + "）"));
                        resp.Sources.Add(new ArchiveQuerySource { RecordId = r.RecordId, Note = r.Title });
                    }
                }
                foreach (var n in result.Notes) sb.AppendLine(n);
                break;

            case "group_count":
                if (result.GroupCounts.Count == 0)
                {
                    sb.AppendLine("档案中没有可统计的记录。");
                }
                else
                {
                    // The first GroupCounts entry is treated as the largest group, so the executor
                    // must supply the counts ordered largest first. The unit word is "学校" for
                    // school grouping and "年" otherwise.
                    var first = result.GroupCounts.First();
                    var gl = result.GroupKey == "school" ? "学校" : "年";
                    sb.AppendLine($"你获奖最多的是 {first.Key}{gl}，共 {first.Value} 项：");
                    // Rows are re-bucketed with GroupKeyOf so that only members of the winning
                    // group are listed. For example, with year grouping a row dated "2021-05-20"
                    // falls under key "2021".
                    foreach (var r in result.Rows.Where(r => GroupKeyOf(r, result.GroupKey) == first.Key).ToList())
                    {
                        sb.AppendLine("- " + r.Title + (string.IsNullOrEmpty(r.Date) ? "" : "（" + r.Date + "）"));
                        resp.Sources.Add(new ArchiveQuerySource { RecordId = r.RecordId, Note = r.Title });
                    }
                    // Each runner-up group gets one line with its count, without its rows.
                    foreach (var kv in result.GroupCounts.Skip(1))
                        sb.AppendLine($"（{kv.Key}也有 {kv.Value} 项）");
                }
                break;

            case "latest":
            case "earliest":
                if (result.Rows.Count == 0)
                {
                    sb.AppendLine("档案中没有相关记录。");
                }
                else
                {
                    var when = result.Intent == "latest" ? "最晚" : "最早";
                    // Rows are taken to be the extreme records already. One row gives a single
                    // sentence; several rows are reported as a tie at the same time.
                    if (result.Rows.Count == 1)
                    {
                        var r1 = result.Rows[0];
                        sb.AppendLine($"你{when}拿到的奖是“{r1.Title}”（{r1.Date}）。");
                        resp.Sources.Add(new ArchiveQuerySource { RecordId = r1.RecordId, Note = r1.Title });
                    }
                    else
                    {
                        sb.AppendLine($"你{when}拿到的奖有 {result.Rows.Count} 项（同一时间）：");
                        foreach (var r in result.Rows)
                        {
                            sb.AppendLine($"- {r.Title}（{r.Date}）");
                            resp.Sources.Add(new ArchiveQuerySource { RecordId = r.RecordId, Note = r.Title });
                        }
                    }
                }
                break;

            default:
                // The break leaves the switch but still falls through to the catalog step below.
                // An empty result can therefore still list catalog candidates.
                if (result.Rows.Count == 0)
                {
                    sb.AppendLine("档案中没有这方面的记录，我无法回答。你可以把相关资料放进档案目录，整理后我就能回答。");
                    break;
                }
                // The special chemistry answer applies only when a row's title or attribute values
                // mention 化学 and the question does too. Otherwise the generic list below is used.
                var hitAward = result.Rows.FirstOrDefault(r => (r.Title + " " + string.Join(" ", r.Attributes.Values)).Contains("化学"));

                if (hitAward != null && q.Contains("化学"))
                {
                    // The attribute date is preferred over the row's Date column.
                    var d = hitAward.Attributes.GetValueOrDefault("date") ?? hitAward.Date;
                    var lvl = hitAward.Attributes.GetValueOrDefault("award_level");
                    var grade = hitAward.Attributes.GetValueOrDefault("award_grade");
                    var issuer = hitAward.Attributes.GetValueOrDefault("issuer");
                    var scope = hitAward.Attributes.GetValueOrDefault("award_scope");
                    // Time, level and issuer sub-questions are answered independently, so one
                    // question can produce several lines.
                    if (q.Contains("时间") || q.Contains("什么时候") || q.Contains("日期"))
                        sb.AppendLine($"你的化学竞赛获奖时间是 {d}。");
                    if (q.Contains("几等") || q.Contains("什么奖") || q.Contains("什么级别") || q.Contains("等级") || q.Contains("级别"))
                    {
                        // A parsed grade label is preferred over the raw award_level. The scope
                        // label is appended only when it parses to a known level.
                        var g = grade != null && LocalQueryExecutor.ParseGrade(grade) != Core.Models.AwardGrade.Unknown ? Core.Models.AwardModel.GradeLabel(LocalQueryExecutor.ParseGrade(grade)) : null;
                        var s = scope != null && LocalQueryExecutor.ParseScope(scope) != Core.Models.AwardScope.Unknown ? Core.Models.AwardModel.ScopeLabel(LocalQueryExecutor.ParseScope(scope)) : null;
                        sb.AppendLine("奖项是“" + hitAward.Title + "”" + (g != null ? "，" + g : (lvl != null ? "，" + lvl : "")) + (s != null ? "，层级为" + s : "") + "。");
                    }
                    if (q.Contains("颁发") || q.Contains("谁"))
                        sb.AppendLine($"颁发机构为{issuer ?? "（档案中未记录）"}。");
                    // sb is still empty here only if none of the sub-question words appeared; then
                    // a one-line overview is written instead.
                    if (sb.Length == 0)
                        sb.AppendLine($"你的化学竞赛：{hitAward.Title}，获奖时间 {d}，颁发机构 {issuer ?? "未知"}。");
                    resp.Sources.Add(new ArchiveQuerySource { RecordId = hitAward.RecordId, Note = hitAward.Title });
                    AppendConflicts(sb, resp, hitAward);
                }
                else
                {
                    // At most eight rows are listed and cited. Conflict warnings cover only those
                    // listed rows.
                    var rows = result.Rows.Take(8).ToList();
                    sb.AppendLine("根据你的档案，找到以下相关记录：");
                    foreach (var r in rows)
                    {
                        sb.AppendLine("- " + r.Title + (r.Date != null ? "（" + r.Date + "）" : ""));
                        resp.Sources.Add(new ArchiveQuerySource { RecordId = r.RecordId, Note = r.Title });
                    }
                    foreach (var r in rows.Where(r => r.Conflicts.Count > 0))
                    {
                        sb.AppendLine("注意：这条经历的以下字段存在两个版本，请到「待处理」确认：");
                        foreach (var (field, v) in r.Conflicts) sb.AppendLine($"  {field}：{v}");
                        foreach (var (field, _) in r.Conflicts)
                            resp.Conflicts.Add(new ArchiveQueryConflict { RecordId = r.RecordId, Field = field });
                    }
                }
                break;
        }

        // 查询结果附带补充候选（个人 / 职场档案与资料内容）时，一并列出。
        if (result.Catalog != null)
            AppendCatalog(sb, resp, result);

        resp.Answer = sb.ToString().TrimEnd();
        return resp;
    }

    /// <summary>
    /// Nothing is written when all four catalog lists are empty. Otherwise a blank line separates
    /// the catalog from the main answer. Excerpts are capped at four, while rows, files and
    /// relation notes are listed in full.
    /// </summary>
    private static void AppendCatalog(System.Text.StringBuilder sb, QueryComposeResponse resp, QueryResult result)
    {
        var cat = result.Catalog!;
        if (cat.Rows.Count == 0 && cat.Files.Count == 0 && cat.Excerpts.Count == 0 && cat.RelationNotes.Count == 0)
            return;
        sb.AppendLine();
        sb.AppendLine("另外，我把这个问题也当作文档与经历类问题，把两个档案（个人 / 职场）和资料文件都复查了一遍：");
        if (cat.Rows.Count > 0)
        {
            sb.AppendLine("还可能相关（未确认）的档案记录：");
            foreach (var r in cat.Rows)
            {
                // A "work" domain is labelled as the workplace archive. Any other non-empty domain
                // is labelled as the personal archive, and an empty domain gets no label.
                var domainLabel = string.IsNullOrEmpty(r.Domain) ? "" : "（来源：" + (r.Domain == "work" ? "职场档案" : "个人档案") + "）";
                var rel = string.IsNullOrEmpty(r.RelationNote) ? "" : "；" + r.RelationNote;
                sb.AppendLine("- " + r.Title + domainLabel + rel + (string.IsNullOrEmpty(r.Date) ? "" : "（" + r.Date + "）"));
                resp.Sources.Add(new ArchiveQuerySource { RecordId = r.RecordId, Note = r.Title });
            }
        }
        if (cat.Files.Count > 0)
        {
            sb.AppendLine(cat.Files.Count == 1 ? "还找到一份可能相关的资料：" : "还找到以下可能相关的资料：");
            foreach (var f in cat.Files)
            {
                var domainLabel = string.IsNullOrEmpty(f.Domain) ? "" : "（来源：" + (f.Domain == "work" ? "职场档案" : "个人档案") + "）";
                // Files flagged MissingSource are still cited, but marked as having been moved out
                // of the archive directory.
                var missing = f.MissingSource ? "（来源文件已移出档案目录）" : "";
                var rel = string.IsNullOrEmpty(f.RelationNote) ? "" : "；" + f.RelationNote;
                sb.AppendLine($"- {f.FileName}{domainLabel}{missing}{rel}");
                resp.Sources.Add(new ArchiveQuerySource { File = f.RelativePath, Note = f.FileName });
            }
        }
        if (cat.Excerpts.Count > 0)
        {
            foreach (var e in cat.Excerpts.Take(4))
            {
                sb.AppendLine($"资料内容：{e}");
            }
        }
        if (cat.RelationNotes.Count > 0)
        {
            foreach (var n in cat.RelationNotes)
            {
                sb.AppendLine(n);
            }
        }
        sb.AppendLine("以上补充候选只代表“可能相关”，如需确认可以打开资料查看。");
    }

    /// <summary>
    /// Unlike the catalog, the fallback always writes its header and closing caveat, even when all
    /// its lists are empty. It shows no relation notes, and excerpts are capped at four.
    /// </summary>
    private static void AppendFallback(System.Text.StringBuilder sb, QueryComposeResponse resp, QueryResult result)
    {
        var fallback = result.Fallback!;
        sb.AppendLine("没有找到完全匹配的记录。");
        if (fallback.Rows.Count > 0)
        {
            sb.AppendLine("不过，档案中找到以下可能相关的记录（不能确认就是你要找的内容）：");
            foreach (var r in fallback.Rows)
            {
                var domainLabel = string.IsNullOrEmpty(r.Domain) ? "" : "（来源：" + (r.Domain == "work" ? "职场档案" : "个人档案") + "）";
                sb.AppendLine("- " + r.Title + domainLabel + (string.IsNullOrEmpty(r.Date) ? "" : "（" + r.Date + "）"));
                resp.Sources.Add(new ArchiveQuerySource { RecordId = r.RecordId, Note = r.Title });
            }
        }
        if (fallback.Files.Count > 0)
        {
            sb.AppendLine(fallback.Files.Count == 1 ? "还找到一份可能相关的资料：" : "还找到以下可能相关的资料：");
            foreach (var f in fallback.Files)
            {
                var domainLabel = string.IsNullOrEmpty(f.Domain) ? "" : "（来源：" + (f.Domain == "work" ? "职场档案" : "个人档案") + "）";
                var missing = f.MissingSource ? "（来源文件已移出档案目录）" : "";
                sb.AppendLine($"- {f.FileName}{domainLabel}{missing}");
                resp.Sources.Add(new ArchiveQuerySource { File = f.RelativePath, Note = f.FileName });
            }
        }
        if (fallback.Excerpts.Count > 0)
        {
            foreach (var e in fallback.Excerpts.Take(4))
                sb.AppendLine($"资料内容：{e}");
        }
        sb.AppendLine("这些只是放宽条件后的候选，可能不完全符合你的问题；如需确认可以打开资料查看。");
    }

    /// <summary>
    /// Returns the display label when the scope parses to a known level. Otherwise it returns the
    /// raw text, or "未知" for null.
    /// </summary>
    private static string AwardScopeLabel(string scope)
    {
        var s = LocalQueryExecutor.ParseScope(scope);
        return s != Core.Models.AwardScope.Unknown ? Core.Models.AwardModel.ScopeLabel(s) : (scope ?? "未知");
    }

    /// <summary>
    /// The year key is the first four characters of Date. A null date or one shorter than four
    /// characters maps to "", as do missing school or stage attributes.
    /// </summary>
    private static string GroupKeyOf(ResultRow row, string key)
    {
        return key switch
        {
            "school" => row.Attributes.GetValueOrDefault("school") ?? "",
            "stage" => row.Attributes.GetValueOrDefault("stage") ?? "",
            "scope" => row.Scope ?? "",
            _ => (row.Date is { Length: >= 4 } d) ? d[..4] : "",
        };
    }

    /// <summary>
    /// Every conflicting field is printed with its value and then registered as a structured
    /// conflict on the response. The two loops walk the same dictionary, so text and structure list
    /// the same fields.
    /// </summary>
    private static void AppendConflicts(System.Text.StringBuilder sb, QueryComposeResponse resp, ResultRow r)
    {
        if (r.Conflicts.Count == 0) return;
        sb.AppendLine("注意：这条经历的以下字段目前有两个版本：");
        foreach (var (field, _) in r.Conflicts)
        {
            var f2 = field; var v = r.Conflicts[field];
            sb.AppendLine($"  {f2}：{v}");
        }
        sb.AppendLine("请先到「待处理」确认。");
        foreach (var (field, _) in r.Conflicts)
            resp.Conflicts.Add(new ArchiveQueryConflict { RecordId = r.RecordId, Field = field });
    }

    /// <summary>
    /// Labels come from AllFields when any are given, otherwise from UnresolvedFields. Each label
    /// tries a fixed order of parsers: choice lists, the transfer yes/no answer, the mailbox, and
    /// finally a generic "text after label" lookup. The first parser that yields a value wins.
    /// </summary>
    public Task<SupplementResponse> SupplementAsync(SupplementRequest request, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var resp = new SupplementResponse();
        var text = request.UserText ?? "";
        var fields = request.AllFields.Count > 0 ? request.AllFields : request.UnresolvedFields;
        foreach (var label in fields)
        {
            string? value = null;
            if (label.Contains("部门") || label.Contains("志愿") || label.Contains("选择"))
                value = MockChoiceParse(text);
            if (value == null && label.Contains("调剂"))
            {
                // The lookbehind stops "不接受调剂" from matching the positive phrase, so that text
                // falls to the negative pattern and yields "否". "我接受调剂" yields "是".
                if (System.Text.RegularExpressions.Regex.IsMatch(text, "(?<!不)(接受调剂|愿意调剂|可以调剂|服从调剂)")) value = "是";
                else if (System.Text.RegularExpressions.Regex.IsMatch(text, "不接受|不愿意|拒绝|不可以调剂|不服从调剂")) value = "否";
            }
            if (value == null && (label.Contains("邮箱") || label.Contains("邮件")))
            {
                // The mailbox is found only when it follows 邮箱, optionally with 是, a colon or 为 in
                // between.
                var mEmail = System.Text.RegularExpressions.Regex.Match(text, "邮箱[是:：为]?\\s*([A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\\.[A-Za-z]{2,})");
                if (mEmail.Success) value = mEmail.Groups[1].Value;
            }
            if (value == null)
            {
                // The label is searched for literally first. If that fails, the second item of
                // AppConfig's mapping is tried, or the label again when the label is unmapped.
                var mapped = AppConfig.TryMapLabel(label);
                value = ExtractValueAfter(label, text);
                if (string.IsNullOrEmpty(value))
                {
                    var alt = mapped?.Item2 ?? label;
                    value = ExtractValueAfter(alt, text);
                }
            }
            // Any label that produced null or empty text is reported as still missing. Every found
            // value gets the same fixed confidence.
            if (string.IsNullOrEmpty(value)) resp.StillMissing.Add(label);
            else resp.Mappings.Add(new SupplementFieldMapping { Label = label, Value = value, Confidence = 0.95 });
        }
        return Task.FromResult(resp);
    }

    /// <summary>
    /// Collects each "第N志愿X" phrase, where N is a Chinese or Arabic ordinal and X is two to six
    /// Chinese characters. Duplicates are dropped and the rest joined with "；". For example,
    /// "第一志愿组织部，第二志愿宣传部" gives "第一志愿组织部；第二志愿宣传部".
    /// </summary>
    private static string? MockChoiceParse(string text)
    {
        // 形如：第一志愿组织部，第二志愿宣传部，第三志愿青年志愿者指导与服务部
        var results = new List<string>();
        var m = System.Text.RegularExpressions.Regex.Matches(text, "第([一二三四五六1-9])\\s*志愿([\\u4e00-\\u9fa5]{2,6})");
        foreach (System.Text.RegularExpressions.Match mm in m)
        {
            var num = mm.Groups[1].Value;
            var name = mm.Groups[2].Value;
            var token = "第" + num + "志愿" + name;
            if (!results.Contains(token)) results.Add(token);
        }
        return results.Count > 0 ? string.Join("；", results) : null;
    }

    /// <summary>
    /// Finds the first ordinal occurrence of the label, skips leading 是, 为, colons, 的 and spaces,
    /// and cuts at the next separator. For example, label "身高" in "身高是175，体重60" gives "175". Values
    /// longer than 60 characters are rejected.
    /// </summary>
    private static string? ExtractValueAfter(string label, string text)
    {
        AppConfig.Normalize(label);
        var idx = text.IndexOf(label, StringComparison.Ordinal);
        if (idx < 0) return null;
        var rest = text[(idx + label.Length)..].TrimStart('是', '为', '：', ':', '的', ' ');
        if (rest.Length == 0) return null;
        var stop = rest.IndexOfAny(new[] { '，', ',', '。', '.', '；', ';', '、', ' ', '，' });
        var val = (stop > 0 ? rest[..stop] : rest).Trim();
        return val.Length is > 0 and <= 60 ? val : null;
    }

    /// <summary>
    /// Builds question groups from unresolved fields by keyword. A field can land in more than one
    /// group. The final catch-all group matches every field, so whenever anything is unresolved
    /// there is at least one group. The summary count is the total unresolved number, not a sum
    /// over groups.
    /// </summary>
    public Task<FormQuestionsResponse> FormQuestionsAsync(FormQuestionsRequest request, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var resp = new FormQuestionsResponse();
        var groups = new List<QuestionGroup>();
        void Add(string title, Func<string, bool> match, string[] qs)
        {
            var fields = request.UnresolvedFields.Where(match).ToList();
            if (fields.Count == 0) return;
            groups.Add(new QuestionGroup { Title = title, Fields = fields, Questions = qs.ToList() });
        }
        var basicKeys = new[] { "血型", "身高", "体重", "健康", "婚姻" };
        Add("当前个人情况", f => basicKeys.Any(f.Contains),
            new[] { "你的血型、身高、体重是多少？", "目前健康状况如何？" });
        var contactKeys = new[] { "电话", "手机", "地址", "邮箱", "联系" };
        Add("家庭/联系信息", f => contactKeys.Any(f.Contains),
            new[] { "目前的联系方式与住址是什么？" });
        var subjectiveKeys = new[] { "动机", "认识", "表现", "努力方向", "自我评价", "简介", "优缺点", "申请理由" };
        Add("本次申请内容", f => subjectiveKeys.Any(f.Contains),
            new[] { "你为什么希望申请？最希望突出哪几段经历？", "你认为自己目前最大的不足是什么？" });
        // 兜底：所有未解决字段再汇总为一个“其他需要补充的信息”自由输入组
        Add("其他需要补充的信息", _ => true,
            new[] { "请一次性告诉我其余信息，我会自动填写到对应位置。" });
        resp.Groups = groups;
        resp.SummaryText = groups.Count > 0
            ? $"还需要你补充 {request.UnresolvedFields.Count} 项信息，分为 {groups.Count} 类，请一次告诉我："
            : "所有信息已齐全。";
        return Task.FromResult(resp);
    }

    public Task<SpeechToTextResponse> SpeechToTextAsync(SpeechToTextRequest request, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Returns the same fixed transcript whatever audio is sent. Its choice, transfer and
        // mailbox phrases are the forms SupplementAsync parses.
        return Task.FromResult(new SpeechToTextResponse { Text = "我第一志愿组织部，第二志愿宣传部，我接受调剂，邮箱是 mock@example.com。" });
    }

    /// <summary>
    /// Answers directly from raw record summaries without a query plan. The stages run in order,
    /// each able to return early: identity lookup, file lookup, rule-based record selection, a
    /// plain keyword fallback, de-duplication by RecordId, and finally choosing the chemistry,
    /// latest, busiest-year or generic answer.
    /// </summary>
    public Task<ArchiveQueryResponse> ArchiveQueryAsync(ArchiveQueryRequest request, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var q = (request.Query ?? "").Trim();
        var resp = new ArchiveQueryResponse();

        // 身份事实（含已确认档案锁定的身份信息）——Mock 版
        var identityHit = request.Identity.FirstOrDefault(i => q.Contains(AppConfig.IdentityLabel(i.Key)) || q.Contains(i.Value));
        // An identity entry matches when the question names its label or contains its value. It is
        // answered only when the question also contains "哪"; otherwise the question continues to
        // the file and record stages.
        if (identityHit != null && q.Contains("哪"))
        {
            resp.Answer = $"根据你的个人档案（已确认）：{AppConfig.IdentityLabel(identityHit.Key)}是{identityHit.Value}。";
            return Task.FromResult(resp);
        }

        // 文件定位（Mock 版：按文件名关键词检索）
        if (q.Contains("哪里") || q.Contains("哪个文件") || q.Contains("在哪") || q.Contains("找"))
        {
            // 仅去掉常见疑问词，保留实际关键词（如“化学竞赛”中的“竞赛”），
            // 避免把“化学竞赛获奖证书”错误地压成“获奖证书”去匹配文件名。
            var kw = q.Replace("我的", "").Replace("在哪里", "").Replace("哪里", "").Replace("在", "").Replace("找一下", "").Replace("找", "").Replace("帮我", "").Replace("请", "").Trim();
            // 去掉句尾标点（全角/半角问号等）
            kw = kw.TrimEnd('？', '?', '！', '!', '。', '，', ',', '.', '；', ';', '：', ':');
            // Here a bare "找" is enough to trigger the file search. If no file name or summary
            // contains the stripped keyword, the question falls through to the record search
            // instead of returning a not-found reply.
            var file = request.Files.FirstOrDefault(f => kw.Length > 0 && (f.FileName.Contains(kw) || (f.Summary?.Contains(kw) ?? false)));
            if (file != null)
            {
                resp.Answer = $"找到相关文件：{file.FileName}（{file.RelativePath}）。";
                resp.Sources.Add(new ArchiveQuerySource { File = file.RelativePath, Note = file.FileName });
                return Task.FromResult(resp);
            }
        }

        // 经历类查询：关键词匹配标题/属性
        var hits = new List<RecordSummaryItem>();
        // Record types are matched either by a Chinese substring or by the exact English code, so
        // both naming styles are accepted.
        var awards = request.Records.Where(r => r.Type.Contains("获奖") || r.Type == "award").ToList();
        var edus = request.Records.Where(r => r.Type.Contains("教育") || r.Type == "education").ToList();

        // 解析阶段关键词：小学 / 初中 / 高中 / 大学 / 本科 / 研究生
        string? stage = null;
        // Only the first stage word in array order is used. Unlike BuildPlan, "预科" is not
        // recognised here.
        foreach (var s in new[] { "高中", "初中", "小学", "大学", "本科", "硕士", "研究生" })
        {
            if (q.Contains(s)) { stage = s; break; }
        }

        // 若问题涉及阶段，工作集只保留该阶段的教育经历 + 落在该阶段日期范围内的奖项
        var stageEdu = stage != null
            ? edus.FirstOrDefault(r => (r.Title ?? "").Contains(stage) || (r.Attributes.GetValueOrDefault("stage") ?? "").Contains(stage)
                                       || (stage == "高中" && (r.Attributes.GetValueOrDefault("school") ?? "").Contains("海南中学")))
            : null;
        // The stage window comes from the chosen education record's Date and EndDate. A missing
        // record or an unparseable date leaves that bound null. For 高中, a record also qualifies
        // when its school attribute contains one hard-coded school name.
        var stageSchool = stageEdu?.Attributes.GetValueOrDefault("school") ?? "";
        DateTime? windowStart = stageEdu != null && DateTime.TryParse(stageEdu.Date, out var ss) ? ss : null;
        DateTime? windowEnd = stageEdu != null && DateTime.TryParse(stageEdu.EndDate, out var se) ? se : null;

        if (q.Contains("化学"))
        {
            // A chemistry question takes every record of any type whose title or attributes
            // mention 化学. Stage and award-type filters are ignored here.
            hits = request.Records.Where(r => (r.Title + " " + string.Join(" ", r.Attributes.Values)).Contains("化学")).ToList();
        }
        else if (q.Contains("奖") || q.Contains("荣誉") || q.Contains("竞赛"))
        {
            // 若问题涉及阶段且找不到该阶段的教育经历，直接空集；否则按阶段窗口 + 学校过滤奖项
            if (stage != null && stageEdu == null)
            {
                // If a stage is named but has no matching education record, the hits are emptied
                // on purpose. The question then falls through to the keyword fallback below.
                hits = new List<RecordSummaryItem>();
            }
            else if (stage != null)
            {
                // When both the award and the stage record have a school, the result is a two-way
                // substring match on school and dates are ignored. Otherwise a parsed date must
                // fall inside the window; without a window start, every dated award passes.
                // Undated or unparseable awards always pass. For example, with a window from
                // 2016-09-01 to 2019-06-30, an award without a school dated 2018-05-20 is kept and
                // one dated 2020-01-01 is dropped.
                hits = awards.Where(a =>
                {
                    var school = a.Attributes.GetValueOrDefault("school") ?? "";
                    if (stageSchool.Length > 0 && school.Length > 0)
                        return school.Contains(stageSchool) || stageSchool.Contains(school);
                    var d = a.Attributes.GetValueOrDefault("date") ?? a.Date;
                    if (d != null && DateTime.TryParse(d, out var dd))
                    {
                        if (windowStart.HasValue && dd >= windowStart && (windowEnd.HasValue ? dd <= windowEnd : true))
                            return true;
                        return !windowStart.HasValue;
                    }
                    return true;
                }).ToList();
            }
            else
            {
                hits = awards.ToList();
            }
        }
        else if (q.Contains("大学") || q.Contains("学校") || q.Contains("专业"))
        {
            // Education-only questions return every education record, without stage filtering.
            hits = edus.ToList();
        }
        if (hits.Count == 0)
        {
            // 简单关键词匹配（仅在未命中上述规则时）
            var qq = q.TrimEnd('？', '?', '！', '!', '。', '，', ',', '.', '的', '是', '吗', '呢', '我', '你');
            if (qq.Length >= 4)
                hits = request.Records.Where(r => r.Title.Contains(qq) || qq.Contains(r.Title)
                    || r.Attributes.Values.Any(v => v.Contains(qq))).ToList();
        }
        // 去重（按 RecordId）
        hits = hits.DistinctBy(r => r.RecordId).ToList();

        if (hits.Count > 0)
        {
            // 识别问题意图
            var hitAward = hits.FirstOrDefault(r => (r.Title + string.Join(" ", r.Attributes.Values)).Contains("化学"));
            // Here the title and attribute values are joined without a separator before the 化学
            // check. Only the raw award_level is reported, without grade or scope parsing.
            if (hitAward != null && q.Contains("化学"))
            {
                var d = hitAward.Attributes.GetValueOrDefault("date") ?? hitAward.Date;
                var lvl = hitAward.Attributes.GetValueOrDefault("award_level");
                var issuer = hitAward.Attributes.GetValueOrDefault("issuer");
                var sb = new System.Text.StringBuilder();
                if (q.Contains("时间") || q.Contains("什么时候") || q.Contains("日期")) sb.Append($"你的化学竞赛获奖时间是 {d}。\n");
                if (q.Contains("几等") || q.Contains("什么奖")) sb.Append($"奖项是“{hitAward.Title}”{(lvl != null ? "，" + lvl : "")}。\n");
                if (q.Contains("颁发") || q.Contains("谁")) sb.Append($"颁发机构为{issuer ?? "（档案中未记录）"}。\n");
                if (sb.Length == 0) sb.Append($"你的化学竞赛：{hitAward.Title}，获奖时间 {d}，颁发机构 {issuer ?? "未知"}。\n");
                resp.Answer = sb.ToString().TrimEnd();
                resp.Sources.Add(new ArchiveQuerySource { RecordId = hitAward.RecordId, Note = hitAward.Title });
                AppendConflicts(resp, hitAward);
                return Task.FromResult(resp);
            }
            // 时间相关：最晚 / 最多 年度
            if (q.Contains("最晚") || q.Contains("最近"))
            {
                // Only records with a Date or a date attribute compete. Unparseable dates sort as
                // DateTime.MinValue, so they lose, and ties go to the lowest RecordId. If no hit
                // is dated, the question falls through to the year and default answers.
                var dated = hits.Where(r => r.Date != null || r.Attributes.ContainsKey("date")).ToList();
                if (dated.Count > 0)
                {
                    var latest = dated.OrderByDescending(r => ParseDate(r.Attributes.GetValueOrDefault("date") ?? r.Date)).ThenBy(r => r.RecordId).First();
                    resp.Answer = $"你{stage ?? ""}最晚拿到的奖是“{latest.Title}”（{latest.Attributes.GetValueOrDefault("date") ?? latest.Date}）。";
                    resp.Sources.Add(new ArchiveQuerySource { RecordId = latest.RecordId, Note = latest.Title });
                    AppendConflicts(resp, latest);
                    return Task.FromResult(resp);
                }
            }
            if (q.Contains("哪一年") || q.Contains("最多"))
            {
                // Only hits with a date attribute are grouped, keyed by its first four characters.
                // OrderByDescending is stable, so among equally large years the one met first in
                // the hits wins.
                var byYear = hits.Where(r => r.Attributes.TryGetValue("date", out var d) && d != null)
                    .GroupBy(r => (r.Attributes.GetValueOrDefault("date") ?? "")[..4])
                    .OrderByDescending(g => g.Count()).FirstOrDefault();
                if (byYear != null)
                {
                    resp.Answer = $"你获奖最多的是 {byYear.Key} 年，共 {byYear.Count()} 项：" + string.Join("；", byYear.Select(r => r.Title));
                    foreach (var r in byYear) resp.Sources.Add(new ArchiveQuerySource { RecordId = r.RecordId, Note = r.Title });
                    return Task.FromResult(resp);
                }
            }
            // 默认回答
            resp.Answer = "根据你的档案，找到以下相关记录：\n" + string.Join("\n", hits.Take(8).Select(r => "- " + r.Title + (r.Date != null ? "（" + r.Date + "）" : "")));
            // Only the first eight hits are cited. Conflict warnings, however, cover every hit,
            // and a null RecordId is recorded as 0.
            foreach (var r in hits.Take(8)) resp.Sources.Add(new ArchiveQuerySource { RecordId = r.RecordId, Note = r.Title });
            foreach (var r in hits.Where(r => r.Conflicts.Count > 0))
            {
                resp.Answer += "\n注意：这条经历的以下字段存在两个版本，请到「待处理」确认：";
                foreach (var (field, v) in r.Conflicts) resp.Answer += $"\n  {field}：{v}";
                foreach (var (field, _) in r.Conflicts) resp.Conflicts.Add(new ArchiveQueryConflict { RecordId = r.RecordId.GetValueOrDefault(), Field = field });
            }
            return Task.FromResult(resp);
        }
        // Reached only when neither the rule-based selection nor the keyword fallback found
        // anything.
        resp.Answer = "档案中没有这方面的记录，我无法回答。你可以把相关资料放进档案目录，整理后我就能回答。";
        return Task.FromResult(resp);
    }

    private static DateTime ParseDate(string? s)
    {
        // Null or unparseable text becomes DateTime.MinValue, so such records sort last in
        // descending date order. Parsing follows the current culture.
        return DateTime.TryParse(s, out var d) ? d : DateTime.MinValue;
    }

    /// <summary>
    /// Same conflict wording as the Compose overload, but appended to the finished Answer string. A
    /// null RecordId becomes 0.
    /// </summary>
    private static void AppendConflicts(ArchiveQueryResponse resp, RecordSummaryItem r)
    {
        if (r.Conflicts.Count == 0) return;
        resp.Answer += "\n注意：这条经历的以下字段目前有两个版本：";
        foreach (var (field, _) in r.Conflicts)
        {
            var f = field; var v = r.Conflicts[field];
            resp.Answer += $"\n  {f}：{v}";
        }
        resp.Answer += "\n请先到「待处理」确认。";
        foreach (var (field, _) in r.Conflicts)
            resp.Conflicts.Add(new ArchiveQueryConflict { RecordId = r.RecordId.GetValueOrDefault(), Field = field });
    }

    public Task<FormUnderstandingResponse> FormUnderstandingAsync(FormUnderstandingRequest request, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Scans every sheet for short label cells and pairs each with an empty, visible,
        // non-formula cell to its right, or failing that below it. Each pair becomes one set_value
        // plan entry. The value comes from an AI draft for subjective labels, the identity map for
        // mapped labels, the latest record for award labels, and the user otherwise.
        var resp = new FormUnderstandingResponse { StructureNote = "Mock 模式：按标签-空白格规则生成填写计划。" };

        // 事实索引
        var idmap = request.Identity.ToDictionary(i => i.Key, i => i.Value);
        var records = request.Records;

        foreach (var sheet in request.Sheets)
        {
            // Addresses are upper-cased so neighbour lookups ignore case. ToDictionary requires
            // unique addresses per sheet and throws on duplicates.
            var cellMap = sheet.Cells.ToDictionary(c => c.Addr.ToUpperInvariant(), c => c);
            foreach (var cell in sheet.Cells)
            {
                var text = cell.Text?.Trim() ?? "";
                // Only non-empty texts of at most 14 characters count as label candidates. Formula
                // and header-styled cells are never labels.
                if (text.Length == 0 || text.Length > 14) continue;
                if (cell.IsFormula || cell.Style == "header") continue;
                // 是否标签
                var candidateLabel = text.TrimEnd('：', ':').Trim();
                // After trailing colons are removed, a label must be 2 to 12 characters long. For
                // example, "姓名：" becomes "姓名".
                if (candidateLabel.Length < 2 || candidateLabel.Length > 12) continue;
                var mapped = AppConfig.TryMapLabel(candidateLabel);
                var isSubj = AppConfig.IsSubjectiveLabel(candidateLabel);
                // Labels that AppConfig neither maps nor marks as subjective are skipped, so
                // random short text in the sheet produces no entries.
                if (mapped == null && !isSubj) continue;

                var col = ColOf(cell.Addr);
                var row = RowOf(cell.Addr);
                // 标签右侧的可写格
                string? target = null;
                // Column and row come from FormPlanValidator. For a label at B3, C3 is tried first
                // and B4 second.
                var rightAddr = $"{ColName(col + 1)}{row}";
                if (cellMap.TryGetValue(rightAddr.ToUpperInvariant(), out var rightCell)
                    && string.IsNullOrEmpty(rightCell.Text) && !rightCell.IsFormula
                    && !rightCell.HiddenRow && !rightCell.HiddenCol)
                    target = rightAddr;
                if (target == null)
                {
                    var belowAddr = $"{ColName(col)}{row + 1}";
                    if (cellMap.TryGetValue(belowAddr.ToUpperInvariant(), out var belowCell)
                        && string.IsNullOrEmpty(belowCell.Text) && !belowCell.IsFormula
                        && !belowCell.HiddenRow && !belowCell.HiddenCol)
                        target = belowAddr;
                }
                // A label with no writable neighbour is dropped entirely and appears in neither
                // Fields nor Missing.
                if (target == null) continue;

                var fp = new FormPlanField
                {
                    FieldName = candidateLabel,
                    Sheet = sheet.Name,
                    Target = target,
                    Action = "set_value",
                    Confidence = 0.9,
                };

                // A subjective label never receives a value here. It is flagged for input or
                // drafting and listed in Subjective.
                if (isSubj)
                {
                    fp.SourceType = "ai_draft";
                    fp.NeedsUserInput = true;
                    fp.Suggestion = "可输入真实内容，或点击 AI 起草生成初稿";
                    resp.Subjective.Add(candidateLabel);
                }
                else
                {
                    // 取档案
                    if (mapped != null && idmap.TryGetValue(mapped.Value.Item2, out var v) && !string.IsNullOrEmpty(v))
                    {
                        // A non-empty identity value fills the cell directly and raises the
                        // confidence from 0.9 to 0.98.
                        fp.SourceType = "canonical_profile"; fp.Value = v; fp.Confidence = 0.98;
                    }
                    else if (mapped != null && mapped.Value.Item1 == "award" && records.Count > 0)
                    {
                        // The record with the greatest Date string is chosen across all request
                        // records, with dates compared as strings. Its title becomes both the
                        // value and the single list entry, and a null RecordId becomes 0.
                        var latest = records.OrderByDescending(r => r.Date).FirstOrDefault();
                        if (latest != null)
                        {
                            fp.SourceType = "list_from_archive";
                            fp.SourceIds.Add(latest.RecordId.GetValueOrDefault());
                            fp.Values.Add(latest.Title); fp.Value = latest.Title;
                        }
                    }
                    else
                    {
                        // This branch also catches award labels when the request has no records,
                        // so they end up in Missing.
                        fp.SourceType = "user_input"; fp.NeedsUserInput = true;
                        fp.Suggestion = "请直接输入"; resp.Missing.Add(candidateLabel);
                    }
                }
                resp.Fields.Add(fp);
            }
        }
        return Task.FromResult(resp);
    }

    /// <summary>
    /// These helpers delegate cell-address arithmetic to FormPlanValidator so that addresses are
    /// built the same way the plan is later checked.
    /// </summary>
    private static int ColOf(string addr) => Lanvetec.Infrastructure.Forms.FormPlanValidator.ColOf(addr);
    private static int RowOf(string addr) => Lanvetec.Infrastructure.Forms.FormPlanValidator.RowOf(addr);
    private static string ColName(int col) => Lanvetec.Infrastructure.Forms.FormPlanValidator.ColName(col);

    public Task<AnalyzeDocumentResponse> AnalyzeImageAsync(AnalyzeImageRequest request, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Mock 模式不分析图片内容，仅返回基础占位结果。
        return Task.FromResult(new AnalyzeDocumentResponse
        {
            DocumentType = "image",
            Summary = $"图片（{request.FileName}）：Mock 模式不分析图片内容。",
            Uncertainties = new List<string> { "Mock 模式未调用视觉模型，请切换到「本机真实 Qwen」后重新分析。" }
        });
    }

    public Task<Core.Services.ImageIntelligenceResponse> AnalyzeImageIntelligenceAsync(AnalyzeImageRequest request, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Mock：按文件名猜测内容类型
        var fname = (request.FileName ?? "").ToLowerInvariant();
        var resp = new Core.Services.ImageIntelligenceResponse { ContentType = "other_image", PrimarySubject = "（mock）", Confidence = 0.9, SearchKeywords = new() };
        if (fname.Contains("社保") || fname.Contains("shebao") || fname.Contains("card_social"))
        {
            resp.ContentType = "social_security_card";
            resp.IsSocialSecurityCard = true;
            resp.IsOtherCard = true;
            resp.ContainsPerson = true;
            resp.PersonCount = 1;
            resp.PrimarySubject = "一张社会保障卡（卡片主体，卡面含持卡人小头像）";
            // Cards and screenshots are marked ineligible for the photo library, while ID photos
            // and portrait photos are marked eligible.
            resp.PhotoLibraryEligibility = false;
            resp.ContainsReadableText = true;
            resp.ImportantTextSummary = "卡号/社会保障号码/持卡人姓名";
            resp.SearchKeywords = new() { "社保卡", "社会保障卡" };
            resp.PossiblePersonalInformation = new() { "姓名", "社会保障号码" };
        }
        else if (fname.Contains("身份证") || fname.Contains("idcard"))
        {
            resp.ContentType = "id_card";
            resp.IsIdCard = true;
            resp.IsOtherCard = true;
            resp.ContainsPerson = true;
            resp.PersonCount = 1;
            resp.PrimarySubject = "一张居民身份证（卡片主体，卡面含证件照）";
            resp.PhotoLibraryEligibility = false;
            resp.SearchKeywords = new() { "身份证" };
        }
        else if (fname.Contains("银行卡") || fname.Contains("bank"))
        {
            resp.ContentType = "bank_card"; resp.IsBankCard = true; resp.IsOtherCard = true; resp.PhotoLibraryEligibility = false;
            resp.PrimarySubject = "一张银行卡（卡片主体）";
            resp.SearchKeywords = new() { "银行卡" };
        }
        else if (fname.Contains("截图") || fname.Contains("screenshot"))
        {
            resp.ContentType = "screenshot"; resp.IsScreenshot = true; resp.PhotoLibraryEligibility = false;
            resp.PrimarySubject = "一张截图";
            resp.SearchKeywords = new() { "截图" };
        }
        else if (fname.Contains("证件照") || fname.Contains("头像") || fname.Contains("一寸") || fname.Contains("二寸") || fname.Contains("免冠"))
        {
            resp.ContentType = "id_photo"; resp.IsPortraitPhoto = true; resp.IsIdPhoto = true; resp.ContainsPerson = true; resp.PersonCount = 1;
            resp.PrimarySubject = "一张单人证件照（人像）";
            resp.PhotoLibraryEligibility = true;
            resp.SearchKeywords = new() { "证件照", "人像" };
        }
        else if (fname.Contains("照片") || fname.Contains("photo") || fname.Contains("img") || fname.Contains("人像"))
        {
            resp.ContentType = "portrait_photo"; resp.IsPortraitPhoto = true; resp.ContainsPerson = true; resp.PersonCount = 1;
            resp.PrimarySubject = "一张单人人物照片";
            resp.PhotoLibraryEligibility = true;
            resp.SearchKeywords = new() { "人物照片" };
        }
        return Task.FromResult(resp);
    }

    public Task<Core.Services.PolishResponse> PolishAsync(Core.Services.PolishRequest request, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var t = (request.UserText ?? "").Trim();
        // Trailing commas are stripped first, then trailing full stops, and one "。" is added.
        // "我很认真，" and "我很认真。。" both become "我很认真。". Empty input stays empty.
        t = Regex.Replace(t, "[，,]+$", "");
        t = Regex.Replace(t, "[。.]+$", "");
        if (t.Length > 0) t += "。";
        return Task.FromResult(new Core.Services.PolishResponse { Text = t });
    }

    public Task<VisualDocumentParseResponse> VisualDocumentParsingAsync(VisualDocumentParseRequest request, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Mock：返回固定的示例表单区域（固定页面坐标）
        var pw = request.ImageWidth > 0 ? request.ImageWidth : 1600;
        var ph = request.ImageHeight > 0 ? request.ImageHeight : 2200;
        var resp = new VisualDocumentParseResponse { PageWidth = pw, PageHeight = ph, Title = "学生信息采集表（Mock）", Sections = new List<string> { "基本信息", "教育经历" } };
        resp.Regions.AddRange(new[]
        {
            new VisualParsedRegion { RegionId = "V1", Label = "姓名", FieldType = "TEXT", Section = "基本信息", InputBox = new() { 600, 300, 400, 60 }, Confidence = 0.95 },
            new VisualParsedRegion { RegionId = "V2", Label = "性别", FieldType = "ENUM", Options = new() { "男", "女" }, Section = "基本信息", InputBox = new() { 600, 420, 400, 60 }, Confidence = 0.95 },
            new VisualParsedRegion { RegionId = "V3", Label = "婚姻状况", FieldType = "ENUM", Options = new() { "未婚", "已婚" }, Section = "基本信息", InputBox = new() { 600, 540, 400, 60 }, Confidence = 0.9 },
            new VisualParsedRegion { RegionId = "V4", Label = "孤残", FieldType = "BOOLEAN", Options = new() { "是", "否" }, Section = "基本信息", InputBox = new() { 600, 660, 300, 60 }, Confidence = 0.9 },
            new VisualParsedRegion { RegionId = "V5", Label = "政治面貌", FieldType = "ENUM", Options = new() { "中共党员", "共青团员", "群众" }, Section = "基本信息", InputBox = new() { 600, 780, 400, 60 }, Confidence = 0.9 },
            new VisualParsedRegion { RegionId = "V6", Label = "毕业学校", FieldType = "TEXT", Section = "教育经历", InputBox = new() { 600, 1000, 500, 60 }, Confidence = 0.9 },
            new VisualParsedRegion { RegionId = "V7", Label = "个人简介", FieldType = "MULTILINE_TEXT", Section = "教育经历", InputBox = new() { 300, 1300, 1100, 400 }, Confidence = 0.85 },
            new VisualParsedRegion { RegionId = "V8", Label = "联系电话", FieldType = "TEXT", Section = "基本信息", InputBox = new() { 600, 1900, 500, 60 }, Confidence = 0.9 },
        });
        return Task.FromResult(resp);
    }

    public Task<ScannedSemanticResponse> ScannedSemanticAsync(ScannedSemanticRequest request, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Mock：不做语义解析，仅返回说明
        return Task.FromResult(new ScannedSemanticResponse { StructureNote = "Mock：使用本地语义目录" });
    }

    public Task<Core.Services.ConnectionTestResult> TestConnectionAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Always reports success with zero latency and zero cost, whatever the network state.
        return Task.FromResult(new Core.Services.ConnectionTestResult { Ok = true, Model = "mock", LatencyMs = 0, EstimatedCostCny = 0 });
    }

    /// <summary>
    /// Used only by SemanticQueryAsync's second stage. "证书" sits under both award and certificate,
    /// so a question containing it matches facts of either category.
    /// </summary>
    private static readonly Dictionary<string, string[]> CategoryKeywordsMap = new()
    {
        ["award"] = new[] { "奖", "荣誉", "竞赛", "证书" },
        ["education"] = new[] { "学校", "专业", "学号", "成绩", "绩点", "学历", "毕业", "入学", "学位", "教育", "gpa" },
        ["basic_info"] = new[] { "姓名", "性别", "出生", "身份证", "电话", "手机", "邮箱", "地址", "民族", "政治面貌", "籍贯", "户籍" },
        ["student_role"] = new[] { "职务", "部长", "学生会", "任职", "干部" },
        ["internship"] = new[] { "实习", "工作单位" },
        ["project"] = new[] { "项目" },
        ["publication"] = new[] { "论文", "专利", "发表" },
        ["certificate"] = new[] { "证书", "资格", "六级", "四级", "普通话" },
    };

    /// <summary>
    /// An unknown category gets an empty keyword list, so its facts can match only in the first,
    /// substring stage.
    /// </summary>
    private static string[] CategoryKeywords(string category) => CategoryKeywordsMap.TryGetValue(category, out var k) ? k : Array.Empty<string>();

    /// <summary>
    /// Rejects captures that are really the next form label: text AppConfig recognises as a label,
    /// or text ending in a label-like suffix. For example, "学校：入学时间" captures "入学时间", which ends in
    /// "时间", so no school is reported.
    /// </summary>
    private static string? MatchValue(Regex regex, string text)
    {
        var m = regex.Match(text);
        if (!m.Success) return null;
        var v = m.Groups[1].Value.Trim();
        if (v.Length == 0) return null;
        if (AppConfig.TryMapLabel(v) != null) return null;
        if (new[] { "情况", "时间", "日期", "名称", "号码", "简介", "理由", "评价", "经历", "职务", "编号", "奖项" }.Any(v.EndsWith)) return null;
        return v;
    }

    private static string? MatchFull(Regex regex, string text)
    {
        var m = regex.Match(text);
        // Returns the whole match, trimmed, not a capture group.
        return m.Success ? m.Groups[0].Value.Trim() : null;
    }

    private static (string? start, string? end) ParsePeriod(string period)
    {
        var m = PeriodRegex().Match(period);
        // Months are not zero-padded: "2019年9月至2022年6月" gives ("2019-9", "2022-6"). Text that does
        // not match returns itself as the start with no end.
        return m.Success ? (m.Groups[1].Value + "-" + m.Groups[2].Value, m.Groups[3].Value + "-" + m.Groups[4].Value) : (period, null);
    }

    /// <summary>
    /// Null passes through, so awards without a date keep a null StartDate and no date attribute.
    /// </summary>
    private static string? NormalizeDateLike(string? d) => d == null ? null : Services.RecordEngine.NormalizeDate(d);

    private static string MakeSummary(string text, string? docType)
    {
        // Whitespace runs collapse to single spaces and the result is capped at 120 characters
        // plus an ellipsis. Empty text gets a document-type-specific sentence instead.
        var collapsed = Regex.Replace(text ?? "", "\\s+", " ").Trim();
        if (collapsed.Length == 0)
            return docType == "award_certificate" ? "获奖证书（扫描件）" : "文档（无文字内容）";
        return collapsed.Length <= 120 ? collapsed : collapsed[..120] + "…";
    }

    private static string Snippet(string s)
    {
        // Evidence snippets use the same collapsing as the summary, capped at 100 characters.
        var collapsed = Regex.Replace(s, "\\s+", " ").Trim();
        return collapsed.Length <= 100 ? collapsed : collapsed[..100] + "…";
    }

    /// <summary>
    /// Produces up to three records: an organization record, a work record and a project record.
    /// The company name found once is reused as the work record's company and the project's
    /// organization. The work regexes require a colon after the label, unlike most student regexes.
    /// </summary>
    private static void AddWorkRecords(AnalyzeDocumentResponse resp, string text)
    {
        // 公司资料
        var companyName = MatchWorkValue(CompanyNameRegex(), text);
        var creditCode = MatchWorkValue(CreditCodeRegex(), text);
        var regAddr = MatchWorkValue(RegisteredAddressRegex(), text);
        var officeAddr = MatchWorkValue(OfficeAddressRegex(), text);
        var legalRep = MatchWorkValue(LegalRepRegex(), text);
        var companyPhone = MatchWorkValue(CompanyPhoneRegex(), text);
        var companyEmail = MatchWorkValue(CompanyEmailRegex(), text);
        var bizScope = MatchWorkValue(BusinessScopeRegex(), text);
        // Any single company field is enough for an organization record. Only an organization
        // record changes DocumentType.
        if (companyName != null || creditCode != null || regAddr != null || officeAddr != null
            || legalRep != null || companyPhone != null || companyEmail != null || bizScope != null)
        {
            var attrs = new Dictionary<string, string>();
            if (companyName != null) attrs["company_name"] = companyName;
            if (creditCode != null) attrs["credit_code"] = creditCode;
            if (regAddr != null) attrs["registered_address"] = regAddr;
            if (officeAddr != null) attrs["office_address"] = officeAddr;
            if (legalRep != null) attrs["legal_representative"] = legalRep;
            if (companyPhone != null) attrs["company_phone"] = companyPhone;
            if (companyEmail != null) attrs["company_email"] = companyEmail;
            if (bizScope != null) attrs["business_scope"] = bizScope;
            resp.DocumentType = "organization";
            resp.Records.Add(new RecordCandidate
            {
                RecordType = "organization",
                Title = (companyName ?? "公司资料") + "（公司资料）",
                SubjectIsUser = false,
                Confidence = 0.95,
                Attributes = attrs,
                Evidence = { new EvidenceRef { Page = 1, Text = Snippet(text) } }
            });
        }
        // 个人职场
        var position = MatchWorkValue(PositionRegex(), text);
        var department = MatchWorkValue(DepartmentRegex(), text);
        // The title prefers the position and falls back to the department; with neither, no work
        // record is added.
        if (position != null || department != null)
        {
            var attrs = new Dictionary<string, string>();
            if (position != null) attrs["position"] = position;
            if (department != null) attrs["department"] = department;
            if (companyName != null) attrs["company"] = companyName;
            resp.Records.Add(new RecordCandidate
            {
                RecordType = "work",
                Title = "职场信息" + (position != null ? "：" + position : (department != null ? "：" + department : "")),
                SubjectIsUser = true,
                Confidence = 0.9,
                Attributes = attrs,
                Evidence = { new EvidenceRef { Page = 1, Text = Snippet(text) } }
            });
        }
        // 项目
        var projectName = MatchWorkValue(ProjectNameRegex(), text);
        // The project record needs a project name. Its role is an optional attribute taken from
        // the first 项目角色, 角色 or 职责 line.
        if (projectName != null)
        {
            var attrs = new Dictionary<string, string> { ["name"] = projectName };
            var projRole = MatchWorkValue(ProjectRoleRegex(), text);
            if (projRole != null) attrs["role"] = projRole;
            if (companyName != null) attrs["organization"] = companyName;
            resp.Records.Add(new RecordCandidate
            {
                RecordType = "project",
                Title = projectName,
                SubjectIsUser = true,
                Confidence = 0.85,
                Attributes = attrs,
                Evidence = { new EvidenceRef { Page = 1, Text = Snippet(text) } }
            });
        }
    }

    private static string? MatchWorkValue(Regex regex, string text)
    {
        var m = regex.Match(text);
        if (!m.Success) return null;
        // Trailing sentence punctuation is stripped. For example, "项目名称：客户管理系统。" yields "客户管理系统".
        var v = m.Groups[1].Value.Trim().TrimEnd('。', '.', '，', ',', '；', ';');
        return v.Length > 0 ? v : null;
    }

    /// <summary>
    /// The colon is optional in this and the other student regexes, and the name is limited to two
    /// to four Chinese characters.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("姓名\\s*[:：]?\\s*([\\u4e00-\\u9fa5]{2,4})")]
    private static partial System.Text.RegularExpressions.Regex NameRegex();

    [System.Text.RegularExpressions.GeneratedRegex("学号\\s*[:：]?\\s*([A-Za-z0-9\\-]{4,20})")]
    private static partial System.Text.RegularExpressions.Regex StudentIdRegex();

    [System.Text.RegularExpressions.GeneratedRegex("(?:学校|院校)\\s*[:：]?\\s*([\\u4e00-\\u9fa5A-Za-z0-9（）()·]{4,40})")]
    private static partial System.Text.RegularExpressions.Regex SchoolRegex();

    [System.Text.RegularExpressions.GeneratedRegex("专业\\s*[:：]?\\s*([\\u4e00-\\u9fa5A-Za-z0-9（）()·]{2,30})")]
    private static partial System.Text.RegularExpressions.Regex MajorRegex();

    /// <summary>
    /// A lazy prefix of up to 40 allowed characters leads up to the first award keyword, and the
    /// keyword stays inside group 1. Matching starts at the leftmost position from which such a run
    /// reaches a keyword, so "证书：全国中学生化学竞赛一等奖" captures "全国中学生化学竞赛一等奖".
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("([\\u4e00-\\u9fa5A-Za-z0-9（）()·]{0,40}?(?:一等奖|二等奖|三等奖|特等奖|优秀奖|金奖|银奖|铜奖|荣誉证书|奖学金|优秀学生干部|优秀团员|优秀志愿者|三好学生))")]
    private static partial System.Text.RegularExpressions.Regex AwardRegex();

    [System.Text.RegularExpressions.GeneratedRegex("(?:一等奖|二等奖|三等奖|特等奖|优秀奖|金奖|银奖|铜奖)")]
    private static partial System.Text.RegularExpressions.Regex AwardLevelRegex();

    [System.Text.RegularExpressions.GeneratedRegex("(?:绩点|GPA)\\s*[:：]?\\s*([0-9]+(?:\\.[0-9]+)?)")]
    private static partial System.Text.RegularExpressions.Regex GpaRegex();

    /// <summary>
    /// Both ends need a year and a month. Chinese, ASCII and full-width dashes, tildes, 至 and 到 are
    /// accepted as separators.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"(\d{4})年(\d{1,2})月(?:至|到|—|~|-|－)(\d{4})年(\d{1,2})月")]
    private static partial System.Text.RegularExpressions.Regex PeriodRegex();

    [System.Text.RegularExpressions.GeneratedRegex(@"(\d{4})年(\d{1,2})月(\d{1,2})日")]
    private static partial System.Text.RegularExpressions.Regex DateRegex();

    [System.Text.RegularExpressions.GeneratedRegex("(?:指导教师|指导老师|导师)\\s*[:：]?\\s*([\\u4e00-\\u9fa5]{2,4})")]
    private static partial System.Text.RegularExpressions.Regex InstructorRegex();

    [System.Text.RegularExpressions.GeneratedRegex("(?:颁发机构|颁发单位|主办单位|主办)\\s*[:：]?\\s*([\\u4e00-\\u9fa5A-Za-z0-9（）()·]{4,60})")]
    private static partial System.Text.RegularExpressions.Regex IssuerRegex();

    /// <summary>
    /// The lazy body stops at the first role suffix. For example, "担任学生会宣传部部长" stops at the first
    /// "部长" it can reach, which here is the one at the end.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("(?:职务|担任)\\s*[:：]?\\s*([\\u4e00-\\u9fa5A-Za-z0-9（）()·]{2,30}?(?:部长|委员|主席|书记|班长|干部|代表|干事))")]
    private static partial System.Text.RegularExpressions.Regex RoleRegex();

    /// <summary>
    /// The value runs until a line break or colon, so a following "label：value" on the same line is
    /// cut off at its colon.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"(?:公司名称|企业名称|单位名称|工作单位)\s*[:：]\s*([^\n\r：:]{2,40})")]
    private static partial System.Text.RegularExpressions.Regex CompanyNameRegex();

    [System.Text.RegularExpressions.GeneratedRegex(@"(?:统一社会信用代码|社会信用代码|信用代码)\s*[:：]\s*([A-Za-z0-9]{15,25})")]
    private static partial System.Text.RegularExpressions.Regex CreditCodeRegex();

    [System.Text.RegularExpressions.GeneratedRegex(@"注册地址\s*[:：]\s*([^\n\r：:]{4,80})")]
    private static partial System.Text.RegularExpressions.Regex RegisteredAddressRegex();

    [System.Text.RegularExpressions.GeneratedRegex(@"办公地址\s*[:：]\s*([^\n\r：:]{4,80})")]
    private static partial System.Text.RegularExpressions.Regex OfficeAddressRegex();

    [System.Text.RegularExpressions.GeneratedRegex(@"(?:法定代表人|法人代表|法人)\s*[:：]\s*([\u4e00-\u9fa5]{2,6})")]
    private static partial System.Text.RegularExpressions.Regex LegalRepRegex();

    [System.Text.RegularExpressions.GeneratedRegex(@"(?:公司电话|企业电话|办公电话|单位电话)\s*[:：]\s*([0-9\-—–+()（） ]{6,25})")]
    private static partial System.Text.RegularExpressions.Regex CompanyPhoneRegex();

    [System.Text.RegularExpressions.GeneratedRegex(@"(?:公司邮箱|企业邮箱|单位邮箱)\s*[:：]\s*([A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+)")]
    private static partial System.Text.RegularExpressions.Regex CompanyEmailRegex();

    [System.Text.RegularExpressions.GeneratedRegex(@"(?:业务范围|经营范围)\s*[:：]\s*([^\n\r：:]{2,120})")]
    private static partial System.Text.RegularExpressions.Regex BusinessScopeRegex();

    [System.Text.RegularExpressions.GeneratedRegex(@"(?:职位|岗位)\s*[:：]\s*([\u4e00-\u9fa5A-Za-z0-9（）()·]{2,20})")]
    private static partial System.Text.RegularExpressions.Regex PositionRegex();

    [System.Text.RegularExpressions.GeneratedRegex(@"(?:所属部门|所在部门|部门)\s*[:：]\s*([\u4e00-\u9fa5A-Za-z0-9（）()·]{2,20})")]
    private static partial System.Text.RegularExpressions.Regex DepartmentRegex();

    [System.Text.RegularExpressions.GeneratedRegex(@"项目名称\s*[:：]\s*([^\n\r：:]{2,40})")]
    private static partial System.Text.RegularExpressions.Regex ProjectNameRegex();

    [System.Text.RegularExpressions.GeneratedRegex(@"(?:项目角色|角色|职责)\s*[:：]\s*([^\n\r：:]{2,60})")]
    private static partial System.Text.RegularExpressions.Regex ProjectRoleRegex();

    /// <summary>
    /// Any of these words counts as the document containing people; nothing here detects faces.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("(人像|照片|头像|证件照|本人|同学|学生)")]
    private static partial System.Text.RegularExpressions.Regex ContainsPeoplePattern();

    private static string DetectDocumentKind(string text)
    {
        // The first matching check decides the kind. An award certificate that mentions 身份证 is
        // therefore classified as id_card.
        if (text.Contains("社保卡") || text.Contains("社会保障")) return "social_security_card";
        if (text.Contains("身份证")) return "id_card";
        if (text.Contains("银行卡")) return "bank_card";
        if (text.Contains("录取通知书")) return "admission_letter";
        if (Regex.IsMatch(text, "(一等奖|二等奖|三等奖|获奖|荣誉证书)")) return "award_certificate";
        if (Regex.IsMatch(text, "(成绩单|绩点|GPA)")) return "transcript";
        if (Regex.IsMatch(text, "(报名表|登记表|申请表)")) return "form";
        return "other";
    }

    private static List<string> ExtractKeywords(string text)
    {
        // Each pattern adds its keyword once. "个人资料" is added only when nothing matched, and the
        // final Distinct keeps the list free of repeats.
        var list = new List<string>();
        foreach (var (pattern, kw) in new (string pattern, string kw)[]
        {
            ("社保卡|社会保障", "社保卡"),
            ("身份证", "身份证"),
            ("银行卡", "银行卡"),
            ("录取通知书", "录取通知书"),
            ("获奖|荣誉证书", "获奖证书"),
            ("成绩单", "成绩单"),
            ("学生证", "学生证"),
            ("毕业证", "毕业证"),
            ("竞赛", "竞赛"),
            ("志愿", "志愿")
        })
        {
            if (Regex.IsMatch(text, pattern)) list.Add(kw);
        }
        if (list.Count == 0) list.Add("个人资料");
        return list.Distinct().ToList();
    }

    private static List<string> ExtractEntities(string text)
    {
        var list = new List<string>();
        // The lazy capture ends at the first institution suffix, so "某某大学附属中学" yields "某某大学" and
        // then "附属中学" as a separate match. At most three school names and three issuers are kept,
        // and duplicates across both groups are removed.
        var schoolMatches = Regex.Matches(text, @"([\u4e00-\u9fa5A-Za-z0-9（）()·]{2,30}?(?:大学|中学|小学|学院))")
            .Cast<Match>().Select(m => m.Groups[1].Value).Distinct();
        list.AddRange(schoolMatches.Take(3));
        var issuerMatches = Regex.Matches(text, @"(?:颁发机构|主办单位|主办)\s*[:：]?\s*([\u4e00-\u9fa5A-Za-z0-9（）()·]{4,40})")
            .Cast<Match>().Select(m => m.Groups[1].Value).Distinct();
        list.AddRange(issuerMatches.Take(3));
        return list.Distinct().ToList();
    }

    private static List<string> ExtractPossibleUserInformation(string text)
    {
        // Lists which field names appear in the text, not their values. Each table label is
        // distinct, so no label can repeat.
        var candidates = new List<string>();
        foreach (var (pattern, label) in new (string pattern, string label)[]
        {
            ("姓名", "姓名"),
            ("性别", "性别"),
            ("出生", "出生日期"),
            ("身份证号|证件号码", "证件号"),
            ("学号|考生号", "学号"),
            ("班级", "班级"),
            ("学校", "学校"),
            ("专业", "专业"),
            ("联系电话|手机", "电话"),
            ("邮箱|电子邮箱", "邮箱"),
            ("民族", "民族"),
            ("籍贯", "籍贯")
        })
        {
            if (Regex.IsMatch(text, pattern)) candidates.Add(label);
        }
        return candidates;
    }
}
