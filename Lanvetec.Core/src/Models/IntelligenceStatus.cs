using System.Text.Json;

namespace Lanvetec.Core.Models;

/// <summary>
/// 档案智能处理新管线的任务阶段。
/// 只描述处理进度，不表示文档类型，禁止把 FAILED 当文档类型。
/// </summary>
public enum IntelligenceStatus
{
    DISCOVERED,
    /// <summary>v1.7：台账登记完成。</summary>
    INDEXED,
    CONTENT_EXTRACTED,
    UNDERSTANDING,
    UNDERSTOOD,
    /// <summary>不算失败：需要用户确认 — 提取失败 / 未识别类型 / 关键信息不足。</summary>
    NEEDS_CONFIRM,
    /// <summary>
    /// FAILED is a processing stage only, and NEEDS_CONFIRM is not counted as a failure.
    /// </summary>
    FAILED,
    UNSUPPORTED,
    Pending, Indexing, Partial, TooLarge
}
