namespace Lanvetec.Core.Models;

/// <summary>
/// 重跑报告：跨段污染置零 + 教育重复行消除 + 填写行合并。order:
/// DuplicateEducationRows 应接近 0（填写行合并生效）；CrossSectionContaminations 必须 0;
/// Pass 同理 — 重复行 + 跨段污染都 = 0 才放行。
/// </summary>
public sealed class SemanticVerificationReport
{
    /// <summary>抽象模型里 education 段一共抽到的堆栈条目数（＝ 物理采集到的待写学历条目总数）。</summary>
    public int EducationRecordsAvailable { get; set; }
    /// <summary>本次渲染中 education 段实际已写入的物理格数。</summary>
    public int EducationRowsFilled { get; set; }
    /// <summary>按 PhysicalTableIndex + SemanticPathNormalized 聚合后，同一教育条目被写入多次的情况次数（理想值 0）。</summary>
    public int DuplicateEducationRows { get; set; }
    /// <summary>跨段污染 — 必须为 0。目前置空（scanner pack 是规则源头）。</summary>
    public int CrossSectionContaminations { get; set; }
    /// <summary>
    /// Text entries behind the CrossSectionContaminations count.
    /// </summary>
    public List<string> ContaminationDetails { get; } = new();
    /// <summary>过关线：无跨段污染、无重复教育行。</summary>
    public bool Pass => DuplicateEducationRows == 0 && CrossSectionContaminations == 0;
}
