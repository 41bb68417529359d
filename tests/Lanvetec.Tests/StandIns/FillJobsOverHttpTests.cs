/*
 * Walks through the Fill page's jobs end to end on an organised fixture, with a StandInServer
 * started inside each test. The jobs are planning a Word form from the archive records, applying
 * typed and spoken supplements, generating the filled output, turning user-entered values into
 * save suggestions and storing them, and managing profile photos down to a cropped copy for a
 * photo slot. TextFormPlanAsync writes a plain-text form and returns its plan, failing the test if
 * planning reports an error.
 */
using System.Drawing;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Lanvetec.Core.Models;
using Lanvetec.StandIns;
using Lanvetec.Tests.Infrastructure;
using Xunit;

namespace Lanvetec.Tests.StandIns;

/// <summary>The Fill page's jobs (FillViewModel's calls) on an organised archive, the AI through HttpAIProvider at the stand-in.</summary>
public sealed class FillJobsOverHttpTests
{
    /// <summary>
    /// A cell with one paragraph and one run of the given text; empty text marks a slot to be
    /// filled.
    /// </summary>
    private static TableCell Cell(string text) => new(new Paragraph(new Run(new Text(text))));

    private static async Task<FillPlan> TextFormPlanAsync(ArchiveFixture f, string lines)
    {
        // The form goes into the data directory, outside the scanned root, so it never becomes
        // part of the archive.
        var form = Path.Combine(f.Data, "登记表.txt");
        File.WriteAllText(form, lines);
        var plan = await f.Service.BuildFillPlanAsync(form, CancellationToken.None);
        Assert.Null(plan.Error);
        return plan;
    }

    [Fact]
    public async Task Docx_form_is_planned_from_the_archive_supplemented_and_generated()
    {
        await using var server = StandInServer.Start(0, "demo", "demo-pass");
        using var f = await new ArchiveFixture(StandInServer.BaseUrl(server)).OrganisedAsync();
        var edu = Assert.Single(await f.Service.GetRecordsAsync(type: RecordType.Education));
        // 班级 is set by hand on the education record before planning, so the plan can read a value
        // that no document supplied.
        await f.Service.UpdateRecordAttributeAsync(edu.RecordId, "班级", "高三（5）班");
        var form = Path.Combine(f.Data, "报名表.docx");
        using (var doc = WordprocessingDocument.Create(form, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
            doc.AddMainDocumentPart().Document = new Document(new Body(new Table(
                new TableRow(Cell("学号"), Cell(""), Cell("专业"), Cell("")),
                new TableRow(Cell("学校"), Cell(""), Cell("班级"), Cell("")),
                new TableRow(Cell("个人简介"), Cell("")))));

        var plan = await f.Service.BuildFillPlanAsync(form, CancellationToken.None);
        // This warning would mean the planner got no fillable fields back from the AI.
        Assert.DoesNotContain(plan.Warnings, w => w.Contains("AI 没有返回可填写字段"));
        Assert.Equal("20190123", Assert.Single(plan.Items, i => i.Label == "学号").Value);
        Assert.Equal("华东理工大学附属中学", Assert.Single(plan.Items, i => i.Label == "学校").Value);
        // 班级 is read from the record as 学号 is, under the key the record keeps it under.
        var gradeClass = Assert.Single(plan.Items, i => i.Label == "班级");
        Assert.Equal(("高三（5）班", FieldStatus.Ok), (gradeClass.Value, gradeClass.Status));
        // 专业 comes from the archive but waits for confirmation; a typed supplement replaces it.
        var major = Assert.Single(plan.Items, i => i.Label == "专业");
        Assert.Equal(FieldStatusLabels.UiState.NeedsVerify, FieldStatusLabels.ToUiState(major.Status));
        // The supplement names a new major, so 专业 appears in ChangedLabels and the generated form
        // carries 应用化学 in place of the archive value.
        var supplement = await f.Service.ApplySupplementAsync(plan, "我的专业是应用化学", CancellationToken.None);
        Assert.Contains("专业", supplement.ChangedLabels);
        // 个人简介 is only checked for being draftable; no draft is made, and the third row is not
        // compared below.
        Assert.True(Assert.Single(plan.Items, i => i.Label == "个人简介").IsDraftable);

        var result = await f.Service.GenerateAsync(plan, CancellationToken.None);
        Assert.True(result.Success, result.Error);
        using var filled = WordprocessingDocument.Open(result.OutputPath!, false);
        // Each row becomes a list of its cell texts, so a whole row can be compared at once.
        var rows = filled.MainDocumentPart!.Document.Body!.Descendants<TableRow>()
            .Select(r => r.Elements<TableCell>().Select(c => c.InnerText).ToList()).ToList();
        // Row 0 reads label, value, label, value: the id from the archive and the supplemented
        // major.
        Assert.Equal(new[] { "学号", "20190123", "专业", "应用化学" }, rows[0]);
        Assert.Equal(new[] { "学校", "华东理工大学附属中学", "班级", "高三（5）班" }, rows[1]);
        // Generation writes a separate output file and leaves the template in place.
        Assert.True(File.Exists(form));
    }

    [Fact]
    public async Task Text_form_takes_a_spoken_supplement_and_is_generated()
    {
        await using var server = StandInServer.Start(0, "demo", "demo-pass");
        using var f = await new ArchiveFixture(StandInServer.BaseUrl(server)).OrganisedAsync();
        // Three blank labelled lines: 学号 is filled from the archive, while 邮箱 and 是否接受调剂 get
        // values only from the supplements below.
        var plan = await TextFormPlanAsync(f, "学生信息登记\n学号：\n邮箱：\n是否接受调剂：\n");

        // The audio is 3200 zero bytes, yet the transcript must come back non-empty and carry an
        // email, since 邮箱 changes next.
        var spoken = await f.Service.SpeechToTextAsync(new byte[3200], CancellationToken.None);
        Assert.False(string.IsNullOrWhiteSpace(spoken));
        var supplement = await f.Service.ApplySupplementAsync(plan, spoken!, CancellationToken.None);
        Assert.Contains("邮箱", supplement.ChangedLabels);
        // A yes/no question answered in a sentence is stored as 否 in UserValue rather than as the
        // sentence itself.
        await f.Service.ApplySupplementAsync(plan, "我不接受调剂", CancellationToken.None);
        Assert.Equal("否", Assert.Single(plan.Items, i => i.Label == "是否接受调剂").UserValue);

        var result = await f.Service.GenerateAsync(plan, CancellationToken.None);
        Assert.True(result.Success, result.Error);
        using var filled = WordprocessingDocument.Open(result.OutputPath!, false);
        var text = filled.MainDocumentPart!.Document.Body!.InnerText;
        Assert.Contains("20190123", text);
        Assert.Contains("mock@example.com", text);
    }

    [Fact]
    public async Task Chosen_long_lived_and_current_values_are_saved_to_the_archive()
    {
        await using var server = StandInServer.Start(0, "demo", "demo-pass");
        using var f = await new ArchiveFixture(StandInServer.BaseUrl(server)).OrganisedAsync();
        // The fixture's documents hold neither a phone number nor a grade.
        var plan = await TextFormPlanAsync(f, "联系电话：\n年级：\n");
        // Typed on the Fill page (FillItemVM sets the user value and confirms it).
        foreach (var (label, value) in new[] { ("联系电话", "13800138000"), ("年级", "高三") })
        {
            var item = Assert.Single(plan.Items, i => i.Label == label);
            item.UserValue = value; item.UserConfirmed = true;
        }

        // At least one suggestion must be long-lived; the checks after saving show the phone
        // stored among the identity keys and the grade among the current states.
        var suggestions = await f.Service.BuildSaveSuggestionsAsync(plan);
        Assert.Contains(suggestions, s => s.Kind == SaveValueKind.LongLived);
        // Every suggestion is submitted; one that is not selected by default is sent with
        // TaskOnlyUse rather than left out.
        var saved = await f.Service.SaveSelectedValuesAsync(plan, suggestions.Select(s => new SaveSelection
        {
            Label = s.Label, Value = s.Value, Kind = s.Kind, ArchiveKey = s.ArchiveKey, TaskOnlyUse = !s.DefaultSelected,
        }).ToList());

        Assert.Equal(2, saved);
        Assert.Equal("13800138000", f.Db.GetIdentityKey("phone")?.Value);
        Assert.Contains(f.Db.GetCurrentStates(), cs => cs.Key == "grade" && cs.Value == "高三");
    }

    [Fact]
    public async Task Photos_are_added_to_the_library_one_made_primary_and_cropped_to_a_slot()
    {
        await using var server = StandInServer.Start(0, "demo", "demo-pass");
        using var f = await new ArchiveFixture(StandInServer.BaseUrl(server)).OrganisedAsync();
        // Two blank JPEGs, one portrait at 400×600 and one landscape at 800×600, are written
        // outside the scanned root.
        var paths = new[] { (Name: "证件照.jpg", W: 400, H: 600), (Name: "个人照片.jpg", W: 800, H: 600) }.Select(p =>
        {
            var path = Path.Combine(f.Data, p.Name);
            using (var bmp = new Bitmap(p.W, p.H)) bmp.Save(path, System.Drawing.Imaging.ImageFormat.Jpeg);
            return path;
        }).ToList();

        foreach (var path in paths)
        {
            // Each photo must pass the eligibility check before it is added; the message explains
            // any refusal.
            var (canAdd, message) = await f.Service.CheckPhotoLibraryEligibilityAsync(path, CancellationToken.None);
            Assert.True(canAdd, message);
            await f.Service.AddProfilePhotoAsync(path, "填表时从电脑添加");
        }
        var assets = await f.Service.GetProfileAssetsAsync();
        Assert.Equal(2, assets.Count);
        // The landscape photo is made primary, and afterwards exactly one asset is primary.
        await f.Service.SetPrimaryProfilePhotoAsync(assets.Single(a => a.Path == paths[1]).Id);
        Assert.Equal(paths[1], Assert.Single(await f.Service.GetProfileAssetsAsync(), a => a.IsPrimary).Path);

        // A one-inch photo slot: 25 mm wide, 35 mm high.
        var crop = await f.Service.CropPhotoForSlotAsync(paths[1], 25.0 / 35.0);
        Assert.True(crop.Success, crop.Error);
        using var cropped = new Bitmap(crop.OutputPath);
        // Only the ratio is checked, 25/35 ≈ 0.714 within 0.01; the pixel size is not.
        Assert.Equal(25.0 / 35.0, (double)cropped.Width / cropped.Height, 0.01);
        File.Delete(crop.OutputPath);
    }
}
