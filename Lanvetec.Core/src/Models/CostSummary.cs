/*
 * Aggregates AI call statistics and reports analysis progress. CallsByOperation is get-only but
 * created empty, so callers add to that same dictionary rather than replace it.
 */
namespace Lanvetec.Core.Models;

/// <summary>AI 调用费用汇总。</summary>
public sealed class CostSummary
{
    public int TotalCalls { get; set; }
    public int SuccessCalls { get; set; }
    public int FailedCalls { get; set; }
    public long TotalInputTokens { get; set; }
    public long TotalOutputTokens { get; set; }
    public double TotalCostCny { get; set; }
    public long TotalLatencyMs { get; set; }
    /// <summary>按操作类型统计的调用次数。</summary>
    public Dictionary<string, int> CallsByOperation { get; } = new();
}

/// <summary>进度报告。</summary>
public sealed class AnalysisProgress
{
    public int Current { get; set; }
    public int Total { get; set; }
    public string FileName { get; set; } = "";
}
