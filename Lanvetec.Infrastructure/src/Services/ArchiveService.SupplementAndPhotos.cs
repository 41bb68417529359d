/*
 * Maps a user's free-text reply onto a fill plan's open fields, builds follow-up questions for
 * fields that are still unresolved, and manages a library of profile photos. Both AI entry points
 * create a provider per call and fall back to local keyword rules on any exception. Supplemented
 * values go through a grounding check before they are written. Photo methods read the database and
 * files under RootPath, and they reuse stored file-intelligence results where they can before
 * running a fresh image analysis.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using Lanvetec.Core.AI;
using Lanvetec.Core.Configuration;
using Lanvetec.Core.Models;
using Lanvetec.Core.Services;
using Lanvetec.Infrastructure.Data;
using Lanvetec.Infrastructure.Logging;

namespace Lanvetec.Infrastructure.Services;

public sealed partial class ArchiveService : IArchiveService
{
    /// <summary>把补充回复映射回未决项,AI 失败时回退本地规则。先校验事实来源,再落结构化对象。</summary>
    public async Task<SupplementResponse> ApplySupplementAsync(FillPlan plan, string userText, CancellationToken ct)
    {
        // A blank reply returns an empty response without calling a provider, recomputing coverage
        // or charging.
        var resp = new SupplementResponse();
        if (string.IsNullOrWhiteSpace(userText)) return resp;

        // 1. AI 把输入映射到未决字段(本地启发式兜底)
        var editable = plan.Items.Where(i => i.Owner is FieldOwner.System or FieldOwner.Ai && i.Status is not FieldStatus.FromSkillDefault and not FieldStatus.Confirmed and not FieldStatus.FileDerived).ToList();
        // Only System or Ai owned items that are not skill defaults, confirmed or file-derived can
        // be changed. With none, the method returns before a provider is created.
        if (editable.Count == 0) return resp;

        // The same taskId is passed to CreateProvider and later to ChargeAiAction, which ties the
        // charge to this provider instance.
        var taskId = Guid.NewGuid().ToString("N");
        var provider = CreateProvider(taskId);
        var aiSucceeded = false;
        try
        {
            // UnresolvedFields lists only open items, but AllFields also carries already-resolved
            // editable labels (deduplicated), so the AI may map values onto those as well.
            var areq = new SupplementRequest
            {
                TaskIntent = plan.TaskIntent,
                UnresolvedFields = editable.Where(i => !i.IsResolved).Select(i => i.Label).ToList(),
                AllFields = editable.Select(i => i.Label).Distinct().ToList(),
                UserText = userText.Trim()
            };
            // Only identity entries marked "confirmed" and records with Confirmed status are sent
            // as context.
            foreach (var id in _db.GetIdentity().Where(x => x.VerificationStatus == "confirmed"))
                areq.Identity.Add(new IdentitySummaryItem { Key = id.Key, Value = id.Value });
            foreach (var r in _db.GetRecords(status: RecordStatus.Confirmed))
                areq.Records.Add(new RecordSummaryItem { RecordId = r.RecordId, Type = RecordLabels.RecordTypeLabel(r.RecordType), Title = r.Title, Date = r.StartDate, EndDate = r.EndDate, Attributes = r.Attributes() });
            var sw = Stopwatch.StartNew();
            var aresp = await provider.SupplementAsync(areq, ct);
            sw.Stop();
            RecordMockUsage(provider, "form_supplement", sw.ElapsedMilliseconds);
            RecordFormAiCall(plan, "form_supplement", provider, sw.ElapsedMilliseconds);
            // aiSucceeded is set only after both recording calls return. If either throws, the
            // catch replaces resp with the local mapping. The catch takes any exception,
            // cancellation included.
            resp = aresp;
            aiSucceeded = true;
        }
        catch (Exception ex) { _log.Warn("补充信息映射失败,回退本地规则: " + ex.Message); resp = LocalSupplement(editable, userText); }

        // 2. 结构化应用:严格校验
        var confirmedSummaries = BuildFactSummaries(_db.GetRecords(status: RecordStatus.Confirmed));
        // Evidence for the fact check comes only from confirmed records and confirmed identity
        // entries. These are read after the AI call.
        var archiveRecords = _db.GetRecords(status: RecordStatus.Confirmed);
        var identities = _db.GetIdentity().Where(x => x.VerificationStatus == "confirmed").ToList();

        foreach (var m in resp.Mappings)
        {
            // Blank values are skipped entirely, so they neither change a field nor count as
            // missing.
            if (string.IsNullOrWhiteSpace(m.Value)) continue;
            // A mapping binds to the first editable item whose normalized label equals, contains
            // or is contained in the mapped label. A mapped "电话" can therefore bind to an earlier
            // item "联系电话".
            var fill = editable.FirstOrDefault(i =>
                AppConfig.Normalize(i.Label) == AppConfig.Normalize(m.Label) ||
                AppConfig.Normalize(i.Label).Contains(AppConfig.Normalize(m.Label)) ||
                AppConfig.Normalize(m.Label).Contains(AppConfig.Normalize(i.Label)));
            // Mappings that match no editable item are dropped without a warning and are not added
            // to StillMissing.
            if (fill == null) continue;

            // 事实型字段校验:用户原话直接命中 / 是否选择 / 档案已确认证据三选一
            if (FactProvenanceGuard.IsFactField(fill.SemanticPath, fill.Label, fill.ArchiveKey))
            {
                // Any one of three checks grounds a fact value: it appears in the user's text, it
                // is a yes/no choice backed by the text, or it matches confirmed archive evidence.
                var grounded = FactProvenanceGuard.IsGroundedInText(m.Value, userText)
                    || FactProvenanceGuard.IsGroundedYesNoChoice(m.Value, userText)
                    || FactProvenanceGuard.MatchesConfirmedEvidence(m.Value, confirmedSummaries, archiveRecords, identities);
                if (!grounded)
                {
                    // A rejected value leaves the field untouched and is recorded three ways: in
                    // RejectedMappings, in StillMissing and as a plan warning.
                    resp.RejectedMappings.Add(m);
                    resp.StillMissing.Add(fill.Label);
                    plan.Warnings.Add($"AI 为「{fill.Label}」提取的值「{TruncateForLog(m.Value)}」在输入与档案中都找不到依据，已拒绝。");
                    continue;
                }
                // Provenance is replaced only for fact fields, so non-fact fields keep whatever
                // provenance they had.
                fill.Provenance = new FactProvenance { State = FactState.UserSupplemented, Field = fill.Label, SemanticPath = fill.SemanticPath };
            }

            fill.UserValue = m.Value.Trim();
            fill.UserConfirmed = true;
            fill.Source = FillSource.UserSupplement;
            fill.SourceNote = "你补充的信息(可修改)";
            // If two mappings bind to the same item, the later value wins and the label appears
            // twice in ChangedLabels. That count feeds the charge description.
            resp.ChangedLabels.Add(fill.Label);
        }

        // 回退式补充:选项字段由语义匹配
        foreach (var fill in editable.Where(i => i.Options.Count > 0 && !resp.ChangedLabels.Contains(i.Label)))
        {
            // This pass runs whether or not the AI succeeded. Each option field not yet changed is
            // matched against the whole reply, and the mapping is logged with confidence 0.9.
            var mapped = ParseChoiceIntent(userText, fill.Options);
            if (mapped != null) { fill.UserValue = mapped; fill.UserConfirmed = true; fill.Source = FillSource.UserSupplement; fill.SourceNote = "你补充的信息(可修改)"; resp.ChangedLabels.Add(fill.Label); resp.Mappings.Add(new SupplementFieldMapping { Label = fill.Label, Value = mapped, Confidence = 0.9 }); }
        }
        // 调剂类 yes/no 优先
        foreach (var fill in editable.Where(i => AppConfig.Normalize(i.Label).Contains("接受调剂") || (AppConfig.Normalize(i.Label).Contains("调剂") && !resp.ChangedLabels.Contains(i.Label))))
        {
            // Labels containing 接受调剂 are included even if they were already changed above, so a
            // match here overwrites the earlier value. Other 调剂 labels are considered only while
            // unchanged. The lookbehind stops "不接受调剂" from counting as yes.
            var yes = System.Text.RegularExpressions.Regex.IsMatch(userText, "(?<!不)(接受调剂|愿意调剂|可以调剂|服从调剂)");
            var no = System.Text.RegularExpressions.Regex.IsMatch(userText, "不接受|不愿意|不调剂|拒绝调剂|不可以调剂|不服从调剂");
            // When both patterns match, for example "接受调剂,不愿意..." , yes wins and the value is "是".
            if (yes || no) { fill.UserValue = yes ? "是" : "否"; fill.UserConfirmed = true; fill.Source = FillSource.UserSupplement; fill.SourceNote = "你补充的信息(可修改)"; resp.ChangedLabels.Add(fill.Label); resp.Mappings.Add(new SupplementFieldMapping { Label = fill.Label, Value = fill.UserValue, Confidence = 0.9 }); }
        }

        // 仍缺
        foreach (var left in resp.StillMissing)
        {
            // StillMissing entries come from rejected fact mappings or from the local fallback.
            // Each one becomes a "仍缺" warning.
            plan.Warnings.Add("仍缺:" + left);
        }
        // Coverage is recomputed once, after all three passes have written their values.
        plan.RecomputeCoverage();

        // A charge happens only when the AI call completed, the provider is not named "mock" and
        // at least one field changed.
        if (aiSucceeded && provider.Name != "mock" && resp.ChangedLabels.Count > 0)
        {
            // The action key combines the plan id with the lowercase SHA-256 hex of the trimmed
            // reply. Repeating the same text for the same plan yields the same key.
            var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(userText.Trim()))).ToLowerInvariant();
            ChargeAiAction(provider, "form_supplement",
                $"form_supplement:{plan.PlanId}:{hash}",
                $"AI 补充映射({resp.ChangedLabels.Count} 个字段)", taskId);
        }
        return resp;
    }

    /// <summary>本地回退:逐字段找子串。事实型补充必须命中用户原文,不接受泛化提取。</summary>
    private static SupplementResponse LocalSupplement(List<FillItem> editable, string userText)
    {
        // Every editable field without an extracted value, including already-resolved ones, is
        // listed in StillMissing.
        var resp = new SupplementResponse();
        foreach (var f in editable)
        {
            // 选择型字段
            if (f.Options.Count > 0)
            {
                var choice = ParseChoiceIntent(userText, f.Options);
                // An option field with a recognized choice skips text extraction. Without a choice
                // it falls through to the label search like a text field.
                if (choice != null) { resp.Mappings.Add(new SupplementFieldMapping { Label = f.Label, Value = choice, Confidence = 0.9 }); continue; }
            }
            // 文本:查找标签附近
            string? value = ExtractAfterAny(f.Label, userText);
            // ArchiveKey is tried only when the label itself yields nothing.
            if (value == null && f.ArchiveKey != null) value = ExtractAfterAny(f.ArchiveKey, userText);
            // 调剂
            if (value == null && f.Label.Contains("调剂"))
            {
                // This no-pattern also accepts a bare "拒绝", which the 调剂 pass in
                // ApplySupplementAsync does not. Yes still takes precedence.
                value = System.Text.RegularExpressions.Regex.IsMatch(userText, "(?<!不)(接受调剂|愿意调剂|可以调剂|服从调剂)") ? "是"
                    : System.Text.RegularExpressions.Regex.IsMatch(userText, "不接受|不愿意|拒绝|不可以调剂|不服从调剂") ? "否" : null;
            }
            if (value == null) resp.StillMissing.Add(f.Label);
            else resp.Mappings.Add(new SupplementFieldMapping { Label = f.Label, Value = value, Confidence = 0.9 });
        }
        return resp;
    }

    /// <summary>
    /// Returns the text that follows a label, up to the next separator, with a length of 1 to 60
    /// characters. Returns null if no key yields such a value.
    /// </summary>
    private static string? ExtractAfterAny(string label, string text)
    {
        // Each key is found at its first occurrence. The bare label is tried first, so the
        // suffixed keys only help when a later occurrence is followed by that suffix.
        foreach (var key in new[] { label, label + "是", label + "为", label + ":", label + ":" })
        {
            var idx = text.IndexOf(key, StringComparison.Ordinal);
            if (idx < 0) continue;
            // Example: with label 身高 and text "身高是175,体重60", the rest becomes "175,体重60" after the
            // leading 是 is trimmed.
            var rest = text[(idx + key.Length)..].TrimStart('是', '为', ':', ':', '的', ' ');
            if (rest.Length == 0) continue;
            // 截止于下一个分隔符
            var endAt = rest.IndexOfAny(new[] { ',', ',', '。', '.', ';', ';', '、', ' ' });
            var val = (endAt > 0 ? rest[..endAt] : rest).Trim();
            if (val.Length > 0 && val.Length <= 60) return val;
        }
        return null;
    }

    /// <summary>把未决字段整理成集中追问;AI 失败时回退本地分组。</summary>
    public async Task<FormQuestionsResponse> GenerateQuestionsAsync(FillPlan plan, CancellationToken ct)
    {
        // With nothing unresolved, no provider is created and a fixed summary is returned.
        var unresolved = plan.Items.Where(i => !i.IsResolved).ToList();
        if (unresolved.Count == 0) return new FormQuestionsResponse { SummaryText = "所有信息已齐全。" };

        var taskId = Guid.NewGuid().ToString("N");
        var provider = CreateProvider(taskId);
        try
        {
            // Only the labels of unresolved items are sent, with the same confirmed identity and
            // record context as the supplement request.
            var qreq = new FormQuestionsRequest
            {
                TaskIntent = plan.TaskIntent,
                FormTitle = plan.TargetFileName,
                UnresolvedFields = unresolved.Select(i => i.Label).ToList()
            };
            foreach (var id in _db.GetIdentity().Where(x => x.VerificationStatus == "confirmed"))
                qreq.Identity.Add(new IdentitySummaryItem { Key = id.Key, Value = id.Value });
            foreach (var r in _db.GetRecords(status: RecordStatus.Confirmed))
                qreq.Records.Add(new RecordSummaryItem { RecordId = r.RecordId, Type = RecordLabels.RecordTypeLabel(r.RecordType), Title = r.Title, Date = r.StartDate, EndDate = r.EndDate, Attributes = r.Attributes() });
            var sw = Stopwatch.StartNew();
            var qresp = await provider.FormQuestionsAsync(qreq, ct);
            sw.Stop();
            RecordMockUsage(provider, "form_questions", sw.ElapsedMilliseconds);
            RecordFormAiCall(plan, "form_questions", provider, sw.ElapsedMilliseconds);
            // The provider result is returned as is. Unlike the supplement path, no ChargeAiAction
            // call is made here.
            return qresp;
        }
        catch (Exception ex) { _log.Warn("集中追问失败,回退本地分组: " + ex.Message); return LocalQuestions(unresolved); }
    }

    /// <summary>本地回退:按关键词把未决字段分组成几类问题。</summary>
    private static FormQuestionsResponse LocalQuestions(List<FillItem> unresolved)
    {
        // Four groups are tried in order, and the last predicate accepts any label. The same
        // labels list is passed to every call, and the summary reads its count and the group count
        // afterwards.
        var resp = new FormQuestionsResponse();
        var labels = unresolved.Select(i => i.Label).ToList();
        // Keywords are matched with ordinal Contains on the raw label, without normalization.
        AddQuestionGroup("当前个人情况", l => new[] { "血型", "身高", "体重", "健康", "婚姻" }.Any(l.Contains),
            new[] { "你的血型、身高、体重是多少?目前健康状况如何?" }, resp, labels);
        AddQuestionGroup("家庭/联系信息", l => new[] { "电话", "手机", "地址", "邮箱", "联系", "家庭", "成员" }.Any(l.Contains),
            new[] { "目前的联系方式与住址是什么?家庭成员有哪些(与你的关系、姓名、单位)?" }, resp, labels);
        AddQuestionGroup("本次申请内容", l => AppConfig.IsSubjectiveLabel(l),
            new[] { "你为什么希望申请?最希望突出哪几段经历?你认为自己目前最大的不足是什么?" }, resp, labels);
        AddQuestionGroup("其他需要补充的信息", _ => true,
            new[] { "请一次性告诉我其余信息,我会自动填写到对应位置。" }, resp, labels);
        resp.SummaryText = $"还需要你补充 {labels.Count} 项信息,分为 {resp.Groups.Count} 类,请一次告诉我。";
        return resp;
    }

    // ===== 照片库(图片入口/库分库)=====
    public async Task<Lanvetec.Core.Models.ProfileAsset?> AddProfilePhotoAsync(string imagePath, string sourceNote = "")
    {
        if (!File.Exists(imagePath)) return null;
        // The hash is computed on the thread pool and uses uppercase hex (ToHexString), unlike the
        // lowercase hash in ApplySupplementAsync. Deduplication compares exact strings.
        var sha = await Task.Run(() =>
        {
            using var s = File.OpenRead(imagePath); using var d = System.Security.Cryptography.SHA256.Create();
            return Convert.ToHexString(d.ComputeHash(s));
        });
        // 去重:同哈希 profile_photo 已存在则复用
        var existing = _db.GetProfileAssets("profile_photo").FirstOrDefault(a => a.Sha256 == sha);
        // A duplicate returns the stored asset as it is, even if its Path differs. The new path is
        // not recorded.
        if (existing != null) return existing;

        int w = 0, h = 0;
        // Files that cannot be read as bitmaps keep width and height at 0.
        try { using var bmp = new System.Drawing.Bitmap(imagePath); w = bmp.Width; h = bmp.Height; } catch { /* 非位图 */ }
        // New photos start unconfirmed and non-primary, stamped with local time.
        var a = new Lanvetec.Core.Models.ProfileAsset { AssetType = "profile_photo", Path = imagePath, Sha256 = sha, Width = w, Height = h, Confirmed = false, IsPrimary = false, SourceNote = sourceNote, CreatedAt = DateTime.Now };
        a.Id = _db.InsertProfileAsset(a);
        return a;
    }

    public Task<List<Lanvetec.Core.Models.ProfileAsset>> GetProfileAssetsAsync() => Task.FromResult(_db.GetProfileAssets("profile_photo"));
    public Task<Lanvetec.Core.Models.ProfileAsset?> GetPrimaryProfilePhotoAsync() => Task.FromResult(_db.GetPrimaryProfileAsset("profile_photo"));
    /// <summary>
    /// These wrappers run their database calls synchronously and return already-completed tasks.
    /// </summary>
    public Task SetPrimaryProfilePhotoAsync(long assetId) { _db.SetPrimaryProfileAsset(assetId, "profile_photo"); return Task.CompletedTask; }
    public Task RemoveProfileAssetAsync(long assetId) { _db.RemoveProfileAsset(assetId); return Task.CompletedTask; }

    /// <summary>确认照片归属并记录用户是否是本人(供回填管线用)。</summary>
    public Task ConfirmProfilePhotoAsync(long assetId, bool isMe)
    {
        // isMe selects the kind "portrait" or "not_me", and the flag itself is also passed to the
        // database.
        _db.UpdateProfileAssetKind(assetId, isMe ? "portrait" : "not_me", isMe);
        return Task.CompletedTask;
    }

    /// <summary>档案内的照片候选:从图片资产中筛"人物照片/证件照"分类。</summary>
    public Task<List<PhotoCandidate>> GetPhotoCandidatesAsync()
    {
        // Because the list lives outside the try, any exception returns the candidates collected
        // so far.
        var list = new List<PhotoCandidate>();
        try
        {
            var root = RootPath;
            // 已完成图片理解、可入照片库且为人像的未删除文件
            var files = _db.GetFiles(false).Where(f => !f.Deleted && f.Status != FileStatus.Rejected && f.Status != FileStatus.Missing);
            foreach (var f in files)
            {
                var intel = _db.GetFileIntelligence(f.FileId);
                if (intel == null) continue;
                // Only files whose analysis is UNDERSTOOD or NEEDS_CONFIRM qualify. Eligibility
                // and portrait flags must be explicitly true, so a null excludes the file.
                if (intel.ProcessingStatus is not (IntelligenceStatus.UNDERSTOOD or IntelligenceStatus.NEEDS_CONFIRM)) continue;
                if (intel.PhotoLibraryEligibility != true) continue;
                if (intel.IsPortrait != true) continue;
                var abs = Path.Combine(root, f.RelativePath);
                if (!File.Exists(abs)) continue;
                // Any candidate type other than id_photo is reported as portrait, and every
                // candidate is marked NeedsConfirm.
                var kind = intel.PhotoCandidateType == "id_photo" ? "id_photo" : "portrait";
                list.Add(new PhotoCandidate { FileId = f.FileId, Path = abs, FileName = f.Filename, PhotoKind = kind, NeedsConfirm = true });
            }
        }
        catch { }
        return Task.FromResult(list);
    }

    /// <summary>把一张图片写入照片库前的判级:读取 file_intelligence 结果、跑一次图片理解、或判定禁止加入。
    /// 返回 (canAdd, message)。当 message 非 null 时不可加入,应展示给用户。</summary>
    public async Task<(bool CanAdd, string? Message)> CheckPhotoLibraryEligibilityAsync(string imagePath, CancellationToken ct)
    {
        if (!File.Exists(imagePath)) return (false, "图片文件不存在");
        // 1) 内部文件:记录表中已做图片理解,直接读取该结果
        var rel = GetRelativeIfUnderRoot(imagePath);
        if (rel != null)
        {
            var rec = _db.GetFileByRelativePath(rel);
            if (rec != null)
            {
                var intel = _db.GetFileIntelligence(rec.FileId);
                if (intel != null && intel.ProcessingStatus == IntelligenceStatus.UNDERSTOOD)
                {
                    // Card-like or explicitly ineligible files are refused. Portrait or eligible
                    // files pass. Any other case falls through to a fresh analysis.
                    if (intel.IsCardLike || intel.PhotoLibraryEligibility == false)
                        return (false, $"这张图片识别为{FileIntelligenceService.DocumentKindLabel(intel.DocumentKind)}(卡片/证件类),不是人物照片,不能加入「我的照片」。它已作为个人资料证据保留在档案中。");
                    if (intel.IsPortrait == true || intel.PhotoLibraryEligibility == true) return (true, null);
                    // 否则继续做照片理解
                }
            }
        }
        // 2) 外部文件或尚无可用结果:跑一次图片理解
        var provider = CreateProvider(Guid.NewGuid().ToString("N"));
        // The whole file is read before the size limit of 12 × 1024 × 1024 = 12,582,912 bytes is
        // checked.
        var blob = await File.ReadAllBytesAsync(imagePath, ct);
        if (blob.Length > 12 * 1024 * 1024) return (false, "图片过大");
        var b64 = Convert.ToBase64String(blob);
        // Extensions without a known MIME type are sent as image/jpeg.
        var mime = MimeFor(Path.GetExtension(imagePath).ToLowerInvariant()) ?? "image/jpeg";
        var imageIntel = await provider.AnalyzeImageIntelligenceAsync(new AnalyzeImageRequest { FileName = Path.GetFileName(imagePath), ImageBase64 = b64, MimeType = mime }, ct);
        if (imageIntel.IsCardLike || !imageIntel.PhotoLibraryEligibility)
            return (false, $"这张图片识别为{imageIntel.ContentType}(卡片/证件类),不是人物照片,不能加入「我的照片」。");
        if (imageIntel.PhotoLibraryEligibility) return (true, null);
        return (false, $"无法确认这是人物照片,请更换图片。");
    }

    /// <summary>若给定绝对路径位于资料库根目录内,返回相对路径;否则返回 null。</summary>
    private string? GetRelativeIfUnderRoot(string absPath)
    {
        try
        {
            if (!HasRoot) return null;
            // Appending the separator keeps a sibling such as "D:\Root2\a.jpg" from matching root
            // "D:\Root". The comparison ignores case, and any path exception yields null.
            var root = Path.GetFullPath(RootPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(absPath);
            if (full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                return full[root.Length..];
        }
        catch { }
        return null;
    }

    /// <summary>对图片跑一次图片理解并返回结果。</summary>
    public async Task<ImageIntelligenceResponse?> UnderstandImageQuickAsync(string imagePath, CancellationToken ct)
    {
        // This path sends the image regardless of its size. It also makes no usage record or
        // charge call.
        if (!File.Exists(imagePath)) return null;
        var provider = CreateProvider(Guid.NewGuid().ToString("N"));
        var blob = await File.ReadAllBytesAsync(imagePath, ct);
        var b64 = Convert.ToBase64String(blob);
        var mime = MimeFor(Path.GetExtension(imagePath).ToLowerInvariant()) ?? "image/jpeg";
        return await provider.AnalyzeImageIntelligenceAsync(new AnalyzeImageRequest { FileName = Path.GetFileName(imagePath), ImageBase64 = b64, MimeType = mime }, ct);
    }

    /// <summary>按目标比例裁剪照片(用户选择源图)。</summary>
    public Task<Lanvetec.Core.Models.PhotoCropResult> CropPhotoForSlotAsync(string sourcePath, double? aspectRatio)
    {
        // Output goes to a uniquely named JPEG in the temp directory. A null ratio is passed as 0,
        // with a minimum output of 600 pixels.
        var outPath = Path.Combine(Path.GetTempPath(), $"lanvetec-photo-{Guid.NewGuid():N}.jpg");
        return Infrastructure.Forms.PhotoCropper.CropAsync(new Lanvetec.Core.Models.PhotoCropRequest { SourcePath = sourcePath, TargetAspectRatio = aspectRatio ?? 0, OutputPath = outPath, MinOutputPixels = 600 });
    }

    /// <summary>扫描档案目录查找可能是人物照片的文件,返回候选路径列表。
    /// v1 范围:只在档案根目录及其前 8 个子目录下做一层扫描,筛文件名中带有"证件照/照片/一寸/二寸/头像/免冠/登记照"字样的图片。
    /// 这只是入口性的辅助扫描,不承诺读取任何内容。</summary>
    public Task<System.Collections.Generic.List<string>> ScanProfilePhotoCandidatesAsync(int limit = 12)
    {
        var results = new System.Collections.Generic.List<string>();
        if (!HasRoot) return Task.FromResult(results);
        string[] keywords = { "证件照", "照片", "一寸", "二寸", "头像", "免冠", "登记照" };
        try
        {
            // Root images are ordered by score, 2 for each keyword in the file name. For example,
            // "证件照片.jpg" contains both 证件照 and 照片 and scores 4.
            var rootFiles = Directory.EnumerateFiles(RootPath, "*", SearchOption.TopDirectoryOnly)
                .Where(f => AppConfig.ImageExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
                .OrderByDescending(f => { var n = Path.GetFileName(f); return keywords.Sum(k => n.Contains(k) ? 2 : 0); });
            // 顺带扫一层子目录(image 文件夹等)
            var subFiles = new System.Collections.Generic.List<string>();
            try
            {
                // Only the first 8 directories, in enumeration order, are scanned one level deep,
                // and their files are not ranked. A failure here keeps the root results.
                foreach (var d in Directory.EnumerateDirectories(RootPath).Take(8))
                    subFiles.AddRange(Directory.EnumerateFiles(d, "*", SearchOption.TopDirectoryOnly)
                        .Where(f => AppConfig.ImageExtensions.Contains(Path.GetExtension(f).ToLowerInvariant())));
            }
            catch { }
            // Root files come first. Files with no keyword are skipped, and scanning stops at
            // limit. An exception returns whatever has been collected.
            foreach (var f in rootFiles.Concat(subFiles).Distinct())
            {
                var name = Path.GetFileName(f);
                if (keywords.Any(k => name.Contains(k)))
                {
                    results.Add(f);
                    if (results.Count >= limit) break;
                }
            }
        }
        catch { }
        return Task.FromResult(results);
    }
}
