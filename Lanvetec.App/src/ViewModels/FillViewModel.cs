/*
 * Runs the form-filling page as a step machine held in StepIndex: pick a file, run a chunked AI
 * analysis on a progress page, review and edit fields, preview, then generate the filled copy and
 * offer to save values to the profile. Heavy work goes through AppServices.Service. The resulting
 * FillPlan sits in _plan and is projected into FillItemVM rows, and coverage is recomputed after
 * each edit so the generate buttons follow the plan. Paid AI calls are wrapped in
 * StudioBillingGate sessions that settle only when output was produced. The static
 * FillActivityTracker holds the running-analysis state, and one CancellationTokenSource cancels a
 * run.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lanvetec.Core.AI;
using Lanvetec.Core.Models;
using Lanvetec.App.Services;
using Lanvetec.Infrastructure.Services;
using Lanvetec.Infrastructure.Studio;

namespace Lanvetec.App.ViewModels;

/// <summary>文件填写：五步流程（提问 → 解析目标 → 开始解读 → 确认 → 生成）。</summary>
public sealed partial class FillViewModel : ObservableObject, IRefreshable
{
    /// <summary>
    /// The plan from the last successful analysis or LoadPlanForTesting. It is null before
    /// analysis, after a cancelled analysis and after Restart, and most commands return early while
    /// it is null.
    /// </summary>
    private FillPlan? _plan;
    /// <summary>
    /// Clears the highlights set by ApplyChat after 2.5 seconds. ApplyChat stops and restarts it,
    /// so the delay counts from the latest supplement.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _highlightTimer;
    /// <summary>
    /// This one timer and stopwatch show elapsed seconds for a single draft or polish row at a
    /// time. StartElapsed points them at a row, the latest call wins, and StopElapsed detaches the
    /// target.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _elapsedTimer;
    private FillItemVM? _elapsedTarget;
    private readonly System.Diagnostics.Stopwatch _elapsedStopwatch = new();
    // 语音识别
    private Lanvetec.App.Services.VoiceRecorder? _recorder;
    // 开发者模式是每次读取的派生值：开发者在设置里开关，无需重启。
    private bool _devMode => AppServices.Settings.DevMode;

    /// <summary>
    /// True only when the renderer was available and verification still found mismatches.
    /// ApplyVerificationResult raises its change notification by hand because this is a computed
    /// property, not a generated one.
    /// </summary>
    public bool CompletionCanReWrite => !CompletionVerified && !CompletionRendererUnavailable;

    // 进度页状态。用 Stopwatch（高精度单调）+ DispatcherTimer，绝不自己写 seconds++。
    private readonly System.Windows.Threading.DispatcherTimer _analysisTimer;
    /// <summary>
    /// Measures one analysis run. ParseTargetAsync and RetryFailedChunks restart it, while
    /// RefreshAsync only restarts the tick timer, so leaving and returning to the page keeps the
    /// count going.
    /// </summary>
    private readonly System.Diagnostics.Stopwatch _analysisStopwatch = new();
    /// <summary>
    /// Within one run these counts only grow, because OnFillProgress takes the Math.Max of the
    /// reported totals. Both are zeroed when a run or a retry starts.
    /// </summary>
    private int _succeededChunks;
    private int _failedChunks;
    /// <summary>
    /// Highest chunk total reported in this run. It never shrinks and sets the length of
    /// ChunkStatuses.
    /// </summary>
    private int _chunkTotal;
    /// <summary>
    /// Each tick advances at most one stage, so a late tick still shows the messages in order.
    /// </summary>
    private int _heartbeatStage; // 0 不写 / 1 12s / 2 30s / 3 60s（只触发一次）

    /// <summary>可滚动大文档改为"分块顺序理解"后的整体进度页：状态机顶层持有进度/取消/重试/计时，
    /// 任何子步骤失败都必须回到本页可见可重试（失败不得跳回空的待分析页）。</summary>
    public FillViewModel()
    {
        // Fires once: its tick clears every highlight and then stops the timer.
        _highlightTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
        _highlightTimer.Tick += (_, _) =>
        {
            foreach (var f in Items) f.IsHighlighted = false;
            _highlightTimer.Stop();
        };

        // Ticks every second while a draft or polish runs. It only updates the row in
        // _elapsedTarget and does nothing when that field is null.
        _elapsedTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _elapsedTimer.Tick += (_, _) =>
        {
            if (_elapsedTarget != null)
                _elapsedTarget.AiElapsedText = $"已用 {_elapsedStopwatch.Elapsed.TotalSeconds:F0} 秒";
        };

        // Updates the progress page's elapsed text and heartbeat messages once per second from the
        // analysis stopwatch.
        _analysisTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _analysisTimer.Tick += (_, _) => OnAnalysisTimerTick();
    }

    private void OnAnalysisTimerTick()
    {
        // Ticks that arrive after the run has ended are ignored, so the last elapsed text stays on
        // screen.
        if (!IsAnalyzing) return;
        var elapsed = (int)_analysisStopwatch.Elapsed.TotalSeconds;
        ProgressElapsedText = $"已用时 {elapsed} 秒";
        // The else-if chain moves one stage per tick. For example, if ticks resume at 65 seconds
        // with stage 0, the first tick shows the 12-second message, the next the 30-second one and
        // the third the 60-second one. After that no branch matches.
        if (_heartbeatStage < 1 && elapsed >= 12)
        {
            _heartbeatStage = 1;
            ProgressHeartbeatText = "AI 正在理解这一部分，稍等一下…";
        }
        else if (_heartbeatStage < 2 && elapsed >= 30)
        {
            _heartbeatStage = 2;
            ProgressHeartbeatText = "这一部分比平时慢，但仍在处理中。";
        }
        else if (_heartbeatStage < 3 && elapsed >= 60)
        {
            _heartbeatStage = 3;
            ProgressHeartbeatText = "仍在处理。如需中止可以点击 [取消分析]（不会改动原文件）。";
        }
    }

    // 取消：同一 CancellationTokenSource 既取消当前块，也阻止下一块启动；被取消的块绝不标成功。
    private CancellationTokenSource? _analysisCts;

    // 临时保存建议（用户按块理解时填写的长期资料 / 当前状态 / 仅本次任务信息）
    public ObservableCollection<SaveSuggestionVM> LongLivedSaves { get; } = new();
    /// <summary>
    /// BuildSaveSuggestions fills these after generation, one collection per SaveValueKind.
    /// SaveSelectedToArchive reads all three back.
    /// </summary>
    public ObservableCollection<SaveSuggestionVM> CurrentStateSaves { get; } = new();
    public ObservableCollection<SaveSuggestionVM> TaskOnlySaves { get; } = new();

    /// <summary>
    /// Shows the save panel only when BuildSaveSuggestions produced at least one suggestion. It is
    /// cleared after saving and on Restart.
    /// </summary>
    [ObservableProperty] private bool _showTempSave;

    // 当前步骤（0 入口  1 准备  2 分析中  3 结果  4 预览  5 完成）
    [ObservableProperty] private int _stepIndex = -1;
    [ObservableProperty] private string _stepTitle = "智能填表";

    /// <summary>
    /// Each flag is true for exactly one StepIndex value. The initial -1, before the first
    /// RefreshAsync, leaves all six false.
    /// </summary>
    public bool IsStepAsk => StepIndex == 0;
    public bool IsStepPrep => StepIndex == 1;
    public bool IsStepProgress => StepIndex == 2;
    public bool IsStepResult => StepIndex == 3;
    public bool IsStepPreview => StepIndex == 4;
    public bool IsStepDone => StepIndex == 5;

    /// <summary>
    /// The six Is* flags are computed from StepIndex, so each change must raise all of them for the
    /// bindings to switch panels.
    /// </summary>
    partial void OnStepIndexChanged(int value)
    {
        OnPropertyChanged(nameof(IsStepAsk));
        OnPropertyChanged(nameof(IsStepPrep));
        OnPropertyChanged(nameof(IsStepProgress));
        OnPropertyChanged(nameof(IsStepResult));
        OnPropertyChanged(nameof(IsStepPreview));
        OnPropertyChanged(nameof(IsStepDone));
    }

    /// <summary>
    /// Called when the page is shown. The first visit moves from -1 to the entry step, and later
    /// visits keep the current step. If an analysis is still running, only the tick timer is
    /// restarted, because the stopwatch kept measuring in the meantime.
    /// </summary>
    public Task RefreshAsync()
    {
        if (StepIndex < 0) StepIndex = 0;
        if (IsAnalyzing && !_analysisTimer.IsEnabled) _analysisTimer.Start();
        return Task.CompletedTask;
    }

    // ============================================================
    // 预览前二次确认：检查失败时保留已完成内容、禁止假装成功。
    // ============================================================

    [ObservableProperty] private bool _completionVerified;
    /// <summary>
    /// ApplyVerificationResult sets these together after each generation. A missing renderer means
    /// the output could not be checked visually, which is a different outcome from a check that
    /// failed.
    /// </summary>
    [ObservableProperty] private bool _completionRendererUnavailable;
    [ObservableProperty] private bool _showCompletionProblems;
    [ObservableProperty] private string _completionWarning = "";
    [ObservableProperty] private string _completionProblemsText = "";

    // 调度
    [ObservableProperty] private bool _isBusy;
    /// <summary>
    /// Every long operation sets IsBusy and BusyText at its start and clears them in its finally
    /// block, or before an early return.
    /// </summary>
    [ObservableProperty] private string _busyText = "";

    // 用户的意图（AI 通过这段理解"这次是为了做什么"，影响生成策略）
    // UI 已不再单独展示此栏（识别与字段填写合并为一次 AI 理解，识别部分一并完成）；
    // 保留兜底文本，供 service 侧 BuildFillPlanAsync 传给模型。
    [ObservableProperty] private string _taskIntent = "";

    // 步骤 1：选文件
    [ObservableProperty] private string _targetName = "";
    /// <summary>
    /// TargetPath comes from the file dialog. After a successful analysis, TargetName is replaced
    /// by the plan's own file name.
    /// </summary>
    [ObservableProperty] private string _targetPath = "";

    // ============================================================
    // 进度页（step 2）：失败可见、可重试、计时不重置。
    // ============================================================

    [ObservableProperty] private bool _analysisDone;
    /// <summary>
    /// A percentage from 0 to 100. OnFillProgress drives it, and it is set to 100 when a run or
    /// retry finishes.
    /// </summary>
    [ObservableProperty] private double _progressValue;
    [ObservableProperty] private bool _isAnalyzing;
    [ObservableProperty] private string _progressStageText = "";
    [ObservableProperty] private string _progressDetailText = "";
    [ObservableProperty] private string _progressElapsedText = "";
    [ObservableProperty] private string _progressHeartbeatText = "";
    [ObservableProperty] private string _partialFailureText = "";
    /// <summary>
    /// IsRetryingChunks marks a run started by RetryFailedChunks rather than a full analysis.
    /// ShowRetryFailed shows the retry button only while a finished run still has failed chunks.
    /// </summary>
    [ObservableProperty] private bool _isRetryingChunks;
    [ObservableProperty] private bool _showRetryFailed;
    [ObservableProperty] private bool _showChunkList;
    /// <summary>
    /// Seven fixed stages, indexed 1 to 7 to match FillProgress.Stage. Their State strings move
    /// through waiting, running and done.
    /// </summary>
    public ObservableCollection<FillStageVM> Stages { get; } = new()
    {
        new() { Index = 1, Label = "读取文件" }, new() { Index = 2, Label = "转换为可编辑文档" },
        new() { Index = 3, Label = "识别填写区域" }, new() { Index = 4, Label = "理解字段" },
        new() { Index = 5, Label = "匹配个人档案" }, new() { Index = 6, Label = "整理填写建议" },
        new() { Index = 7, Label = "完成检查" },
    };
    /// <summary>
    /// One entry per analysis chunk. OnFillProgress adds placeholders once a chunk total is known
    /// and then updates each entry in place by its index.
    /// </summary>
    public ObservableCollection<ChunkStatusVM> ChunkStatuses { get; } = new();

    // 步骤 4：确认
    public ObservableCollection<FillItemVM> Items { get; } = new();
    [ObservableProperty] private string _formatNote = "";
    [ObservableProperty] private string _errorText = "";
    [ObservableProperty] private string _errorTechnical = "";
    [ObservableProperty] private bool _showErrorDetails;
    [ObservableProperty] private string _summaryText = "";
    /// <summary>
    /// The generated file's path, used by OpenOutput and OpenOutputFolder.
    /// </summary>
    [ObservableProperty] private string _outputPath = "";
    [ObservableProperty] private string _structureNote = "";

    // ============================================================
    // Coverage 状态模型
    // ============================================================

    /// <summary>Coverage 摘要。</summary>
    [ObservableProperty] private string _coverageText = "";

    /// <summary>写入验证报告（文件渲染级 / 包内载荷级）。</summary>
    [ObservableProperty] private string _verificationText = "";

    /// <summary>主要生成按钮是否可用（Coverage 通过 + 无待处理）。</summary>
    [ObservableProperty] private bool _canGenerateMain;

    /// <summary>次级生成按钮是否可见（Coverage 通过 + 还有待处理，例如"仍生成并留空"）。</summary>
    [ObservableProperty] private bool _showGenerateSecondary;

    /// <summary>未解决条数（AI 可再试/本人/他人/手写/缺失/AI 未理解）。</summary>
    [ObservableProperty] private int _unresolvedCount;

    /// <summary>未解决条数总和（用于腿醒输入栏提示"还差 N 项"）。</summary>
    [ObservableProperty] private int _unresolvedTotal;

    // 聊天补充（保留原有快捷向导配置）
    [ObservableProperty] private string _chatText = "";
    [ObservableProperty] private string _chatPlaceholder = "可以直接用口语描述，我会帮你理解并填写相关内容……";
    [ObservableProperty] private bool _isRecording;
    [ObservableProperty] private string _voiceButtonText = "🎤";
    /// <summary>
    /// The single feedback line for the chat box and for voice input. Each path through ApplyChat
    /// and ToggleVoice rewrites it, including billing refusals.
    /// </summary>
    [ObservableProperty] private string _chatHint = "";

    // 失败后"重新生成"按钮可见性
    [ObservableProperty] private bool _showGenerateNewCopy;

    // ============================================================
    // 照片选择弹层
    // 同样的结构也会用于任意照片选择，弹层里按 ProfileAsset.PhotoKind 给出
    // "证件照 / 人物照片 / 文件相关照片 / 群体照片 / 未确认本人" 等用户可读标签。
    // ============================================================

    [ObservableProperty] private bool _isPhotoPickerOpen;
    [ObservableProperty] private string _photoPickerTitle = "选择照片";
    [ObservableProperty] private bool _photoPickerGalleryOpen;

    /// <summary>
    /// The row the picker was opened for. ApplyPhotoSelection writes the chosen photo into this
    /// row's FillItem.
    /// </summary>
    private FillItemVM? _photoTargetItem;
    public ObservableCollection<PhotoPickItemVM> PhotoPickerItems { get; } = new();

    // ---------- 步骤 1：选文件 ----------

    [RelayCommand]
    private void WantToExplain()
    {
        // Goes to the preparation step without picking a file. StartAnalysis does nothing until
        // TargetPath is set.
        StepTitle = "告诉 AI 这次怎么填";
        StepIndex = 1; // 直接进入解析
    }

    [RelayCommand]
    private void PickFileDirectly()
    {
        // Same action as PickFile, offered under a second command name.
        PickFile();
    }

    /// <summary>
    /// A cancelled dialog leaves the path and the step as they were. A chosen file moves the page
    /// forward to step 1 only from the entry step. From a later step the target changes but the
    /// step stays.
    /// </summary>
    [RelayCommand]
    private void PickFile()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "选择要填写的表格",
            Filter = "常见文档、表格、PDF、图片、文本|*.docx;*.doc;*.xlsx;*.xls;*.pdf;*.jpg;*.jpeg;*.png;*.bmp;*.webp;*.tif;*.tiff;*.md;*.txt;*.csv;*.rtf;*.wps;*.odt;*.ods|所有文件|*.*",
        };
        if (dlg.ShowDialog() != true) return;

        TargetPath = dlg.FileName;
        TargetName = Path.GetFileName(dlg.FileName);
        if (StepIndex < 1) StepIndex = 1;
        StepTitle = "开始分析";
    }

    [RelayCommand]
    private void BackToEntry()
    {
        // Returns to the entry step without clearing the chosen file or any plan.
        StepTitle = "智能填表";
        StepIndex = 0;
    }

    // ---------- 步骤 2 → 提取表单 + 读尘理档案 ----------

    [RelayCommand]
    private async Task StartAnalysis()
    {
        // Refuses to start while any fill activity is running, and the message says whether it is
        // this same file. Here the same-file case is blocked too, whereas ParseTargetAsync lets a
        // run on the same path through.
        if (string.IsNullOrEmpty(TargetPath)) return;
        // 唯一进行中的表格分析（共享互斥：与批量/起草 AI 请求共用一个进度状态），避免两个进度状态互相覆盖。
        if (Lanvetec.App.Services.FillActivityTracker.AnyRunning)
        {
            MessageBox.Show(Lanvetec.App.Services.FillActivityTracker.IsRunning(TargetPath)
                ? "这份表格已有一个分析任务正在进行。请等待完成，或先到分析页取消。"
                : "已有一个分析任务正在进行，请等待完成后再分析新表格。", "智能填表", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        await ParseTargetAsync(TargetPath);
    }

    /// <summary>统一解析入口：启动 / 临时保存完成后回来，共用同一条 ParseTargetAsync。</summary>
    private async Task ParseTargetAsync(string path)
    {
        // Shared by StartAnalysis and Retry. It starts only when nothing is running or the running
        // entry is this path. It then cancels any earlier token, marks the tracker as running for
        // the path, and resets the progress page to step 2. The billing gate is asked before any
        // AI call.
        if (AppServices.Service is not { } service) return;
        if (Lanvetec.App.Services.FillActivityTracker.AnyRunning && !Lanvetec.App.Services.FillActivityTracker.IsRunning(path))
        {
            MessageBox.Show("已有一个分析任务正在进行，请等待完成。", "智能填表");
            return;
        }
        // 取消旧分析 → 建一个新的 CTS。
        _analysisCts?.Cancel();
        _analysisCts = new CancellationTokenSource();
        // The token is captured now, so this run keeps observing its own token even if
        // _analysisCts is later replaced or cleared.
        var ct = _analysisCts.Token;
        Lanvetec.App.Services.FillActivityTracker.SetRunning(path);

        IsBusy = true;
        BusyText = "正在分析…";
        ErrorText = "";
        ErrorTechnical = "";
        ShowErrorDetails = false;
        // 进度页状态
        AnalysisDone = false;
        ProgressValue = 0;
        IsAnalyzing = true;
        IsRetryingChunks = false;
        PartialFailureText = "";
        ShowRetryFailed = false;
        ChunkStatuses.Clear();
        _succeededChunks = 0;
        _failedChunks = 0;
        _chunkTotal = 0;
        _heartbeatStage = 0;
        ProgressElapsedText = "";
        ProgressHeartbeatText = "";
        StepTitle = "正在分析表格";
        StepIndex = 2;
        // Every stage starts as waiting. OnFillProgress marks stages running or done as reports
        // arrive.
        foreach (var s in Stages) s.State = "waiting";

        // 计时起点：一次分析的生命周期内不重置（仅用户点[重试未完成部分]开启新的一次）。
        _analysisStopwatch.Restart();
        _analysisTimer.Start();
        Lanvetec.App.Services.StudioBillingGate.BillingSession? billing = null;
        // A fresh reference per run, so each analysis is a separate billing session.
        var billingReference = $"form_understand:{Guid.NewGuid():N}";
        var billingSettle = false;
        // 开始分析本身不收费；发送前显示字段理解说明并等待确认。
        if (Lanvetec.App.Services.StudioBillingGate.Active)
        {
            billing = await Lanvetec.App.Services.StudioBillingGate.BeginAsync(
                "form_understanding", billingReference,
                $"智能填表「{Path.GetFileName(path)}」的字段理解", isResumeCandidate: true);
            // When the gate declines, the page returns to step 1 with the tracker idle and the
            // timers stopped. A plain cancel message is not shown as an error, but any other
            // message is.
            if (!billing.Proceed)
            {
                if (!string.IsNullOrWhiteSpace(billing.Message) && billing.Message != "已取消")
                    ErrorText = billing.Message;
                Lanvetec.App.Services.FillActivityTracker.Set(Lanvetec.App.Services.FillActivityState.Idle);
                IsBusy = false;
                BusyText = "";
                IsAnalyzing = false;
                StepTitle = "开始分析";
                StepIndex = 1;
                _analysisTimer.Stop();
                _analysisStopwatch.Stop();
                _analysisCts?.Dispose();
                _analysisCts = null;
                return;
            }
        }
        // Set only at the end of the success path. In the finally block it decides whether the
        // tracker becomes Done.
        var succeeded = false;
        try
        {
            using var ticket = billing?.EnterTicketScope();
            // Progress<T> captures the UI synchronization context here, so OnFillProgress runs on
            // the UI thread even though the service call runs inside Task.Run.
            var progress = new Progress<FillProgress>(OnFillProgress);
            FillPlan? plan = null;
            // Passing ct to Task.Run also throws OperationCanceledException if cancellation comes
            // before the work starts. The cancel branch below handles that case too.
            await Task.Run(async () => { plan = await service.BuildFillPlanAsync(path, ct, taskIntent: TaskIntent, progress); }, ct);

            // A null plan returns without an error message. The finally block still runs, with
            // billingSettle and succeeded both false.
            if (plan is null) return;
            _plan = plan;
            // 只有真正产生结果才结算：无错误，且有 AI 调用费用、成功块或 AI 推断出的值。
            // 只有全失败且没有任何输出时不结算，退回可重试 idle。
            billingSettle = string.IsNullOrEmpty(_plan.Error)
                            && (_plan.AiCalls.Any(c => c.CostCny > 0)
                                || _plan.Analysis.SucceededChunks > 0
                                || _plan.Items.Any(i => i.Source == FillSource.AiInferred && !string.IsNullOrEmpty(i.Value)));

            // A plan carrying an error is never settled, because billingSettle above requires an
            // empty error. Without an error, one non-empty AI-inferred value is enough to settle
            // even with no paid calls and no succeeded chunks. The error case returns the user to
            // step 1 and marks the tracker Failed.
            if (!string.IsNullOrEmpty(_plan.Error))
            {
                ErrorText = _plan.Error;
                ErrorTechnical = _plan.ErrorTechnical ?? "";
                StepTitle = "智能填表";
                StepIndex = 1;
                Lanvetec.App.Services.FillActivityTracker.Set(Lanvetec.App.Services.FillActivityState.Failed);
                return;
            }

            TargetName = _plan.TargetFileName;
            FormatNote = _plan.FormatNote ?? "";
            StructureNote = _plan.StructureNote ?? "";

            // Rows are rebuilt from the new plan. Coverage then updates the summary text, the
            // unresolved counts and the generate buttons.
            RebuildItems();
            UpdateCoverage();

            // 进度页收尾：成功 → 100%；部分块失败 → 黄色部分完成 + 重试。
            AnalysisDone = true;
            ProgressValue = 100;
            ProgressStageText = $"✓ 分析完成";
            foreach (var s in Stages) s.State = "done";
            // Partial success still counts as success. The results are kept, the plan already
            // marks the failed sections as not understood, and the retry button is shown.
            if (_plan.Analysis.FailedChunks > 0)
            {
                PartialFailureText = $"字段理解：{_plan.Analysis.SucceededChunks}/{_plan.Analysis.ChunkTotal} 块已完成，{_plan.Analysis.FailedSectionIds.Count} 个模块暂未理解（已标记“AI 未理解，请人工确认”）。";
                ShowRetryFailed = true;
            }
            succeeded = true;
        }
        catch (OperationCanceledException)
        {
            // 取消：丢弃临时结果，原文件未动（写入只在生成阶段做）。
            _plan = null;
            // Cancelling discards the plan and rows and returns to step 1 with the tracker idle.
            // The source file is only written during generation.
            Items.Clear();
            ProgressStageText = "分析已取消";
            StepTitle = "开始分析";
            StepIndex = 1;
            ChatHint = "已取消分析。临时结果已丢弃，原文件未改动。";
            Lanvetec.App.Services.FillActivityTracker.Set(Lanvetec.App.Services.FillActivityState.Idle);
        }
        catch (Exception ex)
        {
            // 失败必须保持可见、可重试，绝不跳回空白的待分析页。
            ErrorText = "解析失败：" + ex.Message;
            // Any other failure keeps the full exception text for the details panel and returns to
            // step 1 with the tracker marked Failed.
            ErrorTechnical = ex.ToString();
            StepTitle = "智能填表";
            StepIndex = 1;
            Lanvetec.App.Services.FillActivityTracker.Set(Lanvetec.App.Services.FillActivityState.Failed);
        }
        finally
        {
            // Billing is finished before the page resets. It settles only if billingSettle was
            // computed true on the success path; cancellation and exceptions leave it false.
            if (billing != null)
                await Lanvetec.App.Services.StudioBillingGate.FinishAsync(
                    billing, "form_understanding", billingReference, billingSettle);
            IsAnalyzing = false;
            IsBusy = false;
            BusyText = "";
            _analysisTimer.Stop();
            _analysisStopwatch.Stop();
            _analysisCts?.Dispose();
            _analysisCts = null;
            // Only a successful run promotes the tracker to Done. The error and cancel paths have
            // already set Failed or Idle.
            if (succeeded && Lanvetec.App.Services.FillActivityTracker.State != Lanvetec.App.Services.FillActivityState.Done)
                Lanvetec.App.Services.FillActivityTracker.Set(Lanvetec.App.Services.FillActivityState.Done);
        }
    }

    /// <summary>分块理解的进度回调：由 ArchiveService 经 IProgress 报告。
    /// 块级事件（IsChunkUpdate）逐块补齐状态 + 真实计数（block/failures 来自 Analysis 真实计数）。</summary>
    public void OnFillProgress(FillProgress p)
    {
        // Stages are updated first. A stage that is already done never goes back. Stage 7 counts
        // as done when it arrives, and lower stages as running. Reaching a stage marks every
        // earlier stage done, because chunked understanding can skip ahead.
        var st = Stages.FirstOrDefault(s => s.Index == p.Stage);
        if (st != null && st.State != "done")
        {
            st.State = p.Stage < 7 ? "running" : "done";
            // 进入某一步骤 = 前面的都已完成（分块理解会直接推进到更高阶段）。
            foreach (var earlier in Stages.Where(s => s.Index < p.Stage)) earlier.State = "done";
        }

        // Chunk reports update only the chunk list, the counts and the 20 to 65 percent band. They
        // return before the stage-level mapping below.
        if (p.IsChunkUpdate && p.ChunkTotal > 0)
        {
            var totalChanged = _chunkTotal != p.ChunkTotal;
            // The total only grows. For example, with ChunkStatuses empty and a total of 5
            // reported, placeholders with indexes 1 to 5 are added. Each shows an ellipsis until
            // its field range arrives.
            _chunkTotal = Math.Max(_chunkTotal, p.ChunkTotal);
            if (totalChanged || ChunkStatuses.Count < _chunkTotal)
            {
                ShowChunkList = true;
                for (var i = ChunkStatuses.Count + 1; i <= _chunkTotal; i++)
                    ChunkStatuses.Add(new ChunkStatusVM { Index = i, RangeText = "…" });
            }
            // A report for an index that is not in the list is ignored. Otherwise the range text
            // is replaced only when the report carries one.
            var c = ChunkStatuses.FirstOrDefault(c => c.Index == p.ChunkIndex);
            if (c != null)
            {
                if (!string.IsNullOrEmpty(p.ChunkFieldRange)) c.RangeText = p.ChunkFieldRange;
                c.Set(p.ChunkState, p.Message, p.ChunkElapsedMs);
            }
            // Counts come from the service's own totals, and Math.Max keeps them from dropping if
            // reports arrive out of order. A running chunk changes neither count.
            if (p.ChunkState == "done") _succeededChunks = Math.Max(_succeededChunks, p.SucceededChunks);
            if (p.ChunkState == "failed") _failedChunks = Math.Max(_failedChunks, p.FailedChunks);

            var doneChunks = _succeededChunks + _failedChunks;
            ProgressStageText = $"正在理解字段…（已完成 {Math.Min(doneChunks, _chunkTotal)} / {_chunkTotal} 块）";
            // While a chunk is running, or when there is no message, the detail line shows the
            // chunk index, field range and succeeded count. Otherwise it shows the report's
            // message.
            ProgressDetailText = (string.IsNullOrEmpty(p.Message) || p.ChunkState == "running")
                ? $"当前：第 {p.ChunkIndex} 块　字段：{p.ChunkFieldRange}　已处理 {_succeededChunks} / {_chunkTotal} 块"
                : p.Message;
            // 总进度范围 20%~65%。
            ProgressValue = 20d + 45d * Math.Min(doneChunks, _chunkTotal) / Math.Max(1, _chunkTotal);
            // Chunks fill the band between the stage 3 value (20) and the stage 4 value (65). For
            // example, 3 of 8 chunks done gives 20 + 45 × 3 / 8 = 36.875. Math.Min caps the value
            // at 65 if the counts exceed the total.
            return;
        }

        ProgressStageText = p.Message;
        if (p.DetectedRegions > 0)
            ProgressDetailText = p.ClassifiedRegions > 0
                ? $"已识别填写区域 {p.DetectedRegions} 个，已分类 {p.ClassifiedRegions} 个"
                : $"已识别填写区域 {p.DetectedRegions} 个";
        // Stage reports set fixed percentages. Stage 7 and unknown stages keep the current value,
        // and only a report with Done set jumps to 100.
        ProgressValue = p.Stage switch
        {
            1 => 3, 2 => 12, 3 => 20, 4 => 65, 5 => 85, 6 => 95, _ => ProgressValue,
        };
        if (p.Done)
        {
            AnalysisDone = true;
            ProgressValue = 100;
            foreach (var s in Stages) s.State = "done";
        }
    }

    /// <summary>
    /// Asks for confirmation first. Cancelling only signals the token; ParseTargetAsync or
    /// RetryFailedChunks then does the cleanup in its own cancel and finally branches.
    /// </summary>
    [RelayCommand]
    private void CancelAnalysis()
    {
        if (_analysisCts == null || !IsAnalyzing) return;
        if (MessageBox.Show("确定取消这次分析吗？\n\n已经完成的临时分析结果不会写入原文件。",
                "取消分析", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        ProgressHeartbeatText = "正在取消…";
        _analysisCts.Cancel();
    }

    [RelayCommand]
    private void BackFromProgress()
    {
        // While analysing, going back means cancelling, with its confirmation. The step change
        // then comes from the running operation. When nothing is running, it simply returns to
        // step 1.
        if (IsAnalyzing) { CancelAnalysis(); return; }
        StepTitle = "开始分析";
        StepIndex = 1;
    }

    [RelayCommand]
    private async Task RetryFailedChunks()
    {
        // Re-runs only the failed chunks of the existing plan, in place, on the same progress
        // page. Without failed section ids it falls back to a full analysis of the plan's target
        // path. Every outcome ends on the results page, because the earlier plan stays usable.
        if (AppServices.Service is not { } service || _plan == null) return;
        // 没有完整计划 → 退回完整分析。
        if (_plan.Analysis.FailedSectionIds.Count == 0)
        {
            ParseTargetAsync(_plan.TargetPath);
            return;
        }
        if (Lanvetec.App.Services.FillActivityTracker.AnyRunning)
        {
            MessageBox.Show("已有一个分析任务正在进行，请稍候。", "智能填表"); return;
        }

        // No earlier source is cancelled here; the AnyRunning check above has already returned if
        // another run was active.
        _analysisCts = new CancellationTokenSource();
        var ct = _analysisCts.Token;
        Lanvetec.App.Services.FillActivityTracker.SetRunning(_plan.TargetPath);

        IsBusy = true;
        BusyText = "正在重试…";
        IsAnalyzing = true;
        IsRetryingChunks = true;
        PartialFailureText = "";
        ShowRetryFailed = false;
        AnalysisDone = false;
        ChunkStatuses.Clear();
        _succeededChunks = 0;
        _failedChunks = 0;
        _chunkTotal = 0;
        _heartbeatStage = 0;
        ProgressElapsedText = "";
        ProgressHeartbeatText = "";
        StepTitle = "正在重试未完成部分";
        StepIndex = 2;
        foreach (var s in Stages) s.State = "waiting";
        _analysisStopwatch.Restart();
        _analysisTimer.Start();
        Lanvetec.App.Services.StudioBillingGate.BillingSession? retryBilling = null;
        var retryReference = $"form_retry:{Guid.NewGuid():N}";
        var retrySettle = false;
        // The failed-chunk count before the retry. The settle decision compares against it after
        // the service has updated _plan in place.
        var retryFailedBefore = _plan.Analysis.FailedChunks;
        if (Lanvetec.App.Services.StudioBillingGate.Active)
        {
            retryBilling = await Lanvetec.App.Services.StudioBillingGate.BeginAsync(
                "form_understanding", retryReference,
                "智能填表「重试未完成部分」", isResumeCandidate: true);
            // A declined gate returns to the results page with the retry button visible again and
            // the previous results unchanged.
            if (!retryBilling.Proceed)
            {
                if (!string.IsNullOrWhiteSpace(retryBilling.Message) && retryBilling.Message != "已取消") ErrorText = retryBilling.Message;
                PartialFailureText = "已取消重试。"; ShowRetryFailed = true;
                IsBusy = false; BusyText = ""; IsAnalyzing = false; IsRetryingChunks = false;
                StepTitle = UnresolvedCount > 0 ? $"填写结果（还差 {UnresolvedCount} 项）" : "填写结果";
                StepIndex = 3;
                _analysisTimer.Stop(); _analysisStopwatch.Stop();
                _analysisCts?.Dispose(); _analysisCts = null;
                return;
            }
        }
        try
        {
            using var retryTicket = retryBilling?.EnterTicketScope();
            var progress = new Progress<FillProgress>(OnFillProgress);
            // The service changes _plan in place, so the failed-chunk count read right after this
            // call reflects the retry. Billing settles only if that count went down: 3 failed
            // before and 1 after settles, while 3 and 3 does not.
            await Task.Run(() => service.RetryFailedChunksAsync(_plan, ct, progress), ct);
            // 只有真正把失败块补齐到更少失败数，才结算。
            retrySettle = _plan.Analysis.FailedChunks < retryFailedBefore;
            // Rows and coverage are rebuilt because the retry changed the plan's items.
            RebuildItems();
            UpdateCoverage();
            ProgressValue = 100;
            ProgressStageText = $"✓ 重试完成";
            if (_plan.Analysis.FailedChunks > 0)
            {
                PartialFailureText = $"重试后仍有 {_plan.Analysis.FailedChunks} 块未理解成功（{_plan.Analysis.FailedSectionIds.Count} 个模块待人工确认）。";
                ShowRetryFailed = true;
            }
            StepTitle = UnresolvedCount > 0 ? $"填写结果（还差 {UnresolvedCount} 项）" : "填写结果";
            StepIndex = 3;
        }
        catch (OperationCanceledException)
        {
            // 重试被取消：不改动此前的分析结果，照常显示为部分完成。
            StepTitle = UnresolvedCount > 0 ? $"填写结果（还差 {UnresolvedCount} 项）" : "填写结果";
            StepIndex = 3;
        }
        catch (Exception ex)
        {
            // Errors are shown on the results page rather than back at step 1, because the earlier
            // analysis is kept.
            ErrorText = "重试失败：" + ex.Message;
            ErrorTechnical = ex.ToString();
            StepTitle = UnresolvedCount > 0 ? $"填写结果（还差 {UnresolvedCount} 项）" : "填写结果";
            StepIndex = 3;
        }
        finally
        {
            // retrySettle is still false here after a cancel, an error or a retry that fixed
            // nothing.
            if (retryBilling != null)
                await Lanvetec.App.Services.StudioBillingGate.FinishAsync(retryBilling, "form_understanding", retryReference, retrySettle);
            IsAnalyzing = false;
            IsRetryingChunks = false;
            IsBusy = false;
            BusyText = "";
            _analysisTimer.Stop();
            _analysisStopwatch.Stop();
            _analysisCts?.Dispose();
            _analysisCts = null;
        }
    }

    [RelayCommand]
    private void ViewResults()
    {
        // Returns to the results page only when a plan exists. The title uses the remaining count
        // from the last UpdateCoverage.
        if (_plan == null) return;
        StepTitle = UnresolvedCount > 0 ? $"填写结果（还差 {UnresolvedCount} 项）" : "填写结果";
        StepIndex = 3;
    }

    private void RebuildItems()
    {
        // Replaces every row with a new FillItemVM built from the plan's items. Editability,
        // status texts, brushes and chips are fixed when the row is built, so only another rebuild
        // refreshes them, as MarkNotAField does. Each row keeps its FillItem in Source, and later
        // edits write through that reference.
        if (_plan is null) return;
        Items.Clear();
        foreach (var it in _plan.Items)
        {
            // 状态互斥。用 UiState 决定显示哪一种状态图标 / 文字；
            // 旧的 IsResolved 别名仍维持，保证旧的 ResultText 绑定不出错，但
            // 颜色 / 可见性必须通过 UiState。
            var ui = FieldStatusLabels.ToUiState(it.Status);
            // Fields the AI did not understand replace the mapped label and symbol with their own
            // warning text and ⚠, whatever UiState they map to. The raw status name is added only
            // in developer mode, read at build time.
            var vm = new FillItemVM
            {
                Source = it,
                Label = it.Label,
                UiState = ui,
                StatusText = it.Status == FieldStatus.AiNotUnderstood
                                ? "AI 未理解，请人工确认"
                                : FieldStatusLabels.UiStateLabel(ui),
                StatusDevText = _devMode ? $"（{it.Status}）" : "",
                StatusBrush = UiBrush(ui),
                StatusBgBrush = UiBgBrush(ui),
                StatusSymbol = it.Status == FieldStatus.AiNotUnderstood ? "⚠" : UiSymbol(ui),
                SourceText = SourceText(it),
                // Editable 只有归属本人的字段，且非外部填写 / 不适用时才显示输入框。
                Editable = it.Owner is FieldOwner.User or FieldOwner.Unknown
                                      && it.Status is not (FieldStatus.FilledByOthersOwner or FieldStatus.FilledByOrganization or FieldStatus.NotApplicable),
                IsDraftable = it.IsDraftable,
                Suggestion = it.Suggestion ?? "",
                NeedsManualConfirm = it.NeedsManualConfirm,
                FreshnessNote = it.FreshnessNote ?? "",
                ListInfo = it.ListOptions.Count > 0
                    ? $"本表可填 {it.ListCapacity} 项；档案中找到 {it.ListOptions.Count} 项，已按时间/层级选取 {it.RowValues.Count} 项，可在预览中调整。"
                    : "",
                OptionsText = it.Options.Count(o => !o.IsGroupHeader) > 0
                    ? "可选：" + string.Join("、", it.Options.Where(o => !o.IsGroupHeader).Select(o => o.Text).Take(8))
                    : "",
                // 从 Coverage 保真通道接收的键（FillItem 本身不持久化，需要投影到 VM）
                IsUnknownRegion = it.Status == FieldStatus.UnknownRegion,
                IsAiNotUnderstood = it.Status == FieldStatus.AiNotUnderstood,
                IsGroupHeader = it.IsGroupHeader,
                IsPhotoSlot = it.RegionType == DocxRegionType.PhotoSlot,
                PhotoPath = it.PhotoSourcePath ?? "",
                RegionContext = it.RegionContext ?? ""
            };
            // Photo preview, choice chips and any fixed-choice selection are restored from Source
            // after the row is built, so a rebuilt row keeps the user's earlier choices.
            vm.RefreshPhoto();
            BuildChipsFor(vm);
            // 固定选项区起草：已选态从 Source 恢复（回退/重算后不丢），和自由起草一样显示"重新起草"。
            if (vm.IsFixedChoice) vm.RebuildFixedChoiceChips();
            // A draftable field that already holds an AI draft value shows as drafted, so its
            // button offers a redraft rather than a first draft.
            if (vm.IsDraftable && it.Status == FieldStatus.AiDraft && vm.HasValue) vm.DraftState = AiOpState.Done;
            // Undo is offered for as long as the FillItem still holds the text from before the
            // polish.
            vm.CanUndoPolish = it.PolishOriginalText != null;
            Items.Add(vm);
        }
    }

    /// <summary>为选择区字段构造上下文芯片（backing FillItem.Options 按 RankChoice 已选的值对照高亮并编号）。</summary>
    private void BuildChipsFor(FillItemVM vm)
    {
        // Builds one chip per non-header option, numbered by position among the non-header
        // options, and gives selected chips a rank. Ranks come from RankedChoiceIndexes when that
        // list is present, reading at most as many ranks as there are options. Otherwise they are
        // parsed from UserValue. Each chip then reports rank and selection changes to
        // OnChoiceChanged.
        var src = vm.Source;
        if (!vm.IsChoiceRegion) return;

        var opts = src.Options.Where(o => !o.IsGroupHeader).ToList();
        var rankByOption = new Dictionary<int, int>();
        // 优先用结构化排序（RankedChoiceIndexes）—— 文本含分隔符时按整项匹配，不会误拆。
        if (src.RankedChoiceIndexes.Count > 0)
        {
            for (var r = 0; r < src.RankedChoiceIndexes.Count && r < opts.Count; r++)
                rankByOption[src.RankedChoiceIndexes[r]] = r + 1;
        }
        else if (!string.IsNullOrWhiteSpace(src.UserValue))
        {
            // 兼容旧计划/手工补充文本：
            // - "第一志愿XXX，第二志愿YYY"：按签名"第N志愿"解析（志愿文本可含分隔符，不能按逗号切）。
            // - 单选"N.选项文案"：序号签名。
            var text = src.UserValue;
            foreach (var (o, i) in opts.Select((o, i) => (o, i)))
            {
                var r = ParseRankOf(text, o.Text);
                if (r > 0) rankByOption[i] = r;
            }
            // Fallback when no rank pattern matched: every option whose text appears in UserValue
            // is selected and ranked in option order, not text order. For example, options A, B, C
            // with the text "C, A" rank A as 1 and C as 2.
            if (rankByOption.Count == 0)
            {
                // 降级：选项文本出现在原文中即视为已选，按选项顺序编号（向后兼容）。
                var rank = 0;
                foreach (var (o, i) in opts.Select((o, i) => (o, i)))
                    if (text.Contains(o.Text)) rankByOption[i] = ++rank;
            }
        }

        foreach (var (o, i) in opts.Select((o, i) => (o, i)))
        {
            var chip = new ChoiceChipVM { OptionIndex = i, Text = o.Text };
            if (rankByOption.TryGetValue(i, out var rank))
            {
                chip.IsSelected = true;
                chip.Rank = rank;
            }
            // The handler captures this row and chip, so every later change to Rank or IsSelected
            // writes back to the FillItem and recomputes coverage.
            chip.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName is nameof(ChoiceChipVM.Rank) or nameof(ChoiceChipVM.IsSelected))
                    OnChoiceChanged(vm, chip);
            };
            vm.ChoiceChips.Add(chip);
        }
        // Builds the row's ranked list once from the chips just added.
        vm.RebuildRankedChoices();
    }

    /// <summary>从"第一志愿XXX，第二志愿YYY"解析某选项的志愿序号；没有则返回 0。</summary>
    private static int ParseRankOf(string text, string optionText)
    {
        // "第一志愿<选项文本>" 或 "第1志愿<选项文本>"（志愿段到分隔符或句尾止）
        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(text,
                     @"第([一二三四五六1-9])\s*志愿\s*([^，,、；;\s]+)"))
        {
            // The ranked pattern is tried first, then the numbered one. The first capture whose
            // text equals the option text exactly gives the rank. For example, in "第一志愿北京，第二志愿上海"
            // the option 上海 matches the second capture and gets rank 2. Captured text stops at the
            // first comma, enumeration comma, semicolon or whitespace, and an option that never
            // matches gives 0.
            if (m.Groups[2].Value == optionText) return RankToInt(m.Groups[1].Value);
        }
        // 单选态 "1.选项文案" / "1、选项文案"
        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(text,
                     @"(?:^|[，,、；;\s])([1-9])\s*[.、．]\s*([^，,、；;\s]+)"))
        {
            // The numbered form must start the text or follow a separator, so a digit inside an
            // option name is not read as a rank. int.Parse always succeeds because the capture is
            // one digit from 1 to 9.
            if (m.Groups[2].Value == optionText) return int.Parse(m.Groups[1].Value);
        }
        return 0;
    }

    /// <summary>
    /// Maps the Chinese numerals one to six and plain digits to a rank. Anything else gives 0,
    /// which callers treat as no rank.
    /// </summary>
    private static int RankToInt(string s) => s switch
    {
        "一" => 1, "二" => 2, "三" => 3, "四" => 4, "五" => 5, "六" => 6, _ => int.TryParse(s, out var n) ? n : 0,
    };

    /// <summary>重排结果后自动重算 CoverageReport（旧实现绕过了 plan.RecomputeCoverage，
    /// 致使用户重选后 Coverage 不刷新）。</summary>
    private void OnChoiceChanged(FillItemVM vm, ChoiceChipVM chip)
    {
        // A newly selected chip without a rank goes after the ranked ones: with ranks 1 and 2
        // taken, selecting a third chip gives it rank 3. A deselected chip loses its rank. The
        // row's text and RankedChoiceIndexes are then written back in rank order, and an empty
        // selection clears UserValue and the confirmation flag.
        if (chip.IsSelected && chip.Rank == 0) chip.Rank = vm.ChoiceChips.Count(c => c.Rank > 0) + 1;
        if (!chip.IsSelected) chip.Rank = 0;

        vm.RebuildRankedChoices();
        var combined = vm.BuildChoiceValueText();
        // 同步到模型中的 FillItem（结果快照经 MapFillItem 投影到 DTO，前端再投影回 VM）
        vm.Source.UserValue = combined.Length > 0 ? combined : null;
        vm.Source.UserConfirmed = combined.Length > 0;
        vm.Source.RankedChoiceIndexes = vm.ChoiceChips.Where(c => c.Rank > 0).OrderBy(c => c.Rank).Select(c => c.OptionIndex).ToList();

        // 触发属性刷新 + 重算 Coverage（关键：用户重选志愿后 Coverage 必须跟随）
        vm.NotifyValueChanged();
        // Coverage and the title are recomputed on every chip change, so the unresolved count
        // follows the user's choices.
        UpdateCoverage();
        StepTitle = UnresolvedCount > 0 ? $"填写结果（还差 {UnresolvedCount} 项）" : "填写结果";
    }

    [RelayCommand]
    private void MoveChoiceUp(ChoiceChipVM chip)
    {
        // Swaps ranks with the chip one place above. Rank 1, an unranked chip, or no chip at the
        // rank above leaves everything as it is. The owning row is found by searching all rows for
        // the chip.
        var owner = Items.FirstOrDefault(i => i.ChoiceChips.Contains(chip));
        if (owner == null) return;
        var rank = chip.Rank;
        if (rank <= 1) return;
        var above = owner.ChoiceChips.FirstOrDefault(c => c.Rank == rank - 1);
        if (above == null) return;
        chip.Rank = rank - 1;
        above.Rank = rank;
        OnChoiceChanged(owner, chip);
    }

    [RelayCommand]
    private void MoveChoiceDown(ChoiceChipVM chip)
    {
        // Swaps ranks with the chip one place below. When no chip holds the next rank, nothing
        // changes.
        var owner = Items.FirstOrDefault(i => i.ChoiceChips.Contains(chip));
        if (owner == null) return;
        var rank = chip.Rank;
        var below = owner.ChoiceChips.FirstOrDefault(c => c.Rank == rank + 1);
        if (below == null) return;
        chip.Rank = rank + 1;
        below.Rank = rank;
        OnChoiceChanged(owner, chip);
    }

    [RelayCommand]
    private void RemoveChoice(ChoiceChipVM chip)
    {
        // Clears the selection and rank first, then writes back through OnChoiceChanged if the
        // chip belongs to a row.
        chip.IsSelected = false;
        chip.Rank = 0;
        var owner = Items.FirstOrDefault(i => i.ChoiceChips.Contains(chip));
        if (owner == null) return;
        OnChoiceChanged(owner, chip);
    }

    /// <summary>只有五种视觉状态 + 各自视觉资源。任何 UiState 都映射出确定的颜色，
    /// 因此状态互斥在视觉上自动成立。</summary>
    private static System.Windows.Media.Brush UiBrush(FieldStatusLabels.UiState s) => s switch
    {
        FieldStatusLabels.UiState.Auto    => new SolidColorBrush(Color.FromRgb(0x16, 0x8C, 0x4A)),
        FieldStatusLabels.UiState.Review  => new SolidColorBrush(Color.FromRgb(0xB4, 0x53, 0x09)),
        FieldStatusLabels.UiState.Missing => new SolidColorBrush(Color.FromRgb(0xBE, 0x1E, 0x2D)),
        FieldStatusLabels.UiState.Draft   => new SolidColorBrush(Color.FromRgb(0x6D, 0x4A, 0xCB)),
        _                                 => new SolidColorBrush(Color.FromRgb(0x6B, 0x72, 0x80)),
    };

    /// <summary>
    /// Background counterpart of UiBrush, with the same five cases. Each call creates a new brush.
    /// </summary>
    private static System.Windows.Media.Brush UiBgBrush(FieldStatusLabels.UiState s) => s switch
    {
        FieldStatusLabels.UiState.Auto    => new SolidColorBrush(Color.FromRgb(0xE8, 0xF6, 0xEE)),
        FieldStatusLabels.UiState.Review  => new SolidColorBrush(Color.FromRgb(0xFD, 0xF0, 0xDE)),
        FieldStatusLabels.UiState.Missing => new SolidColorBrush(Color.FromRgb(0xFD, 0xE7, 0xE9)),
        FieldStatusLabels.UiState.Draft   => new SolidColorBrush(Color.FromRgb(0xF0, 0xEB, 0xFA)),
        _                                 => new SolidColorBrush(Color.FromRgb(0xF0, 0xF1, 0xF3)),
    };

    /// <summary>每种 UI 状态对应唯一符号，失败项显示 ✗ / !，不得与"自动填写"的 ✓ 混同。</summary>
    private static string UiSymbol(FieldStatusLabels.UiState s) => s switch
    {
        FieldStatusLabels.UiState.Auto    => "✓",
        FieldStatusLabels.UiState.Review  => "⚠",
        FieldStatusLabels.UiState.Missing => "!",
        FieldStatusLabels.UiState.Draft   => "✎",
        _                                 => "—",
    };

    /// <summary>
    /// An inferred value that needs manual confirmation and has no note falls back to a
    /// confirmation prompt. Every other item shows its note, or nothing.
    /// </summary>
    internal static string SourceText(FillItem item)
    {
        // IsMissing 不再等价于"低置信度猜测"。NeedsManualConfirm 现在只在
        // UI 上突出"需要用户确认"。
        if (item.NeedsManualConfirm && item.Source == FillSource.Inferred)
            return item.SourceNote ?? "需人工确认";
        return item.SourceNote ?? "";
    }

    /// <summary>重算 Coverage 并刷新摘要、未解决计数与生成按钮状态。</summary>
    private void UpdateCoverage()
    {
        // Recomputes coverage from the plan's current items. UnresolvedCount is the plan's
        // owner-action count used in titles, and UnresolvedTotal counts unresolved labels. The
        // scan line reports the region inventory when the plan has one, otherwise processed
        // sections. The main generate button needs passing coverage and nothing unresolved; the
        // secondary one needs passing coverage with something still open; failing coverage hides
        // both.
        if (_plan is null) return;
        var cov = _plan.RecomputeCoverage();
        UnresolvedCount = _plan.OwnerActionRequiredCount;
        UnresolvedTotal = cov.UnresolvedLabels.Count;
        var inventory = _plan.DocxInventory;
        var scanLine = inventory == null
            ? $"已扫描：{cov.ProcessedSections} / {cov.TotalSections} 个模块\n"
            : $"发现填写区域：{inventory.DetectedCount}　已分类：{inventory.ClassifiedCount}　Coverage：{inventory.ClassifiedCount}/{inventory.DetectedCount} {(inventory.FullCoverage ? "✓" : "✗")}\n";
        CoverageText = "整张表处理进度\n" + scanLine
            + $"自动填写：{cov.Verified + cov.VerifiedTransformed}\n"
            + $"请核实：{cov.ProposedReview}\n"
            + $"需要补充：{cov.UserRequired + cov.UnknownRegion}\n"
            + $"AI草稿：{cov.AiDraft}\n"
            + (cov.AiNotUnderstood > 0 ? $"AI 未理解：{cov.AiNotUnderstood}（请人工确认，或重试未完成部分）\n" : "")
            + (cov.Photo > 0 ? $"照片：{cov.Photo}\n" : "")
            + $"由他人/组织填写：{cov.ExternalOwner}\n"
            + $"手写项：{cov.ManualAction}";
        CanGenerateMain = cov.CoveragePass && cov.NoUnresolved;
        ShowGenerateSecondary = cov.CoveragePass && !cov.NoUnresolved;
    }

    // ---------- 步骤 4 → 补充 ----------

    /// <summary>方案 C 合并全局口令输入：把一段口语一次性理解到所有未处理字段。</summary>
    [RelayCommand]
    private async Task ApplyChat()
    {
        // Sends one free-text supplement that applies to all fields. Empty input only shows a
        // hint. The billing confirmation comes first, and a declined gate keeps the typed text. On
        // success the input is cleared, changed rows are highlighted, every row refreshes its
        // value, and coverage and the title are recomputed.
        if (AppServices.Service is not { } service || _plan is null) return;

        if (string.IsNullOrWhiteSpace(ChatText))
        {
            ChatHint = "先输入内容（一段话即可），AI 会一次理解并填写多个字段。";
            return;
        }

        ChatHint = "";
        IsBusy = true;
        BusyText = "正在理解你的补充…";
        try
        {
            var chatGate = await Lanvetec.App.Services.StudioBillingGate.ConfirmAsync("form_supplement", $"form_supplement:{_plan.PlanId}:{Guid.NewGuid():N}", "AI 补充理解");
            if (!chatGate.Proceed) { if (!string.IsNullOrWhiteSpace(chatGate.Message) && chatGate.Message != "已取消") ChatHint = chatGate.Message; IsBusy = false; BusyText = ""; return; }
            using var chatTicket = chatGate.EnterTicketScope();
            var resp = await service.ApplySupplementAsync(_plan, ChatText, CancellationToken.None);
            ChatText = "";

            // 把变化过的字段重新同步到 VM 并高亮（是否填好以 IsResolved / 结果栏为准）
            foreach (var vm in Items)
            {
                if (resp.ChangedLabels.Contains(vm.Label)) vm.IsHighlighted = true;
                vm.NotifyValueChanged();
            }
            // Restarting rather than just starting makes the 2.5-second highlight count from this
            // supplement, even if an earlier highlight is still showing.
            _highlightTimer.Stop();
            _highlightTimer.Start();

            UpdateCoverage();
            StepTitle = UnresolvedCount > 0 ? $"填写结果（还差 {UnresolvedCount} 项）" : "填写结果（都已填好）";

            var n = resp.ChangedLabels.Count;
            ChatHint = n > 0
                ? $"已根据你的补充填写 {n} 个字段（已高亮），可继续补充或修改。"
                : "没有识别出可填写的值，请换一种说法（如“我的血型是O型”）。";
            // The "all filled" note is added only when this supplement changed something and
            // nothing is left unresolved.
            if (n > 0 && UnresolvedCount == 0)
                ChatHint += " 信息已齐全，可以预览生成。";
            // 显式触发命令绑定刷新（旧写法靠 VM 逐项 OnPropertyChanged，偶有漏）
            OnPropertyChanged(nameof(Items));
        }
        catch (Exception ex)
        {
            ChatHint = "补充理解失败：" + ex.Message;
        }
        finally
        {
            // The execution ticket context is cleared on every exit, including a declined gate and
            // an exception.
            Lanvetec.Infrastructure.Studio.ExecutionTicketContext.Clear(); IsBusy = false;
            BusyText = "";
        }
    }

    // ============================================================
    // 语音识别 —— 复用模型工作台转录通道，本地不存音频。
    // ============================================================

    [RelayCommand]
    private async Task ToggleVoice()
    {
        // The first press starts recording and the second stops it and transcribes. The recorder
        // is created lazily, and its error messages are posted to the UI thread before they reach
        // ChatHint.
        if (_recorder == null)
        {
            _recorder = new Lanvetec.App.Services.VoiceRecorder();
            _recorder.Error += msg => UiThread.Run(() => ChatHint = msg);
        }

        if (!_recorder.IsRecording)
        {
            _recorder.Start();
            IsRecording = true;
            VoiceButtonText = "⏹";
            ChatHint = "正在录音…再次点击停止。";
            return;
        }

        IsRecording = false;
        VoiceButtonText = "🎤";
        ChatHint = "正在识别语音…";
        var wav = _recorder.Stop();             // 只有 wav，绝不落盘
        // A missing or empty recording stops here, before any billing session is opened.
        if (wav == null || wav.Length == 0)
        {
            ChatHint = "没有录到声音，请重试。";
            return;
        }

        if (AppServices.Service is not { } service) return;
        var voiceReference = $"speech_to_text:{Guid.NewGuid():N}";
        Lanvetec.App.Services.StudioBillingGate.BillingSession? voiceBilling = null;
        var voiceSettled = false;
        if (Lanvetec.App.Services.StudioBillingGate.Active)
        {
            voiceBilling = await Lanvetec.App.Services.StudioBillingGate.BeginAsync("speech_to_text", voiceReference, "语音识别", isResumeCandidate: false);
            // A declined gate shows a generic "unavailable" hint unless it carries its own
            // message.
            if (!voiceBilling.Proceed) { ChatHint = string.IsNullOrWhiteSpace(voiceBilling.Message) || voiceBilling.Message == "已取消" ? "语音识别暂不可用，请稍后重试或直接输入。" : voiceBilling.Message; return; }
        }
        try
        {
            using var voiceTicket = voiceBilling?.EnterTicketScope();
            var text = await service.SpeechToTextAsync(wav, CancellationToken.None);
            // Billing settles once the transcription call returns, even with empty text. An
            // exception leaves it unsettled.
            voiceSettled = true;
            if (string.IsNullOrWhiteSpace(text))
            {
                ChatHint = "没有识别出文字，请重试或直接输入。";
                return;
            }
            // 识别结果并入补充文本，用户可继续编辑再点 [应用]
            ChatText = string.IsNullOrWhiteSpace(ChatText) ? text : ChatText + "，" + text;
            ChatHint = "已识别出文字，请确认无误后点 [应用]。";
        }
        catch (Exception ex)
        {
            ChatHint = "语音识别失败：" + ex.Message;
        }
        finally
        {
            if (voiceBilling != null) await Lanvetec.App.Services.StudioBillingGate.FinishAsync(voiceBilling, "speech_to_text", voiceReference, voiceSettled);
        }
    }

    // ============================================================
    // AI 起草 / 润色 —— 结果写入该字段，润色可撤销。
    // ============================================================

    [RelayCommand]
    private async Task DraftItem(FillItemVM item)
    {
        // IsDrafting blocks a second draft on the same row while one is running. The row's
        // DraftReferenceKey is passed when set; RetryDraft replaces it. On success the draft
        // becomes the confirmed user value and the row is no longer draftable. An
        // AI-not-understood status becomes AiDraft, and any other status is kept.
        if (AppServices.Service is not { } service || item.IsDrafting) return;

        item.IsDrafting = true;
        item.DraftState = AiOpState.Running;
        item.AiErrorText = "";
        item.AiStatusText = "正在起草…";
        StartElapsed(item);
        try
        {
            var draftGate = await Lanvetec.App.Services.StudioBillingGate.ConfirmAsync("form_draft",
                item.DraftReferenceKey ?? $"form_draft:{item.Label}:{Guid.NewGuid():N}", $"AI 起草「{item.Label}」");
            if (!draftGate.Proceed)
            {
                item.DraftState = AiOpState.Failed;
                item.AiStatusText = "已取消";
                item.AiErrorText = draftGate.Message == "已取消" ? "" : draftGate.Message;
                return;
            }
            using var draftTicket = draftGate.EnterTicketScope();
            // Whatever the user already typed is trimmed and sent as the draft's hint.
            var hint = item.Value.Trim();
            var resp = await service.DraftSubjectiveAsync(item.Label, hint, CancellationToken.None, item.DraftReferenceKey, item.Source.StyleInstruction);
            item.Source.UserValue = resp.Text;
            item.Source.UserConfirmed = true;
            item.Source.Source = FillSource.AiInferred;
            item.Source.SourceNote = "AI 草稿（基于档案 + 你的输入）";
            item.Source.IsDraftable = false;
            item.Source.Status = item.Source.Status == FieldStatus.AiNotUnderstood ? FieldStatus.AiDraft : item.Source.Status;
            item.DraftState = AiOpState.Done;
            item.AiStatusText = "已生成";
            item.NotifyValueChanged();
            UpdateCoverage();
            StepTitle = UnresolvedCount > 0 ? $"填写结果（还差 {UnresolvedCount} 项）" : "填写结果";
        }
        catch (Exception ex)
        {
            item.DraftState = AiOpState.Failed;
            item.AiStatusText = "生成失败";
            item.AiErrorText = FriendlyAiError(ex);
        }
        finally
        {
            Lanvetec.Infrastructure.Studio.ExecutionTicketContext.Clear();
            item.IsDrafting = false;
            StopElapsed();
        }
    }

    [RelayCommand]
    private async Task PolishItem(FillItemVM item)
    {
        // Needs non-empty text. That text is stored in PolishOriginalText before the polished text
        // replaces UserValue, so UndoPolish can restore it. The polished value counts as the
        // user's own (FillSource.User) and is given the field's length hint.
        if (AppServices.Service is not { } service || item.IsPolishing) return;

        var original = item.Value.Trim();
        if (original.Length == 0)
        {
            item.AiErrorText = "先输入内容才能润色。";
            return;
        }

        item.IsPolishing = true;
        item.PolishState = AiOpState.Running;
        item.AiErrorText = "";
        item.AiStatusText = "正在润色…";
        StartElapsed(item);
        try
        {
            var polishGate = await Lanvetec.App.Services.StudioBillingGate.ConfirmAsync("form_polish",
                item.PolishReferenceKey ?? $"form_polish:{item.Label}:{Guid.NewGuid():N}", $"AI 润色「{item.Label}」");
            if (!polishGate.Proceed)
            {
                item.PolishState = AiOpState.Failed;
                item.AiStatusText = "已取消";
                item.AiErrorText = polishGate.Message == "已取消" ? "" : polishGate.Message;
                return;
            }
            using var polishTicket = polishGate.EnterTicketScope();
            var resp = await service.PolishSubjectiveAsync(item.Label, original, CancellationToken.None, item.Source.MaxLengthHint, item.PolishReferenceKey, item.Source.StyleInstruction);
            item.Source.PolishOriginalText = original;
            item.Source.UserValue = resp.Text;
            item.Source.UserConfirmed = true;
            item.Source.Source = FillSource.User;
            item.Source.SourceNote = "AI 润色（未改变事实，可撤销）";
            item.PolishState = AiOpState.Done;
            item.AiStatusText = "已润色";
            item.CanUndoPolish = true;
            item.NotifyValueChanged();
        }
        catch (Exception ex)
        {
            item.PolishState = AiOpState.Failed;
            item.AiStatusText = "润色失败";
            item.AiErrorText = FriendlyAiError(ex);
        }
        finally
        {
            Lanvetec.Infrastructure.Studio.ExecutionTicketContext.Clear();
            item.IsPolishing = false;
            StopElapsed();
        }
    }

    [RelayCommand]
    private void UndoPolish(FillItemVM item)
    {
        // Restores the text from before the polish and clears the stored copy, so undo works once
        // per polish. A new PolishReferenceKey makes the next polish a separate request.
        if (item.Source.PolishOriginalText == null) return;
        item.Source.UserValue = item.Source.PolishOriginalText;
        item.Source.PolishOriginalText = null;
        item.Source.SourceNote = "已撤销 AI 润色（恢复你的原话）";
        item.PolishState = AiOpState.NotStarted;
        item.AiStatusText = "";
        item.CanUndoPolish = false;
        item.PolishReferenceKey = Guid.NewGuid().ToString("N");
        item.NotifyValueChanged();
    }

    [RelayCommand]
    private void RetryDraft(FillItemVM item)
    {
        // A new reference key makes the retry a separate billing request from the failed draft.
        // RetryPolish keeps the existing key.
        item.DraftReferenceKey = Guid.NewGuid().ToString("N");
        DraftItem(item);
    }

    [RelayCommand]
    private void RetryPolish(FillItemVM item)
    {
        PolishItem(item);
    }

    private static string FriendlyAiError(Exception ex)
    {
        // A missing AI credential gets a hint pointing to the settings. Other AI errors and
        // general exceptions show their own message with a prefix.
        if (ex is AiException ai)
            return ai.Code == "CREDENTIAL_NOT_CONFIGURED"
                ? "未配置 AI 服务，请到设置选择 AI 模式。"
                : "AI 调用失败：" + ai.Message;
        return "失败：" + ex.Message;
    }

    private void StartElapsed(FillItemVM item)
    {
        // Resets the shared stopwatch for this row. The text is cleared now, and the first update
        // appears one second later.
        _elapsedTarget = item;
        _elapsedStopwatch.Restart();
        item.AiElapsedText = "";
        _elapsedTimer.Start();
    }

    private void StopElapsed()
    {
        _elapsedTimer.Stop();
        _elapsedTarget = null;
    }

    // ---------- 照片选择 ----------

    [RelayCommand]
    private void OpenPhotoPicker(FillItemVM item)
    {
        // Opens on the choice view with the gallery closed. The target row is remembered until the
        // picker is opened for another row.
        _photoTargetItem = item;
        PhotoPickerTitle = "选择照片 · " + item.Label;
        PhotoPickerGalleryOpen = false;
        IsPhotoPickerOpen = true;
    }

    [RelayCommand]
    private void ClosePhotoPicker()
    {
        IsPhotoPickerOpen = false;
    }

    [RelayCommand]
    private async Task OpenPhotoGallery()
    {
        // Reloads the list from the profile assets each time. The primary-photo badge takes
        // precedence over the kind, and unknown kinds fall back to confirmed or awaiting
        // confirmation.
        if (AppServices.Service is not { } service) return;
        PhotoPickerItems.Clear();
        foreach (var asset in await service.GetProfileAssetsAsync())
        {
            var badge = asset.IsPrimary
                ? "✓ 主要照片"
                : asset.PhotoKind switch
                {
                    "id_photo" => "证件照",
                    "portrait" => "人物照片",
                    _ => asset.Confirmed ? "已确认" : "待确认本人",
                };
            PhotoPickerItems.Add(new PhotoPickItemVM
            {
                AssetId = asset.Id,
                Path = asset.Path,
                FileName = System.IO.Path.GetFileName(asset.Path),
                BadgeText = badge,
                Thumb = FillItemVM.LoadThumb(asset.Path),
            });
        }
        PhotoPickerGalleryOpen = true;
    }

    [RelayCommand]
    private async Task PickPhotoFromLibrary(PhotoPickItemVM pick)
    {
        // Library photos pass no external path, so they are never offered for adding to the
        // library.
        await ApplyPhotoSelection(pick.Path, null);
    }

    [RelayCommand]
    private async Task PickPhotoFromComputer()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "选择照片",
            Filter = "图片文件|*.jpg;*.jpeg;*.png;*.bmp;*.webp",
        };
        if (dlg.ShowDialog() != true) return;
        await ApplyPhotoSelection(dlg.FileName, dlg.FileName);
    }

    private async Task ApplyPhotoSelection(string path, string? externalPath)
    {
        // Crops to the slot's aspect ratio first. A crop failure shows a warning and returns with
        // the picker still open, so another photo can be chosen. On success the cropped temp file
        // and the original path are stored, the field becomes a verified user value, and coverage
        // updates. A file from the computer can then be added to the library after an eligibility
        // check. Both success and an exception close the picker.
        if (AppServices.Service is not { } service || _photoTargetItem == null) return;
        var item = _photoTargetItem;
        try
        {
            var crop = await service.CropPhotoForSlotAsync(path, item.Source.PhotoAspectRatio);
            if (!crop.Success)
            {
                MessageBox.Show("照片裁剪失败：" + crop.Error, "选择照片", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            item.Source.PhotoTempPath = crop.OutputPath;
            item.Source.PhotoSourcePath = path;
            item.Source.Value = "（已选择照片）";
            item.Source.UserValue = "（已选择照片）";
            item.Source.UserConfirmed = true;
            item.Source.Status = FieldStatus.Verified;
            item.Source.Source = FillSource.User;
            item.Source.SourceNote = "你选择的照片（已按照片框裁剪）";
            item.RefreshPhoto();
            item.NotifyValueChanged();
            UpdateCoverage();

            // 从电脑选的照片：询问是否加入"我的照片"，以便在其他表格复用。
            if (externalPath != null
                && MessageBox.Show("要把这张照片加入「我的照片」吗？\n\n加入后可在其他表格复用，并可用于设置主要照片。",
                    "加入我的照片", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                var (eligible, reason) = await service.CheckPhotoLibraryEligibilityAsync(externalPath, CancellationToken.None);
                if (!eligible)
                    MessageBox.Show(reason ?? "这张图片不能加入「我的照片」。", "我的照片", MessageBoxButton.OK, MessageBoxImage.Warning);
                else
                    await service.AddProfilePhotoAsync(externalPath, "填表时从电脑添加");
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("照片处理失败：" + ex.Message, "选择照片", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        IsPhotoPickerOpen = false;
        PhotoPickerGalleryOpen = false;
    }

    [RelayCommand]
    private void MarkNotAField(FillItemVM item)
    {
        // Marks the field not applicable and clears its value. All rows are rebuilt because
        // editability and status visuals are fixed when a row is built.
        item.Source.Status = FieldStatus.NotApplicable;
        item.Source.UserValue = null;
        item.Source.NeedsUserInput = false;
        RebuildItems();
        UpdateCoverage();
        StepTitle = UnresolvedCount > 0 ? $"填写结果（还差 {UnresolvedCount} 项）" : "填写结果";
    }

    /// <summary>步骤 4（结果页）→ 预览确认页。两级确认的第一级：允许带着未填项进入预览。</summary>
    [RelayCommand]
    private void Preview()
    {
        // First level of confirmation: the preview may be entered with open items. Coverage is
        // recomputed before the summary is built. The summary lists at most 10 pending labels, not
        // counting AI drafts, and at most 5 plan warnings.
        if (_plan is null) return;

        UpdateCoverage();
        // 预览页的摘要文字（按 Coverage 模型格式化）
        var cov = _plan.Coverage;
        SummaryText =
            $"发现填写区域 {cov.TotalFields} 个：自动填写 {cov.Verified + cov.VerifiedTransformed}，" +
            $"请核实 {cov.ProposedReview}，需要补充 {cov.UserRequired}，AI草稿 {cov.AiDraft}，" +
            $"由他人/组织填写 {cov.ExternalOwner}，手写项 {cov.ManualAction}，不适用 {cov.NotApplicable}。" +
            (cov.AiNotUnderstood > 0 ? $"AI 未理解 {cov.AiNotUnderstood}。" : "");

        var pending = _plan.Items.Where(i => !i.IsResolved && i.Status != FieldStatus.AiDraft).Select(i => i.Label).ToList();
        if (pending.Count > 0)
            SummaryText += $"\n\n还有 {pending.Count} 项需要你处理：{string.Join("、", pending.Take(10))}";
        if (_plan.Warnings.Count > 0)
            SummaryText += "\n注意：" + string.Join("；", _plan.Warnings.Take(5));

        StepTitle = "预览确认";
        StepIndex = 4;
    }

    [RelayCommand]
    private void BackToResult()
    {
        if (_plan is null) return;
        StepTitle = UnresolvedCount > 0 ? $"填写结果（还差 {UnresolvedCount} 项）" : "填写结果";
        StepIndex = 3;
    }

    // ---------- 步骤 3 → 生成 ----------

    [RelayCommand]
    private void Generate() => GenerateAsync(force: false);

    [RelayCommand]
    private void GenerateLeavingBlanks()
    {
        // Counts every unresolved item, AI drafts included, for the warning. Only an explicit Yes
        // generates with force.
        var stillMissing = _plan?.Items.Count(i => !i.IsResolved) ?? 0;
        if (MessageBox.Show($"仍有 {stillMissing} 项未解决。\n\n确定要生成文件，并把这些位置保留为空吗？",
                "仍有未填项", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        GenerateAsync(force: true);
    }

    private async Task GenerateAsync(bool force)
    {
        if (AppServices.Service is not { } service || _plan is null) return;

        // Without force, generation needs freshly computed coverage that passes with nothing
        // unresolved, the same test that enables CanGenerateMain.
        if (!force)
        {
            // 用 Coverage 判定（不是"还有没填的"这种脆弱判定）
            UpdateCoverage();
            if (!_plan.Coverage.CoveragePass || !_plan.Coverage.NoUnresolved)
            {
                MessageBox.Show("还有未处理的内容，请先完成补充。", "智能填表");
                return;
            }
        }

        IsBusy = true; BusyText = "正在生成填写后的文件…";
        try
        {
            var result = await service.GenerateAsync(_plan, CancellationToken.None);
            // A failed generation stays on the preview page. The new-copy retry is shown only when
            // the result allows it.
            if (!result.Success)
            {
                ErrorText = result.Error ?? "生成失败";
                ErrorTechnical = result.ErrorTechnical ?? "";
                ShowGenerateNewCopy = result.CanRetryNewCopy;
                StepIndex = 4;        // 停留在预览页，让用户能看到/处理低置信度项
                return;
            }
            ShowGenerateNewCopy = false;

            OutputPath = result.OutputPath;
            var v = result.Verification;
            // CompletionVerified 只能在 Verified(V1) 上出现；
            // LocalOnly(V2) 文件生成成功但仍可能有部分项未验证（不得显示"已密集完成"）。
            var inventory = _plan.DocxInventory;
            var inventoryLine = inventory != null
                ? $"发现填写区域：{inventory.DetectedCount}，已分类：{inventory.ClassifiedCount}，Coverage：{inventory.ClassifiedCount}/{inventory.DetectedCount}\n"
                : "";
            // The renderer layer reports package, render-visible and position counts. Any other
            // layer reports planned against written counts from reopening the file. Only the first
            // five mismatch details are appended here, while CompletionProblemsText keeps all of
            // them.
            VerificationText = v.VerificationLayer == "renderer"
                ? inventoryLine + $"写入验证（渲染级）：计划写入 {v.Planned} 项，包内载荷 {v.PackagePresent} 项，" +
                   $"渲染可见 {v.RenderVisible} 项，位置匹配 {v.PositionMatch} 项" +
                   (v.SkippedByDesign > 0 ? $"，按设计保留 {v.SkippedByDesign} 项" : "") +
                   (v.Verified ? " ✓ 全部一致" : $" ⚠ {v.Mismatched} 项不一致")
                : inventoryLine + $"重新打开输出文件验证：计划写入 {v.Planned} 项，实际写入 {v.Written} 项" +
                   (v.SkippedByDesign > 0 ? $"，按设计保留 {v.SkippedByDesign} 项" : "") +
                   (v.Verified ? " ✓ 全部一致" : $" ⚠ {v.Mismatched} 项不一致");
            if (!v.Verified && v.MismatchDetails.Count > 0)
                VerificationText += "\n" + string.Join("\n", v.MismatchDetails.Take(5));
            ApplyVerificationResult(v);
            // The title separates a verified completion from a file that was generated but not
            // verified.
            StepTitle = CompletionVerified ? "填写完成" : "生成完成";
            StepIndex = 5;

            // Save suggestions are built after the page has moved to step 5. Their failures are
            // swallowed inside BuildSaveSuggestions.
            await BuildSaveSuggestions();
        }
        catch (Exception ex)
        {
            ErrorText = "生成失败：" + ex.Message;
            ErrorTechnical = ex.ToString();
            StepIndex = 4;
        }
        finally { IsBusy = false; BusyText = ""; }
    }

    internal void ApplyVerificationResult(Lanvetec.Core.Models.WriteVerificationReport v)
    {
        // Verified needs zero mismatches and an available renderer. For example, Mismatched 0 with
        // no renderer gives not verified, renderer unavailable, the manual-check warning and no
        // rewrite option. Mismatched 2 with a renderer gives the two-item warning and allows a
        // rewrite.
        CompletionVerified = v.Mismatched == 0 && v.RendererAvailable;
        CompletionRendererUnavailable = !v.RendererAvailable;
        ShowCompletionProblems = false;
        CompletionWarning = CompletionVerified ? "" : !v.RendererAvailable
            ? $"文件已经生成，但本机无法自动验证渲染效果，请打开文件人工确认填写内容。"
            : $"文件已经生成，但有 {v.Mismatched} 项写入验证未通过。";
        CompletionProblemsText = v.MismatchDetails.Count > 0 ? string.Join("\n", v.MismatchDetails) : "";
        OnPropertyChanged(nameof(CompletionCanReWrite));
    }

    [RelayCommand]
    private void ToggleCompletionProblems()
    {
        ShowCompletionProblems = !ShowCompletionProblems;
    }

    [RelayCommand]
    private void ReWriteFailed()
    {
        if (_plan is null) return;
        // Regenerates with force, so the coverage check is skipped.
        GenerateAsync(force: true);
    }

    // ============================================================
    // 保存建议
    // ============================================================

    internal void LoadPlanForTesting(FillPlan plan)
    {
        // Installs a plan without running an analysis, then follows the same rebuild, coverage and
        // step-3 path as a successful analysis.
        _plan = plan;
        TargetName = plan.TargetFileName;
        FormatNote = plan.FormatNote ?? "";
        StructureNote = plan.StructureNote ?? "";
        RebuildItems();
        UpdateCoverage();
        StepTitle = UnresolvedCount > 0 ? $"填写结果（还差 {UnresolvedCount} 项）" : "填写结果";
        StepIndex = 3;
    }

    private async Task BuildSaveSuggestions()
    {
        if (AppServices.Service is not { } service || _plan is null) return;
        try
        {
            // Refills the three lists from the service. Current-state values with an observation
            // date show that date, and values that differ from the archive carry a note. The panel
            // is shown only when at least one list is non-empty.
            var suggestions = await service.BuildSaveSuggestionsAsync(_plan);

            LongLivedSaves.Clear();
            CurrentStateSaves.Clear();
            TaskOnlySaves.Clear();

            foreach (var s in suggestions)
            {
                var vm = new SaveSuggestionVM
                {
                    Source = s,
                    Label = s.Label,
                    ValueText = s.Kind == SaveValueKind.CurrentState && s.ObservedAt.HasValue
                        ? $"{s.Value}（截至 {s.ObservedAt:yyyy-MM-dd}）"
                        : s.Value,
                    KindText = s.Kind switch
                    {
                        SaveValueKind.LongLived => "长期资料",
                        SaveValueKind.CurrentState => "当前状态",
                        _ => "仅本次",
                    },
                    IsSelected = s.DefaultSelected,
                    ChangeNote = s.DiffersFromArchive
                        ? $"检测到与档案现有值不同（档案：{s.ArchiveValue}）。勾选保存将更新档案；不勾选则仅本次使用。"
                        : "",
                };
                // Every kind other than LongLived and CurrentState goes to the task-only list.
                switch (s.Kind)
                {
                    case SaveValueKind.LongLived:   LongLivedSaves.Add(vm); break;
                    case SaveValueKind.CurrentState: CurrentStateSaves.Add(vm); break;
                    default:                          TaskOnlySaves.Add(vm); break;
                }
            }
            ShowTempSave = (LongLivedSaves.Count + CurrentStateSaves.Count + TaskOnlySaves.Count) > 0;
        }
        catch (Exception)
        {
            // 保存建议为可选增强：失败不影响主流程。
        }
    }

    [RelayCommand]
    private async Task SaveSelectedToArchive()
    {
        if (AppServices.Service is not { } service || _plan is null) return;

        // Every suggestion is sent, selected or not; unticked ones are marked TaskOnlyUse. The
        // message reports the count the service returns, and the panel is hidden afterwards.
        var selected = new List<SaveSelection>();
        foreach (var src in new[] { LongLivedSaves, CurrentStateSaves, TaskOnlySaves })
            foreach (var vm in src)
                selected.Add(new SaveSelection
                {
                    Label = vm.Source.Label,
                    Value = vm.Source.Value,
                    Kind = vm.Source.Kind,
                    ArchiveKey = vm.Source.ArchiveKey,
                    TaskOnlyUse = !vm.IsSelected
                });

        var count = await service.SaveSelectedValuesAsync(_plan, selected);
        ShowTempSave = false;
        MessageBox.Show($"已保存 {count} 条到我的档案。", "保存成功", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    [RelayCommand]
    private void OpenOutput() => ShellHelper.OpenFile(OutputPath);

    [RelayCommand]
    private void OpenOutputFolder() => ShellHelper.OpenFolder(OutputPath, true);

    [RelayCommand]
    private void ToggleErrorDetails() => ShowErrorDetails = !ShowErrorDetails;

    [RelayCommand]
    private void Retry()
    {
        // Re-runs the full analysis for the current plan's target. Without a plan or path it does
        // nothing.
        var p = _plan?.TargetPath;
        if (string.IsNullOrEmpty(p)) return;
        ParseTargetAsync(p);
    }

    [RelayCommand]
    private void OpenTargetFolder()
    {
        var p = _plan?.TargetPath;
        // Does nothing unless the plan's target file still exists on disk.
        if (string.IsNullOrEmpty(p) || !File.Exists(p)) return;
        ShellHelper.OpenFolder(p, true);
    }

    [RelayCommand]
    private void Restart()
    {
        // 重新开始：断开本页处理的路线，让离开本页时主窗口不弹"分析仍在进行"的离开/切换确认（它由全局 FillActivityTracker 驱动）。
        if (_analysisCts != null)
        {
            // Any exception from Cancel is ignored, and the source is disposed in either case.
            try { _analysisCts.Cancel(); } catch { }
            _analysisCts.Dispose(); _analysisCts = null;
        }
        // Only a Running tracker is reset to Idle. Done and Failed are left as they are.
        if (Lanvetec.App.Services.FillActivityTracker.State == Lanvetec.App.Services.FillActivityState.Running)
            Lanvetec.App.Services.FillActivityTracker.Set(Lanvetec.App.Services.FillActivityState.Idle);
        _analysisTimer.Stop();
        IsAnalyzing = false;
        IsRetryingChunks = false;

        // The recorder is disposed here and recreated on the next voice press.
        _recorder?.Dispose();
        _recorder = null;
        IsRecording = false;
        VoiceButtonText = "🎤";

        _plan = null;
        Items.Clear();
        ChunkStatuses.Clear();
        LongLivedSaves.Clear();
        CurrentStateSaves.Clear();
        TaskOnlySaves.Clear();
        ErrorText = "";
        ErrorTechnical = "";
        ShowErrorDetails = false;
        FormatNote = "";
        SummaryText = "";
        OutputPath = "";
        ShowTempSave = false;
        TargetName = ""; TargetPath = "";
        StructureNote = ""; CoverageText = "";
        ChatText = ""; ChatHint = ""; VerificationText = ""; TaskIntent = "";
        // 进度页
        AnalysisDone = false; ProgressValue = 0;
        ProgressStageText = ""; ProgressDetailText = ""; ProgressElapsedText = "";
        ProgressHeartbeatText = ""; PartialFailureText = "";
        ShowRetryFailed = false; ShowChunkList = false;
        // 照片选择弹层
        IsPhotoPickerOpen = false;
        StepTitle = "智能填表";
        StepIndex = 0;
        // Stages go back to waiting, so the next analysis starts from a clean progress page.
        foreach (var s in Stages) s.State = "waiting";
    }
}

/// <summary>临时保存建议列表项。</summary>
public sealed partial class SaveSuggestionVM : ObservableObject
{
    /// <summary>
    /// Starts from the suggestion's default selection, and SaveSelectedToArchive reads it to set
    /// TaskOnlyUse. The text properties are set once in BuildSaveSuggestions and do not raise
    /// change notifications.
    /// </summary>
    [ObservableProperty] private bool _isSelected;
    public SaveSuggestion? Source { get; set; }
    public string Label { get; set; } = "";
    public string ValueText { get; set; } = "";
    public string KindText { get; set; } = "";
    public string ChangeNote { get; set; } = "";
}
