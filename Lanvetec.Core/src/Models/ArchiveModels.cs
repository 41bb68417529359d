/*
 * Plain data models for the archive: scanned files, extracted records with their evidence and
 * field conflicts, and identity values about the user. ArchiveRecord keeps its free-form
 * attributes as a JSON string, which is read and written through Attributes and SetAttributes.
 */
namespace Lanvetec.Core.Models;

public sealed class ArchiveFile
{
    public long FileId { get; set; }
    public string RelativePath { get; set; } = "";
    public string Filename { get; set; } = "";
    public long Size { get; set; }
    public DateTime? ModifiedAt { get; set; }
    public string Extension { get; set; } = "";
    public string? Sha256 { get; set; }
    public DateTime DiscoveredAt { get; set; }
    public DateTime LastSeenAt { get; set; }
    public string? MimeType { get; set; }
    public int? PageCount { get; set; }
    public FileStatus Status { get; set; }
    public long? DuplicateOf { get; set; }
    public bool Deleted { get; set; }
    public string? SourceDeviceId { get; set; }

    /// <summary>
    /// Picks the unit by binary thresholds and shows one decimal place, or two for GB. For example,
    /// 1023 gives "1023 B", 1536 gives "1.5 KB" and 5,242,880 gives "5.0 MB". A negative size falls
    /// into the byte branch.
    /// </summary>
    public string DisplaySize => Size switch
    {
        < 1024 => $"{Size} B",
        < 1024 * 1024 => $"{Size / 1024.0:F1} KB",
        < 1024 * 1024 * 1024 => $"{Size / 1024.0 / 1024:F1} MB",
        _ => $"{Size / 1024.0 / 1024 / 1024:F2} GB",
    };
}

public sealed class ArchiveRecord
{
    public long RecordId { get; set; }
    public RecordType RecordType { get; set; }
    public string Title { get; set; } = "";
    /// <summary>
    /// Defaults to true, so any record that is not about the user has to be set to false
    /// explicitly.
    /// </summary>
    public bool SubjectIsUser { get; set; } = true;
    public string? Signature { get; set; } = "";
    public string? Summary { get; set; }
    public string? StartDate { get; set; }
    public string? EndDate { get; set; }
    public RecordStatus Status { get; set; }
    public double Confidence { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public string AttributesJson { get; set; } = "{}";

    /// <summary>
    /// Returns a new dictionary on each call, so changes to it are lost unless they are passed back
    /// to SetAttributes. JSON null, malformed text and any non-string value, such as a number or a
    /// nested object, all give an empty map instead of an exception.
    /// </summary>
    public Dictionary<string, string> Attributes()
    {
        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(AttributesJson) ?? new();
        }
        catch
        {
            return new();
        }
    }

    public void SetAttributes(Dictionary<string, string>? attrs)
    {
        // A null argument is stored as "{}", so this path never writes the JSON literal null into
        // AttributesJson.
        AttributesJson = System.Text.Json.JsonSerializer.Serialize(attrs ?? new());
    }
}

public sealed class RecordEvidence
{
    public long EvidenceId { get; set; }
    public long RecordId { get; set; }
    public long FileId { get; set; }
    public string FileName { get; set; } = "";
    public string? Field { get; set; }
    public int? Page { get; set; }
    public string? Sheet { get; set; }
    public string? Cell { get; set; }
    public string? EvidenceText { get; set; }
    public double Confidence { get; set; }
    public bool SourceMissing { get; set; }
}

public sealed class RecordConflict
{
    public long ConflictId { get; set; }
    public long RecordId { get; set; }
    public string Field { get; set; } = "";
    public string OptionAText { get; set; } = "";
    public string OptionBText { get; set; } = "";
    public long? OptionAFileId { get; set; }
    public long? OptionBFileId { get; set; }
    public string OptionAFile { get; set; } = "";
    public string OptionBFile { get; set; } = "";
    /// <summary>
    /// Resolution starts as "pending", and ManualValue and ResolvedAt start as null.
    /// </summary>
    public string Resolution { get; set; } = "pending";
    public string? ManualValue { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? ResolvedAt { get; set; }
}

public sealed class UserIdentity
{
    /// <summary>VerificationStatus 的已确认值。</summary>
    public const string StatusConfirmed = "confirmed";

    public string Key { get; set; } = "";
    public string Value { get; set; } = "";
    /// <summary>
    /// New identities start as "candidate"; compare against StatusConfirmed to find confirmed ones.
    /// </summary>
    public string VerificationStatus { get; set; } = "candidate";
    public double Confidence { get; set; }
    public long? SourceFileId { get; set; }
    public string SourceFileName { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
