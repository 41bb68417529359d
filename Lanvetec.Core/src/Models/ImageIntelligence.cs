/*
 * Holds per-file analysis results. DocumentAnalysis is a short type-and-summary result, while
 * FileIntelligence is a fuller profile with keywords, entities, people and photo flags, processing
 * status, and page and chunk progress. Its two computed properties read that status and progress.
 */
namespace Lanvetec.Core.Models;

public sealed class DocumentAnalysis
{
    public long AnalysisId { get; set; }
    public long FileId { get; set; }
    public string? AnalysisVersion { get; set; }
    /// <summary>
    /// Status is a plain string that defaults to "OK".
    /// </summary>
    public string Status { get; set; } = "OK";
    public string? DocumentType { get; set; }
    public string? Summary { get; set; }
    public DateTime? AnalyzedAt { get; set; }
    public string? Model { get; set; }
    public double? Confidence { get; set; }
}

public sealed class FileIntelligence
{
    public long IntelligenceId { get; set; }
    public long FileId { get; set; }
    public string Sha256 { get; set; } = "";
    public ContentKind ContentKind { get; set; }
    public string? DocumentKind { get; set; }
    public string? MimeType { get; set; }
    public string? ShortSummary { get; set; }
    public string? DetailedSummary { get; set; }
    /// <summary>
    /// The list properties start empty rather than null.
    /// </summary>
    public List<string> Keywords { get; set; } = new();
    public List<string> Entities { get; set; } = new();
    public List<string> SearchTerms { get; set; } = new();
    public List<string> PossibleUserInformation { get; set; } = new();
    public bool ContainsText { get; set; }
    public bool ContainsImages { get; set; }
    public bool ContainsPeople { get; set; }
    public int PeopleCount { get; set; }
    public string? VisualPrimarySubject { get; set; }
    public string? PhotoCandidateType { get; set; }
    public string? DocumentCategory { get; set; }
    public IntelligenceStatus ProcessingStatus { get; set; }
    public string? ProcessingError { get; set; }
    public string? AnalysisModel { get; set; }
    public string? AnalysisVersion { get; set; }
    public DateTime? AnalyzedAt { get; set; }
    public int PageTotal { get; set; }
    public int PageProcessed { get; set; }
    public int ChunksTotal { get; set; }
    public int ChunksProcessed { get; set; }
    public string SearchText { get; set; } = "";
    /// <summary>
    /// True only for the NEEDS_CONFIRM status.
    /// </summary>
    public bool NeedsUserConfirm => ProcessingStatus == IntelligenceStatus.NEEDS_CONFIRM;
    /// <summary>
    /// A total of zero counts as covered for that unit. For example, PageTotal 10, PageProcessed 10
    /// and ChunksTotal 0 give true, while PageProcessed 9 gives false.
    /// </summary>
    public bool CoverageComplete =>
        (PageTotal == 0 || PageProcessed >= PageTotal) &&
        (ChunksTotal == 0 || ChunksProcessed >= ChunksTotal);
    /// <summary>
    /// Nullable, unlike the plain bool ContainsPeople.
    /// </summary>
    public bool? ContainsPerson { get; set; }
    public bool? IsPortrait { get; set; }
    public bool? PhotoLibraryEligibility { get; set; }
    public bool IsCardLike { get; set; }
    public string? ImportantTextSummary { get; set; }
}
