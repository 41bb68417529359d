/*
 * Runs one automatic organize job as a loop of batches. Each pass rereads the pause flag under the
 * organizer's lock, takes up to ten pending candidates and asks the billing hook, if one is set,
 * to confirm the run once. It then reserves local credits for the batch's high estimate and
 * analyzes the files one by one, adding the counts to Result. Every state change goes through
 * SetAutoState and is echoed to the optional progress sink via ReadAutoState. A run ends by
 * returning with phase done, paused_user, paused_credits or paused_budget, or with an
 * OperationCanceledException.
 */
using Lanvetec.Core.Models;
using Lanvetec.Core.Services;
using Lanvetec.Infrastructure.Studio;

namespace Lanvetec.Infrastructure.Services;

public sealed partial class ArchiveService : IArchiveService
{
    private sealed partial class AutoOrganizeRun
    {
        internal async Task RunAsync()
        {
            while (true)
            {
                // Cancellation is checked once per pass here and again per file, and it surfaces
                // as an exception rather than as a paused phase.
                CancellationToken.ThrowIfCancellationRequested();
                bool pauseRequested;
                // The flag is copied under _autoLock so a pause set from another thread is read
                // consistently. Breaking here falls through to the paused_user write at the end.
                lock (Organizer._autoLock) { pauseRequested = Organizer._autoPauseRequested; }
                if (pauseRequested) break;

                var pending = Organizer.GetAutoCandidates();
                // An empty candidate list ends the run as done with 0/0, on the first pass or a
                // later one.
                if (pending.Count == 0)
                {
                    Organizer.SetAutoState(new AutoOrganizeState { Phase = "done", Processed = 0, Total = 0 });
                    progress?.Report(Organizer.ReadAutoState());
                    return;
                }

                // Only the first ten candidates are analyzed per pass, but total counts them all,
                // so the first pass of 25 reports progress against 25.
                var batch = pending.Take(10).ToList();
                var total = pending.Count;
                // processed restarts at zero on each pass, so Processed is counted within the
                // current pass against that pass's total.
                var processed = 0;

                // cloudBillingConfirmed is set after the first approval, so the hook is asked once
                // per run, with the whole pending list rather than one batch.
                if (!cloudBillingConfirmed && Organizer.ArchiveBillingHook is not null)
                {
                    var gateResult = await Organizer.ArchiveBillingHook.ConfirmBatchAsync(pending, CancellationToken);
                    if (!gateResult.Proceed)
                    {
                        Organizer.SetAutoState(new AutoOrganizeState
                        {
                            Phase = gateResult.Paused ? "paused_credits" : "paused_user",
                            Processed = 0, Total = total,
                            PauseReason = gateResult.Message ?? (gateResult.Paused
                                ? "计费服务暂时不可用，智能整理已暂停。"
                                : "已取消本次智能整理。")
                        });
                        progress?.Report(Organizer.ReadAutoState());
                        return;
                    }
                    cloudBillingConfirmed = true;
                }

                // CreditItemSelector is built from BuildCreditItem on first use and reused on
                // later passes.
                var estimate = Organizer._billing.EstimateBatch(batch.Select(CreditItemSelector ??= BuildCreditItem));
                CreditReservation? reservation = null;
                // A reservation is taken only when the high estimate is positive, developer
                // unlimited mode is off and local credits are active. Otherwise it stays null and
                // every later Release is skipped.
                if (estimate.High > 0 && !Organizer.DeveloperUnlimitedAi && Organizer.LocalCreditsActive)
                {
                    try
                    {
                        // A fresh GUID goes into the reference each time, so each pass makes its
                        // own reservation.
                        reservation = Organizer._billing.Reserve(Organizer._billing.DefaultSubject, "archive_ingest_batch",
                            $"batch:{Guid.NewGuid():N}", estimate.High, "批量智能整理预留");
                    }
                    catch (CreditInsufficientException ex)
                    {
                        // Insufficient credits end the run as paused_credits. The message shows
                        // the wallet balance (0 when no wallet is found) and the shortfall carried
                        // by the exception.
                        Result.PausedByBudget = true;
                        var wallet = Organizer._db.GetWallet(Organizer._billing.DefaultSubject.Type, Organizer._billing.DefaultSubject.Id);
                        Result.PauseReason = $"积分不足,暂时无法继续智能分析。\n当前余额:{wallet?.Balance ?? 0}\n本批预计还需:约 {ex.Needed} credits。";
                        Organizer.SetAutoState(new AutoOrganizeState { Phase = "paused_credits", Processed = 0, Total = total, PauseReason = Result.PauseReason });
                        progress?.Report(Organizer.ReadAutoState());
                        return;
                    }
                }

                Organizer.SetAutoState(new AutoOrganizeState
                {
                    Phase = "running", Processed = processed, Total = total, EstimateSummary = estimate.Summary
                });
                progress?.Report(Organizer.ReadAutoState());

                foreach (var file in batch)
                {
                    CancellationToken.ThrowIfCancellationRequested();
                    // This break leaves only the foreach. The pause is then reported by the
                    // after-batch check, which also releases the reservation.
                    lock (Organizer._autoLock) { if (Organizer._autoPauseRequested) break; }
                    Organizer.SetAutoState(new AutoOrganizeState
                    {
                        Phase = "running", Processed = processed, Total = total,
                        CurrentFile = file.Filename
                    });
                    progress?.Report(Organizer.ReadAutoState());

                    FileBillingGateResult? gate = null;
                    bool aiUsed = false;
                    try
                    {
                        // Files with cached intelligence skip the per-file gate, so gate stays
                        // null and no EndFileAsync call is made for them.
                        if (Organizer.ArchiveBillingHook is not null && !Organizer.IsIntelligenceCached(file))
                        {
                            gate = await Organizer.ArchiveBillingHook.BeginFileAsync(file, CancellationToken);
                            if (!gate.Proceed)
                            {
                                if (reservation is not null) Organizer._billing.Release(reservation);
                                Organizer.SetAutoState(new AutoOrganizeState
                                {
                                    Phase = "paused_credits",
                                    Processed = processed, Total = total,
                                    PauseReason = gate.Message ?? "计费服务暂时不可用，智能整理已暂停，请稍后重试。"
                                });
                                progress?.Report(Organizer.ReadAutoState());
                                return;
                            }
                            // The ticket context is opened only for a non-blank ticket, and the
                            // finally block clears it either way.
                            if (!string.IsNullOrWhiteSpace(gate.Ticket))
                                ExecutionTicketContext.Begin(gate.Ticket, gate.FeatureCode, gate.ReferenceId);
                        }

                        var outcome = await Organizer.AnalyzeOneFileAsync(file, null, CancellationToken);
                        // AiUsed is kept so EndFileAsync can settle the file according to whether
                        // AI was actually used.
                        aiUsed = outcome.AiUsed;
                        Result.Analyzed++;
                        Result.NewRecords += outcome.RecordsCreated;
                        Result.Conflicts += outcome.Conflicts;
                        processed++;
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is rethrown so the file is not counted as failed, and the
                        // finally block still settles its gate.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Any other error counts the file as processed and failed and marks it,
                        // and the batch goes on with the next file.
                        Result.Failed++;
                        processed++;
                        Organizer.MarkAnalysisFailed(file, ex.Message);
                        Organizer._log.Error($"自动整理文件失败 file={file.Filename} error={ex.Message}");
                    }
                    finally
                    {
                        ExecutionTicketContext.Clear();
                        if (gate is not null && Organizer.ArchiveBillingHook is not null)
                        {
                            try
                            {
                                // CancellationToken.None lets settlement run after the run's token
                                // was canceled. Its errors are only logged as warnings.
                                await Organizer.ArchiveBillingHook.EndFileAsync(gate, aiUsed, CancellationToken.None);
                            }
                            catch (Exception cbEx)
                            {
                                Organizer._log.Warn($"计费收尾失败(不阻断) file={file.Filename} error={cbEx.Message}");
                            }
                        }
                    }

                    // The cost cap is checked after every file, success or failure. Once spent
                    // reaches 10.00, the run pauses mid-batch.
                    var budgetLimit = 10.00;
                    var spent = Organizer.SessionCostSpent();
                    if (spent >= budgetLimit)
                    {
                        Result.PausedByBudget = true;
                        Result.PauseReason = $"本次已达到安全费用上限(¥{budgetLimit:F2},已用 ¥{spent:F4})";
                        if (reservation is not null) Organizer._billing.Release(reservation);
                        Organizer.SetAutoState(new AutoOrganizeState
                        {
                            Phase = "paused_budget",
                            Processed = processed, Total = total, PauseReason = Result.PauseReason
                        });
                        progress?.Report(Organizer.ReadAutoState());
                        return;
                    }
                }

                bool pausedAfterBatch;
                lock (Organizer._autoLock) { pausedAfterBatch = Organizer._autoPauseRequested; }
                if (pausedAfterBatch)
                {
                    if (reservation is not null) Organizer._billing.Release(reservation);
                    Organizer.SetAutoState(new AutoOrganizeState { Phase = "paused_user", Processed = processed, Total = total });
                    progress?.Report(Organizer.ReadAutoState());
                    return;
                }
                // The reservation is released after each full batch, so every pass reserves again.
                if (reservation is not null) Organizer._billing.Release(reservation);
                // With 7 pending, the batch holds all 7 and the run ends. With 25 pending,
                // processed is 10 after the first batch, so both tests fail and the loop fetches
                // candidates again. Done reports Processed as total even when some files failed.
                if (processed >= total || pending.Count <= batch.Count)
                {
                    Organizer.SetAutoState(new AutoOrganizeState { Phase = "done", Processed = total, Total = total });
                    progress?.Report(Organizer.ReadAutoState());
                    return;
                }
            }

            // This is reached only through the pause break at the top of a pass, so zero counts
            // are reported.
            Organizer.SetAutoState(new AutoOrganizeState { Phase = "paused_user", Processed = 0, Total = 0 });
            progress?.Report(Organizer.ReadAutoState());
        }
    }
}
