/*
 * Turns page images of a form into a fill plan in three stages: per-page visual parsing into
 * regions, semantic understanding of those regions in batches of 60, and local matching against
 * archive records for whatever is still unclassified. The parsed VisualFormModel is cached as JSON
 * in the source's cache directory and reused on later runs, so parsing is skipped when a cache
 * file loads. Each stage marks regions through their Understood and Classified flags, and each
 * later stage only touches regions the earlier ones left open. Progress goes out as FillProgress
 * stages 3, 4, 5 and 7, and AI call records collected on the plan feed the final cost and latency
 * totals.
 */
using Lanvetec.Core.AI;
using Lanvetec.Core.Configuration;
using Lanvetec.Core.Models;
using Lanvetec.Core.Services;
using Lanvetec.Infrastructure.AI;
using Lanvetec.Infrastructure.Data;
using Lanvetec.Infrastructure.Forms;
using Lanvetec.Infrastructure.Logging;
using System.Diagnostics;
using System.Text.Json;

namespace Lanvetec.Infrastructure.Services;

public sealed partial class ArchiveService : IArchiveService
{
    // ---- 视觉模式：截图填表(与结构模式互斥) ----

    /// <summary>
    /// 视觉模式分析:N 张页图 → 视觉解析(抽填写区域 + 候选项 + 区块) → 视觉语义理解(分块,每块 ≤60 区域)
    /// → 本地匹配档案生成视觉填单计划。
    /// </summary>
    private async Task BuildVisualPlanAsync(FillPlan plan, NormalizedFormSource norm, CancellationToken ct,
        IProgress<FillProgress>? progress = null)
    {
        // With no page images there is nothing to parse, so the plan carries only an error and
        // every later stage is skipped.
        if (norm.PageImages.Count == 0) { plan.Error = "没有可识别的页面图像。"; return; }

        // A fresh run id per analysis is handed to the provider factory.
        string runId = Guid.NewGuid().ToString("N");
        var provider = CreateProvider(runId);
        // Real and mock providers diverge throughout: the mock path sends no image, has no timeout
        // or retry, and skips the semantic understanding stage entirely.
        bool isReal = provider is not MockAIProvider;
        // The cache file sits in the normalized source's cache directory, so it is tied to that
        // source rather than to the run.
        string cachePath = Path.Combine(norm.CacheDir, "VisualFormModel.json");

        VisualFormModel? model = null;
        // 视觉解析缓存:同一原件不重复消耗页面解析。
        if (File.Exists(cachePath))
        {
            try
            {
                // Any read or deserialization error leaves the model null, which sends control
                // into the full parse below.
                model = JsonSerializer.Deserialize<VisualFormModel>(File.ReadAllText(cachePath), JsonOpts);
            }
            catch
            {
                // 缓存损坏(非预期)→ 静默回退重新解析视觉表单。
                model = null;
            }
        }
        // Only a freshly parsed model updates the chunk counters and page-failure warnings; a
        // model loaded from cache leaves them as they were.
        if (model is null)
        {
            model = new VisualFormModel();
            plan.Analysis.AiParticipated = isReal;
            // Here a chunk is one page; the understanding stage may raise this total later.
            plan.Analysis.ChunkTotal = norm.PageImages.Count;
            int succeeded = 0, failed = 0;
            for (int pi = 0; pi < norm.PageImages.Count; pi++)
            {
                // Cancellation is checked once per page before anything is read, so a cancelled
                // run stops between pages.
                ct.ThrowIfCancellationRequested();
                progress?.Report(new FillProgress
                {
                    Stage = 3,
                    Message = $"正在识别页面 {pi + 1} / {norm.PageImages.Count}...",
                    ChunkIndex = pi + 1,
                    ChunkTotal = norm.PageImages.Count,
                    ChunkState = "running"
                });
                // The page slot is created before the try, so a page that fails still exists in
                // the model, just without regions.
                var page = model.EnsurePage(pi);
                try
                {
                    byte[] imgBytes;
                    // Decoding from an in-memory copy instead of the path keeps the image file
                    // from being held open by the bitmap while the page is processed.
                    imgBytes = File.ReadAllBytes(norm.PageImages[pi]);
                    page.BackgroundImagePath = norm.PageImages[pi];
                    using var bmp = new System.Drawing.Bitmap(new MemoryStream(imgBytes));
                    // Bitmap dimensions are the defaults; ApplyVisualParsePage replaces them only
                    // if the response reports positive sizes.
                    page.WidthPx = bmp.Width;
                    page.HeightPx = bmp.Height;

                    // The mock branch reports its own done progress and then continues, skipping
                    // the shared per-page report further down.
                    if (!isReal)
                    {
                        var mockResp = await provider.VisualDocumentParsingAsync(new VisualDocumentParseRequest
                        {
                            FileName = plan.TargetFileName,
                            ImageBase64 = "",
                            PageHint = $"第 {pi + 1} 页 / 共 {norm.PageImages.Count} 页",
                            PageIndex = pi,
                            ImageWidth = bmp.Width,
                            ImageHeight = bmp.Height,
                            TaskIntent = plan.TaskIntent
                        }, ct);
                        // Title and sections are merged the same way as in the real path: the
                        // first non-blank title wins and sections are added once each.
                        ApplyVisualParsePage(page, mockResp);
                        if (!string.IsNullOrWhiteSpace(mockResp.Title) && string.IsNullOrWhiteSpace(model.Title))
                            model.Title = mockResp.Title.Trim();
                        foreach (var s in mockResp.Sections)
                            if (!string.IsNullOrWhiteSpace(s) && !model.Sections.Contains(s)) model.Sections.Add(s.Trim());
                        succeeded++;
                        progress?.Report(new FillProgress
                        {
                            Stage = 3,
                            ChunkIndex = pi + 1,
                            ChunkTotal = norm.PageImages.Count,
                            ChunkState = "done",
                            SucceededChunks = succeeded
                        });
                        // Mock pages never count as failed unless an exception escapes to the
                        // outer catch.
                        continue;
                    }

                    // 页图先编码为 JPEG 上传。不改原图，
                    // 保证写回坐标在原始像素空间仍然正确。
                    var (upBase64, _) = EncodeJpegForVision(bmp);

                    // lastEx keeps the error of the most recent attempt so the warning and
                    // progress message can show why the page failed.
                    Exception? lastEx = null;
                    VisualDocumentParseResponse? parseResp = null;
                    // Two attempts per page; any failure, timeout included, gets exactly one
                    // retry.
                    for (int attempt = 0; attempt <= 1; attempt++)
                    {
                        ct.ThrowIfCancellationRequested();
                        var sw = Stopwatch.StartNew();
                        try
                        {
                            // The linked source adds a 180-second per-attempt limit on top of the
                            // caller's token, so either one can end the call.
                            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                            cts.CancelAfter(TimeSpan.FromSeconds(180));
                            parseResp = await provider.VisualDocumentParsingAsync(new VisualDocumentParseRequest
                            {
                                FileName = plan.TargetFileName,
                                ImageBase64 = upBase64,
                                MimeType = "image/jpeg",
                                PageHint = $"第 {pi + 1} 页 / 共 {norm.PageImages.Count} 页",
                                PageIndex = pi,
                                ImageWidth = bmp.Width,
                                ImageHeight = bmp.Height,
                                TaskIntent = plan.TaskIntent
                            }, cts.Token);
                            // Usage and cost are recorded only for a call that returned, so failed
                            // attempts add nothing to the plan's AI call list.
                            sw.Stop();
                            RecordMockUsage(provider, "visual_document_parsing", sw.ElapsedMilliseconds);
                            RecordFormAiCall(plan, "visual_document_parsing", provider, sw.ElapsedMilliseconds);
                            // Clearing lastEx makes a successful retry wipe the error from the
                            // first attempt.
                            lastEx = null;
                            break;
                        }
                        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                        {
                            // The exception filter only matches when the caller has not cancelled,
                            // so this is the 180-second timeout; it is turned into a
                            // TimeoutException and handled like any other failure, while a real
                            // cancellation propagates.
                            lastEx = new TimeoutException($"超过 {180} 秒未返回");
                        }
                        catch (Exception ex) { lastEx = ex; }
                    }
                    // A null response means both attempts failed; the page keeps its size but no
                    // regions.
                    if (parseResp is not null)
                    {
                        // Title and sections go into the model before the page is counted as a
                        // success.
                        ApplyVisualParsePage(page, parseResp);
                        if (!string.IsNullOrWhiteSpace(parseResp.Title) && string.IsNullOrWhiteSpace(model.Title))
                            model.Title = parseResp.Title.Trim();
                        foreach (var s in parseResp.Sections)
                            if (!string.IsNullOrWhiteSpace(s) && !model.Sections.Contains(s)) model.Sections.Add(s.Trim());
                        succeeded++;
                    }
                    else
                    {
                        // A failed page is logged as a warning and then reported below with the
                        // failure message.
                        failed++;
                        _log.Warn($"视觉解析页失败 page={pi + 1} error={lastEx?.Message}");
                    }
                    // 每页都上报 done/failed 状态,方便界面显示逐页进度。
                    progress?.Report(new FillProgress
                    {
                        Stage = 3,
                        ChunkIndex = pi + 1,
                        ChunkTotal = norm.PageImages.Count,
                        ChunkState = parseResp is not null ? "done" : "failed",
                        ChunkElapsedMs = 0,
                        SucceededChunks = succeeded,
                        FailedChunks = failed,
                        Message = parseResp is null ? $"第 {pi + 1} 页识别失败:{lastEx?.Message}" : null
                    });
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    // Errors outside the retry loop, such as an unreadable or undecodable image,
                    // count the page as failed, but no failed progress event is sent for it.
                    failed++;
                    _log.Error($"视觉解析页异常 page={pi + 1} error={ex.Message}");
                }
            }
            // These counters describe the parse stage; the understanding stage may overwrite
            // FailedChunks later.
            plan.Analysis.SucceededChunks = succeeded;
            plan.Analysis.FailedChunks = failed;
            // With 2 of 5 pages failed the warning reads 2/5 and the analysis goes on with the 3
            // parsed pages.
            if (failed > 0) plan.Warnings.Add($"有 {failed}/{norm.PageImages.Count} 页识别失败(可重试或人工核对)。");
            // With the mock provider an all-failed run still goes on; its model is not cached.
            if (succeeded == 0 && isReal)
            {
                // With a real provider and zero parsed pages the plan stops here with an error and
                // no items, and nothing is cached.
                plan.Error = "AI 未能识别出表格版式。你可以换一张更清晰的照片/扫描件重试。";
                return;
            }
            // 仅在所有页都识别成功时写入视觉解析缓存（失败页下次重新解析）；写入失败不影响分析。
            if (failed == 0)
                try { File.WriteAllText(cachePath, JsonSerializer.Serialize(model, JsonOpts)); } catch { /* 忽略 */ }
        }

        // From here on the model comes either from the cache or from the parse above, and both are
        // handled the same way.
        plan.Visual = model;
        // An existing format note is left in place; only an empty one gets the region and page
        // counts.
        if (string.IsNullOrEmpty(plan.FormatNote))
            plan.FormatNote = $"已识别 {model.TotalRegions} 个填写区域({model.Pages.Count} 页)。";

        // The manifest is built from the model's sections and passed with each understanding
        // request.
        plan.Manifest = BuildVisualManifest(model, plan.TargetFileName);
        progress?.Report(new FillProgress
        {
            Stage = 3, Message = $"已识别 {model.TotalRegions} 个填写区域", DetectedRegions = model.TotalRegions
        });

        var allVisualRegions = model.AllRegions;
        // Regions already marked Understood are left out, so this stage only sends what earlier
        // work has not resolved.
        var pendingRegions = allVisualRegions.Where(r => !r.Understood).ToList();
        // The mock provider skips semantic understanding, so all of its regions go straight to
        // local matching.
        if (pendingRegions.Count > 0 && isReal)
        {
            // 视觉语义理解
            plan.Analysis.ChunkTotal = Math.Max(plan.Analysis.ChunkTotal, (pendingRegions.Count + 59) / 60);
            int succeeded = 0, failed = 0;
            for (int from = 0; from < pendingRegions.Count; from += 60)
            {
                ct.ThrowIfCancellationRequested();
                // Slices are taken from a fixed snapshot, so regions marked Understood while
                // batches run do not shift the offsets.
                var slice = pendingRegions.Skip(from).Take(60).ToList();
                var structureText = BuildVisualStructureText(slice, model);
                // The ".visual" marker and the structure text replace document content, and the
                // manifest adds section context.
                var request = BuildFormUnderstandingRequest(plan, ".visual", null, structureText, null, plan.Manifest);
                Exception? lastEx = null;
                FormUnderstandingResponse? resp = null;
                // Two attempts per batch: only a timeout gets a retry, and any other exception
                // ends the loop after the first attempt.
                for (int attempt = 0; attempt <= 1; attempt++)
                {
                    ct.ThrowIfCancellationRequested();
                    var sw = Stopwatch.StartNew();
                    try
                    {
                        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                        // Understanding gets a 300-second per-attempt limit, longer than the 180
                        // seconds allowed for parsing a page.
                        cts.CancelAfter(TimeSpan.FromSeconds(300));
                        resp = await provider.FormUnderstandingAsync(request, cts.Token);
                        sw.Stop();
                        RecordMockUsage(provider, "form_understanding", sw.ElapsedMilliseconds);
                        RecordFormAiCall(plan, "form_understanding", provider, sw.ElapsedMilliseconds);
                        lastEx = null;
                        break;
                    }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested) { lastEx = new TimeoutException($"超过 {300} 秒未返回"); }
                    catch (Exception ex) { lastEx = ex; break; }
                }
                // A response that arrives but fails validation is counted as a failed batch, and
                // its regions stay open for local matching.
                if (resp is not null && AiResponseValidator.ValidateFormUnderstanding(resp).IsValid)
                {
                    ApplyVisualUnderstanding(plan, slice, resp);
                    succeeded++;
                }
                else
                {
                    // The logged error is the last exception, which is empty when the response
                    // arrived but failed validation.
                    failed++;
                    _log.Warn("视觉语义理解块失败 error=" + lastEx?.Message);
                }
                // ChunkIndex counts batches processed so far, so it runs 1..N no matter which
                // batches succeeded.
                progress?.Report(new FillProgress
                {
                    Stage = 4, ChunkIndex = succeeded + failed, ChunkTotal = plan.Analysis.ChunkTotal,
                    ChunkState = resp is not null ? "done" : "failed", SucceededChunks = succeeded, FailedChunks = failed
                });
            }
            // This overwrites the parse-stage failure count, which the local matching call below
            // reads.
            plan.Analysis.FailedChunks = failed;
            if (failed > 0) plan.Warnings.Add($"{failed} 组字段语义未理解成功(已保留结构识别,请人工确认)。");
        }

        // 档案匹配:尚未分类的区域走本地匹配。
        progress?.Report(new FillProgress { Stage = 5, Message = "正在匹配个人档案...", DetectedRegions = model.TotalRegions });
        // Confirmed records and all records are summarized separately, so local matching can tell
        // confirmed data from draft data.
        var archiveFacts = BuildFactSummaries(_db.GetRecords(RecordStatus.Confirmed));
        var draftFacts = BuildFactSummaries(_db.GetRecords());
        // ToList snapshots the unclassified regions before the loop sets Classified on each one.
        foreach (var region in model.AllRegions.Where(r => !r.Classified).ToList())
        {
            // The last argument is true only with a real provider and a recorded failure count
            // above zero, which tells local matching that AI understanding was incomplete.
            var fillItem = ClassifyVisualRegionLocally(region, archiveFacts, draftFacts, isReal && plan.Analysis.FailedChunks > 0);
            // Each region is marked classified here, so every region ends the method with exactly
            // one status and label.
            region.Classified = true;
            region.FinalStatus = fillItem.Status;
            region.FinalLabel = fillItem.Label;
            plan.Items.Add(fillItem);
        }
        // ??= keeps any structure note set earlier and only fills in a default.
        plan.StructureNote ??= isReal ? $"已识别 {model.TotalRegions} 个填写区域、{model.Pages.Count} 页(AI 视觉理解)" : $"已识别 {model.TotalRegions} 个填写区域(Mock 视觉理解)";

        plan.Analysis.AiCalls = plan.AiCalls.Count;
        plan.Analysis.AiCostCny = plan.AiCalls.Sum(c => c.CostCny);
        // Total elapsed time is the sum of AI call latencies, not wall-clock time, so parsing,
        // file I/O and local matching are not included.
        plan.Analysis.TotalElapsedMs = plan.AiCalls.Sum(c => c.LatencyMs);
        // Coverage is recomputed after all items are added, so it includes AI-matched and locally
        // matched regions.
        plan.RecomputeCoverage();
        progress?.Report(new FillProgress
        {
            Stage = 7, Message = "✓ 分析完成", DetectedRegions = model.TotalRegions, ClassifiedRegions = model.ClassifiedRegions, Done = true
        });
    }

    /// <summary>
    /// Converts one page's parse response into regions, taking at most the first 120 and leaving
    /// any unusable box null.
    /// </summary>
    private static void ApplyVisualParsePage(VisualFormPage page, VisualDocumentParseResponse resp)
    {
        // Non-positive sizes from the response are ignored so the bitmap's pixel size stays in
        // place.
        if (resp.PageWidth > 0) page.WidthPx = resp.PageWidth;
        if (resp.PageHeight > 0) page.HeightPx = resp.PageHeight;
        int idx = 0;
        // idx advances only for regions without an id, so the second unnamed region on the first
        // page is V1_2 even if named regions come before it.
        foreach (var r in resp.Regions.Take(120))
        {
            var region = new VisualFormRegion
            {
                RegionId = string.IsNullOrWhiteSpace(r.RegionId) ? $"V{page.PageIndex + 1}_{++idx}" : r.RegionId,
                Label = r.Label ?? "",
                FieldType = ParseVisualFieldType(r.FieldType),
                Options = r.Options,
                Section = r.Section ?? "",
                ExpectedFormat = r.ExpectedFormat ?? "",
                Confidence = r.Confidence,
                PageIndex = page.PageIndex,
                LabelBox = ToBBox(r.LabelBox),
                InputBox = ToBBox(r.InputBox)
            };
            page.Regions.Add(region);
        }
    }

    /// <summary>
    /// Accepts only a four-value [x, y, w, h] list with a positive width and height; [10, 20, 0, 5]
    /// returns null, and since NaN &gt; 0 is false, a NaN size is rejected too.
    /// </summary>
    private static VisualBBox? ToBBox(List<double>? box)
    {
        if (box is null || box.Count != 4) return null;
        if (!(box[2] > 0) || !(box[3] > 0)) return null;
        return new VisualBBox { X = box[0], Y = box[1], W = box[2], H = box[3] };
    }

    /// <summary>
    /// Matching is case- and whitespace-insensitive, so " long_text " maps to LongText; null, empty
    /// or unrecognized strings map to Unknown.
    /// </summary>
    private static VisualFieldType ParseVisualFieldType(string? s) => (s ?? "").Trim().ToUpperInvariant() switch
    {
        "TEXT" => VisualFieldType.Text,
        "MULTILINE_TEXT" or "LONGTEXT" or "LONG_TEXT" => VisualFieldType.LongText,
        "DATE" => VisualFieldType.Date,
        "NUMBER" => VisualFieldType.Number,
        "BOOL" or "BOOLEAN" => VisualFieldType.Bool,
        "ENUM" or "SINGLE_CHOICE" => VisualFieldType.Enum,
        "MULTI_ENUM" => VisualFieldType.MultiEnum,
        "CHECKBOX" => VisualFieldType.Checkbox,
        "RADIO" => VisualFieldType.Radio,
        "IMAGE" or "PHOTO" => VisualFieldType.Image,
        "SIGNATURE" => VisualFieldType.Signature,
        "MANUAL" => VisualFieldType.Manual,
        "EXTERNAL_OWNER" or "EXTERNAL" => VisualFieldType.ExternalOwner,
        _ => VisualFieldType.Unknown
    };

    /// <summary>把视觉语义理解结果按 region_id(或标签)对应到区域,为每个区域生成填写项。</summary>
    private void ApplyVisualUnderstanding(FillPlan plan, List<VisualFormRegion> regions, FormUnderstandingResponse resp)
    {
        // Missing-item summaries and warnings from each batch are added to the plan as they come,
        // so several batches can add entries one after another.
        foreach (var m in resp.Missing) plan.MissingSummaries.Add(m);
        foreach (var w in resp.Warnings) plan.Warnings.Add(w);

        // Regions in the slice sharing a RegionId map to the first one only.
        var byRegionId = regions.GroupBy(r => r.RegionId).ToDictionary(g => g.Key, g => g.First());
        // Labels are keyed in normalized form, and empty labels are left out so they can never
        // match a field name that normalizes to empty.
        var byLabel = regions.Where(r => r.Label.Length > 0).GroupBy(r => AppConfig.Normalize(r.Label)).ToDictionary(g => g.Key, g => g.First());

        foreach (var f in resp.Fields)
        {
            VisualFormRegion? region = null;
            // The response's region id is trimmed before lookup, while the dictionary keys are
            // used as stored; only when the id is blank or unknown does the field name act as a
            // label fallback.
            if (!string.IsNullOrWhiteSpace(f.RegionId) && byRegionId.TryGetValue(f.RegionId.Trim(), out var byId))
                region = byId;
            else
            {
                var key = AppConfig.Normalize(f.FieldName);
                if (key.Length > 0) byLabel.TryGetValue(key, out region);
            }
            // Skipping classified regions means that when two fields resolve to the same region,
            // only the first one produces an item.
            if (region is null || region.Classified) continue;
            region.Understood = true;
            var label = FormLabelResolver.Resolve(region.Label.Length > 0 ? region.Label : null, f.FieldName);
            var owner = ParseOwner(f.Owner);
            var item = new FillItem
            {
                Label = label, Location = $"V:{region.PageIndex}:{region.RegionId}",
                VisualPageIndex = region.PageIndex, VisualRegion = region, RegionId = region.RegionId,
                Confidence = f.Confidence, SourceRecordIds = f.SourceIds, Suggestion = f.Suggestion,
                NeedsUserInput = f.NeedsUserInput, Owner = owner
            };
            ApplyVisualInputKind(item, label, region, f.FieldKind, f.Options);
            // Fields owned by others or needing a hand signature are skipped with a note, whatever
            // source the response claims.
            if (owner is FieldOwner.ExternalOrganization or FieldOwner.OtherPerson)
            {
                item.Source = FillSource.Skipped;
                item.Status = FieldStatus.ExternalOwnerSkipped;
                item.SourceNote = "该栏目应由他人/组织填写,已保留空白";
            }
            else if (owner == FieldOwner.HandSignature)
            {
                item.Source = FillSource.Skipped;
                item.Status = FieldStatus.HandSignatureRequired;
                item.SourceNote = "需本人手写签名,已保留位置";
            }
            else
            {
                switch (f.SourceType)
                {
                    case "canonical_profile":
                    case "archive_record":
                        item.Source = FillSource.Archive;
                        item.Value = f.Value;
                        var map = AppConfig.TryMapLabel(label);
                        // Only labels that map to an identity key have their value normalized; a
                        // changed value is marked Normalized, an unchanged one Matched.
                        if (map.HasValue && AppConfig.IdentityKeys.Contains(map.Value.Key))
                        {
                            var norm = ValueNormalizer.NormalizeIdentityValue(map.Value.Key, f.Value ?? "");
                            item.Value = norm.Value;
                            item.Status = norm.Transformed ? FieldStatus.Normalized : FieldStatus.Matched;
                            item.ArchiveKey = map.Value.Key;
                            item.SaveKind = AppConfig.SaveKindOf(map.Value.Key);
                        }
                        else item.Status = FieldStatus.Matched;
                        item.SourceNote = "来自已确认个人资料(AI匹配)";
                        break;
                    case "ai_draft":
                        item.Source = FillSource.AIDraft;
                        item.Status = FieldStatus.AIDraftVerified;
                        // AI drafts are always reassigned to the user and flagged for input, so a
                        // draft value is never taken as confirmed.
                        item.Owner = FieldOwner.UnknownUser;
                        item.NeedsUserInput = true;
                        item.IsDraftable = true;
                        break;
                    default:
                        // Any unrecognized or missing source type counts as a missing field, with
                        // a default prompt when the response gives no suggestion.
                        item.Source = FillSource.MissingMarked;
                        item.Status = FieldStatus.MissingMarked;
                        item.NeedsUserInput = true;
                        item.Suggestion = string.IsNullOrEmpty(f.Suggestion) ? "请直接输入" : f.Suggestion;
                        item.SourceNote = "档案中没有这方面的记录，请补充。";
                        break;
                }
            }
            region.Classified = true;
            region.FinalStatus = item.Status;
            region.FinalLabel = item.Label;
            plan.Items.Add(item);
        }
        // 理解失败的区域保持未分类；之后由本地匹配处理。
    }

    /// <summary>
    /// Section ids are numbered S1, S2 in model order; a model without sections still gets a single
    /// default section so the manifest is never empty.
    /// </summary>
    private static FormCoverageManifest BuildVisualManifest(VisualFormModel model, string fileName)
    {
        var manifest = new FormCoverageManifest { TargetFileName = fileName, DocTitle = model.Title ?? "" };
        int si = 1;
        foreach (var s in (model.Sections.Count > 0 ? model.Sections : new List<string> { "表单" }))
            manifest.Sections.Add(new FormSection { SectionId = $"S{si++}", Title = s, SheetName = s, Kind = "normal", Owner = "user" });
        return manifest;
    }

    /// <summary>
    /// 将一组视觉区域序列化成简洁的结构文本,供视觉语义理解请求使用。
    /// </summary>
    private static string BuildVisualStructureText(List<VisualFormRegion> regions, VisualFormModel model)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"文档标题:{model.Title ?? "(未知)"}");
        if (model.Sections.Count > 0) sb.AppendLine("大区块:" + string.Join("、", model.Sections));
        // The prompt header tells the model to reuse these exact ids, which is what lets
        // ApplyVisualUnderstanding match fields back by RegionId.
        sb.AppendLine("填写区域(region_id 必须引用下面这些 ID;坐标仅供定位参考,不要改):");
        foreach (var r in regions)
        {
            // Options are listed only when present, and a region without an input box is marked as
            // having none instead of being left out.
            var opts = r.Options.Count > 0 ? " 候选:[" + string.Join("/", r.Options) + "]" : "";
            var box = r.InputBox is not null ? $" 输入框像素:{r.InputBox}" : " 输入框:无";
            sb.AppendLine($"{r.RegionId} | 标签:{r.Label} | 类型:{r.FieldType}{opts} | 区块:{r.Section} | 期望格式:{r.ExpectedFormat}{box}");
        }
        return sb.ToString();
    }
}
