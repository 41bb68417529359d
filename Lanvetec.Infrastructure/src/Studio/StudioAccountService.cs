/*
 * Talks to the Studio HTTP account API and keeps a login session as cookies only. LoginAsync posts
 * the identifier and password, takes the cookies from Set-Cookie, and stores them as a JSON
 * credential under one fixed target. Later calls reload that credential and send its cookies by
 * hand in a Cookie header. MeAsync and TryRestoreAsync use it to fetch the user, turning timeouts
 * and network failures into offline StudioExceptions. LogoutAsync posts a logout and then clears
 * the credential. ProbeCapabilitiesAsync judges which routes exist from status codes, and the
 * billing types below carry quotes, reservations and pricing errors.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Lanvetec.Infrastructure.Security;

namespace Lanvetec.Infrastructure.Studio;

/// <summary>
/// Client for the Studio API: account login, session, and credit wallet.
/// The user's email + password are NEVER stored — only the returned session cookies,
/// which are kept in Credential Manager.
/// </summary>
public sealed class StudioAccountService
{
    /// <summary>
    /// Uses one fixed target, so only one session is saved at a time: login overwrites it, and
    /// logout or ClearCredential removes it.
    /// </summary>
    private const string CredentialTarget = "Lanvetec/Studio/Session";
    /// <summary>
    /// Called on every request through BaseUrl, so a changed setting takes effect without
    /// rebuilding the service.
    /// </summary>
    private readonly Func<string> _baseUrlProvider;
    private readonly HttpClient _http;

    public StudioAccountService(Func<string> baseUrlProvider)
    {
        _baseUrlProvider = baseUrlProvider;
        // The handler keeps no cookie jar, so the only cookies sent are those copied from the
        // stored credential into an explicit Cookie header.
        var handler = new HttpClientHandler { UseCookies = false, AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate };
        // When this timeout fires, it raises TaskCanceledException while the caller's token is not
        // cancelled. LoginAsync and SendWithSessionAsync use that to tell a timeout from a user
        // cancel.
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(20) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("MivaTec-Windows/1.0 (FenrolinStudio archive)");
    }

    /// <summary>
    /// Trailing slashes are stripped so that paths starting with "/" join cleanly; for example
    /// "base/" plus "/api/x" gives "base/api/x".
    /// </summary>
    private string BaseUrl => _baseUrlProvider().TrimEnd('/');

    private static StudioSessionCredential? LoadCredential()
    {
        var json = CredentialManager.Read(CredentialTarget);
        if (string.IsNullOrEmpty(json)) return null;
        try
        {
            // A stored value that fails to deserialize counts as no session instead of throwing.
            return JsonSerializer.Deserialize<StudioSessionCredential>(json);
        }
        catch { return null; }
    }

    private static void SaveCredential(StudioSessionCredential cred)
    {
        // A save failure is swallowed, so login still returns the user, but later calls will find
        // no session.
        try { CredentialManager.Save(CredentialTarget, JsonSerializer.Serialize(cred), null); } catch { /* degrade gracefully */ }
    }

    public static void ClearCredential() => CredentialManager.Delete(CredentialTarget);

    /// <summary>
    /// Checks only that the credential exists, not that it parses or is still accepted;
    /// TryRestoreAsync does the real check.
    /// </summary>
    public static bool HasSavedSession => CredentialManager.Exists(CredentialTarget);

    private static string CookieHeader(StudioSessionCredential cred)
    {
        // Builds "a=1; b=2" from the stored cookies in stored order. Attributes such as Path or
        // Secure are not kept, so none are sent.
        return string.Join("; ", cred.Cookies.Select(c => $"{c.Name}={c.Value}"));
    }

    private static List<StudioCookie> ParseSetCookies(HttpResponseMessage resp)
    {
        var list = new List<StudioCookie>();
        // With no Set-Cookie header, TryGetValues returns false and the list stays empty.
        foreach (var raw in resp.Headers.TryGetValues("Set-Cookie", out var values) ? values : Enumerable.Empty<string>())
        {
            // raw looks like: name=value; Path=/; HttpOnly; Secure; SameSite=Lax
            var first = raw.Split(';')[0];
            // Splits at the first '=' only, so "tok=ab==" keeps the value "ab==".
            var eq = first.Split('=', 2);
            if (eq.Length < 2) continue;
            list.Add(new StudioCookie
            {
                Name = eq[0].Trim(),
                Value = eq[1].Trim(),
                HttpOnly = raw.Contains("HttpOnly", StringComparison.OrdinalIgnoreCase)
            });
        }
        // Cookies that repeat a name stay as separate entries in header order.
        return list;
    }

    /// <summary>Log in with a phone number or an email address. Returns user.</summary>
    public async Task<StudioUser?> LoginAsync(string identifier, string password, CancellationToken ct = default)
    {
        // The trimmed identifier decides the field: "13812345678" or "+8613812345678" is sent as
        // "phone", and anything else, including an email, as "email".
        var isPhone = PhoneLike.IsMatch(identifier.Trim());
        var body = new Dictionary<string, string> { ["password"] = password };
        if (isPhone) body["phone"] = identifier.Trim(); else body["email"] = identifier.Trim();

        HttpResponseMessage resp;
        try
        {
            var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            resp = await _http.PostAsync(BaseUrl + "/api/account/login", content, ct);
        }
        // HttpClient.Timeout (20s) cancels with TaskCanceledException; distinguish from user cancellation.
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        { throw new StudioException("连接超时，请检查网络后重试。", offline: true); }
        catch (OperationCanceledException) { throw; }
        catch (HttpRequestException) { throw new StudioException("网络不可达", offline: true); }

        // The body is read before the status check so error details can be parsed. A read failure
        // gives "", which makes ParseDetail return null and the fallback message apply.
        var raw = await SafeReadAsync(resp);
        if (!resp.IsSuccessStatusCode)
            throw new StudioException(ParseDetail(raw) ?? "登录失败", statusCode: (int)resp.StatusCode);

        var cookies = ParseSetCookies(resp);
        // A success response without cookies is treated as failure, because later calls would have
        // nothing to send.
        if (cookies.Count == 0)
            throw new StudioException("登录成功但未返回会话，请重试。", statusCode: (int)resp.StatusCode);
        // The current BaseUrl is saved with the cookies, but later requests build URLs from the
        // live BaseUrl, not from this saved value.
        SaveCredential(new StudioSessionCredential { BaseUrl = BaseUrl, Cookies = cookies });
        // ParseUser never throws, so a malformed success body still yields a user with default
        // fields.
        return ParseUser(raw);
    }

    /// <summary>Fetch the current user + credit balance using saved session cookies.</summary>
    public async Task<StudioUser> MeAsync(CancellationToken ct = default)
    {
        // With no saved credential, this returns a synthetic 401, which lands in the
        // session-expired branch.
        var resp = await SendWithSessionAsync("GET", "/api/account/me", null, ct);
        var raw = await SafeReadAsync(resp);
        // 401 and 403 get a fixed session message instead of the server's detail text.
        if (resp.StatusCode == HttpStatusCode.Unauthorized || resp.StatusCode == HttpStatusCode.Forbidden)
            throw new StudioException("会话已失效", statusCode: (int)resp.StatusCode);
        if (!resp.IsSuccessStatusCode)
            throw new StudioException(ParseDetail(raw) ?? "获取账号信息失败", statusCode: (int)resp.StatusCode);
        return ParseUser(raw);
    }

    /// <summary>
    /// Restore session from saved cookies. Returns user when valid; null+"never_logged_in" when no
    /// cookies; null+"offline" on network failure; null+"expired" on any other failure.
    /// </summary>
    public async Task<(StudioUser? User, string Reason)> TryRestoreAsync(CancellationToken ct = default)
    {
        // A stored value that can't be parsed also reports never_logged_in.
        if (LoadCredential() == null) return (null, "never_logged_in");
        try
        {
            // On caller cancellation, MeAsync rethrows OperationCanceledException, which is not
            // caught here and reaches the caller.
            var user = await MeAsync(ct);
            return (user, "ok");
        }
        catch (StudioException ex) when (ex.Offline)
        {
            // Neither failure branch deletes the stored credential, so a later call can try again.
            return (null, "offline");
        }
        catch (StudioException)
        {
            return (null, "expired");
        }
    }

    /// <summary>Log out: clear saved cookies so token is never persisted.</summary>
    public async Task LogoutAsync(CancellationToken ct = default)
    {
        // Loaded before the try block so that the finally block clears the local session even when
        // nothing is stored.
        var cred = LoadCredential();
        try
        {
            if (cred != null)
            {
                // The first cookie whose name contains "csrf", in any case, is echoed as
                // X-CSRF-Token.
                var csrf = cred.Cookies.FirstOrDefault(c => c.Name.Contains("csrf", StringComparison.OrdinalIgnoreCase));
                using var req = new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/api/account/logout");
                req.Headers.Add("Cookie", CookieHeader(cred));
                if (csrf != null) req.Headers.Add("X-CSRF-Token", csrf.Value);
                // Every failure is ignored here, cancellation included, and the response is never
                // inspected, so the server result never blocks the local clear.
                try { await _http.SendAsync(req, ct); } catch { /* ignore */ }
            }
        }
        finally
        {
            // Runs in finally, so the saved session is removed whatever the server call did.
            ClearCredential();
        }
    }

    /// <summary>Probe which Studio platform endpoints exist.</summary>
    public async Task<StudioCapabilities> ProbeCapabilitiesAsync(CancellationToken ct = default)
    {
        // Every flag keeps its default unless its probe succeeds.
        var caps = new StudioCapabilities();

        try
        {
            // GET /api/account/session: 200 with session, or 401 — both mean the route exists.
            var req = new HttpRequestMessage(HttpMethod.Get, BaseUrl + "/api/account/session");
            // Sent without cookies, so a signed-out 401 is the expected answer when the route
            // exists.
            var resp = await _http.SendAsync(req, ct);
            // Any other status, such as 404 or 500, leaves AccountLogin false.
            caps.AccountLogin = resp.StatusCode is HttpStatusCode.OK or HttpStatusCode.Unauthorized;
        }
        catch { /* leave false */ }

        // Probes run one after another, and each can wait up to the 20-second timeout.
        // ProbePathAsync swallows cancellation, so after a cancel the remaining probes fail fast
        // and report false instead of throwing.
        try { caps.WalletEndpoint = await ProbePathAsync("/api/studio/wallet", ct); } catch { }
        try { caps.BillingQuote = await ProbePathAsync("/api/studio/billing/quote", ct); } catch { }
        try { caps.BillingReserve = await ProbePathAsync("/api/studio/billing/reserve", ct); } catch { }
        try { caps.BillingSettle = await ProbePathAsync("/api/studio/billing/settle", ct); } catch { }
        try { caps.BillingRefund = await ProbePathAsync("/api/studio/billing/refund", ct); } catch { }
        try { caps.UsageReport = await ProbePathAsync("/api/studio/usage/report", ct); } catch { }

        return caps;
    }

    /// <summary>
    /// POST 404 → path missing → false. Any other response (Unauthorized/Forbidden/422/etc) → true
    /// (route exists, just not authorized for this user).
    /// </summary>
    private async Task<bool> ProbePathAsync(string path, CancellationToken ct)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, BaseUrl + path);
            // Posts an empty JSON object, enough to reach the route without doing anything useful.
            req.Content = new StringContent("{}", Encoding.UTF8, "application/json");
            var resp = await _http.SendAsync(req, ct);
            // A 401 or 422 counts as present and so does a 500; only a 404 counts as missing.
            return resp.StatusCode != HttpStatusCode.NotFound;
        }
        catch { return false; }
    }

    /// <summary>
    /// Internal so other types in the assembly, such as the wallet adapter, can reuse the stored
    /// cookie session.
    /// </summary>
    internal async Task<HttpResponseMessage> SendWithSessionAsync(string method, string path, object? jsonBody, CancellationToken ct)
    {
        var cred = LoadCredential();
        // A synthetic 401 instead of an exception lets callers handle "no session" exactly like a
        // server rejection.
        if (cred == null) return new HttpResponseMessage(HttpStatusCode.Unauthorized);

        var req = new HttpRequestMessage(new HttpMethod(method), BaseUrl + path);
        req.Headers.Add("Cookie", CookieHeader(cred));
        if (jsonBody != null)
            req.Content = new StringContent(JsonSerializer.Serialize(jsonBody), Encoding.UTF8, "application/json");
        // The caller owns the returned response. Timeouts and network errors map to offline
        // StudioExceptions, the same way as in LoginAsync.
        try { return await _http.SendAsync(req, ct); }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        { throw new StudioException("连接超时，请检查网络后重试。", offline: true); }
        catch (OperationCanceledException) { throw; }
        catch (HttpRequestException) { throw new StudioException("网络不可达", offline: true); }
    }

    // ── helpers ─────────────────────────────────────────────────────
    private static async Task<string> SafeReadAsync(HttpResponseMessage resp)
    {
        try { return await resp.Content.ReadAsStringAsync(); }
        catch { return ""; }
    }

    /// <summary>
    /// Accepts {"detail":"m"}, returning "m", and {"detail":[{"msg":"m"}]}, returning the first
    /// item's msg. Any other shape, non-JSON or an empty string returns null.
    /// </summary>
    private static string? ParseDetail(string raw)
    {
        try
        {
            using var doc = JsonDocument.Parse(raw);
            if (doc.RootElement.TryGetProperty("detail", out var d))
            {
                if (d.ValueKind == JsonValueKind.String) return d.GetString();
                if (d.ValueKind == JsonValueKind.Array && d.GetArrayLength() > 0)
                    return d[0].TryGetProperty("msg", out var m) ? m.GetString() : null;
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Parse a user response: identity fields from a nested "user" object,
    /// contact, balance and session expiry from the root.
    /// </summary>
    private static StudioUser ParseUser(string raw)
    {
        // Returned even when parsing stops partway, with only the fields set before that point.
        var u = new StudioUser();
        try
        {
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;

            // Identity fields live in the nested "user" object
            if (root.TryGetProperty("user", out var src))
            {
                // A non-string user_id makes GetString throw, and the catch then skips every field
                // after it.
                u.StudioUserId = src.TryGetProperty("user_id", out var uid) ? uid.GetString() ?? "" : "";
                u.DisplayName = src.TryGetProperty("display_name", out var dn) ? dn.GetString() ?? "" : "";
                u.Status = src.TryGetProperty("status", out var st) ? st.GetString() ?? "" : "";
            }

            // Email and phone are kept only when they are JSON strings; null or any other kind
            // gives null.
            u.Email = root.TryGetProperty("email", out var em) && em.ValueKind == JsonValueKind.String ? em.GetString() : null;
            u.Phone = root.TryGetProperty("phone", out var ph) && ph.ValueKind == JsonValueKind.String ? ph.GetString() : null;
            // Only a JSON true sets HasPhone; false, a missing field, or the string "true" give
            // false.
            u.HasPhone = root.TryGetProperty("has_phone", out var hp) && hp.ValueKind == JsonValueKind.True;

            // Balance: credits.balance
            if (root.TryGetProperty("credits", out var cr) && cr.TryGetProperty("balance", out var bal) && bal.TryGetDouble(out var b)) u.CreditsBalance = b;

            // Session expiry: session_expires_at at root level
            u.SessionExpiresAt = root.TryGetProperty("session_expires_at", out var se) && se.ValueKind == JsonValueKind.String ? se.GetString() : null;
        }
        catch { }
        return u;
    }

    /// <summary>
    /// Allows an optional "86" or "+86" prefix, then 11 digits that start with 1 and a second digit
    /// from 3 to 9. "8613912345678" matches; "12345678901" does not.
    /// </summary>
    private static readonly Regex PhoneLike = new(@"^(\+?86)?1[3-9]\d{9}$", RegexOptions.Compiled);
}

// ── Billing types ─────────────────────────────────────────────────────────────

/// <summary>Billing quote from the Studio billing API.</summary>
public sealed class BillingQuote
{
    public string FeatureCode { get; set; } = "";
    public long? MinCredits { get; set; }
    public long? MaxCredits { get; set; }
    public string? QuoteId { get; set; }
    public string? CurrencyNote { get; set; }
    public string? Status { get; set; }
    public string? PricingVersion { get; set; }
    public string? ExpiresAt { get; set; }
    public string? ExecutionTicket { get; set; }
    public string? ExecutionTicketExpiresAt { get; set; }

    /// <summary>报价带有 Credits 数额（上下限至少一个）。</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsPriced => MinCredits != null || MaxCredits != null;

    /// <summary>Human-readable price label, e.g. "约 10 Credits" or "约 10～20 Credits".</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string DisplayText
    {
        get
        {
            // A range appears only when MaxCredits is set and differs from MinCredits. Min 10 and
            // Max 20 gives the range "10～20"; Min 10 with Max 10 or null gives "10"; both null
            // gives "0".
            if (MinCredits != MaxCredits && MaxCredits != null)
                return $"约 {MinCredits}～{MaxCredits} Credits";
            return $"约 {MinCredits.GetValueOrDefault()} Credits";
        }
    }
}

/// <summary>Thrown when a server feature price cannot be confirmed from pricing. Caller must NOT proceed.</summary>
public sealed class FeaturePricingUnavailableException : Exception
{
    public string FeatureCode { get; }
    public string Status { get; }
    /// <summary>
    /// The message is fixed; the feature code and status are kept for the caller.
    /// </summary>
    public FeaturePricingUnavailableException(string featureCode, string status)
        : base("该功能暂时无法获取价格，请稍后再试。")
    {
        FeatureCode = featureCode;
        Status = status;
    }
}

/// <summary>Billing reservation of credits for a feature.</summary>
public sealed class BillingReservation
{
    public string ReservationId { get; set; } = "";
    public string FeatureCode { get; set; } = "";
    /// <summary>
    /// A whole number of credits, unlike the balance read elsewhere as a double.
    /// </summary>
    public long Credits { get; set; }
    public string? ExecutionTicket { get; set; }
    public string? ExecutionTicketExpiresAt { get; set; }
}

/// <summary>Thrown when a Studio billing endpoint is missing, not implemented, or cannot be called.</summary>
public sealed class BillingNotAvailableException : Exception
{
    public BillingNotAvailableException(string message) : base(message) { }
}

/// <summary>Thrown when pricing returns only a max credits ceiling; CALLER must confirm before reserve.</summary>
public sealed class PricingReviewRequiredException : Exception
{
    public string FeatureCode { get; }
    public long MaxCredits { get; }
    /// <summary>
    /// The message embeds both values, for example "PRICING_REVIEW_REQUIRED feature=x max=50".
    /// </summary>
    public PricingReviewRequiredException(string featureCode, long maxCredits)
        : base($"PRICING_REVIEW_REQUIRED feature={featureCode} max={maxCredits}")
    {
        FeatureCode = featureCode;
        MaxCredits = maxCredits;
    }
}
