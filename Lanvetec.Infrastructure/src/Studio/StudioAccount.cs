/*
 * Plain data carriers for the signed-in user's minimal profile and for the backend features a
 * probe found available; they hold no logic and default to empty strings, false and zero.
 */
namespace Lanvetec.Infrastructure.Studio;

/// <summary>登录成功后的最小用户信息。</summary>
public sealed class StudioUser
{
    public string StudioUserId { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string? Email { get; set; }
    public string? Phone { get; set; }
    public bool HasPhone { get; set; }
    public string Status { get; set; } = "";
    public double CreditsBalance { get; set; }
    public string? SessionExpiresAt { get; set; }
}

/// <summary>后端能力探测结果。</summary>
public sealed class StudioCapabilities
{
    public bool AccountLogin { get; set; }
    public bool WalletEndpoint { get; set; }
    public bool BillingQuote { get; set; }
    public bool BillingReserve { get; set; }
    public bool BillingSettle { get; set; }
    public bool BillingRefund { get; set; }
    public bool UsageReport { get; set; }
}
