namespace Lanvetec.Core.Models;

/// <summary>
/// 抽象语义字段 → 物理 DOCX 单元格的绑定记录。Writer 先通过 Binding 找单元格，
/// 不再靠"更宽的单元格"启发式。一个 Binding 最多绑定一个物理格；输入区外的 Decision 记成
/// <see cref="SemanticToDocxBinding.UnboundFields"/> 里的 Skipped 记录（由 generator/CLI 自行写 SemanticFillTrace）。
/// </summary>
public sealed class SemanticBinding
{
    /// <summary>无加号即时栅格引擎的目标：<c>table#r0#c0</c> / <c>table#r0#c0#addrow#1</c> / <c>para#p3</c>，空 = 没匹配上物理格。</summary>
    public string Target { get; set; } = "";
    /// <summary>输入槽的 W 表格宽度（twips, 1/1440 inch）。没有 W 表格宽度可读时 = 0。</summary>
    public long CellWidthTwips { get; set; }
    /// <summary>输入槽的单元格高度（twips）；用于区分单行小栏位 vs 高内容区。</summary>
    public long CellHeightTwips { get; set; }
    /// <summary>
    /// Must match a SemanticField.SemanticPath for the Writer to find this binding.
    /// </summary>
    public string SemanticPath { get; set; } = "";
    /// <summary>重复组里的列键（非重复组字段为空）。</summary>
    public string GroupColumnKey { get; set; } = "";
    /// <summary>重复组里的行序号（非重复组字段为 null）。</summary>
    public int? GroupSlotIndex { get; set; }
    /// <summary>
    /// Drives how the Writer fills the cell, for example text versus checkbox option marks.
    /// </summary>
    public string Kind { get; set; } = "text";
    /// <summary>Checkbox 字段的勾选方框字符；默认 □（Auto Binder 会按栏内已有方框自动学习）。</summary>
    public string OptionBoxChar { get; set; } = "□";
    /// <summary>附近标签锚点（去掉前导编号后的前12字，语境连续性诊断用）；虚拟表单置空。</summary>
    public string LabelAnchor { get; set; } = "";
    /// <summary>该绑定覆盖区域内的单元格元素索引。</summary>
    public List<int> RegionElementIndexes { get; set; } = new();
}

/// <summary>语义 → 单元格绑定的整体结果。</summary>
public sealed class SemanticToDocxBinding
{
    /// <summary>
    /// Every parsed field ends up either here or in UnboundFields.
    /// </summary>
    public List<SemanticBinding> Bindings { get; } = new();
    /// <summary>没匹配到物理格（Target 为空）的语义字段 — 输入区外 / 没有宽单元格可绑。</summary>
    public List<SemanticField> UnboundFields { get; } = new();
}
