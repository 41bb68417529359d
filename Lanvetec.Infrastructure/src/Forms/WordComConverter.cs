/*
 * Converts legacy Office files by driving a locally installed Word or Excel through late-bound COM
 * on an STA thread. ConvertAsync checks the source, records the existing host processes, opens the
 * file read-only, saves it with a fixed format code and then compares host processes to decide
 * whether to send Quit. Errors come back as a failed LegacyConvertResult carrying the message,
 * while cancellation is rethrown to the caller.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Lanvetec.Infrastructure.Forms;

/// <summary>
/// 本机 Office COM（Word/Excel）：dynamic 调用 + STA 工作线程 + 死锁防护（WaitWithGuard）。
/// 仅当能证明为本次**自起**的 Word/Excel 实例时才 Quit，否则只释放 COM 引用，
/// 不向程序任何既有 Office 窗口发送命令。
/// </summary>
public sealed class WordComConverter : ComOfficeConverterBase, ILegacyOfficeConverter, LegacyOfficeConverterFactory.ILegacyOfficeConverterForTests
{
    protected override string[] WordProgIds => new[] { "Word.Application" };
    protected override string[] ExcelProgIds => new[] { "Excel.Application" };

    public string Name => "Microsoft Word/Excel";
    /// <summary>
    /// DetectWord is re-run on every read of this property; the result is not cached here.
    /// </summary>
    public bool IsAvailable => DetectWord();

    /// <summary>
    /// The xls route goes straight to ConvertSheet inside RunSta with code 56, bypassing
    /// ConvertAsync and therefore its source check, process snapshot and WaitWithGuard wrapper.
    /// </summary>
    public Task<LegacyConvertResult> ConvertToXlsAsync(string sourcePath, string destPath, CancellationToken ct)
        => RunSta(() => ConvertSheet("Excel.Application", sourcePath, destPath, 56));

    public Task<LegacyConvertResult> ConvertToDocxAsync(string sourcePath, string destPath, CancellationToken ct)
        => ConvertAsync("Word.Application", "word", sourcePath, destPath, ct);

    public Task<LegacyConvertResult> ConvertToXlsxAsync(string sourcePath, string destPath, CancellationToken ct)
        => ConvertAsync("Excel.Application", "excel", sourcePath, destPath, ct);

    /// <summary>
    /// Cancellation is checked once up front and then handed to WaitWithGuard; the COM work inside
    /// the STA delegate never reads the token itself.
    /// </summary>
    private async Task<LegacyConvertResult> ConvertAsync(string progId, string kind, string sourcePath, string destPath, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (!File.Exists(sourcePath)) return new LegacyConvertResult { Success = false, Error = "源文件不存在" };
        try
        {
            return await WaitWithGuard(RunSta(() =>
            {
                Type? t;
                // A throwing ProgID lookup and a null result both end as failure results rather
                // than exceptions, with kind named in the message.
                try { t = Type.GetTypeFromProgID(progId); } catch { return new LegacyConvertResult { Success = false, Error = "本机未安装 " + kind + " 应用（ProgID 不可用）" }; }
                if (t == null) return new LegacyConvertResult { Success = false, Error = "本机未安装 " + kind + " 应用" };

                object? app = null;
                // 启动前先快照当前 Office 宿主进程集合，供转换后判定本次是否**自起了新实例**、据此决定是否 Quit。
                // 无法证明为本进程新实例时**绝不 Quit**，只释放 COM 引用（由 finally 提供）。
                var snapshot = OfficeHostSafety.SnapshotHostProcesses(
                    kind == "word" ? new[] { "winword" } : new[] { "excel" });
                // The time is taken just before CreateInstance, so DetectNewHostProcesses can
                // judge new hosts against both this instant and the snapshot.
                var officeStartUtc = DateTimeOffset.UtcNow;
                try
                {
                    app = Activator.CreateInstance(t);
                    dynamic d = app!;
                    d.Visible = false;
                    // DisplayAlerts sits in its own try so that a host rejecting the property does
                    // not abort the conversion.
                    try { d.DisplayAlerts = false; } catch { }

                    if (kind == "word")
                    {
                        dynamic docs = d.Documents;
                        dynamic doc = docs.Open(sourcePath, ReadOnly: true, AddToRecentFiles: false);
                        // SaveAs2 is tried first and SaveAs with the same format code is the
                        // fallback; the document is closed without saving whichever path runs.
                        try { try { doc.SaveAs2(destPath, 12); } catch { doc.SaveAs(destPath, 12); } }
                        finally { try { doc.Close(false); } catch { } }
                    }
                    else
                    {
                        dynamic wbs = d.Workbooks;
                        // The third positional argument true opens the workbook read-only,
                        // matching the Word branch.
                        dynamic wb = wbs.Open(sourcePath, 0, true);
                        // The fallback repeats format 51 and pads the skipped optional parameters
                        // with Type.Missing before the two false flags.
                        try { try { wb.SaveAs(destPath, 51); } catch { wb.SaveAs(destPath, 51, Type.Missing, Type.Missing, false, false); } }
                        finally { try { wb.Close(false); } catch { } }
                    }

                    // 转换后重新枚举宿主进程，取**新增、非既有**的 PID 集合：
                    //  - 集合非空才对该实例发 Quit，并短暂等待其进程退出；
                    //  - 无新增 PID → **绝不 Quit**，只记日志。
                    var newOfficePids = OfficeHostSafety.DetectNewHostProcesses(snapshot, officeStartUtc,
                        kind == "word" ? new[] { "winword" } : new[] { "excel" });
                    if (newOfficePids.Count > 0)
                    {
                        try { ((dynamic)app!).Quit(); } catch { }
                        if (!OfficeHostSafety.WaitForExitGraceful(newOfficePids, TimeSpan.FromSeconds(2)))
                            OfficeHostSafety.Log($"OFFICE_HOST_STILL_RUNNING kind={kind} pids={string.Join(",", newOfficePids)}（留待自行退出，绝不强杀）");
                    }
                    else
                    {
                        OfficeHostSafety.Log($"OFFICE_QUIT_SKIPPED kind={kind}（无法证明为本进程新建实例；仅释放 COM 引用）");
                    }

                    // Success is judged only by whether destPath exists after the save and close.
                    return !File.Exists(destPath)
                        ? new LegacyConvertResult { Success = false, Error = "转换后未生成目标文件" }
                        : new LegacyConvertResult { Success = true, OutputPath = destPath };
                }
                catch
                {
                    // A failed Open or SaveAs still quits a host that this call started.
                    if (app != null && OfficeHostSafety.DetectNewHostProcesses(snapshot, officeStartUtc,
                            kind == "word" ? new[] { "winword" } : new[] { "excel" }).Count > 0)
                        try { ((dynamic)app).Quit(); } catch { }
                    // The rethrown exception reaches the outer catch, where it becomes a failed
                    // result carrying its message.
                    throw;
                }
                finally
                {
                    // Runs on every path, including after Quit, so the COM reference is always
                    // handed to SafeReleaseComObject.
                    OfficeHostSafety.SafeReleaseComObject(app);
                }
            }), ct);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { return new LegacyConvertResult { Success = false, Error = ex.Message }; }
    }
}
