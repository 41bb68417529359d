/*
 * Turns an AI form-understanding response into FillPlan items for a Word form's discovered
 * regions. ApplyDocxPlan matches each AI field to an inventory region, first by region id and then
 * by normalized label. It handles regions owned by others or needing a signature, then branches on
 * the AI's source type. AI-claimed archive values are kept only after FactProvenanceGuard finds
 * evidence. Anything else goes through TryLocalArchiveMatchFederated, which uses the work archive
 * when it is available and the personal database otherwise. A broad retrieval fallback comes next,
 * and manual input is the last resort. The Apply* helpers set Source, Status, SourceNote and
 * Provenance together so each outcome stays consistent.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Linq;
using Lanvetec.Core.AI;
using Lanvetec.Core.Configuration;
using Lanvetec.Core.Models;
using Lanvetec.Core.Services;
using Lanvetec.Infrastructure.Archive;
using Lanvetec.Infrastructure.Forms;
using Lanvetec.Infrastructure.Data;
using Lanvetec.Infrastructure.Logging;

namespace Lanvetec.Infrastructure.Services
{
    public sealed partial class ArchiveService : IArchiveService
    {
        /// <summary>
        /// Adds one FillItem per AI field that resolves to a region not yet flagged Classified.
        /// Unresolved fields become warnings instead of items, and a second AI field landing on an
        /// already classified region is dropped without any message.
        /// </summary>
        private void ApplyDocxPlan(FillPlan plan, FormUnderstandingResponse resp,
            DocxFieldInventory inventory, string snapPath)
        {
            plan.StructureNote = resp.StructureNote;
            foreach (var m in resp.Missing) plan.MissingSummaries.Add(m);
            // Subjective entries go into MissingSummaries like missing ones, with a suffix asking
            // the user to supply the text or let the AI draft it.
            foreach (var s in resp.Subjective) plan.MissingSummaries.Add(s + "(需要你补充/AI起草)");
            foreach (var w in resp.Warnings) plan.Warnings.Add(w);

            // Only regions with a non-empty FieldId are indexed, and those ids must be unique,
            // because ToDictionary throws on a repeated key.
            var byId = inventory.Regions.Where(r => r.FieldId.Length > 0)
                .ToDictionary(r => r.FieldId, r => r);
            // Labels are grouped by their normalized form and the first region in each group wins.
            // When two regions share a label, only the first can be reached by name.
            var byLabel = inventory.Regions.Where(r => r.LabelText.Length > 0)
                .GroupBy(r => AppConfig.Normalize(r.LabelText))
                .ToDictionary(g => g.Key, g => g.First());

            foreach (var f in resp.Fields)
            {
                DocxFieldRegion? region = null;
                // A RegionId that is present but not found in byId still falls through to the
                // label lookup, so a bad id does not lose the field.
                if (!string.IsNullOrWhiteSpace(f.RegionId)
                    && byId.TryGetValue(f.RegionId.Trim(), out var r)) region = r;
                else
                {
                    var key = AppConfig.Normalize(f.FieldName);
                    // A name that normalizes to an empty string skips the lookup and leaves region
                    // null, so the field ends up in the warning path below.
                    if (key.Length > 0) byLabel.TryGetValue(key, out region);
                }
                if (region == null)
                {
                    plan.Warnings.Add($"AI 建议字段「{f.FieldName}」未在结构发现清单中,已忽略。");
                    continue;
                }
                // Region flags are set by MarkRegionClassified after an item is added, so only the
                // first AI field resolving to a region produces an item.
                if (region.Classified) continue;

                // The region's normalized label is preferred. The trimmed raw label is used only
                // when LabelText is empty, and the AI field name is passed as a second input.
                var label = FormLabelResolver.Resolve(
                    region.LabelText.Length > 0 ? region.LabelText : region.RawLabelText.Trim(),
                    f.FieldName);

                var item = new FillItem
                {
                    Label = label,
                    Location = region.WritableTarget,
                    RegionType = region.RegionType,
                    Options = region.Options.ToList(),
                    RegionContext = region.ContextText,
                    MaxLengthHint = region.RegionType == DocxRegionType.TextLimited
                        ? EstimateMaxChars(region) : null,
                    Confidence = f.Confidence,
                    SourceRecordIds = f.SourceIds,
                    Suggestion = f.Suggestion,
                    NeedsUserInput = f.NeedsUserInput,
                    Owner = ParseOwner(f.Owner),
                };
                // Input kind and options are applied before the ownership checks, so skipped and
                // signature items carry them too.
                ApplyInputKindAndOptions(item, label, f.FieldKind, f.Options, region);

                // 机构联系人/介绍人：本人不填
                if (item.Owner is FieldOwner.OrgContact or FieldOwner.Referee)
                {
                    // Nothing is filled for contact or referee fields. A referee field gets a
                    // fixed note, while an org-contact field gets a note chosen from the region's
                    // surrounding text.
                    item.Source = FillSource.None;
                    item.Status = FieldStatus.Skipped;
                    item.SourceNote = item.Owner == FieldOwner.Referee
                        ? "该栏目应由培养联系人/介绍人填写,已保留空白"
                        : OrgFieldCopy.NoteFor(region.ContextText);
                    item.RegionId = region.FieldId;
                    MarkRegionClassified(region, item);
                    plan.Items.Add(item);
                    continue;
                }

                // The candidate's own fields are kept as signature placeholders with no value, and
                // the loop continues without checking any source type.
                if (item.Owner == FieldOwner.Candidate)
                {
                    item.Source = FillSource.None;
                    item.Status = FieldStatus.NeedsSignature;
                    item.SourceNote = "需本人手写签名,已保留位置";
                    item.RegionId = region.FieldId;
                    MarkRegionClassified(region, item);
                    plan.Items.Add(item);
                    continue;
                }

                var srcType = f.SourceType;

                // The AI's SourceType string picks the branch, and any unrecognized or missing
                // value goes to the default case.
                switch (srcType)
                {
                    case "canonical_profile":
                    case "archive_record":
                        var (archRecsCP, archIdentsCP) = FederatedEvidence();
                        // The AI's value is never trusted as given. It is checked against fact
                        // summaries, records and identities from the federated evidence, and only
                        // an accepted check is used.
                        var provenanceCheck = FactProvenanceGuard.VerifyAiFactValue(f.Value,
                            BuildFactSummaries(archRecsCP), archRecsCP, archIdentsCP);
                        if (provenanceCheck.Accepted)
                        {
                            item.Source = FillSource.Archive;
                            // The stored value is the evidence value returned by the guard, not
                            // the AI's text, and the record ids are replaced with those backing
                            // the evidence.
                            item.Value = provenanceCheck.EvidenceValue;
                            item.SourceRecordIds = provenanceCheck.RecordIds;
                            // When the label maps to no config key, the ?? default makes cpKey
                            // null and identity normalization is skipped.
                            var (_, cpKey) = AppConfig.TryMapLabel(label) ?? default;
                            if (cpKey != null && AppConfig.IdentityKeys.Contains(cpKey))
                            {
                                // Identity values are normalized by key. If normalization changed
                                // the text, the status becomes Transformed instead of Ok, and
                                // ArchiveKey and SaveKind are recorded.
                                var nv = ValueNormalizer.NormalizeIdentityValue(cpKey, item.Value ?? "");
                                item.Value = nv.Value;
                                item.Status = nv.Transformed ? FieldStatus.Transformed : FieldStatus.Ok;
                                item.ArchiveKey = cpKey;
                                item.SaveKind = AppConfig.SaveKindOf(cpKey);
                            }
                            else
                            {
                                item.Status = FieldStatus.Ok;
                            }

                            item.Provenance = new FactProvenance
                            {
                                State = FactState.Exact,
                                Field = label,
                                SemanticPath = item.SemanticPath,
                                Confidence = f.Confidence,
                            };
                            item.Provenance.RecordIds.AddRange(provenanceCheck.RecordIds);
                            item.SourceNote = "来自已确认个人资料(AI匹配,已核对证据)";
                        }
                        else
                        {
                            // After a rejection, a local match is tried from the label and the AI
                            // field name alone, ignoring the rejected value.
                            var localMatch = TryLocalArchiveMatchFederated(label, f.FieldName);
                            if (localMatch.FromArchive && localMatch.Value != null)
                            {
                                ApplyLocalMatch(item, localMatch, label);
                            }
                            else if (localMatch.ConflictValues.Count > 1 || localMatch.CrossDomainCandidates.Count > 1)
                            {
                                ApplyLocalConflict(item, localMatch, label);
                            }
                            else
                            {
                                // The rejected value is not kept. The item asks the user for
                                // input, provenance is Absent, and a warning quotes the AI value
                                // cut to 24 characters.
                                item.Status = FieldStatus.NotFoundArchive;
                                item.Source = FillSource.User;
                                item.NeedsUserInput = true;
                                item.Suggestion = "AI 匹配的值没有档案证据，已拒绝；请核实后输入。";
                                item.SourceNote = NoMatchNote(localMatch);
                                item.Provenance = new FactProvenance
                                {
                                    State = FactState.Absent,
                                    Field = label,
                                    SemanticPath = item.SemanticPath,
                                };
                                plan.Warnings.Add(
                                    $"AI 为「{label}」匹配的值「{TruncateForLog(f.Value)}」无档案证据，已拒绝（不采用）。");
                            }
                        }
                        break;
                    case "list_from_archive":
                        var (archRecsList, archIdentsList) = FederatedEvidence();
                        // Blank entries are removed, and a single Value is used only when no list
                        // entry remains. With Values ["A", " ", "B"] where A verifies and B does
                        // not, verified is ["A"] and one warning is added for B.
                        var rawVals = f.Values.Where(v => !string.IsNullOrWhiteSpace(v)).ToList();
                        if (rawVals.Count == 0 && !string.IsNullOrWhiteSpace(f.Value))
                            rawVals.Add(f.Value);
                        var verified = new List<string>();
                        foreach (var rv in rawVals)
                        {
                            // Each list entry is verified on its own, and the fact summaries are
                            // rebuilt for every entry.
                            var vr = FactProvenanceGuard.VerifyAiFactValue(rv,
                                BuildFactSummaries(archRecsList), archRecsList, archIdentsList);
                            if (vr.Accepted)
                                verified.Add(vr.EvidenceValue ?? rv);
                            else
                                plan.Warnings.Add($"AI 为「{label}」列表返回的值「{TruncateForLog(rv)}」无档案证据，已剔除。");
                        }

                        item.Source = verified.Count > 0 ? FillSource.Archive : FillSource.User;
                        // With nothing verified, Value is left empty.
                        // Status is then NotFoundArchive and NeedsUserInput is set, so the user
                        // has to act.
                        item.Value = verified.Count > 0 ? verified[0] : null;
                        // RowValues holds every verified entry, while Value holds only the first.
                        item.RowValues = verified;
                        item.Status = verified.Count > 0 ? FieldStatus.Ok : FieldStatus.NotFoundArchive;
                        item.NeedsUserInput = verified.Count == 0;
                        item.Provenance = new FactProvenance
                        {
                            State = verified.Count > 0 ? FactState.Exact : FactState.Absent,
                            Field = label,
                            SemanticPath = item.SemanticPath,
                        };
                        // The evidence domain note is looked up for the first verified value only.
                        // When the lookup returns null, a generic archive note is used instead.
                        item.SourceNote = verified.Count > 0
                            ? (EvidenceDomainNote(verified[0]) ?? "来自档案记录(已核对证据)")
                            : "AI 列表值无档案证据，已拒绝";
                        break;
                    case "ai_draft":
                        // Draft fields get no value here. The owner is overwritten to JointLater
                        // whatever the AI reported, and the item is flagged as draftable.
                        item.Source = FillSource.Subjective;
                        item.Status = FieldStatus.NotFoundSubjective;
                        item.Owner = FieldOwner.JointLater;
                        item.NeedsUserInput = true;
                        item.IsDraftable = true;
                        break;
                    case "user_input":
                        // Even when the AI asks for user input, the archive is tried first, then
                        // the retrieval fallback, and only then manual entry.
                        var localMatchUser = TryLocalArchiveMatchFederated(label, f.FieldName);
                        if (localMatchUser.FromArchive && localMatchUser.Value != null)
                        {
                            ApplyLocalMatch(item, localMatchUser, label);
                        }
                        else if (localMatchUser.ConflictValues.Count > 1
                                 || localMatchUser.CrossDomainCandidates.Count > 1)
                        {
                            ApplyLocalConflict(item, localMatchUser, label);
                        }
                        else
                        {
                            if (!TryApplyFormRetrievalFallback(item, label, f.FieldName))
                            {
                                item.Source = FillSource.User;
                                item.Status = FieldStatus.NotFoundArchive;
                                item.NeedsUserInput = true;
                                // The AI's suggestion is kept when it is not empty, and a generic
                                // prompt is used otherwise.
                                item.Suggestion = string.IsNullOrEmpty(f.Suggestion) ? "请直接输入" : f.Suggestion;
                                item.SourceNote = NoMatchNote(localMatchUser);
                            }
                        }
                        break;
                    default:
                        // Same chain as user_input, except the manual-entry prompt is always the
                        // generic one and the AI suggestion is ignored.
                        var localMatchUnknown = TryLocalArchiveMatchFederated(label, f.FieldName);
                        if (localMatchUnknown.FromArchive && localMatchUnknown.Value != null)
                        {
                            ApplyLocalMatch(item, localMatchUnknown, label);
                        }
                        else if (localMatchUnknown.ConflictValues.Count > 1
                                 || localMatchUnknown.CrossDomainCandidates.Count > 1)
                        {
                            ApplyLocalConflict(item, localMatchUnknown, label);
                        }
                        else if (!TryApplyFormRetrievalFallback(item, label, f.FieldName))
                        {
                            item.Source = FillSource.User;
                            item.Status = FieldStatus.NotFoundArchive;
                            item.NeedsUserInput = true;
                            item.Suggestion = "请直接输入";
                            item.SourceNote = NoMatchNote(localMatchUnknown);
                        }
                        break;
                }

                // Common tail for every switch branch, since the ownership branches above already
                // returned early.
                item.RegionId = region.FieldId;
                MarkRegionClassified(region, item);
                plan.Items.Add(item);
            }
        }

        /// <summary>
        /// Returns "" for null or whitespace, the trimmed text when it is 24 characters or fewer,
        /// and otherwise the first 24 characters plus an ellipsis; a 30-character value becomes 24
        /// characters followed by "…".
        /// </summary>
        private static string TruncateForLog(string? s)
        {
            if (string.IsNullOrWhiteSpace(s)) return "";
            var t = s.Trim();
            return t.Length <= 24 ? t : t[..24] + "…";
        }

        private FormArchiveMatcher.Match TryLocalArchiveMatch(string sourceLabel, string aiLabel)
        {
            // Only confirmed identity entries are used. When a key has several, the one with the
            // latest UpdatedAt supplies the value.
            var identity = _db.GetIdentity().Where(x => x.VerificationStatus == "confirmed")
                .GroupBy(x => x.Key)
                .ToDictionary(g => g.Key, g => g.OrderByDescending(x => x.UpdatedAt).First().Value);
            var records = _db.GetRecords(status: RecordStatus.Confirmed);
            // Current states are keyed by Key, and each value is paired with ObservedAt so the
            // matcher can judge how fresh it is.
            var states = _db.GetCurrentStates().ToDictionary(
                cs => cs.Key, cs => (cs.Value, cs.ObservedAt));
            return FormArchiveMatcher.TryMatch(sourceLabel, aiLabel, identity, records, states);
        }

        private FederatedFormArchiveMatcher.FederatedMatch TryLocalArchiveMatchFederated(
            string sourceLabel, string aiLabel)
        {
            // The domain preference is computed from both labels before choosing a matcher, and
            // only the federated path uses it.
            var preference = FormDomainPreferenceClassifier.Classify(sourceLabel, aiLabel);
            // The federated matcher runs only when the reader exists and reports WorkAvailable. On
            // an exception it logs a warning and falls through to the personal archive, so form
            // filling continues.
            if (FederatedReader is { WorkAvailable: true } fed)
            {
                try
                {
                    var all = fed.GetFormMatchData();
                    return FederatedFormArchiveMatcher.TryMatch(
                        sourceLabel, aiLabel, all, preference);
                }
                catch (Exception ex)
                {
                    _log.Warn("职场档案表单匹配失败(退回个人档案): " + ex.Message);
                }
            }
            var m = TryLocalArchiveMatch(sourceLabel, aiLabel);
            return ConvertLegacyMatch(m);
        }

        /// <summary>
        /// Wraps a personal-archive match in the federated shape. Domains always contains just
        /// Canonical, and CrossDomainCandidates is not filled, so a converted match can signal
        /// conflict only through ConflictValues.
        /// </summary>
        private static FederatedFormArchiveMatcher.FederatedMatch ConvertLegacyMatch(FormArchiveMatcher.Match m)
        {
            var r = new FederatedFormArchiveMatcher.FederatedMatch
            {
                CanonicalKey = m.CanonicalKey,
                Category = m.Category,
                Value = m.Value,
                FromArchive = m.FromArchive,
                Transformed = m.Transformed,
                StaleCurrentState = m.StaleCurrentState,
                FreshnessNote = m.FreshnessNote,
            };
            r.Domains.Add(ArchiveDomain.Canonical);
            r.RecordIds.AddRange(m.RecordIds);
            r.ConflictValues.AddRange(m.ConflictValues);
            return r;
        }

        /// <summary>表单字段语义兜底（宽召回）。</summary>
        private ArchiveRetrievalService.FieldFallbackOutcome? TryFormFieldRetrievalFallback(
            string? sourceLabel, string? aiLabel)
        {
            // The source label wins over the AI label. A label shorter than two characters after
            // trimming gets no fallback.
            var label = !string.IsNullOrWhiteSpace(sourceLabel) ? sourceLabel.Trim() : (aiLabel ?? "").Trim();
            if (label.Length < 2) return null;
            // The broad search is attempted only for labels that map to a config key or contain
            // one of the eligible markers, which limits it to recognizable fields.
            if (!AppConfig.TryMapLabel(label).HasValue
                && !FallbackEligibleMarkers.Any(m => label.Contains(m)))
                return null;

            try
            {
                // A fresh retrieval service is created per call. Any exception is logged and
                // turned into null, so a failed search never stops the plan.
                var retrieval = new ArchiveRetrievalService();
                var outcome = retrieval.TryFieldFallback(label, BuildRetrievalInput());
                return outcome.HasValue ? outcome : null;
            }
            catch (Exception ex)
            {
                _log.Warn("表单字段宽召回失败(不影响填表): " + ex.Message);
                return null;
            }
        }

        private bool TryApplyFormRetrievalFallback(FillItem item, string label, string? aiLabel = null)
        {
            // Never overwrites an existing value. It returns false for any item that already has
            // non-blank text.
            if (!string.IsNullOrWhiteSpace(item.Value)) return false;

            var outcome = TryFormFieldRetrievalFallback(label, aiLabel);
            if (outcome == null || !outcome.HasValue) return false;

            // The first candidate fills the field. The item stays NeedsConfirm with user input
            // required, and its provenance is Guess, not Exact.
            var cand = outcome.Candidates[0];
            item.Value = cand.Value;
            item.Source = FillSource.Retrieval;
            item.Status = FieldStatus.NeedsConfirm;
            item.NeedsUserInput = true;
            // With several candidates, up to three are listed in the note, joined with " / ".
            item.SourceNote = outcome.Candidates.Count > 1
                ? $"档案中找到多个可能值（{string.Join(" / ", outcome.Candidates.Take(3).Select(c => c.Value))}），请确认"
                : "来自档案资料（可能相关，请确认）";
            item.Provenance = new FactProvenance
            {
                State = FactState.Guess,
                Field = label,
                SemanticPath = item.SemanticPath,
            };
            // A candidate's record id is recorded only when it is present and positive.
            if (cand.RecordId is > 0) item.Provenance.RecordIds.Add(cand.RecordId.Value);
            return true;
        }

        private static string NoMatchNote(FederatedFormArchiveMatcher.FederatedMatch m)
        {
            // Keys in OrganizationKeys get wording that points at the work archive, and all other
            // cases, including a null key, get the general wording.
            return m.CanonicalKey != null && AppConfig.OrganizationKeys.Contains(m.CanonicalKey)
                ? "职场档案里还没有这方面的记录，请补充。"
                : "档案中没有这方面的记录，请补充。";
        }

        /// <summary>
        /// Both domains yield the combined note, and Work alone yields the work note. Any other
        /// list, including an empty one, yields the personal-archive note.
        /// </summary>
        private static string SourceNoteForDomains(List<ArchiveDomain> domains)
        {
            var hasWork = domains.Contains(ArchiveDomain.Work);
            var hasCanonical = domains.Contains(ArchiveDomain.Canonical);
            if (hasCanonical && hasWork)
                return "来自个人档案和职场档案（语义匹配）";
            if (hasWork)
                return "来自职场档案（语义匹配）";
            return "来自个人档案（语义匹配）";
        }

        private string? EvidenceDomainNote(string value)
        {
            // Compares grounding-normalized text against every confirmed identity value and every
            // attribute value of confirmed records. This is a linear scan that runs on each call.
            bool InDb(ArchiveDatabase db, string v)
            {
                var key = FactProvenanceGuard.NormalizeGrounding(v);
                foreach (var ident in db.GetIdentity())
                {
                    if (ident.VerificationStatus != "confirmed") continue;
                    if (FactProvenanceGuard.NormalizeGrounding(ident.Value) == key) return true;
                }
                foreach (var rec in db.GetRecords(status: RecordStatus.Confirmed))
                {
                    foreach (var av in rec.Attributes().Values)
                    {
                        if (FactProvenanceGuard.NormalizeGrounding(av) == key) return true;
                    }
                }
                return false;
            }

            try
            {
                var inCanonical = InDb(_db, value);
                // The work database is checked only when the reader and its WorkDatabase are both
                // non-null, and otherwise inWork is false.
                var inWork = FederatedReader?.WorkDatabase is { } w && InDb(w, value);
                if (inCanonical && inWork) return "来自个人档案和职场档案(已核对证据)";
                if (inWork) return "来自职场档案(已核对证据)";
                if (inCanonical) return "来自个人档案(已核对证据)";
            }
            catch { /* 未确认档案库/连接异常:不影响主流程 */ }
            return null;
        }

        private static void ApplyLocalMatch(FillItem item, FederatedFormArchiveMatcher.FederatedMatch match, string label)
        {
            item.Source = FillSource.Archive;
            item.Value = match.Value;
            // A stale current state takes precedence and yields NeedsConfirm with user input.
            // Otherwise the status is Transformed when the matcher reshaped the value, and Ok when
            // it did not.
            item.Status = match.StaleCurrentState
                ? FieldStatus.NeedsConfirm
                : match.Transformed ? FieldStatus.Transformed : FieldStatus.Ok;
            item.NeedsUserInput = match.StaleCurrentState;
            item.SourceNote = match.StaleCurrentState ? (match.FreshnessNote ?? "档案中记录可能已过期，请确认。") : SourceNoteForDomains(match.Domains);
            if (!string.IsNullOrEmpty(match.FreshnessNote)) item.FreshnessNote = match.FreshnessNote;
            // The AI's SourceRecordIds are replaced only when the match carries ids of its own.
            if (match.RecordIds.Count > 0) item.SourceRecordIds = match.RecordIds.ToList();
            if (match.CanonicalKey != null)
            {
                item.ArchiveKey = match.CanonicalKey;
                item.SaveKind = AppConfig.SaveKindOf(match.CanonicalKey);
            }
            // Provenance is Exact with confidence 1.0 even when the value is stale; staleness
            // shows only in Status and the notes.
            item.Provenance = new FactProvenance
            {
                State = FactState.Exact,
                Field = label,
                SemanticPath = item.SemanticPath,
                Confidence = 1.0,
            };
            item.Provenance.RecordIds.AddRange(match.RecordIds);
        }

        private static void ApplyLocalConflict(FillItem item, FederatedFormArchiveMatcher.FederatedMatch match, string label)
        {
            // Value is not assigned here, so the user picks among the options listed in the note.
            item.Source = FillSource.Archive;
            item.Status = FieldStatus.NeedsConfirm;
            item.NeedsUserInput = true;
            // Cross-domain candidates take precedence over same-domain conflict values when both
            // are present.
            if (match.CrossDomainCandidates.Count > 1)
            {
                var domainParts = match.CrossDomainCandidates
                    .Select(c => $"{FederatedFormArchiveMatcher.DomainLabel(c.Domain)}：{c.Value}")
                    .ToList();
                item.SourceNote = "档案中有两个可能来源：" + string.Join("；", domainParts) + "，请确认。";
                item.Suggestion = "请选择本次要填入的是哪一个来源的值。";
            }
            else
            {
                // At most three conflicting values are shown, joined with " / ".
                item.SourceNote = "档案中有多个可能值：" + string.Join(" / ", match.ConflictValues.Take(3)) + "，请确认。";
                item.Suggestion = "档案中记录了多个不同值，请确认哪个用于本次表格。";
            }
            item.Provenance = new FactProvenance
            {
                State = FactState.Conflicted,
                Field = label,
                SemanticPath = item.SemanticPath,
            };
        }
    }
}
