namespace Lanvetec.Infrastructure.Forms;

/// <summary>Lifecycle state of one chunk transform execution.</summary>
public enum ChunkRunState
{
    /// <summary>
    /// Terminal states are Succeeded, Failed, TimedOut and Cancelled; Pending and Running are
    /// transient.
    /// </summary>
    Pending,
    Queued,
    Running,
    Succeeded,
    Failed,
    TimedOut,
    Cancelled,
    Skipped,
}
