/*
 * Defines the JSON contracts exchanged with the document-analysis and field-classification
 * endpoints, plus a converter that turns loosely typed integer lists into List<long>.
 * AnalyzeDocumentRequest and ClassifyFieldsRequest are the request bodies. AnalyzeDocumentResponse
 * carries RecordCandidate, RelatedEntity and EvidenceRef items, and ClassifyFieldsResponse carries
 * FieldClassification items matched against FactSummary pairs. The models hold no logic beyond
 * default values, so their property names are the wire contract with the server.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lanvetec.Core.AI;

/// <summary>
/// 容错整数数组编码器：服务端（自部署 / SiliconFlow 直连）不同版本序列化出来是
/// <c>"RelatedFileIds":[1,2]</c>、<c>["1","2"]</c>、<c>1</c> 或缺失，客户端统一归一成 List&lt;long&gt;。
/// </summary>
public sealed class TolerantLongListConverter : JsonConverter<List<long>>
{
    /// <summary>
    /// Accepts either an array or a lone scalar and returns a non-null list. Example: [1,"2"," 3
    /// ","x45",true] becomes [1,2,3,45], and the boolean is dropped because TryReadLong rejects it.
    /// </summary>
    public override List<long> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var list = new List<long>();
        if (reader.TokenType == JsonTokenType.StartArray)
        {
            // Reads token by token until the closing bracket. Elements that cannot be turned into
            // a number are skipped, so one bad element does not fail the whole deserialization.
            while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
            {
                if (TryReadLong(ref reader, out var n)) list.Add(n);
            }
            return list;
        }
        // 容忍单值非数组形态（历史字段曾返回过纯数字）。
        if (TryReadLong(ref reader, out var single)) list.Add(single);
        return list;
    }

    /// <summary>
    /// Always writes a JSON array of numbers, so values read in string form like ["1","2"] are
    /// written back as [1,2].
    /// </summary>
    public override void Write(Utf8JsonWriter writer, List<long> value, JsonSerializerOptions options)
    {
        writer.WriteStartArray();
        foreach (var v in value) writer.WriteNumberValue(v);
        writer.WriteEndArray();
    }

    /// <summary>
    /// Returns false instead of throwing for anything it cannot interpret, and every false return
    /// leaves value at 0.
    /// </summary>
    private static bool TryReadLong(ref Utf8JsonReader reader, out long value)
    {
        value = 0;
        switch (reader.TokenType)
        {
            case JsonTokenType.String:
                {
                    var s = reader.GetString();
                    if (s is null) return false;
                    // Numeric text with surrounding whitespace parses directly. Otherwise the
                    // first run of digits is used, so "id-12-34" gives 12. A digit run too long
                    // for long fails TryParse, and that element is dropped.
                    if (long.TryParse(s.Trim(), out value)) return true;
                    // 容忍 "claude-...1234abc" 之类：尝试从字符串里抽取最靠左的数字段。
                    var m = System.Text.RegularExpressions.Regex.Match(s, @"\d+");
                    return m.Success && long.TryParse(m.Value, out value);
                }
            case JsonTokenType.Number:
                // Integral numbers come through TryGetInt64. Fractional numbers fall back to
                // double and are truncated toward zero, so 3.9 becomes 3.
                if (reader.TryGetInt64(out value)) return true;
                if (reader.TryGetDouble(out var d) && !double.IsNaN(d) && !double.IsInfinity(d))
                {
                    value = (long)d;
                    return true;
                }
                return false;
            default:
                return false;
        }
    }
}

/// <summary>证据引用：需保留的图片 / PDF / 文本 / 表格来源。</summary>
public sealed class EvidenceRef
{
    public int? Page { get; set; }
    public string? Sheet { get; set; }
    public string? Cell { get; set; }
    public string? Text { get; set; }
}

/// <summary>
/// 从单份材料识别出的一条准档案候选记录。
/// <para>
/// 端点是 <c>/v1/lanvetec/analyze-document</c> 的核心输出项，用 <c>recordType</c> / <c>attributes</c>
/// 结构化建模（取代 <see cref="LegacyFactCandidate"/>）。新代码无理由回到 Category/Key/Value。
/// </para>
/// </summary>
public sealed class RecordCandidate
{
    /// <summary>纯服务端归类词表：basic/education/award/competition/certificate/student_role/project/research/internship/work/volunteer/social_practice/contact/family/organization/other。</summary>
    public string RecordType { get; set; } = "other";
    public string Title { get; set; } = "";
    public Dictionary<string, string> Attributes { get; set; } = [];
    public string? Summary { get; set; }
    /// <summary>True 表示记录以使用者本人为主体；false 表示以他人为主体。</summary>
    public bool? SubjectIsUser { get; set; }
    public List<EvidenceRef> Evidence { get; set; } = [];
    public string? StartDate { get; set; }
    public string? EndDate { get; set; }
    /// <summary>
    /// Defaults to 0.5 when the server omits the field.
    /// </summary>
    public double Confidence { get; set; } = 0.5;
}

/// <summary>材料中出现的其他主体（指导老师、父亲、公司、学校等）。</summary>
public sealed class RelatedEntity
{
    public string Name { get; set; } = "";
    public string Role { get; set; } = "";
    public string Relation { get; set; } = "";
}

/// <summary>
/// <c>/v1/lanvetec/analyze-document</c> 的整份材料响应。
/// 本 mirror 必须与服务端保持字段同名，否则客户端反序列化失败。
/// </summary>
public sealed class AnalyzeDocumentResponse
{
    public List<RecordCandidate> Records { get; set; } = [];
    public List<RelatedEntity> RelatedEntities { get; set; } = [];
    public List<string> Uncertainties { get; set; } = [];
    public List<string> Conflicts { get; set; } = [];

    /// <summary>新门控字段：未识别 / present / absent（取代旧布尔门控）。</summary>
    public string? DocumentKind { get; set; }
    public bool? ContainsPeople { get; set; }
    /// <summary>
    /// Zero when absent, while ContainsPeople stays null in that case, so an unreported value can
    /// be told apart from an explicit false.
    /// </summary>
    public int PeopleCount { get; set; } = 0;

    // 保留旧字段以兼容：搜索召回用到的 Keywords / Entities / SearchTerms / PossibleUserInformation。
    public string? DocumentType { get; set; }
    public string? Summary { get; set; }
    public List<string> Keywords { get; set; } = [];
    public List<string> Entities { get; set; } = [];
    public List<string> SearchTerms { get; set; } = [];
    public List<string> PossibleUserInformation { get; set; } = [];
}

/// <summary>旧端点的字段候选，仅作搜索召回保留。新代码请用 RecordCandidate。</summary>
public sealed class LegacyFactCandidate
{
    public string Category { get; set; } = "";
    public string Key { get; set; } = "";
    public string Value { get; set; } = "";
    public double Confidence { get; set; } = 0.5;
    public EvidenceRef? Evidence { get; set; }
    public string? StartDate { get; set; }
    public string? EndDate { get; set; }
}

public sealed class AnalyzeDocumentRequest
{
    public string? DocumentTypeHint { get; set; }
    /// <summary>已登记职场身份的精确名称（用于结构化职场文件消歧）。</summary>
    public string? IdentityAnchor { get; set; }
    public string FileName { get; set; } = "";
    public string Text { get; set; } = "";
    /// <summary>
    /// Defaults to 10. FileName and Text default to empty strings rather than null, so the request
    /// body always carries them.
    /// </summary>
    public int MaxRecords { get; set; } = 10;
}

/// <summary>本地基本信息摘要（一个 key→value 对）。与端点 <c>facts</c> 字段直接对接。</summary>
public sealed class FactSummary
{
    public string Category { get; set; } = "";
    public string Key { get; set; } = "";
    public string Value { get; set; } = "";
}

/// <summary>
/// 字段分类结果：每一项对应端点 <c>mappings</c> 数组的一个元素。
/// <para>
/// <c>FieldType</c> 端点约定的枚举是 EXACT / FUZZY / UNKNOWN；
/// <c>MatchedKey</c> / <c>MatchedValue</c> 在 UNKNOWN 时为 null。
/// </para>
/// </summary>
public sealed class FieldClassification
{
    public string FieldName { get; set; } = "";
    /// <summary>
    /// Starts as "UNKNOWN", so a mapping the server leaves untyped counts as unmatched. Confidence
    /// defaults to 0.
    /// </summary>
    public string FieldType { get; set; } = "UNKNOWN";
    public string? MatchedKey { get; set; }
    public string? MatchedValue { get; set; }
    public double Confidence { get; set; }
    public string? Reason { get; set; }
}

/// <summary>
/// 端点 <c>/v1/lanvetec/classify-fields</c> 的请求体（驼峰 JSON）。
/// </summary>
public sealed class ClassifyFieldsRequest
{
    public string? FormName { get; set; }
    public List<string> Fields { get; set; } = [];
    public List<FactSummary> Facts { get; set; } = [];
}

/// <summary>端点 <c>/v1/lanvetec/classify-fields</c> 的响应体。</summary>
public sealed class ClassifyFieldsResponse
{
    public List<FieldClassification> Mappings { get; set; } = [];
}
