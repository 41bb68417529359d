/*
 * Converts legacy spreadsheet files by automating a COM spreadsheet host. ConvertSheet opens the
 * source read-only and saves it in the requested format. It then quits the host only when host
 * processes newer than its pre-launch snapshot are detected. RunSta runs work on a background STA
 * thread, and WaitWithGuard stops waiting after 120 seconds. DetectWord and DetectExcel check the
 * prog-id lists that derived converters supply.
 */
#pragma warning disable CA1416 // WPS 旧格式转换仅限 Windows
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace Lanvetec.Infrastructure.Forms;

/// <summary>
/// COM 转换器的公共实现基底：
/// STA 线程执行、Sheets 转换核心、注册表 prog-id 检测、超时守卫。
/// </summary>
public abstract class ComOfficeConverterBase
{
    /// <summary>本转换器探测用的 Writer/Word 类 prog-id（按优先级）。</summary>
    protected abstract string[] WordProgIds { get; }
    /// <summary>本转换器探测用的 Spreadsheet/Excel 类 prog-id（按优先级）。</summary>
    protected abstract string[] ExcelProgIds { get; }

    /// <summary>
    /// Sheets 转换核心（各转换器共用），prog-id 参数化。
    /// </summary>
    protected LegacyConvertResult ConvertSheet(string progId, string sourcePath, string destPath, int format)
    {
        // A missing source fails before any host snapshot or COM object exists, so there is
        // nothing to release.
        if (!File.Exists(sourcePath)) return new LegacyConvertResult { Success = false, Error = "源文件不存在" };
        Type? t;
        // A lookup exception is turned into null, so an unregistered prog-id and a failed lookup
        // both give the same not-installed result.
        try { t = Type.GetTypeFromProgID(progId); } catch { t = null; }
        if (t == null) return new LegacyConvertResult { Success = false, Error = "本机未安装表格组件" };
        object? app = null;
        // 宿主 pid 快照——必须发生在 CreateInstance 之前。
        string[] hostKinds = progId.StartsWith("KET", StringComparison.OrdinalIgnoreCase) ? new[] { "et" } : new[] { "excel" };
        var baseline = OfficeHostSafety.SnapshotHostProcesses(hostKinds);
        // This launch timestamp works together with the baseline to tell hosts spawned by this
        // call from hosts that were already running.
        var spawnWatermark = DateTimeOffset.UtcNow;
        try
        {
            app = Activator.CreateInstance(t);
            dynamic d = app!;
            d.Visible = false;
            try { d.DisplayAlerts = false; } catch { }
            dynamic books = d.Workbooks;
            dynamic wb = books.Open(sourcePath, 0, true); // UpdateLinks=0, ReadOnly=true
            try
            {
                // 两级回退：首次 SaveAs 失败时带明确 false/false 参数重试
                try { wb.SaveAs(destPath, format); }
                catch { wb.SaveAs(destPath, format, Type.Missing, Type.Missing, false, false); }
            }
            finally { try { wb.Close(false); } catch { } }

            // 精确退出：只退本方式确实新建的宿主进程
            var newHostPids = OfficeHostSafety.DetectNewHostProcesses(baseline, spawnWatermark, hostKinds);
            // With no new host detected, the instance cannot be shown to belong to this call, so
            // it is not quit; only the COM reference is released in finally.
            if (newHostPids.Count > 0)
            {
                try { d.Quit(); } catch { }
                // Waits up to 2 seconds; hosts that are still alive are only logged and left
                // running.
                if (!OfficeHostSafety.WaitForExitGraceful(newHostPids, TimeSpan.FromSeconds(2)))
                    OfficeHostSafety.Log($"OFFICE_HOST_STILL_RUNNING kind=sheet pids={string.Join(",", newHostPids)}（留待自行退出，绝不强杀）");
            }
            else
            {
                OfficeHostSafety.Log("OFFICE_QUIT_SKIPPED kind=sheet（无法证明为本进程新建实例；仅释放 COM 引用）");
            }

            // Success is judged by the target file existing afterwards, not by SaveAs returning.
            return File.Exists(destPath)
                ? new LegacyConvertResult { Success = true, OutputPath = destPath }
                : new LegacyConvertResult { Success = false, Error = "转换后未生成目标文件" };
        }
        catch (Exception ex)
        {
            // A failed Open or SaveAs still quits a host that this call started, so it does not
            // stay running hidden.
            if (app != null && OfficeHostSafety.DetectNewHostProcesses(baseline, spawnWatermark, hostKinds).Count > 0)
                try { ((dynamic)app).Quit(); } catch { }
            // The exception message becomes Error, and the finally block still releases the COM
            // reference.
            return new LegacyConvertResult { Success = false, Error = ex.Message };
        }
        finally
        {
            // app is null here when CreateInstance threw; the early returns above never reach this
            // finally.
            OfficeHostSafety.SafeReleaseComObject(app);
        }
    }

    /// <summary>prog-id 存在性守卫。</summary>
    protected static bool ProgIdExists(string progId)
    {
        try { return Type.GetTypeFromProgID(progId) != null; } catch { return false; }
    }

    /// <summary>探测注册表（HKCR\ClassesRoot）是否存在 Writer/Word 类（按本转换器 prog-id 表）。</summary>
    protected bool DetectWord()
    {
        // The fixed list is tried in priority order, and the first registered prog-id returns
        // true.
        foreach (var p in WordProgIds)
            if (ProgIdExists(p)) return true;
        try
        {
            // 注册到 ClassesRoot 但 prog-id 不在固定列表的实现：CurVer 指向已注册组件
            foreach (var root in WordProgIds)
                using (var key = Registry.ClassesRoot.OpenSubKey($@"{root}\CurVer"))
                {
                    // The key's default value names the current versioned prog-id, which counts
                    // only if it resolves to a type; registry errors fall through to false.
                    var v = key?.GetValue("") as string;
                    if (v != null && Type.GetTypeFromProgID(v) != null) return true;
                }
        }
        catch { }
        return false;
    }

    /// <summary>探测注册表（HKCR\ClassesRoot）是否存在 Spreadsheet/Excel（按本转换器 prog-id 表）。</summary>
    protected bool DetectExcel()
    {
        foreach (var p in ExcelProgIds)
            if (ProgIdExists(p)) return true;
        try
        {
            // 注册到 ClassesRoot 但 prog-id 不在固定列表的实现：CurVer 指向已注册组件
            foreach (var root in ExcelProgIds)
                using (var key = Registry.ClassesRoot.OpenSubKey($@"{root}\CurVer"))
                {
                    // Same CurVer fallback as DetectWord, applied to ExcelProgIds.
                    var v = key?.GetValue("") as string;
                    if (v != null && Type.GetTypeFromProgID(v) != null) return true;
                }
        }
        catch { }
        return false;
    }

    /// <summary>在独立的后台 STA 线程上执行 COM 操作。</summary>
    protected static Task<T> RunSta<T>(Func<T> action)
    {
        // Asynchronous continuations keep awaiting code from running inline on the STA thread when
        // the result is set.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try { tcs.SetResult(action()); }
            catch (Exception ex) { tcs.SetException(ex); }
        })
        { IsBackground = true };
        // The apartment state must be set before Start to take effect.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return tcs.Task;
    }

    /// <summary>
    /// 等待含 120s 守卫。超时的 work 留给其自身的 finally 释放。
    /// </summary>
    protected static async Task<LegacyConvertResult> WaitWithGuard(Task<LegacyConvertResult> work, CancellationToken ct)
    {
        const int 超时秒 = 120;
        // If ct is cancelled, the delay completes as cancelled, WhenAny returns it, and the next
        // branch throws.
        var delay = Task.Delay(TimeSpan.FromSeconds(超时秒), ct);
        var done = await Task.WhenAny(work, delay);
        if (done == delay)
        {
            if (ct.IsCancellationRequested) throw new OperationCanceledException(ct);
            // A timeout does not stop work; its thread keeps running and cleans up on its own.
            return new LegacyConvertResult { Success = false, Error = $"转换超时（>{超时秒}s）" };
        }
        // Awaiting rethrows any exception from work, including one captured by RunSta.
        return await work;
    }
}
