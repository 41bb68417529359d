namespace Lanvetec.Core.Models;

// ==================== V2.0 Document Fill Studio ====================

public enum DocumentOrigin { NativeDocx, LegacyNormalizedDocx, ScanReconstructedDocx }
public enum FormSourceKind { Docx, Xlsx, PdfDigital, Visual, Text }
public enum FieldType { VerifiedFact, SearchableFact, MissingFact, DocumentRequired, Subjective, Unknown }
/// <summary>
/// Statuses separate verified values, AI drafts, and fields left to the user, external people or
/// manual action, so callers can decide what to fill automatically.
/// </summary>
public enum FieldStatus
{
    Verified, VerifiedTransformed, ProposedReview, UserRequired,
    AiDraft, ExternalOwner, ManualAction, NotApplicable, UnknownRegion,
    AiNotUnderstood
}
/// <summary>
/// Records where a filled value came from; LeftEmpty and Prefilled mean nothing new was written.
/// </summary>
public enum FillSource { VerifiedFact, EvidenceSearch, UserInput, AiDraft, LeftEmpty, Prefilled }
public enum FieldOwner { User, AiDraftForUser, ExternalPerson, Organization, ManualSignature }
public enum FieldInputKind
{
    Text, LongText, Enum, Boolean, Date, Number, Image, Signature, Manual, External, Unknown
}
public enum SemanticOwnerKind { Self, EmergencyContact, FamilyMember, External, Organization }
public enum SemanticRoleKind
{
    Text, Name, Date, Phone, IdNumber, HonorTitle, OrganizationName,
    Relation, Enum, FreeText, Number, Address
}

// DocxRegionType: one enum with the members of both copies stands in Models/DocxFieldInventory.cs.

/// <summary>
/// Upper-case names, unlike the other form enums here.
/// </summary>
public enum VisualFieldType
{
    TEXT, MULTILINE_TEXT, DATE, NUMBER, BOOLEAN, ENUM, MULTI_ENUM,
    CHECKBOX, RADIO, IMAGE, SIGNATURE, MANUAL, EXTERNAL_OWNER, UNKNOWN
}
