using System.Net.Http.Json;
using Lanvetec.Infrastructure.Studio;
using Lanvetec.StandIns;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace Lanvetec.Tests.StandIns;

/// <summary>
/// Sign-in and billing through the program's own Studio clients, against the stand-in for the maker's servers.
/// StudioAccountService keeps the session cookie through CredentialManager under the application-data folder,
/// which on Linux follows XDG_CONFIG_HOME: each test points it at a folder of its own.
/// </summary>
public sealed class StudioAccountBillingTests : IAsyncDisposable
{
    private const string User = "demo@example.com", Password = "demo-pass";
    /// <summary>
    /// Field initializers run before the constructor body, so this captures the value from before
    /// the redirect.
    /// </summary>
    private readonly string? _savedXdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    private readonly WebApplication _server = StandInServer.Start(0, User, Password);
    private readonly StudioAccountService _account;

    public StudioAccountBillingTests()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("lanvetec-config-").FullName);
        var baseUrl = StandInServer.BaseUrl(_server);
        _account = new StudioAccountService(() => baseUrl);
    }

    [Fact]
    public async Task Sign_in_succeeds_only_with_the_password_the_server_knows()
    {
        var refused = await Assert.ThrowsAsync<StudioException>(() => _account.LoginAsync(User, "wrong-pass"));
        Assert.Equal(401, refused.StatusCode);
        Assert.Equal("账号或密码错误。", refused.FriendlyMessage);
        // HasSavedSession is static and reads the redirected folder, so a refused sign-in must
        // leave nothing saved there.
        Assert.False(StudioAccountService.HasSavedSession);

        var user = await _account.LoginAsync(User, Password);
        Assert.Equal(User, user!.Email);
        Assert.True(StudioAccountService.HasSavedSession);
        // The saved session cookie is what lets the next call through.
        var (me, reason) = await _account.TryRestoreAsync();
        Assert.Equal("ok", reason);
        Assert.Equal(user.StudioUserId, me!.StudioUserId);

        await _account.LogoutAsync();
        // After logout the saved session is gone, so restoring reports never_logged_in.
        Assert.Equal("never_logged_in", (await _account.TryRestoreAsync()).Reason);
    }

    [Fact]
    public async Task Reservation_is_refused_without_credits_and_accepted_once_a_balance_is_set()
    {
        await _account.LoginAsync(User, Password);
        var billing = new StudioBillingAdapter(_account);
        var wallet = new StudioWalletAdapter(_account);

        var quote = await billing.QuoteAsync("archive_ingest_text", "ingest:1:a");
        Assert.True(quote.IsPriced);
        // With a starting balance of zero the reservation is refused with 402, and the balance
        // check after it confirms nothing was held.
        var refused = await Assert.ThrowsAsync<StudioException>(() => billing.ReserveAsync("archive_ingest_text", "ingest:1:a", quote.QuoteId!));
        Assert.Equal(402, refused.StatusCode);
        Assert.Equal(0, (await wallet.GetBalanceAsync()).Balance);

        using (var http = new HttpClient())
            (await http.PostAsJsonAsync(StandInServer.BaseUrl(_server) + "/test/balance", new { user = User, credits = 10 })).EnsureSuccessStatusCode();

        // A new request key is used for the funded attempt.
        quote = await billing.QuoteAsync("archive_ingest_text", "ingest:1:b");
        var reservation = await billing.ReserveAsync("archive_ingest_text", "ingest:1:b", quote.QuoteId!);
        Assert.False(string.IsNullOrWhiteSpace(reservation.ReservationId));
        Assert.False(string.IsNullOrWhiteSpace(reservation.ExecutionTicket));
        // Reserving already takes the credits off the balance before settlement; e.g. a 3-credit
        // reservation leaves 7.
        Assert.Equal(10 - reservation.Credits, (await wallet.GetBalanceAsync()).Balance);

        Assert.True(await billing.SettleAsync("archive_ingest_text", "ingest:1:b"));
        // The test reads the first ledger entry as this charge, recorded as a negative delta of
        // the reserved credits.
        var charge = (await new StudioLedgerAdapter(_account).GetLedgerAsync()).First();
        Assert.Equal(-reservation.Credits, charge.Delta);
        Assert.Equal("archive_ingest_text", charge.FeatureCode);
    }

    public async ValueTask DisposeAsync()
    {
        // Setting null removes the variable when it was unset before.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _savedXdg);
        await _server.DisposeAsync();
    }
}
