/*
 * Runs three end-to-end jobs on an archive that ArchiveFixture has scanned and organised:
 * answering questions, filling a Word form whose choice cell is ticked from a typed supplement,
 * and filling an Excel form beside its labels. xUnit makes a new instance for each test, so each
 * test gets its own StandInServer, disposed afterwards, and builds its own fixture pointed at that
 * server.
 */
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Lanvetec.Core.Models;
using Lanvetec.StandIns;
using Lanvetec.Tests.Infrastructure;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace Lanvetec.Tests.StandIns;

/// <summary>The jobs that run on an organised archive: asking it and filling a form from it, the AI through
/// HttpAIProvider at the stand-in.</summary>
public sealed class ArchiveJobsTests : IAsyncDisposable
{
    private readonly WebApplication server = StandInServer.Start(0, "demo", "demo-pass");

    public ValueTask DisposeAsync() => server.DisposeAsync();

    private static TableCell Cell(string text) => new(new Paragraph(new Run(new Text(text))));

    [Fact]
    public async Task Question_is_answered_from_the_organised_records_with_their_source_file()
    {
        using var f = await new ArchiveFixture(StandInServer.BaseUrl(server)).OrganisedAsync();
        // The answer must name the competition and must also cite the award certificate's file
        // among its sources.
        var answer = await f.Service.AskAsync("我获得的最高级别的奖是什么", CancellationToken.None);
        Assert.Contains("化学竞赛", answer.Answer);
        Assert.Contains(answer.Sources, s => s.FileName == "化学竞赛.txt");
        // A second question on the same fixture must read the school from the enrolment
        // certificate.
        var school = await f.Service.AskAsync("我的学校叫什么", CancellationToken.None);
        Assert.Contains("华东理工大学附属中学", school.Answer);
    }

    [Fact]
    public async Task Supplemented_choice_is_ticked_in_the_generated_form()
    {
        using var f = await new ArchiveFixture(StandInServer.BaseUrl(server)).OrganisedAsync();
        var form = Path.Combine(f.Data, "入团申请表.docx");
        using (var doc = WordprocessingDocument.Create(form, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
            doc.AddMainDocumentPart().Document = new Document(new Body(new Table(
                new TableRow(Cell("学号"), Cell("")), new TableRow(Cell("政治面貌"), Cell("□中共党员 □共青团员 □群众")))));
        // The 政治面貌 cell is a row of □ options; the supplement below picks one of them.
        var plan = await f.Service.BuildFillPlanAsync(form, CancellationToken.None);

        // ApplySupplementAsync changes the plan in place, and GenerateAsync then receives that
        // same plan object.
        var supplement = await f.Service.ApplySupplementAsync(plan, "我是共青团员", CancellationToken.None);

        Assert.Contains("政治面貌", supplement.ChangedLabels);
        var result = await f.Service.GenerateAsync(plan, CancellationToken.None);
        using var filled = WordprocessingDocument.Open(result.OutputPath!, false);
        // Cells in document order are 学号, its value, 政治面貌 and its value, so index 3 is the choice
        // cell.
        var cell = filled.MainDocumentPart!.Document.Body!.Descendants<TableCell>().ElementAt(3).InnerText;
        // Only the chosen option's box turns into √; the other options keep their □.
        Assert.Contains("√共青团员", cell);
        Assert.Contains("□中共党员", cell);
    }

    [Fact]
    public async Task Xlsx_form_is_filled_beside_its_labels()
    {
        using var f = await new ArchiveFixture(StandInServer.BaseUrl(server)).OrganisedAsync();
        var form = Path.Combine(f.Data, "登记表.xlsx");
        using (var wb = new XLWorkbook())
        {
            var ws = wb.AddWorksheet("表1");
            // Row 1 is a title with a theme fill above the labels; only B2 and B3 are checked for
            // values.
            ws.Cell(1, 1).Value = "学生登记表"; ws.Cell(2, 1).Value = "学号"; ws.Cell(3, 1).Value = "学校";
            ws.Cell(1, 1).Style.Fill.BackgroundColor = XLColor.FromTheme(XLThemeColor.Accent1);
            wb.SaveAs(form);
        }
        var plan = await f.Service.BuildFillPlanAsync(form, CancellationToken.None);
        var result = await f.Service.GenerateAsync(plan, CancellationToken.None);

        // Passing result.Error as the message shows why generation failed.
        Assert.True(result.Success, result.Error);
        using var filled = new XLWorkbook(result.OutputPath!);
        // Each value goes into the cell right of its label: A2 学号 gives B2, A3 学校 gives B3.
        Assert.Equal("20190123", filled.Worksheet(1).Cell("B2").GetString());
        Assert.Equal("华东理工大学附属中学", filled.Worksheet(1).Cell("B3").GetString());
    }
}
