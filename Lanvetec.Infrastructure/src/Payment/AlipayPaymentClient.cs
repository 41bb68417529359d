using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lanvetec.Infrastructure.Payment;

/// <summary>
/// 支付服务（支付宝电脑网站支付）的 HTTP 客户端。所有路由相对于构造时给的基地址，JSON 字段为 snake_case：
/// <code>
/// GET  {base}/api/payment/products/{code}        → 200 product
/// POST {base}/api/payment/orders                 body { "product_code", "device_id" } → 200 order（新建，含 pay_url）
/// GET  {base}/api/payment/orders/{order_id}      → 200 order（服务端当前记录的状态）
/// POST {base}/api/payment/orders/{order_id}/query → 200 order（服务端先向支付宝查单、更新后再返回）
///
/// product = { "product_code": "lanvetec_payment_test", "name": "…", "amount_cents": 1 }
/// order   = { "order_id": "…", "product_code": "…", "status": "created|paying|paid|closed|failed",
///             "amount_cents": 1, "pay_url": "https://…", "benefit": null | { "type": "…", "value": 1, "granted_at": "…" } }
/// </code>
/// 出错时（非 2xx）返回体为 <see cref="BlockedEnvelope"/> 的形状 { "detail": { "status", "reason", "message" } }：
/// status 为 "blocked" 时抛 <see cref="PaymentBlockedException"/>（如 reason "WAITING_ALIPAY_APP_ONLINE"），
/// 其余抛 <see cref="PaymentApiException"/>（Code 取 reason，没有时为 "HTTP_{状态码}"）。
/// </summary>
public sealed class AlipayPaymentClient
{
    /// <summary>
    /// One client for the process; view models create a payment client per call, and a shared
    /// HttpClient keeps that from opening a new connection pool each time.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    private readonly string _baseUrl;

    public AlipayPaymentClient(string baseUrl)
    {
        _baseUrl = (baseUrl ?? "").Trim().TrimEnd('/');
    }

    public Task<PaymentProductInfo> GetProductAsync(string productCode, CancellationToken ct = default)
        => SendAsync<PaymentProductInfo>(HttpMethod.Get, "/api/payment/products/" + Uri.EscapeDataString(productCode), null, ct);

    public Task<PaymentOrderInfo> CreateOrderAsync(string productCode, string deviceId, CancellationToken ct = default)
        => SendAsync<PaymentOrderInfo>(HttpMethod.Post, "/api/payment/orders",
            new Dictionary<string, string> { ["product_code"] = productCode, ["device_id"] = deviceId ?? "" }, ct);

    /// <summary>The order as the payment server last recorded it.</summary>
    public Task<PaymentOrderInfo> GetOrderAsync(string orderId, CancellationToken ct = default)
        => SendAsync<PaymentOrderInfo>(HttpMethod.Get, "/api/payment/orders/" + Uri.EscapeDataString(orderId), null, ct);

    /// <summary>Asks the payment server to check the order with Alipay now, then returns it.</summary>
    public Task<PaymentOrderInfo> QueryOrderAsync(string orderId, CancellationToken ct = default)
        => SendAsync<PaymentOrderInfo>(HttpMethod.Post, "/api/payment/orders/" + Uri.EscapeDataString(orderId) + "/query", null, ct);

    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken ct) where T : class
    {
        if (string.IsNullOrEmpty(_baseUrl))
            throw new PaymentApiException("NO_BASE_URL", "未配置支付服务地址。");

        using var req = new HttpRequestMessage(method, _baseUrl + path);
        if (body != null) req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

        HttpResponseMessage resp;
        try
        {
            resp = await Http.SendAsync(req, ct);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new PaymentApiException("TIMEOUT", "连接支付服务超时，请检查网络后重试。");
        }
        catch (HttpRequestException)
        {
            throw new PaymentApiException("OFFLINE", "无法连接支付服务，请检查网络后重试。");
        }

        using (resp)
        {
            var raw = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
                throw ErrorFrom(raw, (int)resp.StatusCode);

            T? result = null;
            try { result = JsonSerializer.Deserialize<T>(raw, Json); }
            catch (JsonException) { }
            return result ?? throw new PaymentApiException("BAD_RESPONSE", "支付服务返回的内容无法识别。");
        }
    }

    /// <summary>
    /// A blocked detail becomes PaymentBlockedException; any other error, including a body that is
    /// not the envelope, becomes PaymentApiException.
    /// </summary>
    private static Exception ErrorFrom(string raw, int statusCode)
    {
        BlockedDetail? detail = null;
        try { detail = JsonSerializer.Deserialize<BlockedEnvelope>(raw, Json)?.Detail; }
        catch (JsonException) { }

        if (detail != null && string.Equals(detail.Status, "blocked", StringComparison.OrdinalIgnoreCase))
            return new PaymentBlockedException(detail.Reason, string.IsNullOrWhiteSpace(detail.Message) ? "支付暂不可用。" : detail.Message);

        var code = string.IsNullOrWhiteSpace(detail?.Reason) ? $"HTTP_{statusCode}" : detail!.Reason;
        var message = string.IsNullOrWhiteSpace(detail?.Message) ? $"支付服务返回错误（{statusCode}）。" : detail!.Message;
        return new PaymentApiException(code, message);
    }
}

/// <summary>支付服务商品目录里的一项；金额以分为单位。</summary>
public sealed class PaymentProductInfo
{
    [JsonPropertyName("product_code")] public string ProductCode { get; set; } = "";
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("amount_cents")] public long AmountCents { get; set; }
}

/// <summary>一笔支付订单。Status: created | paying | paid | closed | failed；Benefit 仅在已发放权益时出现。</summary>
public sealed class PaymentOrderInfo
{
    [JsonPropertyName("order_id")] public string OrderId { get; set; } = "";
    [JsonPropertyName("product_code")] public string ProductCode { get; set; } = "";
    [JsonPropertyName("status")] public string Status { get; set; } = "";
    [JsonPropertyName("amount_cents")] public long AmountCents { get; set; }
    [JsonPropertyName("pay_url")] public string PayUrl { get; set; } = "";
    [JsonPropertyName("benefit")] public PaymentBenefitInfo? Benefit { get; set; }
}

/// <summary>支付成功后发放的权益。</summary>
public sealed class PaymentBenefitInfo
{
    [JsonPropertyName("type")] public string Type { get; set; } = "";
    [JsonPropertyName("value")] public long Value { get; set; }
    [JsonPropertyName("granted_at")] public string GrantedAt { get; set; } = "";
}
