/*
 * Builds a new Word document from a fill plan instead of editing a template. Generate walks the
 * plan items in order: a group header becomes a bold heading, and each filled item becomes one
 * "label：value" paragraph built by Line. Heading and Line only build paragraph objects. Nothing is
 * written to disk until the whole body is ready, and then the package is created at outputPath.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Lanvetec.Core.Models;

namespace Lanvetec.Infrastructure.Forms;

/// <summary>文本型表单 → 新建 .docx：标题、分组标题，其下逐项一行「标签：值」。</summary>
public static class TextFormDocxGenerator
{
    /// <summary>把 plan 写成新的 .docx 到 outputPath，返回写出的路径。</summary>
    public static string Generate(FillPlan plan, string outputPath)
    {
        // The manifest title is used only when it is non-empty; otherwise the target file name
        // without its extension is used, so "申请表.docx" gives "申请表".
        var title = plan.Manifest?.DocTitle is { Length: > 0 } t ? t : Path.GetFileNameWithoutExtension(plan.TargetFileName);
        var body = new Body();
        if (!string.IsNullOrWhiteSpace(title))
            body.Append(Heading(title, 32, center: true));
        foreach (var item in plan.Items)
        {
            if (item.IsGroupHeader)
            {
                if (!string.IsNullOrWhiteSpace(item.Label)) body.Append(Heading(item.Label, 28, center: false));
                continue;
            }
            // Same rule as DocxFiller: nothing is written for an empty value or one left for manual confirmation.
            var value = item.EffectiveValue;
            if (item.NeedsManualConfirm || string.IsNullOrWhiteSpace(value)) continue;
            // Trailing underscores, spaces, ideographic spaces and colons are stripped and exactly
            // one full-width colon is added back, so "姓名：__" becomes "姓名："; a label that strips to
            // nothing gets no prefix at all.
            var label = item.Label.TrimEnd('_', ' ', '\u3000', '：', ':');
            body.Append(Line(label.Length > 0 ? label + "：" : "", value));
        }

        using (var doc = WordprocessingDocument.Create(outputPath, WordprocessingDocumentType.Document))
            doc.AddMainDocumentPart().Document = new Document(body);
        return outputPath;
    }

    /// <summary>
    /// halfPoints is in the half-point units that Word's FontSize expects, so 32 is 16 pt and 28 is
    /// 14 pt.
    /// </summary>
    private static Paragraph Heading(string text, int halfPoints, bool center)
    {
        var p = new Paragraph(new Run(
            new RunProperties(new Bold(), new FontSize { Val = halfPoints.ToString() }),
            new Text(text) { Space = SpaceProcessingModeValues.Preserve }));
        if (center) p.PrependChild(new ParagraphProperties(new Justification { Val = JustificationValues.Center }));
        return p;
    }

    /// <summary>「标签：值」一段；值里的换行写成段内换行。</summary>
    private static Paragraph Line(string labelWithColon, string value)
    {
        var run = new Run(new Text(labelWithColon) { Space = SpaceProcessingModeValues.Preserve });
        // Line endings are normalised first so that "a\r\nb" splits into two pieces with no empty
        // one between them; each piece after the first follows a Break inside the same run, so one
        // value stays one paragraph.
        var lines = value.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            if (i > 0) run.Append(new Break());
            run.Append(new Text(lines[i]) { Space = SpaceProcessingModeValues.Preserve });
        }
        return new Paragraph(run);
    }
}
