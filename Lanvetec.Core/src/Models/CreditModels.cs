/*
 * Billing data types for prepaid credits: the subject being charged, wallet balances with a
 * reserved part, ledger entries, per-feature pricing settings, holds for estimated AI work, and
 * results of charges, estimates and status queries. CreditInsufficientException carries the
 * available and needed amounts alongside its message.
 */
namespace Lanvetec.Core.Models;

/// <summary>Who is charged.</summary>
public sealed class BillingSubject
{
    public string Type { get; }
    public string Id { get; }

    /// <summary>
    /// A blank type falls back to "device", while a blank id throws ArgumentException, so every
    /// instance has a non-blank id.
    /// </summary>
    public BillingSubject(string type, string id)
    {
        Type = string.IsNullOrWhiteSpace(type) ? "device" : type;
        Id = string.IsNullOrWhiteSpace(id) ? throw new ArgumentException("billing subject id required") : id;
    }

    public static BillingSubject Device(string deviceId) => new("device", deviceId);

    /// <summary>
    /// Formats as type:id, for example "device:abc123".
    /// </summary>
    public override string ToString() => $"{Type}:{Id}";

    /// <summary>
    /// Equality compares both parts ordinally and case-sensitively, and GetHashCode combines the
    /// same two fields, so instances work as dictionary or set keys.
    /// </summary>
    public override bool Equals(object? obj) =>
        obj is BillingSubject s && s.Type == Type && s.Id == Id;

    public override int GetHashCode() => HashCode.Combine(Type, Id);
}

public sealed class CreditWallet
{
    public string SubjectType { get; set; } = "device";
    public string SubjectId { get; set; } = "";
    public int Balance { get; set; }
    /// <summary>
    /// The part of Balance already held. AvailableBalance subtracts it, so a balance of 100 with 30
    /// reserved leaves 70 for new spenders.
    /// </summary>
    public int ReservedBalance { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }

    /// <summary>Balance visible to new spenders (excludes funds already reserved).</summary>
    public int AvailableBalance => Balance - ReservedBalance;
}

public sealed class CreditLedgerEntry
{
    public long LedgerId { get; set; }
    public string SubjectType { get; set; } = "device";
    public string SubjectId { get; set; } = "";
    /// <summary>Product namespace of the entry.</summary>
    public string ProductCode { get; set; } = "document_assistant";
    public string FeatureCode { get; set; } = "";
    /// <summary>
    /// Signed change for this entry, stored together with the balance before and after it.
    /// </summary>
    public int Delta { get; set; }
    public int BalanceBefore { get; set; }
    public int BalanceAfter { get; set; }
    public string Reason { get; set; } = "";
    public string? TaskId { get; set; }
    public string ReferenceId { get; set; } = "";
    public double? ActualAiCostCny { get; set; }
    /// <summary>JSON metadata.</summary>
    public string MetadataJson { get; set; } = "{}";
    public DateTime CreatedAt { get; set; }
}

public sealed class CreditPricing
{
    public string FeatureCode { get; set; } = "";
    public string PricingStrategy { get; set; } = "dev_cost_based";
    public int MinimumCredits { get; set; } = 1;
    /// <summary>
    /// The defaults are a minimum of 1 credit, a cost multiplier of 2.0 and the "ceil" rounding
    /// rule.
    /// </summary>
    public double CostMultiplier { get; set; } = 2.0;
    public string RoundingRule { get; set; } = "ceil";
    public bool Enabled { get; set; } = true;
    public DateTime UpdatedAt { get; set; }
}

public enum ChargeType
{
    AiAnalysis,
    TaskSettlement,
    Adjustment,
    Refund,
    Bonus,
    TopUp,
}

public sealed class CreditInsufficientException : Exception
{
    public int Available { get; }
    public int Needed { get; }

    public CreditInsufficientException(int available, int needed, string message)
        : base(message)
    {
        Available = available;
        Needed = needed;
    }
}

/// <summary>A prepaid hold for an estimated AI operation.</summary>
public sealed class CreditReservation
{
    /// <summary>
    /// The required init-only members must be set at creation and cannot change afterwards; only
    /// Settled and Released can be updated.
    /// </summary>
    public required string ReferenceId { get; init; }
    public required BillingSubject Subject { get; init; }
    public required string FeatureCode { get; init; }
    public required int ReservedCredits { get; init; }
    public bool Settled { get; set; }
    public bool Released { get; set; }
}

public sealed class ChargeResult
{
    public bool Charged { get; set; }
    public int Credits { get; set; }
    public int BalanceAfter { get; set; }
    public string ReferenceId { get; set; } = "";
    public bool IdempotentReplay { get; set; }
    public int? RequestedCredits { get; set; }
}

public sealed class CreditEstimate
{
    public int Low { get; set; }
    public int High { get; set; }
    public int FileCount { get; set; }
    public int CachedCount { get; set; }
    public string Summary { get; set; } = "";
}

public sealed class CreditStatus
{
    public string SubjectType { get; set; } = "device";
    public string SubjectId { get; set; } = "";
    /// <summary>
    /// Separates a missing wallet from one holding zero, because Balance reads 0 in both cases.
    /// </summary>
    public bool WalletExists { get; set; }
    public int Balance { get; set; }
    public int ReservedBalance { get; set; }
    public int TotalCharged { get; set; }
    public double TotalAiCostCny { get; set; }
    public bool IsDevelopment { get; set; }
}
