/*
 * Status and result models for background organizing of archive files. AutoOrganizeState tracks
 * the phase and progress and turns them into display text. AutoOrganizeResult and
 * FileAnalysisOutcome tally one batch and one file. PendingSummary, SourceResolution and
 * ArchiveOverview carry counts and source lookups, and ArchiveOverview embeds an AutoOrganizeState
 * so one object holds both totals and progress.
 */
namespace Lanvetec.Core.Models;

/// <summary>
/// 后台整理状态。Phase：idle=未启动；running=正在读；paused_budget=这次额度花完了（点「继续首次整理」会接着读、覆盖新文件）；
/// paused_user=你自己点了暂停但还没续读；done=这一遍都读过了。
/// </summary>
public sealed class AutoOrganizeState
{
    public string Phase { get; set; } = "idle";          // idle | running | paused_budget | paused_user | done
    public int Processed { get; set; }
    public int Total { get; set; }
    public string? CurrentFile { get; set; }
    public string? PauseReason { get; set; }
    public string? EstimateSummary { get; set; }
    public DateTime? UpdatedAt { get; set; }

    /// <summary>
    /// Phase is a plain string, so only exact matches produce text; idle, and any other spelling,
    /// gives an empty string. Running adds the current file name only when CurrentFile is set. The
    /// budget pause shows Total minus Processed: with Total 10 and Processed 4 it reports 6
    /// waiting, and a null PauseReason falls back to the built-in reason.
    /// </summary>
    public string StatusText => Phase switch
    {
        "running" => $"正在整理 {Processed} / {Total}" + (CurrentFile == null ? "" : $"：{CurrentFile}"),
        // 还有 N 份等待整理 + 暂停原因（先这一批，继续看剩下的）
        "paused_budget" => $"还有 {Total - Processed} 份资料等待整理\n原因：{PauseReason ?? "已达到本次AI安全额度"}",
        "paused_user" => "自动整理已暂停",
        "done" => "档案已整理完成",
        _ => ""
    };
}

/// <summary>一次后台批次的结果。</summary>
public sealed class AutoOrganizeResult
{
    public int Analyzed { get; set; }
    public int Failed { get; set; }
    public int NewRecords { get; set; }
    public int Conflicts { get; set; }
    public bool PausedByBudget { get; set; }
    public string? PauseReason { get; set; }
    public bool NothingToDo { get; set; }
}

/// <summary>单份文件「读」进档案的结果（供后台整理报进度）。</summary>
public sealed class FileAnalysisOutcome
{
    public int RecordsCreated { get; set; }
    public int RecordsMerged { get; set; }
    public int Conflicts { get; set; }
    public bool AiUsed { get; set; }
}

/// <summary>待确认 / 待处理的概览数（待确认合集）。</summary>
public sealed class PendingSummary
{
    public int CandidateRecords { get; set; }
    public int OpenConflicts { get; set; }
    public int FailedFiles { get; set; }
    public int DeferredConflicts { get; set; }
    public int SourceMissingItems { get; set; }
    /// <summary>
    /// Plain sum of the five counters; nothing is deduplicated across categories.
    /// </summary>
    public int Total => CandidateRecords + OpenConflicts + FailedFiles + DeferredConflicts + SourceMissingItems;
}

/// <summary>原文件相对根目录的解析结果。OneDrive 占位（.cloud/.cloudf/.icloud）→ OneDriveNotDownloaded。</summary>
public sealed class SourceResolution
{
    public enum SourceState
    {
        Ok, Missing, OneDriveNotDownloaded, SyncUnavailable,
        /// <summary>
        /// These aliases share the underlying values: Available and Located equal Ok, and
        /// OneDriveCloudOnly equals OneDriveNotDownloaded. A comparison or switch cannot tell an
        /// alias from its target.
        /// </summary>
        Available = Ok, Located = Ok, OneDriveCloudOnly = OneDriveNotDownloaded
    }
    public SourceState State { get; set; }
    public string? FullPath { get; set; }
    public string FileName { get; set; } = "";
}

/// <summary>档案概览。</summary>
public sealed class ArchiveOverview
{
    public int TotalFiles { get; set; }
    public int AnalyzedFiles { get; set; }
    public int PendingFiles { get; set; }
    public int ConfirmedRecords { get; set; }
    public int CandidateRecords { get; set; }
    public int OpenConflicts { get; set; }
    public int FailedFiles { get; set; }
    public string? IdentityAnchorName { get; set; }
    /// <summary>
    /// Starts as a fresh idle state, so AutoState is not null unless a caller assigns null.
    /// </summary>
    public AutoOrganizeState AutoState { get; set; } = new();
}
