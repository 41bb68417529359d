/*
 * Holds the two pieces of state that BuildFactSummaries carries along: the summaries in order and
 * the keys already added.
 */
using Lanvetec.Core.AI;

namespace Lanvetec.Infrastructure.Services;

public sealed partial class ArchiveService
{
    /// <summary>BuildFactSummaries 的累加状态：按 cat|key|value 去重后的事实摘要。</summary>
    private struct FactAccumulator
    {
        public List<FactSummary> list;
        public HashSet<string> seen;
    }
}
