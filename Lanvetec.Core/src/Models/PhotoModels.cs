/*
 * Two result row types. FileSearchHit describes one archive file found by search, with its
 * processing status and a score. PhotoCandidate describes one image offered for a photo slot, and
 * it starts out needing confirmation until a caller clears that flag.
 */
namespace Lanvetec.Core.Models;

/// <summary>档案文件搜索命中项 (桌面体之"档案工作台"结果行)。</summary>
public sealed class FileSearchHit
{
    public long FileId { get; set; }
    public string FileName { get; set; } = "";
    public string RelativePath { get; set; } = "";
    public string DocumentKind { get; set; } = "";
    public string? ShortSummary { get; set; }
    public IntelligenceStatus ProcessingStatus { get; set; }
    public int Score { get; set; }
}

/// <summary>
/// 照片候选区条目：来自"证件/照片"分类的图片。
/// 来源：图片理解归类(有人脸/照片特征) 或 想填文件中归为"个人照片"的图片。
/// 选用时把图片复制到 %LOCALAPPDATA%\Lanvetec\Temp\Photos 仅用于本次填入。
/// </summary>
public sealed class PhotoCandidate
{
    public long FileId { get; set; }
    public string Path { get; set; } = "";
    public string FileName { get; set; } = "";
    // 证件照/生活照/手持证件照/侧脸照/全身照/疑似照片; 产品约束：未确认一律归"生活照"
    public string PhotoKind { get; set; } = "portrait";
    // 是否需在用户手机上确认：模板要求"本人近照"但当前只有其它类型照片时为 true
    public bool NeedsConfirm { get; set; } = true;
}
