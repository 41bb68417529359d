/*
 * Implements the ingest billing hook in three steps. ConfirmBatchAsync prices a whole batch up
 * front from quotes, checks the wallet and asks the user before anything is charged.
 * BeginFileAsync then opens one billing session per file and returns its ticket, feature code and
 * reference id. EndFileAsync closes that session with whether AI was used. When the billing gate
 * is inactive, each gate lets the work proceed with no session.
 */
using System.Windows;
using Lanvetec.Core.Models;
using Lanvetec.Core.Services;
using Lanvetec.Infrastructure.Services;

namespace Lanvetec.App.Services;

/// <summary>资料入库计费钩子（App 层实现，Core 不依赖 Studio）。含整批预确认，避免静默大额扣费。</summary>
public sealed class ArchiveBillingHook : IArchiveBillingHook
{
    public async Task<BatchBillingGateResult> ConfirmBatchAsync(IReadOnlyList<ArchiveFile> files, CancellationToken ct)
    {
        // With billing inactive, or without a billing adapter or wallet, the batch proceeds with
        // no estimate and no prompt.
        if (!StudioBillingGate.Active) return new BatchBillingGateResult { Proceed = true };
        var adapter = AppServices.StudioBilling;
        var wallet = AppServices.StudioWallet;
        if (adapter == null || wallet == null)
            return new BatchBillingGateResult { Proceed = true };

        // At most 12 files are quoted, which limits quote calls; for 30 files only the first 12
        // are priced and the prompt says so.
        const int MaxQuote = 12;
        try
        {
            long estMin = 0;
            int n = Math.Min(files.Count, MaxQuote);
            for (var i = 0; i < n; i++)
            {
                ct.ThrowIfCancellationRequested();
                var f = files[i];
                var feature = ArchiveService.FeatureCodeFor(ArchiveService.GuessContentKind(f));
                var quote = await adapter.QuoteAsync(feature, $"ingest:{f.FileId}:{Guid.NewGuid():N}", ct);
                // MaxCredits is preferred over MinCredits, so a quote with max 50 and min 20 adds
                // 50; a quote with neither adds 0.
                estMin += quote.MaxCredits ?? quote.MinCredits ?? 0;
            }
            // An estimate of zero means nothing to charge, so no prompt is shown.
            if (estMin == 0)
                return new BatchBillingGateResult { Proceed = true };

            var balance = double.NaN;
            // A failed balance lookup leaves NaN, which skips the balance check below.
            try { balance = (await wallet.GetBalanceAsync(ct)).Balance; } catch { }
            // Example: an estimate of 120 against a balance of 80 pauses the batch with a top-up
            // message instead of asking.
            if (!double.IsNaN(balance) && balance < estMin)
            {
                return new BatchBillingGateResult
                {
                    Proceed = false,
                    Paused = true,
                    Message = $"需要约 {estMin} Credits，当前余额 {balance:0.#} Credits。\n\n云端智能整理已暂停（本地功能不受影响）。可充值积分后再试。",
                };
            }

            var tail = files.Count > MaxQuote ? $"前 {MaxQuote} 份预计消耗：约 {estMin} Credits（后续按实际计费）" : $"预计消耗：约 {estMin} Credits";
            var text = $"发现 {files.Count} 份资料待智能整理（云端 AI 理解）。\n{tail}\n当前余额：{balance:0.#} Credits\n\n100 Credits = ¥1。是否开始？";
            var go = ShowConfirmOnUi(text);
            return go
                ? new BatchBillingGateResult { Proceed = true }
                : new BatchBillingGateResult { Proceed = false, Paused = false, Message = "已取消本次智能整理。" };
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the caller stops, instead of turning it into a paused
            // result.
            throw;
        }
        catch
        {
            // Any other failure, whether a quote, the wallet or the prompt, pauses the batch
            // rather than running it unpriced.
            return new BatchBillingGateResult
            {
                Proceed = false,
                Paused = true,
                Message = "计费服务暂时不可用，智能整理已暂停，请稍后重试。",
            };
        }
    }

    /// <summary>
    /// Each file gets a fresh reference id and a session opened without its own confirmation
    /// prompt.
    /// </summary>
    public async Task<FileBillingGateResult> BeginFileAsync(ArchiveFile file, CancellationToken ct)
    {
        if (!StudioBillingGate.Active) return new FileBillingGateResult { Proceed = true };
        var feature = ArchiveService.FeatureCodeFor(ArchiveService.GuessContentKind(file));
        var refId = $"ingest:{file.FileId}:{Guid.NewGuid():N}";
        var session = await StudioBillingGate.BeginAsync(feature, refId, "智能整理「" + file.Filename + "」", false);
        if (!session.Proceed)
            return new FileBillingGateResult
            {
                Proceed = false,
                Paused = true,
                Message = string.IsNullOrWhiteSpace(session.Message) ? "计费服务暂时不可用，智能整理已暂停。" : session.Message,
            };
        // A session that proceeds but carries no execution ticket is treated as the service being
        // unavailable.
        if (string.IsNullOrWhiteSpace(session.ExecutionTicket))
            return new FileBillingGateResult
            {
                Proceed = false,
                Paused = true,
                Message = "计费服务暂时不可用，智能整理已暂停，请稍后重试。",
            };
        // The feature code and reference id are returned so that EndFileAsync finishes the session
        // with the same values it was opened with.
        return new FileBillingGateResult
        {
            Proceed = true,
            Session = session,
            Ticket = session.ExecutionTicket,
            FeatureCode = feature,
            ReferenceId = refId,
        };
    }

    public async Task EndFileAsync(FileBillingGateResult gate, bool aiUsed, CancellationToken ct)
    {
        // When no session was opened, only the execution ticket context is cleared.
        if (gate.Session is StudioBillingGate.BillingSession session)
            await StudioBillingGate.FinishAsync(session, gate.FeatureCode, gate.ReferenceId, aiUsed);
        else
            Lanvetec.Infrastructure.Studio.ExecutionTicketContext.Clear();
    }

    private static bool ShowConfirmOnUi(string text)
    {
        // Called off the UI thread, the message box is marshalled through the dispatcher, and
        // Invoke blocks until the user answers.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            return dispatcher.Invoke(() =>
                MessageBox.Show(text, "费用确认", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes);
        }
        return MessageBox.Show(text, "费用确认", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes;
    }
}
