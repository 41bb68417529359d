/*
 * Describes a source file that a scan marked missing, together with the records that cite it. Each
 * SourceMissingRecordRef says whether that record has other sources and whether it was already
 * removed.
 */
namespace Lanvetec.Core.Models;

/// <summary>待处理的原文件找不到（扫描时标 missing）。</summary>
public sealed class SourceMissingItem
{
    public long FileId { get; set; }
    public string FileName { get; set; } = "";
    public string RelativePath { get; set; } = "";
    public string Domain { get; set; } = "personal";
    public DateTime? LastSeenAt { get; set; }
    public int MissingEvidenceCount { get; set; }
    /// <summary>
    /// Settable list, created empty so it is not null by default.
    /// </summary>
    public List<SourceMissingRecordRef> Records { get; set; } = new();
    /// <summary>keep / withdraw（处理后清除）。</summary>
    public string? Decision { get; set; }
}

public sealed class SourceMissingRecordRef
{
    public long RecordId { get; set; }
    public string Title { get; set; } = "";
    /// <summary>是否还有其他来源证据（有 → 可单独撤这份, 没有 → 只能本份撤）。</summary>
    public bool HasOtherSources { get; set; }
    public bool RecordWasRemoved { get; set; }
}
