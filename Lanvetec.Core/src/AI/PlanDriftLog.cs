/*
 * Keeps a bounded in-memory log of timestamped messages behind one lock: Record appends and trims
 * the oldest, and Drain hands back a snapshot and empties the queue, so each message is returned
 * at most once.
 */
namespace Lanvetec.Core.AI;

/// <summary>
/// v1.7.5：真实 Planner 每次运行的漂移摘要（fallback / 拒绝 / 硬失败 / 关键词重排）。
/// 内存中只保留最近若干条，取走时清空。
/// </summary>
public static class PlanDriftLog
{
    private const int MaxEntries = 32;
    private static readonly object Gate = new();
    private static readonly Queue<string> Entries = new();

    public static void Record(string message)
    {
        lock (Gate)
        {
            // The stamp is local time with hours, minutes and seconds only, no date.
            Entries.Enqueue($"{DateTime.Now:HH:mm:ss} {message}");
            // With the cap of 32, the 33rd message evicts the first.
            while (Entries.Count > MaxEntries)
            {
                Entries.Dequeue();
            }
        }
    }

    public static List<string> Drain()
    {
        lock (Gate)
        {
            var batch = Entries.ToList();
            Entries.Clear();
            return batch;
        }
    }
}
