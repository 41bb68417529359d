/*
 * Plain data carriers for an archive health snapshot and for the tally of one batch analysis.
 * Callers set every value; only HasChangesSinceLastScan is computed.
 */
namespace Lanvetec.Core.Models;

public sealed class ArchiveStatus
{
    public bool RootExists { get; set; }
    public bool DatabaseOk { get; set; }
    public DateTime? LastScanAt { get; set; }
    public int? MinutesSinceLastScan { get; set; }
    public int TotalFiles { get; set; }
    public int AnalyzedFiles { get; set; }
    public int PendingAnalysis { get; set; }
    public int NewSinceLastScan { get; set; }
    public int ChangedSinceLastScan { get; set; }
    public int RemovedSinceLastScan { get; set; }

    /// <summary>
    /// True when any of the three since-last-scan counters is positive. For example, 0 new, 0
    /// changed and 1 removed still counts as a change.
    /// </summary>
    public bool HasChangesSinceLastScan => NewSinceLastScan > 0 || ChangedSinceLastScan > 0 || RemovedSinceLastScan > 0;

    public bool AiAvailable { get; set; }
    public string AiMode { get; set; } = "mock";
    public string AiModel { get; set; } = "mock";
    public string AiStatusText { get; set; } = "";
}

/// <summary>批量「先读一读」的结果。</summary>
public sealed class AnalyzeSelectedResult
{
    public int Analyzed { get; set; }
    public int Failed { get; set; }
    public int Skipped { get; set; }
    public int NewFacts { get; set; }
    public string? BudgetMessage { get; set; }
}
