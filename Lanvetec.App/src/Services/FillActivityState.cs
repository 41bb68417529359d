namespace Lanvetec.App.Services;

/// <summary>「填表」分析流程的全局状态（由 <see cref="FillActivityTracker"/> 持有）。</summary>
public enum FillActivityState
{
    Idle,
    Running,
    Done,
    Failed,
}
