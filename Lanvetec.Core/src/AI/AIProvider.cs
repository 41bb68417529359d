/*
 * Plain data carriers for archive queries: a fallback result with a matched count, reason, kind,
 * rows, files and excerpts; a catalog supplement that adds relation notes; and the request and
 * response of the answer-compose step, which takes the query, an optional plan and the query
 * result and returns an optional answer with its sources and conflicts.
 */
using System.Text.Json;
using Lanvetec.Core.Models;

namespace Lanvetec.Core.AI;

public sealed class QueryFallback
{
    public int TotalMatched { get; set; }
    public string Reason { get; set; } = "";
    /// <summary>
    /// Kind starts as "record" unless set.
    /// </summary>
    public string Kind { get; set; } = "record";
    public List<ResultRow> Rows { get; set; } = new();
    public List<QueryFallbackFile> Files { get; set; } = new();
    public List<string> Excerpts { get; set; } = new();
}

public sealed class QueryCatalogSupplement
{
    public string Reason { get; set; } = "";
    public List<ResultRow> Rows { get; set; } = new();
    public List<QueryFallbackFile> Files { get; set; } = new();
    public List<string> Excerpts { get; set; } = new();
    public List<string> RelationNotes { get; set; } = new();
}

/// <summary>v1.7.5 Answer Compose 请求/响应。</summary>
public sealed class QueryComposeRequest
{
    public string Query { get; set; } = "";
    /// <summary>
    /// Plan may be null, so a compose request can be built without a plan.
    /// </summary>
    public QueryPlan? Plan { get; set; }
    public QueryResult Result { get; set; } = new();
}

public sealed class QueryComposeResponse
{
    public string? Answer { get; set; }
    public List<ArchiveQuerySource> Sources { get; set; } = new();
    public List<ArchiveQueryConflict> Conflicts { get; set; } = new();
}
