/*
 * Bills AI features against per-subject credit wallets in the archive database. Charge prices a
 * cost and writes one idempotent ledger charge. Reserve, Settle and Release put a hold on credits
 * and later swap it for the real charge under the same reference. A missing wallet or a zero price
 * leaves the subject unbilled. The development methods seed and top up the device's own wallet,
 * which CanAfford checks.
 */
using System.Globalization;
using Lanvetec.Core.Models;
using Lanvetec.Core.Services;
using Lanvetec.Infrastructure.Data;
using Lanvetec.Infrastructure.Logging;

namespace Lanvetec.Infrastructure.Credits;

/// <summary>
/// Local development credit billing service. Reads and writes
/// <see cref="ArchiveDatabase"/>'s credit wallet and ledger directly, pricing each
/// feature through the injected <see cref="ICreditPricingCatalog"/>.
/// </summary>
public sealed class CreditBillingService : ICreditBillingService
{
    private readonly ArchiveDatabase _db;
    private readonly ICreditPricingCatalog _pricing;
    private readonly FileLogger _log;

    /// <summary>
    /// Built from the device id; only the development methods and CanAfford use it, while the
    /// billing methods take an explicit subject.
    /// </summary>
    public BillingSubject DefaultSubject { get; }

    public CreditBillingService(ArchiveDatabase db, ICreditPricingCatalog pricing, FileLogger log, string deviceId)
    {
        _db = db; _pricing = pricing; _log = log;
        DefaultSubject = BillingSubject.Device(deviceId);
    }

    /// <summary>
    /// Ensures a development wallet exists for the default subject with a one-time
    /// grant of 1000 CU (idempotent by its fixed reference), then returns the wallet.
    /// </summary>
    public CreditWallet EnsureDevelopmentWallet()
    {
        var s = DefaultSubject;
        _db.EnsureWalletWithGrant(s.Type, s.Id, 1000,
            "开发模式测试积分（development only，不是注册赠送）",
            "dev_grant:v0.8:1", metadataJson: "{\"dev\":true}");
        return _db.GetWallet(s.Type, s.Id);
    }

    /// <summary>Adds 500 CU to the development wallet under a new reference per call.
    /// 若钱包不存在先建空钱包。</summary>
    public int RefillDevelopmentCredits()
    {
        var s = DefaultSubject;
        // A 0 grant under a fixed reference just makes sure the wallet row exists before
        // GrantCredits adds to it.
        _db.EnsureWalletWithGrant(s.Type, s.Id, 0, "", "dev_ensure:v0.8:1", null); // 确保钱包行在
        // A fresh Guid in N format per call gives each refill its own ledger reference, so
        // repeated refills keep adding credits.
        var refillRef = $"dev_refill:{Guid.NewGuid():N}";
        var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        return _db.GrantCredits(s.Type, s.Id, 500, "开发模式补充测试积分", refillRef, now);
    }

    public ChargeResult Charge(BillingSubject subject, string featureCode, string referenceId, string reason,
        double actualAiCostCny, string? taskId = null, string? metadataJson = null)
    {
        var wallet = _db.GetWallet(subject.Type, subject.Id);
        if (wallet is null)
        {
            // No wallet → treat as free.
            return new ChargeResult { Charged = false, Credits = 0, ReferenceId = referenceId };
        }

        // A zero price writes nothing; the dev catalog gives 0 for an unknown or disabled feature
        // or for a cost of 0 or less.
        var credits = _pricing.Price(featureCode, actualAiCostCny);
        if (credits == 0)
        {
            return new ChargeResult { Charged = false, Credits = 0, ReferenceId = referenceId };
        }

        var (replay, priorDelta, balanceAfter) = _db.TryChargeWithIdempotency(
            subject.Type, subject.Id, credits, referenceId, featureCode, reason, taskId, actualAiCostCny, metadataJson);

        // Credits is the negated delta returned by the database, so a negative ledger delta reads
        // as a positive charge. A replay logs nothing and reports Charged false, while
        // RequestedCredits still holds the fresh price.
        if (!replay) _log.Info($"扣积分 subject={subject} feature={featureCode} credits={-priorDelta} ref={referenceId}");

        return new ChargeResult
        {
            Charged = !replay,
            Credits = -priorDelta,
            ReferenceId = referenceId,
            IdempotentReplay = replay,
            RequestedCredits = credits,
            BalanceAfter = balanceAfter,
        };
    }

    public CreditReservation Reserve(BillingSubject subject, string featureCode, string referenceId, int reserveCredits, string reason)
    {
        var wallet = _db.GetWallet(subject.Type, subject.Id);
        // Without a wallet the reservation holds 0, so a later Release only asks the database to
        // release 0.
        if (wallet is null)
        {
            return new CreditReservation { ReferenceId = referenceId, Subject = subject, FeatureCode = featureCode, ReservedCredits = 0 };
        }
        // Over-reserve allowed: balance 负数 is fine (开发模式不拦截); just record the intent.
        _db.ReserveCredits(subject.Type, subject.Id, reserveCredits, referenceId);
        _log.Info($"预留积分 subject={subject} feature={featureCode} credits={reserveCredits} ref={referenceId}");
        return new CreditReservation
        {
            ReferenceId = referenceId,
            Subject = subject,
            FeatureCode = featureCode,
            ReservedCredits = reserveCredits,
        };
    }

    /// <summary>
    /// The hold is released before the charge is priced and written, so reserved credits never stay
    /// locked next to the charge. Settled is set on both exit paths, which turns any later Release
    /// into a no-op.
    /// </summary>
    public ChargeResult Settle(CreditReservation reservation, string reason, double actualAiCostCny,
        string? taskId = null, string? metadataJson = null)
    {
        // 1) Release the reservation exactly once (断网永久占用 防护).
        Release(reservation);

        // 2) Charge the actual amount at the same reference → full amount when cost > 0.
        var credits = _pricing.Price(reservation.FeatureCode, actualAiCostCny);
        if (credits == 0)
        {
            reservation.Settled = true;
            return new ChargeResult { Charged = false, Credits = 0, ReferenceId = reservation.ReferenceId };
        }
        var (replay, priorDelta, balanceAfter) = _db.TryChargeWithIdempotency(
            reservation.Subject.Type, reservation.Subject.Id, credits, reservation.ReferenceId, reservation.FeatureCode,
            reason, taskId, actualAiCostCny, metadataJson);
        reservation.Settled = true;
        _log.Info($"结算积分 subject={reservation.Subject} feature={reservation.FeatureCode} credits={-priorDelta} ref={reservation.ReferenceId}");
        return new ChargeResult
        {
            Charged = !replay, Credits = -priorDelta, ReferenceId = reservation.ReferenceId,
            IdempotentReplay = replay, RequestedCredits = credits, BalanceAfter = balanceAfter,
        };
    }

    public void Release(CreditReservation reservation)
    {
        // Released is set only after the database call returns, so if that call throws the
        // reservation can still be released.
        if (reservation.Released || reservation.Settled) return;
        _db.ReleaseReserved(reservation.Subject.Type, reservation.Subject.Id, reservation.ReservedCredits);
        reservation.Released = true;
        _log.Info($"释放预留积分 subject={reservation.Subject} credits={reservation.ReservedCredits} ref={reservation.ReferenceId}");
    }

    public CreditEstimate EstimateBatch(IEnumerable<CreditBatchItem> items)
    {
        var list = items.ToList();
        int low = 0, high = 0, cached = 0;
        foreach (var it in list)
        {
            if (it.Cached) { cached++; continue; }
            var est = _pricing.Price(it.FeatureCode, it.EstimatedAiCostCny);
            // Example at multiplier 2.0: cost 0.5 over 3 pages gives est = ceil(0.5*100*2) = 100
            // and EstimateHigh(1.5) = max(300, ceil(1.5*100*2*2), 1) = 600, so low grows by 100
            // and high by 600. Pages below 1 count as 1.
            var h = Math.Max(est, _pricing.EstimateHigh(it.FeatureCode, it.EstimatedAiCostCny * Math.Max(1, it.Pages)));
            low += est; high += h;
        }
        // An empty list also gives paid 0 and the fully cached summary.
        var paid = list.Count - cached;
        return new CreditEstimate
        {
            Low = low, High = high, FileCount = list.Count, CachedCount = cached,
            Summary = paid == 0
                ? "全部文件已有认知缓存，无需重复扣积分"
                : $"预计消耗 {low}~{high} credits（{paid} 个文件需理解）",
        };
    }

    public bool CanAfford(string featureCode, double estimatedAiCostCny)
    {
        var high = _pricing.EstimateHigh(featureCode, estimatedAiCostCny);
        var w = _db.GetWallet(DefaultSubject.Type, DefaultSubject.Id);
        // With no wallet the lifted comparison is false, so a missing wallet can never afford. The
        // check uses the high estimate, not the plain price.
        return w?.AvailableBalance >= high;
    }
}
