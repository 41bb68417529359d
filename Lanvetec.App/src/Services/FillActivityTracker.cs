/*
 * Keeps a process-wide record of whether a fill computation is running and on which path. Every
 * read and write holds one lock. Changed is raised outside the lock, and only after the state has
 * actually changed.
 */
namespace Lanvetec.App.Services;

/// <summary>当前是否有「填表」流程在对某个文件计算坐标（工作台、移出工作台需要知道，避免误杀）。</summary>
public static class FillActivityTracker
{
    private static readonly object Lock = new();
    private static FillActivityState _state = FillActivityState.Idle;
    private static string? _activePath;

    public static FillActivityState State { get { lock (Lock) return _state; } }
    public static string? ActivePath { get { lock (Lock) return _activePath; } }

    /// <summary>计算开始就置忙，让「填表」按钮在字段列表加载时即呈灰（而非等缓存命中才知道要花时间）。</summary>
    public static void SetRunning(string path)
    {
        lock (Lock)
        {
            // Repeating the call for the same running path changes nothing and raises no event.
            if (_state == FillActivityState.Running && _activePath == path) return;
            _state = FillActivityState.Running;
            _activePath = path;
        }
        // The event is raised after the lock is released, so handlers run without holding it.
        Changed?.Invoke(FillActivityState.Running);
    }

    public static void Set(FillActivityState state)
    {
        lock (Lock)
        {
            // Setting the current state again is a no-op and raises no event.
            if (_state == state) return;
            _state = state;
            // Leaving Running clears the path, so IsRunning then returns false for every path.
            if (state != FillActivityState.Running)
                _activePath = null;
        }
        Changed?.Invoke(state);
    }

    public static bool IsRunning(string path)
    {
        lock (Lock)
        {
            if (_state != FillActivityState.Running) return false;
            // The given path is made absolute and compared ignoring case against the stored path.
            return string.Equals(_activePath, Normalize(path), StringComparison.OrdinalIgnoreCase);
        }
    }

    public static bool AnyRunning { get { lock (Lock) return _state == FillActivityState.Running; } }

    private static string Normalize(string path)
    {
        // A path that GetFullPath rejects is compared unchanged.
        try { return Path.GetFullPath(path); } catch { return path; }
    }

    public static event Action<FillActivityState>? Changed;
}
