/*
 * Four async adapter contracts for studio billing, ledger history, usage reporting and wallet
 * balance.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Lanvetec.Infrastructure.Studio;

public interface IStudioBillingAdapter
{
    /// <summary>
    /// ReserveAsync takes a quoteId, so a quote comes before a reservation. All four calls are
    /// keyed by feature code and reference id.
    /// </summary>
    Task<BillingQuote> QuoteAsync(string featureCode, string referenceId, CancellationToken ct = default);
    Task<BillingReservation> ReserveAsync(string featureCode, string referenceId, string quoteId, CancellationToken ct = default);
    Task<bool> SettleAsync(string featureCode, string referenceId, CancellationToken ct = default);
    Task<bool> RefundAsync(string featureCode, string referenceId, CancellationToken ct = default);
}

public interface IStudioLedgerAdapter
{
    /// <summary>
    /// limit defaults to 20 entries.
    /// </summary>
    Task<List<StudioLedgerEntry>> GetLedgerAsync(int limit = 20, CancellationToken ct = default);
}

public interface IStudioUsageAdapter
{
    Task ReportAsync(StudioUsagePayload payload, CancellationToken ct = default);
}

public interface IStudioWalletAdapter
{
    Task<StudioBalance> GetBalanceAsync(CancellationToken ct = default);
}
