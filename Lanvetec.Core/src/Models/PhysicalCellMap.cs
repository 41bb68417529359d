namespace Lanvetec.Core.Models;

/// <summary>
/// 从 DOCX 表格抽取的物理格子（中间产物）。保留每个格子对网格列的坐标 + 尺寸 +
/// 合并跨度 + 文本 — 后面的语义层需要用它做几何聚类和输入槽判定。文本按一个批次单元格"整体"
/// 收集（比老 extractor 里 OX 那种逐段 &lt;w:t&gt; 级抽取更稳，不会把"PAqwes"切成两半）。
/// </summary>
public sealed class PhysicalCellInfo
{
    /// <summary>
    /// Table, row and GridCol together locate a cell; GridCol is in expanded-grid units, not raw
    /// cell order.
    /// </summary>
    public int TableIndex { get; set; }
    public int RowIndex { get; set; }
    /// <summary>逻辑网格列：把 gridSpan 展开 + 合并续接占位后算出来的索引（第几个逻辑格子，不是 W 单元格原序号）。</summary>
    public int GridCol { get; set; }
    /// <summary>
    /// Number of grid columns covered, taken from gridSpan; a plain cell counts 1.
    /// </summary>
    public int Span { get; set; }
    /// <summary>该 &lt;w:tc&gt; 在 &lt;w:tr&gt; 里的索引 — 能把 physical cell 反向映射回 DOM 元素给后续 binding 阶段用。</summary>
    public int ElementIndex { get; set; }
    public string Text { get; set; } = "";
    /// <summary>"spacer"=空白 / 填写区; "label"=有文案; "virtual"=上一行 vMerge 续接上来的虚拟格; "vmerge-continue"=被 vMerge 吃掉的格子（整段文字被挪走, 自身已经成为上一行的虚拟格）。</summary>
    public string PhysicalKind { get; set; } = "spacer";
    /// <summary>
    /// The flags repeat PhysicalKind in boolean form; keep them consistent when setting either.
    /// </summary>
    public bool IsBlank { get; set; }
    public bool IsVirtual { get; set; }
    public bool IsVMergeContinue { get; set; }
    public bool IsVMergeAnchor { get; set; }
    /// <summary>整个 cell 的 tcW 宽度（OOXML twips, 1/1440 inch）。</summary>
    public long WidthTwips { get; set; }
    /// <summary>
    /// Zero when the row has no explicit height.
    /// </summary>
    public long HeightTwips { get; set; }
}

/// <summary>
/// All tables in one document flattened together, with per-table widths indexed by TableIndex.
/// </summary>
public sealed class PhysicalCellMap
{
    public int TableCount { get; set; }
    /// <summary>
    /// Structural noise cells that were dropped and are not present in Cells.
    /// </summary>
    public int FilteredCount { get; set; }
    public List<PhysicalCellInfo> Cells { get; } = new();
    /// <summary>每张表的逻辑列名 → twips 宽度（由每行的 tcW 累加得到）。下游 raw-coordinates 引擎据此估算栅格单位列宽。</summary>
    public List<List<long>> TableColumnWidths { get; } = new();
    /// <summary>每张表的总宽度 twips。</summary>
    public List<long> TableTotalWidths { get; } = new();
}
