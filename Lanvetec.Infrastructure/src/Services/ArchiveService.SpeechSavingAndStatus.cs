/*
 * Transcribes WAV audio through an AI provider, then logs usage and charges for it by audio
 * length. It turns a form-fill plan into save suggestions that flag conflicts with stored values,
 * and writes the values the user picks to identity entries, current-state entries or form-entry
 * records. It also builds deduplicated fact summaries, splits search queries into tokens, counts
 * candidate files, and assembles overview and status objects from database counters, scan metadata
 * and settings. Most methods are synchronous database calls wrapped in completed tasks.
 */
using System.Diagnostics;
using System.Text.Json;
using Lanvetec.Core.AI;
using Lanvetec.Core.Configuration;
using Lanvetec.Core.Models;
using Lanvetec.Core.Services;
using Lanvetec.Infrastructure.AI;
using Lanvetec.Infrastructure.Data;
using Lanvetec.Infrastructure.Logging;
using Lanvetec.Infrastructure.Scanning;
using static Lanvetec.Core.Configuration.AppConfig;

namespace Lanvetec.Infrastructure.Services;

public sealed partial class ArchiveService : IArchiveService
{
    // ---------------- 录音补充(ASR仅用于转文字) ----------------

    public async Task<string?> SpeechToTextAsync(byte[] wavBytes, CancellationToken ct)
    {
        // Null or empty audio returns null before a provider is created, so nothing is logged or
        // charged.
        if (wavBytes == null || wavBytes.Length == 0)
            return null;
        // A fresh 32-hex-digit id with no hyphens is passed to CreateProvider on every call.
        var provider = CreateProvider(Guid.NewGuid().ToString("N"));
        // The duration is computed before the call because it is sent in the request and also sets
        // the cost.
        var durationSec = EstimateWavDurationSeconds(wavBytes);
        var sw = Stopwatch.StartNew();
        try
        {
            // The request always declares wav at 16000 Hz, whatever the WAV header says.
            var resp = await provider.SpeechToTextAsync(new SpeechToTextRequest
            {
                AudioBase64 = Convert.ToBase64String(wavBytes),
                Format = "wav",
                SampleRate = 16000,
                DurationSeconds = durationSec,
            }, ct);
            sw.Stop();
            // Runs before the text check, so a mock call is logged even when it returns no text;
            // RecordMockUsage writes only for MockAIProvider.
            RecordMockUsage(provider, "speech_to_text", sw.ElapsedMilliseconds);
            // A blank transcript returns null, and no usage row is inserted and no charge is made.
            if (string.IsNullOrWhiteSpace(resp.Text))
                return null;
            // Cost is billed on at least 0.5 s and rounded to 6 decimals: 10 s gives 10 × 0.00006
            // = 0.0006, and 0.2 s gives 0.5 × 0.00006 = 0.00003.
            var cost = Math.Round(Math.Max(0.5, durationSec) * 0.00006, 6);
            try
            {
                // Any failure to insert the usage row is swallowed, so the transcript is still
                // returned; OutputTokens holds the character count of the untrimmed text.
                _db.InsertAiUsage(new AiUsage
                {
                    TaskId = "asr", Provider = provider.Name, Model = "qwen3-asr-flash",
                    Operation = "speech_to_text", InputTokens = 0, OutputTokens = resp.Text.Length,
                    LatencyMs = sw.ElapsedMilliseconds, RuntimeSeconds = sw.ElapsedMilliseconds / 1000.0,
                    EstimatedCostCny = cost, Success = true, CreatedAt = DateTime.Now,
                });
            }
            catch { }
            // Only non-mock providers are charged.
            if (provider.Name != "mock")
            {
                try
                {
                    // The reference is the lowercase hex SHA-256 of the audio, so the same audio
                    // always gives the same reference string.
                    var sha = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(wavBytes)).ToLowerInvariant();
                    // A billing failure is logged as a warning and not rethrown.
                    _billing.Charge(_billing.DefaultSubject, "speech_to_text", $"speech_to_text:{sha}", "语音转文字", cost);
                }
                catch (Exception ex) { _log.Warn($"ASR 扣费失败(不阻断业务)error={ex.Message}"); }
            }
            return resp.Text.Trim();
        }
        catch (AiException ex)
        {
            _log.Warn($"语音识别失败: {ex.Message}");
            // An AiException is rethrown unchanged so its code is kept; any other exception,
            // cancellation included, becomes an AiException with code ASR_FAILED.
            throw;
        }
        catch (Exception ex)
        {
            _log.Warn($"语音识别失败: {ex.Message}");
            throw new AiException("语音识别失败,请检查后端连接。", "ASR_FAILED");
        }
    }

    /// <summary>从WAV头读取采样率与数据长度,估算时长(秒)。非标准WAV退化为 bytes/32000。</summary>
    private static double EstimateWavDurationSeconds(byte[] wav)
    {
        try
        {
            if (wav.Length > 44)
            {
                // Reads the canonical RIFF offsets: sample rate at 24, byte rate at 28, and data
                // size at 40, which assumes the data chunk follows a 16-byte fmt chunk. For 16 kHz
                // mono 16-bit audio the byte rate is 32000, so a data size of 64000 gives 2.0 s.
                var sampleRate = BitConverter.ToInt32(wav, 24);
                var byteRate = BitConverter.ToInt32(wav, 28);
                var dataSize = BitConverter.ToInt32(wav, 40);
                if (byteRate > 0 && sampleRate > 0)
                    return (double)dataSize / byteRate;
            }
            // Used when the buffer is 44 bytes or shorter, or when either rate is not positive; it
            // assumes 32000 bytes per second.
            return wav.Length / 32000.0; // 16kHz 单声道 16bit
        }
        catch
        {
            return wav.Length / 32000.0;
        }
    }

    // ---------------- 自动填表:保存建议 / 本人补充保存 ----------------

    /// <summary>
    /// 构造填表结果中"可保存的值"候选:排除空值、阻断/不确定项以及未确认的主观自评;
    /// 与当前台或档案的值不一致时标记冲突。
    /// </summary>
    public Task<List<SaveSuggestion>> BuildSaveSuggestionsAsync(FillPlan plan)
    {
        var result = new List<SaveSuggestion>();
        // 只填当前台信息(至今为止的真相);历史展示里的旧值不进建议。
        var currentStates = _db.GetCurrentStates().ToDictionary(cs => cs.Key, cs => cs.Value);
        foreach (var item in plan.Items)
        {
            var userValue = item.UserValue;
            // Items without a user value are skipped even when the plan proposed a value.
            if (string.IsNullOrWhiteSpace(userValue)) continue;
            // True when the plan had its own value and the user entered a different one after
            // Normalize.
            var chosen = !string.IsNullOrWhiteSpace(item.Value)
                         && Normalize(item.Value) != Normalize(userValue);
            // An unconfirmed item survives only if it came from the archive, was selected by the
            // user, or was changed from the proposed value.
            if (!item.UserConfirmed
                && item.Source is not (FillSource.FromArchive or FillSource.UserSelected)
                && !chosen) continue;
            // Blocked and unsure items are dropped even when confirmed.
            if (item.Status is FieldStatus.Blocked or FieldStatus.Unsure) continue;
            // 主观自评(专业均分/学分绩点/总学分)只在本次有作用,不记档(共识)。
            if (IsSubjectiveLabel(item.Label)
                && item.SaveKind == SaveValueKind.Subjective && !item.UserConfirmed) continue;
            // An explicit ArchiveKey wins over the label mapping; with no key at all the kind
            // falls back to Subjective and no conflict check runs.
            var key = item.ArchiveKey ?? TryMapLabel(item.Label)?.Key;
            var kind = key != null ? SaveKindOf(key) : SaveValueKind.Subjective;
            var suggestion = new SaveSuggestion
            {
                Label = item.Label,
                Value = userValue,
                Kind = kind,
                ArchiveKey = key,
                ObservedAt = kind == SaveValueKind.Current ? DateTime.Now : null,
            };
            // 冲突判定:当前台/档案有值且与本次填写不同,填表当下让本人裁决,不静默覆盖。
            if (key != null)
            {
                string? archive = null;
                // Confirmed identity is consulted only when no current state exists for the key,
                // so a current-state value takes precedence.
                if (!currentStates.TryGetValue(key, out archive))
                {
                    var ident = _db.GetIdentityKey(key);
                    if (ident != null && ident.VerificationStatus == "confirmed") archive = ident.Value;
                }
                // A differing stored value only flags the suggestion; the suggestion still carries
                // the user's value and is added. A value that is equal after Normalize raises no
                // flag.
                if (archive != null && Normalize(archive) != Normalize(userValue))
                {
                    suggestion.DiffersFromArchive = true;
                    suggestion.ArchiveValue = archive;
                }
            }
            result.Add(suggestion);
        }
        return Task.FromResult(result);
    }

    /// <summary>
    /// 保存本人在填表环节确认的值:身份项进档案(confirmed),其余事实进 records 或当前信息项。
    /// 仅本次使用的值与空值跳过。
    /// </summary>
    public Task<int> SaveSelectedValuesAsync(FillPlan plan, IEnumerable<SaveSelection> selections)
    {
        // Counts only the selections actually written.
        var count = 0;
        foreach (var sel in selections)
        {
            // Task-only values and blank values are never persisted.
            if (sel.TaskOnlyUse || string.IsNullOrWhiteSpace(sel.Value)) continue;
            switch (sel.Kind)
            {
                // Identity selections with a listed identity key go to the identity table as
                // confirmed with confidence 1.0; other keys go to a form-entry record. Subjective
                // selections and selections without a key match no case and are not counted.
                case SaveValueKind.Identity when sel.ArchiveKey != null:
                    // 学号/姓名/性别等身份项:直接写档(已是 confirmed 的本人基础信息)。
                    if (IdentityKeys.Contains(sel.ArchiveKey))
                        _db.UpsertIdentity(sel.ArchiveKey, sel.Value, "confirmed", 1.0, null, "填表确认");
                    else
                        SaveToRecord(sel.ArchiveKey, sel.Value);
                    count++;
                    break;
                case SaveValueKind.Current when sel.ArchiveKey != null:
                    // 会变化的事实:进"信息项"(仅当前台,不累计)。
                    var now = DateTime.Now;
                    // Observed and updated share one timestamp, the source is tagged form_fill,
                    // and the entry replaces any earlier value for the key.
                    _db.UpsertCurrentState(sel.ArchiveKey, sel.Value, now, now, "form_fill");
                    count++;
                    break;
            }
        }
        return Task.FromResult(count);
    }

    private void SaveToRecord(string key, string value)
    {
        // Updates the first confirmed FormEntry record that already holds this key, with its title;
        // records from documents are never overwritten. If none exists, a new FormEntry record is
        // created, so repeated saves of one key do not pile up records.
        var existing = _db.GetRecords(RecordStatus.Confirmed).FirstOrDefault(r => r.RecordType == RecordType.FormEntry && r.Attributes().ContainsKey(key));
        if (existing != null)
        {
            var attrs = existing.Attributes();
            attrs[key] = value;
            _db.UpdateRecordAttributes(existing.RecordId, attrs, $"本人补充:{key}={value}");
            return;
        }
        // A new record is confirmed with full confidence and is attributed to the user; its
        // signature is derived from the type, the key and the single attribute.
        var rec = new ArchiveRecord
        {
            RecordType = RecordType.FormEntry,
            Title = $"本人补充:{key}={value}",
            Status = RecordStatus.Confirmed,
            Confidence = 1.0,
            SubjectIsUser = true,
            Signature = RecordEngine.ComputeSignature(RecordType.FormEntry, key, new Dictionary<string, string> { [key] = value }),
            CreatedAt = DateTime.Now,
            UpdatedAt = DateTime.Now,
        };
        // Attributes are set through SetAttributes after construction rather than in the
        // initializer.
        rec.SetAttributes(new Dictionary<string, string> { [key] = value });
        _db.InsertRecord(rec);
    }

    // ---------------- 任务与成本 ----------------

    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Writes a ledger entry only for MockAIProvider, with an empty TaskId and no cost.
    /// </summary>
    private void RecordMockUsage(IAIProvider provider, string operation, long latencyMs = 0)
    {
        if (provider is MockAIProvider)
        {
            _ledger.Record(new AiUsage
            {
                TaskId = "", Provider = provider.Name, Model = provider.Model,
                Operation = operation, LatencyMs = latencyMs,
                RuntimeSeconds = latencyMs / 1000.0, Success = true, CreatedAt = DateTime.Now,
            });
        }
    }

    // ---------------- 类型关键词 ----------------

    private static readonly (string kind, string[] recordTypes, string[] titleLike)[] KindKeywordTable =
    {
        ("社保", new[] { "social_security_card" }, new[] { "社会保障" }),
        ("身份证", new[] { "id_card" }, new[] { "居民身份证" }),
        ("银行卡", new[] { "bank_card" }, new[] { "借记卡", "信用卡", "一卡通" }),
        ("学生证", new[] { "student_id_card", "student_id" }, Array.Empty<string>()),
        ("录取", new[] { "admission_letter" }, Array.Empty<string>()),
        ("毕业证", new[] { "certificate" }, new[] { "毕业证书" }),
        ("获奖证书", new[] { "award_certificate", "certificate" }, new[] { "获奖" }),
        ("荣誉证书", new[] { "award_certificate" }, new[] { "荣誉" }),
        ("成绩单", new[] { "transcript" }, Array.Empty<string>()),
        ("驾驶证", new[] { "driver_license" }, new[] { "驾照" }),
        ("营业执照", new[] { "business_license" }, Array.Empty<string>()),
        ("证书", new[] { "award_certificate", "certificate" }, Array.Empty<string>()),
        ("证件", new[] { "id_card", "social_security_card", "student_id_card", "driver_license", "certificate", "business_license" }, Array.Empty<string>()),
    };

    private static readonly string[] FallbackEligibleMarkers =
        { "单位", "公司", "名称", "教师", "老师", "导师", "部门", "职位", "职务", "岗位",
          "项目", "团队", "年份", "学校", "专业", "学历", "证书", "编号", "地址", "电话",
          "邮箱", "机构", "组织", "时间", "日期" };

    /// <summary>
    /// Tokenize removes these as plain substrings rather than whole words, so a single-character
    /// word such as 是 is cut out of any longer phrase.
    /// </summary>
    private static readonly string[] StopWords =
        { "我", "的", "哪里", "哪儿", "怎么", "怎样", "如何", "帮我", "请", "找", "一下", "哪些",
          "什么", "吗", "呢", "在", "是", "有", "查", "找到", "查找", "着", "了", "过", "吧", "啊" };

    // ---------------- 事实提取 ----------------

    private List<FactSummary> BuildFactSummaries(List<ArchiveRecord> records)
    {
        // The accumulator carries the output list and the dedup set, and is passed by ref to every
        // AddFactSummary call.
        var acc = new FactAccumulator
        {
            list = new List<FactSummary>(),
            seen = new HashSet<string>(),
        };
        foreach (var r in records)
        {
            // The category is the lowercase enum name of the record type.
            var cat = r.RecordType.ToString().ToLowerInvariant();
            // Award records also contribute their title as a fact under award/award.
            if (r.RecordType == RecordType.Award)
                AddFactSummary("award", "award", r.Title, ref acc);
            foreach (var (key, value) in r.Attributes())
                AddFactSummary(cat, key, value, ref acc);
        }
        // Only confirmed identity entries are added, under basic_info; any triple already seen in
        // the records is not repeated.
        foreach (var ident in _db.GetIdentity().Where(x => x.VerificationStatus == "confirmed"))
            AddFactSummary("basic_info", ident.Key, ident.Value, ref acc);
        return acc.list;
    }

    /// <summary>统计候选:按分层计数(跳过已过滤/忽略/移除的文件)。</summary>
    private (int eligible, int excluded) SummarizeCandidates()
    {
        var eligible = 0;
        var excluded = 0;
        // Files with a skipped status are ignored, and tiers other than Eligible and Excluded are
        // not counted in either total.
        foreach (var f in _db.GetFiles(false).Select(CandidateScreener.ToCandidate))
        {
            if (f.Status is FileStatus.AutoFiltered or FileStatus.IGNORED
                or FileStatus.Removed or FileStatus.Missing) continue;
            if (f.Tier == CandidateTier.Eligible) eligible++;
            else if (f.Tier == CandidateTier.Excluded) excluded++;
        }
        return (eligible, excluded);
    }

    internal static List<string> Tokenize(string query)
    {
        var q = query;
        // Stop words are replaced by spaces in array order, which splits phrases where they
        // occurred.
        foreach (var w in StopWords) q = q.Replace(w, " ");
        // Splits on whitespace and on both ASCII and full-width punctuation, then drops tokens
        // shorter than 2 characters.
        var tokens = q.Split(new[] { ' ', '\t', '\n', ',', '。', '?', '!', '、', ';', ':', ',', '.', '?', '!', ';', ':' },
                StringSplitOptions.RemoveEmptyEntries)
            .Where(t => t.Length >= 2).ToList();
        var subs = new List<string>();
        foreach (var t in tokens)
        {
            // Tokens of 5 or more characters made entirely of CJK Unified Ideographs (U+4E00 to
            // U+9FFF) also yield every overlapping pair: 毕业证书编号 gives 毕业, 业证, 证书, 书编 and 编号.
            if (t.Length <= 4) continue;
            if (t.All(c => c >= 0x4e00 && c <= 0x9fff))
                for (var i = 0; i + 2 <= t.Length; i++) subs.Add(t.Substring(i, 2));
        }
        tokens.AddRange(subs);
        // Original tokens come first, then the pairs; Distinct keeps the first occurrence, and at
        // most 12 tokens are returned.
        return tokens.Distinct().Take(12).ToList();
    }

    /// <summary>
    /// These accessors run the database call synchronously and return a completed task.
    /// </summary>
    public Task<List<TaskRecord>> GetRecentTasksAsync(int limit = 20) => Task.FromResult(_db.GetRecentTasks(limit));
    public Task<List<AiUsage>> GetAiUsageAsync(int limit = 300) => Task.FromResult(_db.GetAiUsage(limit));
    public Task<CostSummary> GetCostSummaryAsync() => Task.FromResult(_db.GetCostSummary());

    public Task<List<DocumentAnalysis>> GetAnalysisAsync(long fileId) => Task.FromResult(_db.GetAnalysis(fileId));

    public Task<(int Total, int Indexed, int Analyzed, int NeedingAnalysis, int PendingRecords)> GetFileStatsAsync()
        => Task.FromResult(_db.GetFileStats());

    public async Task<ArchiveOverview> GetOverviewAsync()
    {
        // Only the total, analyzed and pending counts are used here.
        var (totalFiles, _, analyzedFiles, pendingFiles, _) = _db.GetFileStats();
        var (confirmedRecords, candidateRecords, _, _) = _db.GetRecordStats();
        var anchorName = IdentityAnchorName();
        var overview = new ArchiveOverview
        {
            TotalFiles = totalFiles, AnalyzedFiles = analyzedFiles, PendingFiles = pendingFiles,
            ConfirmedRecords = confirmedRecords, CandidateRecords = candidateRecords,
            OpenConflicts = _db.CountOpenConflicts(), FailedFiles = _db.GetAnalysisFailures().Count,
            AutoState = ReadAutoState(), IdentityAnchorName = anchorName,
        };
        // An idle state is reported as paused_user, with Total set to the pending count, when
        // files await analysis; otherwise it is reported as done.
        if (overview.AutoState.Phase == "idle")
        {
            overview.AutoState = overview.PendingFiles > 0
                ? new AutoOrganizeState { Phase = "paused_user", Total = overview.PendingFiles, Processed = 0 }
                : new AutoOrganizeState { Phase = "done" };
        }
        return overview;
    }

    public Task<ArchiveStatus> GetStatusAsync()
    {
        // DatabaseOk starts true and becomes false only if reading the metadata, the scan JSON or
        // the file stats throws.
        var status = new ArchiveStatus { RootExists = HasRoot, DatabaseOk = true, AiMode = _settings.AiProvider };
        try
        {
            var last = _db.GetMeta("last_scan_at");
            // An unparsable timestamp leaves LastScanAt and MinutesSinceLastScan unset.
            if (!string.IsNullOrEmpty(last) && DateTime.TryParse(last, out var dt))
            {
                status.LastScanAt = dt;
                status.MinutesSinceLastScan = (int)(DateTime.Now - dt).TotalMinutes;
            }
            var resJson = _db.GetMeta("last_scan_result");
            if (!string.IsNullOrEmpty(resJson))
            {
                // Malformed JSON throws here and is caught below, which marks the database as not
                // OK.
                using var doc = JsonDocument.Parse(resJson);
                status.NewSinceLastScan = ReadInt(doc, "added");
                status.ChangedSinceLastScan = ReadInt(doc, "changed");
                status.RemovedSinceLastScan = ReadInt(doc, "removed");
            }
            var (totalFiles, _, analyzedFiles, pendingFiles, _) = _db.GetFileStats();
            status.TotalFiles = totalFiles;
            status.AnalyzedFiles = analyzedFiles;
            status.PendingAnalysis = pendingFiles;
        }
        catch (Exception ex) { _log.Error("获取状态失败", ex); status.DatabaseOk = false; }
        // Any provider name other than the three listed leaves the AI fields at their defaults.
        switch (_settings.AiProvider)
        {
            case "mock":
                status.AiModel = "mock"; status.AiAvailable = true; status.AiStatusText = "Mock(离线)"; break;
            case "direct":
                status.AiModel = _settings.AiTextModel;
                // direct 模式下没有配置测试凭据就是不可用。
                status.AiAvailable = DashScopeTestCredential.IsConfigured;
                status.AiStatusText = status.AiAvailable ? $"本机真实Qwen({_settings.AiTextModel})" : "本机真实Qwen(未配置测试凭据)";
                break;
            case "http":
                status.AiModel = "qwen-plus";
                // Availability in http mode only checks that a URL is set; the backend is not
                // contacted.
                status.AiAvailable = !string.IsNullOrWhiteSpace(_settings.BackendUrl);
                status.AiStatusText = status.AiAvailable ? "路线三后端(未验证)" : "路线三后端(未配置地址)";
                break;
        }
        return Task.FromResult(status);
    }

    /// <summary>
    /// A missing or non-numeric property reads as 0.
    /// </summary>
    private static int ReadInt(JsonDocument doc, string prop)
        => doc.RootElement.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;


    /// <summary>
    /// The ellipsis is added after the cut, so the result can be max + 3 characters long: "abcdef"
    /// with max 3 becomes "abc...".
    /// </summary>
    private static string Truncate(string s, int max) => s.Length > max ? s[..max] + "..." : s;

    /// <summary>按文件扩展名返回图片 MIME。</summary>
    private static string MimeFor(string ext) => ext switch
    {
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".bmp" => "image/bmp",
        ".webp" => "image/webp",
        ".gif" => "image/gif",
        _ => "image/jpeg",
    };

    /// <summary>
    /// Thin wrappers that route file-path, record and evidence access through the database and path
    /// helpers.
    /// </summary>
    private string GetFullPathOf(ArchiveFile f) => GetFullPath(f);
    private List<ArchiveRecord> LoadConfirmedRecords() => _db.GetRecords(RecordStatus.Confirmed);
    private void SaveRecordAttributes(long id, Dictionary<string, string> attrs) => _db.UpdateRecordAttributes(id, attrs);
    private List<RecordEvidence> LoadRecordEvidence(long id) => _db.GetRecordEvidence(id);

    /// <summary>按标签匹配生成一个问题组;有匹配的标签才加入。</summary>
    private static void AddQuestionGroup(string title, Func<string, bool> match,
        string[] questions, FormQuestionsResponse resp, List<string> allLabels)
    {
        // Matching labels keep their order in allLabels, and a group with no matching labels is
        // not added.
        var labels = allLabels.Where(match).ToList();
        if (labels.Count == 0) return;
        resp.Groups.Add(new QuestionGroup { Title = title, Fields = labels, Questions = questions.ToList() });
    }

    /// <summary>事实摘要去重后加入列表;空值跳过。</summary>
    private static void AddFactSummary(string cat, string key, string value, ref FactAccumulator s)
    {
        // Deduplicates on the category, key and value joined by '|'; an empty value returns before
        // it is added to the seen set.
        var dedupKey = $"{cat}|{key}|{value}";
        if (value.Length == 0 || !s.seen.Add(dedupKey)) return;
        s.list.Add(new FactSummary { Category = cat, Key = key, Value = value });
    }
}
