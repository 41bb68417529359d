/*
 * Describes one stored profile or ID photo with its relative path, hash, pixel size and
 * confirmation state. Nothing in this class enforces the one-primary rule or the allowed type
 * strings.
 */
namespace Lanvetec.Core.Models;

public sealed class ProfileAsset
{
    public long Id { get; set; }

    /// <summary>"profile_photo" 或 "id_photo"。</summary>
    public string AssetType { get; set; } = "profile_photo";

    /// <summary>相对档案根目录的路径，如 _system/assets/profile.jpg。</summary>
    public string Path { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public int Width { get; set; }
    public int Height { get; set; }
    /// <summary>
    /// Defaults to local time at construction, not UTC.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public bool Confirmed { get; set; }

    /// <summary>当前确认采用的头像；同一 asset_type 最多一张（由 service 层维护）。</summary>
    public bool IsPrimary { get; set; }
    public DateTime? ConfirmedAt { get; set; }
    public long? SourceFileId { get; set; }
    public string SourceNote { get; set; } = "";

    /// <summary>profile_photo 的子类：official_id_photo / formal_portrait / daily_photo。</summary>
    public string PhotoKind { get; set; } = "";
}
