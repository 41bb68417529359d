using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Lanvetec.Core.Configuration;
using Lanvetec.Core.Models;
using Lanvetec.Core.Services;
using Lanvetec.Infrastructure.AI;
using Lanvetec.Infrastructure.Credits;
using Lanvetec.Infrastructure.Data;
using Lanvetec.Infrastructure.Logging;
using Lanvetec.Infrastructure.Parsing;
using Lanvetec.Infrastructure.Scanning;
using Lanvetec.Infrastructure.Settings;

namespace Lanvetec.Infrastructure.Services;

/// <summary>
/// 档案核心服务：扫描、列表/筛选、AI 分析(分析→交叉核对→汇总)、人工确认/忽略、导出、备份/恢复、取消。
/// </summary>
public sealed partial class ArchiveService : IArchiveService
{
    private readonly ArchiveDatabase _db;
    private readonly FileScanner _scanner;
    private readonly DocumentParserFactory _parsers;
    private readonly IFieldExtractor _extractor;
    private readonly IFormFiller[] _fillers;
    private readonly CostLedger _ledger;
    private readonly FileLogger _log;
    private readonly SettingsStore _settingsStore;
    private readonly FileIntelligenceService _fileIntelligence;
    private readonly ICreditBillingService _billing;
    private AppSettings _settings;
    private readonly ArchiveDomain _domain;
    private string? _rootOverride;      // 备抵押模式根目录

    /// <summary>AI 提供方工厂(测试可注入，默认按设置构造)。</summary>
    public Func<string, IAIProvider>? ProviderFactory { get; set; }

    public Studio.IStudioUsageAdapter? StudioUsageReporter { get; set; }

    /// <summary>当前登录用户 UserId 提供者。</summary>
    public Func<string?>? StudioUserIdProvider { get; set; }
    public Func<Studio.StudioAccountService?>? StudioAccountProvider { get; set; }

    public ArchiveService(ArchiveDatabase db, FileScanner scanner, DocumentParserFactory parsers,
        IFieldExtractor extractor, IEnumerable<IFormFiller> fillers, CostLedger ledger, FileLogger log, SettingsStore settingsStore,
        ArchiveDomain domain = ArchiveDomain.Personal, string? rootOverride = null)
    {
        _db = db; _scanner = scanner; _parsers = parsers; _extractor = extractor;
        _fillers = fillers.ToArray(); _ledger = ledger; _log = log; _settingsStore = settingsStore;
        _settings = settingsStore.Load();
        _domain = domain;
        _rootOverride = rootOverride;
        _fileIntelligence = new FileIntelligenceService(parsers, log, null, domain);
        var catalog = new DevPricingCatalog(db, log);
        _billing = new CreditBillingService(db, catalog, log, GetOrCreateDeviceId(db));
    }

    private static string GetOrCreateDeviceId(ArchiveDatabase db)
    {
        var id = db.GetMeta("device_id");
        // A device ID is made once and stored in meta. It is the first 16 hex characters of a GUID
        // without dashes, and every later start reuses it.
        if (string.IsNullOrWhiteSpace(id)) { id = Guid.NewGuid().ToString("N")[..16]; db.SetMeta("device_id", id); }
        return id;
    }

    public string? RootPath => _rootOverride ?? _settings.RootPath;
    public bool HasRoot => !string.IsNullOrWhiteSpace(RootPath) && System.IO.Directory.Exists(RootPath);
    public ArchiveDomain Domain => _domain;
    private string? _lastBackupPath;
    public string? LastBackupPath => _lastBackupPath;

    /// <summary>可选签名档案包开票钩子。</summary>
    public IArchiveBillingHook? ArchiveBillingHook { get; set; }

    /// <summary>可选联邦档案读取器。</summary>
    public Archive.FederatedArchiveReader? FederatedReader { get; set; }

    /// <summary>工作根已配置。</summary>
    public bool WorkConfigured { get; set; }
    public string? WorkRootPath { get; set; }

    private bool DeveloperUnlimitedAi
    {
        get
        {
            // Errors while reading settings count as off, so unlimited AI and local credits stay
            // disabled.
            try { var s = _settingsStore.Load(); return s.DevMode && s.DeveloperUnlimitedAi; }
            catch { return false; }
        }
    }

    private bool LocalCreditsActive
    {
        get
        {
            try { return _settingsStore.Load().DevMode; }
            catch { return false; }
        }
    }

    public void SetRootPath(string path)
    {
        // In override mode the new root is kept in memory only and is never saved to settings.
        if (_rootOverride != null) { _rootOverride = path; return; }
        _settings.RootPath = path;
        _settingsStore.Save(_settings);
    }

    public bool EnsureDatabase() => HasRoot;

    public string GetFullPath(ArchiveFile file) => System.IO.Path.Combine(RootPath!, file.RelativePath);

    private IAIProvider CreateProvider(string taskId)
    {
        if (ProviderFactory != null) return ProviderFactory(taskId);
        // Settings are reloaded on each call, so a change of provider takes effect without a
        // restart. This also refreshes the cached _settings.
        var s = _settingsStore.Load(); _settings = s; // 始终读最新设置
        if (s.AiProvider == "http")
            return new HttpAIProvider(new HttpClient(), _db, _log, s.BackendUrl, taskId);
        if (s.AiProvider == "direct")
            return new DirectDashScopeProvider(_ledger, _log, taskId, s.AiTextModel, s.AiVisionModel);
        return new MockAIProvider();
    }

    private string? IdentityAnchorName()
    {
        var nm = _db.GetIdentityKey("name");
        // A name is used as the identity anchor only after it has been confirmed.
        return (nm?.VerificationStatus == "confirmed") ? nm.Value : null;
    }

    // ====================== 扫描 ======================

    public Task<ScanResult> ScanAsync(IProgress<ScanProgress>? progress = null, CancellationToken ct = default)
    {
        var taskId = Guid.NewGuid().ToString("N");
        var title = "扫描档案目录";
        // The task row is written before the work starts, so a scan shows as RUNNING even while it
        // is queued.
        _db.InsertTask(new TaskRecord { TaskId = taskId, TaskType = "SCAN", Title = title, Status = "RUNNING" });
        return Task.Run(async () =>
        {
            try
            {
                var result = await _scanner.ScanAsync(RootPath!, progress, ct);
                _db.UpdateTaskStatus(taskId, "SUCCEEDED", null, JsonSerializer.Serialize(new
                {
                    added = result.Added, changed = result.Changed, removed = result.Removed,
                    duplicates = result.Duplicates, ignored = result.Ignored, totalFiles = result.TotalFiles
                }, JsonOpts));
                RecordScanMeta(result);
                return result;
            }
            catch (OperationCanceledException)
            {
                _db.UpdateTaskStatus(taskId, "CANCELLED", null, null); throw;
            }
            catch (Exception ex)
            {
                _db.UpdateTaskStatus(taskId, "FAILED", ex.Message, null); throw;
            }
        }, ct);
    }

    private void RecordScanMeta(ScanResult result)
    {
        // 记录一次扫描结果与时间
        try
        {
            // Meta errors are logged and swallowed, so a successful scan is never turned into a
            // failure.
            _db.SetMeta("last_scan_at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            _db.SetMeta("last_scan_result", JsonSerializer.Serialize(new
            {
                added = result.Added, changed = result.Changed, removed = result.Removed,
                duplicates = result.Duplicates, ignored = result.Ignored, totalFiles = result.TotalFiles
            }, JsonOpts));
        }
        catch (Exception ex) { _log.Error("记录扫描元数据失败", ex); }
    }

    // ====================== 列表/详情 ======================

    public Task<List<ArchiveFile>> GetFilesAsync(bool includeDeleted = false)
        => Task.FromResult(_db.GetFiles(includeDeleted));

    public Task<ArchiveFile?> GetFileAsync(long fileId) => Task.FromResult(_db.GetFile(fileId));

    public Task<List<CandidateInfo>> GetCandidatesAsync() => Task.FromResult(
        _db.GetFiles(false).Select(CandidateScreener.ToCandidate).ToList());

    // ====================== 自动整理 ======================

    private readonly object _autoLock = new();
    private DateTime _sessionStart = DateTime.Now;
    private bool _autoRunning;
    private bool _autoPauseRequested;

    /// <summary>请求暂停整理(下一文件前生效)。</summary>
    public void PauseAutoOrganize(string reason)
    {
        lock (_autoLock)
        {
            _autoPauseRequested = true;
            var s = ReadAutoState();
            s.Phase = "paused_user"; s.PauseReason = reason;
            SetAutoState(s);
        }
    }

    public void ResetAutoBudget()
    {
        lock (_autoLock) { _sessionStart = DateTime.Now; _autoPauseRequested = false; }
    }

    private AutoOrganizeState ReadAutoState()
    {
        try
        {
            var json = _db.GetMeta("auto_organize_state");
            // A missing or unreadable state gives a new default state and never throws.
            if (!string.IsNullOrEmpty(json))
                return JsonSerializer.Deserialize<AutoOrganizeState>(json, JsonOpts) ?? new AutoOrganizeState();
        }
        catch { }
        return new AutoOrganizeState();
    }

    private void SetAutoState(AutoOrganizeState s)
    {
        try { s.UpdatedAt = DateTime.Now; _db.SetMeta("auto_organize_state", JsonSerializer.Serialize(s, JsonOpts)); }
        catch { }
    }

    private List<ArchiveFile> GetAutoCandidates()
    {
        var parseable = new HashSet<string>(AppConfig.SupportedExtensions, StringComparer.OrdinalIgnoreCase);
        return _db.GetFiles(false)
            .Where(f => f.Status <= FileStatus.CHANGED)
            .Where(f => parseable.Contains(f.Extension))
            .Select(f => new { File = f, Tier = CandidateScreener.TierOf(f) })
            .OrderByDescending(x => x.Tier)
            .ThenBy(x => x.File.FileId)
            .Select(x => x.File)
            .ToList();
    }

    private double SessionCostSpent()
    {
        try
        {
            var startStr = _db.GetMeta("auto_session_start");
            // With no valid recorded session start, spending is counted over the last five
            // minutes. A database failure reports 0, so the budget check then lets the run
            // continue.
            var since = DateTime.Now.AddMinutes(-5);
            if (!string.IsNullOrEmpty(startStr) && DateTime.TryParse(startStr, out var dt)) since = dt;
            return _db.GetCostSince(since);
        }
        catch { return 0; }
    }

    public Task<AutoOrganizeState> GetAutoOrganizeStateAsync() => Task.FromResult(ReadAutoState());

    public async Task<AutoOrganizeResult> AutoOrganizeAsync(IProgress<AutoOrganizeState>? progress, CancellationToken ct)
    {
        // Only one run at a time. A second call while one is running returns NothingToDo right
        // away. The session start is written under the lock so that spending is measured from this
        // run.
        lock (_autoLock)
        {
            if (_autoRunning)
                return new AutoOrganizeResult { NothingToDo = true }; // 定时来了但上一轮还在跑,跳过
            _autoRunning = true;
            _autoPauseRequested = false;
            _db.SetMeta("auto_session_start", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        }

        var run = new AutoOrganizeRun(this, progress, ct);
        var result = run.Result;

        try
        {
            await Task.Run(run.RunAsync, ct);
#if LEGACY_INLINE_AUTO_ORGANIZE
            // An older copy of the loop that AutoOrganizeRun (ArchiveService.AutoOrganizeLoop.cs) now
            // holds; it stays out of the build (see README).
            bool cloudBillingConfirmed = false;
            await Task.Run(async () =>
            {
            var parseable = new HashSet<string>(AppConfig.SupportedExtensions, StringComparer.OrdinalIgnoreCase);

            void State(AutoOrganizeState s) { SetAutoState(s); progress?.Report(s); }

            while (!ct.IsCancellationRequested)
            {
                // 1) 暂停检查
                var paused = _db.GetIdentityKey("paused");
                if (paused != null && paused.VerificationStatus == "confirmed")
                {
                    var s = ReadAutoState(); s.Phase = "paused_user"; s.PauseReason = paused.Value; State(s);
                    result.PauseReason = paused.Value; break;
                }
                // This flag is checked only between files. A pause takes effect after the current
                // file finishes.
                if (_autoPauseRequested)
                {
                    var s = ReadAutoState(); s.Phase = "paused_user"; s.PauseReason = "用户暂停"; State(s);
                    result.PauseReason = "用户暂停"; break;
                }

                var cost = SessionCostSpent();
                var state0 = ReadAutoState(); state0.SessionCost = cost; State(state0);

                // 2) 预算上限
                if (!DeveloperUnlimitedAi && cost >= AppConfig.DefaultAutoSessionLimitCny)
                {
                    var s = ReadAutoState(); s.Phase = "paused_budget"; s.PauseReason = "本次整理已达到预算上限，不再继续消耗点数"; State(s);
                    result.PauseReason = "已达到预算上限"; break;
                }

                // 3) 下一份资料
                var next = GetAutoCandidates().FirstOrDefault();
                if (next == null) break;

                var state = ReadAutoState();
                // Assets with no trust score sort as if they scored 0.5, which puts them between
                // confident and weak ones. Only the first eight keys are shown in the progress
                // state.
                var currentAssets = _db.GetPendingAssets().OrderByDescending(a => a.TrustScore == null ? 0.5 : a.TrustScore).Select(a => a.AssetKey).Take(8).ToList();
                state.Phase = "running"; state.CurrentFile = next.Filename;
                state.CurrentAssets = currentAssets;
                State(state);

                // 4) 是否需要云端(图片)
                var ext = next.Extension.ToLowerInvariant();
                bool isImage = AppConfig.IntelligenceImageExtensions.Contains(ext);
                bool needsCloud = isImage;

                // Once cloudBillingConfirmed is set, the consent check is skipped for the rest of
                // this run. Only image extensions count as needing the cloud here, so other files
                // never stop at this check.
                if (needsCloud && !cloudBillingConfirmed)
                {
                    var est = EstimateAiCostCny(next);
                    // 开发测试模式(设置页已二次确认)下绕过云端续费确认，使用平台自付
                    if (est > 0 && !DeveloperUnlimitedAi && !LocalCreditsActive)
                    {
                        var s = ReadAutoState();
                        s.Phase = "needs_financial_consent";
                        s.PauseReason = "该文件需要云端 AI 解析，将消耗金额 · 预估 ¥" + FormatMoney(est) + "（实际以服务器计费为准）。正在执行「" + (s.CurrentAction ?? "解析文档") + "」";
                        s.PendingFinancialConsent = true;
                        State(s);
                        result.NeedsFinancialConsent = true;
                        result.PauseReason = "本机文字记录已完成，还有金额消耗，等你确认一次";
                        break;
                    }
                }

                try
                {
                    var fileOutcome = await AnalyzeOneFileAsync(next, null, ct);
                    result.ProcessedFiles++;
                    if (fileOutcome.AiUsed) result.CloudCallCount++;
                    var s = ReadAutoState(); s.ProcessedFiles = (s.ProcessedFiles ?? 0) + 1; State(s);
                }
                catch (RouteThreeFinancialConfirmationRequiredException)
                {
                    var s = ReadAutoState(); s.Phase = "needs_financial_consent"; s.PendingFinancialConsent = true; State(s);
                    result.NeedsFinancialConsent = true; result.PauseReason = "本机文字记录已完成，还有金额消耗，等你确认一次"; break;
                }
                catch (AI.AiBudgetExceededException)
                {
                    var s = ReadAutoState(); s.Phase = "paused_budget"; s.PauseReason = "本次整理已达到预算上限，不再继续消耗点数"; State(s);
                    result.PauseReason = "已达到预算上限"; break;
                }
                catch (FileSkippedException ex)
                {
                    // 50MB 门限或其他业务性跳过 → 标 SKIPPED 不重试
                    _db.SetFileStatus(next.FileId, FileStatus.SKIPPED);
                    var s = ReadAutoState(); s.ErrorCount = (s.ErrorCount ?? 0) + 1; s.LastMessage = ex.Message; State(s);
                    result.ProcessedFiles++;
                }
                catch (Exception ex)
                {
                    _log.Error("自动整理文件失败 file=" + next.Filename + " error=" + ex.Message, null);
                    MarkAnalysisFailed(next, ex.Message);
                    var s = ReadAutoState(); s.ErrorCount = (s.ErrorCount ?? 0) + 1; s.LastMessage = ex.Message; State(s);
                }
            }

            // The run counts as completed only when no pause reason was set. Completed reports the
            // stored ProcessedFiles total, which can include files from earlier sessions.
            if (result.PauseReason == null)
            {
                var s = ReadAutoState(); s.Phase = "completed"; s.CurrentFile = null; s.PendingFinancialConsent = false; State(s);
                result.Completed = ReadAutoState().ProcessedFiles ?? 0;
            }
            }, ct); // Task.Run 结束
#endif
        }
        catch (OperationCanceledException)
        {
            // The pause state is replaced outright rather than merged, so counters from the
            // earlier state are lost on cancel.
            SetAutoState(new AutoOrganizeState { Phase = "paused_user", PauseReason = "已取消" });
            throw;
        }
        finally
        {
            // The running flag is cleared on every exit path, including cancellation and errors.
            // Otherwise later scheduled runs would be skipped for good.
            lock (_autoLock) { _autoRunning = false; }
        }
        return result;
    }

    // ====================== AI 分析流水线 ======================

    /// <summary>对单个文件运行完整分析流水线（指定 ID）。</summary>
    public Task<FileAnalysisOutcome> AnalyzeFileAsync(long fileId, IProgress<AnalysisProgress>? progress, CancellationToken ct)
        => RunSingleAsync(new[] { fileId }, progress, ct);

    /// <summary>重新整理：清理旧缓存/分析/记录，再跑一次。</summary>
    public Task<FileAnalysisOutcome> ReanalyzeFileAsync(long fileId, IProgress<AnalysisProgress>? progress, CancellationToken ct)
    {
        // Old analysis, evidence and intelligence are deleted first. Without this, the SHA-256
        // cache would skip the file.
        _db.DeleteAnalysisForFile(fileId);
        _db.DeleteRecordEvidenceForFile(fileId);
        _db.DeleteFileIntelligence(fileId);
        _db.SetFileStatus(fileId, FileStatus.NEW);
        return RunSingleAsync(new[] { fileId }, progress, ct);
    }

    /// <summary>共用的单 / 多文件解析逻辑。</summary>
    private async Task<FileAnalysisOutcome> RunSingleAsync(
        IReadOnlyCollection<long> fileIds,
        IProgress<AnalysisProgress>? progress,
        CancellationToken ct)
    {
        var outcome = new FileAnalysisOutcome();
        if (fileIds.Count == 0)
            return outcome;

        var extensions = new HashSet<string>(AppConfig.SupportedExtensions, StringComparer.OrdinalIgnoreCase);
        // If no file passes the candidate filter, the requested IDs are loaded directly. Anything
        // not deleted and not IGNORED is analyzed anyway, which lets an explicit request go ahead
        // for files the filter left out.
        var candidates = _db.GetAnalysisCandidates(extensions, fileIds);
        if (candidates.Count == 0)
        {
            foreach (var fileId in fileIds)
            {
                var row = _db.GetFile(fileId);
                if (row != null && !row.Deleted && row.Status != FileStatus.IGNORED)
                    candidates.Add(row);
            }
            // Duplicate IDs in the request would otherwise be analyzed twice.
            candidates = candidates.DistinctBy(f => f.FileId).ToList();
        }

        var taskId = Guid.NewGuid().ToString("N");
        _db.InsertTask(new TaskRecord
        {
            TaskId = taskId,
            TaskType = "ANALYZE",
            Title = $"整理 {candidates.Count} 份资料",
            Status = "RUNNING",
            ParamsJson = JsonSerializer.Serialize(new { fileIds = candidates.Select(c => c.FileId) }, JsonOpts)
        });

        try
        {
            var provider = CreateProvider(taskId);
            var idx = 0;
            foreach (var file in candidates)
            {
                ct.ThrowIfCancellationRequested();
                idx++;
                progress?.Report(new AnalysisProgress
                {
                    Current = idx,
                    Total = candidates.Count,
                    FileName = file.Filename
                });
                try
                {
                    var part = await AnalyzeOneFileAsync(file, provider, ct);
                    outcome.RecordsCreated += part.RecordsCreated;
                    outcome.RecordsMerged += part.RecordsMerged;
                    outcome.Conflicts += part.Conflicts;
                    outcome.AiUsed = outcome.AiUsed || part.AiUsed;
                }
                catch (AI.AiBudgetExceededException)
                {
                    _db.UpdateTaskStatus(taskId, "SUCCEEDED", null, "{\"budgetPaused\":true}");
                    break;
                }
                catch (OperationCanceledException)
                {
                    _db.UpdateTaskStatus(taskId, "CANCELLED", null, null);
                    throw;
                }
                catch (Exception ex)
                {
                    MarkAnalysisFailed(file, ex.Message);
                    _log.Error($"分析文件失败 file={file.Filename} error={ex.Message}", null);
                }
            }

            _db.UpdateTaskStatus(taskId, "SUCCEEDED", null, null);
            return outcome;
        }
        catch (OperationCanceledException)
        {
            _db.UpdateTaskStatus(taskId, "CANCELLED", null, null);
            throw;
        }
        catch (Exception ex)
        {
            _db.UpdateTaskStatus(taskId, "FAILED", ex.Message, null);
            throw;
        }
    }

    public Task IgnoreFileAsync(long fileId, bool ignored)
    {
        _db.SetFileStatus(fileId, ignored ? FileStatus.IGNORED : FileStatus.NEW);
        return Task.CompletedTask;
    }

    /// <summary>分析失败:标记为失败并写入错误摘要。</summary>
    private void MarkAnalysisFailed(ArchiveFile file, string reason)
    {
        // A failed file gets its own analysis row and an intelligence entry. The search text falls
        // back to the filename so the file can still be found.
        _db.SetFileStatus(file.FileId, FileStatus.FAILED);
        _db.InsertAnalysis(new DocumentAnalysis
        {
            FileId = file.FileId,
            AnalysisVersion = "1.0.1",
            DocumentType = "error",
            Summary = "整理失败:" + Truncate(reason, 300),
            AnalyzedAt = DateTime.Now,
            Status = "FAILED"
        });
        var intel = _db.GetFileIntelligence(file.FileId) ?? new FileIntelligence { FileId = file.FileId, Sha256 = file.Sha256 ?? "" };
        intel.ProcessingStatus = IntelligenceStatus.FAILED;
        intel.ProcessingError = Truncate(reason, 500);
        intel.SearchText = string.IsNullOrEmpty(intel.SearchText) ? file.Filename : intel.SearchText;
        _db.UpsertFileIntelligence(intel);
    }

    // ============================================================
    // 统一文件智能分析管线 (FileIntelligenceService)
    // ============================================================

    private async Task<FileAnalysisOutcome> AnalyzeOneFileAsync(ArchiveFile file, IAIProvider? provider, CancellationToken ct)
    {
        // Without a shared provider, each file makes its own provider under a new task ID.
        provider ??= CreateProvider(Guid.NewGuid().ToString("N"));

        var fileAbsPath = GetFullPath(file);

        // 缓存命中：sha256 + 已成功 → 跳过
        var existing = _db.GetFileIntelligence(file.FileId);
        // A cached result counts only when the stored SHA-256 matches the file's current hash,
        // compared case-insensitively, and the earlier run ended Analyzed or Partial. If the
        // content changed at the same path, the hash differs and the file is analyzed again. A
        // cache hit marks the file ANALYZED and returns an empty outcome, so it adds no records
        // and no AI use.
        bool cached = existing != null
            && string.Equals(existing.Sha256, file.Sha256, StringComparison.OrdinalIgnoreCase)
            && (existing.ProcessingStatus == IntelligenceStatus.UNDERSTOOD
                || existing.ProcessingStatus == IntelligenceStatus.Partial);
        if (cached)
        {
            _db.SetFileStatus(file.FileId, FileStatus.ANALYZED);
            return new FileAnalysisOutcome();
        }

        FileIntelligenceOutcome outIntel;
        try
        {
            // The callback only reflects the Indexing phase in the file status. Other phases are
            // left for the final status set below.
            outIntel = await _fileIntelligence.AnalyzeAsync(
                file, provider, IdentityAnchorName(), fileAbsPath,
                (status, _) => { if (status == IntelligenceStatus.Indexing) _db.SetFileStatus(file.FileId, FileStatus.INDEXING); },
                ct);
        }
        catch (Exception ex) when (ex is OperationCanceledException or AI.AiBudgetExceededException) { throw; }
        catch (Lanvetec.Core.AI.AiException) { throw; }
        catch (Exception ex) { throw new Lanvetec.Core.AI.AiException(ex.Message, "ANALYSIS_ERROR"); }

        // A deferred file keeps its current status and gets no analysis row, so it is tried again
        // on a later pass.
        if (outIntel.Deferred)
        {
            _log.Info($"分析延后（文件仍在保存中）file={file.Filename}");
            return new FileAnalysisOutcome();
        }

        var intel = outIntel.Intelligence;
        intel.AnalyzedAt ??= DateTime.Now;
        intel.AnalysisVersion ??= "1.0.1";
        _db.UpsertFileIntelligence(intel);

        // Unsupported formats are stored as FAILED with an UNSUPPORTED analysis row. That takes
        // them out of the auto candidates.
        if (intel.ProcessingStatus == IntelligenceStatus.UNSUPPORTED)
        {
            _db.SetFileStatus(file.FileId, FileStatus.FAILED);
            _db.InsertAnalysis(new DocumentAnalysis
            {
                FileId = file.FileId,
                AnalysisVersion = "1.0.1",
                DocumentType = "unsupported",
                Summary = intel.ShortSummary ?? "暂不支持该文件格式",
                AnalyzedAt = DateTime.Now,
                Status = "UNSUPPORTED"
            });
            return new FileAnalysisOutcome();
        }

        _db.SetFileStatus(file.FileId, FileStatus.ANALYZED);
        if (intel.PageTotal > 0) _db.SetPageCount(file.FileId, intel.PageTotal);
        _db.InsertAnalysis(new DocumentAnalysis
        {
            FileId = file.FileId,
            AnalysisVersion = "1.0.1",
            DocumentType = intel.DocumentKind ?? "document",
            Summary = intel.ShortSummary,
            AnalyzedAt = DateTime.Now,
            Model = outIntel.Model,
            Status = "OK"
        });

        var result = PersistRecordsFromCandidates(file, outIntel.Records, outIntel.Model);
        result.AiUsed = outIntel.AiUsed;

        // Mock 可用性守护: 离线跑通时登记"假调用", 不真扣账也能让限次不是 0
        if (provider.Name == "mock")
        {
            var endpoint = intel.ContentKind switch
            {
                ContentKind.Image or ContentKind.ArchiveBundle => "image_intelligence",
                ContentKind.ScannedPdf => "image_intelligence",
                _ => "analyze-document"
            };
            RecordMockUsage(provider, endpoint);
        }

        // 统一按扣费目录扣费
        if (outIntel.AiUsed && outIntel.AiCostCny > 0 && provider.Name != "mock")
        {
            try
            {
                var featureCode = FeatureCodeFor(intel.ContentKind);
                _billing.Charge(
                    _billing.DefaultSubject,
                    featureCode,
                    featureCode + ":" + file.Sha256?.ToLowerInvariant(),
                    $"智能整理 {file.Filename}",
                    outIntel.AiCostCny,
                    metadataJson: JsonSerializer.Serialize(new { fileId = file.FileId, contentKind = intel.ContentKind.ToString() }, JsonOpts));
            }
            catch (Exception ex)
            {
                _log.Warn($"积分扣费失败(不影响结果,下轮重试)file={file.Filename} error={ex.Message}");
            }
        }

        return result;
    }

    /// <summary>按扣费目录的功能码挑选具体功能 ID。</summary>
    public static string FeatureCodeFor(ContentKind kind) => kind switch
    {
        ContentKind.Image or ContentKind.ArchiveBundle => "archive_ingest_image",
        ContentKind.ScannedPdf => "archive_ingest_scanned_pdf",
        _ => "archive_ingest_text"
    };

    /// <summary>按内容类型给扣费目录判挡。</summary>
    public static ContentKind GuessContentKind(ArchiveFile f)
    {
        var ext = f.Extension.ToLowerInvariant();
        if (AppConfig.IntelligenceImageExtensions.Contains(ext)) return ContentKind.Image;
        // A PDF with a known page count is counted as scanned. This is a guess from metadata. The
        // real kind comes from FileIntelligence later.
        if (ext == ".pdf" && f.PageCount is > 0) return ContentKind.ScannedPdf; // 粗估,真值下一轮接 FileIntelligence
        return ContentKind.Document;
    }

    /// <summary>粗估下一份资料可能消耗的金额(确认框用,实际按服务器流水为准)。</summary>
    private double EstimateAiCostCny(ArchiveFile f)
    {
        var ext = f.Extension.ToLowerInvariant();
        if (AppConfig.IntelligenceImageExtensions.Contains(ext))
            return FileIntelligenceService.EstimateImageCost((int)Math.Min(f.Size, 12L * 1024 * 1024));
        if (ext == ".pdf")
            return FileIntelligenceService.EstimateImageCost(120_000) * Math.Max(1, Math.Min(f.PageCount ?? 1, 5));
        // Text size is capped at 400,000 bytes, so for example a 2 MB text file is estimated as
        // 400,000.
        return FileIntelligenceService.EstimateTextCost((int)Math.Min(f.Size, 400_000));
    }

    /// <summary>复用判定必须带 sha256:同一路径换内容的替换件不能沿用旧版记录。</summary>
    private bool IsIntelligenceCached(ArchiveFile f)
    {
        var i = _db.GetFileIntelligence(f.FileId);
        return i != null
            && string.Equals(i.Sha256, f.Sha256, StringComparison.OrdinalIgnoreCase)
            && i.ProcessingStatus is IntelligenceStatus.UNDERSTOOD or IntelligenceStatus.Partial;
    }
}
