/*
 * Data shapes for one form-fill run. A FillPlan gathers one FillItem per located field, plus a
 * coverage manifest of sections. After writing, a FillResult carries the verification reports.
 * FieldStatusLabels turns a field status into display text, into a five-state UI bucket, and into
 * an unresolved test. FillItem.IsResolved and the FillPlan counters use the same rule:
 * UserRequired, ProposedReview, AiDraft, UnknownRegion and AiNotUnderstood count as done only once
 * the user has typed a value. RecomputeCoverage reads Items, Manifest, DocxInventory, Visual,
 * SourceKind and DocumentOrigin, so set those before calling it; it stores its result in Coverage
 * as well as returning it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lanvetec.Core.Models;

/// <summary>
/// Static mapping from FieldStatus to user-facing text and to the coarser UiState. IsUnresolved
/// takes the user-value check as a bool from the caller, while FillItem.IsResolved tests UserValue
/// itself with IsNullOrWhiteSpace. The two agree only when callers compute hasUserValue with the
/// same whitespace rule.
/// </summary>
public static class FieldStatusLabels
{
    /// <summary>
    /// Verified and VerifiedTransformed share one label, so the display does not tell a value
    /// copied from the archive from one reshaped from it. Any status not listed falls to the
    /// unknown label.
    /// </summary>
    public static string Label(FieldStatus s) => s switch
    {
        FieldStatus.Verified => "✓ 已从档案确认",
        FieldStatus.VerifiedTransformed => "✓ 已从档案确认",
        FieldStatus.ProposedReview => "请核实",
        FieldStatus.UserRequired => "需要补充",
        FieldStatus.AiDraft => "AI草稿",
        FieldStatus.ExternalOwner => "由他人/组织填写",
        FieldStatus.ManualAction => "需本人手写/签名",
        FieldStatus.NotApplicable => "不适用",
        FieldStatus.UnknownRegion => "发现未识别的填写区域",
        FieldStatus.AiNotUnderstood => "AI 未理解，请人工确认",
        _ => "未知",
    };

    /// <summary>需要补充/请核实/AI 草稿/未识别/AI 未理解的项且用户未写 → 未解决；其余状态总算已解决。</summary>
    public static bool IsUnresolved(FieldStatus s, bool hasUserValue)
        => s is FieldStatus.UserRequired or FieldStatus.ProposedReview or FieldStatus.AiDraft
            or FieldStatus.UnknownRegion or FieldStatus.AiNotUnderstood
            ? !hasUserValue : false;

    /// <summary>Word 端 5 态(已确认/请核实/需要补充/AI 草稿/不由本人填写)。</summary>
    public enum UiState
    {
        /// <summary>
        /// The five distinct states, numbered 0 for Confirmed through 4 for NotByUser in
        /// declaration order.
        /// </summary>
        Confirmed, NeedsVerify, NeedsInput, AiDraft, NotByUser,
        /// <summary>
        /// Aliases take the numeric value of the state they name and add no new states. Auto equals
        /// Confirmed, so UiStateLabel(UiState.Draft) returns the same label as UiState.AiDraft.
        /// </summary>
        Auto = Confirmed, Review = NeedsVerify, Missing = NeedsInput, Draft = AiDraft
    }

    /// <summary>
    /// UnknownRegion and AiNotUnderstood show as needing input, alongside UserRequired.
    /// ExternalOwner, ManualAction, NotApplicable and any unlisted status all fall to NotByUser.
    /// </summary>
    public static UiState ToUiState(FieldStatus s) => s switch
    {
        FieldStatus.Verified or FieldStatus.VerifiedTransformed => UiState.Confirmed,
        FieldStatus.ProposedReview => UiState.NeedsVerify,
        FieldStatus.UserRequired or FieldStatus.UnknownRegion or FieldStatus.AiNotUnderstood => UiState.NeedsInput,
        FieldStatus.AiDraft => UiState.AiDraft,
        _ => UiState.NotByUser,
    };

    /// <summary>
    /// NotByUser and any value outside the first four share the default label.
    /// </summary>
    public static string UiStateLabel(UiState s) => s switch
    {
        UiState.Confirmed => "已确认",
        UiState.NeedsVerify => "请核实",
        UiState.NeedsInput => "需要补充",
        UiState.AiDraft => "AI草稿",
        _ => "不由本人填写",
    };
}

/// <summary>
/// 覆盖清单中的一个"区块"：表格型表单按区块有段落顺序，
/// 加载时写入清单，填写全过程据此核对覆盖率；非表格型模板清单为空、跳过覆盖率约束。
/// </summary>
public sealed class FormSection
{
    public string SectionId { get; set; } = "";
    public string Title { get; set; } = "";
    public string SheetName { get; set; } = "";
    /// <summary>
    /// The row and column bounds sit beside the textual Range, and nothing in this class keeps them
    /// in step. Code that changes one must update the other.
    /// </summary>
    public int FirstRow { get; set; }
    public int LastRow { get; set; }
    public int FirstCol { get; set; }
    public int LastCol { get; set; }
    public string Range { get; set; } = "";
    public string Kind { get; set; } = "normal"; // normal | repeat_group_template
    public string Owner { get; set; } = "user";  // user | external | ai | unknown
    /// <summary>
    /// Only this flag feeds FormCoverageManifest.ProcessedSections and AllProcessed; ProcessedBy
    /// does not affect those counts.
    /// </summary>
    public bool Processed { get; set; }
    public string ProcessedBy { get; set; } = ""; // local | arbitration | ai
}

/// <summary>覆盖清单：构建期落盘；每个区块标注 处理/未处理/已跳过。</summary>
public sealed class FormCoverageManifest
{
    public string TargetFileName { get; set; } = "";
    /// <summary>
    /// Get-only list: callers add sections to it rather than replace it.
    /// </summary>
    public List<FormSection> Sections { get; } = new();
    public List<string> RepeatingRegions { get; } = new();
    public string DocTitle { get; set; } = "";
    public string DocInstructions { get; set; } = "";
    /// <summary>
    /// Both counts are recomputed by scanning Sections on every read, not cached.
    /// </summary>
    public int TotalSections => Sections.Count;
    public int ProcessedSections => Sections.Count(s => s.Processed);
    /// <summary>清单非空且全部区块都已处理。</summary>
    public bool AllProcessed => TotalSections > 0 && ProcessedSections == TotalSections;
    /// <summary>
    /// RecomputeCoverage reads FillPlan.DocxInventory rather than this property.
    /// </summary>
    public DocxFieldInventory? DocxInventory { get; set; }
    public StructuralCoverageReport? Structural { get; set; }
}

/// <summary>
/// Snapshot produced by FillPlan.RecomputeCoverage. Each per-status count counts Items whose Status
/// equals exactly that value.
/// </summary>
public sealed class CoverageReport
{
    public int TotalSections { get; set; }
    public int ProcessedSections { get; set; }
    public int TotalFields { get; set; }
    public int Verified { get; set; }
    public int VerifiedTransformed { get; set; }
    public int ProposedReview { get; set; }
    public int UserRequired { get; set; }
    public int AiDraft { get; set; }
    public int ExternalOwner { get; set; }
    public int ManualAction { get; set; }
    public int NotApplicable { get; set; }
    public int UnknownRegion { get; set; }
    public int AiNotUnderstood { get; set; }
    /// <summary>
    /// Counts image-slot items that have a temp photo path, whatever their status, so it overlaps
    /// the per-status counts.
    /// </summary>
    public int Photo { get; set; }
    /// <summary>
    /// Set by the source-kind rule in RecomputeCoverage.
    /// </summary>
    public bool CoveragePass { get; set; }
    /// <summary>
    /// True when every item is resolved, which includes the case of no items at all.
    /// </summary>
    public bool NoUnresolved { get; set; }
    /// <summary>未解决项的标签。</summary>
    public List<string> UnresolvedLabels { get; } = new();
}

/// <summary>写入校验(DOCX-only：DOCX 是唯一原样排版产物)。</summary>
public sealed class WriteVerificationReport
{
    public int Planned { get; set; }
    public int Written { get; set; }
    public int SkippedByDesign { get; set; }
    public int Mismatched { get; set; }
    public List<string> MismatchDetails { get; } = new();
    /// <summary>
    /// Depends only on Mismatched. Planned, Written, SkippedByDesign and the layer counts do not
    /// affect it, so a report with nothing written still verifies.
    /// </summary>
    public bool Verified => Mismatched == 0;
    // 三层验证
    public int PackagePresent { get; set; }   // L1 包内写入确认
    public int RenderVisible { get; set; }    // L3 渲染可见
    public int PositionMatch { get; set; }    // L4 写入位置一致
    public string VerificationLayer { get; set; } = "package";
    /// <summary>
    /// Defaults to true, so a new report assumes a renderer until the producer sets otherwise.
    /// </summary>
    public bool RendererAvailable { get; set; } = true;
}

/// <summary>单选位任务里的一个具体选项。</summary>
public sealed class ListOption
{
    public string Title { get; set; } = "";
    public long RecordId { get; set; }
    public string? Date { get; set; }
    public bool Selected { get; set; }
}

/// <summary>
/// One candidate value offered for saving to the archive. When it conflicts with a stored value,
/// DiffersFromArchive and ArchiveValue carry the old one.
/// </summary>
public sealed class SaveSuggestion
{
    public string Label { get; set; } = "";
    public string Value { get; set; } = "";
    /// <summary>
    /// Defaults to TaskOnly, which makes DefaultSelected false for a freshly created suggestion.
    /// </summary>
    public SaveValueKind Kind { get; set; } = SaveValueKind.TaskOnly;
    public string? ArchiveKey { get; set; }
    /// <summary>
    /// 值所属日期时间。证件类只有日期；含时分秒时前端只显示日期。
    /// 为空表示值里没有可识别的日期。
    /// </summary>
    public DateTime? ObservedAt { get; set; }
    /// <summary>
    /// Every kind other than TaskOnly starts ticked.
    /// </summary>
    public bool DefaultSelected => Kind != SaveValueKind.TaskOnly;
    /// <summary>
    /// 这条保存建议是否"新鲜"。
    ///
    /// 当归档里这个字段已有旧值(<see cref="ArchiveKey"/>非空)，但本次从任务
    /// 文本里抽到了不同的值时，置为 true。前端正常情况下会强制勾选它来覆盖；
    /// 唯一例外是用户主动取消"更新归档"的全局开关，这时所有建议一律不保存。
    /// 从老库重建或 key 为空的旧建议保持 false。
    /// </summary>
    public bool DiffersFromArchive { get; set; }

    /// <summary>归档里的旧值(<see cref="DiffersFromArchive"/>为 true 时有意义)。</summary>
    public string? ArchiveValue { get; set; }
}

/// <summary>
/// The user's pick from a SaveSuggestion: the same label, value, kind and archive key, plus the
/// TaskOnlyUse flag.
/// </summary>
public sealed class SaveSelection
{
    public string Label { get; set; } = "";
    public string Value { get; set; } = "";
    public SaveValueKind Kind { get; set; } = SaveValueKind.TaskOnly;
    public string? ArchiveKey { get; set; }
    public bool TaskOnlyUse { get; set; }
}

/// <summary>表单字段相对部件。一个字段可同时占用多个单元格位置。</summary>
public sealed class FormField
{
    public string Label { get; set; } = "";
    public string? Location { get; set; }          // 当前实际值所在的位置 (ref)
    public string? PrefilledValue { get; set; }    // 模板预填值(可能是占位符)
    public bool IsPlaceholder { get; set; }        // 这个位置当前是占位符 → 必须替换
    public string? Token { get; set; }             // 当前占位符原文
}

/// <summary>语义字段映射产出。CanAutoFill 既决定右上角 [一键填入] 可用性，也是[生成填好的文件]时的接受清单。</summary>
public sealed class FillItem
{
    public FieldType FieldType { get; set; }
    /// <summary>字段在文档中的位置。</summary>
    public string? Location { get; set; }
    public string? SectionId { get; set; }
    /// <summary>具体字段路径：client.*, family.mother.*, task.*, media.*, required_evidence[]。</summary>
    public string? SemanticPath { get; set; }
    public SemanticOwnerKind? SemanticOwner { get; set; }
    public SemanticRoleKind? SemanticRole { get; set; }
    public int? GroupSlotIndex { get; set; }
    public string? GroupColumnKey { get; set; }
    public bool IsGroupHeader { get; set; }
    /// <summary>建议字号；为空表示沿用模板字号。</summary>
    public double? FontSizeHint { get; set; }
    public bool NoWrap { get; set; }
    /// <summary>DOCX writer 目标宽度（dxa），让表格列在长值填入前先获得空间。</summary>
    public long TargetWidthTwips { get; set; }
    /// <summary>
    /// Height counterpart of TargetWidthTwips, in the same units.
    /// </summary>
    public long TargetHeightTwips { get; set; }
    /// <summary>空间不足且需要扩表时才为 true；普通文字仍保持压缩/缩字号规则。</summary>
    public bool AllowRowGrow { get; set; }
    public FactProvenance? Provenance { get; set; }
    /// <summary>
    /// An attached Provenance wins; the state is inferred from Source and Status only when
    /// Provenance is null.
    /// </summary>
    public FactState EffectiveFactState => Provenance?.State ?? InferFactState();
    /// <summary>
    /// Source is checked first, so Source VerifiedFact with Status UserRequired still gives
    /// Confirmed. ProposedReview or AiDraft give SourceUnconfirmed. Everything else, including
    /// ExternalOwner and NotApplicable, gives Missing.
    /// </summary>
    private FactState InferFactState()
    {
        if (Source == FillSource.VerifiedFact || Status is FieldStatus.Verified or FieldStatus.VerifiedTransformed)
            return FactState.Confirmed;
        if (Status is FieldStatus.ProposedReview or FieldStatus.AiDraft)
            return FactState.SourceUnconfirmed;
        return FactState.Missing;
    }
    /// <summary>用户写了值就用用户的值，否则用 Value。</summary>
    public string? EffectiveValue => string.IsNullOrWhiteSpace(UserValue) ? Value : UserValue;
    /// <summary>需要补充/请核实/AI 草稿/未识别/AI 未理解的项只有用户写了值才算解决。</summary>
    public bool IsResolved => Status is FieldStatus.UserRequired or FieldStatus.ProposedReview or FieldStatus.AiDraft
        or FieldStatus.UnknownRegion or FieldStatus.AiNotUnderstood
        ? !string.IsNullOrWhiteSpace(UserValue) : true;
    /// <summary>
    /// EffectiveValue returns this when UserValue is null, empty or whitespace. The same whitespace
    /// test drives IsResolved, so a user entry of only spaces neither overrides Value nor resolves
    /// the item.
    /// </summary>
    public string? Value { get; set; }
    /// <summary>用户在桌面端编辑后的值 (优先于 Value)。</summary>
    public string? UserValue { get; set; }
    /// <summary>
    /// Checked before Status when the fact state is inferred, so VerifiedFact alone yields
    /// Confirmed.
    /// </summary>
    public FillSource Source { get; set; }
    /// <summary>来源说明 (轻提示正文)。</summary>
    public string? SourceNote { get; set; }
    /// <summary>是否需要用户补充。</summary>
    public bool NeedsUserInput { get; set; }
    /// <summary>是否需复核(低分/不一致/疑似图片)。</summary>
    public bool IsDraftable { get; set; }
    /// <summary>AI 起草建议文本(供"改写"参考，AI 关闭则为空)。</summary>
    public string? Suggestion { get; set; }
    /// <summary>是否为占位符；Token 为占位符原文 (替换时定位用)。</summary>
    public bool IsPlaceholder { get; set; }
    public string? Token { get; set; }
    /// <summary>源值什么情况下仍需在填后手动核对。</summary>
    public bool NeedsManualConfirm { get; set; }
    /// <summary>入表上限 hint（按被覆盖下划线 run 的实测可用空白折算，含该 run 原有字符数；LLM 输出长度的上限参考）。</summary>
    public int ListCapacity { get; set; }

    // ========================================================================
    // 谁来填 · 这项有没有咱们的事 · 值是不是用户确认的
    // 三个正交维度
    // ========================================================================

    /// <summary>这项由谁来填。</summary>
    public FieldOwner Owner { get; set; }
    /// <summary>写入工具依据的固定语义分类。</summary>
    public FieldStatus Status { get; set; } = FieldStatus.UserRequired;

    /// <summary>值取自用户目前保存的资料，不是 AI 顺手抽出来的。</summary>
    public bool UserConfirmed { get; set; }

    /// <summary>提示卡片用的原话 (「旧地址：xxx」)；空则程序按维度自拼。</summary>
    public string? FreshnessNote { get; set; }
    public bool DiffersFromArchive { get; set; }
    /// <summary>
    /// Unlike the plan's get-only lists, the item's lists have public setters, so a caller may
    /// replace them wholesale.
    /// </summary>
    public List<long> SourceRecordIds { get; set; } = new();

    /// <summary>条目类字段的值按各行拆开，每行单独入列。</summary>
    public List<string> RowValues { get; set; } = new();
    public string? ArchiveKey { get; set; }
    public string Label { get; set; } = "";
    /// <summary>
    /// Defaults to 0.5 when no score is assigned.
    /// </summary>
    public double Confidence { get; set; } = 0.5;
    /// <summary>是否用于可保存的个人事实(影响保存卡片默认勾选)。</summary>
    public SaveValueKind SaveKind { get; set; } = SaveValueKind.TaskOnly;
    /// <summary>可能的归档条目(单选位推导时带上)。</summary>
    public List<ListOption> ListOptions { get; set; } = new();
    /// <summary>统一上下文字段的每个 OOXML 选项，用于按 w:fldChar / w:ffData 语义回写。
    /// ListOptions 只适合纯文本方括号旧链路，不能承载 Word 原生表单。</summary>
    public List<DocxOptionItem> Options { get; set; } = new();
    /// <summary>强制外部权威裁决返回的选项排序（原始 Options 下标）；空表示本地规则排序/未仲裁。</summary>
    public List<int> RankedChoiceIndexes { get; set; } = new();
    /// <summary>报名类附件的四个固定选项（按原文顺序）。任务里写了什么就是什么表格——
    /// 证明没有照片→只有 "already_have_enrollment_materials"，
    /// 证明有照片但不要求继续报名→只有 "no_need_continue_enrollment"。
    /// 模型只从这几项里挑，AI 整体不可用时报名类附件一律人工勾选。</summary>
    public List<string> FixedOptions { get; set; } = new();

    /// <summary>AI 字段仲裁给的格式说明（只用于格式化，不能凭空提供事实）。</summary>
    public string StyleInstruction { get; set; } = "";
    /// <summary>Writer emits these original XML fragments as one logical table cell:
    /// labels/separators are placed once, the user's value follows the LAST fragment.</summary>
    public List<int> MergeRegionElementIndexes { get; set; } = new();
    /// <summary>DOCX 区域标识。</summary>
    public string? RegionId { get; set; }
    /// <summary>
    /// RecomputeCoverage compares this with DocxRegionType.ImageSlot to count photos.
    /// </summary>
    public DocxRegionType? RegionType { get; set; }
    /// <summary>图片槽本次填入用的临时副本路径。</summary>
    public string? PhotoTempPath { get; set; }
    /// <summary>DOCX 图片槽对应的档案证件/截图路径（WPS 同款按钮挑选的最终图）。空 = 无证件照。</summary>
    public string? PhotoSourcePath { get; set; }
    /// <summary>DOCX 图片槽的宽高比（来自 OOXML~750000），用于生活照框按比例缩放。</summary>
    public double? PhotoAspectRatio { get; set; }
    /// <summary>图片槽所在的区域名（用于 alt 文字推断是证件照还是生活照）。</summary>
    public string? RegionContext { get; set; }
    /// <summary>DOCX 原生 TextInput 最大字符数提示；填入前必须校验并失败即停。</summary>
    public int? MaxLengthHint { get; set; }
    /// <summary>只替换表达格式的原始 run 文本；语义值仍由 PostProcessors 约束。</summary>
    public string? PolishOriginalText { get; set; }
    /// <summary>
    /// PDF 写入通道按这个把值放进框里：一笔签名类的是图像、要按控件比例铺开；
    /// 多字一框只当文本写，否则整版几百字会缩成摊在大框一角的一条线。
    /// </summary>
    public FieldInputKind InputKind { get; set; }

    /// <summary>扫描版 PDF（需走视觉扫描栏）字段指向的原图页面下标；无视觉槽时留空。</summary>
    public int? VisualPageIndex { get; set; }
    /// <summary>扫描版 PDF（需走视觉扫描栏）印章挖空写回的目标区域；无印章时留空。</summary>
    public VisualFormRegion? VisualRegion { get; set; }
}

/// <summary>回填进度：像安装向导的分阶段进度。字段级位置粒度，每个定位点 checkpoint。</summary>
public sealed class FillStage
{
    public int Index { get; set; }
    public string Label { get; set; } = "";
    public string State { get; set; } = "waiting"; // waiting | working | done
}

/// <summary>
/// Carries both stage-level fields and per-chunk fields. IsChunkUpdate tells the consumer which
/// group this event updates.
/// </summary>
public sealed class FillProgress
{
    /// <summary>
    /// Stages count from 1, while ChunkIndex counts from 0.
    /// </summary>
    public int Stage { get; set; } = 1;
    public string Message { get; set; } = "";
    public int DetectedRegions { get; set; }
    public int ClassifiedRegions { get; set; }
    public bool Done { get; set; }

    // ========================================================================
    // Chunk 级流式推送（分块 + 并行 LLM 可见性）
    // ========================================================================

    /// <summary>本条事件是否是 chunk 级更新（调用方据此为 UI 流式呈现做差异化处理）。</summary>
    public bool IsChunkUpdate { get; set; }

    /// <summary>被更新的 chunk 下标（0 起）。</summary>
    public int ChunkIndex { get; set; }

    /// <summary>本轮总 chunk 数。</summary>
    public int ChunkTotal { get; set; }

    /// <summary>"running" | "ok" | "error"。</summary>
    public string ChunkState { get; set; } = "";

    /// <summary>单 chunk 耗时（框架内部计时，0 表示尚未完成）。</summary>
    public long ChunkElapsedMs { get; set; }

    /// <summary>该 chunk 覆盖的字段范围，便于 UI 提示"正在识别：字段 12~24"。</summary>
    public string ChunkFieldRange { get; set; } = "";

    /// <summary>本轮已成功完成的 chunk 数（派发 + 完成 时同步，仅供 UI 显示进度）。</summary>
    public int SucceededChunks { get; set; }

    /// <summary>本轮已失败的 chunk 数。</summary>
    public int FailedChunks { get; set; }

    /// <summary>本次 chunk 的 in 评数 (0 = nodata 或未启 AI)，UI 显示"约 N tokens"。</summary>
    public int ChunkTokenEstimate { get; set; }
}

/// <summary>
/// Result of analysing one target document, carried from analysis through review to writing. PlanId
/// is a fresh 32-character hex GUID for each instance. The counters are computed from Items on
/// every read, so they change as statuses and user values change.
/// </summary>
public sealed class FillPlan
{
    /// <summary>这份回填计划的唯一标识。提交和查询都带它，换掉任何一份计划自动失效，
    /// 不留"字段/候选/签名还是上一份"这种张冠李戴。</summary>
    public string PlanId { get; set; } = System.Guid.NewGuid().ToString("N");
    /// <summary>原路回写用：原文档实际路径。重做一份/桌面分发别名时它保持原值——
    /// 这两种情况落盘的别名和真实文档根本不是同一个文件。</summary>
    public string TargetPath { get; set; } = "";
    /// <summary>展示给用户的名字。</summary>
    public string TargetFileName { get; set; } = "";
    /// <summary>保存(另存新文件)用：预填LLM 改写后应写入的输出路径。</summary>
    public string OutputPath { get; set; } = "";
    public string? FormatNote { get; set; }
    public string? Error { get; set; }
    public string? ErrorTechnical { get; set; }
    public bool CanGenerate { get; set; }
    public string? StructureNote { get; set; }
    /// <summary>覆盖清单。</summary>
    public FormCoverageManifest? Manifest { get; set; }
    public DocxFieldInventory? DocxInventory { get; set; }
    public StructuralCoverageReport? Structural { get; set; }
    public bool Cancelled { get; set; }
    /// <summary>字段级 provenance 内部抽取阶段：仅供扫描 PDF 生成 semantic 后立即回写
    /// 顶层 manifest，不用于判定产品级 source authority。</summary>
    public FormSourceKind SourceKind { get; set; }
    /// <summary>最终输出仍保留原模板路径；SourceKind 不得覆盖产品级来源。</summary>
    public string? SourceTemplatePath { get; set; }
    /// <summary>PDF+Word 视觉化(v2) 规范 visual fields：存在 ⇒ 覆盖清单基于 visual_region。</summary>
    public VisualFormModel? Visual { get; set; }
    /// <summary>
    /// ScanReconstructedDocx ⇒ 输出 DOCX 由扫描件重建，覆盖率只看覆盖清单；
    /// 其余情况还需 DOCX 字段清单全覆盖。
    /// </summary>
    public DocumentOrigin? DocumentOrigin { get; set; }
    public SemanticFormModel? Scanned { get; set; }
    public SemanticToDocxBinding? ScannedBinding { get; set; }
    public string TaskIntent { get; set; } = "";
    /// <summary>
    /// Get-only. Every counter below and RecomputeCoverage scan this list on each call.
    /// </summary>
    public List<FillItem> Items { get; } = new();
    /// <summary>
    /// Includes every item whatever its status, NotApplicable and ExternalOwner included.
    /// </summary>
    public int TotalCount => Items.Count;
    /// <summary>
    /// Counts both verified statuses together, matching how Label and ToUiState treat them.
    /// </summary>
    public int AutoFilledCount => Items.Count(i => i.Status == FieldStatus.Verified || i.Status == FieldStatus.VerifiedTransformed);
    public int NeedConfirmCount => Items.Count(i => i.Status == FieldStatus.ProposedReview);
    /// <summary>
    /// Counts only UserRequired items the user has already filled. As the user types, this rises
    /// and the same items drop out of MissingCount.
    /// </summary>
    public int UserInputCount => Items.Count(i => i.Status == FieldStatus.UserRequired && !string.IsNullOrWhiteSpace(i.UserValue));
    public int AiDraftCount => Items.Count(i => i.Status == FieldStatus.AiDraft);
    public int ExternalOwnerCount => Items.Count(i => i.Status == FieldStatus.ExternalOwner);
    public int ManualActionCount => Items.Count(i => i.Status == FieldStatus.ManualAction);
    /// <summary>
    /// Counts unresolved items across all five needing statuses. Example: one empty UserRequired,
    /// one AiDraft and one ProposedReview with a user value give 2. OwnerActionRequiredCount below
    /// is the same set minus AiDraft items, so here it would be 1.
    /// </summary>
    public int MissingCount => Items.Count(i => !i.IsResolved);

    /// <summary>应由当前用户提供或确认的项目数量。</summary>
    public int OwnerActionRequiredCount => Items.Count(i => !i.IsResolved
        && i.Status is FieldStatus.UserRequired
        or FieldStatus.ProposedReview or FieldStatus.UnknownRegion
        or FieldStatus.AiNotUnderstood);
    /// <summary>
    /// Filled by callers; none of the computed counters read these lists.
    /// </summary>
    public List<string> MissingSummaries { get; } = new();
    public List<string> ManualConfirmLabels { get; } = new();
    public List<string> Warnings { get; } = new();
    /// <summary>本次回填的 AI 调用审计(供 [显示本次AI处理日志])。空 = AI 关闭或全走本地。</summary>
    public List<FormAiCallInfo> AiCalls { get; } = new();
    /// <summary>覆盖清单：表格型表单由 DOCX 结构化单元格检测构建并持久化。</summary>
    public CoverageReport Coverage { get; set; } = new();
    /// <summary>
    /// Run-level chunk statistics, kept apart from the per-call AiCalls list.
    /// </summary>
    public FormAnalysisSummary Analysis { get; set; } = new();

    /// <summary>从当前的 Items + Manifest 算出覆盖率统计。</summary>
    public CoverageReport RecomputeCoverage()
    {
        // Section counts fall back to 0 when there is no manifest.
        var report = new CoverageReport
        {
            TotalSections = Manifest?.TotalSections ?? 0,
            ProcessedSections = Manifest?.ProcessedSections ?? 0,
            TotalFields = Items.Count,
            Verified = Items.Count(i => i.Status == FieldStatus.Verified),
            VerifiedTransformed = Items.Count(i => i.Status == FieldStatus.VerifiedTransformed),
            ProposedReview = Items.Count(i => i.Status == FieldStatus.ProposedReview),
            UserRequired = Items.Count(i => i.Status == FieldStatus.UserRequired),
            AiDraft = Items.Count(i => i.Status == FieldStatus.AiDraft),
            ExternalOwner = Items.Count(i => i.Status == FieldStatus.ExternalOwner),
            ManualAction = Items.Count(i => i.Status == FieldStatus.ManualAction),
            NotApplicable = Items.Count(i => i.Status == FieldStatus.NotApplicable),
            UnknownRegion = Items.Count(i => i.Status == FieldStatus.UnknownRegion),
            AiNotUnderstood = Items.Count(i => i.Status == FieldStatus.AiNotUnderstood),
            Photo = Items.Count(i => i.RegionType == DocxRegionType.ImageSlot && !string.IsNullOrWhiteSpace(i.PhotoTempPath)),
        };

        // Visual sources pass only if the visual model reports full coverage, and fail when Visual
        // is null. Digital PDF and text pass with at least one item. Every other kind needs a
        // non-empty, fully processed manifest. Unless the document was rebuilt from a scan, it
        // also needs DocxInventory full coverage, and a null inventory counts as covered.
        report.CoveragePass = SourceKind switch
        {
            FormSourceKind.Visual => Visual?.FullCoverage ?? false,
            FormSourceKind.PdfDigital or FormSourceKind.Text => Items.Count > 0,
            _ => DocumentOrigin == Lanvetec.Core.Models.DocumentOrigin.ScanReconstructedDocx
                ? Manifest is { TotalSections: > 0, AllProcessed: true }
                : Manifest is { TotalSections: > 0, AllProcessed: true } && (DocxInventory?.FullCoverage ?? true),
        };

        // Starts true, so an empty Items list reports nothing unresolved.
        report.NoUnresolved = true;
        foreach (var item in Items)
        {
            // Uses FillItem.IsResolved, so statuses outside the five needing ones never block,
            // with or without a value.
            if (!item.IsResolved)
            {
                report.NoUnresolved = false;
                // Labels are added in Items order and repeat if two unresolved items share a
                // label.
                report.UnresolvedLabels.Add(item.Label);
            }
        }

        // Overwrites the stored Coverage, so readers of the property see this latest snapshot.
        Coverage = report;
        return report;
    }
}

/// <summary>
/// Totals for the chunked AI analysis of one plan, kept alongside the per-call audit in
/// FillPlan.AiCalls.
/// </summary>
public sealed class FormAnalysisSummary
{
    public int ChunkTotal { get; set; }
    public int SucceededChunks { get; set; }
    public int FailedChunks { get; set; }
    public List<string> FailedSectionIds { get; } = new();
    public bool AiParticipated { get; set; }
    public int AiCalls { get; set; }
    /// <summary>
    /// Amount in CNY, the same unit as FormAiCallInfo.CostCny.
    /// </summary>
    public double AiCostCny { get; set; }
    public long TotalElapsedMs { get; set; }
    public long LongestChunkMs { get; set; }
    public int RetryRounds { get; set; }
}

/// <summary>
/// Audit record for one AI request, collected in FillPlan.AiCalls.
/// </summary>
public sealed class FormAiCallInfo
{
    public string Operation { get; set; } = "";
    public string Model { get; set; } = "";
    public int InputTokens { get; set; }
    public int OutputTokens { get; set; }
    public double CostCny { get; set; }
    public long LatencyMs { get; set; }
}

/// <summary>
/// Outcome of writing a plan: success flag, output location, and the verification reports from the
/// checks after writing.
/// </summary>
public sealed class FillResult
{
    public bool Success { get; set; }
    public string OutputPath { get; set; } = "";
    public string TaskId { get; set; } = "";
    public string? Error { get; set; }
    /// <summary>内部诊断/恢复用的原文档路径提示（不是产品来源权威字段）。</summary>
    public string? ErrorTechnical { get; set; }
    /// <summary>最终门末端写回崩溃：<see cref="OutputPath"/> 有已落盘的
    /// 部分结果，见 IntelliFillEngine.FillDocumentAsync 中 StrictWriteFailureException 处理段。</summary>
    public bool CanRetryNewCopy { get; set; }
    /// <summary>
    /// Non-null by default, unlike the nullable reports that follow.
    /// </summary>
    public WriteVerificationReport Verification { get; set; } = new();
    /// <summary>最终门：写后经正文软件重读的逐字核验。Success
    /// 只在这里是 Pass 时为 true；None（本环境无这个软件）不影响。</summary>
    public SemanticVerificationReport? SemanticVerification { get; set; }
    /// <summary>字号缩及溢出后有没有真的塞进去，末端实测而不
    /// 是信字面匹配——三类路径都缩字号，可信上限也不同，一凑数会把
    /// 不是这份文档的字号一并字面写死，比没收敛更糟。</summary>
    public TextOverflowVerificationReport? TextFit { get; set; }
    /// <summary>末端人读：回填写出来的正文没人看得懂（有的被半截名字淹了、
    /// 有的混进别的字段、有数据类型的框里进了叙述、报名是素材缺失反填出
    /// 「是」——都只是这些字段里的数字或关键词对了，值本身与位置都不错）。
    /// null = 本次版式没有问话凭证/回退；见 <see cref="HumanReadabilityReport"/>。</summary>
    public HumanReadabilityReport? HumanReadability { get; set; }

    /// <summary>解释性兜底中被拒绝的推断条数（不相似 / 编造）。0 = 无拒绝或兜底未启用（只读版式）。</summary>
    public int RejectedInferences { get; set; }
}

/// <summary>
/// Where a field's fact came from. When attached to a FillItem, State overrides the status-based
/// inference.
/// </summary>
public sealed class FactProvenance
{
    public FactState State { get; set; } = FactState.Missing;
    public string? SemanticPath { get; set; }
    public string? Field { get; set; }
    public List<long> RecordIds { get; } = new();
    public List<long> SourceFileIds { get; } = new();
    public double Confidence { get; set; }
}

/// <summary>末端实测逐条对账结果：哪些字段原来溢出、实测缩到了
/// 几号、还有没有塞不下的。没有记录＝图片/问话项/缺项，不参与这项判据。</summary>
public sealed class TextOverflowVerificationReport
{
    public int TotalWritten { get; set; }
    public int Shrunk { get; set; }
    public int OverflowAfter { get; set; }
    public List<TextOverflowEntry> Entries { get; } = new();
    /// <summary>
    /// Depends only on the OverflowAfter count the producer sets; it is not derived from Entries.
    /// </summary>
    public bool Pass => OverflowAfter == 0;
    /// <summary>哪种排版引擎给出的数（DocxLayoutMetrics.Engine 的值）；"" 表示没有重流。</summary>
    public string MetricsEngine { get; set; } = "";
}

/// <summary>一条 <see cref="TextOverflowVerificationReport"/>。</summary>
public sealed class TextOverflowEntry
{
    public string? SemanticPath { get; set; }
    public string TargetRegion { get; set; } = "";
    public double OriginalFontPt { get; set; }
    public double FinalFontPt { get; set; }
    public int LineCount { get; set; }
    public bool OverflowBefore { get; set; }
    /// <summary>
    /// Per-entry flag; the report-level OverflowAfter count is set separately.
    /// </summary>
    public bool OverflowAfter { get; set; }
}
