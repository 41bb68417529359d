/*
 * Handles user decisions and lookups over one archive domain's database. It lists deleted files
 * whose evidence lost its source and records keep, defer or remove choices as tasks; it confirms,
 * rejects and edits records and settles field conflicts; and it searches file intelligence
 * metadata, reports development credits, and resolves, relocates or removes an evidence's source
 * file. A source-missing task id is built from the domain name and file id, which links the
 * listing method to the decision method. RebuildArchiveAsync backs up, clears derived data,
 * rescans and reorganizes in that order. Work-domain identity questions are answered locally from
 * the federated reader's confirmed work records.
 */
using System.Text.Json;
using Lanvetec.Core.Models;
using Lanvetec.Core.Services;
using Lanvetec.Infrastructure.Archive;

namespace Lanvetec.Infrastructure.Services;

public sealed partial class ArchiveService
{
    /// <summary>
    /// Lists files flagged deleted, not Missing or Unreadable, that still back at least one
    /// SourceMissing evidence. It skips any whose path exists again on disk or whose task is
    /// already KEEP or REMOVE; a DEFER task still shows, with Decision set. Each item groups its
    /// missing evidence by record.
    /// </summary>
    public Task<List<SourceMissingItem>> GetSourceMissingItemsAsync()
    {
        // Only Work maps to "work"; any other domain yields "personal". This string is part of the
        // task id, so ResolveSourceMissingAsync must derive it the same way or decisions would not
        // be found here.
        var domainName = _domain == ArchiveDomain.Work ? "work" : "personal";
        var result = new List<SourceMissingItem>();
        foreach (var f in _db.GetFiles(true)) // 含 deleted=1 的
        {
            if (!f.Deleted) continue; // 只看已置为 deleted=1 的
            // Missing and Unreadable statuses are skipped even when deleted, so only files with
            // another status reach the evidence and disk checks.
            if (f.Status == FileStatus.Missing || f.Status == FileStatus.Unreadable) continue;
            List<RecordEvidence> evidence;
            // A failing evidence lookup drops only this file, not the whole list.
            try { evidence = _db.GetRecordEvidenceByFile(f.FileId); } catch { continue; }
            var missing = evidence.Where(e => e.SourceMissing).ToList();
            if (missing.Count == 0) continue;
            bool exists = false;
            // Path resolution errors are swallowed and count as not existing, so such a file stays
            // listed.
            try
            {
                var full = GetFullPath(f);
                exists = !string.IsNullOrEmpty(full) && File.Exists(full);
            }
            catch { }
            if (exists) continue; // 自愈：文件其实还在，不裁决
            var taskId = SourceMissingTaskId(domainName, f.FileId);
            var t = _db.GetTask(taskId);
            if (t?.Status == "KEEP" || t?.Status == "REMOVE") continue; // 已决议的不再展示
            var refs = new List<SourceMissingRecordRef>();
            foreach (var grp in missing.GroupBy(e => e.RecordId))
            {
                var rec = _db.GetRecord(grp.Key);
                if (rec == null) continue;
                // Counts this record's evidence from other files whose source is still present.
                // For example, a record backed by this file and one live file gets otherCount 1
                // and HasOtherSources true, the same test the remove decision uses to keep a
                // record.
                var otherCount = _db.GetRecordEvidence(grp.Key).Count(e => e.FileId != f.FileId && !e.SourceMissing);
                // RecordWasRemoved needs both Rejected status and the source_removed attribute
                // equal to "1", which the remove decision writes; a record rejected any other way
                // reads false.
                refs.Add(new SourceMissingRecordRef
                {
                    RecordId = grp.Key,
                    Title = rec.Title,
                    HasOtherSources = otherCount > 0,
                    RecordWasRemoved = rec.Status == RecordStatus.Rejected && string.Equals(rec.Attributes().GetValueOrDefault("source_removed"), "1", StringComparison.Ordinal)
                });
            }
            result.Add(new SourceMissingItem
            {
                FileId = f.FileId,
                FileName = f.Filename,
                RelativePath = f.RelativePath,
                Domain = domainName,
                LastSeenAt = f.LastSeenAt,
                MissingEvidenceCount = missing.Count,
                Records = refs,
                Decision = t?.Status
            });
        }
        // The work is synchronous; the list is wrapped in a completed task.
        return Task.FromResult(result);
    }

    /// <summary>
    /// 用户决议无文件来源的 record：保留/待处理（写 task，可恢复）或“从当前档案视图移除”
    /// （仅没有其他确认来源的 record 才会被移除；其余保留、可审计、未删除历史）。
    /// </summary>
    public Task<bool> ResolveSourceMissingAsync(long fileId, string decision)
    {
        var domainName = _domain == ArchiveDomain.Work ? "work" : "personal";
        var file = _db.GetFile(fileId);
        if (file == null) return Task.FromResult(false);
        var missingEvidence = _db.GetRecordEvidenceByFile(fileId).Where(e => e.SourceMissing).ToList();
        // Returns false and writes nothing when the file is unknown or none of its evidence is
        // SourceMissing.
        if (missingEvidence.Count == 0) return Task.FromResult(false);
        var taskId = SourceMissingTaskId(domainName, fileId);
        var recordIds = missingEvidence.Select(e => e.RecordId).Distinct().ToList();
        // The payload is serialized as the task's stored decision record. decidedAt is local time
        // in sortable "s" form, and the remove branch adds removed and kept ids before writing.
        var payload = new Dictionary<string, object?>
        {
            ["fileId"] = fileId,
            ["fileName"] = file.Filename,
            ["decision"] = decision,
            ["decidedAt"] = DateTime.Now.ToString("s"),
            ["affectedRecords"] = recordIds
        };
        switch (decision)
        {
            // keep and defer only write the task and leave records untouched. Only KEEP and REMOVE
            // hide the file from GetSourceMissingItemsAsync, so a deferred file keeps appearing.
            case "keep":
                _db.UpsertSourceMissingDecision(taskId, file.Filename, "KEEP",
                    JsonSerializer.Serialize(new { fileId, domain = domainName }), JsonSerializer.Serialize(payload));
                break;
            case "defer":
                _db.UpsertSourceMissingDecision(taskId, file.Filename, "DEFER",
                    JsonSerializer.Serialize(new { fileId, domain = domainName }), JsonSerializer.Serialize(payload));
                break;
            case "remove":
                var removed = new List<long>();
                var keptByOthers = new List<long>();
                foreach (var rid in recordIds)
                {
                    var rec = _db.GetRecord(rid);
                    if (rec == null) continue;
                    // A record stays if any evidence from another file is not source-missing. For
                    // example, records {7, 9} where 9 also cites a present file give removed [7]
                    // and keptByOthers [9].
                    if (_db.GetRecordEvidence(rid).Any(e => e.FileId != fileId && !e.SourceMissing))
                    {
                        keptByOthers.Add(rid); // 仍有确认来源，不动它
                        continue;
                    }
                    // Removal rejects rather than deletes. It tags the attributes so
                    // GetSourceMissingItemsAsync can report RecordWasRemoved.
                    _db.UpdateRecordStatus(rid, RecordStatus.Rejected);
                    var attrs = rec.Attributes(); attrs["source_removed"] = "1";
                    attrs["source_removed_note"] = "仅由《" + file.Filename + "》支持；该资料已移出档案目录，按你的选择从当前档案视图移除（可审计，未删除历史）。";
                    _db.UpdateRecordAttributes(rid, attrs);
                    removed.Add(rid);
                }
                payload["removedRecords"] = removed;
                payload["keptRecordsWithOtherSources"] = keptByOthers;
                _db.UpsertSourceMissingDecision(taskId, file.Filename, "REMOVE",
                    JsonSerializer.Serialize(new { fileId, domain = domainName }), JsonSerializer.Serialize(payload));
                _log.Info($"来源移出·移除: file={file.Filename} domain={domainName} removed={removed.Count} keptByOthers={keptByOthers.Count}");
                break;
            // Any other decision string, including a different letter case, writes nothing and
            // returns false.
            default:
                return Task.FromResult(false);
        }

        return Task.FromResult(true);
    }

    // ── v0.4 确认入口（review queue）──
    public Task ConfirmRecordsAsync(IEnumerable<long> recordIds)
    {
        // Unknown ids are skipped. After confirming, each identity key found in the record's
        // attributes promotes the stored identity to confirmed only when both values match after
        // RecordEngine.NormalizeText; mismatched or already confirmed identities are left alone.
        foreach (var id in recordIds)
        {
            var rec = _db.GetRecord(id); if (rec == null) continue;
            _db.UpdateRecordStatus(id, RecordStatus.Confirmed);
            // 确认来白名单身份槽位的记录 → 该槽位顺带升 confirmed（沿用现有白名单 key，不新增字段）
            var attrs = rec.Attributes();
            foreach (var key in Lanvetec.Core.Configuration.AppConfig.IdentityKeys)
            {
                if (attrs.TryGetValue(key, out var v))
                {
                    var ui = _db.GetIdentityKey(key);
                    if (ui != null && ui.VerificationStatus != "confirmed" && RecordEngine.NormalizeText(ui.Value) == RecordEngine.NormalizeText(v))
                        _db.UpdateIdentityStatus(key, "confirmed");
                }
            }
        }
        return Task.CompletedTask;
    }

    public Task RejectRecordsAsync(IEnumerable<long> recordIds)
    {
        // There is no existence check; each id goes straight to UpdateRecordStatus.
        foreach (var id in recordIds) _db.UpdateRecordStatus(id, RecordStatus.Rejected); // 不物理删除
        return Task.CompletedTask;
    }

    // ── 纠错入口（直接编辑 attribute；用户编辑优先；同步解决冲突）──
    public Task UpdateRecordAttributeAsync(long recordId, string key, string value)
    {
        // Unknown record ids are ignored silently.
        var rec = _db.GetRecord(recordId); if (rec == null) return Task.CompletedTask;
        var attrs = rec.Attributes();
        // The key is canonicalized first so the attribute write and the open-conflict lookup below
        // use the same key.
        key = RecordEngine.CanonicalKey(key);
        attrs[key] = value; // 用户编辑优先
        _db.UpdateRecordAttributes(recordId, attrs);
        // An open conflict on the same field is closed as manual with the edited value, so the
        // edit also settles it.
        var conflict = _db.GetOpenConflict(recordId, key);
        if (conflict != null) _db.ResolveConflictRow(conflict.ConflictId, "manual", value);
        return Task.CompletedTask;
    }

    public Task ResolveConflictAsync(long conflictId, string choice, string? manualValue = null)
    {
        var c = _db.GetConflict(conflictId); if (c == null) return Task.CompletedTask;
        var rec = _db.GetRecord(c.RecordId);
        // Choice "a" or "b" takes that option, and "manual" takes manualValue. A null manualValue
        // falls back to option A, as does any other choice string.
        string value = choice switch { "a" => c.OptionAText, "b" => c.OptionBText, "manual" => manualValue ?? c.OptionAText, _ => c.OptionAText };
        // With no record, the conflict row is still closed but no attribute changes.
        if (rec != null)
        {
            var attrs = rec.Attributes();
            attrs[c.Field] = value;
            _db.UpdateRecordAttributes(c.RecordId, attrs);
            // The row stores the raw choice and manualValue, not the computed value.
            _db.ResolveConflictRow(conflictId, choice, manualValue);
            // A record in Conflict status is confirmed only once no open conflict remains on it.
            // For example, two conflicts on one record keep it in Conflict until the second is
            // resolved.
            if (rec.Status == RecordStatus.Conflict && !_db.GetOpenConflicts().Any(cc => cc.RecordId == rec.RecordId))
                _db.UpdateRecordStatus(c.RecordId, RecordStatus.Confirmed);
        }
        else _db.ResolveConflictRow(conflictId, choice, manualValue);
        return Task.CompletedTask;
    }

    public Task DeferConflictAsync(long conflictId)
    {
        // Deferral is stored as a resolution with choice "deferred"; the record's attributes and
        // status are untouched.
        _db.ResolveConflictRow(conflictId, "deferred", null);
        return Task.CompletedTask;
    }

    // ── 文件库问答（独立于 Ask 管线；只返回 metadata）──
    public Task<FileIntelligence?> GetFileIntelligenceAsync(long fileId)
        => Task.FromResult(_db.GetFileIntelligence(fileId));

    public Task<List<FileIntelligence>> GetAllFileIntelligenceAsync()
        => Task.FromResult(_db.GetAllFileIntelligence());

    public Task<(int Understood, int NotUnderstood, int Failed, int NeedsConfirm, int Unsupported)> GetIntelligenceStatsAsync()
        => Task.FromResult(_db.GetIntelligenceStats());

    /// <summary>
    /// Scores each live, non-Missing file whose intelligence is UNDERSTOOD or NEEDS_CONFIRM. Each
    /// token is substring-matched against the lowercased search text plus relative path, and each
    /// match earns 3 points.
    /// </summary>
    public Task<List<FileSearchHit>> SearchFileLibraryAsync(string query, int limit = 10)
    {
        var hits = new List<FileSearchHit>();
        var q = (query ?? "").Trim();
        if (q.Length == 0) return Task.FromResult(hits);
        var tokens = Tokenize(q);
        var files = _db.GetFiles().Where(f => !f.Deleted && f.Status != FileStatus.Missing).ToList();
        foreach (var f in files)
        {
            var intel = _db.GetFileIntelligence(f.FileId);
            if (intel == null) continue;
            if (intel.ProcessingStatus is not (IntelligenceStatus.UNDERSTOOD or IntelligenceStatus.NEEDS_CONFIRM)) continue;
            var hay = (intel.SearchText.ToLowerInvariant() + " " + f.RelativePath.ToLowerInvariant());
            int score = 0; bool allMatch = true;
            foreach (var tk in tokens)
            {
                // With one token, a miss scores 0 and is dropped. With several, any miss drops the
                // file, so every hit scores 3 × token count (2 tokens give 6), and LINQ's stable
                // sort keeps database order before limit applies.
                if (hay.Contains(tk)) score += 3; else allMatch = false;
            }
            if (!allMatch && tokens.Count > 1) continue; // 多关键词要求全部命中
            if (score == 0) continue;
            hits.Add(new FileSearchHit
            {
                FileId = f.FileId,
                FileName = f.Filename,
                RelativePath = f.RelativePath,
                DocumentKind = intel.DocumentKind ?? "",
                ShortSummary = intel.ShortSummary,
                ProcessingStatus = intel.ProcessingStatus,
                Score = score
            });
        }
        return Task.FromResult(hits.OrderByDescending(h => h.Score).Take(limit).ToList());
    }

    // ── V2.5: 信用计费（开发阶段固定钱包 + 流水）──
    public Task<CreditWallet?> EnsureDevCreditsAsync()
    {
        // Outside DevMode no wallet is created and null is returned.
        if (!_settings.DevMode) return Task.FromResult<CreditWallet?>(null);
        return Task.FromResult<CreditWallet?>(_billing.EnsureDevelopmentWallet());
    }

    public Task<CreditStatus> GetCreditStatusAsync()
    {
        var subj = _billing.DefaultSubject;
        // A missing wallet yields zero balances and totals, and the charged and AI cost totals are
        // queried only when a wallet exists. GetAiCostTotal takes no subject.
        var wallet = _db.GetWallet(subj.Type, subj.Id);
        return Task.FromResult(new CreditStatus
        {
            WalletExists = wallet != null,
            SubjectType = subj.Type,
            SubjectId = subj.Id,
            Balance = wallet?.Balance ?? 0,
            ReservedBalance = wallet?.ReservedBalance ?? 0,
            TotalCharged = wallet != null ? _db.GetChargedTotal(subj.Type, subj.Id) : 0,
            TotalAiCostCny = wallet != null ? _db.GetAiCostTotal() : 0,
            IsDevelopment = _settings.DevMode
        });
    }

    public Task<List<CreditLedgerEntry>> GetCreditLedgerAsync(int limit = 50)
    {
        var subj = _billing.DefaultSubject;
        return Task.FromResult(_db.GetLedger(subj.Type, subj.Id, limit));
    }

    public Task<int> RefillDevCreditsAsync()
    {
        // Returns 0 without refilling outside DevMode; otherwise it passes through the billing
        // service's returned value.
        if (!_settings.DevMode) return Task.FromResult(0);
        return Task.FromResult(_billing.RefillDevelopmentCredits());
    }

    // ── 原件状态与定位 ──

    /// <summary>返回某条证据对应的源文件当前状态与完整路径。</summary>
    public SourceResolution ResolveSource(long evidenceId)
    {
        var evidence = GetEvidenceById(evidenceId);
        // Unknown evidence resolves to Missing with an empty file name.
        if (evidence == null) return new SourceResolution { State = SourceResolution.SourceState.Missing, FileName = "" };
        var file = _db.GetFile(evidence.FileId);
        // A deleted file row counts as Missing even if the path still exists on disk.
        if (file == null || file.Deleted) return new SourceResolution { State = SourceResolution.SourceState.Missing, FileName = evidence.FileName };
        var full = GetFullPath(file);
        if (File.Exists(full)) return new SourceResolution { State = SourceResolution.SourceState.Available, FullPath = full, FileName = evidence.FileName };
        // When the file is absent and the archive root path contains OneDrive in any case, the
        // result is SyncUnavailable rather than Missing, and the expected path is kept.
        if (RootPath.Contains("OneDrive", StringComparison.OrdinalIgnoreCase))
            return new SourceResolution { State = SourceResolution.SourceState.SyncUnavailable, FullPath = full, FileName = evidence.FileName };
        return new SourceResolution { State = SourceResolution.SourceState.Missing, FileName = evidence.FileName };
    }

    private RecordEvidence? GetEvidenceById(long id)
    {
        // Linear scan over every record's evidence. ResolveSource, RelocateSourceAsync and
        // RemoveSourceAsync all look evidence up this way.
        foreach (var r in _db.GetRecords())
            foreach (var e in _db.GetRecordEvidence(r.RecordId))
                if (e.EvidenceId == id) return e;
        return null;
    }

    /// <summary>找回原件：用户手动选择新位置后把 evidence 指过去（留审计）。</summary>
    public async Task<bool> RelocateSourceAsync(long evidenceId, string newAbsolutePath)
    {
        var ev = GetEvidenceById(evidenceId);
        if (ev == null) return false;
        // 若用户选择的文件（如下载目录）不在档案根目录内，先把它复制进档案目录，
        // 之后所有路径都基于 relative_path。
        if (!newAbsolutePath.StartsWith(RootPath, StringComparison.OrdinalIgnoreCase))
        {
            var dest = Path.Combine(RootPath, Path.GetFileName(newAbsolutePath));
            int n = 2;
            // Name clashes get a numbered suffix starting at 2. For example, a.pdf then becomes
            // a(2).pdf, then a(3).pdf.
            while (File.Exists(dest)) { dest = Path.Combine(RootPath, $"{Path.GetFileNameWithoutExtension(newAbsolutePath)}({n}){Path.GetExtension(newAbsolutePath)}"); n++; }
            File.Copy(newAbsolutePath, dest);
            newAbsolutePath = dest;
        }
        // 先扫描收录新文件，再把 evidence 的 file_id 与文件名指向新文件。
        await ScanAsync();
        var rel = Path.GetRelativePath(RootPath, newAbsolutePath);
        var newFile = _db.GetFileByRelativePath(rel);
        // Returns false when the scan registered no file at the computed relative path; a file
        // copied above then stays in the root.
        if (newFile == null) return false;
        _db.UpdateEvidenceFilePath(evidenceId, newFile.FileId, newFile.Filename);
        return true;
    }

    /// <summary>移除原件：只移除该证据，不删除文件（父记录为空且仍为建议状态时自动隐藏）。</summary>
    public Task RemoveSourceAsync(long evidenceId)
    {
        var ev = GetEvidenceById(evidenceId);
        if (ev == null) return Task.CompletedTask;
        _db.DeleteRecordEvidence(evidenceId);
        var rec = _db.GetRecord(ev.RecordId);
        // Only a Candidate record left with no evidence is rejected. Confirmed or other records
        // keep their status even with zero evidence.
        if (rec != null && _db.GetRecordEvidence(rec.RecordId).Count == 0 && rec.Status == RecordStatus.Candidate)
            _db.UpdateRecordStatus(rec.RecordId, RecordStatus.Rejected);
        return Task.CompletedTask;
    }

    // ── 重建档案（只清可重建层）──

    /// <summary>备份数据库→清空派生层→重新扫描→重新整理（保留原件）。</summary>
    public async Task<RebuildResult> RebuildArchiveAsync(IProgress<AutoOrganizeState>? progress, CancellationToken ct)
    {
        var result = new RebuildResult();
        try
        {
            // 1) 重建前备份数据库
            var backupDir = Path.Combine(RootPath, ".lanvetec", "backups");
            Directory.CreateDirectory(backupDir);
            // The backup is taken before anything is cleared, and its name embeds a local
            // timestamp to the second, so repeated rebuilds do not overwrite each other within
            // different seconds.
            var backupPath = Path.Combine(backupDir, $"archive-v0.2-{DateTime.Now:yyyyMMdd-HHmmss}.db");
            _db.BackupTo(backupPath);
            result.BackupPath = backupPath;
            _lastBackupPath = backupPath;
            _log.Info("重建档案:已备份数据库到 " + backupPath);

            // 2) 清空可重建层
            _db.ClearDerivedData();

            // 3) 重新扫描（收录原件）
            await ScanAsync(ct: ct);

            // 4) 重新整理（重置 Auto 预算）
            ResetAutoBudget();
            // If the reset budget still runs out, PausedByBudget is set and the pause reason
            // becomes the message while Success stays true.
            var org = await AutoOrganizeAsync(progress, ct);
            result.FilesReanalyzed = org.Analyzed;
            result.NewRecords = org.NewRecords;
            result.PausedByBudget = org.PausedByBudget;
            result.Message = org.PausedByBudget ? org.PauseReason : null;
            result.Success = true;
        }
        catch (OperationCanceledException) { result.Success = false; result.Message = "重建已取消"; }
        catch (Exception ex) { _log.Error("重建档案失败", ex); result.Success = false; result.Message = ex.Message; }
        // Cancellation and other errors are reported in the result, not thrown. A backup path set
        // before the failure stays in the result.
        return result;
    }

    /// <summary>
    /// Returns null so later steps can answer when the query names no work fact family or is not an
    /// identity question. Otherwise it builds a no-AI answer with one line per personal and work
    /// family.
    /// </summary>
    private AskResult? TryAnswerWorkOrDualLocal(string query)
    {
        var workFamilies = SimpleQueryRouter.MatchedWorkFamilies(query);
        if (workFamilies.Count == 0) return null;
        // 非身份类问题留给后续流程
        if (SimpleQueryRouter.WouldAnswerNonIdentity(query)) return null;
        var personalFamilies = SimpleQueryRouter.MatchedPersonalFamilies(query);
        var federated = FederatedReader;
        bool workAvailable = federated?.WorkAvailable == true;
        var workRecords = new List<ArchiveRecord>();
        if (workAvailable)
        {
            // A failure reading work records is logged and treated as unavailable, giving an
            // Insufficient answer instead of an exception.
            try
            {
                workRecords = federated!.GetConfirmedRecords().Where(t => t.Domain == ArchiveDomain.Work).Select(t => t.Record).ToList();
            }
            catch (Exception ex)
            {
                _log.Warn("职场档案读取失败(本地回答退回诚实披露): " + ex.Message);
                workAvailable = false;
            }
        }
        if (!workAvailable)
        {
            // WorkConfigured decides between an inaccessible-folder message and a prompt to choose
            // a work folder.
            var answer = WorkConfigured
                ? "职场档案目录暂时无法访问，请检查文件夹是否可用。"
                : "职场档案还没有资料可以支持这个问题。\n可以在「我的档案 → 职场档案」里选择你的职场资料文件夹。";
            return new AskResult { Answer = answer, Outcome = AskOutcome.Insufficient, UsedAi = false };
        }
        var lines = new List<string>();
        var identities = _db.GetIdentity();
        foreach (var (pAttribute, pLabel) in personalFamilies)
        {
            var v = SimpleQueryRouter.PersonalFactValue(pAttribute, identities);
            lines.Add(v != null ? $"• 你的{pLabel}：{v}（个人档案）" : $"• 你的{pLabel}：个人档案里还没有确认过，请到「我的档案」补充。");
        }
        var (pendingCount, processingCount) = GetWorkIntelligenceStats();
        foreach (var (key, label) in workFamilies)
        {
            // A single value is stated, while several values show up to three and ask for
            // confirmation. With no value, the line says processing is unfinished when pending
            // plus processing is above zero, and otherwise says nothing is recorded.
            var vals = SimpleQueryRouter.WorkFactValues(key, workRecords);
            if (vals.Count == 1) lines.Add($"• {label}：{vals[0]}（职场档案）");
            else if (vals.Count > 1) lines.Add($"• {label}：职场档案中记录了多个可能值（{string.Join(" / ", vals.Take(3))}），请到「我的档案 → 职场档案」确认。");
            else if (pendingCount + processingCount > 0) lines.Add($"• {label}：职场档案还有资料没有整理完，稍后再问我一次。");
            else lines.Add($"• {label}：职场档案里还没有这方面的记录。");
        }
        if (lines.Count == 0) return null;
        // A single line drops its two-character bullet prefix via [2..]; several lines are joined
        // with newlines.
        var text = lines.Count == 1 ? lines[0][2..] : string.Join("\n", lines);
        // The hint about adding work files is appended only when no confirmed work records were
        // read and a work root path is set.
        if (workRecords.Count == 0 && !string.IsNullOrEmpty(WorkRootPath))
            text += "\n把职场资料放进职场档案目录后，我会自动整理，之后就能回答。";
        return new AskResult { Answer = text, Outcome = AskOutcome.Answered, UsedAi = false, AnswerSource = AskAnswerSource.Local };
    }

    private (int pending, int processing) GetWorkIntelligenceStats()
    {
        try
        {
            var wdb = FederatedReader?.WorkDatabase;
            if (wdb == null) return (0, 0);
            var stats = wdb.GetIntelligenceStats();
            // Takes the second and third items of the work stats tuple as pending and processing.
            // A missing work database or any failure yields (0, 0), so the caller treats work as
            // fully processed.
            return (stats.Item2, stats.Item3);
        }
        catch { return (0, 0); }
    }

    private (int total, int pending, int processing, int processed, int failed) GetIntelligenceStatsMerged()
    {
        var personal = _db.GetIntelligenceStats();
        try
        {
            var wdb = FederatedReader?.WorkDatabase;
            if (wdb != null)
            {
                var work = wdb.GetIntelligenceStats();
                // Adds the work database's five counts item by item to the personal ones. If the
                // work database is absent or reading it throws, only the personal counts are
                // returned.
                return (personal.Item1 + work.Item1, personal.Item2 + work.Item2, personal.Item3 + work.Item3, personal.Item4 + work.Item4, personal.Item5 + work.Item5);
            }
        }
        catch { }
        return personal;
    }
}
