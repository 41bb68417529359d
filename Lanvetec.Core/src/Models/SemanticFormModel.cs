namespace Lanvetec.Core.Models;

/// <summary>抽象语义字段：一个可填写的语义位置（可属于某个重复组的某一列）。</summary>
public sealed class SemanticField
{
    /// <summary>
    /// Dotted key for the field; it is used to match archive facts and bindings.
    /// </summary>
    public string SemanticPath { get; set; } = "";
    public string Label { get; set; } = "";
    public string SectionId { get; set; } = "";
    public string DataType { get; set; } = "text";
    public List<string> Options { get; set; } = new();
    public SemanticOwnerKind Owner { get; set; }
    public SemanticRoleKind Role { get; set; }
    public string GroupPath { get; set; } = "";
    public string GroupColumnKey { get; set; } = "";
    /// <summary>
    /// Null for fields outside a repeating group; otherwise the 0-based row slot.
    /// </summary>
    public int? GroupSlotIndex { get; set; }
    public int? MaxCharsHint { get; set; }
    /// <summary>
    /// Defaults to full confidence for catalog-recognized fields.
    /// </summary>
    public double Confidence { get; set; } = 1.0;
    public string RecognizedBy { get; set; } = "catalog";
}

/// <summary>
/// Form Semantic Parser 输出的抽象模型。按画布中心几何聚类出语义字段，而不是按 DOCX
/// 单元格一一对应 — 一个字段标签可以走到一组输入格，一组重复工作 / 关系行共享同一类列键。
/// 这是路线一（抽象语义层）的入口：DSL / 表单引擎 / 简历映射 / WPS 兼容都建在它之上。
/// </summary>
public sealed class SemanticFormModel
{
    /// <summary>语义结构段：personal / education / work_experience / family / social_relations /
    /// skills_qualifications / assessment / og_info。</summary>
    public List<SemanticSection> Sections { get; } = new();
    /// <summary>有效字段数（section fields + 重复组列数）。</summary>
    public int SemanticFieldCount => Sections.Sum(s =>
        s.Fields.Count + (s.Group is null ? 0 : s.Group.Columns.Sum(c => 1)));
    /// <summary>压分隔线 / 装饰格 / 极短文本框前的抽取总数（观测用）。</summary>
    public int PhysicalCellCount { get; set; }
    /// <summary>被略过的结构噪声格数。</summary>
    public int FilteredCellCount { get; set; }
    /// <summary>parser 版本 +（可选）规则快照标识。</summary>
    public string ParserVersion { get; set; } = "";
    /// <summary>"catalog"=当前 catalog-free 通用算法产出；"snapshot"=将接 Form Profile 模式库。</summary>
    public string ParserSource { get; set; } = "catalog";
    /// <summary>
    /// Non-fatal parser notes; an empty list does not mean the form parsed completely.
    /// </summary>
    public List<string> Warnings { get; } = new();
}
