/*
 * Posts usage records to {base}/v1/studio/usage-report as snake_case JSON in a fire-and-forget
 * way. A blank base URL returns without sending, the response status is never checked, and every
 * exception, including timeouts and cancellation, is swallowed. When
 * ExecutionTicketContext.Current carries a non-blank ticket, the ticket, feature code and
 * reference id go along as headers.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace Lanvetec.Infrastructure.Studio;

/// <summary>用量上报载荷。</summary>
public sealed class StudioUsagePayload
{
    public string StudioUserId { get; set; } = "";
    public string ProductCode { get; set; } = "archive";
    public string FeatureCode { get; set; } = "";
    public string? ReferenceId { get; set; }
    public string? Provider { get; set; }
    public string? Model { get; set; }
    public long? InputTokens { get; set; }
    public long? OutputTokens { get; set; }
    public long? DurationMs { get; set; }
    public double? EstimatedCogsYuan { get; set; }
    public bool Success { get; set; }
    public DateTime? CreatedAt { get; set; }
}

/// <summary>
/// 用量上报；任何失败都静默忽略，不影响主流程。
/// </summary>
public sealed class StudioUsageAdapter : IStudioUsageAdapter
{
    /// <summary>
    /// One static client is shared by every instance, with a 15-second timeout; no session cookies
    /// are attached to these requests.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private readonly Func<string> _backendBaseUrl;

    public StudioUsageAdapter(Func<string> backendBaseUrl) { _backendBaseUrl = backendBaseUrl; }

    public async Task ReportAsync(StudioUsagePayload payload, CancellationToken ct = default)
    {
        try
        {
            // A null from the delegate is treated as empty, so a missing base URL skips the report
            // entirely.
            var baseUrl = (_backendBaseUrl() ?? "").TrimEnd('/');
            if (string.IsNullOrWhiteSpace(baseUrl))
                return;

            var json = JsonSerializer.Serialize(new
            {
                studio_user_id = payload.StudioUserId,
                product_code = payload.ProductCode,
                feature_code = payload.FeatureCode,
                reference_id = payload.ReferenceId,
                provider = payload.Provider,
                model = payload.Model,
                input_tokens = payload.InputTokens,
                output_tokens = payload.OutputTokens,
                duration_ms = payload.DurationMs,
                estimated_cogs_yuan = payload.EstimatedCogsYuan,
                success = payload.Success,
                created_at = payload.CreatedAt?.ToUniversalTime(),
            });

            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var req = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/v1/studio/usage-report") { Content = content };
            // The headers are added only when the ambient ticket is non-blank;
            // TryAddWithoutValidation skips .NET's header-format checks for these values.
            var ticket = ExecutionTicketContext.Current;
            if (!string.IsNullOrWhiteSpace(ticket.Ticket))
            {
                req.Headers.TryAddWithoutValidation("X-Execution-Ticket", ticket.Ticket);
                req.Headers.TryAddWithoutValidation("X-Feature-Code", ticket.FeatureCode);
                req.Headers.TryAddWithoutValidation("X-Reference-Id", ticket.ReferenceId);
            }

            // The response is disposed unread, so a rejected report cannot be told apart from an
            // accepted one.
            using var resp = await Http.SendAsync(req, ct);
        }
        catch { /* best-effort */ }
    }
}
