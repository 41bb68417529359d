/*
 * Turns a feature code and an AI cost in CNY into whole credits using per-feature rows in the
 * database, seeding the built-in features on construction. Price gives the charge and EstimateHigh
 * a deliberately higher bound.
 */
using Lanvetec.Core.Models;
using Lanvetec.Core.Services;
using Lanvetec.Infrastructure.Data;
using Lanvetec.Infrastructure.Logging;

namespace Lanvetec.Infrastructure.Credits;

/// <summary>
/// Development pricing catalog:
/// <c>ceil(actualAiCostCny * 100 * CostMultiplier)</c>, at least the feature's minimum credits.
/// Seeds the built-in features on first use.
/// </summary>
public sealed class DevPricingCatalog : ICreditPricingCatalog
{
    private readonly ArchiveDatabase _db;
    private readonly FileLogger _log;

    /// <summary>初始内置计价（开发版）：功能代码、最少积分、成本倍数。</summary>
    private static readonly (string Code, int Minimum, double Multiplier)[] DefaultPricing = new[]
    {
        ("archive_ingest_text",      1, 2.0),
        ("archive_ingest_image",     1, 2.0),
        ("archive_ingest_scanned_pdf", 1, 2.0),
        ("archive_query_ai",         1, 2.0),
        ("form_understanding",       1, 2.0),
        ("form_draft",               1, 2.0),
        ("form_polish",              1, 2.0),
        ("form_supplement",          1, 2.0),
        ("speech_to_text",           1, 2.0),
    };

    public DevPricingCatalog(ArchiveDatabase db, FileLogger log)
    {
        _db = db; _log = log;
        SeedDefaults();
    }

    private void SeedDefaults()
    {
        try
        {
            foreach (var (code, min, mult) in DefaultPricing)
            {
                // Existing rows are skipped, so edited prices survive restarts. Seeding errors are
                // only logged, so construction still succeeds.
                if (_db.GetPricing(code) is not null) continue;
                _db.UpsertPricing(new CreditPricing
                {
                    FeatureCode = code, PricingStrategy = "dev_cost_based",
                    MinimumCredits = min, CostMultiplier = mult, RoundingRule = "ceil",
                    Enabled = true, UpdatedAt = DateTime.Now,
                });
            }
        }
        catch (Exception ex) { _log.Error("初始化计价目录失败", ex); }
    }

    public CreditPricing? Get(string featureCode) => _db.GetPricing(featureCode);

    public int Price(string featureCode, double actualAiCostCny)
    {
        var pricing = Get(featureCode);
        if (pricing is null || !pricing.Enabled) return 0;
        if (actualAiCostCny <= 0) return 0;
        // Example: cost 0.004 with multiplier 2.0 gives ceil(0.8) = 1, and cost 1.5 gives 300. The
        // minimum then lifts any smaller result.
        var raw = (int)Math.Ceiling(actualAiCostCny * 100.0 * pricing.CostMultiplier);
        return Math.Max(raw, pricing.MinimumCredits);
    }

    public int EstimateHigh(string featureCode, double estimatedAiCostCny)
    {
        var pricing = Get(featureCode);
        var high = Price(featureCode, estimatedAiCostCny);
        // High bound uses 2x the estimate as a simple heuristic.
        var pseudo = (int)Math.Ceiling(estimatedAiCostCny * 100.0 * 2.0 * (pricing?.CostMultiplier ?? 2.0));
        // The bound doubles the cost before pricing, so cost 0.5 at multiplier 2.0 yields max(100,
        // 200) = 200. An unknown feature falls back to multiplier 2.0 and a floor of 1. A cost of
        // 0 or less returns just the minimum.
        return Math.Max(Math.Max(high, pseudo), pricing?.MinimumCredits ?? 1);
    }
}
