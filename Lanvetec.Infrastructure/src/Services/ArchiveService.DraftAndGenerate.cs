/*
 * Turns a fill plan into a generated form file, and drafts or polishes free-text fields with AI.
 * Drafting and polishing each create a provider for a fresh task id and send confirmed archive
 * facts with the request. They then charge through billing and report usage, both taken from
 * ai_usage rows for that task id. Generation records a FILL_FORM task and picks an output writer
 * from the plan's source kind. It then runs package or renderer verification, adds further checks
 * for scanned forms, and stores the outcome on the task row. User-entered values can afterwards be
 * saved back as identity fields or confirmed archive records.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Lanvetec.Core.AI;
using Lanvetec.Core.Configuration;
using Lanvetec.Core.Models;
using Lanvetec.Core.Services;
using Lanvetec.Infrastructure.AI;
using Lanvetec.Infrastructure.Data;
using Lanvetec.Infrastructure.Forms;
using Lanvetec.Infrastructure.Logging;

namespace Lanvetec.Infrastructure.Services;

/// <summary>档案库服务:导入标准化、事实整理/搜索/统计、填表计划与生成。</summary>
public sealed partial class ArchiveService : IArchiveService
{
    /// <summary>v0.5.0 A:从 snap path 提取 docx 结构化文本供 AI 理解(段落+表格行 TBL{t}R{r})。</summary>
    private static string BuildDocxStructureText(string snapPath, DocxFieldInventory inventory)
    {
        // 读快照段落文本,让 AI 看到 P{idx}
        using var doc = DocumentFormat.OpenXml.Packaging.WordprocessingDocument.Open(snapPath, false);
        // When the package has no main document body, a placeholder is returned instead of an
        // exception, so callers always get text to send.
        var body = doc.MainDocumentPart?.Document?.Body;
        if (body is null) return "(空文档)";
        var sb = new System.Text.StringBuilder();
        // Paragraph and table counters run independently. Only direct children of the body are
        // walked, so a table nested inside a cell shows up in that cell's text and gets no TBL
        // index of its own.
        int para = 0; int tbl = 0;
        foreach (var child in body.ChildElements)
        {
            if (child is DocumentFormat.OpenXml.Wordprocessing.Paragraph p)
            {
                var txt = p.InnerText.Trim();
                if (txt.Length > 0) sb.AppendLine($"P{para}: {txt}");
                // The paragraph index advances even for blank paragraphs, so P numbers keep their
                // position among body paragraphs. For example, an empty paragraph followed by one
                // reading Name yields only the line P1: Name.
                para++;
            }
            else if (child is DocumentFormat.OpenXml.Wordprocessing.Table t)
            {
                int r = 0;
                foreach (var row in t.Elements<DocumentFormat.OpenXml.Wordprocessing.TableRow>())
                {
                    var cells = row.Elements<DocumentFormat.OpenXml.Wordprocessing.TableCell>()
                        .Select(c => {
                            // Checkbox glyphs stored as symbol elements have no inner text, so
                            // their count labels a cell that would otherwise look empty. A blank
                            // cell holding two symbols becomes a bracketed marker with the count
                            // 2.
                            int sym = c.Descendants<DocumentFormat.OpenXml.Wordprocessing.SymbolChar>().Count();
                            var cellText = c.InnerText.Trim().Replace("\n", " ");
                            if (cellText.Length == 0 && sym > 0) return $"[{sym}个复选框]";
                            return cellText;
                        }).ToList();
                    // Each row becomes one line with its cells joined by pipes in document order.
                    // For example, the second row of the first table is written as TBL0R1.
                    sb.AppendLine($"TBL{tbl}R{r}: " + string.Join(" | ", cells));
                    r++;
                }
                tbl++;
            }
        }
        // 附加:已发现填写区域清单(让 AI 知道所有待理解区域,不得遗漏)
        sb.AppendLine("\n【已发现填写区域清单(每个区域必须理解并分类,不得遗漏)】");
        // Every inventory region is listed here even if its text already appeared above, so the
        // model sees each field id with its type hint, label, options and context.
        foreach (var r in inventory.Regions)
        {
            // Group-header options are left out of the option list. A region whose options are all
            // headers still gets the option suffix, with nothing after it.
            var opts = r.Options.Count > 0
                ? " 选项=" + string.Join("/", r.Options.Where(o => !o.IsGroupHeader).Select(o => o.Text))
                : "";
            var ctx = string.IsNullOrEmpty(r.ContextText) ? "" : " 上下文=" + r.ContextText.Replace("\n", " ");
            sb.AppendLine($"{r.FieldId} [{RegionTypeHint(r.RegionType)}] {r.RawLabelText}{opts}{ctx}");
        }
        var result = sb.ToString();
        return result.Length == 0 ? "(空文档)" : result;
    }

    /// <summary>v0.5.0 A:把区域类型转成 AI 能理解的提示文字。</summary>
    private static string RegionTypeHint(DocxRegionType t) => t switch
    {
        DocxRegionType.DocxTextCell => "文本字段",
        DocxRegionType.DocxMultilineTextBlock => "自由文本区(个人简介/申请理由类,必须 AI_DRAFT 或用户输入)",
        DocxRegionType.DocxCheckboxOption => "复选框选项",
        DocxRegionType.DocxNumberedOption => "编号选项",
        DocxRegionType.DocxPhotoSlot => "照片槽",
        DocxRegionType.DocxDateField => "日期字段",
        DocxRegionType.DocxRepeatableRow => "重复区域",
        DocxRegionType.DocxSignatureArea => "签名/手写区",
        DocxRegionType.DocxThirdPartyArea => "他人/组织填写区",
        _ => "未知填写区域",
    };

    /// <summary>从 ai_usage 取最近一条记录填入 FormAiCallInfo(request_log 留痕)。</summary>
    private void RecordFormAiCall(FillPlan plan, string operation, IAIProvider provider, long latencyMs)
    {
        // Takes the first of up to 50 usage rows whose operation matches. If none matches, the
        // provider's model name is used with zero tokens and cost, and the measured latency is
        // kept either way.
        var usage = _db.GetAiUsage(50).FirstOrDefault(u => u.Operation == operation);
        plan.AiCalls.Add(new FormAiCallInfo
        {
            Operation = operation,
            Model = usage?.Model ?? provider.Model,
            InputTokens = usage?.InputTokens ?? 0,
            OutputTokens = usage?.OutputTokens ?? 0,
            CostCny = usage?.EstimatedCostCny ?? 0,
            LatencyMs = latencyMs,
        });
    }

    public async Task<DraftResponse> DraftSubjectiveAsync(string fieldName, string? userNotes, CancellationToken ct, string? referenceKey = null, string? styleInstruction = null)
    {
        // A fresh task id links the provider call, its ai_usage rows and the charge, so each draft
        // is billed and reported on its own.
        string taskId = Guid.NewGuid().ToString("N");
        var provider = CreateProvider(taskId);
        // Only records in Confirmed status are summarised as facts for the model.
        var facts = BuildFactSummaries(_db.GetRecords(RecordStatus.Confirmed));
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var resp = await provider.DraftAsync(new DraftRequest { FieldName = fieldName, UserNotes = userNotes, Facts = facts, Operation = "form_draft", StyleInstruction = styleInstruction }, ct);
        sw.Stop();
        RecordMockUsage(provider, "form_draft", sw.ElapsedMilliseconds);
        // Validation runs before charging, so a rejected draft throws and is never billed.
        var check = AiResponseValidator.ValidateDraft(resp);
        if (!check.IsValid)
        {
            throw new AiException("AI 草稿生成失败,请重试或手动输入。", "AI_ERROR");
        }
        // v0.3.3 单点扣费:feature_code=form_draft
        ChargeAiAction(provider, "form_draft", referenceKey ?? ("form_draft:" + taskId), "AI 起草「" + fieldName + "」", taskId);
        return resp;
    }

    public async Task<PolishResponse> PolishSubjectiveAsync(string fieldName, string userText, CancellationToken ct, int? maxLengthHint = null, string? referenceKey = null, string? styleInstruction = null)
    {
        // Blank input is rejected before any provider is created, so it makes no AI call and no
        // charge.
        if (string.IsNullOrWhiteSpace(userText))
        {
            throw new AiException("先输入内容才能润色。", "AI_ERROR");
        }
        string taskId = Guid.NewGuid().ToString("N");
        var provider = CreateProvider(taskId);
        var facts = BuildFactSummaries(_db.GetRecords(RecordStatus.Confirmed));
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var resp = await provider.PolishAsync(new PolishRequest { FieldName = fieldName, UserText = userText, Facts = facts, MaxLengthHint = maxLengthHint, StyleInstruction = styleInstruction }, ct);
        sw.Stop();
        RecordMockUsage(provider, "form_polish", sw.ElapsedMilliseconds);
        // Unlike drafting, polishing only checks that some non-blank text came back.
        if (string.IsNullOrWhiteSpace(resp.Text))
        {
            throw new AiException("AI 润色失败,请重试。", "AI_ERROR");
        }
        // v0.3.3 单点扣费(form_polish;mock 提供方不计费)。referenceKey=表格扣费幂等键
        ChargeAiAction(provider, "form_polish", referenceKey ?? ("form_polish:" + taskId), "AI 润色「" + fieldName + "」", taskId);
        return resp;
    }

    /// <summary>填表 AI 润色/起草产生费用时统一扣费(费用取本任务成功的 ai_usage 记录,缺省 0.01)。
    /// mock 提供方不计费;扣费异常吞掉(不阻断填表流程)。
    /// </summary>
    private void ChargeAiAction(IAIProvider provider, string featureCode, string referenceId, string reason, string taskId)
    {
        try
        {
            // A provider named mock returns before any lookup, so it is neither charged nor
            // reported.
            if (provider.Name == "mock") return; // 非真实 AI 不计费
            // The charge uses the first successful usage row for this task id among up to 100
            // rows. With no such row it falls back to 0.01.
            double cost = _db.GetAiUsage(100).FirstOrDefault(u => u.TaskId == taskId && u.Success)?.EstimatedCostCny ?? 0.01;
            _billing.Charge(_billing.DefaultSubject, featureCode, referenceId, reason, cost, taskId: taskId);
            // v0.3.7 上游自报(best-effort;taskId 是 ai_usage.task_id;失败吞掉不影响填表)
            ReportStudioUsage(featureCode, referenceId, provider, taskId, true);
        }
        catch (Exception ex)
        {
            // Any failure in charging is only logged, so a draft or polish that already succeeded
            // is still returned to its caller.
            _log.Warn($"积分扣费失败(不阻断业务)feature={featureCode} error={ex.Message}");
        }
    }

    /// <summary>v0.3.7 上游用量自报:基于 ai_usage 调用日志(本任务最新一条)取 provider/model/token/耗时/费用。
    /// 立即触发 + best-effort(异常吞掉,不阻断业务)。</summary>
    private void ReportStudioUsage(string featureCode, string referenceId, IAIProvider provider, string taskId, bool success)
    {
        try
        {
            // Returns silently when no reporter is assigned.
            if (StudioUsageReporter is null) return; // CompositeRoot 未装配(测试等)
            // Picks the row with the highest UsageId for this task among up to 200 rows, so the
            // latest call supplies provider, model, tokens, latency and cost. Missing values fall
            // back to the provider's name and model or stay null.
            var usage = _db.GetAiUsage(200).Where(u => u.TaskId == taskId).OrderByDescending(u => u.UsageId).FirstOrDefault();
            string uid = StudioUserIdProvider?.Invoke() ?? "";
            // The returned task is discarded rather than awaited, so the caller continues without
            // waiting for the report. The empty catch covers only exceptions thrown before this
            // call returns.
            _ = StudioUsageReporter.ReportAsync(new Studio.StudioUsagePayload
            {
                StudioUserId = uid, FeatureCode = featureCode, ReferenceId = referenceId,
                Provider = usage?.Provider ?? provider.Name, Model = usage?.Model ?? provider.Model,
                InputTokens = usage?.InputTokens, OutputTokens = usage?.OutputTokens,
                DurationMs = usage?.LatencyMs, EstimatedCogsYuan = usage?.EstimatedCostCny,
                Success = success, CreatedAt = DateTime.UtcNow,
            });
        }
        catch { }
    }

    /// <summary>按目标区域宽高为每个有值的填写项估算字号提示。</summary>
    private static void ApplyFitTextHints(Core.Models.FillPlan plan)
    {
        // Hints are written into the plan's items in place, so the filler called afterwards reads
        // them from the same objects.
        foreach (var item in plan.Items)
        {
            var t = item.EffectiveValue ?? "";
            // Items with blank values or without a positive target width keep whatever font size
            // hint they already had.
            if (string.IsNullOrWhiteSpace(t) || item.TargetWidthTwips <= 0) continue;
            // 多行区(履历/个人陈述):10.5~9pt 按宽高估算;否则单行口径 10.5~8.5pt
            item.FontSizeHint = item.RegionType == Core.Models.DocxRegionType.DocxMultilineTextBlock
                ? ScannedFormAdapter.FitFontSizeMultiLine(t, item.TargetWidthTwips, item.TargetHeightTwips, 10.5, 9.0)
                : ScannedFormAdapter.FitFontSizePt(t, item.TargetWidthTwips, 10.5, 8.5);
        }
    }

    public async Task<FillResult> GenerateAsync(FillPlan plan, CancellationToken ct)
    {
        // Cancellation is checked only here. Once the task row exists, filling and the
        // verification passes run without the token.
        ct.ThrowIfCancellationRequested();
        string taskId = Guid.NewGuid().ToString("N");
        // The task row starts as RUNNING, and every return path below sets it to SUCCEEDED or
        // FAILED.
        _db.InsertTask(new TaskRecord { TaskId = taskId, TaskType = "FILL_FORM", Title = "填写表格:" + plan.TargetFileName, Status = "RUNNING" });
        try
        {
            // v0.5.0 A:用户在 UI 主动改过的值生效优先
            foreach (var item in plan.Items)
                if (item.UserValue != null) item.Value = item.UserValue;

            // v0.4.1 输出不覆盖:同名旧文件已存在时换新文件名
            string ext = Path.GetExtension(plan.OutputPath);
            // An existing output file is never overwritten. A new path is built from the target
            // path with the same extension and stored on the plan, so later steps and the result
            // use it.
            if (File.Exists(plan.OutputPath))
                plan.OutputPath = OutputPathHelper.Build(plan.TargetPath, ext);

            string output;
            IFormFiller? usedFiller = null;
            // Overlay tables, text forms and StrictExcelDraft plans have dedicated generators that
            // use no filler. Every other kind goes to the first registered filler that accepts the
            // lowercased output extension.
            switch (plan.SourceKind)
            {
                case FormSourceKind.DocxOverlayFixedFormTable:
                    output = OverlayDocxFiller.Generate(plan, plan.OutputPath);  // v0.4.3 在原表格单元格内覆盖
                    break;
                case FormSourceKind.TextForm:
                case FormSourceKind.StrictExcelDraft:
                    output = TextFormDocxGenerator.Generate(plan, plan.OutputPath);  // v0.3.2 文本→docx(B-FILE-048/051)
                    break;
                default:
                    // The target file is used as the template when the plan names no separate
                    // template.
                    string templatePath = plan.SourceTemplatePath ?? plan.TargetPath;
                    string ext2 = Path.GetExtension(plan.OutputPath).ToLowerInvariant();
                    var filler = _fillers.FirstOrDefault(f => f.CanFill(ext2));
                    if (filler is null)
                    {
                        // An unsupported extension ends as a failed task with a user-facing
                        // message, not an exception.
                        _db.UpdateTaskStatus(taskId, "FAILED", "当前版本暂不能可靠填写该文件格式。", null);
                        return new FillResult { Success = false, Error = "当前版本暂不能可靠填写该文件格式。", TaskId = taskId };
                    }
                    usedFiller = filler;
                    // 扫描/拍照版表格:在磁盘快照上先标准化版面并估算字号再填写,快照用后删除
                    if (plan.DocumentOrigin == DocumentOrigin.ScannedOrPhotographed)
                    {
                        // Scanned forms are normalised on a disk copy so the template stays
                        // unchanged. The copy is deleted in finally whether filling succeeds or
                        // throws.
                        string snapDoc = FileSnapshot.CreateSnapshotFile(templatePath, ".docx");
                        try { ScannedLayoutNormalizer.Apply(snapDoc); ApplyFitTextHints(plan); output = FillWithUniquePathOnLock(filler, snapDoc, plan, taskId); }
                        finally { FileSnapshot.DeleteSnapshot(snapDoc); }
                    }
                    else
                        output = FillWithUniquePathOnLock(filler, templatePath, plan, taskId);
                    break;
            }

            // 写入验证:覆盖式表格走渲染层(后台线程),其余验包级写入;验证异常不阻断交付
            WriteVerificationReport verification;
            try
            {
                // Overlay output is checked through the renderer on a background thread. Other
                // outputs are checked at package level on the current path.
                if (plan.SourceKind == FormSourceKind.DocxOverlayFixedFormTable)
                    verification = await System.Threading.Tasks.Task.Run(() => BuildVisualWriteReport(plan, output), CancellationToken.None);
                else
                    verification = WriteVerifier.Verify(plan, output);
            }
            catch (Exception ex)
            {
                _log.Warn("写入验证失败: " + ex.Message);
                // A verification error still lets the file be delivered. The substitute report
                // counts one mismatch, so it never shows zero mismatches.
                verification = new WriteVerificationReport { Planned = plan.Items.Count, Mismatched = 1 };
                verification.MismatchDetails.Add("验证异常:" + ex.Message);
            }

            SemanticVerificationReport? semantic = null;
            // Semantic verification runs only for scanned or photographed documents. On error, an
            // empty report holding the exception message is kept.
            if (plan.DocumentOrigin == DocumentOrigin.ScannedOrPhotographed)
            {
                try
                {
                    semantic = await System.Threading.Tasks.Task.Run(() => SemanticWriteVerifier.Verify(plan, output), CancellationToken.None);
                }
                catch (Exception ex)
                {
                    _log.Warn("语义写入验证失败: " + ex.Message);
                    semantic = new SemanticVerificationReport();
                    semantic.ContaminationDetails.Add("验证异常:" + ex.Message);
                }
            }

            TextOverflowVerificationReport? textFit = null;
            // Text-fit figures come only from fillers that report per-region fit, so the dedicated
            // generators leave this null. For example, five entries with two shrunk and none still
            // overflowing give TotalWritten 5, Shrunk 2 and OverflowAfter 0.
            if (usedFiller is ITextFitReportingFiller fitFiller)
            {
                textFit = new TextOverflowVerificationReport
                {
                    TotalWritten = fitFiller.LastFitReport.Count,
                    Shrunk = fitFiller.LastFitReport.Count(e => e.OverflowBefore),
                    OverflowAfter = fitFiller.LastFitReport.Count(e => e.OverflowAfter),
                    MetricsEngine = PostWriteTextFit.ActiveMetrics.GetType().Name,
                };
                foreach (var entry in fitFiller.LastFitReport)
                {
                    textFit.Entries.Add(new TextOverflowEntry
                    {
                        SemanticPath = entry.SemanticPath, TargetRegion = entry.TargetRegion,
                        OriginalFontPt = entry.OriginalFontPt, FinalFontPt = entry.FinalFontPt, LineCount = entry.LineCount,
                        OverflowBefore = entry.OverflowBefore, OverflowAfter = entry.OverflowAfter,
                    });
                }
            }

            HumanReadabilityReport? readability = null;
            // The readability check needs both a scanned origin and a fit-reporting filler. A
            // failing report adds a warning to the plan, while a thrown error is only logged and
            // leaves the report null.
            if (plan.DocumentOrigin == DocumentOrigin.ScannedOrPhotographed && usedFiller is ITextFitReportingFiller readFiller)
            {
                try
                {
                    readability = HumanReadabilityVerifier.Verify(readFiller.LastFitReport, plan.Items, readFiller.LastMergedRegions, output);
                    if (!readability.Pass)
                        plan.Warnings.Add("生成结果存在影响可读性的问题，请查看可读性报告。");
                }
                catch (Exception ex)
                {
                    _log.Warn("可读性验证失败: " + ex.Message);
                }
            }

            // The stored task result holds the output path and the package counts, but not the
            // semantic, fit or readability reports.
            _db.UpdateTaskStatus(taskId, "SUCCEEDED", null,
                JsonSerializer.Serialize(new { output, pkg = new { planned = verification.Planned, written = verification.Written, mismatched = verification.Mismatched, skipped = verification.SkippedByDesign } }, JsonOpts));
            return new FillResult { Success = true, OutputPath = output, TaskId = taskId, Verification = verification, SemanticVerification = semantic, TextFit = textFit, HumanReadability = readability };
        }
        catch (FileLockedException ex)
        {
            _db.UpdateTaskStatus(taskId, "FAILED", ex.Message, null);
            // A locked output gets its own message with CanRetryNewCopy set. The inner IO message
            // is kept as technical detail.
            return new FillResult { Success = false, Error = "这个文件当前正在 WPS/Word 中打开，请关闭后重试，或生成一个新副本。", ErrorTechnical = ex.InnerException?.Message, TaskId = taskId, CanRetryNewCopy = true };
        }
        catch (Exception ex)
        {
            _db.UpdateTaskStatus(taskId, "FAILED", ex.Message, null);
            // Any other failure becomes a failed result instead of propagating, with the full
            // exception text as technical detail.
            return new FillResult { Success = false, Error = "生成失败:" + FriendlyException(ex), ErrorTechnical = ex.ToString(), TaskId = taskId };
        }
    }

    private string FillWithUniquePathOnLock(Core.Services.IFormFiller filler, string templatePath, FillPlan plan, string taskId)
    {
        // 核心引擎填表 + 输出文件被 WPS/Excel 锁定(SharingViolation)时换新文件名自动重试 1 次(v0.4.1 0050/0052 实证)
        int attempts = 0;
        // Exactly one retry is allowed. The first IOException switches the plan to a fresh output
        // path and sets attempts to 1. A second IOException fails the when filter and is wrapped
        // as FileLockedException naming the path last tried.
        while (true)
        {
            try
            {
                return filler.Fill(templatePath, plan.OutputPath, plan.Items);
            }
            catch (System.IO.IOException) when (attempts < 1)
            {
                plan.OutputPath = OutputPathHelper.Build(plan.TargetPath, Path.GetExtension(plan.OutputPath));
                attempts++;
                continue;
            }
            catch (System.IO.IOException ioEx)
            {
                throw new FileLockedException(plan.OutputPath, ioEx);
            }
        }
    }

    /// <summary>渲染层写入验证:渲染器不可用时写入/可见/位置计 0,并提示人工确认。</summary>
    private static WriteVerificationReport BuildVisualWriteReport(FillPlan plan, string output)
    {
        // When no renderer is available, the written, visible and position-match counts are
        // zeroed, so only the planned, package and skipped figures come from the verifier.
        var visual = VisualRenderVerifier.Verify(plan, output);
        var report = new WriteVerificationReport
        {
            VerificationLayer = "renderer",
            Planned = visual.Planned,
            Written = visual.RendererAvailable ? visual.RenderVisible : 0,
            SkippedByDesign = visual.SkippedByDesign,
            Mismatched = visual.Mismatched,
            PackagePresent = visual.PackagePresent,
            RenderVisible = visual.RendererAvailable ? visual.RenderVisible : 0,
            PositionMatch = visual.RendererAvailable ? visual.PositionMatch : 0,
            RendererAvailable = visual.RendererAvailable,
        };
        if (!visual.RendererAvailable)
        {
            // Without a renderer, the report asks for manual checking and adds the renderer's note
            // when there is one. The verifier's own details are appended in every case.
            report.MismatchDetails.Add("本机没有可用的 WPS/Word，无法自动验证渲染效果；请打开生成文件人工确认。");
            if (visual.RendererNote != null) report.MismatchDetails.Add(visual.RendererNote);
        }
        foreach (var detail in visual.Details)
            report.MismatchDetails.Add(detail);
        return report;
    }

    private static string FriendlyFileLockMessage(string path) =>
        $"这个表格当前正在被 Excel、WPS 或其他程序使用({Path.GetFileName(path)})。\n请先关闭该文件后再重试。";

    /// <summary>
    /// A FileLockedException is matched first. Other IO errors, access denials and anything else
    /// each get their own text, the last using the raw exception message.
    /// </summary>
    private static string FriendlyException(Exception ex) => ex switch
    {
        FileLockedException => "文件被其他程序占用,请先关闭后再试",
        IOException => "文件被其他程序占用或无法写入,请关闭正在打开该文件的程序后重试",
        UnauthorizedAccessException => "没有权限读写该文件",
        _ => ex.Message,
    };

    public int SaveTempFactsAsync(IEnumerable<FillItem> items)
    {
        // Only items actually written to identity or records are counted, so skipped items do not
        // raise the return value.
        int staged = 0;
        foreach (var item in items)
        {
            // Items without a user-entered value are skipped, even if their Value was filled from
            // facts.
            if (string.IsNullOrWhiteSpace(item.UserValue))
            {
                continue;
            }
            // 仅用户输入/AI 起草的补充才转为事实记录(复选框、照片槽除外)
            if ((item.Source == FillSource.UserInput || item.Source == FillSource.AiDraft)
                && item.FieldType != FieldType.VisibleCheckbox && item.FieldType != FieldType.PhotoSlot
                && AppConfig.TryMapLabel(item.Label) is var staging && staging.HasValue)
            {
                // Only user-input or AI-draft items that are not checkboxes or photo slots, and
                // whose label maps to a category and key, reach this point.
                var (cat, key) = staging.Value;
                // Identity keys are upserted as confirmed with confidence 1.0. Other keys go into
                // an archive record whose type comes from the category.
                if (AppConfig.IdentityKeys.Contains(key))
                {
                    _db.UpsertIdentity(key, item.UserValue!, "confirmed", 1.0);
                    staged++;
                }
                else
                {
                    // Categories map onto record types; for example, award goes to ReportCard and
                    // publication to Research. An unknown category becomes Other.
                    var rt = cat switch { "education" => RecordType.Education, "award" => RecordType.ReportCard, "student_work" => RecordType.Work, "certificate" => RecordType.Certificate, "internship" => RecordType.Internship, "project" => RecordType.Project, "research" => RecordType.Research, "publication" => RecordType.Research, "practice" => RecordType.SocialPractice, "volunteer" => RecordType.Volunteer, "basic_info" => RecordType.Identity, _ => RecordType.Other };
                    // The first confirmed record of that type is reused, and only this one key is
                    // overwritten. A new record is created only when none exists.
                    var existing = _db.GetRecords(RecordStatus.Confirmed, rt).FirstOrDefault();
                    if (existing != null) { var d = existing.Attributes(); d[key] = item.UserValue!; _db.UpdateRecordAttributes(existing.RecordId, d); }
                    else
                    {
                        // A ReportCard record uses the value alone as its title, while other types
                        // prefix their type label. The signature is built from the type, the value
                        // and the single key.
                        var rec = new ArchiveRecord { RecordType = rt, Title = rt == RecordType.ReportCard ? item.UserValue! : RecordLabels.RecordTypeLabel(rt) + ":" + item.UserValue!, Status = RecordStatus.Confirmed, Confidence = 1.0, SubjectIsUser = true, Signature = RecordEngine.ComputeSignature(rt, item.UserValue!, new Dictionary<string, string> { [key] = item.UserValue! }), CreatedAt = System.DateTime.Now, UpdatedAt = System.DateTime.Now };
                        rec.SetAttributes(new Dictionary<string, string> { [key] = item.UserValue! });
                        _db.InsertRecord(rec);
                    }
                    staged++;
                }
            }
        }
        return staged;
    }
}
