using System.Text.Json;

namespace Lanvetec.Core.Models;

public enum FileStatus
{
    /// <summary>
    /// Member names are upper case and may be stored as text, so renaming one would change
    /// persisted values.
    /// </summary>
    // Every status up to CHANGED is still waiting for analysis (ArchiveService.GetAutoCandidates).
    DISCOVERED, INDEXED, ANALYSIS_PENDING, NEW, CHANGED,
    ANALYZING, ANALYZED, IGNORED, DUPLICATE, ERROR, ANALYSIS_ERROR, INDEXING, SKIPPED,
    Missing, Removed, Excluded, Rejected, Unreadable, AutoFiltered, AutoClassified, Archived,
    // The service's name for a failed analysis: the same state that GetAnalysisFailures reads.
    FAILED = ANALYSIS_ERROR
}

public enum RecordStatus
{
    Candidate, Confirmed, Rejected, Conflict, Superseded
}

public enum FactStatus
{
    Candidate, Confirmed, Rejected, Conflict, Superseded
}

/// <summary>
/// Unlike FactStatus this describes how a fact can be used, including Missing and
/// RejectedInference.
/// </summary>
public enum FactState
{
    Confirmed, SourceUnconfirmed, Conflict, Missing, RejectedInference,
    UserSupplemented, MissingSource,
    Exact = Confirmed, Guess = SourceUnconfirmed, Conflicted = Conflict, Absent = Missing
}

public enum SaveValueKind
{
    StaticLongLived, CurrentState, TaskOnly,
    Fact, Subjective, EnumName, PlainText, ListNewLines,
    LongLived = StaticLongLived, Identity = StaticLongLived, Current = CurrentState
}

public enum ContentKind
{
    Unknown, Text, Image, ScannedPdf, MixedPdf, TextWithImages,
    Doc, Document, TextLike, Mixed, ArchiveBundle
}

/// <summary>v1.7.5：对档案库只读判定域（职业中心隐私总开关用）；非全局 Work/Personal 二元模式。</summary>
public enum ArchiveDomain
{
    Personal,
    Work,
    Health,
    Organization,
    Canonical
}

/// <summary>
/// Organization was added last so the numeric values of earlier members stay unchanged.
/// </summary>
public enum RecordType
{
    Identity, Education, Award, Competition, Certificate,
    StudentRole, Project, Research, Internship, Work,
    Volunteer, SocialPractice, Contact, Family, Other,
    /// <summary>v1.6：用户自建的档案库实体（企业/组织/事件）。不是字段、不是材料。</summary>
    Organization,
    Basic, Vaccination, FormEntry, ReportCard,
    AppointmentRecord, PromotionInstrument, PrimeMinisterResolution,
    AwardDecision, PraiseCommendation, PunishmentDecision
}
