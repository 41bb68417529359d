using Lanvetec.Core.AI;
using Lanvetec.Core.Configuration;
using Lanvetec.Core.Models;

namespace Lanvetec.Core.Services;

public interface IArchiveService
{
    string RootPath { get; }
    bool HasRoot { get; }
    void SetRootPath(string path);
    /// <summary>
    /// The root must be set before database and scan calls.
    /// </summary>
    bool EnsureDatabase();

    // --- v1.3 scan & confirm pipeline ---
    Task<ScanResult> ScanAsync(IProgress<ScanProgress>? progress, CancellationToken ct);
    Task<List<ArchiveFile>> GetFilesAsync(bool includeDeleted = false);
    Task<ArchiveFile?> GetFileAsync(long fileId);
    string GetFullPath(ArchiveFile file);
    Task<List<CandidateInfo>> GetCandidatesAsync();
    Task<AutoOrganizeResult> AutoOrganizeAsync(IProgress<AutoOrganizeState>? progress, CancellationToken ct);
    Task<AutoOrganizeState> GetAutoOrganizeStateAsync();
    void PauseAutoOrganize(string reason);
    void ResetAutoBudget();
    Task<FileAnalysisOutcome> AnalyzeFileAsync(long fileId, IProgress<AnalysisProgress>? progress, CancellationToken ct);
    Task<FileAnalysisOutcome> ReanalyzeFileAsync(long fileId, IProgress<AnalysisProgress>? progress, CancellationToken ct);
    Task IgnoreFileAsync(long fileId, bool ignored);
    Task<List<DocumentAnalysis>> GetAnalysisAsync(long fileId);
    Task<List<ArchiveRecord>> GetRecordsAsync(RecordStatus? status = null, RecordType? type = null);
    Task<ArchiveRecord?> GetRecordAsync(long recordId);
    Task<List<RecordEvidence>> GetRecordEvidenceAsync(long recordId);
    Task<Dictionary<long, List<RecordEvidence>>> GetRecordEvidenceBatchAsync(IReadOnlyCollection<long> recordIds);
    Task<Dictionary<long, ArchiveRecord>> GetRecordsBatchAsync(IReadOnlyCollection<long> recordIds);
    Task<List<RecordConflict>> GetOpenConflictsAsync();
    Task<List<FailedAnalysisItem>> GetFailedAnalysisAsync();
    Task<PendingSummary> GetPendingSummaryAsync();
    Task ConfirmRecordsAsync(IEnumerable<long> recordIds);
    Task RejectRecordsAsync(IEnumerable<long> recordIds);
    Task UpdateRecordAttributeAsync(long recordId, string key, string value);
    Task ResolveConflictAsync(long conflictId, string choice, string? manualValue = null);
    Task DeferConflictAsync(long conflictId);
    Task<List<UserIdentity>> GetIdentityAsync();
    Task<UserIdentity?> GetIdentityAnchorAsync();
    Task ConfirmIdentityAsync(string key, bool confirm);
    Task ReproposeIdentityNameAsync();
    /// <summary>
    /// forceAi asks for the AI route even when the query could be answered locally.
    /// </summary>
    Task<AskResult> AskAsync(string query, CancellationToken ct, bool forceAi = false);

    /// <summary>v1.7.5：Ask 本地路由判定（与 AskAsync 同一规则，用于 UI Planner 跳过）。</summary>
    AskRouteKind ClassifyAskRoute(string query);

    /// <summary>Create a mapping-based document fill plan for [Target:] placeholders.</summary>
    Task<FillPlan> BuildFillPlanAsync(string targetPath, CancellationToken ct, string? taskIntent = null, IProgress<FillProgress>? progress = null);
    /// <summary>
    /// Takes an existing plan and retries only the chunks that failed.
    /// </summary>
    Task<FillPlan> RetryFailedChunksAsync(FillPlan plan, CancellationToken ct, IProgress<FillProgress>? progress = null);

    /// <summary>Draft a subjective field with AI using only user input and archive references.</summary>
    Task<DraftResponse> DraftSubjectiveAsync(string fieldName, string userNotes, CancellationToken ct,
        string? referenceKey = null, string? styleInstruction = null);
    /// <summary>Polish user's一句话 into publishable text (链路 D Polish).</summary>
    Task<PolishResponse> PolishSubjectiveAsync(string fieldName, string userText, CancellationToken ct,
        int? maxLengthHint = null, string? referenceKey = null, string? styleInstruction = null);
    Task<SupplementResponse> ApplySupplementAsync(FillPlan plan, string userText,
        CancellationToken ct);
    Task<FormQuestionsResponse> GenerateQuestionsAsync(FillPlan plan, CancellationToken ct);
    Task<List<SaveSuggestion>> BuildSaveSuggestionsAsync(FillPlan plan);
    /// <summary>
    /// Returns the number of values saved from the chosen selections.
    /// </summary>
    Task<int> SaveSelectedValuesAsync(FillPlan plan, IEnumerable<SaveSelection> selections);
    Task<FillResult> GenerateAsync(FillPlan plan, CancellationToken ct);

    // --- character photo library (v1.2) ---
    Task<ProfileAsset> AddProfilePhotoAsync(string imagePath, string sourceNote = "");
    Task<List<ProfileAsset>> GetProfileAssetsAsync();
    Task<ProfileAsset?> GetPrimaryProfilePhotoAsync();
    Task SetPrimaryProfilePhotoAsync(long assetId);
    Task RemoveProfileAssetAsync(long assetId);
    /// <summary>
    /// Candidate photos are capped at the given limit.
    /// </summary>
    Task<List<string>> ScanProfilePhotoCandidatesAsync(int limit = 12);

    /// <summary>主入口：仅在「确定是证件照」时入照片库。返回 (CanAdd, Message)；Message 非 null 时不可加入。</summary>
    Task<(bool CanAdd, string? Message)> CheckPhotoLibraryEligibilityAsync(string imagePath, CancellationToken ct);
    /// <summary>材料速读的图片分析（供 UI 点图即问），不落库。</summary>
    Task<ImageIntelligenceResponse> UnderstandImageQuickAsync(string imagePath, CancellationToken ct);

    /// <summary>裁图入照片库供表单照片槽位使用（15.registration-photo-single-slot，与<see cref="AddProfilePhotoAsync"/> 同款来源参数）。</summary>
    Task<PhotoCropResult> CropPhotoForSlotAsync(string sourcePath, double? aspectRatio);

    // --- photo library v1.3 (candidates -> grid -> smart select -> confirm) ---
    Task<List<PhotoCandidate>> GetPhotoCandidatesAsync();
    /// <summary>
    /// isMe records whether the photo shows the user.
    /// </summary>
    Task ConfirmProfilePhotoAsync(long assetId, bool isMe);

    // --- v1.7.6 voice input (speech-to-text) ---
    /// <summary>Transcribe a 16kHz mono PCM16 WAV. Never throws (returns "" on issue).</summary>
    Task<string> SpeechToTextAsync(byte[] wavBytes, CancellationToken ct);

    // --- source provenance (v1.7.2) ---
    /// <summary>Resolve evidence to its current on-disk location. Non-blocking, never throws.</summary>
    SourceResolution ResolveSource(long evidenceId);
    /// <summary>Repoint ALL files that still carry the same content fingerprint (same-file-multiple-
    /// locations). Returns whether the source was relocated.</summary>
    Task<bool> RelocateSourceAsync(long evidenceId, string newAbsolutePath);
    /// <summary>Confirm a missing source gone — cascades to its dependent unforgotten facts.</summary>
    Task RemoveSourceAsync(long evidenceId);
    Task<List<SourceMissingItem>> GetSourceMissingItemsAsync();
    /// <summary>Undo a rescan decision (restore) or confirm a vanished file's records away (delete).</summary>
    Task<bool> ResolveSourceMissingAsync(long fileId, string decision);

    // --- rebuild (v1.7.2) ---
    /// <summary>Backup the library, clear derived analysis (identity + source_lost preserved), rescan
    /// from the mounted root and re-analyze every unlocked file.</summary>
    Task<RebuildResult> RebuildArchiveAsync(IProgress<AutoOrganizeState>? progress, CancellationToken ct);
    /// <summary>
    /// Path of the backup taken by the latest rebuild.
    /// </summary>
    string LastBackupPath { get; }

    // --- v1.3.1 transparency pages ---
    Task<List<TaskRecord>> GetRecentTasksAsync(int limit = 20);
    /// <summary>
    /// History pages are capped by limit so lists stay bounded.
    /// </summary>
    Task<List<AiUsage>> GetAiUsageAsync(int limit = 300);
    Task<CostSummary> GetCostSummaryAsync();
    /// <summary>
    /// Counts are returned as one tuple so the figures come from a single read.
    /// </summary>
    Task<(int Total, int Indexed, int Analyzed, int NeedingAnalysis, int PendingRecords)> GetFileStatsAsync();
    Task<ArchiveOverview> GetOverviewAsync();
    /// <summary>
    /// v1.7.5：档案库状态 — 未知由空库 + 权威账本时间门（<see cref="Business.ArchiveQueryPrivacy"/> Layer 2）共同裁决，
    /// 门未通过时 Unknown 为预期行为；禁止用会话运行时标志作为领域真相（线程/事件中断会误导）。
    /// </summary>
    Task<ArchiveStatus> GetStatusAsync();

    // --- 分析产物史料（v1.7.2） ---
    /// <summary>Rebuild file_chunks / document_analysis from file_intelligence (field_key =
    /// "evidence_line"). Idempotent + additive: skips files whose chunks/analysis already exist, so it
    /// only heals the rows the v1.7 reset left incomplete. Returns the number of files migrated.</summary>
    int MigrateLegacyAnalyses();

    // --- v2.0 document intelligence (new pipeline) ---
    Task<FileIntelligence?> GetFileIntelligenceAsync(long fileId);
    Task<List<FileIntelligence>> GetAllFileIntelligenceAsync();
    /// <summary>
    /// The tuple groups counts by pipeline stage, keeping NeedsConfirm apart from Failed.
    /// </summary>
    Task<(int Understood, int NotUnderstood, int Failed, int NeedsConfirm, int Unsupported)> GetIntelligenceStatsAsync();
    /// <summary>
    /// Returns at most limit hits, ten by default.
    /// </summary>
    Task<List<FileSearchHit>> SearchFileLibraryAsync(string query, int limit = 10);

    // --- credits ---
    Task<CreditWallet> EnsureDevCreditsAsync();
    Task<CreditStatus> GetCreditStatusAsync();
    Task<List<CreditLedgerEntry>> GetCreditLedgerAsync(int limit = 50);
    Task<int> RefillDevCreditsAsync();
}
