/*
 * Wraps the quote, reserve, settle and refund billing endpoints as POSTs sent through
 * StudioAccountService.SendWithSessionAsync. Each body carries ProductCode plus the caller's
 * feature code and reference id. Every call maps 404 to BillingNotAvailableException and 401 to a
 * StudioException with status 401. Quote and reserve also throw on other failures, while settle
 * and refund report success as a bool. Replies are parsed leniently: a "data" envelope is
 * unwrapped, several field names are tried, and a parse failure still returns whatever was read.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace Lanvetec.Infrastructure.Studio;

/// <summary>
/// 氡辰工作室 Billing Open API。
/// 端点未上线时抛出 <see cref="BillingNotAvailableException"/>；报价过高或定价不可用时抛出专用异常。
/// </summary>
public sealed class StudioBillingAdapter : IStudioBillingAdapter
{
    public const string ProductCode = "archive";

    private readonly StudioAccountService _account;

    public StudioBillingAdapter(StudioAccountService account) { _account = account; }

    public Task<BillingQuote> QuoteAsync(string featureCode, string referenceId, CancellationToken ct = default)
        => QuoteCoreAsync(featureCode, referenceId, ct);

    private async Task<BillingQuote> QuoteCoreAsync(string featureCode, string referenceId, CancellationToken ct)
    {
        var resp = await PostAsync("/api/studio/billing/quote", new
        {
            product_code = ProductCode,
            feature_code = featureCode,
            reference_id = referenceId,
        }, ct);

        // The 404 and 401 checks come before the generic success check so those cases raise their
        // specific exceptions instead of the generic "quote failed" message.
        if (resp.StatusCode == HttpStatusCode.NotFound)
            throw new BillingNotAvailableException("Studio Billing 端点未上线");
        if (resp.StatusCode == HttpStatusCode.Unauthorized)
            throw new StudioException("登录已过期，请重新登录氡辰工作室账号。", false, 401);

        // The body is read without the cancellation token, so cancellation cannot interrupt the
        // read once headers have arrived.
        var raw = await resp.Content.ReadAsStringAsync();
        if (!resp.IsSuccessStatusCode)
            throw new StudioException($"报价失败（{(int)resp.StatusCode}），请稍后重试。", false, (int)resp.StatusCode);

        var quote = ParseQuote(raw, featureCode);

        // Only a quote that is not IsPriced and has a non-blank status other than "ok" or "open"
        // is rejected. An unpriced quote with a missing status passes through.
        if (!quote.IsPriced && !string.IsNullOrWhiteSpace(quote.Status) && quote.Status != "ok" && quote.Status != "open")
            throw new FeaturePricingUnavailableException(featureCode, quote.Status);

        // The ceiling prefers the max, then the min, then 0. With min 30 and max 120, cap is 120
        // and the quote throws. With min 80 and no max, cap is 80 and it passes. With neither, cap
        // is 0 and it passes.
        var cap = quote.MaxCredits ?? quote.MinCredits ?? 0L;
        if (cap > 100L)
            throw new PricingReviewRequiredException(featureCode, cap);

        return quote;
    }

    private static BillingQuote ParseQuote(string raw, string featureCode)
    {
        long? min = null, max = null;
        string? quoteId = null, status = null, pricingVersion = null, expiresAt = null, executionTicket = null, executionTicketExpiresAt = null;

        // Returns the first alias holding a JSON number that fits in Int64; a string "50" or a
        // fractional 12.5 is skipped in favour of the next alias.
        static long? ReadLong(JsonElement obj, params string[] names)
        {
            foreach (var n in names)
                if (obj.TryGetProperty(n, out var el) && el.ValueKind == JsonValueKind.Number && el.TryGetInt64(out var v))
                    return v;
            return null;
        }

        try
        {
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            // Fields inside an object-valued "data" wrapper are read in place of the top level;
            // otherwise the root itself is used.
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object)
                root = data;

            min = ReadLong(root, "estimated_min", "min_credits", "min");
            max = ReadLong(root, "estimated_max", "max_credits", "max");
            var credits = ReadLong(root, "estimated_credits", "credits", "amount");
            // A lone total fills whichever bound is missing. {"credits":40} gives min 40 and max
            // 40, while {"min":10,"credits":40} gives min 10 and max 40.
            if (min is null && max is null) { min = credits; max = credits; }
            else { min ??= credits; max ??= credits; }

            // "quote_id" is preferred over "id", and non-string values are ignored.
            if (root.TryGetProperty("quote_id", out var qid) && qid.ValueKind == JsonValueKind.String) quoteId = qid.GetString();
            else if (root.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String) quoteId = id.GetString();
            if (root.TryGetProperty("status", out var st) && st.ValueKind == JsonValueKind.String) status = st.GetString();
            if (root.TryGetProperty("pricing_version", out var pv) && pv.ValueKind == JsonValueKind.String) pricingVersion = pv.GetString();
            if (root.TryGetProperty("expires_at", out var exp) && exp.ValueKind == JsonValueKind.String) expiresAt = exp.GetString();
            if (root.TryGetProperty("execution_ticket", out var et) && et.ValueKind == JsonValueKind.String) executionTicket = et.GetString();
            if (root.TryGetProperty("execution_ticket_expires_at", out var ete) && ete.ValueKind == JsonValueKind.String) executionTicketExpiresAt = ete.GetString();
        }
        catch { /* best-effort */ }

        return new BillingQuote
        {
            FeatureCode = featureCode,
            MinCredits = min,
            MaxCredits = max,
            QuoteId = quoteId,
            Status = status,
            PricingVersion = pricingVersion,
            ExpiresAt = expiresAt,
            ExecutionTicket = executionTicket,
            ExecutionTicketExpiresAt = executionTicketExpiresAt,
            CurrencyNote = "100 Credits = ¥1（最终以执行前实时报价为准）",
        };
    }

    public async Task<BillingReservation> ReserveAsync(string featureCode, string referenceId, string quoteId, CancellationToken ct = default)
    {
        var resp = await PostAsync("/api/studio/billing/reserve", new
        {
            product_code = ProductCode,
            feature_code = featureCode,
            reference_id = referenceId,
            quote_id = quoteId,
        }, ct);

        if (resp.StatusCode == HttpStatusCode.NotFound)
            throw new BillingNotAvailableException("Studio Billing 端点未上线");
        if (resp.StatusCode == HttpStatusCode.Unauthorized)
            throw new StudioException("登录已过期，请重新登录氡辰工作室账号。", false, 401);
        // 402 is reported as insufficient credits before the generic failure check.
        if (resp.StatusCode == HttpStatusCode.PaymentRequired)
            throw new StudioException("积分不足，无法预留。请先充值再执行。", false, 402);

        var raw = await resp.Content.ReadAsStringAsync();
        if (!resp.IsSuccessStatusCode)
            throw new StudioException($"预留失败（{(int)resp.StatusCode}），请稍后重试。", false, (int)resp.StatusCode);

        return ParseReservation(raw, featureCode);
    }

    private static BillingReservation ParseReservation(string raw, string featureCode)
    {
        // Defaults used when the reply lacks the fields: an empty reservation id and 0 credits.
        string id = "";
        long credits = 0;
        string? executionTicket = null, executionTicketExpiresAt = null;
        try
        {
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object)
                root = data;
            // The first alias holding a non-blank string wins; blank strings fall through to the
            // next name.
            foreach (var n in new[] { "reservation_id", "id", "reserve_id" })
                if (root.TryGetProperty(n, out var el) && el.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(el.GetString()))
                { id = el.GetString()!; break; }
            // Only numbers that fit in Int64 count, so a fractional amount leaves credits at 0
            // unless a later alias matches.
            foreach (var n in new[] { "credits", "amount", "reserved_credits" })
                if (root.TryGetProperty(n, out var el) && el.ValueKind == JsonValueKind.Number && el.TryGetInt64(out var c))
                { credits = c; break; }
            if (root.TryGetProperty("execution_ticket", out var et) && et.ValueKind == JsonValueKind.String) executionTicket = et.GetString();
            if (root.TryGetProperty("execution_ticket_expires_at", out var ete) && ete.ValueKind == JsonValueKind.String) executionTicketExpiresAt = ete.GetString();
        }
        catch { /* best-effort */ }

        return new BillingReservation
        {
            ReservationId = id,
            FeatureCode = featureCode,
            Credits = credits,
            ExecutionTicket = executionTicket,
            ExecutionTicketExpiresAt = executionTicketExpiresAt,
        };
    }

    public async Task<bool> SettleAsync(string featureCode, string referenceId, CancellationToken ct = default)
    {
        var resp = await PostAsync("/api/studio/billing/settle", new
        {
            product_code = ProductCode,
            feature_code = featureCode,
            reference_id = referenceId,
        }, ct);

        if (resp.StatusCode == HttpStatusCode.NotFound)
            throw new BillingNotAvailableException("Studio Billing 端点未上线");
        if (resp.StatusCode == HttpStatusCode.Unauthorized)
            throw new StudioException("登录已过期，请重新登录氡辰工作室账号。", false, 401);
        // Other failure statuses return false rather than throwing, so the caller must check the
        // result.
        return resp.IsSuccessStatusCode;
    }

    public async Task<bool> RefundAsync(string featureCode, string referenceId, CancellationToken ct = default)
    {
        var resp = await PostAsync("/api/studio/billing/refund", new
        {
            product_code = ProductCode,
            feature_code = featureCode,
            reference_id = referenceId,
        }, ct);

        if (resp.StatusCode == HttpStatusCode.NotFound)
            throw new BillingNotAvailableException("Studio Billing 端点未上线");
        if (resp.StatusCode == HttpStatusCode.Unauthorized)
            throw new StudioException("登录已过期，请重新登录氡辰工作室账号。", false, 401);
        // As with settle, any non-2xx status other than 404 or 401 comes back as false.
        return resp.IsSuccessStatusCode;
    }

    /// <summary>
    /// Session handling is delegated to StudioAccountService, with the HTTP method passed as the
    /// string "POST".
    /// </summary>
    private Task<HttpResponseMessage> PostAsync(string path, object body, CancellationToken ct)
        => _account.SendWithSessionAsync("POST", path, body, ct);
}
