/*
 * Static checks run over deserialized model responses. Each check returns a ValidationResult whose
 * Errors collects readable messages and whose IsValid is true only when no message was added.
 * Several checks also repair the response in place: confidences are clamped to 0..1, illegal field
 * types become UNKNOWN, and analyze records lose blank attributes, get over-long values cut and
 * get odd keys rewritten. The query plan contracts, with the defaults a plan keeps when its JSON
 * omits a property, sit here as well.
 */
namespace Lanvetec.Core.AI;

public static class AiResponseValidator
{
    /// <summary>
    /// IsValid starts false, so any path that returns early without setting it reports failure.
    /// </summary>
    public sealed class ValidationResult
    {
        public bool IsValid { get; set; }
        public List<string> Errors { get; } = new();
    }

    public static ValidationResult ValidateAnalyze(AnalyzeDocumentResponse response)
    {
        var result = new ValidationResult();
        if (response is null) { result.Errors.Add("响应为空"); return result; }

        if (response.Records is null)
        {
            result.Errors.Add("records 缺失");
            return result;
        }

        // With more than 50 records the check stops before touching any record, so none of the
        // clamping or attribute cleanup below is applied.
        if (response.Records.Count > 50)
        {
            result.Errors.Add("records 数量异常（>50）");
            return result;
        }

        foreach (var r in response.Records)
        {
            if (string.IsNullOrWhiteSpace(r.RecordType)) result.Errors.Add("存在缺少 record_type 的记录");
            if (string.IsNullOrWhiteSpace(r.Title)) result.Errors.Add("存在缺少 title 的记录");
            // Only titles over 500 characters are reported, quoting their first 20 characters.
            if (r.Title.Length > 500) result.Errors.Add("记录标题过长: " + r.Title[..20] + "…");
            // An out-of-range confidence is repaired rather than reported, so 1.3 becomes 1 and
            // -0.2 becomes 0 without affecting IsValid.
            if (r.Confidence is < 0 or > 1) r.Confidence = Math.Clamp(r.Confidence, 0, 1);
            // Keys are copied to a list first because the loop removes and re-adds dictionary
            // entries, which would break enumeration over the live key collection.
            foreach (var key in r.Attributes.Keys.ToList())
            {
                // A null value counts as empty, and whitespace-only values are removed entirely. A
                // value of 300 or fewer trimmed characters stays in the dictionary untrimmed; only
                // a longer one is replaced by the first 300 characters of its trimmed text.
                var v = r.Attributes[key] ?? "";
                v = v.Trim();
                if (v.Length == 0)
                {
                    r.Attributes.Remove(key);
                    continue;
                }
                if (v.Length > 300) r.Attributes[key] = v[..300];
                // Keys longer than 60 characters or containing whitespace move under their
                // SanitizeKey form. The indexer assignment overwrites any entry that already has
                // that key, so "Start Date" beside "startdate" leaves one entry holding the
                // former's value.
                if (key.Length > 60 || key.Any(char.IsWhiteSpace))
                {
                    var val = r.Attributes[key];
                    r.Attributes.Remove(key);
                    r.Attributes[SanitizeKey(key)] = val;
                }
            }
        }

        result.IsValid = result.Errors.Count == 0;
        return result;
    }

    /// <summary>
    /// Letters, digits, hyphens and underscores are kept and the result is lowercased, so "Start
    /// Date!" gives "startdate". A key with none of those characters becomes "value".
    /// </summary>
    private static string SanitizeKey(string k)
    {
        var clean = new string(k.Where(c => char.IsLetterOrDigit(c) || c is '-' or '_').ToArray());
        return clean.Length > 0 ? clean.ToLowerInvariant() : "value";
    }

    public static ValidationResult ValidateClassify(ClassifyFieldsResponse response)
    {
        var result = new ValidationResult();
        if (response?.Mappings is null)
        {
            result.Errors.Add("mappings 缺失");
            result.IsValid = false;
            return result;
        }

        // Matching is ordinal and case-sensitive, so "exact" or a null type is rewritten to
        // UNKNOWN. It is also reported, which leaves IsValid false even though the mapping is
        // repaired.
        var validTypes = new HashSet<string> { "EXACT", "FUZZY", "VERIFIED_FACT", "SEARCHABLE_FACT", "MISSING_FACT", "DOCUMENT_REQUIRED", "SUBJECTIVE", "UNKNOWN" };
        foreach (var mapping in response.Mappings)
        {
            if (string.IsNullOrWhiteSpace(mapping.FieldName)) result.Errors.Add("存在缺少字段名的映射");
            if (!validTypes.Contains(mapping.FieldType))
            {
                var originalType = mapping.FieldType;
                mapping.FieldType = "UNKNOWN";
                result.Errors.Add($"非法字段类型: {originalType}");
            }
            mapping.Confidence = Math.Clamp(mapping.Confidence, 0, 1);
        }

        result.IsValid = result.Errors.Count == 0;
        return result;
    }

    public static ValidationResult ValidateDraft(DraftResponse response)
    {
        var result = new ValidationResult();
        if (response is null || string.IsNullOrWhiteSpace(response.Text))
        {
            result.Errors.Add("草稿为空");
            result.IsValid = false;
            return result;
        }
        if (response.Text.Length > 5000)
        {
            result.Errors.Add("草稿过长");
            result.IsValid = false;
            return result;
        }
        result.IsValid = true;
        return result;
    }

    public static ValidationResult ValidateSemanticQuery(SemanticQueryResponse response)
    {
        var result = new ValidationResult();
        if (response is null || string.IsNullOrWhiteSpace(response.Answer))
        {
            result.Errors.Add("回答为空");
            result.IsValid = false;
            return result;
        }
        // An over-long answer is reported but not shortened, and the method still reaches the
        // shared IsValid computation.
        if (response.Answer.Length > 4000) result.Errors.Add("回答过长");
        result.IsValid = result.Errors.Count == 0;
        return result;
    }

    public static ValidationResult ValidateArchiveQuery(ArchiveQueryResponse response)
    {
        var result = new ValidationResult();
        if (response is null || string.IsNullOrWhiteSpace(response.Answer))
        {
            result.Errors.Add("回答为空");
            result.IsValid = false;
            return result;
        }
        if (response.Answer.Length > 4000) result.Errors.Add("回答过长");
        // A null Sources list makes this comparison false, so it passes. Conflicts are not
        // examined.
        if (response.Sources?.Count > 30) result.Errors.Add("来源数量异常");
        result.IsValid = result.Errors.Count == 0;
        return result;
    }

    public static ValidationResult ValidateFormUnderstanding(FormUnderstandingResponse response)
    {
        var result = new ValidationResult();
        if (response is null) { result.Errors.Add("响应为空"); result.IsValid = false; return result; }
        if (response.Fields is null) { result.Errors.Add("fields 缺失"); result.IsValid = false; return result; }
        if (response.Fields.Count > 200) { result.Errors.Add("字段数量异常（>200）"); result.IsValid = false; return result; }

        foreach (var field in response.Fields)
        {
            // A field passes when any one of target, region id or field name is non-blank.
            // Confidence is clamped for every field, whether or not it passed.
            if (string.IsNullOrWhiteSpace(field.Target) && string.IsNullOrWhiteSpace(field.RegionId) && string.IsNullOrWhiteSpace(field.FieldName))
                result.Errors.Add("存在无法定位的字段（target/regionId/fieldName 全空）");
            field.Confidence = Math.Clamp(field.Confidence, 0, 1);
        }
        result.IsValid = result.Errors.Count == 0;
        return result;
    }
}

public sealed class QueryPlan
{
    /// <summary>list_filter | aggregate_count | aggregate_max | aggregate_min | aggregate_sum</summary>
    public string Intent { get; set; } = "filter_list";
    public List<string> RecordTypes { get; set; } = new();
    public List<QueryFilter> Filters { get; set; } = new();
    /// <summary>人员编码身份键；用于父子 record_type 下相同编码的合计 / TopN。</summary>
    public string? IdentityKey { get; set; }
    public string? AggregateField { get; set; }
    public string? OrderBy { get; set; }
    public string OrderDirection { get; set; } = "desc";
    /// <summary>
    /// Limit has no initializer, so a plan without a limit carries 0.
    /// </summary>
    public int Limit { get; set; }
    /// <summary>仅 top_n / group 有效；raw_value | identity_key | owner | <attr>。</summary>
    public string? GroupBy { get; set; }
    /// <summary>默认 true（见 CONNECTING）；params JSON 常返回 false/0/"false" 或字符串，拆分赛事等 max 场景需并列全返，由 <see cref="TolerantBoolConverter"/> 容错。</summary>
    [System.Text.Json.Serialization.JsonConverter(typeof(TolerantBoolConverter))]
    public bool ReturnAllTies { get; set; } = true;
    public string? Note { get; set; }
}

public sealed class QueryPlanRequest
{
    public string Query { get; set; } = "";
    /// <summary>当前 Word JSON 的模式摘要（key / type / enumValues / identityKeys / suggestedTasks）。</summary>
    public string Schema { get; set; } = "";
}

public sealed class QueryPlanResponse
{
    public QueryPlan? Plan { get; set; }
    /// <summary>
    /// Plan and RejectReason are both nullable, and nothing here requires either one to be set.
    /// </summary>
    public string? RejectReason { get; set; }
}
