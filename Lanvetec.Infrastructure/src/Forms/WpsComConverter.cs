/*
 * Converts legacy documents through a WPS COM server inside RunSta. The word or excel branch opens
 * the source read-only, saves a copy to destPath and closes it. It then sends Quit only if process
 * diffing shows this call started a new host. The COM reference is released in finally on every
 * path. The outer wrapper turns non-cancellation exceptions into a failed result and lets
 * cancellation propagate.
 */
using System.IO;

namespace Lanvetec.Infrastructure.Forms;

/// <summary>
/// WPS Office 后端：通过 COM 将旧格式文档另存为新格式，不覆盖源文件。
/// finally 释放 COM 引用；只对本次新建的 WPS 进程发出 Quit，绝不强杀。
/// </summary>
public sealed class WpsComConverter : ComOfficeConverterBase, ILegacyOfficeConverter, LegacyOfficeConverterFactory.ILegacyOfficeConverterForTests
{
    protected override string[] WordProgIds => new[] { "KWPS.Application", "wps.Application" };

    protected override string[] ExcelProgIds => new[] { "KET.Application", "et.Application" };

    public string Name => "WPS Office";
    /// <summary>
    /// Available when either the Word-side or the spreadsheet-side ProgIds are detected.
    /// </summary>
    public bool IsAvailable => DetectWord() || DetectExcel();

    public Task<LegacyConvertResult> ConvertToXlsAsync(string sourcePath, string destPath, CancellationToken ct)
        => RunSta(() => ConvertSheet("KET.Application", sourcePath, destPath, 56));

    // Word 用 KWPS.Application，Excel 用 KET.Application。
    public Task<LegacyConvertResult> ConvertToDocxAsync(string sourcePath, string destPath, CancellationToken ct)
        => ConvertAsync("KWPS.Application", "word", sourcePath, destPath, ct);

    public Task<LegacyConvertResult> ConvertToXlsxAsync(string sourcePath, string destPath, CancellationToken ct)
        => ConvertAsync("KET.Application", "excel", sourcePath, destPath, ct);

    // 建实例前先按进程名快照已存在的 WPS 进程 PID 集合；转换后再取差集
    // （不在快照中且启动时间不早于本次转换开始前 2 秒），只对这些进程等待退出；
    // 预先存在/无法证明归属的 PID 一律不动。
    private async Task<LegacyConvertResult> ConvertAsync(string progId, string kind, string sourcePath, string destPath, CancellationToken ct)
    {
        // Cancellation is checked only before work starts. After that, ct reaches only
        // WaitWithGuard.
        ct.ThrowIfCancellationRequested();
        // A missing source fails before any snapshot or COM instance is made.
        if (!File.Exists(sourcePath)) return new LegacyConvertResult { Success = false, Error = "源文件不存在" };
        var task = RunSta(() =>
        {
            Type? type;
            // GetTypeFromProgID returns null for an unregistered ProgId; both that and a throw are
            // reported as "not installed".
            try { type = Type.GetTypeFromProgID(progId); }
            catch { return new LegacyConvertResult { Success = false, Error = $"本机未安装 WPS {kind} 应用" }; }
            if (type == null) return new LegacyConvertResult { Success = false, Error = $"本机未安装 WPS {kind} 应用" };

            dynamic? app = null;
            // Any kind other than "word" takes the spreadsheet path and watches "et" processes.
            var hostNames = kind == "word" ? new[] { "wps" } : new[] { "et" };
            // The snapshot and sinceUtc are taken before CreateInstance. A host launched by it is
            // then missing from before and starts after the cutoff.
            var before = OfficeHostSafety.SnapshotHostProcesses(hostNames);
            var sinceUtc = DateTimeOffset.UtcNow;
            try
            {
                // WPS 后台转换须 Visible=false、DisplayAlerts=false，避免弹窗阻塞与残留。
                app = Activator.CreateInstance(type);
                // A failure setting Visible goes to the catch, whereas DisplayAlerts failures are
                // ignored.
                app!.Visible = false;
                try { app.DisplayAlerts = false; } catch { }
                if (kind == "word")
                {
                    // 只读打开源文件并另存到目标路径，不覆盖源文件。
                    dynamic documents = app.Documents;
                    dynamic doc = documents.Open(sourcePath, ReadOnly: true, AddToRecentFiles: false);
                    // SaveAs2 首选；失败回退 SaveAs（旧 WPS 无 SaveAs2）。
                    try { doc.SaveAs2(destPath, 12); }
                    catch { doc.SaveAs(destPath, 12); }
                    finally { try { doc.Close(false); } catch { } }
                }
                else
                {
                    // Arguments are positional: UpdateLinks 0 and ReadOnly true.
                    var workbook = app.Workbooks.Open(sourcePath, 0, true);
                    try { workbook.SaveAs(destPath, 51); }
                    catch { workbook.SaveAs(destPath, 51, Type.Missing, Type.Missing, false, false); }
                    finally { try { workbook.Close(false); } catch { } }
                }

                // 只收集本次转换新建的宿主进程。
                var added = OfficeHostSafety.DetectNewHostProcesses(before, sinceUtc, hostNames);
                // With no new PIDs, Quit is never sent, so a pre-existing or unprovable instance
                // keeps running.
                if (added.Count > 0)
                {
                    // 发出 Quit（吞异常）后等待新建 PID 退出；未退出只记录，不强杀。
                    try { app.Quit(); } catch { }
                    // A false result from the 2-second wait is only logged; the process is left
                    // alone.
                    if (!OfficeHostSafety.WaitForExitGraceful(added, TimeSpan.FromSeconds(2)))
                        OfficeHostSafety.Log($"OFFICE_HOST_STILL_RUNNING kind=wps-{kind} pids={string.Join(",", added)}（留待自行退出，绝不强杀）");
                }
                else
                {
                    OfficeHostSafety.Log($"OFFICE_QUIT_SKIPPED kind=wps-{kind}（无法证明为本进程新建实例；仅释放 COM 引用）");
                }

                // Success is judged by destPath existing after the save, not by any SaveAs result.
                return File.Exists(destPath)
                    ? new LegacyConvertResult { Success = true, OutputPath = destPath }
                    : new LegacyConvertResult { Success = false, Error = "转换后未生成目标文件" };
            }
            catch
            {
                // A failed Open or SaveAs still quits a host that this call started.
                if (app != null && OfficeHostSafety.DetectNewHostProcesses(before, sinceUtc, hostNames).Count > 0)
                    try { app.Quit(); } catch { }
                // The rethrow reaches the outer catch, which turns the message into a failed
                // result.
                throw;
            }
            finally
            {
                // Runs after both return and throw, including when Quit was skipped.
                OfficeHostSafety.SafeReleaseComObject(app);
            }
        });
        // OperationCanceledException is rethrown so callers see cancellation. Any other exception
        // becomes Success=false carrying its message.
        try { return await WaitWithGuard(task, ct); }
        catch (OperationCanceledException) { throw; }
        catch (Exception e) { return new LegacyConvertResult { Success = false, Error = e.Message }; }
    }
}
