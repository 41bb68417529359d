/*
 * Plain data records for background work and what it yields: directory scan counts and progress,
 * sources behind an answer, and rows of the tasks and ai_usage tables. Others hold per-file
 * candidate tiers and analysis failures, photo-crop requests and results, and the semantic layout
 * of a form as sections, repeated groups and pixel boxes. They hold no logic beyond default
 * values.
 */
namespace Lanvetec.Core.Models;

/// <summary>一次扫描档案目录的结果。</summary>
public sealed class ScanResult
{
    public int Added { get; set; }
    public int Changed { get; set; }
    public int Removed { get; set; }
    public int Duplicates { get; set; }
    public int Ignored { get; set; }
    public int TotalFiles { get; set; }
    /// <summary>扫描后索引里的文件数（不含已删除与忽略的）。</summary>
    public int IndexedFiles { get; set; }
    /// <summary>扫描后等待理解的文件数。</summary>
    public int PendingAnalysis { get; set; }
}

/// <summary>扫描进度：已处理 / 总数。</summary>
public sealed class ScanProgress
{
    public int Current { get; set; }
    /// <summary>
    /// Total can be 0, so any percentage computed from Current and Total needs a guard against
    /// dividing by zero.
    /// </summary>
    public int Total { get; set; }
}

/// <summary>回答所依据的一个来源文件。</summary>
public sealed class AskSource
{
    public string FileName { get; set; } = "";
    public string FullPath { get; set; } = "";
    public string? Note { get; set; }
}

/// <summary>tasks 表的一行：后台任务（扫描、分析、填表…）及其结果。</summary>
public sealed class TaskRecord
{
    public string TaskId { get; set; } = "";
    public string TaskType { get; set; } = "";
    public string Status { get; set; } = "";
    public string? Title { get; set; }
    public string? ParamsJson { get; set; }
    public string? ResultJson { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// An object created without a value takes the local clock at construction, not UTC.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime? FinishedAt { get; set; }
}

/// <summary>ai_usage 表的一行：一次 AI 调用的用量与费用。</summary>
public sealed class AiUsage
{
    public long UsageId { get; set; }
    public string? TaskId { get; set; }
    public string Provider { get; set; } = "";
    public string Model { get; set; } = "";
    public string Operation { get; set; } = "";
    public int InputTokens { get; set; }
    public int OutputTokens { get; set; }
    public int CachedTokens { get; set; }
    public long LatencyMs { get; set; }
    public double RuntimeSeconds { get; set; }
    public double EstimatedCostCny { get; set; }
    /// <summary>
    /// Defaults to true, so a usage row counts as successful unless a caller marks it failed.
    /// </summary>
    public bool Success { get; set; } = true;
    public DateTime CreatedAt { get; set; } = DateTime.Now;
}

/// <summary>候选文件：一份档案文件在自动整理前的筛选分层。</summary>
public sealed class CandidateInfo
{
    public long FileId { get; set; }
    public string FileName { get; set; } = "";
    public string RelativePath { get; set; } = "";
    public FileStatus Status { get; set; }
    public CandidateTier Tier { get; set; }
    public string Reason { get; set; } = "";
}

/// <summary>分析失败的文件及原因。</summary>
public sealed class FailedAnalysisItem
{
    public long FileId { get; set; }
    public string FileName { get; set; } = "";
    public string Reason { get; set; } = "";
}

/// <summary>按照片框比例裁剪照片的请求；TargetAspectRatio 为宽/高，0 表示不限比例。</summary>
public sealed class PhotoCropRequest
{
    public string SourcePath { get; set; } = "";
    public string OutputPath { get; set; } = "";
    /// <summary>
    /// Example: a 35 by 45 photo frame gives 35 / 45 ≈ 0.778; a frame wider than it is tall gives a
    /// value above 1.
    /// </summary>
    public double TargetAspectRatio { get; set; }
    public int MinOutputPixels { get; set; }
}

public sealed class PhotoCropResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public string OutputPath { get; set; } = "";
    public bool UsedFaceDetection { get; set; }
}

/// <summary>语义表单的一个结构段；重复组段带 <see cref="Group"/>。</summary>
public sealed class SemanticSection
{
    public string SectionId { get; set; } = "";
    public string Title { get; set; } = "";
    /// <summary>normal / repeated / free_text。</summary>
    public string Kind { get; set; } = "normal";
    public List<SemanticField> Fields { get; set; } = new();
    public RepeatedGroupDef? Group { get; set; }
}

/// <summary>重复组（教育 / 工作 / 家庭 …）：列定义 + 预留行数。</summary>
public sealed class RepeatedGroupDef
{
    public string Path { get; set; } = "";
    public string Title { get; set; } = "";
    public List<SemanticField> Columns { get; set; } = new();
    /// <summary>
    /// Starts at one row, unlike ScannedSemanticGroupOut.SlotCount, which defaults to 0.
    /// </summary>
    public int SlotCount { get; set; } = 1;
}

/// <summary>页面像素坐标框。</summary>
public sealed class VisualBBox
{
    /// <summary>
    /// Fields follow the same x, y, w, h order as the four-number boxes of VisualParsedRegion.
    /// </summary>
    public double X { get; set; }
    public double Y { get; set; }
    public double W { get; set; }
    public double H { get; set; }
}
