using System.Windows.Media;

namespace Lanvetec.App.ViewModels;

/// <summary>照片选择弹层里「我的照片」中的一张。</summary>
public sealed class PhotoPickItemVM
{
    public long AssetId { get; init; }
    public string Path { get; init; } = "";
    public string FileName { get; init; } = "";
    /// <summary>主要照片 / 证件照 / 人物照片 / 已确认 / 待确认本人。</summary>
    public string BadgeText { get; init; } = "";
    /// <summary>Null when the picture could not be read.</summary>
    public ImageSource? Thumb { get; init; }
}
