using Lanvetec.Core.Models;
using Lanvetec.Core.Services;
using Lanvetec.Infrastructure.Data;

namespace Lanvetec.Infrastructure.Credits;

/// <summary>
/// Lanvetec credit wallet data layer. This does NOT perform any charging by itself;
/// charging is the (injectable) <see cref="ICreditBillingService"/>.
/// </summary>
public sealed class LocalCreditWallet : ICreditWallet
{
    private readonly ArchiveDatabase _db;

    /// <summary>
    /// Holds only the database handle and charges nothing itself.
    /// </summary>
    public LocalCreditWallet(ArchiveDatabase db) { _db = db; }

    public CreditWallet? Get(BillingSubject subject)
        => _db.GetWallet(subject.Type, subject.Id);

    /// <summary>
    /// A subject with no wallet row reports 0 available credits rather than failing.
    /// </summary>
    public int Available(BillingSubject subject)
        => _db.GetWallet(subject.Type, subject.Id)?.AvailableBalance ?? 0;

    /// <summary>
    /// Forwards the grant with its reference id, so calling again with the same reference is meant
    /// to find the existing ledger row instead of granting twice.
    /// </summary>
    public int EnsureWallet(BillingSubject subject, int grantCredits, string reason, string referenceId, string? metadataJson = null)
        => _db.EnsureWalletWithGrant(subject.Type, subject.Id, grantCredits, reason, referenceId, metadataJson);
}
