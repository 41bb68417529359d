/*
 * Tracks per-instance counters for AI calls, images, PDF pages and accumulated cost, and throws
 * AiBudgetExceededException once a cap is hit. Callers check before the work with CheckBeforeCall,
 * CheckImage and CheckPage, then report the cost afterwards through RecordCall. Only RecordCall
 * advances the call count, and nothing resets the counters or the Exceeded flag.
 */
namespace Lanvetec.Infrastructure.AI;

/// <summary>
/// 开发阶段的 AI 防滥用预算守卫：限制调用次数 / 图片 / PDF 页数 / 累计费用，防止调试 AI 时意外烧钱。
/// 任一上限先到都会抛 <see cref="AiBudgetExceededException"/> 阻止继续调用。
/// </summary>
public sealed class AiBudget
{
    private const int MaxCalls = 60;
    private const int MaxImages = 200;
    private const int MaxPages = 1000;
    private const double MaxCostCny = 2d;

    public int CallsUsed { get; private set; }
    public double CostUsed { get; private set; }   // 累计 ¥
    public int ImagesUsed { get; private set; }
    public int PagesUsed { get; private set; }
    public bool Exceeded { get; private set; }
    public string? ExceedReason { get; private set; }

    public void CheckBeforeCall()
    {
        // The 61st check fails, because after 60 RecordCall calls CallsUsed is 60, which already
        // meets the cap.
        if (CallsUsed >= MaxCalls)
        {
            Exceeded = true;
            ExceedReason = $"本任务已达到开发阶段安全限制（最多 {MaxCalls} 次AI调用），没有继续产生费用。";
            throw new AiBudgetExceededException(ExceedReason);
        }
    }

    public void CheckImage()
    {
        if (ImagesUsed >= MaxImages)
        {
            Exceeded = true;
            ExceedReason = $"本任务图片分析数量已达安全限制（{MaxImages} 张），没有继续产生费用。";
            throw new AiBudgetExceededException(ExceedReason);
        }
        // The image is counted before it is analysed, so a failed analysis still uses up one slot.
        ImagesUsed++;
    }

    public void CheckPage()
    {
        if (PagesUsed >= MaxPages)
        {
            Exceeded = true;
            ExceedReason = $"本任务PDF页数已达安全限制（{MaxPages} 页），没有继续产生费用。";
            throw new AiBudgetExceededException(ExceedReason);
        }
        PagesUsed++;
    }

    public void RecordCall(double costCny)
    {
        CallsUsed++;
        CostUsed += costCny;
        // The cost that crosses the cap is still added first: at 1.90 spent, a 0.15 call brings
        // CostUsed to 2.05 and throws after that call was already made.
        if (CostUsed >= MaxCostCny)
        {
            Exceeded = true;
            ExceedReason = $"本任务已达到开发阶段安全限制（累计费用上限 ¥{MaxCostCny:F2}），没有继续产生费用。";
            throw new AiBudgetExceededException(ExceedReason);
        }
    }
}

public sealed class AiBudgetExceededException : Exception
{
    public AiBudgetExceededException(string message) : base(message) { }
}
