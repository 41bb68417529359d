/*
 * Verifies that ScannedLayoutNormalizer.Apply rewrites a saved document in place so that a table
 * grid wider than the page fits between the margins.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Lanvetec.Infrastructure.Forms;
using Xunit;

namespace Lanvetec.Tests.Infrastructure;

public class ScannedLayoutNormalizerTests
{
    [Fact]
    public void A_table_wider_than_the_page_is_scaled_into_the_space_between_the_margins()
    {
        // A new temporary directory keeps this file apart from other runs.
        var path = Path.Combine(Directory.CreateTempSubdirectory("lanvetec-layout-").FullName, "扫描表.docx");
        using (var doc = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
        {
            doc.AddMainDocumentPart().Document = new Document(new Body(
                new Table(new TableProperties(),
                    new TableGrid(new GridColumn { Width = "8000" }, new GridColumn { Width = "8000" }),
                    new TableRow(new TableCell(new Paragraph()), new TableCell(new Paragraph()))),
                new SectionProperties(new PageSize { Width = 11906, Height = 16838 },
                    new PageMargin { Top = 1440, Bottom = 1440, Left = 1800, Right = 1800 })));
        }

        ScannedLayoutNormalizer.Apply(path);

        using var normalized = WordprocessingDocument.Open(path, false);
        var table = normalized.MainDocumentPart!.Document.Body!.Elements<Table>().Single();
        // Two 8000-twip columns total 16000, more than 11906 minus 1800 on each side, which is
        // 8306; the scaled columns must add up to exactly that.
        Assert.Equal(11906 - 1800 - 1800, table.Elements<TableGrid>().Single().Elements<GridColumn>().Sum(c => long.Parse(c.Width!.Value!)));
        // The table width must match the new grid total, 8306, not the original 16000.
        Assert.Equal("8306", table.GetFirstChild<TableProperties>()!.TableWidth!.Width!.Value);
    }
}
