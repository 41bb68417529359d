/*
 * Drives the whole scan-and-organise path once, with the AI reached through HttpAIProvider at a
 * local StandInServer. It then checks the confirmed records and the file statuses, that a second
 * pass analyses nothing, and that a successful analyze call was logged as AI usage.
 */
using Lanvetec.Core.Models;
using Lanvetec.StandIns;
using Lanvetec.Tests.Infrastructure;
using Xunit;

namespace Lanvetec.Tests.StandIns;

public sealed class ArchivePipelineOverHttpTests
{
    [Fact]
    public async Task Archive_is_organised_through_HttpAIProvider_and_the_AI_backend_stand_in()
    {
        await using var server = StandInServer.Start(0, "demo", "demo-pass");
        using var f = new ArchiveFixture(StandInServer.BaseUrl(server));

        // Both fixture files are new to the empty database, so the first scan adds two.
        var scan = await f.Service.ScanAsync(null, CancellationToken.None);
        Assert.Equal(2, scan.Added);

        var organised = await f.Service.AutoOrganizeAsync(null, CancellationToken.None);
        Assert.Equal(2, organised.Analyzed);
        Assert.Equal(0, organised.Failed);

        var records = await f.Service.GetRecordsAsync(RecordStatus.Confirmed);
        // The enrolment certificate yields an Education record titled with its school; the award
        // certificate yields exactly one Award record.
        Assert.Contains(records, r => r.RecordType == RecordType.Education && r.Title.Contains("华东理工大学附属中学"));
        var award = Assert.Single(records, r => r.RecordType == RecordType.Award);
        Assert.Contains("一等奖", award.Title);
        Assert.All(await f.Service.GetFilesAsync(), file => Assert.Equal(FileStatus.ANALYZED, file.Status));

        // A second pass finds nothing new to organise.
        var again = await f.Service.AutoOrganizeAsync(null, CancellationToken.None);
        Assert.Equal(0, again.Analyzed);
        // The usage log read back must hold a successful analyze call.
        Assert.Contains(f.Db.GetAiUsage(50), u => u.Operation.Contains("analyze") && u.Success);
    }
}
