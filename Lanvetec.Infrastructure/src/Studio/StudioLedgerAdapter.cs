/*
 * Fetches recent credit ledger entries with a session-authenticated GET and turns a loosely shaped
 * JSON reply into StudioLedgerEntry objects. Only a 401 throws; other failure statuses,
 * unparseable bodies and unexpected shapes yield an empty list. The reply may be a bare array or
 * an object wrapping the array under "items" or "data".
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;

namespace Lanvetec.Infrastructure.Studio;

/// <summary>单条积分流水。</summary>
public sealed class StudioLedgerEntry
{
    public string FeatureCode { get; set; } = "";
    public double Delta { get; set; }
    public string? Note { get; set; }
    public DateTime? CreatedAt { get; set; }
}

/// <summary>
/// 流水记录端点（Open API）。
/// </summary>
public sealed class StudioLedgerAdapter : IStudioLedgerAdapter
{
    private readonly StudioAccountService _account;
    public StudioLedgerAdapter(StudioAccountService account) { _account = account; }

    public async Task<List<StudioLedgerEntry>> GetLedgerAsync(int limit = 20, CancellationToken ct = default)
    {
        var result = new List<StudioLedgerEntry>();
        // The limit is inserted into the query string unchecked, so zero or negative values are
        // left to the server.
        var resp = await _account.SendWithSessionAsync("GET", $"/api/studio/wallet/ledger?limit={limit}", null, ct);

        if (resp.StatusCode == HttpStatusCode.Unauthorized)
            throw new StudioException("登录已过期，请重新登录氡辰工作室账号。", false, 401);
        if (!resp.IsSuccessStatusCode)
            return result;

        var raw = await resp.Content.ReadAsStringAsync();
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(raw);
            var root = doc.RootElement;

            if (root.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                // "items" is checked before "data"; if neither holds an array, the object fails
                // the array check below and an empty list is returned.
                if (root.TryGetProperty("items", out var items) && items.ValueKind == System.Text.Json.JsonValueKind.Array)
                    root = items;
                else if (root.TryGetProperty("data", out var data) && data.ValueKind == System.Text.Json.JsonValueKind.Array)
                    root = data;
            }

            if (root.ValueKind != System.Text.Json.JsonValueKind.Array)
                return result;

            foreach (var el in root.EnumerateArray())
            {
                if (el.ValueKind != System.Text.Json.JsonValueKind.Object)
                    continue;

                var entry = new StudioLedgerEntry();
                // "feature_code" is preferred, and "product_code" is used only when it is absent
                // or not a string.
                if (el.TryGetProperty("feature_code", out var fc) && fc.ValueKind == System.Text.Json.JsonValueKind.String)
                    entry.FeatureCode = fc.GetString() ?? "";
                else if (el.TryGetProperty("product_code", out var pc) && pc.ValueKind == System.Text.Json.JsonValueKind.String)
                    entry.FeatureCode = pc.GetString() ?? "";

                // "delta" wins over "credits"; both are read as double, so fractional amounts are
                // kept.
                if (el.TryGetProperty("delta", out var dv) && dv.ValueKind == System.Text.Json.JsonValueKind.Number && dv.TryGetDouble(out var d))
                    entry.Delta = d;
                else if (el.TryGetProperty("credits", out var cv) && cv.ValueKind == System.Text.Json.JsonValueKind.Number && cv.TryGetDouble(out var c))
                    entry.Delta = c;

                if (el.TryGetProperty("note", out var nv) && nv.ValueKind == System.Text.Json.JsonValueKind.String)
                    entry.Note = nv.GetString();
                // When both are present, "reason" overwrites "note": {"note":"a","reason":"b"}
                // yields "b". "operation" is used only if neither gave non-empty text.
                if (el.TryGetProperty("reason", out var rv2) && rv2.ValueKind == System.Text.Json.JsonValueKind.String)
                    entry.Note = rv2.GetString();
                if (string.IsNullOrEmpty(entry.Note) && el.TryGetProperty("operation", out var ov) && ov.ValueKind == System.Text.Json.JsonValueKind.String)
                    entry.Note = ov.GetString();
                // The first of the three names whose string parses as a DateTime wins. TryParse
                // uses the current culture, and the resulting kind depends on the string's offset.
                foreach (var name in new[] { "created_at", "createdAt", "time" })
                {
                    if (el.TryGetProperty(name, out var tv) && tv.ValueKind == System.Text.Json.JsonValueKind.String &&
                        DateTime.TryParse(tv.GetString(), out var dt))
                    {
                        entry.CreatedAt = dt;
                        break;
                    }
                }

                // Entries with zero delta, no code and no note are dropped as empty.
                if (entry.Delta != 0 || !string.IsNullOrEmpty(entry.FeatureCode) || !string.IsNullOrEmpty(entry.Note))
                    result.Add(entry);
            }
        }
        catch { /* 非流水格式忽略 */ }

        return result;
    }
}
