/*
 * Converts a Word-format document to PDF by driving an installed WPS or Word instance through COM
 * late binding. Export tries ProgIDs in order until one succeeds. ExportVia records the host
 * processes already running and a start time, runs the open-export-close sequence on an STA thread
 * from RunSta, and waits up to the timeout. Quit is sent only when OfficeHostSafety reports hosts
 * that appeared after that snapshot.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Lanvetec.Infrastructure.Forms
{
    /// <summary>
    /// 渲染比对复检的结果：计划条目数、按设计跳过数、包内存在数、渲染可见数、
    /// 位置匹配数、不匹配数，以及渲染器是否可用、说明与 PDF 路径。
    /// </summary>
    public sealed class VisualRenderVerification
    {
        public int Planned { get; set; }
        public int SkippedByDesign { get; set; }
        public int PackagePresent { get; set; }
        public int RenderVisible { get; set; }
        public int PositionMatch { get; set; }
        public int Mismatched { get; set; }
        public bool RendererAvailable { get; set; }
        public string RendererNote { get; set; }
        public string PdfPath { get; set; }
        public List<string> Details { get; } = new List<string>();
    }

    /// <summary>
    /// Office→PDF 导出：在 STA 线程中通过 WPS 或 Word 的 COM 自动化转换，
    /// 以 PDF 文件已生成且非空判定成功。
    /// Quit 只收「在 Activate 之后才新建」的宿主，绝不强杀进程。
    /// </summary>

    public static class OfficePdfExporter
    {
        /// <summary>
        /// 返回 PDF 路径，失败返回 null。
        /// 策略：KWPS.Application → wps.Application → Word.Application。
        /// 只对本次新建的宿主调用 Quit，并等待其自行退出。
        /// </summary>
        public static string Export(string docxPath, string pdfPath, int timeoutSeconds)
        {
            // Both WPS ProgIDs are tried before Word; a later one is reached only when every
            // earlier one returned false or threw.
            var progIds = new[] { "KWPS.Application", "wps.Application", "Word.Application" };
            foreach (var pid in progIds)
            {
                // Any exception, including one rethrown from the STA thread, is swallowed so the
                // next ProgID gets its turn; callers only ever see pdfPath or null.
                try
                {
                    if (ExportVia(pid, docxPath, pdfPath, timeoutSeconds)) return pdfPath;
                }
                catch { }
            }
            return null;
        }

        private static bool ExportVia(string progId, string docxPath, string pdfPath, int timeoutSeconds)
        {
            // 用 GetTypeFromProgID 避免引用具体类型，防止未安装某产品导致 JIT 失败
            Type t;
            try { t = Type.GetTypeFromProgID(progId); } catch { return false; }
            if (t == null) return false;

            // 先登记所有预存在的 WPS/Word 进程，
            // Quit 时只关闭「在 Activate 之后才新建」的宿主，绝不碰用户原本打开的实例。
            string[] hostNames = progId.Contains("KWPS") || progId.Contains("wps")
                ? new[] { "wps" } : new[] { "winword" };
            // IDs are collected before activationStart is read, so any host already running counts
            // as pre-existing. Both the "KWPS" and "wps" ProgIDs look for "wps" processes, and
            // Word looks for "winword".
            var preExisting = new HashSet<int>();
            foreach (var n in hostNames)
                foreach (var p in Process.GetProcessesByName(n)) preExisting.Add(p.Id);
            var activationStart = DateTimeOffset.UtcNow;
            var work = RunSta(() =>
            {
                dynamic app = null;
                try
                {
                    app = Activator.CreateInstance(t);
                    try { app.Visible = false; } catch { }
                    try { app.DisplayAlerts = false; } catch { }

                    dynamic docs = app.Documents;
                    dynamic doc;
                    doc = docs.Open(docxPath, ReadOnly: true, AddToRecentFiles: false);

                    try
                    {
                        // wdExportFormatPDF=17；依次尝试 ExportAsFixedFormat、SaveAs2、SaveAs。
                        try
                        {
                            // 17 selects PDF. If ExportAsFixedFormat throws, SaveAs2 and then
                            // SaveAs are tried with the same arguments, and only the last failure
                            // escapes to the outer catch.
                            doc.ExportAsFixedFormat(pdfPath, 17);
                        }
                        catch
                        {
                            try
                            {
                                doc.SaveAs2(pdfPath, 17);
                            }
                            catch
                            {
                                doc.SaveAs(pdfPath, 17);
                            }
                        }
                    }
                    finally
                    {
                        // Close(false) discards changes and runs even when every export call
                        // failed.
                        try { doc.Close(false); } catch { }
                    }

                    var hostPids = OfficeHostSafety.DetectNewHostProcesses(
                        preExisting, activationStart, hostNames);
                    // Without a detected new host the instance may be the user's own, so Quit is
                    // skipped and only the COM reference is released.
                    if (hostPids.Count > 0)
                    {
                        try { app.Quit(); } catch { }
                        if (!OfficeHostSafety.WaitForExitGraceful(hostPids, TimeSpan.FromSeconds(2)))
                            OfficeHostSafety.Log(
                                $"OFFICE_RENDER_HOST_STILL_RUNNING pids={string.Join(",", hostPids)}（留待自行退出，绝不强杀）");
                    }
                    else
                    {
                        OfficeHostSafety.Log(
                            $"OFFICE_RENDER_QUIT_SKIPPED progId={progId}（无法证明为本进程新建实例；仅释放 COM 引用）");
                    }
                    // Success is judged only by the output file existing and being non-empty,
                    // whichever export call produced it.
                    return File.Exists(pdfPath) && new FileInfo(pdfPath).Length > 0;
                }
                catch
                {
                    // A failed Open or export still quits a host that this call started.
                    if (app != null && OfficeHostSafety.DetectNewHostProcesses(preExisting, activationStart, hostNames).Count > 0)
                        try { app.Quit(); } catch { }
                    throw;
                }
                finally
                {
                    // Runs on every path, so the reference is released even when Quit was skipped
                    // or the export threw.
                    OfficeHostSafety.SafeReleaseComObject(app);
                }
            });

            var timeoutTask = Task.Delay(TimeSpan.FromSeconds(timeoutSeconds));
            // On timeout the STA thread is not stopped. As a background thread it will not keep
            // the process alive, and its later result is ignored.
            if (Task.WhenAny(work, timeoutTask).GetAwaiter().GetResult() == timeoutTask)
            {
                return false;
            }
            return work.GetAwaiter().GetResult();
        }

        /// <summary>在 STA 线程跑操作（Office COM 自动化所需）。</summary>
        private static Task<bool> RunSta(Func<bool> action)
        {
            // RunContinuationsAsynchronously keeps continuations of the task from running on the
            // STA thread inside SetResult or SetException.
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var t = new Thread(() =>
            {
                try { tcs.SetResult(action()); }
                catch (Exception ex) { tcs.SetException(ex); }
            })
            { IsBackground = true };
            // The apartment state must be set before Start; it cannot be changed once the thread
            // runs.
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            return tcs.Task;
        }
    }
}
