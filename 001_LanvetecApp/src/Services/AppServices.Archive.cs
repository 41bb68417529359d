using Lanvetec.Core.Services;
using Lanvetec.Infrastructure.Forms;
using Lanvetec.Infrastructure.Parsing;
using Lanvetec.Infrastructure.Scanning;
using Lanvetec.Infrastructure.Services;
using Lanvetec.Infrastructure.Studio;

namespace Lanvetec.App.Services;

/// <summary>组合根中创建档案服务的部分：真实 ArchiveService 及其计费、用量上报与账号钩子。</summary>
public static partial class AppServices
{
    static partial void ComposeArchiveService()
    {
        var service = new ArchiveService(
            Db,
            new FileScanner(Db, Log),
            new DocumentParserFactory(),
            new FieldExtractor(),
            new IFormFiller[] { new DocxFiller(), new XlsxFiller() },
            _ledger,
            Log,
            _settingsStore)
        {
            // Cloud organizing asks the App's billing gate before a batch and around every file.
            ArchiveBillingHook = new ArchiveBillingHook(),
            // Usage goes to the AI backend; the address is read at each report.
            StudioUsageReporter = new StudioUsageAdapter(() => Settings.BackendUrl),
            StudioUserIdProvider = () => string.IsNullOrWhiteSpace(Settings.StudioUserId) ? null : Settings.StudioUserId,
            StudioAccountProvider = () => _studioAccount,
        };
        Service = service;
    }
}
