namespace Lanvetec.Core.Models;

/// <summary>一条可读性情况。Level: fail = 拦入库/导出，warn = 仅观察，info = 信息。</summary>
public sealed class HumanReadabilityIssue
{
    /// <summary>
    /// Only "fail" affects Pass; any other string, including a typo, is treated as non-blocking.
    /// </summary>
    public string Level { get; set; } = "warn";
    public string Field { get; set; } = "";
    public string Detail { get; set; } = "";
}

/// <summary>
/// No-Plus-Sign 渲染的人类可读性体检。两个视角并存：
/// ①清洗安全 = 越界/伪字符/数据裂口/OCG 缺失（fail 拦导出）；
/// ②对象存在但版式不达标 = 大栏位小字（warn 不拦, UI 以「已写入但建议调整字号」办）。
/// </summary>
public sealed class HumanReadabilityReport
{
    /// <summary>
    /// Raw counters collected during the render; only Issues decides Pass.
    /// </summary>
    public int WrittenEntries { get; set; }
    public int MergedRegions { get; set; }
    public int MicroTextRuns { get; set; }
    public int ClippedOrOverflow { get; set; }
    public int VerticalStackSuspects { get; set; }
    /// <summary>
    /// The 99 pt defaults below mean "no sample seen"; each recorded minimum should replace them.
    /// </summary>
    public int FontCoordinationWarnings { get; set; }
    /// <summary>学校/单位/详细地址 fallback 塞不下（fail — 必须先换行/分栏，杜绝跑出单元格）。</summary>
    public int SchoolOverflow { get; set; }
    /// <summary>观测到的最小字号（pt）。</summary>
    public double MinFontPtObserved { get; set; } = 99;
    /// <summary>学校/单位/详细地址字段最小字号（pt, 专项判级）。</summary>
    public double SchoolMinFontPt { get; set; } = 99;
    /// <summary>联系地址 / 家庭住址字段最小字号（pt, 专项判级）。</summary>
    public double AddressMinFontPt { get; set; } = 99;
    /// <summary>荣誉名称 / 发证单位字段最小字号（pt, 专项判级）。</summary>
    public double HonorOrgMinFontPt { get; set; } = 99;
    public List<HumanReadabilityIssue> Issues { get; } = new();
    /// <summary>
    /// True when Issues is empty, so a report with no checks run still passes.
    /// </summary>
    public bool Pass => Issues.All(i => i.Level != "fail");
}
