/*
 * Drives the home screen by pulling an archive overview, understanding statistics, scan status and
 * recent tasks from AppServices.Service and copying them into bindable properties and two
 * collections. RefreshAsync does the pulling and gathers the property writes into
 * UiThread.RunAsync callbacks. SilentScanAsync and the Reorganize command scan the archive folder,
 * refresh, and start auto-organizing. AddMaterial copies files the user picks into the root folder
 * and then scans. Two AppServices events trigger these paths from outside, and the Go* commands
 * hand page keys to the injected navigation callback.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Lanvetec.App.Services;
using Lanvetec.Core.Models;
using Lanvetec.Infrastructure.Services;

namespace Lanvetec.App.ViewModels;

/// <summary>小白首页：状态一目了然 + 「文件在持续整理中」。</summary>
public partial class HomeViewModel : ObservableObject, IRefreshable
{
    /// <summary>
    /// Page-switch callback from the constructor; the commands below pass it the keys "fill",
    /// "ask", "pending", "archive" and "files".
    /// </summary>
    private readonly Action<string> _navigate;

    [ObservableProperty] private string _statusText = "";
    /// <summary>顶部状态文字（只读展示，不含交互文本）。</summary>
    [ObservableProperty] private string _statusLineText = "";
    /// <summary>文件夹管理状态文字。</summary>
    [ObservableProperty] private string _archiveStateText = "";
    [ObservableProperty] private string _archiveStateIcon = "📁";
    [ObservableProperty] private System.Windows.Media.Brush _archiveStateBrush = System.Windows.Media.Brushes.Gray;
    [ObservableProperty] private string _changesText = "";
    [ObservableProperty] private int _fileCount;
    [ObservableProperty] private int _analyzedCount;
    [ObservableProperty] private int _pendingCount;
    [ObservableProperty] private int _confirmedRecords;
    [ObservableProperty] private int _pendingTotal;
    [ObservableProperty] private bool _hasFiles;
    /// <summary>
    /// SilentScanAsync checks this flag and returns at once while it is true, so overlapping silent
    /// scans are skipped.
    /// </summary>
    [ObservableProperty] private bool _isScanning;
    [ObservableProperty] private bool _isOrganizing;
    [ObservableProperty] private bool _showChangesHint;
    [ObservableProperty] private string _identityText = "";
    [ObservableProperty] private bool _showIdentity;
    /// <summary>
    /// True only for the "paused_budget" and "paused_user" phases; "paused_credits" does not offer
    /// resume here.
    /// </summary>
    [ObservableProperty] private bool _showPausedResume;
    public ObservableCollection<TaskRowVM> RecentTasks { get; } = new();
    public ObservableCollection<FindingVM> Findings { get; } = new();
    /// <summary>由 MainWindow 注入的「跳转到待确认并定位某条」回调。</summary>
    public Action<long>? NavigateToConflict { get; set; }

    public HomeViewModel(Action<string> navigate)
    {
        _navigate = navigate;
        AppServices.ArchiveFilesChanged += OnArchiveFilesChanged;
        AppServices.AutoOrganizeChanged += OnAutoOrganizeChanged;
    }

    private void OnArchiveFilesChanged()
    {
        // The returned operation is discarded, and nothing is queued when there is no current
        // Application. Scan runs before refresh so the counts reflect the files just changed.
        _ = System.Windows.Application.Current?.Dispatcher.InvokeAsync(async () =>
        {
            await SilentScanAsync();
            // SilentScanAsync already refreshes when it scans, but it returns early if a scan is
            // running or there is no service, so this call still updates the screen in those
            // cases.
            await RefreshAsync();
        });
    }

    private void OnAutoOrganizeChanged()
    {
        _ = System.Windows.Application.Current?.Dispatcher.InvokeAsync(async () => await RefreshAsync());
    }

    public string RootPathText => AppServices.Settings.RootPath;

    /// <summary>
    /// Returns without changes when no service is set. It fetches data first and applies it in two
    /// UI callbacks: counts and state first, then the status line, change hint, findings and task
    /// list.
    /// </summary>
    public async Task RefreshAsync()
    {
        var service = AppServices.Service;
        if (service is null) return;
        var overview = await service.GetOverviewAsync();
        var intelStats = await service.GetIntelligenceStatsAsync();
        await UiThread.RunAsync(() =>
        {
            FileCount = overview.TotalFiles;
            AnalyzedCount = overview.AnalyzedFiles;
            PendingCount = overview.PendingFiles;
            ConfirmedRecords = overview.ConfirmedRecords;
            // Everything that needs the user's attention, e.g. 3 candidate records + 2 open
            // conflicts + 1 failed file = 6.
            PendingTotal = overview.CandidateRecords + overview.OpenConflicts + overview.FailedFiles;
            HasFiles = FileCount > 0;
            IsOrganizing = overview.AutoState.Phase == "running";
            ShowPausedResume = overview.AutoState.Phase is "paused_budget" or "paused_user";

            // 文件夹管理状态
            var stateInfo = overview.AutoState.Phase switch
            {
                "running" => ("⏳", new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xd9, 0x77, 0x06))),
                "paused_credits" => ("💳", new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xd9, 0x77, 0x06))),
                "paused_budget" => ("⏸️", new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xd9, 0x77, 0x06))),
                "done" when PendingCount == 0 && intelStats.Failed == 0 => ("✓", new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x16, 0xa3, 0x4a))),
                "done" when intelStats.Failed > 0 => ("⚠️", new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xd9, 0x77, 0x06))),
                _ => ("📁", new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x6b, 0x72, 0x80)))
            };
            // The icon and brush come from the phase switch above. "done" with no pending files
            // and no failures gives the green tick. "done" with failures gives the amber warning.
            // "done" with pending files but no failures, and phases such as "paused_user", fall
            // through to the grey folder.
            ArchiveStateIcon = stateInfo.Item1;
            ArchiveStateBrush = stateInfo.Item2;
            ArchiveStateText = BuildStateText(overview, intelStats);

            // 身份遮罩
            IdentityText = overview.IdentityAnchorName is not null
                ? $"已识别用户本人：{overview.IdentityAnchorName}（后续分析会据此判断谁是资料主体）"
                : "";
            ShowIdentity = overview.IdentityAnchorName is not null;
        });

        var st = await service.GetStatusAsync();
        // A gap of 0 or 1 minute reads "刚刚"; 5 minutes gives "5 分钟前".
        string lastScan = st.LastScanAt is null ? "尚未扫描"
            : (st.MinutesSinceLastScan is <= 1 ? "刚刚" : $"{st.MinutesSinceLastScan} 分钟前");

        // —— 只有开发者模式下才显示：实际用的是哪种分析方式（真实样例验证用）
        if (AppServices.Settings.DevMode)
        {
            // Shown only in developer mode; an unknown mode string is shown as is.
            var aiTag = st.AiMode switch
            {
                "mock" => "Mock（离线测试）",
                "direct" => st.AiAvailable ? "本机真实Qwen · " + st.AiModel : "本机真实Qwen（未配置凭据）",
                "http" => "路线三后端",
                _ => st.AiMode
            };
            StatusLineText = $"档案状态：{(st.RootExists && st.DatabaseOk ? "正常" : "异常")}　·　最后扫描：{lastScan}　·　AI：{aiTag}";
        }
        else
            StatusLineText = $"档案状态：{(st.RootExists && st.DatabaseOk ? "正常" : "异常")}　·　最后扫描：{lastScan}";

        // Only nonzero counts are listed, e.g. 2 new and 1 removed gives "新增 2，删除 1".
        var changes = new List<string>();
        if (st.NewSinceLastScan > 0) changes.Add($"新增 {st.NewSinceLastScan}");
        if (st.ChangedSinceLastScan > 0) changes.Add($"修改 {st.ChangedSinceLastScan}");
        if (st.RemovedSinceLastScan > 0) changes.Add($"删除 {st.RemovedSinceLastScan}");
        var recentTasks = await service.GetRecentTasksAsync(6);

        await UiThread.RunAsync(() =>
        {
            ShowChangesHint = changes.Count > 0;
            // The text is set even when the list is empty; ShowChangesHint controls whether it is
            // visible.
            ChangesText = $"档案有新的变化：{string.Join("，", changes)}。";

            // Findings are rebuilt from scratch on each refresh. A category appears only when its
            // count is above zero, so the list is empty when nothing needs attention.
            Findings.Clear();
            if (overview.CandidateRecords > 0)
                Findings.Add(new FindingVM { Icon = "🆕", Text = $"新增 {overview.CandidateRecords} 条档案记录待确认", Brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x25, 0x63, 0xeb)) });
            if (overview.OpenConflicts > 0)
                Findings.Add(new FindingVM { Icon = "⚠️", Text = $"{overview.OpenConflicts} 条记录存在信息冲突", Brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xd9, 0x77, 0x06)) });
            if (overview.FailedFiles > 0)
                Findings.Add(new FindingVM { Icon = "❌", Text = $"{overview.FailedFiles} 份资料整理失败", Brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xdc, 0x26, 0x26)) });

            RecentTasks.Clear();
            // The recent-task query is awaited before this UI-thread callback; only the latest 6
            // tasks are listed.
            foreach (var t in recentTasks)
                RecentTasks.Add(new TaskRowVM
                {
                    Title = t.Title ?? t.TaskType,
                    StatusText = t.Status switch { "SUCCEEDED" => "完成", "FAILED" => "失败", "CANCELLED" => "已取消", _ => "进行中" },
                    StatusBrush = t.Status switch
                    {
                        "SUCCEEDED" => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x16, 0xa3, 0x4a)),
                        "FAILED" => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xdc, 0x26, 0x26)),
                        _ => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xd9, 0x77, 0x06)),
                    },
                    TimeText = t.CreatedAt.ToString("MM-dd HH:mm"),
                    Detail = t.ErrorMessage
                });
        });
    }

    /// <summary>
    /// Returns two lines: the understanding counts first, then a phase-specific line after "\n".
    /// </summary>
    private static string BuildStateText(ArchiveOverview o, (int Intelligent, int Pending, int Failed, int Quality, int Unsupported) intel)
    {
        // While running, the total is raised to at least the processed count, so Processed 12 with
        // Total 10 shows "12 / 12". "done" reads "档案已就绪" only if nothing is pending or failed
        // anywhere; it reads "扫描完成" if only understanding work remains. Other phases fall back to
        // the pending-file count.
        var autoPart = o.AutoState.Phase switch
        {
            "running" => $"正在整理 {o.AutoState.Processed} / {Math.Max(o.AutoState.Total, o.AutoState.Processed)}"
                       + (o.AutoState.CurrentFile is null ? "" : "　·　当前：" + o.AutoState.CurrentFile)
                       + (o.AutoState.EstimateSummary is null ? "" : "　·　" + o.AutoState.EstimateSummary),
            "paused_credits" => o.AutoState.PauseReason ?? "积分不足，暂时无法继续智能分析。",
            "paused_budget" => o.AutoState.PauseReason ?? "已达到本次AI安全额度，将暂时暂停。",
            "done" when o.PendingFiles == 0 && intel.Pending == 0 && intel.Failed == 0 => "档案已就绪",
            "done" when o.PendingFiles == 0 => "扫描完成",
            _ => o.PendingFiles > 0 ? $"还有 {o.PendingFiles} 份资料等待理解" : "扫描完成"
        };
        // 用智能化真实数据代替「已整理 X / 待整理 X」
        var intelLine = $"文件理解：已理解 {intel.Intelligent + intel.Quality}，" +
                        $"待理解 {intel.Pending}，失败 {intel.Failed}" +
                        (intel.Unsupported > 0 ? $"，暂不支持 {intel.Unsupported}" : "");
        // Intelligent and Quality are reported together as understood. For example, Intelligent 5,
        // Quality 2, Pending 3, Failed 1 and Unsupported 0 gives "已理解 7，待理解 3，失败 1" with no
        // unsupported part.
        return intelLine + "\n" + autoPart;
    }

    public async Task SilentScanAsync()
    {
        var service = AppServices.Service;
        if (service is null) return;

        var alreadyScanning = false;
        // The flag is read through UiThread.RunAsync, and the method returns if a scan is already
        // marked as running.
        await UiThread.RunAsync(() => alreadyScanning = IsScanning);
        if (alreadyScanning) return;

        await UiThread.RunAsync(() => IsScanning = true);
        try
        {
            var result = await service.ScanAsync(null, System.Threading.CancellationToken.None);
            var parts = new List<string>();
            if (result.Added > 0) parts.Add($"发现 {result.Added} 个新文件");
            if (result.Changed > 0) parts.Add($"{result.Changed} 个文件有变化");
            if (result.Removed > 0) parts.Add($"{result.Removed} 个文件已不在目录中");

            // With no additions, changes or removals, the previous status text is left as it was.
            if (parts.Count > 0)
                StatusText = string.Join("，", parts) + "。正在自动整理…";

            await RefreshAsync();
            // Auto-organize starts only when the scan reports files awaiting analysis.
            if (result.PendingAnalysis > 0)
                AppServices.StartAutoOrganize();
        }
        catch (Exception ex)
        {
            // Scan errors are shown in the status line instead of being rethrown, so callers that
            // discard the task do not lose the exception silently.
            await UiThread.RunAsync(() => StatusText = "扫描失败：" + ex.Message);
        }
        finally
        {
            // The flag is cleared in finally, so a failed scan does not block later silent scans.
            await UiThread.RunAsync(() => IsScanning = false);
        }
    }

    [RelayCommand]
    private async Task Reorganize()
    {
        var service = AppServices.Service;
        if (service is null) return;
        await UiThread.RunAsync(() =>
        {
            IsScanning = true;
            StatusText = "正在扫描并重新整理…";
        });
        try
        {
            var result = await service.ScanAsync(null, System.Threading.CancellationToken.None);
            // The budget is reset before organizing starts, so a run paused at the budget limit
            // can continue.
            service.ResetAutoBudget();
            await UiThread.RunAsync(() => StatusText = $"扫描完成：新增 {result.Added}，变化 {result.Changed}。开始自动整理…");
            AppServices.StartAutoOrganize();
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            await UiThread.RunAsync(() => StatusText = "扫描失败：" + ex.Message);
        }
        finally
        {
            await UiThread.RunAsync(() => IsScanning = false);
        }
    }

    [RelayCommand]
    private void AddMaterial()
    {
        if (AppServices.Service is null) return;

        var dlg = new OpenFileDialog
        {
            Title = "选择要加入档案库的文件（可多选）",
            Multiselect = true,
            Filter = "支持的文件|*.pdf;*.docx;*.xlsx;*.xls;*.txt;*.md;*.jpg;*.jpeg;*.png|所有文件|*.*"
        };
        // Returns when the dialog is cancelled or nothing is selected.
        if (dlg.ShowDialog() != true || dlg.FileNames.Length == 0) return;

        if (MessageBox.Show($"将复制 {dlg.FileNames.Length} 个文件到档案目录：\n{AppServices.Settings.RootPath}\n\n（原件保留不动，这里只是复制一份进档案库。复制后会自动整理。）",
                "添加资料", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            return;

        var root = AppServices.Settings.RootPath;
        foreach (var src in dlg.FileNames)
        {
            var dest = Path.Combine(root, Path.GetFileName(src));
            int i = 2;
            // Name clashes get a counter before the extension: if report.pdf exists the copy
            // becomes report(2).pdf, then report(3).pdf, and so on.
            while (File.Exists(dest))
            {
                dest = Path.Combine(root, Path.GetFileNameWithoutExtension(src) + $"({i})" + Path.GetExtension(src));
                i++;
            }
            // Each failed copy shows its own warning and the loop goes on with the next file; the
            // scan below still runs.
            try { File.Copy(src, dest); }
            catch (Exception ex) { MessageBox.Show("复制 " + src + " 失败：" + ex.Message, "添加资料", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        StatusText = "已添加资料，正在自动整理…";
        // The task is discarded; SilentScanAsync catches its own scan errors and reports them in
        // StatusText.
        _ = SilentScanAsync();
    }

    [RelayCommand]
    private void OpenArchiveFolder() =>
        ShellHelper.OpenFolder(AppServices.Settings.RootPath, false);

    [RelayCommand] private void GoFill() => _navigate("fill");
    [RelayCommand] private void GoAsk() => _navigate("ask");
    [RelayCommand] private void GoPending() => _navigate("pending");
    [RelayCommand] private void GoArchive() => _navigate("archive");
    [RelayCommand] private void GoFiles() => _navigate("files");

    [RelayCommand]
    private void GoConflict(long recordId)
    {
        if (NavigateToConflict is not null)
            NavigateToConflict(recordId);
        else
            _navigate("pending");
    }
}

/// <summary>
/// One row of the recent-task list, filled in RefreshAsync.
/// </summary>
public class TaskRowVM
{
    /// <summary>
    /// Filled with the task's Title, or its TaskType when the title is null.
    /// </summary>
    public string Title { get; set; } = "";
    /// <summary>
    /// "SUCCEEDED", "FAILED" and "CANCELLED" get their own text; any other status shows as in
    /// progress.
    /// </summary>
    public string StatusText { get; set; } = "";
    /// <summary>
    /// Green for succeeded and red for failed; cancelled and in-progress tasks both use amber.
    /// </summary>
    public System.Windows.Media.Brush StatusBrush { get; set; } = System.Windows.Media.Brushes.Gray;
    public string TimeText { get; set; } = "";
    /// <summary>
    /// Holds the task's error message and may be null.
    /// </summary>
    public string? Detail { get; set; }
}

/// <summary>
/// One attention item on the home screen, built only for nonzero candidate, conflict or failure
/// counts.
/// </summary>
public class FindingVM
{
    public string Icon { get; set; } = "";
    public string Text { get; set; } = "";
    public System.Windows.Media.Brush Brush { get; set; } = System.Windows.Media.Brushes.Gray;
}
