namespace Lanvetec.Core.Models;

/// <summary>
/// Result of one question to the archive; the service fills it, and the UI reads the answer, its
/// sources and the AI call breakdown from it.
/// </summary>
public sealed class AskResult
{
    public string Answer { get; set; } = "";
    public List<AskSource> Sources { get; } = new();
    public bool UsedAi { get; set; }

    /// <summary>答案的来源：档案事实 / DeepSeek / 本地安全回退。</summary>
    public AskAnswerSource AnswerSource { get; set; }
    /// <summary>本次向 DeepSeek 求助失败且未走本地回退（余额不足/网络/限流等）— 区别于"档案本就没有"。</summary>
    public bool AiUnavailable { get; set; }
    /// <summary>本次向 AI 求助的结果结局。</summary>
    public AskOutcome Outcome { get; set; }
    /// <summary>档案里还没分析过的文件数 — 帮用户判断"档案没有/未查到/被拒绝"的含义。</summary>
    public int UnanalyzedCount { get; set; }
    /// <summary>
    /// Kept apart from UnanalyzedCount so the UI can tell unread files from candidate matches when
    /// nothing is found.
    /// </summary>
    public int CandidateCount { get; set; }
    /// <summary>是否应提供"前往冲突处理"按钮。</summary>
    public bool ShowConflictAction { get; set; }

    /// <summary>本次提问的全部 AI 调用（可能两次：Planner + Executor）；由服务从 <see cref="AiCall"/> 汇总来。</summary>
    public List<AskAiCallInfo> AiCalls { get; } = new();
    /// <summary>Planner 阶段的一次 AI 调用（内部用，不必都暴露给 UI）。</summary>
    public AskAiCallInfo? AiCall { get; set; }
    /// <summary>开发者诊断：Query Plan 各字段摘要（FactAssignments/CriteriaTable/WritingOutline/EvidenceFromArchive）。</summary>
    public string? QueryPlanDebug { get; set; }
    /// <summary>开发者诊断：Executor 阶段的摘要（CriteriaGroups×N、Outline、EvidenceIds、Issues）。</summary>
    public string? ExecutorDebug { get; set; }
}

/// <summary>
/// Per-call usage for one AI request; the token counts and latency feed the cost display.
/// </summary>
public sealed class AskAiCallInfo
{
    public string Model { get; set; } = "";
    public int InputTokens { get; set; }
    public int OutputTokens { get; set; }
    public long LatencyMs { get; set; }
    /// <summary>
    /// Cost in CNY as a double, so a running total across calls can drift by rounding.
    /// </summary>
    public double CostCny { get; set; }
}
