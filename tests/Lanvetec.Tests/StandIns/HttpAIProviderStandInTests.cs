using Lanvetec.Core.AI;
using Lanvetec.Infrastructure.AI;
using Lanvetec.Infrastructure.Data;
using Lanvetec.Infrastructure.Logging;
using Lanvetec.StandIns;
using Xunit;

namespace Lanvetec.Tests.StandIns;

/// <summary>HttpAIProvider against the AI backend stand-in, whose answers come from MockAIProvider.</summary>
public sealed class HttpAIProviderStandInTests
{
    [Fact]
    public async Task Query_plan_comes_back_through_the_envelope_as_the_mock_plans_it()
    {
        await using var server = StandInServer.Start(0, "demo", "demo-pass");
        var dir = Directory.CreateTempSubdirectory("lanvetec-ai-").FullName;
        var db = new ArchiveDatabase(Path.Combine(dir, "archive.db"));
        var ai = new HttpAIProvider(new HttpClient(), db, new FileLogger(Path.Combine(dir, "logs")), StandInServer.BaseUrl(server), "task-plan");
        const string question = "我获得的最高级别的奖是什么？";

        var response = await ai.QueryPlanAsync(new QueryPlanRequest { Query = question }, CancellationToken.None);

        var expected = MockAIProvider.BuildPlan(question);
        Assert.Equal("max", response.Plan!.Intent);
        Assert.Equal(System.Text.Json.JsonSerializer.Serialize(expected), System.Text.Json.JsonSerializer.Serialize(response.Plan));
        // The envelope's usage block is what the provider records.
        var usage = Assert.Single(db.GetAiUsage(10), u => u.TaskId == "task-plan");
        Assert.True(usage.Success);
        Assert.Equal("query_plan", usage.Operation);
        Assert.Equal("mock", usage.Model);
    }
}
