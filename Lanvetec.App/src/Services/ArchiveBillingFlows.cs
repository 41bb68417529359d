/*
 * Runs a single-file re-analysis and, when billing is active and the file record is found, wraps
 * it in a billing session. The session's feature code comes from the file's guessed content kind,
 * and the user confirms before any charge. The session is finished afterwards with whether AI was
 * actually used. The short overload takes the service and database from AppServices.
 */
using Lanvetec.Infrastructure.Services;

namespace Lanvetec.App.Services;

/// <summary>档案入库类流程的一次性计费助手（单文件「重新理解」）。</summary>
public static class ArchiveBillingFlows
{
    public static Task ReanalyzeFileWithBillingAsync(long fileId, IProgress<Lanvetec.Core.Models.AnalysisProgress> progress, CancellationToken ct) =>
        ReanalyzeFileWithBillingAsync(AppServices.Service, AppServices.Db, fileId, progress, ct);

    public static async Task ReanalyzeFileWithBillingAsync(
        ArchiveService? service,
        Lanvetec.Infrastructure.Data.ArchiveDatabase? db,
        long fileId,
        IProgress<Lanvetec.Core.Models.AnalysisProgress> progress,
        CancellationToken ct)
    {
        // Without a service nothing runs and nothing is billed.
        if (service == null) return;

        var file = db?.GetFile(fileId);
        StudioBillingGate.BillingSession? billing = null;
        string? feature = null;
        string? reference = null;

        // If the gate is inactive or the file lookup returns null, the re-analysis runs with no
        // billing session.
        if (StudioBillingGate.Active && file != null)
        {
            feature = ArchiveService.FeatureCodeFor(ArchiveService.GuessContentKind(file));
            reference = $"ingest:{fileId}:{Guid.NewGuid():N}";
            billing = await StudioBillingGate.BeginAsync(
                feature, reference, "重新理解「" + file.Filename + "」", confirmFirst: true);
            if (!billing.Proceed)
            {
                // The "已取消" message marks a user cancellation, so it is not shown; other refusal
                // reasons are shown before returning.
                if (!string.IsNullOrWhiteSpace(billing.Message) && billing.Message != "已取消")
                    System.Windows.MessageBox.Show(billing.Message, "重新理解",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }
        }

        var aiUsed = false;
        try
        {
            aiUsed = (await service.ReanalyzeFileAsync(fileId, progress, ct)).AiUsed;
        }
        finally
        {
            // The finally block finishes the session even when re-analysis throws or is cancelled;
            // in that case aiUsed is still false.
            if (billing != null)
                await StudioBillingGate.FinishAsync(billing, feature ?? "", reference ?? "", aiUsed);
        }
    }
}
