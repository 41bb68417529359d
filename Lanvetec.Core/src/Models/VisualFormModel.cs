/*
 * Models fillable form regions found from page layout. Each VisualFormRegion pairs an optional
 * label box with an optional input box on one page, VisualFormPage groups regions with the page
 * size, and VisualFormModel holds the pages. Totals, classified counts and coverage are recomputed
 * from Pages on every read, so they follow any change to the pages or to a region's Classified
 * flag. FullCoverage is false when there are no regions at all. EnsurePage fetches a page by index
 * without adding a second one.
 */
namespace Lanvetec.Core.Models;

/// <summary>
/// 直接从版式识别出的「可填写区域」— 来自附近标签 + 线/框/入口等空间证据，
/// 而非靠 Word 表格坐标。这是「先看后认识」的核心对象。
/// </summary>
public sealed class VisualFormRegion
{
    /// <summary>该区域对应的标签框（靠左/靠上的可读标签）。</summary>
    public VisualBBox? LabelBox { get; set; }
    /// <summary>该区域的填写入口框（下划线 / 栏位 / 复选框 / 空白输入区）。</summary>
    public VisualBBox? InputBox { get; set; }
    public int PageIndex { get; set; }
    /// <summary>该区域的语义标签（如「姓名」）。</summary>
    public string Label { get; set; } = "";
    /// <summary>推断的字段类型。</summary>
    public VisualFieldType FieldType { get; set; } = VisualFieldType.UNKNOWN;
    /// <summary>可选项（复选 / 单选类字段）。</summary>
    public List<string> Options { get; set; } = new();
    /// <summary>所属栏位/区段名。</summary>
    public string Section { get; set; } = "";
    /// <summary>期望的填写格式。</summary>
    public string ExpectedFormat { get; set; } = "";
    /// <summary>该区域由谁填写。</summary>
    public string Owner { get; set; } = "user";
    /// <summary>
    /// Starts at 0.5 when nothing sets it.
    /// </summary>
    public double Confidence { get; set; } = 0.5;
    /// <summary>最终处置（保留 / 需授权删 / 待确认）。</summary>
    public FieldStatus FinalStatus { get; set; } = FieldStatus.UserRequired;

    /// <summary>区域身份 ID（serif-p{页}-{序号}-{首次语义名}）。</summary>
    public string RegionId { get; set; } = "";
    /// <summary>经确认映射规则统一后的标签（为空则与 Label 相同）。</summary>
    public string FinalLabel { get; set; } = "";
    /// <summary>该区域是否被版式扫描识别出来（未识别 = 漏扫，全覆盖对账用）。</summary>
    public bool Understood { get; set; }
    /// <summary>该区域是否成功归类到字段分类器。</summary>
    public bool Classified { get; set; }
}

/// <summary>简历类表单的一页版式。</summary>
public sealed class VisualFormPage
{
    public int PageIndex { get; set; }
    public double WidthPx { get; set; }
    public double HeightPx { get; set; }
    /// <summary>底版截图地址（作业纸体验里真用到; 测试 PDF/空白页不依赖这里）。</summary>
    public string BackgroundImagePath { get; set; } = "";
    public List<VisualFormRegion> Regions { get; set; } = new();
}

/// <summary>
/// 简历类表单的版式理解模型：全页像素扫截图 → 按页版式 → 标签+入口 → 可疑字段。
/// </summary>
public sealed class VisualFormModel
{
    public string? Title { get; set; }
    /// <summary>
    /// Has a setter; the computed totals read whatever list is currently assigned.
    /// </summary>
    public List<VisualFormPage> Pages { get; set; } = new();
    /// <summary>栏位/区段名（本人信息 / 学历经历 / ……）。</summary>
    public List<string> Sections { get; set; } = new();

    /// <summary>可填写区域合计（所有页）。</summary>
    public int TotalRegions => Pages.Sum(p => p.Regions.Count);
    /// <summary>已判断数（Classified 的区域数）。</summary>
    public int ClassifiedRegions => Pages.Sum(p => p.Regions.Count(r => r.Classified));
    /// <summary>全部字段都已判断才放行（全覆盖对账结论真用上）。</summary>
    public bool FullCoverage => TotalRegions > 0 && ClassifiedRegions == TotalRegions;
    /// <summary>所有页的区域平铺视图（全功能深度 UI 汇总 — 右栏字段地图的数据源）。
    /// 枚举式写法不缓存 — UI 侧调用次数少。</summary>
    public IEnumerable<VisualFormRegion> AllRegions => Pages.SelectMany(p => p.Regions);
    /// <summary>未判断的区域（UI 绿色「需填写」计数）。</summary>
    public List<VisualFormRegion> UnclassifiedRegions => AllRegions.Where(r => !r.Classified).ToList();
    /// <summary>取页（没有就建一页; 宽高用传入值覆盖 — 图二级覆盖）。</summary>
    public VisualFormPage EnsurePage(int pageIndex, double widthPx = 0, double heightPx = 0)
    {
        // FirstOrDefault returns the first page with this index, so if Pages already holds
        // duplicates, the later ones are never returned.
        var page = Pages.FirstOrDefault(p => p.PageIndex == pageIndex);
        // A missing page is created with the given sizes and appended to the end. Pages is not
        // sorted, so its order follows insertion.
        if (page == null)
        {
            page = new VisualFormPage { PageIndex = pageIndex, WidthPx = widthPx, HeightPx = heightPx };
            Pages.Add(page);
        }
        // Sizes overwrite existing ones only when positive, and passing 0 (the default) keeps the
        // old value. For example, EnsurePage(2, 800) sets the width to 800 and leaves the height
        // as it was.
        if (widthPx > 0) page.WidthPx = widthPx;
        if (heightPx > 0) page.HeightPx = heightPx;
        return page;
    }
}
