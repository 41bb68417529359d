/*
 * Checks that a question turned into a plan by MockAIProvider.BuildPlan, then run through
 * LocalQueryExecutor.Execute over in-memory data, gives the expected answers: the widest-scoped
 * award for a highest-award question, and only the confirmed value for an identity question.
 */
using System.Text.Json;
using Lanvetec.Core.Models;
using Lanvetec.Infrastructure.AI;
using Lanvetec.Infrastructure.Archive;
using Xunit;

namespace Lanvetec.Tests.Infrastructure;

public class LocalQueryTests
{
    /// <summary>
    /// Builds a confirmed award whose scope sits under the "award_scope" key of AttributesJson, the
    /// attribute this test relies on for ranking.
    /// </summary>
    private static ArchiveRecord Award(long id, string title, string scope) => new()
    {
        RecordId = id, RecordType = RecordType.Award, Title = title, Status = RecordStatus.Confirmed,
        StartDate = "2021-05-01", AttributesJson = JsonSerializer.Serialize(new Dictionary<string, string> { ["award_scope"] = scope }),
    };

    [Fact]
    public void Highest_award_question_is_planned_then_answered_with_the_widest_scope()
    {
        var plan = MockAIProvider.BuildPlan("我获得的最高级别的奖是什么？");
        Assert.Equal("max", plan.Intent);

        var records = new List<ArchiveRecord>
        {
            Award(1, "市级三好学生", "市级"),
            Award(2, "全国大学生数学竞赛一等奖", "国家级"),
            Award(3, "省级优秀团员", "省级"),
            new() { RecordId = 4, RecordType = RecordType.Education, Title = "某大学本科", Status = RecordStatus.Confirmed },
        };
        var result = LocalQueryExecutor.Execute(plan, records, new List<UserIdentity>(), new List<ArchiveFile>());

        // The education record is not an award, so three records count as matched while only one
        // top row comes back.
        var row = Assert.Single(result.Rows);
        Assert.Equal(2, row.RecordId);
        Assert.Equal(3, result.TotalMatched);

        // A middle school's school-level award ranks as School, below a college award, not as a university's.
        records = [Award(5, "第一中学校级三好学生", "中学校级"), Award(6, "学院优秀学生", "院级")];
        Assert.Equal(6, Assert.Single(LocalQueryExecutor.Execute(plan, records, new List<UserIdentity>(), new List<ArchiveFile>()).Rows).RecordId);
    }

    [Fact]
    public void Identity_question_reads_only_confirmed_identity()
    {
        var plan = MockAIProvider.BuildPlan("我的手机号是多少");
        var identity = new List<UserIdentity>
        {
            new() { Key = "phone", Value = "13800000000", VerificationStatus = UserIdentity.StatusConfirmed },
            new() { Key = "phone", Value = "13900000000", VerificationStatus = "candidate" },
        };
        // Both entries share the "phone" key; only the one marked StatusConfirmed may reach
        // IdentityHits, so the candidate value must be ignored.
        var result = LocalQueryExecutor.Execute(plan, new List<ArchiveRecord>(), identity, new List<ArchiveFile>());
        Assert.Equal("13800000000", result.IdentityHits["phone"]);
    }
}
