/*
 * Static rows and a disclaimer for the features-and-pricing screen. Nothing here is computed, so
 * changing a price means editing these strings.
 */
namespace Lanvetec.Core.Configuration;

/// <summary>
/// Note defaults to empty, and most rows leave it out.
/// </summary>
public sealed record PricingRow(string Feature, string Price, string Note = "");

/// <summary>
/// «功能与报价说明» 静态展示数据（用户指定口径）。
/// 报价为指导性说明：客户端估价为粗算，成功完成后按实际 usage 结算，
/// 实际以执行前服务器实时报价为准。
/// </summary>
public static class PricingDisplay
{
    public static readonly PricingRow[] Rows =
    [
        new("本地功能（扫描/索引/搜索/生成文件）", "免费", "完全在电脑本地完成"),
        new("复杂档案 AI 问答",                    "约 1～3 Credits / 次"),
        new("普通资料 AI 整理",                    "约 1～2 Credits / 文件"),
        new("图片资料理解",                        "约 2～5 Credits / 张"),
        new("原生表格智能填写",                    "约 2～5 Credits / 次"),
        new("扫描图片 / PDF 智能填表",              "约 5～30 Credits / 次", "按页数与内容多少，执行前实时报价"),
        new("AI 起草 / 润色 / 补充",               "约 1～3 Credits / 次"),
        new("语音转文字",                           "约 1～3 Credits 起", "按时长增长，单次不超过 100 Credits"),
    ];

    /// <summary>
    /// A single fixed sentence that includes the Credits-to-yuan rate.
    /// </summary>
    public const string Disclaimer =
        "最终消耗以执行前显示的实时报价为准。本地功能永久免费。100 Credits = ¥1。";
}
