/*
 * Holds the state of one auto-organize run: the owning service, the progress sink, the
 * cancellation token, the result being filled and whether cloud billing was already confirmed.
 * BuildCreditItem turns a file into a credit estimate from its guessed content kind, estimated AI
 * cost, cache state and page count, where a missing or zero page count counts as one page.
 */
using Lanvetec.Core.Models;
using Lanvetec.Core.Services;

namespace Lanvetec.Infrastructure.Services;

public sealed partial class ArchiveService
{
    /// <summary>一次自动整理：AutoOrganizeAsync 创建并运行它，RunAsync（ArchiveService.AutoOrganizeLoop.cs）是整理循环。</summary>
    private sealed partial class AutoOrganizeRun
    {
        private readonly ArchiveService Organizer;
        private readonly IProgress<AutoOrganizeState>? progress;
        private CancellationToken CancellationToken { get; }
        internal AutoOrganizeResult Result { get; } = new();
        /// <summary>本次运行的云端计费确认只做一次。</summary>
        private bool cloudBillingConfirmed;
        private Func<ArchiveFile, CreditBatchItem>? CreditItemSelector;

        /// <summary>
        /// The constructor only stores its arguments; the run does no work until it is started.
        /// </summary>
        internal AutoOrganizeRun(ArchiveService organizer, IProgress<AutoOrganizeState>? progress, CancellationToken ct)
        {
            Organizer = organizer;
            this.progress = progress;
            CancellationToken = ct;
        }

        /// <summary>按内容类型与预估成本给一份资料估算积分；已有认知缓存的不计费。</summary>
        private CreditBatchItem BuildCreditItem(ArchiveFile file) => new()
        {
            FeatureCode = FeatureCodeFor(GuessContentKind(file)),
            EstimatedAiCostCny = Organizer.EstimateAiCostCny(file),
            Cached = Organizer.IsIntelligenceCached(file),
            Pages = Math.Max(1, file.PageCount ?? 1),
        };
    }
}
