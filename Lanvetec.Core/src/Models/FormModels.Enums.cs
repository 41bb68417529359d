namespace Lanvetec.Core.Models;

// ==================== V2.0 Document Fill Studio ====================

public enum DocumentOrigin
{
    NativeDocx, LegacyNormalizedDocx, ScanReconstructedDocx,
    // Other names the form pipeline uses for the same origins.
    ConvertedFromLegacy = LegacyNormalizedDocx,
    ConvertedFromVisual = ScanReconstructedDocx, Scanned = ScanReconstructedDocx, ScannedOrPhotographed = ScanReconstructedDocx
}
public enum FormSourceKind
{
    Docx, Xlsx, PdfDigital, Visual, Text,
    DocxOverlayFixedFormTable, StrictExcelDraft,
    // Other names the form pipeline uses for the same kinds.
    Excel = Xlsx, Pdf = PdfDigital, Image = Visual, Structured = Text, TextForm = Text
}
public enum FieldType
{
    VerifiedFact, SearchableFact, MissingFact, DocumentRequired, Subjective, Unknown,
    Text, LongText, Choice, VisibleCheckbox, PhotoSlot, Award
}
/// <summary>
/// Statuses separate verified values, AI drafts, and fields left to the user, external people or
/// manual action, so callers can decide what to fill automatically.
/// </summary>
public enum FieldStatus
{
    Verified, VerifiedTransformed, ProposedReview, UserRequired,
    AiDraft, ExternalOwner, ManualAction, NotApplicable, UnknownRegion,
    AiNotUnderstood, FromSkillDefault,
    // Other names the form pipeline uses for these states; each stands for one of the states above,
    // so FieldStatusLabels shows it the same way.
    Confirmed = Verified, ConfirmedByUser = Verified, Ok = Verified, Matched = Verified, Ready = Verified,
    Resolved = Verified, WrittenFromArchive = Verified, FileDerived = Verified, AIDraftVerified = Verified,
    Transformed = VerifiedTransformed, Normalized = VerifiedTransformed, NormalizedForLayout = VerifiedTransformed,
    FormatTransformedConfirmed = VerifiedTransformed, OriginalPreserved = VerifiedTransformed,
    NeedsConfirm = ProposedReview, NeedsConfirmation = ProposedReview, Review = ProposedReview,
    Suggested = ProposedReview, LowConfidence = ProposedReview, Uncertain = ProposedReview, Unsure = ProposedReview,
    DraftNeedsConfirm = ProposedReview, NeedsFreshness = ProposedReview, ManualConfirm = ProposedReview,
    NeedsClarification = ProposedReview,
    NeedsUser = UserRequired, NeedsUserInput = UserRequired, UserInputRequired = UserRequired,
    WaitingUserInput = UserRequired, Missing = UserRequired, MissingMarked = UserRequired,
    NotFoundArchive = UserRequired, NeedsUserOpinion = UserRequired, NotFoundSubjective = UserRequired,
    NeedsDraft = AiDraft, PendingGeneration = AiDraft,
    External = ExternalOwner, ExternalOwnerSkipped = ExternalOwner, FilledByOrganization = ExternalOwner,
    FilledByOthersOwner = ExternalOwner, ReservedForOthers = ExternalOwner, NotForPerson = ExternalOwner,
    ManualSignature = ManualAction, HandSignatureRequired = ManualAction, NeedsSignature = ManualAction,
    WaitingSignature = ManualAction,
    Skipped = NotApplicable, ReservedBlank = NotApplicable, UnfilledAllowed = UserRequired,
    Locked = NotApplicable, Blocked = NotApplicable,
    UnknownContext = UnknownRegion,
    FailedToParse = AiNotUnderstood
}
/// <summary>
/// Records where a filled value came from; LeftEmpty and Prefilled mean nothing new was written.
/// </summary>
public enum FillSource
{
    VerifiedFact, EvidenceSearch, UserInput, AiDraft, LeftEmpty, Prefilled,
    // Sources the form pipeline records in more detail.
    Archive, ArchiveVerbatim, ConfirmedArchive, FromArchive, Profile, Restored, PreviousForm,
    Retrieval, Local, Supplemental, UserSupplement, User, UserFile, UserIdea, UserSelected,
    UserRequired, Ai, AiInferred, Inferred, Guess, AppSuggested,
    DraftFromMaterials, FormToDraft, Negative, KnownEmpty, IntentionallyBlank, SourceBlank, Missing,
    MissingMarked, Preserved, Skipped, NotProcessed, OwnerUnresolved, None, Unknown,
    AIDraft = AiDraft,
    // FieldClassifier's names for the local sources FillItemStatusMapper maps.
    ProfileFact = Restored, Searched = Supplemental, Subjective = UserRequired, NeedsUserInput = Negative
}
public enum FieldOwner
{
    User, AiDraftForUser, ExternalPerson, Organization, ManualSignature,
    Candidate, Person, Person3rd, Referee, OrgContact, JointLater, TargetFormOriginal, Unknown,
    // Other names the form pipeline uses for the same owners: the user's own fields (filled by the
    // program from the archive, or by the user) are User.
    Self = User, System = User, UserArchive = User, UnknownUser = Unknown, Ai = AiDraftForUser, OtherPerson = ExternalPerson, ExternalOrganization = Organization,
    Signature = ManualSignature, HandSignature = ManualSignature
}
public enum FieldInputKind
{
    Text, LongText, Enum, Boolean, Date, Number, Image, Signature, Manual, External, Unknown,
    Checkbox, Pick, Stamp, ReadOnlyNotice,
    // Other names the form pipeline uses for the same kinds.
    Plain = Text, MultiLine = LongText, Choice = Enum, SingleChoice = Enum, YesNo = Boolean,
    Photo = Image, SignatureHandwriting = Signature
}
public enum SemanticOwnerKind
{
    Self, EmergencyContact, FamilyMember, External, Organization,
    Candidate, CandidateCollection, ThirdPerson,
    User = Self
}
public enum SemanticRoleKind
{
    Text, Name, Date, Phone, IdNumber, HonorTitle, OrganizationName,
    Relation, Enum, FreeText, Number, Address,
    StudentName, StudentNo, Seat, Unknown,
    Id = IdNumber, Organization = OrganizationName
}

// DocxRegionType: one enum with the members of both copies stands in Models/DocxFieldInventory.cs.

/// <summary>
/// Upper-case names, unlike the other form enums here.
/// </summary>
public enum VisualFieldType
{
    TEXT, MULTILINE_TEXT, DATE, NUMBER, BOOLEAN, ENUM, MULTI_ENUM,
    CHECKBOX, RADIO, IMAGE, SIGNATURE, MANUAL, EXTERNAL_OWNER, UNKNOWN,
    NumberedChoice, PriorityChoice, Stamp, ForbiddenArea,
    // The names the visual pipeline uses for the same types.
    Text = TEXT, LongText = MULTILINE_TEXT, FreeText = MULTILINE_TEXT, Date = DATE, Number = NUMBER,
    Bool = BOOLEAN, YesNo = BOOLEAN, Enum = ENUM, SingleChoice = ENUM, MultiEnum = MULTI_ENUM,
    MultiChoice = MULTI_ENUM, Checkbox = CHECKBOX, Radio = RADIO, Image = IMAGE, Signature = SIGNATURE,
    Manual = MANUAL, ExternalOwner = EXTERNAL_OWNER, Unknown = UNKNOWN
}
