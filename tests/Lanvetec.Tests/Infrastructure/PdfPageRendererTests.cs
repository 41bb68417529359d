/*
 * Builds a two-page A4 PDF with PdfPig, renders only the first page through PdfPageRenderer, and
 * checks that a single page comes back, numbered 1, as PNG bytes.
 */
using Lanvetec.Infrastructure.Parsing;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace Lanvetec.Tests.Infrastructure;

public class PdfPageRendererTests
{
    [Fact]
    public async Task First_page_of_a_pdf_is_rendered_to_a_png()
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        var page = builder.AddPage(UglyToad.PdfPig.Content.PageSize.A4);
        page.AddText("Page one", 24, new PdfPoint(72, 720), font);
        page.DrawRectangle(new PdfPoint(72, 500), 200, 100, 2, fill: true);
        builder.AddPage(UglyToad.PdfPig.Content.PageSize.A4).AddText("Page two", 24, new PdfPoint(72, 720), font);
        var path = Path.Combine(Directory.CreateTempSubdirectory("lanvetec-pdf-").FullName, "scan.pdf");
        await File.WriteAllBytesAsync(path, builder.Build());

        // A limit of 1 cuts the two-page document to one result; the number returned is one-based,
        // while PdfDocument.GetPage takes a zero-based index.
        var pages = await PdfPageRenderer.RenderFirstPagesAsync(path, 1);

        var (number, png) = Assert.Single(pages);
        Assert.Equal(1, number);
        // Every PNG file starts with the signature bytes 0x89 'P' 'N' 'G'.
        Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, png.Take(4).ToArray());
        // A loose size check that the image holds drawn content.
        Assert.True(png.Length > 1000);
    }
}
