/*
 * Exercises the review-side jobs of ArchiveService on a freshly organised fixture: confirming,
 * rejecting and editing records, settling field conflicts, confirming the proposed name as
 * identity anchor, tracking deleted and moved sources, rebuilding with a backup, listing tasks and
 * AI calls, counting changes between scans, and searching file contents. Each test gets a new
 * instance, so the constructor starts a new server and fixture, and DisposeAsync tears both down.
 * The helpers write extra files into the root before organising and move files into subfolders.
 */
using Lanvetec.Core.Models;
using Lanvetec.StandIns;
using Lanvetec.Tests.Infrastructure;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace Lanvetec.Tests.StandIns;

/// <summary>The jobs on an organised archive: review, identity, sources, rebuild, transparency and file search,
/// through ArchiveService with the AI through HttpAIProvider at the stand-in.</summary>
public sealed class ArchiveReviewJobsTests : IAsyncLifetime
{
    private readonly WebApplication server = StandInServer.Start(0, "demo", "demo-pass");
    private readonly ArchiveFixture f;

    public ArchiveReviewJobsTests() => f = new(StandInServer.BaseUrl(server));

    public Task InitializeAsync() => Task.CompletedTask;
    /// <summary>
    /// The fixture is disposed first, then the server.
    /// </summary>
    public async Task DisposeAsync() { f.Dispose(); await server.DisposeAsync(); }

    private string At(string rel) => Path.Combine(f.Root, rel);

    /// <summary>
    /// Extra files must be written before OrganisedAsync, because that scans the root once and
    /// organises only what the scan found.
    /// </summary>
    private async Task OrganiseAsync(params (string Name, string Text)[] extra)
    {
        foreach (var (name, text) in extra) File.WriteAllText(At(name), text);
        await f.OrganisedAsync();
    }

    /// <summary>
    /// The folder is created first because File.Move does not create missing directories; the file
    /// keeps its name inside the new folder.
    /// </summary>
    private void MoveIntoFolder(string name, string folder)
    {
        Directory.CreateDirectory(At(folder));
        File.Move(At(name), At(Path.Combine(folder, name)));
    }

    [Fact]
    public async Task Records_are_confirmed_rejected_edited_conflicts_settled_and_a_failed_analysis_listed()
    {
        // 坏文件.docx holds plain text and fails to parse; 转学证明.txt repeats the enrolment certificate
        // with another student id (20190999) and major, so conflicts arise on student_id and
        // major.
        await OrganiseAsync(("坏文件.docx", "不是 Word 文件"),
            ("转学证明.txt", "学籍证明\n姓名：张小明\n学号：20190999\n学校：华东理工大学附属中学\n专业：文科实验班\n2019年9月至2022年6月在校就读。"));
        Assert.Equal("坏文件.docx", Assert.Single(await f.Service.GetFailedAnalysisAsync()).FileName);

        var conflicts = await f.Service.GetOpenConflictsAsync();
        var major = Assert.Single(conflicts, c => c.Field == "major");
        // Choosing side "b" settles major to 文科实验班, the value from 转学证明.txt, as the final check
        // shows.
        await f.Service.ResolveConflictAsync(major.ConflictId, "b");
        await f.Service.DeferConflictAsync(Assert.Single(conflicts, c => c.Field == "student_id").ConflictId);
        var pending = await f.Service.GetPendingSummaryAsync();
        // The tuple is (open conflicts, deferred conflicts, failed files), and each count is one
        // at this point.
        Assert.Equal((1, 1, 1), (pending.OpenConflicts, pending.DeferredConflicts, pending.FailedFiles));

        var award = Assert.Single(await f.Service.GetRecordsAsync(type: RecordType.Award));
        // After this edit, the confirm and the reject, no conflict is left open.
        await f.Service.UpdateRecordAttributeAsync(major.RecordId, "student_id", "20190123");
        await f.Service.ConfirmRecordsAsync(new[] { major.RecordId });
        await f.Service.RejectRecordsAsync(new[] { award.RecordId });

        Assert.Empty(await f.Service.GetOpenConflictsAsync());
        // A single record is now confirmed: the education record, holding the settled major and
        // the edited id.
        var edu = Assert.Single(await f.Service.GetRecordsAsync(RecordStatus.Confirmed)).Attributes();
        Assert.Equal(("文科实验班", "20190123"), (edu["major"], edu["student_id"]));
        Assert.Equal(award.RecordId, Assert.Single(await f.Service.GetRecordsAsync(RecordStatus.Rejected)).RecordId);
    }

    [Fact]
    public async Task Proposed_name_confirmed_becomes_the_identity_anchor()
    {
        await OrganiseAsync();
        // Organising proposes the name found in the documents but does not confirm it, so no
        // anchor exists yet.
        var name = Assert.Single(await f.Service.GetIdentityAsync(), i => i.Key == "name");
        Assert.Equal(("张小明", "proposed"), (name.Value, name.VerificationStatus));
        Assert.Null(await f.Service.GetIdentityAnchorAsync());

        // Once the name is confirmed it becomes the anchor, and the overview reports it as well.
        await f.Service.ConfirmIdentityAsync("name", true);
        Assert.Equal("张小明", (await f.Service.GetIdentityAnchorAsync())?.Value);
        Assert.Equal("张小明", (await f.Service.GetOverviewAsync()).IdentityAnchorName);
    }

    [Fact]
    public async Task Deleted_source_is_listed_missing_and_a_moved_one_relocated_to_its_new_path()
    {
        await OrganiseAsync();
        var edu = Assert.Single(await f.Service.GetRecordsAsync(type: RecordType.Education));
        // The evidence id is read before the move so that it can be relocated afterwards.
        var evidence = Assert.Single(await f.Service.GetRecordEvidenceAsync(edu.RecordId));
        File.Delete(At("获奖/化学竞赛.txt"));
        MoveIntoFolder("学籍证明.txt", "学籍");
        // The rescan marks both old paths as missing: the deleted award file and the enrolment
        // file, whose original path is now gone.
        await f.Service.ScanAsync(null, CancellationToken.None);
        Assert.Equal(2, (await f.Service.GetSourceMissingItemsAsync()).Count);

        // Pointing the evidence at the new path resolves it there, leaving only the deleted award
        // file missing, still listed with its award record.
        Assert.True(await f.Service.RelocateSourceAsync(evidence.EvidenceId, At("学籍/学籍证明.txt")));
        Assert.Equal(At("学籍/学籍证明.txt"), f.Service.ResolveSource(evidence.EvidenceId).FullPath);
        var missing = Assert.Single(await f.Service.GetSourceMissingItemsAsync());
        Assert.Equal("化学竞赛.txt", missing.FileName);
        Assert.Contains("一等奖", Assert.Single(missing.Records).Title);
    }

    [Fact]
    public async Task Rebuild_with_backup_brings_the_records_back_and_a_moved_file_keeps_its_attributes()
    {
        await OrganiseAsync();
        MoveIntoFolder("学籍证明.txt", "学籍");
        // After the move and the rescan, the enrolment file is known under its new path before the
        // rebuild runs.
        await f.Service.ScanAsync(null, CancellationToken.None);

        // The rebuild must succeed, leave a backup file at the path it returns, and bring back the
        // award record and the education record with the moved file's student id and period.
        var rebuilt = await f.Service.RebuildArchiveAsync(null, CancellationToken.None);
        Assert.True(rebuilt.Success, rebuilt.Message);
        Assert.True(File.Exists(rebuilt.BackupPath));
        var records = await f.Service.GetRecordsAsync(RecordStatus.Confirmed);
        Assert.Contains(records, r => r.RecordType == RecordType.Award);
        var edu = Assert.Single(records, r => r.RecordType == RecordType.Education).Attributes();
        Assert.Equal(("20190123", "2019年9月至2022年6月"), (edu["student_id"], edu["period"]));
    }

    [Fact]
    public async Task Tasks_and_ai_calls_are_listed_after_organising_and_the_status_counts_a_second_scan()
    {
        await OrganiseAsync();
        // The organise run leaves a successful SCAN task and two successful analyze calls, one for
        // each fixture file.
        Assert.Contains(await f.Service.GetRecentTasksAsync(), t => t.TaskType == "SCAN" && t.Status == "SUCCEEDED");
        Assert.Equal(2, (await f.Service.GetAiUsageAsync()).Count(u => u.Operation.Contains("analyze") && u.Success));

        // One file is added, one changed and one deleted, so the next scan's status counts one of
        // each.
        File.WriteAllText(At("在职证明.txt"), "在职证明\n兹证明张小明在我单位工作。");
        File.AppendAllText(At("学籍证明.txt"), "\n备注：已核对。");
        File.Delete(At("获奖/化学竞赛.txt"));
        await f.Service.ScanAsync(null, CancellationToken.None);
        var status = await f.Service.GetStatusAsync();
        Assert.Equal((1, 1, 1), (status.NewSinceLastScan, status.ChangedSinceLastScan, status.RemovedSinceLastScan));
    }

    [Fact]
    public async Task File_search_finds_a_file_by_a_word_inside_it()
    {
        await OrganiseAsync();
        // The searched phrase occurs only inside the award certificate's text and not in any file
        // name, so the hit comes from content search.
        Assert.Equal("化学竞赛.txt", Assert.Single(await f.Service.SearchFileLibraryAsync("中国化学会")).FileName);
    }
}
