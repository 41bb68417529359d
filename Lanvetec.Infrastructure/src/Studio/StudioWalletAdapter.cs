/*
 * Reads the credit balance by sending GET /api/studio/wallet through
 * StudioAccountService.SendWithSessionAsync, reusing that service's stored cookies. A 401 and
 * other failures become StudioExceptions, then the JSON is searched for the first numeric balance
 * from a fixed key list, first at the top level and then under "data".
 */
using System;
using System.Net;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Lanvetec.Infrastructure.Studio;

/// <summary>
/// Thin adapter over an existing StudioAccountService.SendWithSessionAsync method that performs
/// GET /api/studio/wallet with the locally saved session cookies. No new session system, no credential writes.
/// </summary>
public sealed class StudioWalletAdapter : IStudioWalletAdapter
{
    private readonly StudioAccountService _account;
    public StudioWalletAdapter(StudioAccountService account) { _account = account; }

    public async Task<StudioBalance> GetBalanceAsync(CancellationToken ct = default)
    {
        var resp = await _account.SendWithSessionAsync("GET", "/api/studio/wallet", null, ct);
        // This also catches the synthetic 401 returned when no session is saved. A 403 falls
        // through to the generic failure.
        if (resp.StatusCode == HttpStatusCode.Unauthorized)
            throw new StudioException("登录已过期，请重新登录氡辰工作室账号。", statusCode: 401);
        if (!resp.IsSuccessStatusCode)
            throw new StudioException("暂时无法获取余额，请稍后重试。", statusCode: (int)resp.StatusCode);

        // Unlike the account service, a read failure or invalid JSON here escapes as a non-Studio
        // exception.
        var raw = await resp.Content.ReadAsStringAsync();
        using var doc = JsonDocument.Parse(raw);
        var root = doc.RootElement;

        // Top-level: available_credits / balance / credits / total
        foreach (var key in new[] { "available_credits", "balance", "credits", "total" })
        {
            // Keys are tried in order and the first numeric one wins, so {"balance":5,"credits":9}
            // gives 5.
            if (root.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var n))
                return new StudioBalance { Balance = n, Source = "studio_wallet" };
            // Also accepts an object holding a balance, such as {"credits":{"balance":7}}. A
            // missing key leaves v undefined, so this check fails.
            if (v.ValueKind == JsonValueKind.Object && v.TryGetProperty("balance", out var nested) && nested.ValueKind == JsonValueKind.Number && nested.TryGetDouble(out var nn))
                return new StudioBalance { Balance = nn, Source = "studio_wallet" };
        }

        // Checked only when no top-level key matched, and only direct numbers count here.
        if (root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object)
        {
            foreach (var key in new[] { "available_credits", "balance", "credits", "total" })
                if (data.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var n))
                    return new StudioBalance { Balance = n, Source = "studio_wallet" };
        }

        // Reached for shapes like {"balance":"5"}, where the value is a string rather than a
        // number.
        throw new StudioException("余额响应格式无法识别，请稍后重试。");
    }
}
