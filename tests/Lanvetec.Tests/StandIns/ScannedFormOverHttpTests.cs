using System.Text;
using DocumentFormat.OpenXml.Packaging;
using Lanvetec.Infrastructure.Forms;
using Lanvetec.StandIns;
using Lanvetec.Tests.Infrastructure;
using Xunit;

namespace Lanvetec.Tests.StandIns;

public sealed class ScannedFormOverHttpTests
{
    /// <summary>Sends what the normalizer addresses to the settings' BackendUrl to the stand-in instead.</summary>
    private sealed class ToStandIn(string baseUrl) : DelegatingHandler(new HttpClientHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            request.RequestUri = new Uri(new Uri(baseUrl), request.RequestUri!.PathAndQuery);
            return base.SendAsync(request, ct);
        }
    }

    /// <summary>A one-page PDF whose text layer holds the rows, a cell every 120 pt, in the non-embedded CJK font
    /// STSong-Light (UniGB-UCS2-H) with a ToUnicode map, as Chinese office software writes when it does not embed it.</summary>
    private static byte[] CjkPdf(params string[][] rows)
    {
        // Writes each UTF-16 unit as four uppercase hex digits, e.g. "A" becomes "0041", matching
        // the two-byte UCS-2 codes and keeping the content stream ASCII.
        static string Hex(string s) => string.Concat(s.Select(c => ((int)c).ToString("X4")));
        // Each cell gets its own text matrix at x = 72 + 120·k, y = 760 − 32·i, so the second
        // row's third cell sits at (312, 728).
        var content = "BT /F1 14 Tf " + string.Concat(rows.SelectMany((r, i) => r.Select((c, k) => $"1 0 0 1 {72 + 120 * k} {760 - 32 * i} Tm <{Hex(c)}> Tj "))) + "ET";
        // The ToUnicode map needs one entry per distinct character, and each maps to its own code
        // because the codes already are UCS-2.
        var chars = string.Concat(rows.SelectMany(r => r)).Distinct().ToList();
        var cmap = "/CIDInit /ProcSet findresource begin 12 dict begin begincmap /CIDSystemInfo << /Registry (Adobe) /Ordering (UCS) /Supplement 0 >> def "
            + "/CMapName /Adobe-Identity-UCS def /CMapType 2 def 1 begincodespacerange <0000> <FFFF> endcodespacerange\n"
            + $"{chars.Count} beginbfchar\n" + string.Concat(chars.Select(c => $"<{Hex(c.ToString())}> <{Hex(c.ToString())}>\n"))
            + "endbfchar endcmap CMapName currentdict /CMapResource defineresource pop end end";
        // Objects are numbered by position from 1, so references such as 2 0 R and 4 0 R depend on
        // this order.
        string[] objects =
        [
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
            "<< /Type /Font /Subtype /Type0 /BaseFont /STSong-Light /Encoding /UniGB-UCS2-H /DescendantFonts [6 0 R] /ToUnicode 7 0 R >>",
            $"<< /Length {Encoding.ASCII.GetByteCount(content)} >>\nstream\n{content}\nendstream",
            "<< /Type /Font /Subtype /CIDFontType0 /BaseFont /STSong-Light /CIDSystemInfo << /Registry (Adobe) /Ordering (GB1) /Supplement 4 >> /FontDescriptor 8 0 R /DW 1000 >>",
            $"<< /Length {Encoding.ASCII.GetByteCount(cmap)} >>\nstream\n{cmap}\nendstream",
            "<< /Type /FontDescriptor /FontName /STSong-Light /Flags 6 /FontBBox [-25 -254 1000 880] /ItalicAngle 0 /Ascent 880 /Descent -120 /CapHeight 880 /StemV 93 >>",
        ];
        // Every character written is ASCII, so StringBuilder lengths double as byte offsets for
        // the cross-reference table.
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        foreach (var (o, i) in objects.Select((o, i) => (o, i)))
        {
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{o}\nendobj\n");
        }
        var xref = pdf.Length;
        // Entry 0 is the free-list head, hence objects plus one; each entry here and below is
        // exactly 20 bytes.
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        foreach (var off in offsets) pdf.Append($"{off:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }

    [Fact]
    public async Task Pdf_form_is_converted_by_the_document_service_and_filled_while_an_image_form_stops()
    {
        await using var server = StandInServer.Start(0, "demo", "demo-pass");
        var url = StandInServer.BaseUrl(server);
        using var f = await new ArchiveFixture(url).OrganisedAsync();

        // The factory is static, so it is cleared in finally to keep the redirect out of other
        // tests.
        DocumentMindNormalizer.TestHandlerFactory = () => new ToStandIn(url);
        try
        {
            var pdf = Path.Combine(f.Data, "学生信息登记表.pdf");
            File.WriteAllBytes(pdf, CjkPdf(["学生信息登记表"], ["姓名", "______", "学号", "______"], ["教育经历"],
                ["学校", "专业", "入学时间", "毕业时间"], ["______", "______", "______", "______"]));
            var plan = await f.Service.BuildFillPlanAsync(pdf, CancellationToken.None);
            Assert.Null(plan.Error);
            // The scanned route fills the education rows from the archive's records (学号 is outside its catalog).
            Assert.Equal("华东理工大学附属中学", Assert.Single(plan.Items, i => i.Label.EndsWith("｜学校")).Value);
            var result = await f.Service.GenerateAsync(plan, CancellationToken.None);
            Assert.True(result.Success, result.Error);
            using (var filled = WordprocessingDocument.Open(result.OutputPath!, false))
                Assert.Contains("华东理工大学附属中学", filled.MainDocumentPart!.Document.Body!.InnerText);

            // An image form has no text layer; the stand-in does no OCR, so the form stops with the normalizer's message.
            var png = Path.Combine(f.Data, "报名表.png");
            File.WriteAllBytes(png, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAAAAAA6fptVAAAACklEQVR4nGP4DwABAQEAG7buVgAAAABJRU5ErkJggg=="));
            var refused = await f.Service.BuildFillPlanAsync(png, CancellationToken.None);
            // The refusal arrives as the plan's error rather than as an exception.
            Assert.Equal(DocumentMindNormalizer.FriendlyMessage("DOC_NORMALIZE_LOW_QUALITY"), refused.Error);
        }
        finally { DocumentMindNormalizer.TestHandlerFactory = null; }
    }
}
