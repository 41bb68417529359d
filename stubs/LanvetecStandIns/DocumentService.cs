// DocumentService: a stand-in for the maker's document service, the task API that Forms/DocumentMindNormalizer.cs
// calls to turn a PDF or image form into an editable docx. Part of LanvetecStandIns (127.0.0.1 only); not the maker's
// server, and it ships with nothing. Routes:
//  - POST /v1/document/normalize (multipart: file, source_type "pdf" | "image"; X-Execution-Ticket when billed)
//    → {data:{taskId}}. The work is done here, before answering: for a PDF, the words on each page are read with
//    PdfPig and joined into lines (top to bottom, left to right), and the lines are written into a docx
//    (DocumentFormat.OpenXml), quality "ok": as paragraphs, except the run of lines whose words stand in columns
//    (a label, a gap, a blank ...), which becomes a table, a row per line and a cell per column, because the program
//    reads a converted form's fields from table cells (Forms/ScannedFormAdapter.cs). It does no OCR: a page without a
//    text layer (a scan or photo), and any image file, ends the task "failed" with DOC_NORMALIZE_LOW_QUALITY and a
//    quality the normalizer refuses, so the form stops with the program's own message.
//  - GET /v1/document/normalize/{taskId} → {data:{status, stage, elapsed_s, page_count, quality, error}};
//  - GET /v1/document/normalize/{taskId}/result → the docx bytes (409 while the task has none);
//  - DELETE /v1/document/normalize/{taskId} → forgets the task.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using UglyToad.PdfPig;

namespace Lanvetec.StandIns;

internal static class DocumentService
{
    private sealed record DocTask(string Status, string Stage, double ElapsedS, int PageCount, object Quality, object? Error, byte[]? Docx);

    public static void Map(WebApplication app, StudioState studio)
    {
        var tasks = new ConcurrentDictionary<string, DocTask>();
        const string root = "/v1/document/normalize";

        app.MapPost(root, async (HttpContext ctx) =>
        {
            // As the AI routes: a ticket that is sent must be one a reservation here issued and that is still open.
            var ticket = ctx.Request.Headers["X-Execution-Ticket"].ToString();
            if (ticket.Length > 0 && !studio.TicketOpen(ticket))
                return Error(403, "TICKET_REJECTED", "执行票无效或已结算。");
            if (!ctx.Request.HasFormContentType) return Error(400, "BAD_REQUEST", "需要 multipart 表单。");
            var form = await ctx.Request.ReadFormAsync(ctx.RequestAborted);
            var file = form.Files["file"];
            var sourceType = form["source_type"].ToString();
            if (file is null || file.Length == 0 || sourceType is not ("pdf" or "image"))
                return Error(400, "BAD_REQUEST", "需要 file 与 source_type（pdf 或 image）。");
            using var ms = new MemoryStream();
            await file.CopyToAsync(ms, ctx.RequestAborted);

            var id = "dn_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
            tasks[id] = Normalize(ms.ToArray(), sourceType);
            return Results.Json(new { ok = true, data = new { taskId = id } });
        });

        app.MapGet(root + "/{taskId}", (string taskId) => tasks.TryGetValue(taskId, out var t)
            ? Results.Json(new { ok = true, data = new { status = t.Status, stage = t.Stage, elapsed_s = t.ElapsedS, page_count = t.PageCount, quality = t.Quality, error = t.Error } })
            : NoTask());
        app.MapGet(root + "/{taskId}/result", (string taskId) => !tasks.TryGetValue(taskId, out var t) ? NoTask()
            : t.Docx is null ? Error(409, "DOC_NORMALIZE_DOWNLOAD_FAILED", "该任务没有可下载的文档。")
            : Results.Bytes(t.Docx, "application/vnd.openxmlformats-officedocument.wordprocessingml.document"));
        app.MapDelete(root + "/{taskId}", (string taskId) => tasks.TryRemove(taskId, out _) ? Results.Json(new { ok = true }) : NoTask());
    }

    private static IResult NoTask() => Error(404, "DOC_NORMALIZE_TASK_NOT_FOUND", "任务不存在。");

    private static IResult Error(int status, string code, string message)
        => Results.Json(new { ok = false, error = new { code, message } }, statusCode: status);

    /// <summary>Reads the text lines of each PDF page and writes them into a docx; fails on any page without text.</summary>
    private static DocTask Normalize(byte[] bytes, string sourceType)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        if (sourceType == "image")
            return NeedsOcr(sw, 1, [1], imagePages: 1);

        var pages = new List<List<List<Cell>>>();
        int imagePages = 0;
        var textless = new List<int>();
        try
        {
            using var pdf = PdfDocument.Open(bytes);
            foreach (var page in pdf.GetPages())
            {
                var lines = Lines(page);
                pages.Add(lines);
                if (lines.Count == 0) textless.Add(page.Number);
                if (page.GetImages().Any()) imagePages++;
            }
        }
        catch (Exception ex)
        {
            return new DocTask("failed", "converting", sw.Elapsed.TotalSeconds, 0, new { quality = "low" },
                new { code = "DOC_NORMALIZE_PROVIDER_FAILED", message = "PDF 无法读取。", technical = ex.GetType().Name }, null);
        }
        if (pages.Count == 0 || textless.Count > 0)
            return NeedsOcr(sw, pages.Count, textless, imagePages);

        using var ms = new MemoryStream();
        int paragraphs = 0, tables = 0, cells = 0;
        using (var doc = WordprocessingDocument.Create(ms, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
        {
            var body = new Body();
            foreach (var (lines, i) in pages.Select((l, i) => (l, i)))
            {
                // The lines from the first to the last that fall into columns are the page's form: one table, a row
                // per line, a cell per column; the lines around it are paragraphs.
                int first = lines.FindIndex(l => l.Count > 1), last = lines.FindLastIndex(l => l.Count > 1);
                Table? table = null;
                foreach (var (line, j) in lines.Select((l, j) => (l, j)))
                {
                    if (first >= 0 && j >= first && j <= last)
                    {
                        if (table is null)
                        {
                            body.Append(table = new Table(new TableProperties(new TableBorders(
                                new TopBorder { Val = BorderValues.Single, Size = 4 }, new LeftBorder { Val = BorderValues.Single, Size = 4 },
                                new BottomBorder { Val = BorderValues.Single, Size = 4 }, new RightBorder { Val = BorderValues.Single, Size = 4 },
                                new InsideHorizontalBorder { Val = BorderValues.Single, Size = 4 }, new InsideVerticalBorder { Val = BorderValues.Single, Size = 4 }))));
                            tables++;
                        }
                        // A cell reaches to where the next one starts (the last, to its own end), in twips.
                        table.Append(new TableRow(line.Select((c, k) => new TableCell(
                            new TableCellProperties(new TableCellWidth { Type = TableWidthUnitValues.Dxa, Width = ((int)(((k + 1 < line.Count ? line[k + 1].X0 : c.X1) - c.X0) * 20)).ToString() }),
                            new Paragraph(new Run(new Text(c.Text) { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve }))))));
                        cells += line.Count;
                        continue;
                    }
                    // Each PDF page after the first starts a new page in the docx too.
                    var p = new Paragraph(new Run(new Text(string.Join(" ", line.Select(c => c.Text))) { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve }));
                    if (i > 0 && j == 0) p.PrependChild(new ParagraphProperties(new PageBreakBefore()));
                    body.Append(p);
                    paragraphs++;
                }
            }
            doc.AddMainDocumentPart().Document = new Document(body);
        }
        var quality = new
        {
            quality = "ok", paragraph_count = paragraphs, table_count = tables, cell_count = cells, editable_text_count = paragraphs + cells,
            large_image_count = imagePages, full_page_image_detected = false, full_page_image_only = false,
            notes = new[] { $"{pages.Count} 页文本层：{paragraphs} 段，{tables} 表 {cells} 格" },
        };
        return new DocTask("succeeded", "done", sw.Elapsed.TotalSeconds, pages.Count, quality, null, ms.ToArray());
    }

    /// <summary>No text layer: the text would have to be recognised from pixels, which this stand-in does not do.</summary>
    private static DocTask NeedsOcr(System.Diagnostics.Stopwatch sw, int pageCount, List<int> textless, int imagePages)
    {
        var note = $"第 {string.Join("、", textless)} 页没有文本层，需要 OCR（此替身不做 OCR）";
        var quality = new
        {
            quality = "low", editable_text_count = 0, large_image_count = imagePages,
            full_page_image_detected = imagePages > 0, full_page_image_only = imagePages > 0 && textless.Count == pageCount,
            notes = new[] { note },
        };
        return new DocTask("failed", "converting", sw.Elapsed.TotalSeconds, pageCount, quality,
            new { code = "DOC_NORMALIZE_LOW_QUALITY", message = "没有可提取的文字。", technical = note }, null);
    }

    private sealed record Cell(double X0, double X1, string Text);

    /// <summary>The page's words grouped by baseline into lines, top to bottom; within a line, the words left to
    /// right, with a new cell (column) wherever the gap to the next word is wider than the text is high.</summary>
    private static List<List<Cell>> Lines(UglyToad.PdfPig.Content.Page page)
    {
        var lines = new List<(double Y, List<UglyToad.PdfPig.Content.Word> Words)>();
        foreach (var w in page.GetWords())
        {
            if (string.IsNullOrWhiteSpace(w.Text)) continue;
            var b = w.BoundingBox;
            var line = lines.FirstOrDefault(l => Math.Abs(l.Y - b.Bottom) <= Math.Max(b.Height, 1) * 0.5);
            if (line.Words is null) lines.Add(line = (b.Bottom, new()));
            line.Words.Add(w);
        }
        return lines.OrderByDescending(l => l.Y).Select(l =>
        {
            var cells = new List<Cell>();
            foreach (var b in l.Words.Select(w => (w.BoundingBox, w.Text)).OrderBy(w => w.BoundingBox.Left))
            {
                if (cells.Count > 0 && b.BoundingBox.Left - cells[^1].X1 <= Math.Max(b.BoundingBox.Height, 1))
                    cells[^1] = cells[^1] with { X1 = b.BoundingBox.Right, Text = cells[^1].Text + " " + b.Text };
                else
                    cells.Add(new Cell(b.BoundingBox.Left, b.BoundingBox.Right, b.Text));
            }
            return cells;
        }).ToList();
    }
}
