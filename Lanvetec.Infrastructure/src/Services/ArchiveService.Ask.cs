using Lanvetec.Core.Models;

namespace Lanvetec.Infrastructure.Services;

public sealed partial class ArchiveService
{
    /// <summary>问我的档案：本地快路 → Query Planner → 本地执行 → Answer Composer（见 AskArchiveAsync）。</summary>
    public Task<AskResult> AskAsync(string query, CancellationToken ct, bool forceAi = false)
        => AskArchiveAsync(query, forceAi, ct);
}
