/*
 * Builds a small Word template with a labelled paragraph and a two-row table, runs DocxFiller.Fill
 * with four items addressed by location strings, and reads the output back to see where each value
 * landed. It covers the paragraph form P:index, the table form TBL:table:row:cell, UserValue
 * taking precedence over Value, an item that needs manual confirmation being skipped, and the
 * output still passing Open XML validation.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Validation;
using DocumentFormat.OpenXml.Wordprocessing;
using Lanvetec.Core.Models;
using Lanvetec.Infrastructure.Forms;
using Xunit;

namespace Lanvetec.Tests.Infrastructure;

public class DocxFillerTests
{
    /// <summary>
    /// A Word table cell must hold at least one paragraph; the cells with empty text are the slots
    /// the filler writes into.
    /// </summary>
    private static TableCell Cell(string text) => new(new Paragraph(new Run(new Text(text))));

    [Fact]
    public void Fill_writes_values_into_table_cells_and_label_paragraphs()
    {
        var dir = Directory.CreateTempSubdirectory("lanvetec-docx-").FullName;
        var template = Path.Combine(dir, "表格.docx");
        using (var doc = WordprocessingDocument.Create(template, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
        {
            var main = doc.AddMainDocumentPart();
            main.Document = new Document(new Body(
                new Paragraph(new Run(new Text("联系电话：____"))),
                new Table(
                    new TableProperties(),
                    new TableGrid(new GridColumn { Width = "2000" }, new GridColumn { Width = "4000" }),
                    new TableRow(Cell("姓名"), Cell("")),
                    new TableRow(Cell("毕业学校"), Cell("")))));
        }

        var output = Path.Combine(dir, "表格-已填.docx");
        // Locations are zero-based: TBL:0:1:1 is table 0, row 1, cell 1, the value cell beside
        // 毕业学校. The 备注 item points at that row's label cell, so that cell must keep its label.
        var items = new List<FillItem>
        {
            new() { Label = "联系电话", Location = "P:0", Value = "13800000000" },
            new() { Label = "姓名", Location = "TBL:0:0:1", Value = "张三", NoWrap = true },
            new() { Label = "毕业学校", Location = "TBL:0:1:1", Value = "某某大学", UserValue = "第一中学" },
            new() { Label = "备注", Location = "TBL:0:1:0", Value = "不该写入", NeedsManualConfirm = true },
        };
        new DocxFiller().Fill(template, output, items);

        using var filled = WordprocessingDocument.Open(output, false);
        var body = filled.MainDocumentPart!.Document.Body!;
        // The value replaces the underscore blank after the full-width colon, giving
        // 联系电话：13800000000.
        Assert.Equal("联系电话：13800000000", body.Elements<Paragraph>().First().InnerText);
        var rows = body.Elements<Table>().Single().Elements<TableRow>().ToList();
        Assert.Equal("张三", rows[0].Elements<TableCell>().ElementAt(1).InnerText);
        // 用户改过的值优先于档案值；待人工确认的条目不落值
        Assert.Equal("第一中学", rows[1].Elements<TableCell>().ElementAt(1).InnerText);
        Assert.Equal("毕业学校", rows[1].Elements<TableCell>().ElementAt(0).InnerText);
        // A single-line value keeps the file valid, so Word opens it without reporting damage.
        Assert.Empty(new OpenXmlValidator().Validate(filled));
    }
}
