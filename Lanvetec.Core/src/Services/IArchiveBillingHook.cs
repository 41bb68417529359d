/*
 * Billing gate around archive analysis: a batch is confirmed first, then each file opens a gate
 * that EndFileAsync closes, reporting whether AI was used.
 */
using Lanvetec.Core.Models;

namespace Lanvetec.Core.Services;

/// <summary>v1.7.5 积分化预留口；计费逻辑后续接入此接口，不在档案核心链路直接 if/else。</summary>
public interface IArchiveBillingHook
{
    Task<BatchBillingGateResult> ConfirmBatchAsync(IReadOnlyList<ArchiveFile> files, CancellationToken ct);
    Task<FileBillingGateResult> BeginFileAsync(ArchiveFile file, CancellationToken ct);
    Task EndFileAsync(FileBillingGateResult gate, bool aiUsed, CancellationToken ct);
}
