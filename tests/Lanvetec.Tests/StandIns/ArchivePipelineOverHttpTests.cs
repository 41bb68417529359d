using Lanvetec.Infrastructure.AI;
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
        using var f = new ArchiveFixture(null);
        var url = StandInServer.BaseUrl(server);
        f.Service.ProviderFactory = taskId => new HttpAIProvider(new HttpClient(), f.Db, f.Log, url, taskId);

        await ArchivePipelineTests.AssertScanOrganiseAndReadBack(f);
        Assert.Contains(f.Db.GetAiUsage(50), u => u.Operation.Contains("analyze") && u.Success);
    }
}
