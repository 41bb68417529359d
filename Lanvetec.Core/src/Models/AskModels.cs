namespace Lanvetec.Core.Models;

/// <summary>
/// v1.7.5 AskService 结果。
/// <see cref="Ai"/>：Compose 主结果或证据型 fallback，按 <see cref="AskOutcome"/> 区分无结果/仅候选。
/// <see cref="Local"/>：纯本地路由（sections/images/paths/status）。
/// </summary>
public enum AskAnswerSource
{
    /// <summary>
    /// Ai covers both validated compose answers and evidence fallbacks; AskOutcome tells them
    /// apart.
    /// </summary>
    Ai,
    Local
}

public enum AskOutcome
{
    /// <summary>没有已确认的记录。</summary>
    NoConfirmedRecords,

    /// <summary>已索引材料未形成可用事实，推句提示分析进度。</summary>
    HasUnanalyzedMaterial,

    /// <summary>证据库有候选/提及或冲突，提取是否相关。</summary>
    HasCandidates,

    /// <summary>可信结果直接回答。</summary>
    Answered,

    /// <summary>v1.7.5：Answer Compose 结果已通过 sourceIds 与 permittedValues 校验。</summary>
    AnsweredByAi,

    NoMatch, NotFound, Insufficient, FileNotProcessed, ValidationRejected, MockMode,
    OnlyCandidates = HasCandidates,
}
