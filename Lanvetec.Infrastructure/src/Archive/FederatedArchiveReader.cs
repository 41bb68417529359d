using Lanvetec.Core.Models;
using Lanvetec.Infrastructure.Data;

namespace Lanvetec.Infrastructure.Archive;

/// <summary>
/// Company-aware read-and-merge layer over the personal and work archives.
/// <b>Archives stay physically separate</b>: this type is only a
/// reader — it tags each item with its <see cref="ArchiveDomain"/> and merges at read time.
/// It never writes to either database. The merged view powers both Work Hub/Archive Manager
/// surfaces and the company-aware form-filling context (<see cref="GetFormMatchData"/>), while
/// ordinary personal prefill can keep using the standalone archive.
/// </summary>
public sealed class FederatedArchiveReader
{
    private readonly ArchiveDatabase _personal;
    private readonly ArchiveDatabase? _work;

    public FederatedArchiveReader(ArchiveDatabase personal, ArchiveDatabase? work)
    {
        _personal = personal;
        _work = work;
    }

    /// <summary>True when the work archive is unlocked as part of the session.</summary>
    public bool WorkAvailable => _work is not null;

    /// <summary>
    /// Throws a NullReferenceException on use when no work archive was supplied; check
    /// WorkAvailable before reading it.
    /// </summary>
    internal ArchiveDatabase WorkDatabase => _work!;

    internal ArchiveDatabase PersonalDatabase => _personal;

    // ---- merged lists — every item carries its origin --------------------------------------

    public List<TaggedRecord> GetConfirmedRecords()
    {
        var list = new List<TaggedRecord>();
        // Personal items always come before work items, so the list order also shows origin.
        foreach (var r in _personal.GetRecords(RecordStatus.Confirmed))
            list.Add(new TaggedRecord(ArchiveDomain.Personal, r));
        // A missing work archive yields personal-only results rather than an error.
        if (_work is not null)
            foreach (var r in _work.GetRecords(RecordStatus.Confirmed))
                list.Add(new TaggedRecord(ArchiveDomain.Work, r));
        return list;
    }

    public List<TaggedIdentity> GetConfirmedIdentity()
    {
        var list = new List<TaggedIdentity>();
        // Only facts whose status is exactly the lowercase string "confirmed" are included; any
        // other spelling or case is dropped.
        foreach (var f in _personal.GetIdentity().Where(x => x.VerificationStatus == "confirmed"))
            list.Add(new TaggedIdentity(ArchiveDomain.Personal, f));
        if (_work is not null)
            foreach (var f in _work.GetIdentity().Where(x => x.VerificationStatus == "confirmed"))
                list.Add(new TaggedIdentity(ArchiveDomain.Work, f));
        return list;
    }

    public List<TaggedFile> GetFiles(bool includeDeleted = false)
    {
        var list = new List<TaggedFile>();
        // The includeDeleted flag is passed unchanged to both archives, so deleted rows are shown
        // or hidden the same way in each.
        foreach (var f in _personal.GetFiles(includeDeleted))
            list.Add(new TaggedFile(ArchiveDomain.Personal, f));
        if (_work is not null)
            foreach (var f in _work.GetFiles(includeDeleted))
                list.Add(new TaggedFile(ArchiveDomain.Work, f));
        return list;
    }

    public List<TaggedConflict> GetOpenConflicts()
    {
        var list = new List<TaggedConflict>();
        // Conflicts are listed per archive and are never matched across archives, because each
        // conflict belongs to one database.
        foreach (var c in _personal.GetOpenConflicts())
            list.Add(new TaggedConflict(ArchiveDomain.Personal, c));
        if (_work is not null)
            foreach (var c in _work.GetOpenConflicts())
                list.Add(new TaggedConflict(ArchiveDomain.Work, c));
        return list;
    }

    // ---- domain-preserving materialized item lists for downstream UI consumers ------------

    /// <summary>
    /// Returns confirmed records from both domains as materialized records alongside a
    /// per-record <see cref="ArchiveDomain"/> lookup, so existing downstream
    /// <c>List&lt;ArchiveRecord&gt;</c> consumers stay compatible while the caller can still ask
    /// "which archive did this record come from?" without holding a <see cref="TaggedRecord"/>
    /// reference.
    /// </summary>
    public (List<ArchiveRecord> Items, Func<ArchiveRecord, ArchiveDomain> DomainOf) RecordsMerged()
    {
        var tagged = GetConfirmedRecords();
        // Reference equality is needed: records from the two archives can compare equal by value,
        // so a value-based key would let one archive's tag overwrite the other's and report the
        // wrong origin.
        var map = new Dictionary<ArchiveRecord, ArchiveDomain>(ReferenceEqualityComparer.Instance);
        foreach (var t in tagged)
            map[t.Record] = t.Domain;
        // The list keeps the personal-then-work order of GetConfirmedRecords, so both lists share
        // one position order.
        return (tagged.Select(t => t.Record).ToList(),
                r => map.TryGetValue(r, out var d) ? d : ArchiveDomain.Personal);
    }

    /// <summary>
    /// Returns confirmed identity facts from both domains as materialized facts alongside a
    /// per-fact <see cref="ArchiveDomain"/> lookup. See <see cref="RecordsMerged"/> for the
    /// reference-identity rationale.
    /// </summary>
    public (List<UserIdentity> Items, Func<UserIdentity, ArchiveDomain> DomainOf) IdentityMerged()
    {
        var tagged = GetConfirmedIdentity();
        var map = new Dictionary<UserIdentity, ArchiveDomain>(ReferenceEqualityComparer.Instance);
        foreach (var t in tagged)
            map[t.Identity] = t.Domain;
        return (tagged.Select(t => t.Identity).ToList(),
                i => map.TryGetValue(i, out var d) ? d : ArchiveDomain.Personal);
    }

    /// <summary>
    /// Returns file metadata from both domains as materialized rows alongside a per-row
    /// <see cref="ArchiveDomain"/> lookup. See <see cref="RecordsMerged"/> for the
    /// reference-identity rationale.
    /// </summary>
    public (List<ArchiveFile> Items, Func<ArchiveFile, ArchiveDomain> DomainOf) FilesMerged(bool includeDeleted = false)
    {
        var tagged = GetFiles(includeDeleted);
        var map = new Dictionary<ArchiveFile, ArchiveDomain>(ReferenceEqualityComparer.Instance);
        foreach (var t in tagged)
            map[t.File] = t.Domain;
        return (tagged.Select(t => t.File).ToList(),
                f => map.TryGetValue(f, out var d) ? d : ArchiveDomain.Personal);
    }

    // ---- company-aware form filling (read-and-merge context) ------------------------------

    /// <summary>
    /// Per-domain data for form field matching: each domain's own confirmed identity, its
    /// confirmed records, and its current-state values. Personal is always first;
    /// work is appended when available. Each <see cref="DomainFormData"/> carries only its own
    /// domain's data, so form field matching never silently borrows identity across domains.
    /// </summary>
    public List<DomainFormData> GetFormMatchData()
    {
        // Personal is always index 0 and work, when present, index 1; callers may rely on this
        // order to prefer personal values.
        var list = new List<DomainFormData> { BuildFormData(_personal, ArchiveDomain.Personal) };
        if (_work is not null)
            list.Add(BuildFormData(_work, ArchiveDomain.Work));
        return list;
    }

    /// <summary>
    /// One domain's confirmed data for form field matching. Grouping the domain's identity and
    /// records keeps field matching from ever silently borrowing identity across domains (the
    /// archives stay separate end to end).
    /// </summary>
    public sealed record DomainFormData(
        ArchiveDomain Domain,
        IReadOnlyDictionary<string, string> Identity,
        IReadOnlyList<ArchiveRecord> Records,
        IReadOnlyDictionary<string, (string Value, DateTime ObservedAt)> CurrentStates);

    private static DomainFormData BuildFormData(ArchiveDatabase db, ArchiveDomain domain)
    {
        // If one archive holds several confirmed facts with the same key, only the most recently
        // updated value is kept; ties on UpdatedAt take whichever comes first after the stable
        // sort.
        var identity = db.GetIdentity()
            .Where(x => x.VerificationStatus == "confirmed")
            .GroupBy(x => x.Key)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(x => x.UpdatedAt).First().Value);
        var records = db.GetRecords(RecordStatus.Confirmed);
        // ToDictionary throws on a duplicate key, so this assumes GetCurrentStates returns at most
        // one row per key.
        var currentStates = db.GetCurrentStates()
            .ToDictionary(cs => cs.Key, cs => (cs.Value, cs.ObservedAt));
        return new DomainFormData(domain, identity, records, currentStates);
    }

    /// <summary>Lowercase domain key ("personal"/"work"), matching the manifest key convention.</summary>
    public static string DomainKey(ArchiveDomain domain) =>
        domain == ArchiveDomain.Work ? "work" : "personal";

    /// <summary>A confirmed record together with the archive it came from.</summary>
    public sealed record TaggedRecord(ArchiveDomain Domain, ArchiveRecord Record);

    /// <summary>A confirmed identity fact together with the archive it came from.</summary>
    public sealed record TaggedIdentity(ArchiveDomain Domain, UserIdentity Identity);

    /// <summary>A file row together with the archive it came from.</summary>
    public sealed record TaggedFile(ArchiveDomain Domain, ArchiveFile File);

    /// <summary>An open conflict together with the archive it came from.</summary>
    public sealed record TaggedConflict(ArchiveDomain Domain, RecordConflict Conflict);
}
