/*
 * Drives the first-run setup screen: the user either creates a recommended archive folder or picks
 * one, with a warning for folders that look too broad, and the chosen path is then scanned.
 * StartScanAsync sets the application root, runs the service scan with progress and cancellation,
 * and writes a summary or an error. The observable flags IsBusy, IsScanning, ShowProgress and
 * ShowResult drive what the view shows. CancelScan acts through the token source that the running
 * scan created, and EnterHome hands control back through the injected navigation callback.
 */
using System.IO;
using System.Windows;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

using Lanvetec.App.Services;
using Lanvetec.Core.Models;

namespace Lanvetec.App.ViewModels;

public partial class OnboardingViewModel : ObservableObject
{
    private readonly Action<string> _navigate;
    /// <summary>
    /// Replaced by each StartScanAsync call and read by CancelScan; it stays null until the first
    /// scan, so an earlier cancel does nothing.
    /// </summary>
    private CancellationTokenSource? _cts;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private bool _isScanning;

    [ObservableProperty]
    private bool _showProgress;

    [ObservableProperty]
    private int _progressValue;

    /// <summary>
    /// Starts at 1 so the bar's maximum is never zero; the progress callback keeps it at least 1.
    /// </summary>
    [ObservableProperty]
    private int _progressMax = 1;

    [ObservableProperty]
    private string _busyText = "";

    [ObservableProperty]
    private bool _showResult;

    [ObservableProperty]
    private string _resultText = "";

    private string? _recommendedPathCache;

    /// <summary>
    /// Computed once and cached: it uses the first OneDrive documents folder that exists (localized
    /// or English name), otherwise MyDocuments, and appends the archive subfolder name. A OneDrive
    /// folder created later is not picked up.
    /// </summary>
    public string RecommendedPath
    {
        get
        {
            if (_recommendedPathCache != null)
                return _recommendedPathCache;
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var docs = new[]
            {
                Path.Combine(home, "OneDrive", "文档"),
                Path.Combine(home, "OneDrive", "Documents"),
            }.FirstOrDefault(Directory.Exists) ?? "";
            _recommendedPathCache = docs.Length > 0
                ? Path.Combine(docs, "个人档案")
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "个人档案");
            return _recommendedPathCache;
        }
    }

    public OnboardingViewModel(Action<string> navigate)
    {
        _navigate = navigate;
    }

    /// <summary>
    /// True when the last path segment is one of the listed common folder names (case-insensitive),
    /// or when the path is a drive root. For example, "D:\" trims to "D:", its root "D:\" trims to
    /// "D:" as well, so it counts as broad.
    /// </summary>
    private static bool IsBroadFolder(string path)
    {
        var name = Path.GetFileName(path.TrimEnd('\\', '/'));
        if (new[] { "文档", "documents", "onedrive", "桌面", "desktop", "下载", "downloads", "图片", "pictures", "我的文档" }
            .Contains(name, StringComparer.OrdinalIgnoreCase))
            return true;
        var root = Path.GetPathRoot(path)?.TrimEnd('\\', '/');
        return !string.IsNullOrEmpty(root) && string.Equals(root, path.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
    }

    [RelayCommand]
    private async Task CreateRecommendedDir()
    {
        var path = RecommendedPath;
        try
        {
            // CreateDirectory succeeds if the folder already exists, so running this command again
            // is harmless; other failures fall into the catch.
            Directory.CreateDirectory(path);
            await StartScanAsync(path);
        }
        catch (Exception ex)
        {
            MessageBox.Show("创建目录失败：" + ex.Message, AppConfig.AppName, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private async Task ChooseFolder()
    {
        var dialog = new OpenFolderDialog { Title = "选择个人档案文件夹" };
        // If the dialog is cancelled or returns an empty name, nothing is scanned.
        if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(dialog.FolderName))
            return;
        var path = dialog.FolderName;

        // The dialog only appears for broad folders, and any answer other than Yes aborts.
        if (IsBroadFolder(path) &&
            MessageBox.Show(
                $"「{path}」看起来是一个比较大的目录，可能包含大量普通文档。\n\n" +
                "路线三只会在本地建立索引；明显不相关的类型（压缩包/程序等）会自动忽略，不会分析。\n\n" +
                "推荐创建一个专门的「个人档案」子目录，只放证件、证书、成绩单等正式资料。\n\n" +
                "仍然使用这个目录吗？",
                "建议使用专门的档案目录",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        await StartScanAsync(path);
    }

    private async Task StartScanAsync(string path)
    {
        // Set before the try, so the finally block always clears it, whatever the outcome.
        IsBusy = true;
        ShowResult = false;
        try
        {
            // The root must change before Service is read so the scan runs against the new folder.
            AppServices.SetRoot(path);
            var service = AppServices.Service;
            _cts = new CancellationTokenSource();
            IsScanning = true;
            ShowProgress = true;
            ProgressMax = 1;
            ProgressValue = 0;
            BusyText = "正在建立你的档案索引…";

            // Progress<T> posts callbacks to the context captured here, the UI thread when called
            // from a command, so these property sets are UI-safe.
            var progress = new Progress<ScanProgress>(p =>
            {
                // When Total is 0 the maximum stays 1 and the text leaves out the counts.
                ProgressMax = Math.Max(p.Total, 1);
                ProgressValue = p.Current;
                BusyText = p.Total > 0
                    ? $"正在建立你的档案索引\n已扫描 {p.Current} / {p.Total}"
                    : "正在建立你的档案索引…";
            });

            var result = await service.ScanAsync(progress, _cts.Token);
            ShowProgress = false;
            IsScanning = false;

            var parts = new List<string>();
            if (result.Added > 0) parts.Add($"发现新文件：{result.Added}");
            if (result.Changed > 0) parts.Add($"变化：{result.Changed}");
            if (result.Duplicates > 0) parts.Add($"重复：{result.Duplicates}");
            if (result.Ignored > 0) parts.Add($"忽略：{result.Ignored}");
            // Fallback so the summary list is never empty when no count is nonzero.
            if (parts.Count == 0) parts.Add($"已索引：{result.IndexedFiles}");

            await service.GetFileStatsAsync();

            ResultText = "扫描完成\n\n" + string.Join("\n", parts) +
                         $"\n已索引：{result.IndexedFiles}" +
                         "\n\n新资料会自动整理：AI 阅读 → 形成档案记录候选 → 你确认后进入正式档案。";
            ShowResult = true;
        }
        catch (OperationCanceledException)
        {
            // A cancel shows its message in the result panel instead of an error dialog.
            ShowProgress = false;
            IsScanning = false;
            ResultText = "扫描已取消。\n\n你可以稍后在「档案文件」页重新扫描，或重新选择目录。";
            ShowResult = true;
        }
        catch (Exception ex)
        {
            // ShowResult stays false from the start of the scan, so only the message box reports
            // the error.
            ShowProgress = false;
            IsScanning = false;
            MessageBox.Show("初始化档案库失败：" + ex.Message, AppConfig.AppName, MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void CancelScan()
    {
        // This only requests a stop; the scan ends when ScanAsync throws
        // OperationCanceledException. A progress report that arrives later can overwrite this
        // text.
        _cts?.Cancel();
        BusyText = "正在停止…";
    }

    [RelayCommand]
    private void EnterHome()
    {
        _navigate("home");
    }

    [RelayCommand]
    private void OpenHelp()
    {
        MessageBox.Show(
            "案同学（本地优先）\n\n" +
            "• 档案只存在你自己的电脑上\n" +
            "• 程序不会自动扫描整个电脑\n" +
            "• 原始文件永远不会被修改或删除\n" +
            "• 放进档案目录的资料会自动整理：AI 阅读后形成记录候选，你确认后才进入正式档案\n" +
            "• 自动整理受费用保险丝保护，达到安全上限会暂停，绝不无限烧钱",
            "使用说明",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }
}
