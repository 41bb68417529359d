/*
 * Checks that AskIntentClassifier.ClassifyLocal sends each sample question to its route; a
 * question asking which images suit a purpose goes to Complex, not to the local image inventory.
 */
using Lanvetec.Core.Configuration;
using Xunit;

namespace Lanvetec.Tests.Core;

public class AskIntentClassifierTests
{
    [Theory]
    [InlineData("我有哪些图片？", AskRouteKind.LocalImageInventory)]
    [InlineData("还有多少文件没整理完", AskRouteKind.LocalIntelligenceStatus)]
    [InlineData("我的证件照", AskRouteKind.LocalPortrait)]
    // 选择类问题需要 AI 看图，不能走本地清点
    [InlineData("有哪些图片适合当头像？", AskRouteKind.Complex)]
    [InlineData("我高中拿过哪些奖", AskRouteKind.Complex)]
    public void ClassifyLocal_sends_each_question_to_its_route(string query, AskRouteKind expected)
        => Assert.Equal(expected, AskIntentClassifier.ClassifyLocal(query));
}
