using Lanvetec.Core.Models;

namespace Lanvetec.Infrastructure.Forms;

/// <summary>固定格式表格 DOCX：复制原模板，把各项的值写进其 "TBL:t:r:c" 目标单元格（交给 <see cref="DocxFiller"/>）。</summary>
public static class OverlayDocxFiller
{
    /// <summary>以 plan.SourceTemplatePath（缺省 plan.TargetPath）为模板填写并写到 outputPath，返回写出的路径。</summary>
    public static string Generate(FillPlan plan, string outputPath)
        // DocxFiller works on a FileSnapshot copy, so the template itself is never opened for writing.
        => new DocxFiller().Fill(plan.SourceTemplatePath ?? plan.TargetPath, outputPath, plan.Items);
}
