/*
 * Writes two text documents into a temporary root, one of them in a subfolder, and wires an
 * ArchiveService over a database, a logger and a settings file kept in a second temporary
 * directory. OrganisedAsync scans, then organises, and returns the fixture so that a test can
 * await it straight after construction. Dispose releases pooled SQLite connections and then
 * deletes both directories.
 */
using Lanvetec.Core.Services;
using Lanvetec.Infrastructure.AI;
using Lanvetec.Infrastructure.Data;
using Lanvetec.Infrastructure.Forms;
using Lanvetec.Infrastructure.Logging;
using Lanvetec.Infrastructure.Parsing;
using Lanvetec.Infrastructure.Scanning;
using Lanvetec.Infrastructure.Services;
using Lanvetec.Infrastructure.Settings;

namespace Lanvetec.Tests.Infrastructure;

/// <summary>An ArchiveService joined the way the App joins it, on temporary paths, the AI through HttpAIProvider at
/// the stand-in started at aiBaseUrl.</summary>
public sealed class ArchiveFixture : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("lanvetec-root-").FullName;
    public string Data { get; } = Directory.CreateTempSubdirectory("lanvetec-data-").FullName;
    public ArchiveDatabase Db { get; }
    public FileLogger Log { get; }
    public ArchiveService Service { get; }

    public ArchiveFixture(string aiBaseUrl)
    {
        // Both documents name the same person; the enrolment one carries student id 20190123 and
        // the school name that later tests expect back in answers and in filled forms.
        File.WriteAllText(Path.Combine(Root, "学籍证明.txt"), "学籍证明\n姓名：张小明\n学号：20190123\n学校：华东理工大学附属中学\n专业：理科实验班\n2019年9月至2022年6月在校就读。");
        Directory.CreateDirectory(Path.Combine(Root, "获奖"));
        File.WriteAllText(Path.Combine(Root, "获奖", "化学竞赛.txt"), "获奖证书\n姓名：张小明\n全国高中学生化学竞赛省级赛区一等奖\n颁发单位：中国化学会\n2021年5月20日");

        var log = Log = new FileLogger(Path.Combine(Data, "logs"));
        Db = new ArchiveDatabase(Path.Combine(Data, "archive.db"));
        var settings = new SettingsStore(Path.Combine(Data, "settings.json"));
        Service = new ArchiveService(Db, new FileScanner(Db, log), new DocumentParserFactory(), new FieldExtractor(),
            new IFormFiller[] { new DocxFiller(), new XlsxFiller() }, new CostLedger(Db, log), log, settings)
        {
            // A new HttpAIProvider with its own HttpClient is built for each task id; it shares
            // the fixture's database and logger and always calls aiBaseUrl.
            ProviderFactory = taskId => new HttpAIProvider(new HttpClient(), Db, log, aiBaseUrl, taskId),
        };
        Service.SetRootPath(Root);
    }

    /// <summary>Scans the root and organises it, as the first showing of the home page does.</summary>
    public async Task<ArchiveFixture> OrganisedAsync()
    {
        await Service.ScanAsync(null, CancellationToken.None);
        await Service.AutoOrganizeAsync(null, CancellationToken.None);
        return this;
    }

    public void Dispose()
    {
        // Pooled connections can keep archive.db open, which would stop the data directory from
        // being deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        // Cleanup is best effort: an IOException leaves the directories behind instead of failing
        // the test, and if deleting Root throws, Data is not tried.
        try { Directory.Delete(Root, true); Directory.Delete(Data, true); } catch (IOException) { }
    }
}
