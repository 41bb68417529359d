/*
 * Plain data shapes for AI form work. A form-understanding request carries a file's structure, as
 * Excel sheet snapshots or Word structure text, together with identity and record summaries. The
 * response returns planned fields, missing, subjective and warning labels, and section owners.
 * Further shapes cover mapping a user's supplementary words onto field labels, grouped follow-up
 * questions, speech-to-text input, single-page visual parsing and repeated groups recovered from
 * scans. Every collection starts empty rather than null, so callers can add to or iterate them
 * without null checks.
 */
namespace Lanvetec.Core.AI;

/// <summary>表单理解请求：一份（或一块）待填表的结构 + 身份与档案记录。</summary>
public sealed class FormUnderstandingRequest
{
    public string FileName { get; set; } = "";
    public string Extension { get; set; } = "";
    public string TaskIntent { get; set; } = "";
    public string? DocTitle { get; set; }
    public string? DocInstructions { get; set; }
    /// <summary>全表模块清单（"id·标题"）。</summary>
    public List<string> AllSections { get; set; } = new();
    /// <summary>本块处理的模块（"id·标题"）。</summary>
    public List<string> ChunkSections { get; set; } = new();
    /// <summary>Excel 工作表快照；DocxStructure 非空时不发送。</summary>
    public List<SheetSnapshot> Sheets { get; set; } = new();
    /// <summary>Word 文档结构文本。</summary>
    public string? DocxStructure { get; set; }
    /// <summary>
    /// Archive context sent alongside the structure; either list may stay empty when no identity or
    /// records apply.
    /// </summary>
    public List<IdentitySummaryItem> Identity { get; set; } = new();
    public List<RecordSummaryItem> Records { get; set; } = new();
}

/// <summary>
/// Outcome of one understanding request: structured field plans in Fields, plain label lists for
/// gaps and cautions, and an optional note on the structure.
/// </summary>
public sealed class FormUnderstandingResponse
{
    public List<FormPlanField> Fields { get; set; } = new();
    public List<string> Missing { get; set; } = new();
    public List<string> Subjective { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
    /// <summary>sectionId → owner（user / external_person / …）。</summary>
    public Dictionary<string, string> SectionOwners { get; set; } = new();
    public string? StructureNote { get; set; }
}

/// <summary>补充信息映射：AI 从用户补充的话里为某个字段取出的值。</summary>
public sealed class SupplementFieldMapping
{
    public string Label { get; set; } = "";
    public string Value { get; set; } = "";
    public double Confidence { get; set; }
}

public sealed class SupplementResponse
{
    public List<SupplementFieldMapping> Mappings { get; set; } = new();
    public List<string> StillMissing { get; set; } = new();
    /// <summary>被来源校验拒绝的映射。</summary>
    public List<SupplementFieldMapping> RejectedMappings { get; set; } = new();
    /// <summary>本次被改写的字段标签。</summary>
    public List<string> ChangedLabels { get; set; } = new();
}

/// <summary>一组追问：标题、涉及的字段标签、问题。</summary>
public sealed class QuestionGroup
{
    public string Title { get; set; } = "";
    public List<string> Fields { get; set; } = new();
    public List<string> Questions { get; set; } = new();
}

public sealed class SpeechToTextRequest
{
    /// <summary>
    /// Defaults describe 16 kHz WAV; audio in another encoding needs Format and SampleRate set to
    /// match the bytes in AudioBase64.
    /// </summary>
    public string AudioBase64 { get; set; } = "";
    public string Format { get; set; } = "wav";
    public int SampleRate { get; set; } = 16000;
    public double DurationSeconds { get; set; }
}

/// <summary>单页表单图的视觉解析请求。</summary>
public sealed class VisualDocumentParseRequest
{
    public string FileName { get; set; } = "";
    public string ImageBase64 { get; set; } = "";
    /// <summary>
    /// Defaults to PNG; keep it consistent with the bytes encoded in ImageBase64.
    /// </summary>
    public string MimeType { get; set; } = "image/png";
    public string? PageHint { get; set; }
    public int PageIndex { get; set; }
    public int ImageWidth { get; set; }
    public int ImageHeight { get; set; }
    public string TaskIntent { get; set; } = "";
}

/// <summary>视觉解析出的一个区域；框为 [x, y, w, h] 像素。</summary>
public sealed class VisualParsedRegion
{
    public string RegionId { get; set; } = "";
    public string Label { get; set; } = "";
    /// <summary>
    /// An unset region reads as type UNKNOWN with confidence 0.5, so a missing confidence looks
    /// like a middling guess rather than zero.
    /// </summary>
    public string FieldType { get; set; } = "UNKNOWN";
    public List<string> Options { get; set; } = new();
    public string Section { get; set; } = "";
    public string ExpectedFormat { get; set; } = "";
    public double Confidence { get; set; } = 0.5;
    /// <summary>
    /// Nullable lists in [x, y, w, h] order; the list type does not enforce four entries, and
    /// indexing past the end of a shorter list throws.
    /// </summary>
    public List<double>? LabelBox { get; set; }
    public List<double>? InputBox { get; set; }
}

/// <summary>扫描件语义补全输出的一个重复组（列标签 + 预留行数）。</summary>
public sealed class ScannedSemanticGroupOut
{
    public string Path { get; set; } = "";
    public string Title { get; set; } = "";
    public string SectionId { get; set; } = "";
    public List<string> Columns { get; set; } = new();
    public int SlotCount { get; set; }
}
