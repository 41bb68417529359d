/*
 * Shapes for the local query executor's structured output, plus a tolerant JSON bool converter.
 * QueryResult gathers counts, matched rows, aggregates, group counts, identity and file hits, and
 * optional fallback or catalog supplements. The smaller classes describe single records and files
 * within it. TolerantBoolConverter reads loosely typed JSON booleans and falls back to true
 * whenever a value cannot be read.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lanvetec.Core.AI;

/// <summary>本地查询执行器（LocalQueryExecutor）对一份 QueryPlan 的结构化结果；Compose 只能引用其中的内容。</summary>
public sealed class QueryResult
{
    public string Intent { get; set; } = "";
    /// <summary>参与遍历的已确认记录数。</summary>
    public int TraversedRecords { get; set; }
    public int TotalMatched { get; set; }
    /// <summary>
    /// Nullable, so a count that was never produced stays distinct from a count of zero.
    /// </summary>
    public int? Count { get; set; }
    public bool Exists { get; set; }
    public List<ResultRow> Rows { get; set; } = new();
    public string? AggregateField { get; set; }
    public string? AggregateValue { get; set; }
    public string? AggregateLabel { get; set; }
    public int ExcludedUnknownScopeCount { get; set; }
    public string? GroupKey { get; set; }
    public Dictionary<string, int> GroupCounts { get; set; } = new();
    public Dictionary<string, string> IdentityHits { get; set; } = new();
    /// <summary>身份命中项的来源域（key → personal / health / …）。</summary>
    public Dictionary<string, string> IdentityHitsDomain { get; set; } = new();
    public List<FileSummary> FileHits { get; set; } = new();
    public List<string> Notes { get; set; } = new();
    /// <summary>主条件未命中时的放宽候选；null 表示没有回退。</summary>
    public QueryFallback? Fallback { get; set; }
    /// <summary>开放/复杂查询的目录宽召回补充；null 表示没有补充。</summary>
    public QueryCatalogSupplement? Catalog { get; set; }
}

/// <summary>查询结果中的一条档案记录。</summary>
public sealed class ResultRow
{
    public long RecordId { get; set; }
    /// <summary>来源域；null 视为 personal。</summary>
    public string? Domain { get; set; }
    public string Type { get; set; } = "";
    public string Title { get; set; } = "";
    public string? Date { get; set; }
    public string? EndDate { get; set; }
    public Dictionary<string, string> Attributes { get; set; } = new();
    public string? Scope { get; set; }
    public int ScopeRank { get; set; }
    public string? Grade { get; set; }
    public int GradeRank { get; set; }
    /// <summary>字段 → 冲突描述。</summary>
    public Dictionary<string, string> Conflicts { get; set; } = new();
    public string? RelationNote { get; set; }
}

/// <summary>回退 / 目录补充里的一个资料文件。</summary>
public sealed class QueryFallbackFile
{
    public string FileName { get; set; } = "";
    public string RelativePath { get; set; } = "";
    public string? Domain { get; set; }
    public string? Summary { get; set; }
    /// <summary>来源文件已移出档案目录。</summary>
    public bool MissingSource { get; set; }
    public string? RelationNote { get; set; }
}

/// <summary>QueryPlan 的一个过滤条件：field op value（op = eq / contains / …）。</summary>
public sealed class QueryFilter
{
    public string Field { get; set; } = "";
    public string Op { get; set; } = "eq";
    public string Value { get; set; } = "";
}

/// <summary>发给 AI 的文件摘要（也是文件定位查询的命中项）。</summary>
public sealed class FileSummary
{
    public string FileName { get; set; } = "";
    public string RelativePath { get; set; } = "";
    public string? Summary { get; set; }
    public string? Domain { get; set; }
}

/// <summary>发给 AI 的档案记录摘要。</summary>
public sealed class RecordSummaryItem
{
    public long? RecordId { get; set; }
    public string Type { get; set; } = "";
    public string Title { get; set; } = "";
    public string? Date { get; set; }
    public string? EndDate { get; set; }
    public Dictionary<string, string> Attributes { get; set; } = new();
    public Dictionary<string, string> Conflicts { get; set; } = new();
}

/// <summary>
/// 宽容的 bool 读取：true/false、数字（非 0 为真）、"true"/"false"/"1"/"0" 字符串都接受；
/// null 或读不懂的值取 true（QueryPlan.ReturnAllTies 的默认）。
/// </summary>
public sealed class TolerantBoolConverter : JsonConverter<bool>
{
    /// <summary>
    /// Chooses by token kind; no branch throws on an unexpected value, and every unreadable case
    /// returns true.
    /// </summary>
    public override bool Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.True: return true;
            case JsonTokenType.False: return false;
            // A number is false only when it reads as a double equal to 0: 0 and 0.0 give false, 2
            // or -0.5 give true, and a number TryGetDouble cannot read gives true.
            case JsonTokenType.Number: return !reader.TryGetDouble(out var d) || d != 0;
            case JsonTokenType.String:
                // Strings are trimmed, tried as a bool word, then as an invariant-culture number:
                // " false " gives false, "0.0" gives false, and "yes" or an empty string gives
                // true.
                var s = reader.GetString()?.Trim();
                if (bool.TryParse(s, out var b)) return b;
                if (double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d2)) return d2 != 0;
                return true;
            default:
                // JSON null, objects and arrays land here; Skip moves past a whole object or array
                // so the reader ends where the serializer expects, and the result is true.
                reader.Skip();
                return true;
        }
    }

    /// <summary>
    /// Always emits a JSON boolean, so a value read from a string or number is written back as true
    /// or false.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, bool value, JsonSerializerOptions options) => writer.WriteBooleanValue(value);
}
