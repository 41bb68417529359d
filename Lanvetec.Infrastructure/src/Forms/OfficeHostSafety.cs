/*
 * Tracks which Office/WPS host processes a conversion started, so that only those are asked to
 * quit. A caller snapshots PIDs by process name before creating the COM instance, then diffs
 * against that snapshot with a start-time filter after the work, then polls until the new PIDs
 * exit. Most members swallow exceptions: a failure becomes an empty set, a skipped PID, "gone", or
 * a dropped log line.
 */
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;

namespace Lanvetec.Infrastructure.Forms;

/// <summary>
/// Office/WPS 宿主进程的归属判断与安全退出。
/// <para>只认可由本进程创建的 Office/WPS 实例（建立前快照进程集合，之后再取差集），
/// 绝不按名杀进程——预先存在的、第三方的或无法证明归属的实例一律不动。</para>
/// </summary>
public static class OfficeHostSafety
{
    /// <summary>诊断输出（可由调用方或测试接管）。</summary>
    public static Action<string>? DiagnosticSink { get; set; }

    /// <summary>建立 COM 实例前调用：快照当前已存在的 Office/WPS 进程 PID 集合。</summary>
    public static HashSet<int> SnapshotHostProcesses(IEnumerable<string> hostNames)
    {
        // PIDs from all names merge into one set. A name whose enumeration throws adds nothing, so
        // only the start-time check in DetectNewHostProcesses keeps its older processes from
        // looking new.
        var set = new HashSet<int>();
        foreach (var name in hostNames)
        {
            try
            {
                foreach (var p in Process.GetProcessesByName(name))
                {
                    // Dispose in finally frees each Process handle even when reading Id throws.
                    try { set.Add(p.Id); } catch { } finally { p.Dispose(); }
                }
            }
            catch { /* ignore — 无法枚举则按空集合保守处理 */ }
        }
        return set;
    }

    /// <summary>
    /// 返回相对 before 为"新增"且 StartTime ≥ sinceUtc（容忍 -2s）的 PID。
    /// 预先存在的或无法读取启动时间的进程绝不返回。
    /// </summary>
    public static List<int> DetectNewHostProcesses(HashSet<int> before, DateTimeOffset sinceUtc, IEnumerable<string> hostNames)
    {
        var added = new List<int>();
        // Two seconds of slack before sinceUtc: with sinceUtc 12:00:05 the cutoff is 12:00:03, so
        // a process started at 12:00:04 is kept and one at 12:00:02 is not.
        var cutoff = sinceUtc.UtcDateTime.AddSeconds(-2);
        foreach (var name in hostNames)
        {
            try
            {
                foreach (var p in Process.GetProcessesByName(name))
                {
                    try
                    {
                        if (before.Contains(p.Id)) continue; // 预先存在：不是本次创建，绝不收养
                        DateTime started;
                        try { started = p.StartTime.ToUniversalTime(); }
                        catch { continue; } // 无法读取启动时间 ⇒ 无法证明为本次创建，不收养
                        if (started >= cutoff) added.Add(p.Id);
                    }
                    catch { }
                    finally { p.Dispose(); }
                }
            }
            catch { }
        }
        return added;
    }

    /// <summary>
    /// 在 timeout 内轮询等待指定进程全部退出；绝不强杀。
    /// </summary>
    public static bool WaitForExitGraceful(IReadOnlyCollection<int> pids, TimeSpan timeout)
    {
        // An empty list returns true at once, without sleeping.
        if (pids.Count == 0) return true; // 无新建实例可等
        var deadline = DateTime.UtcNow + timeout;
        // Polls every 150 ms. A 2-second timeout gives roughly 14 checks before the deadline.
        while (DateTime.UtcNow < deadline)
        {
            if (pids.All(IsGone)) return true;
            Thread.Sleep(150);
        }
        // A last check after the deadline counts a process that exited during the final sleep.
        return pids.All(IsGone);
    }

    /// <summary>进程是否已退出或不存在。</summary>
    public static bool IsGone(int pid)
    {
        try
        {
            // GetProcessById throws for a PID with no running process, and the catch maps that to
            // true.
            using var p = Process.GetProcessById(pid);
            return p.HasExited;
        }
        catch { return true; }
    }

    /// <summary>finally 兜底：释放 COM 引用（Marshal.FinalReleaseComObject，一次性释放全部 RCW 引用），吞异常。</summary>
    public static void SafeReleaseComObject(object? comObject)
    {
        if (comObject == null) return;
        // FinalReleaseComObject drops the runtime wrapper's reference count to zero. A non-COM
        // object makes it throw, which is ignored here.
        try { Marshal.FinalReleaseComObject(comObject); }
        catch { /* ignore — 已释放或非 COM 对象，忽略 */ }
    }

    /// <summary>诊断日志：统一委托 DiagnosticSink（绝不使用 MessageBox）。</summary>
    public static void Log(string message)
    {
        // A null sink makes this a no-op.
        try { DiagnosticSink?.Invoke(message); }
        catch { /* ignore — 诊断输出失败不影响业务 */ }
    }
}
