/*
 * Plain data classes carry the requests and responses for model calls: drafts, semantic and
 * archive queries, sheet snapshots, form filling plans, scanned-document fields, question groups
 * and speech transcription. Strings and lists start with non-null defaults, so a partly filled
 * object is still usable. The only logic is TolerantFormPlanFieldConverter, which is attached to
 * FormPlanField by attribute. It walks the JSON object token by token and matches property names
 * without regard to case. It coerces numbers, booleans, strings and lone values into the declared
 * property types instead of failing the whole payload. The converter only reads; writing a
 * FormPlanField throws.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lanvetec.Core.AI;

public sealed class DraftRequest
{
    public string FieldName { get; set; } = "";
    public string? UserNotes { get; set; }
    public List<FactSummary> Facts { get; set; } = new();
    public string? ContextText { get; set; }
    public int? MaxLengthHint { get; set; }
    public string? StyleInstruction { get; set; }
    /// <summary>
    /// Operation starts as "draft" when the caller sets nothing; no property here checks any other
    /// value, which is carried as given.
    /// </summary>
    public string Operation { get; set; } = "draft";
}

public sealed class DraftResponse
{
    public string? Text { get; set; }
}

public sealed class SourceRef
{
    public string? FileName { get; set; }
    public string? RelativePath { get; set; }
    public string? Note { get; set; }
}

public sealed class SemanticQueryRequest
{
    public string Query { get; set; } = "";
    public List<FactSummary> Facts { get; set; } = new();
    public List<FileSummary> Files { get; set; } = new();
}

public sealed class SemanticQueryResponse
{
    public string? Answer { get; set; }
    public List<SourceRef> Sources { get; set; } = new();
}

public sealed class IdentitySummaryItem
{
    public string Key { get; set; } = "";
    public string Value { get; set; } = "";
}

public sealed class ArchiveQueryRequest
{
    public string Query { get; set; } = "";
    public List<IdentitySummaryItem> Identity { get; set; } = new();
    public List<RecordSummaryItem> Records { get; set; } = new();
    public List<FileSummary> Files { get; set; } = new();
}

public sealed class ArchiveQueryResponse
{
    public string? Answer { get; set; }
    public List<ArchiveQuerySource> Sources { get; set; } = new();
    public List<ArchiveQueryConflict> Conflicts { get; set; } = new();
}

public sealed class ArchiveQuerySource
{
    public long? RecordId { get; set; }
    public string? File { get; set; }
    public string? Note { get; set; }
}

public sealed class ArchiveQueryConflict
{
    public long RecordId { get; set; }
    public string Field { get; set; } = "";
}

/// <summary>坐标系版 GridCell（Sheet 快照）。</summary>
public sealed class SnapshotCell
{
    public string Addr { get; set; } = "";
    public string? Text { get; set; }
    public string? Merged { get; set; }
    public bool IsFormula { get; set; }
    public string? NumberFormat { get; set; }
    public string? Style { get; set; }
    public bool HiddenRow { get; set; }
    public bool HiddenCol { get; set; }
    public bool MultiLine { get; set; }
}

public sealed class SheetSnapshot
{
    public string Name { get; set; } = "";
    public bool Hidden { get; set; }
    public string UsedRange { get; set; } = "";
    public List<SnapshotCell> Cells { get; set; } = new();
}

/// <summary>填槽字段的宽容反序列化：实测中 AI 常把 SourceType/Confidence/NeedsUserInput 等非字符串值写成 number/布尔，若走字符串强类型 STJ 整包返回 null。</summary>
public sealed class TolerantFormPlanFieldConverter : JsonConverter<FormPlanField>
{
    /// <summary>
    /// The serializer answers a JSON null for this reference type with null before Read runs. Any
    /// other token that is not the start of an object yields a FormPlanField holding every default
    /// instead of null.
    /// </summary>
    public override FormPlanField? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var o = new FormPlanField();
        if (reader.TokenType != JsonTokenType.StartObject) return o;
        while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
        {
            if (reader.TokenType != JsonTokenType.PropertyName) continue;
            // Names are lowered before matching, so "SourceIds", "sourceIds" and "SOURCEIDS" all
            // reach the sourceids case, while "source_ids" falls to default and is skipped. A
            // repeated name is applied again, so its last occurrence wins.
            var prop = reader.GetString()?.ToLowerInvariant();
            // This step moves onto the value, so every case below starts with the reader on the
            // value's first token.
            if (!reader.Read()) break;
            switch (prop)
            {
                // CoerceString returns null for null, object and array values, so the ?? fallbacks
                // restore the defaults: "" here, and left_empty, set_value and user further down.
                case "fieldname": o.FieldName = CoerceString(ref reader) ?? ""; break;
                case "sheet": o.Sheet = CoerceString(ref reader); break;
                case "target": o.Target = CoerceString(ref reader) ?? ""; break;
                case "value": o.Value = CoerceString(ref reader); break;
                case "sourcetype": o.SourceType = CoerceString(ref reader) ?? "left_empty"; break;
                case "sourceids": o.SourceIds = ReadLongList(ref reader); break;
                case "confidence": o.Confidence = CoerceDouble(ref reader, 0.5); break;
                case "action": o.Action = CoerceString(ref reader) ?? "set_value"; break;
                case "values": o.Values = ReadStringList(ref reader); break;
                case "needsuserinput": o.NeedsUserInput = CoerceBool(ref reader); break;
                case "suggestion": o.Suggestion = CoerceString(ref reader); break;
                case "owner": o.Owner = CoerceString(ref reader) ?? "user"; break;
                case "sectionid": o.SectionId = CoerceString(ref reader); break;
                case "regionid": o.RegionId = CoerceString(ref reader); break;
                case "fieldkind": o.FieldKind = CoerceString(ref reader); break;
                case "options": o.Options = ReadStringList(ref reader); break;
                // Unknown properties are skipped whole, nested objects and arrays included.
                default: reader.Skip(); break;
            }
            // CoerceDouble and CoerceBool return without consuming an object or array value, so
            // the reader can still sit on its start token here. Skipping it keeps the loop from
            // reading nested properties as this field's own. When a helper has already skipped,
            // the reader sits on the matching end token and this check does nothing.
            if (reader.TokenType is JsonTokenType.StartObject or JsonTokenType.StartArray) reader.Skip();
        }
        return o;
    }

    /// <summary>
    /// The converter is attached to the FormPlanField type itself. So any System.Text.Json
    /// serialization of a FormPlanField, alone or inside a list, ends here with
    /// NotSupportedException.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, FormPlanField value, JsonSerializerOptions options)
        => throw new NotSupportedException("FormPlanField 只读反序列化（AI 响应）");

    /// <summary>
    /// A number keeps its integral form when it fits in a long, so 3 becomes "3" and 0.75 becomes
    /// "0.75", both in the invariant culture. Booleans become "true" or "false". Null, objects and
    /// arrays are skipped and give null.
    /// </summary>
    private static string? CoerceString(ref Utf8JsonReader reader) => reader.TokenType switch
    {
        JsonTokenType.String => reader.GetString(),
        JsonTokenType.Number => reader.TryGetInt64(out var l) ? l.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : reader.GetDouble().ToString(System.Globalization.CultureInfo.InvariantCulture),
        JsonTokenType.True => "true",
        JsonTokenType.False => "false",
        _ => SkipValue(ref reader),
    };

    private static string? SkipValue(ref Utf8JsonReader reader)
    {
        reader.Skip();
        return null;
    }

    /// <summary>
    /// A number token or a numeric string such as "0.8" is accepted. Booleans, null, objects,
    /// arrays and unparsable strings return the fallback, which the caller passes as 0.5. Nothing
    /// here clamps the result to a range.
    /// </summary>
    private static double CoerceDouble(ref Utf8JsonReader reader, double fallback)
    {
        if (reader.TokenType == JsonTokenType.Number && reader.TryGetDouble(out var d)) return d;
        if (reader.TokenType == JsonTokenType.String && double.TryParse(reader.GetString(), out var d2)) return d2;
        return fallback;
    }

    /// <summary>
    /// Any nonzero number is true, so 1 and 0.5 give true and 0 gives false. Strings go through
    /// bool.TryParse first ("True", "false") and then through number parsing ("1"). Everything
    /// else, including null and strings such as "yes", is false.
    /// </summary>
    private static bool CoerceBool(ref Utf8JsonReader reader)
    {
        if (reader.TokenType == JsonTokenType.True) return true;
        if (reader.TokenType == JsonTokenType.False) return false;
        if (reader.TokenType == JsonTokenType.Number && reader.TryGetDouble(out var d)) return d != 0;
        if (reader.TokenType == JsonTokenType.String)
        {
            var s = reader.GetString();
            if (bool.TryParse(s, out var b)) return b;
            if (double.TryParse(s, out var d2)) return d2 != 0;
        }
        return false;
    }

    /// <summary>
    /// For an array, each element that TryReadLong accepts is collected and the rest are dropped
    /// silently, so [4, "x", "7"] gives [4, 7]. Any other non-scalar token yields an empty list.
    /// </summary>
    private static List<long> ReadLongList(ref Utf8JsonReader reader)
    {
        var list = new List<long>();
        if (reader.TokenType == JsonTokenType.StartArray)
        {
            while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
            {
                if (TryReadLong(ref reader, out var v)) list.Add(v);
            }
        }
        else if (TryReadLong(ref reader, out var single))
        {
            // 极少数情况下 sourceIds 被写成单个（字符串/数字），容错接住
            list.Add(single);
        }
        return list;
    }

    /// <summary>
    /// Array elements and a lone scalar both pass through CoerceString, and null, empty or
    /// whitespace-only results are dropped. So ["a", "", 2, true] gives ["a", "2", "true"], and a
    /// lone 5 gives ["5"].
    /// </summary>
    private static List<string> ReadStringList(ref Utf8JsonReader reader)
    {
        var list = new List<string>();
        if (reader.TokenType == JsonTokenType.StartArray)
        {
            while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
            {
                var s = CoerceString(ref reader);
                if (!string.IsNullOrWhiteSpace(s)) list.Add(s);
            }
        }
        else
        {
            var single = CoerceString(ref reader);
            if (!string.IsNullOrWhiteSpace(single)) list.Add(single);
        }
        return list;
    }

    private static bool TryReadLong(ref Utf8JsonReader reader, out long value)
    {
        value = 0;
        switch (reader.TokenType)
        {
            case JsonTokenType.Number:
                if (reader.TryGetInt64(out var l)) { value = l; return true; }
                // Non-whole numbers are cast toward zero, so 2.9 gives 2 and -1.5 gives -1.
                if (reader.TryGetDouble(out var d) && !double.IsNaN(d) && !double.IsInfinity(d)) { value = (long)d; return true; }
                return false;
            case JsonTokenType.String:
                // The whole trimmed string is parsed first, so " 12 " gives 12 and "-5" keeps its
                // sign.
                var s = reader.GetString();
                if (s == null) return false;
                // "2,3" 这类：只取第一个数字（模型偶尔把合并候选写成逗号分隔字符串）
                if (long.TryParse(s.Trim(), out var l2)) { value = l2; return true; }
                // The fallback takes the first run of digits and drops any sign, so "id 17" gives
                // 17 and "x-4" gives 4.
                var m = System.Text.RegularExpressions.Regex.Match(s, @"\d+");
                if (m.Success && long.TryParse(m.Value, out var l3)) { value = l3; return true; }
                return false;
            default:
                // An object or array element is stepped over whole, so its inner tokens are not
                // read as list elements or property names.
                reader.Skip();
                return false;
        }
    }
}

/// <summary>
/// Every payload read into this type goes through the tolerant converter. The initializers below
/// are what a field keeps when the model leaves a property out or sends a value the converter
/// cannot use.
/// </summary>
[JsonConverter(typeof(TolerantFormPlanFieldConverter))]
public sealed class FormPlanField
{
    /// <summary>字段所在的逻辑分区 id（对应 DocumentSection.Id）；模型可回填，用于同名字段跨分区判别。</summary>
    public string? SectionId { get; set; }
    /// <summary>字段所在的当前 region id（优先用于精确定位）。</summary>
    public string? RegionId { get; set; }
    public string FieldName { get; set; } = "";
    public string? Sheet { get; set; }
    public string Target { get; set; } = "";
    /// <summary>InputField | FillableTextBlock | ReadonlyAdviceBlock | ActionAnchor（与 DocumentField.FieldKind 对齐）。</summary>
    public string? FieldKind { get; set; }
    public string? Value { get; set; }
    /// <summary>source_lookup / document_evidence / user_input / adjacent_prompt_lookup / search_profile / left_empty / llm_generate。</summary>
    public string SourceType { get; set; } = "left_empty";
    public List<long> SourceIds { get; set; } = new();
    /// <summary>
    /// This default matches the converter's fallback for an unusable confidence, so later code
    /// cannot tell a missing value from a malformed one.
    /// </summary>
    public double Confidence { get; set; } = 0.5;
    /// <summary>fill_verified / preserve_template / user_choice / generate_text / keep_first / keep_latest / keep_all / evidence_return。</summary>
    public string Action { get; set; } = "set_value";
    public List<string> Values { get; set; } = new();
    public bool NeedsUserInput { get; set; }
    public string? Suggestion { get; set; }
    /// <summary>user / assistant（与 DocumentField.Owner 对齐；模型可回填，让指派更可验证）。</summary>
    public string Owner { get; set; } = "user";
    public List<string> Options { get; set; } = new();
}

public sealed class ScannedSemanticRequest
{
    /// <summary>用户看得见的文件名（含后缀）。</summary>
    public string FileName { get; set; } = "";

    /// <summary>Word 扫描后的分段 JSON（只含必要字段）。</summary>
    public string SectionRepresentation { get; set; } = "";

    /// <summary>用户任务意图文本（可空）。</summary>
    public string TaskIntent { get; set; } = "";
}

public sealed class ScannedSemanticFieldOut
{
    public string SemanticPath { get; set; } = "";
    public string Label { get; set; } = "";
    public string SectionId { get; set; } = "";
    /// <summary>self / assistant / leader …（由模型判，程序不硬编码）。</summary>
    public string Owner { get; set; } = "self";
    /// <summary>text / choice / signature / seal …</summary>
    public string Role { get; set; } = "text";
    /// <summary>text / paragraph / date / number …</summary>
    public string DataType { get; set; } = "text";
    public List<string> Options { get; set; } = new();
    public string GroupPath { get; set; } = "";
    public string GroupColumnKey { get; set; } = "";
    /// <summary>
    /// Confidence defaults to 1.0 here, unlike FormPlanField's 0.5, and Owner to "self" rather than
    /// "user".
    /// </summary>
    public double Confidence { get; set; } = 1.0;
}

public sealed class ScannedSemanticResponse
{
    public List<ScannedSemanticFieldOut> Fields { get; set; } = new();
    public List<ScannedSemanticGroupOut> Groups { get; set; } = new();
    public List<string> UnknownLabels { get; set; } = new();
    /// <summary>相邻片段里「不像真正填入区」的结构文字，Native 工作区默认折叠显示。</summary>
    public string? StructureNote { get; set; }
}

public sealed class VisualDocumentParseResponse
{
    /// <summary>待填表地图节点上的短标题，不是红头里的所有标签。</summary>
    public List<string> Sections { get; set; } = new();
    public double PageWidth { get; set; }
    public double PageHeight { get; set; }
    public List<VisualParsedRegion> Regions { get; set; } = new();
    public string? Title { get; set; }
    public string? Note { get; set; }
}

/// <summary>AI 调用失败（网络 / HTTP / 解析 / 语义）统一异常；消息面向用户，HTTP 状态 + 大小写相关的原始报文不出现在消息里，仅 CLI 识别到了已知错误码（如视觉解析返回的 VISUAL_SEMANTIC_UNAVAILABLE）才透传 <see cref="Code"/> 供 Native 识别。</summary>
public sealed class AiException : Exception
{
    /// <summary>
    /// Code keeps "AI_ERROR" unless the optional constructor argument or the setter supplies
    /// another value. The message passed in becomes Exception.Message unchanged.
    /// </summary>
    public string Code { get; set; } = "AI_ERROR";
    public AiException(string message, string code = "AI_ERROR") : base(message) => Code = code;
}

public sealed class SupplementRequest
{
    public string TaskIntent { get; set; } = "";
    public List<string> UnresolvedFields { get; set; } = new();
    public List<string> AllFields { get; set; } = new();
    public string UserText { get; set; } = "";
    public List<IdentitySummaryItem> Identity { get; set; } = new();
    public List<RecordSummaryItem> Records { get; set; } = new();
}

public sealed class FormQuestionsRequest
{
    public string TaskIntent { get; set; } = "";
    public string FormTitle { get; set; } = "";
    public List<string> UnresolvedFields { get; set; } = new();
    public List<IdentitySummaryItem> Identity { get; set; } = new();
    public List<RecordSummaryItem> Records { get; set; } = new();
}

public sealed class FormQuestionsResponse
{
    public List<QuestionGroup> Groups { get; set; } = new();
    public string SummaryText { get; set; } = "";
}

public sealed class SpeechToTextResponse
{
    public string? Text { get; set; }
}
