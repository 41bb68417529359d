using System.IO;
using Lanvetec.Core.Models;
using Lanvetec.Core.Services;
using Lanvetec.Infrastructure.AI;
using Lanvetec.Infrastructure.Data;
using Lanvetec.Infrastructure.Forms;
using Lanvetec.Infrastructure.Logging;
using Lanvetec.Infrastructure.Parsing;
using Lanvetec.Infrastructure.Scanning;
using Lanvetec.Infrastructure.Services;
using Lanvetec.Infrastructure.Settings;
using Lanvetec.Infrastructure.Studio;

namespace Lanvetec.App.Services;

/// <summary>
/// 组合根：创建设置、日志、档案数据库、费用账本、氡辰工作室账号与计费适配器和档案服务，
/// 并发出页面订阅的档案变化 / 自动整理事件。数据文件都在 %APPDATA%\Lanvetec 下（与 settings.json 同处）。
/// </summary>
public static class AppServices
{
    private static readonly SettingsStore _settingsStore;
    private static readonly CostLedger _ledger;
    private static readonly StudioAccountService _studioAccount;

    /// <summary>%APPDATA%\Lanvetec，与 SettingsStore 的 settings.json 同一目录。</summary>
    private static string DataDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Lanvetec");

    public static AppSettings Settings { get; }
    internal static FileLogger Log { get; }
    public static ArchiveDatabase Db { get; }
    public static IStudioWalletAdapter? StudioWallet { get; }
    public static IStudioBillingAdapter? StudioBilling { get; }

    /// <summary>档案服务（真实 ArchiveService）；组装失败时为 null，页面据此不做任何操作。</summary>
    // Typed ArchiveService because ArchiveBillingFlows takes it as one.
    public static ArchiveService? Service { get; private set; }

    /// <summary>档案目录里的文件有变化（添加、移除来源等），首页据此重新扫描。</summary>
    public static event Action? ArchiveFilesChanged;
    /// <summary>自动整理有新进度或已结束。</summary>
    public static event Action? AutoOrganizeChanged;

    static AppServices()
    {
        _settingsStore = new SettingsStore();
        Settings = _settingsStore.Load();
        Log = new FileLogger(Path.Combine(DataDir, "logs"));
        Db = new ArchiveDatabase(Path.Combine(DataDir, "archive.db"));
        _ledger = new CostLedger(Db, Log);

        // Account calls read the address on every request, so a changed setting applies at once.
        _studioAccount = new StudioAccountService(() => Settings.AuthBaseUrl);
        StudioWallet = new StudioWalletAdapter(_studioAccount);
        StudioBilling = new StudioBillingAdapter(_studioAccount);

        try
        {
            Service = new ArchiveService(Db, new FileScanner(Db, Log), new DocumentParserFactory(), new FieldExtractor(),
                new IFormFiller[] { new DocxFiller(), new XlsxFiller() }, _ledger, Log, _settingsStore)
            {
                // Cloud organizing asks the App's billing gate before a batch and around every file.
                ArchiveBillingHook = new ArchiveBillingHook(),
                // Usage goes to the AI backend; the address is read at each report.
                StudioUsageReporter = new StudioUsageAdapter(() => Settings.BackendUrl),
                StudioUserIdProvider = () => string.IsNullOrWhiteSpace(Settings.StudioUserId) ? null : Settings.StudioUserId,
                StudioAccountProvider = () => _studioAccount,
            };
        }
        catch (Exception ex)
        {
            Log.Error("档案服务组装失败", ex);
            Service = null;
        }
    }

    /// <summary>
    /// The service saves the root first; the App's own settings are saved last, so they keep
    /// everything else the App changed since the service loaded its copy.
    /// </summary>
    public static void SetRoot(string path)
    {
        Service?.SetRootPath(path);
        Settings.RootPath = path;
        SaveSettings();
    }

    public static void SaveSettings() => _settingsStore.Save(Settings);

    public static void NotifyFilesChanged() => ArchiveFilesChanged?.Invoke();

    /// <summary>
    /// Runs auto-organize in the background and raises AutoOrganizeChanged on each progress report
    /// and once when it ends. The service itself refuses a second concurrent run.
    /// </summary>
    public static void StartAutoOrganize()
    {
        var service = Service;
        if (service is null) return;
        var progress = new Progress<AutoOrganizeState>(_ => AutoOrganizeChanged?.Invoke());
        _ = Task.Run(async () =>
        {
            try
            {
                var result = await service.AutoOrganizeAsync(progress, CancellationToken.None);
                Log.Info($"自动整理结束 analyzed={result.Analyzed} failed={result.Failed} pause={result.PauseReason}");
            }
            catch (Exception ex)
            {
                Log.Error("自动整理失败", ex);
            }
            finally
            {
                AutoOrganizeChanged?.Invoke();
            }
        });
    }
}
