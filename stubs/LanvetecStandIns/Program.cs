// LanvetecStandIns: a stand-in for the maker's servers, for running and testing the program here, where they cannot
// be had. It is not the maker's server and ships with nothing. One Kestrel program, bound to 127.0.0.1 only, serving:
//  - the AI backend that HttpAIProvider calls (GET /health, POST /v1/ai/...): each answer comes from the project's
//    own MockAIProvider, called with the request that arrived (a Word form's tables handed to it as sheets, the only
//    form shape it reads), in the { ok, data, usage } envelope HttpAIProvider reads;
//  - the Studio account, wallet, billing and usage routes (/api/account/..., /api/studio/..., /v1/studio/usage-report)
//    that Studio/*.cs call: sign-in only for the user and password given on the command line; billing unpaid
//    (balance 0, reservations refused with 402) unless a test sets a balance through the TEST-ONLY route below;
//  - the release check (GET /api/releases): the current version, so no update.
//  - payment (AppSettings.PaymentBaseUrl), for Infrastructure/Payment/AlipayPaymentClient: the test product, and
//    orders that are created unpaid and stay unpaid; only the TEST-ONLY route below marks one paid.
//  - the document service (/v1/document/normalize...) that Forms/DocumentMindNormalizer.cs calls: DocumentService.cs.
// Start: dotnet run --project stubs/LanvetecStandIns -- --port 5123 --user demo --password demo-pass
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Lanvetec.Core.AI;
using Lanvetec.Core.Services;
using Lanvetec.Infrastructure.AI;
using Lanvetec.Infrastructure.Forms;

namespace Lanvetec.StandIns;

public static class Program
{
    public static void Main(string[] args)
    {
        const string usage = "usage: LanvetecStandIns --port N --user NAME --password PASS";
        int port = -1; string? user = null, password = null;
        for (var i = 0; i + 1 < args.Length; i += 2)
            switch (args[i])
            {
                case "--port": port = int.TryParse(args[i + 1], out var p) ? p : -1; break;
                case "--user": user = args[i + 1]; break;
                case "--password": password = args[i + 1]; break;
                default: port = -1; i = args.Length; break;
            }
        if (port is < 0 or > 65535 || string.IsNullOrWhiteSpace(user) || string.IsNullOrEmpty(password))
        {
            Console.Error.WriteLine(usage);
            Environment.Exit(2);
        }
        var app = StandInServer.Start(port, user, password);
        Console.WriteLine($"Lanvetec stand-ins listening on {StandInServer.BaseUrl(app)} for user '{user}'. Ctrl+C stops.");
        app.WaitForShutdown();
    }
}

public static class StandInServer
{
    // HttpAIProvider sends and reads with JsonSerializerDefaults.Web; the same options read its requests here.
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
    // Answers are written with the same options plus a writer for FormPlanField, whose own converter
    // (TolerantFormPlanFieldConverter) only reads; a converter given in the options wins over the type's attribute.
    private static readonly JsonSerializerOptions Out = new(Web) { Converters = { new FormPlanFieldWriter() } };

    /// <summary>Starts the stand-ins on 127.0.0.1:port (0 picks a free port) and returns the running app.</summary>
    public static WebApplication Start(int port, string user, string password)
    {
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.UseKestrel(o => o.Listen(IPAddress.Loopback, port));
        var app = builder.Build();
        var studio = new StudioState(user, password);
        MapAi(app, studio);
        MapStudio(app, studio);
        DocumentService.Map(app, studio);
        app.StartAsync().GetAwaiter().GetResult();
        return app;
    }

    /// <summary>The bound address, e.g. http://127.0.0.1:5123 (the real port when started with 0).</summary>
    public static string BaseUrl(WebApplication app) => app.Urls.First().TrimEnd('/');

    // ───────────── AI backend (HttpAIProvider) ─────────────
    private static void MapAi(WebApplication app, StudioState studio)
    {
        app.MapGet("/health", () => Results.Json(new { ok = true, status = "ok" }));
        Ai<AnalyzeDocumentRequest, AnalyzeDocumentResponse>(app, studio, "analyze-document-text", (m, r, ct) => m.AnalyzeDocumentAsync(r, ct), AnalyzeShape);
        Ai<ClassifyFieldsRequest, ClassifyFieldsResponse>(app, studio, "classify-fields", (m, r, ct) => m.ClassifyFieldsAsync(r, ct));
        Ai<DraftRequest, DraftResponse>(app, studio, "draft", (m, r, ct) => m.DraftAsync(r, ct));
        Ai<SemanticQueryRequest, SemanticQueryResponse>(app, studio, "semantic-query", (m, r, ct) => m.SemanticQueryAsync(r, ct));
        Ai<ArchiveQueryRequest, ArchiveQueryResponse>(app, studio, "archive-query", (m, r, ct) => m.ArchiveQueryAsync(r, ct));
        Ai<QueryPlanRequest, QueryPlanResponse>(app, studio, "query-plan", (m, r, ct) => m.QueryPlanAsync(r, ct));
        Ai<QueryComposeRequest, QueryComposeResponse>(app, studio, "query-compose", (m, r, ct) => m.QueryComposeAsync(r, ct));
        Ai<FormUnderstandingRequest, FormUnderstandingResponse>(app, studio, "form-understanding", (m, r, ct) => m.FormUnderstandingAsync(WithDocxTables(r), ct));
        Ai<SupplementRequest, SupplementResponse>(app, studio, "form-supplement", (m, r, ct) => m.SupplementAsync(r, ct));
        Ai<FormQuestionsRequest, FormQuestionsResponse>(app, studio, "form-questions", (m, r, ct) => m.FormQuestionsAsync(r, ct));
        Ai<SpeechToTextRequest, SpeechToTextResponse>(app, studio, "speech-to-text", (m, r, ct) => m.SpeechToTextAsync(r, ct));
        Ai<AnalyzeImageRequest, AnalyzeDocumentResponse>(app, studio, "analyze-image", (m, r, ct) => m.AnalyzeImageAsync(r, ct), AnalyzeShape);
        Ai<AnalyzeImageRequest, ImageIntelligenceResponse>(app, studio, "image-intelligence", (m, r, ct) => m.AnalyzeImageIntelligenceAsync(r, ct), ImageShape);
        Ai<PolishRequest, PolishResponse>(app, studio, "polish", (m, r, ct) => m.PolishAsync(r, ct));
        Ai<VisualDocumentParseRequest, VisualDocumentParseResponse>(app, studio, "document-parsing", (m, r, ct) => m.VisualDocumentParsingAsync(r, ct));
        // ScannedSemanticAsync is refused by HttpAIProvider itself, so it has no route.
    }

    private static void Ai<TReq, TResp>(WebApplication app, StudioState studio, string name,
        Func<MockAIProvider, TReq, CancellationToken, Task<TResp>> call, Action<JsonObject>? reshape = null)
    {
        app.MapPost("/v1/ai/" + name, async (HttpContext ctx) =>
        {
            // HttpAIProvider sends X-Execution-Ticket only inside a billing gate; a ticket it sends must be one that
            // a reservation here issued and that is still open, as the client's TICKET_REJECTED handling implies.
            var ticket = ctx.Request.Headers["X-Execution-Ticket"].ToString();
            if (ticket.Length > 0 && !studio.TicketOpen(ticket))
                return AiError(403, "TICKET_REJECTED", "执行票无效或已结算。");
            TReq? req;
            try { req = await JsonSerializer.DeserializeAsync<TReq>(ctx.Request.Body, Web, ctx.RequestAborted); }
            catch (JsonException ex) { return AiError(400, "BAD_REQUEST", ex.Message); }
            if (req is null) return AiError(400, "BAD_REQUEST", "请求体为空。");
            var mock = new MockAIProvider();
            TResp resp;
            try { resp = await call(mock, req, ctx.RequestAborted); }
            catch (AiException ex) { return AiError(422, ex.Code, ex.Message); }
            var data = JsonSerializer.SerializeToNode(resp, Out)!.AsObject();
            reshape?.Invoke(data);
            // usage: the members HttpAIProvider.ReadUsage reads. MockAIProvider spends no tokens and names its model
            // "mock", which AppConfig.EstimateCostCny prices at 0.
            return Results.Json(new { ok = true, data, usage = new { model = mock.Model, inputTokens = 0, outputTokens = 0, cachedTokens = 0 } });
        });
    }

    private static IResult AiError(int status, string code, string message)
        => Results.Json(new { ok = false, error = new { code, message } }, statusCode: status);

    // MockAIProvider.FormUnderstandingAsync reads a form only from Sheets; a Word form arrives as DocxStructure text
    // (ArchiveService.BuildDocxStructureText: a "TBL{t}R{r}: cell | cell" line per table row), which only a model reads.
    // Its tables go to the mock as sheets TBL{t} (row r+1, cell c in column c+1), so the mock answers label by label
    // and ArchiveService.ApplyDocxPlan finds each answered field's region by its name.
    private static FormUnderstandingRequest WithDocxTables(FormUnderstandingRequest r)
    {
        if (string.IsNullOrEmpty(r.DocxStructure) || r.Sheets.Count > 0) return r;
        foreach (var line in r.DocxStructure.Split('\n'))
        {
            var m = System.Text.RegularExpressions.Regex.Match(line, @"^TBL(\d+)R(\d+): (.*)$");
            if (!m.Success) continue;
            var name = "TBL" + m.Groups[1].Value;
            var sheet = r.Sheets.FirstOrDefault(s => s.Name == name);
            if (sheet is null) r.Sheets.Add(sheet = new SheetSnapshot { Name = name });
            var cells = m.Groups[3].Value.Split('|');
            for (var c = 0; c < cells.Length; c++)
                sheet.Cells.Add(new SnapshotCell { Addr = XlsxSnapshotBuilder.ColName(c + 1) + (int.Parse(m.Groups[2].Value) + 1), Text = cells[c].Trim() });
        }
        return r;
    }

    // DirectDashScopeProvider.ParseAnalyzeResponse (used by HttpAIProvider for AnalyzeDocumentResponse) reads
    // "related_entities" and records[].record_type in snake_case only, and turns a null record summary into "".
    private static void AnalyzeShape(JsonObject d)
    {
        Rename(d, "relatedEntities", "related_entities");
        foreach (var r in d["records"] as JsonArray ?? [])
        {
            if (r is not JsonObject rec) continue;
            Rename(rec, "recordType", "record_type");
            foreach (var k in rec.Where(p => p.Value is null).Select(p => p.Key).ToList()) rec.Remove(k);
        }
    }

    // DirectDashScopeProvider.ParseImageIntelligence reads "possible_archive_records" in snake_case only.
    private static void ImageShape(JsonObject d) => Rename(d, "possibleArchiveRecords", "possible_archive_records");

    private static void Rename(JsonObject o, string from, string to)
    {
        if (!o.TryGetPropertyValue(from, out var v)) return;
        o.Remove(from);
        o[to] = v;
    }

    // ───────────── Studio account, wallet, billing, usage (Studio/*.cs) and release check ─────────────
    private const string SessionCookie = "studio_session";

    private static void MapStudio(WebApplication app, StudioState s)
    {
        // StudioAccountService.LoginAsync: {"email"|"phone", "password"}; success = 2xx + Set-Cookie + user body;
        // refusal = non-2xx with {"detail": "..."} (401 reads as 账号或密码错误 in StudioException.FriendlyMessage).
        app.MapPost("/api/account/login", async (HttpContext ctx) =>
        {
            var b = await ReadJson(ctx);
            var id = (Str(b, "email") ?? Str(b, "phone") ?? "").Trim();
            if (!s.CheckPassword(id, Str(b, "password") ?? ""))
                return Results.Json(new { detail = "账号或密码错误" }, statusCode: 401);
            var (token, expires) = s.NewSession();
            ctx.Response.Cookies.Append(SessionCookie, token, new CookieOptions { HttpOnly = true, Path = "/", SameSite = SameSiteMode.Lax, Expires = expires });
            return Results.Json(s.UserBody(expires));
        });
        // MeAsync (401/403 = session ended) and the route ProbeCapabilitiesAsync checks (200 or 401).
        app.MapGet("/api/account/me", (HttpContext ctx) => Session(ctx, s) is { } exp ? Results.Json(s.UserBody(exp)) : Unauthorized());
        app.MapGet("/api/account/session", (HttpContext ctx) => Session(ctx, s) is { } exp ? Results.Json(s.UserBody(exp)) : Unauthorized());
        app.MapPost("/api/account/logout", (HttpContext ctx) =>
        {
            s.EndSession(ctx.Request.Cookies[SessionCookie]);
            ctx.Response.Cookies.Delete(SessionCookie);
            return Results.Json(new { ok = true });
        });

        // StudioWalletAdapter: reads the first number among available_credits / balance / credits / total.
        app.MapGet("/api/studio/wallet", (HttpContext ctx) =>
            Session(ctx, s) is null ? Unauthorized() : Results.Json(new { available_credits = s.Available() }));
        // StudioLedgerAdapter: {"items": [{feature_code, delta, reason, created_at}]}, newest first.
        app.MapGet("/api/studio/wallet/ledger", (HttpContext ctx, int? limit) =>
            Session(ctx, s) is null ? Unauthorized() : Results.Json(new { items = s.LedgerRows(limit ?? 20) }));

        // StudioBillingAdapter: 404 = no billing, 401 = signed out, 402 = not enough credits (on reserve),
        // settle/refund: any 2xx = done, other non-2xx = false.
        app.MapPost("/api/studio/billing/quote", WithSession(s, b => s.Quote(Str(b, "feature_code") ?? "", Str(b, "reference_id") ?? "")));
        app.MapPost("/api/studio/billing/reserve", WithSession(s, b => s.Reserve(Str(b, "feature_code") ?? "", Str(b, "reference_id") ?? "", Str(b, "quote_id") ?? "")));
        app.MapPost("/api/studio/billing/settle", WithSession(s, b => s.Close(Str(b, "feature_code") ?? "", Str(b, "reference_id") ?? "", settle: true)));
        app.MapPost("/api/studio/billing/refund", WithSession(s, b => s.Close(Str(b, "feature_code") ?? "", Str(b, "reference_id") ?? "", settle: false)));

        // Usage: StudioUsageAdapter posts to /v1/studio/usage-report without a session (it ignores the answer);
        // ProbeCapabilitiesAsync only checks that /api/studio/usage/report exists (any status but 404).
        app.MapPost("/v1/studio/usage-report", () => Results.Json(new { ok = true }));
        app.MapPost("/api/studio/usage/report", WithSession(s, _ => Results.Json(new { ok = true })));

        // StudioReleaseService / ReleaseManifest.FindWindowsAntongxue: the current version, so no update is offered.
        app.MapGet("/api/releases", () => Results.Json(new
        {
            products = new[] { new { product_code = "antongxue", platform = "windows", channel = "stable", latest_version = StudioState.CurrentVersion, status = "published", update_policy = "optional" } }
        }));

        // Payment, for AlipayPaymentClient: orders start "created" and stay unpaid; no Alipay is asked.
        var orders = new System.Collections.Concurrent.ConcurrentDictionary<string, PaymentOrder>();
        static IResult NoOrder() => Results.Json(new { detail = new { status = "error", reason = "ORDER_NOT_FOUND", message = "订单不存在" } }, statusCode: 404);
        app.MapGet("/api/payment/products/{code}", (string code) => code == PaymentOrder.TestProduct
            ? Results.Json(new { product_code = code, name = "支付测试", amount_cents = PaymentOrder.TestAmountCents })
            : Results.Json(new { detail = new { status = "error", reason = "PRODUCT_NOT_FOUND", message = "商品不存在" } }, statusCode: 404));
        app.MapPost("/api/payment/orders", async (HttpContext ctx) =>
        {
            var code = Str(await ReadJson(ctx), "product_code");
            if (code != PaymentOrder.TestProduct)
                return Results.Json(new { detail = new { status = "error", reason = "PRODUCT_NOT_FOUND", message = "商品不存在" } }, statusCode: 404);
            var order = new PaymentOrder(Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant(), code);
            orders[order.Id] = order;
            return Results.Json(order.Body(BaseUrl(app)));
        });
        app.MapGet("/api/payment/orders/{id}", (string id) => orders.TryGetValue(id, out var o) ? Results.Json(o.Body(BaseUrl(app))) : NoOrder());
        app.MapPost("/api/payment/orders/{id}/query", (string id) => orders.TryGetValue(id, out var o) ? Results.Json(o.Body(BaseUrl(app))) : NoOrder());
        // TEST ONLY — not a route of the real servers: marks an order paid, as the payment platform's notice would.
        app.MapPost("/test/orders/{id}/paid", (string id) =>
        {
            if (!orders.TryGetValue(id, out var o)) return NoOrder();
            o.PaidAt = DateTimeOffset.UtcNow;
            return Results.Json(o.Body(BaseUrl(app)));
        });

        // TEST ONLY — not a route of the real servers: sets the wallet balance of the started user, so a test can
        // show billing accepting a reservation once credits exist. Body: {"user": "...", "credits": 100}.
        app.MapPost("/test/balance", async (HttpContext ctx) =>
        {
            var b = await ReadJson(ctx);
            var credits = b.ValueKind == JsonValueKind.Object && b.TryGetProperty("credits", out var c) && c.TryGetDouble(out var d) ? d : double.NaN;
            if (!s.SetBalance(Str(b, "user") ?? "", credits))
                return Results.Json(new { detail = "unknown user or credits missing" }, statusCode: 400);
            return Results.Json(new { user = Str(b, "user"), balance = s.Available() });
        });
    }

    private static IResult Unauthorized() => Results.Json(new { detail = "未登录或会话已失效" }, statusCode: 401);

    private static DateTimeOffset? Session(HttpContext ctx, StudioState s) => s.SessionExpiry(ctx.Request.Cookies[SessionCookie]);

    // A typed Func (not a lambda taking only HttpContext, which binds as a RequestDelegate and drops the result).
    private static Func<HttpContext, Task<IResult>> WithSession(StudioState s, Func<JsonElement, IResult> handle)
        => async ctx => Session(ctx, s) is null ? Unauthorized() : handle(await ReadJson(ctx));

    private static async Task<JsonElement> ReadJson(HttpContext ctx)
    {
        try { using var doc = await JsonDocument.ParseAsync(ctx.Request.Body); return doc.RootElement.Clone(); }
        catch (JsonException) { return default; }
    }

    private static string? Str(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}

/// <summary>Writes every public property of a FormPlanField under its camelCase name, which the client's
/// TolerantFormPlanFieldConverter reads back (it matches names case-insensitively).</summary>
internal sealed class FormPlanFieldWriter : System.Text.Json.Serialization.JsonConverter<FormPlanField>
{
    public override FormPlanField Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => new TolerantFormPlanFieldConverter().Read(ref reader, typeToConvert, options)!;

    public override void Write(Utf8JsonWriter writer, FormPlanField value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        foreach (var p in typeof(FormPlanField).GetProperties())
        {
            writer.WritePropertyName(JsonNamingPolicy.CamelCase.ConvertName(p.Name));
            JsonSerializer.Serialize(writer, p.GetValue(value), p.PropertyType, options);
        }
        writer.WriteEndObject();
    }
}

/// <summary>In-memory account, wallet, quotes, reservations and ledger for the one user the stand-in was started with.</summary>
internal sealed class StudioState(string user, string password)
{
    /// <summary>The App project sets no &lt;Version&gt;, so its assembly reports 1.0.0.</summary>
    public const string CurrentVersion = "1.0.0";

    // Quote ranges in Credits, from Lanvetec.Core.Configuration.PricingDisplay for the feature codes of
    // Credits/DevPricingCatalog.cs. form_understanding spans native (2–5) and scanned (5–30) forms: the quote
    // request does not say which. Other feature codes get an unpriced "unavailable" quote.
    private static readonly Dictionary<string, (long Min, long Max)> Prices = new()
    {
        ["archive_ingest_text"] = (1, 2), ["archive_ingest_image"] = (2, 5), ["archive_ingest_scanned_pdf"] = (2, 5),
        ["archive_query_ai"] = (1, 3), ["form_understanding"] = (2, 30), ["form_draft"] = (1, 3),
        ["form_polish"] = (1, 3), ["form_supplement"] = (1, 3), ["speech_to_text"] = (1, 3),
    };

    private sealed record Reservation(string Id, string Feature, long Credits, string Ticket) { public bool Open { get; set; } = true; }

    private readonly object _lock = new();
    private readonly string _userId = "u_" + Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(user)))[..12].ToLowerInvariant();
    private double _balance; // unpaid: nothing until a test sets a balance
    private readonly Dictionary<string, DateTimeOffset> _sessions = new();
    private readonly Dictionary<string, (string Feature, long Credits)> _quotes = new();
    private readonly Dictionary<string, Reservation> _reservations = new(); // by reference_id
    private readonly List<object> _ledger = new();

    private static string NewId(string prefix) => prefix + Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();
    private static string Iso(DateTimeOffset t) => t.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ");

    public bool CheckPassword(string identifier, string pass) =>
        identifier.Length > 0 && CryptographicOperations.FixedTimeEquals(
            System.Text.Encoding.UTF8.GetBytes(identifier + "\n" + pass), System.Text.Encoding.UTF8.GetBytes(user.Trim() + "\n" + password));

    public (string Token, DateTimeOffset Expires) NewSession()
    {
        var token = NewId("s_");
        var exp = DateTimeOffset.UtcNow.AddDays(7);
        lock (_lock) _sessions[token] = exp;
        return (token, exp);
    }

    public DateTimeOffset? SessionExpiry(string? token)
    {
        if (string.IsNullOrEmpty(token)) return null;
        lock (_lock) return _sessions.TryGetValue(token, out var exp) && exp > DateTimeOffset.UtcNow ? exp : null;
    }

    public void EndSession(string? token) { if (token != null) lock (_lock) _sessions.Remove(token); }

    /// <summary>Balance less the credits held by open reservations.</summary>
    public double Available()
    {
        lock (_lock) return _balance - _reservations.Values.Where(r => r.Open).Sum(r => r.Credits);
    }

    // The shape StudioAccountService.ParseUser reads: identity under "user", the rest at the root.
    public object UserBody(DateTimeOffset expires)
    {
        var isPhone = System.Text.RegularExpressions.Regex.IsMatch(user, @"^(\+?86)?1[3-9]\d{9}$");
        return new
        {
            user = new { user_id = _userId, display_name = user, status = "active" },
            email = user.Contains('@') ? user : null,
            phone = isPhone ? user : null,
            has_phone = isPhone,
            credits = new { balance = Available() },
            session_expires_at = Iso(expires),
        };
    }

    public IResult Quote(string feature, string referenceId)
    {
        if (!Prices.TryGetValue(feature, out var p))
            return Results.Json(new { feature_code = feature, reference_id = referenceId, status = "unavailable" });
        var id = NewId("q_");
        lock (_lock) _quotes[id] = (feature, p.Max);
        return Results.Json(new
        {
            quote_id = id, feature_code = feature, reference_id = referenceId, status = "ok",
            estimated_min = p.Min, estimated_max = p.Max, pricing_version = "stand-in",
            expires_at = Iso(DateTimeOffset.UtcNow.AddMinutes(15)),
        });
    }

    /// <summary>Holds the quote's upper bound; 402 when the available credits do not cover it.</summary>
    public IResult Reserve(string feature, string referenceId, string quoteId)
    {
        lock (_lock)
        {
            if (!_quotes.TryGetValue(quoteId, out var q) || q.Feature != feature)
                return Results.Json(new { detail = "报价不存在或与功能不符" }, statusCode: 409);
            if (_reservations.TryGetValue(referenceId, out var existing) && existing.Open)
                return Results.Json(new { detail = "该业务已有未结算的预留" }, statusCode: 409);
            if (Available() < q.Credits)
                return Results.Json(new { detail = "积分不足", error = new { code = "INSUFFICIENT_CREDITS" } }, statusCode: 402);
            var r = new Reservation(NewId("r_"), feature, q.Credits, NewId("t_"));
            _reservations[referenceId] = r;
            _quotes.Remove(quoteId);
            return Results.Json(new
            {
                reservation_id = r.Id, credits = r.Credits, execution_ticket = r.Ticket,
                execution_ticket_expires_at = Iso(DateTimeOffset.UtcNow.AddHours(1)),
            });
        }
    }

    /// <summary>Settle charges the held credits (a ledger row); refund releases them. 409 when nothing is open.</summary>
    public IResult Close(string feature, string referenceId, bool settle)
    {
        lock (_lock)
        {
            if (!_reservations.TryGetValue(referenceId, out var r) || !r.Open || r.Feature != feature)
                return Results.Json(new { detail = "没有待结算的预留" }, statusCode: 409);
            r.Open = false;
            if (settle)
            {
                _balance -= r.Credits;
                _ledger.Add(new { feature_code = feature, delta = -(double)r.Credits, reason = "settle " + referenceId, created_at = Iso(DateTimeOffset.UtcNow) });
            }
            return Results.Json(new { ok = true, reservation_id = r.Id, credits = settle ? r.Credits : 0 });
        }
    }

    public bool TicketOpen(string ticket)
    {
        lock (_lock) return _reservations.Values.Any(r => r.Open && r.Ticket == ticket);
    }

    public object[] LedgerRows(int limit)
    {
        lock (_lock) return _ledger.AsEnumerable().Reverse().Take(Math.Max(0, limit)).ToArray();
    }

    public bool SetBalance(string who, double credits)
    {
        if (who.Trim() != user.Trim() || double.IsNaN(credits)) return false;
        lock (_lock)
        {
            _ledger.Add(new { feature_code = "", delta = credits - _balance, reason = "test balance set", created_at = Iso(DateTimeOffset.UtcNow) });
            _balance = credits;
        }
        return true;
    }
}

/// <summary>One payment order of the stand-in: created unpaid; PaidAt is set only by the test-only route.</summary>
internal sealed class PaymentOrder(string id, string productCode)
{
    public const string TestProduct = "lanvetec_payment_test";
    public const long TestAmountCents = 1;
    public string Id { get; } = id;
    public DateTimeOffset? PaidAt { get; set; }

    public object Body(string baseUrl) => new
    {
        order_id = Id, product_code = productCode, status = PaidAt is null ? "created" : "paid", amount_cents = TestAmountCents,
        pay_url = $"{baseUrl}/pay/{Id}",
        benefit = PaidAt is { } at ? new { type = "payment_test", value = TestAmountCents, granted_at = at.ToString("O") } : null,
    };
}
