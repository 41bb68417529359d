/*
 * Contracts for usage cost logging, per-feature pricing, credit wallets and billing. Pricing turns
 * an AI cost in yuan into credits. Billing either charges at once or reserves credits that are
 * later settled at the actual cost or released, and wallets hold a balance per billing subject.
 */
using Lanvetec.Core.Models;

namespace Lanvetec.Core.Services;

public interface ICostLedger
{
    void Record(AiUsage usage);
}

public interface ICreditPricingCatalog
{
    CreditPricing Get(string featureCode);
    int Price(string featureCode, double actualAiCostCny);
    /// <summary>
    /// EstimateHigh works from an estimated cost, while Price works from an actual one.
    /// </summary>
    int EstimateHigh(string featureCode, double estimatedAiCostCny);
}

public interface ICreditWallet
{
    CreditWallet Get(BillingSubject subject);
    int Available(BillingSubject subject);
    int EnsureWallet(BillingSubject subject, int grantCredits, string reason, string referenceId,
        string? metadataJson = null);
}

public interface ICreditBillingService
{
    BillingSubject DefaultSubject { get; }

    ChargeResult Charge(BillingSubject subject, string featureCode, string referenceId, string reason,
        double actualAiCostCny, string? taskId = null, string? metadataJson = null);
    /// <summary>
    /// Reserve returns the reservation that Settle or Release later takes.
    /// </summary>
    CreditReservation Reserve(BillingSubject subject, string featureCode, string referenceId,
        int reserveCredits, string reason);
    ChargeResult Settle(CreditReservation reservation, string reason,
        double actualAiCostCny, string? taskId = null, string? metadataJson = null);
    void Release(CreditReservation reservation);
    CreditEstimate EstimateBatch(IEnumerable<CreditBatchItem> items);
    bool CanAfford(string featureCode, double estimatedAiCostCny);
    CreditWallet EnsureDevelopmentWallet();
    int RefillDevelopmentCredits();
}
