/*
 * Turns stored analysis results into archive data and exposes it for reading. Successful legacy
 * analyses become file-intelligence summaries, and profile photos whose file is judged card-like
 * are then demoted out of the photo library. For each analysed file, PersistRecords normalises
 * record candidates and feeds their identity attributes into a candidate, proposed and confirmed
 * ladder. It then matches each record against stored ones, by exact signature first and then by
 * loose award or education keys, and creates, merges, duplicates or raises conflicts. All state
 * lives behind _db, and each persist call ends by trying to promote the name identity. The
 * remaining members are thin query wrappers and a pending-work counter.
 */
using Lanvetec.Core.AI;
using Lanvetec.Core.Configuration;
using Lanvetec.Core.Models;
using Lanvetec.Core.Services;
using Lanvetec.Infrastructure.Data;
using Lanvetec.Infrastructure.Logging;

namespace Lanvetec.Infrastructure.Services;

/// <summary>
/// 泛化档案库核心服务。
/// 承接记录归类、身份事实与待处理项汇总。
/// </summary>
public sealed partial class ArchiveService : IArchiveService
{
    // ========================================================
    // v1.0.1 旧分析迁移 / 照片库自愈
    // ========================================================

    /// <summary>
    /// 把成功的旧 DocumentAnalysis 迁移成 FileIntelligence 摘要(不删旧表)。
    /// 只填能从旧摘要中确定性推导出的字段,信息不足留 null/unknown。
    /// 返回新建/更新的摘要条数。
    /// </summary>
    public int MigrateLegacyAnalyses()
    {
        // Counts only files that received a new summary, so a rerun after a full migration returns
        // 0.
        int upserted = 0;
        try
        {
            foreach (var f in _db.GetFiles(false))
            {
                // An existing summary always wins: files that already have one are never
                // overwritten or recounted.
                if (_db.GetFileIntelligence(f.FileId) is not null) continue;

                // Only the first analysis with status "OK" is used; files whose analyses all
                // failed are skipped.
                DocumentAnalysis? ok = _db.GetAnalysis(f.FileId).FirstOrDefault(a => a.Status == "OK");
                if (ok is null) continue;

                FileIntelligence fi = LegacyAnalysisToIntelligence(f, ok);
                if (fi is null) continue;

                _db.UpsertFileIntelligence(fi);
                upserted++;
            }

            // 照片库自愈:卡片优先降级
            SanitizePhotoLibrary();
        }
        catch (Exception ex) { _log.Error("旧分析迁移失败", ex); }
        // If an exception stops the loop, the upserts made before it stay in place and are still
        // counted here.
        return upserted;
    }

    /// <summary>
    /// 照片库自愈:卡片类主图降级,从照片库移除。
    /// 把 profile_assets 中的 profile_photo 项,
    /// 按其所属档案文件的智能摘要复核:is_card_like=true →
    /// 清除主图标记、改标为 card,不再出现在头像区。
    /// 幂等。
    /// </summary>
    public int SanitizePhotoLibrary()
    {
        // Counts assets demoted in this pass; an asset that is already a card is not counted
        // again, so repeat runs return 0.
        int removed = 0;
        try
        {
            // 按相对路径索引档案文件,便于把 profile_asset 反查到文件。
            var filesByRel = _db.GetFiles(false).ToDictionary(f => f.RelativePath, StringComparer.OrdinalIgnoreCase);

            // Only assets of kind profile_photo are reviewed; assets of other kinds are left as
            // they are.
            foreach (var asset in _db.GetProfileAssets("profile_photo"))
            {
                if (asset.PhotoKind == "card") continue;
                // Assets outside the archive root resolve to null, and paths with no archive file
                // are skipped; the path lookup ignores case.
                string? rel = GetRelativeIfUnderRoot(asset.Path);
                if (rel is null || !filesByRel.TryGetValue(rel, out var f)) continue;
                var fi = _db.GetFileIntelligence(f.FileId);
                // Demotion rests only on the file summary's IsCardLike flag, so an asset whose
                // file has no summary stays in the library.
                if (fi is null || !fi.IsCardLike) continue;

                // 卡片类主图:强制降级,从照片库移除,不再影响头像区。
                _db.ClearPrimaryProfileAsset(asset.Id);
                // Runs after the primary flag is cleared, so a demoted card never remains the
                // primary asset.
                _db.UpdateProfileAssetKind(asset.Id, "card", false);
                removed++;
                _log.Info($"照片库自愈:{asset.Path} 识别为卡片类({fi.DocumentKind}),已移出人物照片库");
            }
        }
        catch (Exception ex) { _log.Error($"照片库自愈失败: {ex}", null); }
        // As in the migration, a failure part way through keeps earlier demotions and returns
        // their count.
        return removed;
    }

    /// <summary>把旧 DocumentAnalysis 推导成 FileIntelligence;推不出的字段留默认/unknown。</summary>
    private FileIntelligence LegacyAnalysisToIntelligence(ArchiveFile f, DocumentAnalysis ok)
    {
        // Lowercasing lets ".JPG" match the image extension list and ".PDF" match the ".pdf"
        // branch below.
        string ext = f.Extension.ToLowerInvariant();
        var fi = new FileIntelligence
        {
            FileId = f.FileId,
            Sha256 = f.Sha256 ?? "",
            MimeType = FileIntelligenceService.MimeFor(ext),
            ShortSummary = ok.Summary,
            DetailedSummary = ok.Summary, // 无详细正文时以文字摘要充当
            AnalysisModel = ok.Model,
            AnalysisVersion = ok.AnalysisVersion ?? "0.x",
            AnalyzedAt = ok.AnalyzedAt,
            ProcessingStatus = IntelligenceStatus.INDEXED,
        };

        // content_kind: 尽力推断(旧表无此列)
        if (AppConfig.IntelligenceImageExtensions.Contains(ext)) fi.ContentKind = ContentKind.Image;
        else if (ext == ".pdf") fi.ContentKind = ok.DocumentType == "scanned_pdf" ? ContentKind.ScannedPdf : ContentKind.Doc;
        else fi.ContentKind = ContentKind.Doc;

        // document_kind: 用旧 DocumentType 尽力映射;旧枚举(id_card/student_id/certificate...)不在受控枚举内时归 other
        fi.DocumentKind = MapLegacyDocType(ok.DocumentType, ok.Summary ?? "");
        // Card-like means the mapped kind is in this set; IsCardLike, photo eligibility and the
        // candidate type all follow from this one test.
        var cardKinds = new HashSet<string>(StringComparer.Ordinal) { "social_security_card", "id_card", "bank_card", "student_id_card", "driver_license", "business_license" };
        fi.IsCardLike = cardKinds.Contains(fi.DocumentKind);
        // 卡片类/凭证类在迁移摘要阶段就直接标 photo_library_eligibility=false(防止旧摘要把身份证标 eligibility=true 进照片库);
        // 其它类型 null 表示未评估。
        fi.PhotoLibraryEligibility = fi.IsCardLike ? false : null;
        fi.IsPortrait = null; // 旧摘要未评估
        // photo_candidate_type: 卡片类必须 none
        fi.PhotoCandidateType = fi.IsCardLike ? "none" : null;

        // 关键词:从旧摘要抽;加 document_kind 中文名
        if (ok.Summary is not null)
        {
            // Each keyword found in the summary adds its label, and several can match; a summary
            // mentioning both 社保 and 成绩 yields the labels 社保卡 and 成绩单.
            foreach (var (kw, label) in new[]{("社保","社保卡"),("身份证","身份证"),("银行卡","银行卡"),
                ("营业执照","营业执照"),("学生证","学生证"),("毕业","毕业证"),("录取","录取通知书"),
                ("获奖","获奖证书"),("成绩","成绩单")})
            {
                if (ok.Summary.Contains(kw)) fi.Keywords.Add(label);
            }
        }
        // Appends the label of the mapped kind and removes duplicates, so a label already taken
        // from the summary appears once.
        fi.Keywords = fi.Keywords.Concat(new[] { FileIntelligenceService.DocumentKindLabel(fi.DocumentKind) }).Distinct().ToList();
        // SearchTerms gets its own list copy, so later edits to Keywords do not change it.
        fi.SearchTerms = fi.Keywords.ToList();
        fi.SearchText = BuildLegacySearchText(f.Filename, fi);
        return fi;
    }

    private static string BuildLegacySearchText(string fileName, FileIntelligence fi)
    {
        // The text is the filename, the short summary when present, the kind label and every
        // keyword, each followed by a space; a null summary is left out, so no empty slot appears.
        var sb = new System.Text.StringBuilder();
        sb.Append(fileName).Append(' ');
        if (fi.ShortSummary is not null) sb.Append(fi.ShortSummary).Append(' ');
        sb.Append(FileIntelligenceService.DocumentKindLabel(fi.DocumentKind)).Append(' ');
        foreach (var k in fi.Keywords) sb.Append(k).Append(' ');
        return sb.ToString();
    }

    /// <summary>
    /// 旧 DocumentType 值 → 受控 document_kind。
    /// 对旧数据中"实际是档案"但旧枚举不存在的(学生证/学籍卡等)走 summary 关键词补判。
    /// </summary>
    internal static string MapLegacyDocType(string? docType, string summary)
    {
        // 先看摘要关键词(更可靠)
        if (summary.Contains("社保")) return "social_security_card";
        // Checks run in a fixed order and the first hit wins: a summary containing both 社保 and 身份证
        // maps to social_security_card, not id_card.
        if (summary.Contains("身份证")) return "id_card";
        if (summary.Contains("银行卡") || summary.Contains("借记卡") || summary.Contains("信用卡")) return "bank_card";
        if (summary.Contains("营业执照")) return "business_license";
        if (summary.Contains("学生证") || summary.Contains("学籍卡")) return "student_id_card";
        if (summary.Contains("录取")) return "admission_letter";
        if (summary.Contains("毕业")) return "certificate";
        if (summary.Contains("获奖") || summary.Contains("竞赛") || summary.Contains("荣誉")) return "award_certificate";
        if (summary.Contains("成绩") || summary.Contains("注册记录")) return "transcript";
        // Summary keywords take priority over the stored type, so a "resume" whose summary
        // mentions 成绩 becomes transcript.
        if (summary.Contains("证件照") || summary.Contains("人像")) return "id_photo";

        // Fallback by stored type, compared without case: "Student_ID" maps to student_id_card,
        // while null or any unlisted value maps to "other".
        return (docType ?? "").ToLowerInvariant() switch
        {
            "id_card" => "id_card",
            "student_id" => "student_id_card",
            "certificate" => "certificate",
            "transcript" => "transcript",
            "resume" => "resume",
            "education" => "education",
            "employment_proof" => "employment_proof",
            _ => "other",
        };
    }

    /// <summary>旧 RecordCandidate → 新记录引擎的兼容入口。</summary>
    private FileAnalysisOutcome PersistRecordsFromCandidates(ArchiveFile file, List<RecordCandidate> candidates, string? model)
    {
        // DocumentType is left unset, so PersistRecords stores the analysis as "general_document"
        // with no summary.
        var resp = new AnalyzeDocumentResponse { Records = candidates, Summary = null };
        return PersistRecords(file, resp, model);
    }

    private FileAnalysisOutcome PersistRecords(ArchiveFile file, AnalyzeDocumentResponse resp, string? model)
    {
        var outcome = new FileAnalysisOutcome();
        // The status and the analysis row are written before any record is handled, so they stand
        // even if no candidate normalises.
        _db.SetFileStatus(file.FileId, FileStatus.ANALYZED);
        // Confidence is the mean of the candidate confidences, e.g. 0.6 and 0.8 give 0.7; with no
        // candidates it is null. Status "OK" makes this row usable by MigrateLegacyAnalyses.
        _db.InsertAnalysis(new DocumentAnalysis
        {
            FileId = file.FileId,
            DocumentType = resp.DocumentType ?? "general_document",
            Summary = resp.Summary,
            Confidence = resp.Records.Count > 0 ? resp.Records.Average(r => r.Confidence) : null,
            Status = "OK",
            AnalysisVersion = "1.0.1",
            AnalyzedAt = DateTime.Now,
            Model = model,
        });

        foreach (var c in resp.Records)
        {
            // Candidates that fail normalisation are dropped without notice and add nothing to the
            // outcome.
            var n = RecordEngine.Normalize(c, _domain);
            if (n is null) continue;

            // identity 候选:只进身份事实(未确认即候选)
            foreach (var kv in n.IdentityAttributes)
                RouteIdentity(file, kv.Key, kv.Value, n.Confidence);

            // Identity attributes of every record have already been routed; identity-type records
            // count as created but get no record row or evidence.
            if (n.Type == RecordType.Identity) { outcome.RecordsCreated++; continue; }

            // The signature combines type, title, attributes and start date, and exact signature
            // matches are looked up first.
            string signature = RecordEngine.ComputeSignature(n.Type, n.Title, n.Attributes, n.StartDate);
            var sameSig = _db.GetRecordsBySignature(signature);

            // 跨文件粗匹配:奖项(标题文本近似)与教育(学校+专业近似)—— 标题描述不同,
            // 靠核心属性近似把同一事件的跨文件描述合到一起
            if (sameSig.Count == 0 && n.Type == RecordType.Award)
            {
                // Runs only when no exact match exists and compares the loose key against every
                // stored award, so its cost grows with the number of awards.
                var loose = RecordEngine.AwardLooseKey(n.Title, n.Attributes, n.StartDate);
                sameSig = _db.GetRecords(type: RecordType.Award)
                    .Where(r => RecordEngine.AwardLooseMatch(loose, RecordEngine.AwardLooseKey(r.Title, r.Attributes(), r.StartDate)))
                    .ToList();
            }
            // Same fallback for education, where titles may differ but school and major are close.
            if (sameSig.Count == 0 && n.Type == RecordType.Education)
            {
                var loose = RecordEngine.EducationLooseKey(n.Title, n.Attributes, n.StartDate);
                sameSig = _db.GetRecords(type: RecordType.Education)
                    .Where(r => RecordEngine.EducationLooseMatch(loose, RecordEngine.EducationLooseKey(r.Title, r.Attributes(), r.StartDate)))
                    .ToList();
            }

            // For any decision other than New, the code relies on Target being set.
            var decision = RecordEngine.Decide(n, sameSig);
            switch (decision.Decision)
            {
                case RecordEngine.MergeDecision.New:
                {
                    // New records are stored directly as Confirmed, with created and updated times
                    // both set to now.
                    var record = new ArchiveRecord
                    {
                        RecordType = n.Type,
                        Title = n.Title,
                        Summary = n.Summary,
                        StartDate = n.StartDate,
                        EndDate = n.EndDate,
                        Status = RecordStatus.Confirmed,
                        Confidence = n.Confidence,
                        SubjectIsUser = n.SubjectIsUser,
                        Signature = signature,
                        CreatedAt = DateTime.Now,
                        UpdatedAt = DateTime.Now,
                    };
                    record.SetAttributes(n.Attributes);
                    long newId = _db.InsertRecord(record);
                    InsertEvidence(newId, file, n);
                    outcome.RecordsCreated++;
                    break;
                }
                case RecordEngine.MergeDecision.Duplicate:
                    // A duplicate only adds this file as evidence for the existing record; no
                    // attribute changes.
                    InsertEvidence(decision.Target!.RecordId, file, n);
                    outcome.RecordsMerged++;
                    break;
                case RecordEngine.MergeDecision.Merge:
                {
                    var target = decision.Target!;
                    // Existing values always win and only missing keys are filled: {school:A} with
                    // {school:B, major:C} gives {school:A, major:C}.
                    var merged = target.Attributes();
                    foreach (var kv in n.Attributes)
                        if (!merged.ContainsKey(kv.Key)) merged[kv.Key] = kv.Value;
                    RecordEngine.UpgradeDatePrecision(merged, n.Attributes); // v1.0.1:候选年月日精度升级
                    // 同一事件标题取更详细的(避免"...技能竞赛"和"...微课大赛"两条合并后标题跳动)
                    string? newBetterTitle = target.Title.Length >= n.Title.Length ? target.Title : n.Title;
                    _db.UpdateRecordAttributes(target.RecordId, merged, newBetterTitle);
                    InsertEvidence(target.RecordId, file, n);
                    if (target.Confidence < n.Confidence) target.Confidence = n.Confidence;
                    outcome.RecordsMerged++;
                    break;
                }
                case RecordEngine.MergeDecision.Conflict:
                {
                    var target = decision.Target!;
                    var merged = target.Attributes();
                    foreach (var kv in n.Attributes)
                        if (!merged.ContainsKey(kv.Key)) merged[kv.Key] = kv.Value;
                    RecordEngine.UpgradeDatePrecision(merged, n.Attributes);
                    // Unlike the merge path, no replacement title is passed, so conflicting input
                    // cannot change the title.
                    _db.UpdateRecordAttributes(target.RecordId, merged, null);
                    InsertEvidence(target.RecordId, file, n);

                    // Evidence is read after this file's evidence is inserted; option A takes the
                    // file of the first row returned, or an empty name if there is none.
                    var srcEv = _db.GetRecordEvidence(target.RecordId);
                    foreach (var conf in decision.Conflicts)
                    {
                        var (field, (oldV, newV)) = conf;
                        var existing = _db.GetOpenConflict(target.RecordId, field);
                        // At most one open conflict is kept per record and field; later
                        // disagreements on the same field add no new entry.
                        if (existing is not null) continue;
                        _db.InsertConflict(new RecordConflict
                        {
                            RecordId = target.RecordId,
                            Field = field,
                            OptionAText = oldV,
                            OptionBText = newV,
                            OptionAFileId = srcEv.FirstOrDefault()?.FileId,
                            OptionAFile = srcEv.FirstOrDefault()?.FileName ?? "",
                            OptionBFileId = file.FileId,
                            OptionBFile = file.Filename,
                            Resolution = "pending",
                            CreatedAt = DateTime.Now,
                        });
                    }
                    // Only Confirmed records move to Conflict, and Conflicts rises once per
                    // conflicting record, not once per field.
                    if (target.Status == RecordStatus.Confirmed)
                        _db.UpdateRecordStatus(target.RecordId, RecordStatus.Conflict);
                    outcome.Conflicts++;
                    break;
                }
            }
        }

        // Runs once after all candidates, so a name candidate raised in this batch can be proposed
        // at once.
        MaybeProposeIdentityAnchor();
        return outcome;
    }

    private void InsertEvidence(long recordId, ArchiveFile file, RecordEngine.NormalizedRecord n)
    {
        // With no evidence spans, a single row without location still links the record to this
        // file.
        if (n.Evidence.Count == 0)
        {
            _db.InsertRecordEvidence(new RecordEvidence
            {
                RecordId = recordId,
                FileId = file.FileId,
                FileName = file.Filename,
                Field = null,
                Page = null,
                Confidence = n.Confidence,
            });
            return;
        }
        foreach (var ev in n.Evidence)
        {
            string? text = ev.Text;
            // Evidence text is cut to its first 500 characters; shorter or null text is stored as
            // is.
            if (text is not null && text.Length > 500) text = text[..500];
            _db.InsertRecordEvidence(new RecordEvidence
            {
                RecordId = recordId,
                FileId = file.FileId,
                FileName = file.Filename,
                Field = null,
                Page = ev.Page,
                Sheet = ev.Sheet,
                Cell = ev.Cell,
                EvidenceText = text,
                Confidence = n.Confidence,
            });
        }
    }

    private void RouteIdentity(ArchiveFile file, string key, string value, double confidence)
    {
        // A key seen for the first time always starts as a candidate with this file as its source.
        var existing = _db.GetIdentityKey(key);
        if (existing is null)
        {
            _db.UpsertIdentity(key, value, "candidate", confidence, file.FileId, file.Filename);
            return;
        }
        // Confirmed values are never changed by analysis; proposed ones are only refreshed when
        // the normalised text matches, with the higher confidence kept.
        if (existing.VerificationStatus == "confirmed") return;
        if (existing.VerificationStatus == "proposed")
        {
            if (RecordEngine.NormalizeText(existing.Value) == RecordEngine.NormalizeText(value))
                _db.UpsertIdentity(key, value, "proposed", Math.Max(existing.Confidence, confidence), file.FileId, file.Filename);
            return;
        }
        // A different candidate value replaces the stored one only at strictly higher confidence:
        // stored "A" at 0.6 stays against "B" at 0.6, but "B" at 0.7 replaces it.
        if (existing.VerificationStatus != "candidate") return;
        if (RecordEngine.NormalizeText(existing.Value) == RecordEngine.NormalizeText(value))
            _db.UpsertIdentity(key, value, "candidate", Math.Max(existing.Confidence, confidence), file.FileId, file.Filename);
        else if (confidence > existing.Confidence)
            _db.UpsertIdentity(key, value, "candidate", confidence, file.FileId, file.Filename);
    }

    private void MaybeProposeIdentityAnchor()
    {
        try
        {
            // Only an unconfirmed, unproposed name is considered; at confidence 0.7 or above, and
            // if it looks like a real name, it becomes proposed, while 0.69 stays a candidate.
            // Errors are swallowed.
            var name = _db.GetIdentityKey("name");
            if (name is null || name.VerificationStatus == "confirmed") return;
            if (name.VerificationStatus == "proposed") return;
            if (name.Confidence >= 0.7 && RecordEngine.LooksLikeRealName(name.Value))
                _db.UpdateIdentityStatus("name", "proposed");
        }
        catch { }
    }

    public Task<List<UserIdentity>> GetIdentityAsync()
        => Task.FromResult(_db.GetIdentity());

    public Task<UserIdentity?> GetIdentityAnchorAsync()
    {
        // The anchor is the name entry only once it is confirmed; a proposed or candidate name
        // gives null.
        var a = _db.GetIdentityKey("name");
        return Task.FromResult(a is not null && a.VerificationStatus == "confirmed" ? a : null);
    }

    public Task ConfirmIdentityAsync(string key, bool confirm)
    {
        // Confirming a name needs an existing entry. Rejecting any key deletes it, and rejecting
        // the name then rebuilds a proposal from records. Confirming another key updates its
        // status with no existence check.
        if (key == "name" && confirm)
        {
            if (_db.GetIdentityKey("name") is not null) _db.UpdateIdentityStatus("name", "confirmed");
        }
        else if (!confirm)
        {
            _db.DeleteIdentityKey(key);
            if (key == "name") ReproposeIdentityName();
        }
        else
            _db.UpdateIdentityStatus(key, "confirmed");
        return Task.CompletedTask;
    }

    public Task ReproposeIdentityNameAsync()
    {
        ReproposeIdentityName();
        return Task.CompletedTask;
    }

    private void ReproposeIdentityName()
    {
        try
        {
            // Does nothing while any name entry exists, so it never overrides a current name.
            if (_db.GetIdentityKey("name") is not null) return;
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var r in _db.GetRecords())
            {
                // Tallies recipient values that look like real names across all records, e.g.
                // three awards to one person give that name a count of 3.
                if (r.Attributes().TryGetValue("recipient", out var rec) && RecordEngine.LooksLikeRealName(rec))
                    counts[rec] = counts.TryGetValue(rec, out var c) ? c + 1 : 1;
            }
            // The most frequent name wins, with ties broken by descending ordinal order of the
            // name. With no names the default pair has a null key and nothing is written;
            // otherwise the name is proposed at a fixed 0.8 with no source file.
            var top = counts.OrderByDescending(kv => kv.Value).ThenByDescending(kv => kv.Key).FirstOrDefault();
            if (top.Key is not null)
                _db.UpsertIdentity("name", top.Key, "proposed", 0.8, null, "多份记录中的获奖人");
        }
        catch { }
    }

    /// <summary>查询档案记录(可按状态过滤)。</summary>
    public async Task<List<ArchiveRecord>> GetRecordsAsync(RecordStatus? status = null, RecordType? type = null)
        => await Task.FromResult(_db.GetRecords(status, type));

    /// <summary>单条记录详情。</summary>
    public Task<ArchiveRecord?> GetRecordAsync(long recordId)
        => Task.FromResult(_db.GetRecord(recordId));

    /// <summary>记录的证据来源。</summary>
    public Task<List<RecordEvidence>> GetRecordEvidenceAsync(long recordId)
        => Task.FromResult(_db.GetRecordEvidence(recordId));

    /// <summary>开放冲突。</summary>
    public Task<List<RecordConflict>> GetOpenConflictsAsync()
        => Task.FromResult(_db.GetOpenConflicts());

    /// <summary>v1.0.1 性能:一次批量查多条记录的证据来源(避免 N+1)。</summary>
    public Task<Dictionary<long, List<RecordEvidence>>> GetRecordEvidenceBatchAsync(IReadOnlyCollection<long> recordIds)
        => Task.FromResult(_db.GetRecordEvidenceForRecords(recordIds));

    /// <summary>v1.0.1 性能:一次批量查多条记录详情(避免 N+1)。</summary>
    public Task<Dictionary<long, ArchiveRecord>> GetRecordsBatchAsync(IReadOnlyCollection<long> recordIds)
        => Task.FromResult(_db.GetRecordsByIds(recordIds));

    /// <summary>获取分析失败记录,给出具体失败项。</summary>
    public Task<List<FailedAnalysisItem>> GetFailedAnalysisAsync()
        => Task.FromResult(_db.GetAnalysisFailures()
            .Select(x => new FailedAnalysisItem { FileId = x.File.FileId, FileName = x.File.Filename, Reason = x.FailReason ?? "分析失败" })
            .ToList());

    //==========================================================================
    //  统一待处理项聚合:把"来源丢了 / 冲突 / 分析失败 / 候选记录"
    //  汇总成计数,供主窗口待处理按钮 + 弹窗角标
    //==========================================================================

    public async Task<PendingSummary> GetPendingSummaryAsync()
    {
        var s = new PendingSummary();
        // Only the candidate count is taken from the four-part record statistics.
        var (_, candidate, _, _) = _db.GetRecordStats();
        s.CandidateRecords = candidate;
        s.OpenConflicts = _db.CountOpenConflicts();
        s.FailedFiles = _db.GetAnalysisFailures().Count;
        // Deferred conflicts are counted among those returned as open, using resolution
        // "deferred".
        s.DeferredConflicts = _db.GetOpenConflicts().Count(c => c.Resolution == "deferred");
        try
        {
            // 待确认文件项 = 尚未决定的来源缺失项数
            var miss = await GetSourceMissingItemsAsync();
            // Only source-missing items with no decision count; any failure sets the count to 0 so
            // the summary is still returned.
            s.SourceMissingItems = miss.Count(i => i.Decision is null);
        }
        catch { s.SourceMissingItems = 0; }
        return s;
    }

    /// <summary>
    /// Builds a key from domain and file id, e.g. domain "d" and file 42 give
    /// "source_missing_d_42".
    /// </summary>
    private static string SourceMissingTaskId(string domain, long fileId) => $"source_missing_{domain}_{fileId}";
}
