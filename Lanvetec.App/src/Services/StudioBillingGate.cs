using System.Windows;
using Lanvetec.Infrastructure.Studio;

namespace Lanvetec.App.Services;

/// <summary>
/// 氡辰工作室计费闸门（App 层）：报价 →（按需确认）→ 预留 → 凭执行票据调用云端 AI → 结算或退回。
/// 计费服务拒绝、不可用或无法确认的一律不放行。
/// </summary>
public static class StudioBillingGate
{
    /// <summary>
    /// Billing is active whenever the composition root holds the Studio billing and wallet
    /// adapters; no setting turns it off.
    /// </summary>
    public static bool Active => AppServices.StudioBilling != null && AppServices.StudioWallet != null;

    /// <summary>一次计费会话：Proceed 为 false 时调用方不得执行，Message 给出原因（用户取消时为「已取消」）。</summary>
    public sealed class BillingSession
    {
        public bool Proceed { get; init; }
        public string Message { get; init; } = "";
        /// <summary>计费服务签发的执行票据；云端 AI 请求凭它计费。</summary>
        public string? ExecutionTicket { get; init; }
        internal string FeatureCode { get; init; } = "";
        internal string ReferenceId { get; init; } = "";
        /// <summary>
        /// True only after the server confirmed a reservation, so only such sessions are settled or
        /// refunded.
        /// </summary>
        internal bool Reserved { get; init; }

        /// <summary>
        /// Makes this session's ticket the ambient execution ticket until the scope is disposed; a
        /// session without a ticket clears any ticket left over from earlier work.
        /// </summary>
        public IDisposable EnterTicketScope() =>
            ExecutionTicketContext.BeginScope(ExecutionTicket ?? "", FeatureCode, ReferenceId);

        internal static BillingSession Refused(string message) => new() { Proceed = false, Message = message };
    }

    /// <summary>
    /// Quotes, optionally asks the user, then reserves credits. confirmFirst or isResumeCandidate
    /// show the price first; a resume candidate is a long job whose unfinished parts the user can
    /// retry later, and the prompt says so. The session must be closed with FinishAsync.
    /// </summary>
    public static async Task<BillingSession> BeginAsync(string featureCode, string referenceId, string description,
        bool confirmFirst = false, bool isResumeCandidate = false)
    {
        var adapter = AppServices.StudioBilling;
        var wallet = AppServices.StudioWallet;
        var (quote, quoteRefusal) = await QuoteAsync(featureCode, referenceId);
        if (quote == null || adapter == null || wallet == null) return BillingSession.Refused(quoteRefusal!);

        if (confirmFirst || isResumeCandidate)
        {
            var refusal = await ConfirmWithUserAsync(wallet, quote, description,
                isResumeCandidate ? "\n如果中途失败或取消，已完成的部分会保留，可稍后重试未完成部分。" : "");
            if (refusal != null) return BillingSession.Refused(refusal);
        }

        BillingReservation reservation;
        try
        {
            reservation = await adapter.ReserveAsync(featureCode, referenceId, quote.QuoteId ?? "");
        }
        catch (Exception ex)
        {
            return BillingSession.Refused(RefusalMessage(ex));
        }
        // A reply without a reservation id has not reserved anything, so nothing may run on it.
        if (string.IsNullOrWhiteSpace(reservation.ReservationId))
            return BillingSession.Refused("计费服务未确认预留，请稍后重试。");

        return new BillingSession
        {
            Proceed = true,
            ExecutionTicket = !string.IsNullOrWhiteSpace(reservation.ExecutionTicket) ? reservation.ExecutionTicket : quote.ExecutionTicket,
            FeatureCode = featureCode,
            ReferenceId = referenceId,
            Reserved = true,
        };
    }

    /// <summary>
    /// Settles the reservation when the work produced a result, otherwise refunds it, and always
    /// clears the ambient execution ticket. Never throws, since callers run it in finally blocks.
    /// </summary>
    public static async Task FinishAsync(BillingSession session, string featureCode, string referenceId, bool settle)
    {
        ExecutionTicketContext.Clear();
        var adapter = AppServices.StudioBilling;
        if (adapter == null || !session.Proceed || !session.Reserved) return;
        try
        {
            var ok = settle
                ? await adapter.SettleAsync(featureCode, referenceId)
                : await adapter.RefundAsync(featureCode, referenceId);
            if (!ok)
                AppServices.Log.Warn($"计费收尾未被接受 feature={featureCode} ref={referenceId} settle={settle}");
        }
        catch (Exception ex)
        {
            AppServices.Log.Warn($"计费收尾失败 feature={featureCode} ref={referenceId} settle={settle} error={ex.Message}");
        }
    }

    /// <summary>
    /// For small one-shot AI actions: quotes and asks the user, without a reservation. The server
    /// charges the request that carries the quote's execution ticket, so there is nothing to finish.
    /// </summary>
    public static async Task<BillingSession> ConfirmAsync(string featureCode, string referenceId, string description)
    {
        var adapter = AppServices.StudioBilling;
        var wallet = AppServices.StudioWallet;
        var (quote, quoteRefusal) = await QuoteAsync(featureCode, referenceId);
        if (quote == null || adapter == null || wallet == null) return BillingSession.Refused(quoteRefusal!);

        var refusal = await ConfirmWithUserAsync(wallet, quote, description, "");
        if (refusal != null) return BillingSession.Refused(refusal);

        return new BillingSession
        {
            Proceed = true,
            ExecutionTicket = quote.ExecutionTicket,
            FeatureCode = featureCode,
            ReferenceId = referenceId,
        };
    }

    /// <summary>Asks the billing server for an open quote; null and the refusal message otherwise.</summary>
    private static async Task<(BillingQuote? Quote, string? Refusal)> QuoteAsync(string featureCode, string referenceId)
    {
        var adapter = AppServices.StudioBilling;
        if (adapter == null || AppServices.StudioWallet == null) return (null, "计费服务不可用，暂时无法使用该功能。");
        BillingQuote quote;
        try
        {
            quote = await adapter.QuoteAsync(featureCode, referenceId);
        }
        catch (Exception ex)
        {
            return (null, RefusalMessage(ex));
        }
        return IsOpen(quote) ? (quote, null) : (null, "该功能当前不可用（计费服务未开放报价）。");
    }

    /// <summary>
    /// Returns null when the user agreed, otherwise the refusal message. A known balance below the
    /// quote's lower bound refuses without asking; an unreadable balance still lets the user decide,
    /// and the server then has the last word (reservation, or the ticketed request).
    /// </summary>
    private static async Task<string?> ConfirmWithUserAsync(IStudioWalletAdapter wallet, BillingQuote quote, string description, string note)
    {
        double? balance = null;
        try { balance = (await wallet.GetBalanceAsync()).Balance; }
        catch (Exception ex) { AppServices.Log.Warn("读取余额失败 error=" + ex.Message); }

        var need = quote.MinCredits ?? quote.MaxCredits ?? 0;
        if (balance is { } b && b < need)
            return $"需要约 {need} Credits，当前余额 {b:0.#} Credits。请先充值积分再试。";

        var text = $"{description}\n预计消耗：{quote.DisplayText}\n当前余额：{(balance is { } v ? $"{v:0.#} Credits" : "暂时无法读取")}"
                   + note
                   + $"\n\n{quote.CurrencyNote}\n是否继续？";
        return ShowConfirmOnUi(text) ? null : "已取消";
    }

    /// <summary>
    /// A quote the server marked with any status other than "ok" or "open" is not an offer to
    /// run; a quote without a status is.
    /// </summary>
    private static bool IsOpen(BillingQuote quote) =>
        string.IsNullOrWhiteSpace(quote.Status) || quote.Status is "ok" or "open";

    private static bool ShowConfirmOnUi(string text)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // Without a running Application there is no one to ask, so the answer is no.
        if (dispatcher == null) return false;
        if (!dispatcher.CheckAccess())
            return dispatcher.Invoke(() =>
                MessageBox.Show(text, "费用确认", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes);
        return MessageBox.Show(text, "费用确认", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes;
    }

    /// <summary>Every failure of the billing calls maps to a refusal the user can read.</summary>
    private static string RefusalMessage(Exception ex) => ex switch
    {
        OperationCanceledException => "已取消",
        BillingNotAvailableException => "计费服务暂未开通，云端 AI 功能暂不可用。",
        FeaturePricingUnavailableException => "该功能暂未定价，暂不可用。",
        PricingReviewRequiredException p => $"本次报价约 {p.MaxCredits} Credits，超出自动执行上限，暂不执行。",
        StudioException s => s.Offline ? s.FriendlyMessage : s.Message,
        _ => "计费服务暂时不可用，请稍后重试。",
    };
}
