/*
 * Renders PDF pages to image bytes with Windows.Data.Pdf. The source is read through a shared
 * snapshot into a uniquely named temp file, which is loaded as a StorageFile and deleted in
 * finally whatever the outcome. Any failure while loading or iterating is rethrown as
 * InvalidOperationException carrying the original as inner exception. A failure rendering a single
 * page only leaves that page out of the results.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Storage;

namespace Lanvetec.Infrastructure.Parsing;

public static class PdfPageRenderer
{
    /// <summary>
    /// Passing null page numbers makes RenderPagesAsync take pages 1..maxPages.
    /// </summary>
    public static async Task<List<(int pageNumber, byte[] pngBytes)>> RenderFirstPagesAsync(string pdfPath, int maxPages)
        => await RenderPagesAsync(pdfPath, null, maxPages);

    public static async Task<List<(int pageNumber, byte[] pngBytes)>> RenderPagesAsync(string pdfPath, IReadOnlyCollection<int>? pageNumbers, int maxPages)
    {
        var results = new List<(int pageNumber, byte[] pngBytes)>();
        string? snapshotPath = null;
        try
        {
            var snapshotDir = Path.Combine(Path.GetTempPath(), "lanvetec-snapshots");
            Directory.CreateDirectory(snapshotDir);
            snapshotPath = Path.Combine(snapshotDir, Guid.NewGuid().ToString("N") + ".pdf");
            File.WriteAllBytes(snapshotPath, Lanvetec.Infrastructure.Forms.FileSnapshot.ReadShared(pdfPath));

            var storageFile = await StorageFile.GetFileFromPathAsync(snapshotPath);
            var pdfDoc = await Windows.Data.Pdf.PdfDocument.LoadFromFileAsync(storageFile);
            var totalPages = (int)pdfDoc.PageCount;

            // With no list, pages 1..min(total, max(maxPages, 1)) are used, so maxPages 0 still
            // gives page 1. With the list {12, 5, 2} and 10 pages, 12 is dropped and 2 then 5 are
            // rendered.
            IEnumerable<int> pageNumbersToRender = pageNumbers == null || pageNumbers.Count == 0
                ? Enumerable.Range(1, Math.Min(totalPages, Math.Max(maxPages, 1)))
                : pageNumbers.Where(p => p >= 1 && p <= totalPages).OrderBy(p => p).Take(Math.Max(maxPages, 1));

            foreach (var pageNumber in pageNumbersToRender)
            {
                // GetPage is zero-based, while page numbers here start at 1.
                using var page = pdfDoc.GetPage((uint)(pageNumber - 1));
                var bytes = await RenderPageAsync(page);
                if (bytes is not null)
                    results.Add((pageNumber, bytes));
            }
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("PDF 页面渲染失败：" + ex.Message, ex);
        }
        finally
        {
            if (snapshotPath != null)
            {
                // A failed delete is ignored, so cleanup never replaces the result or the original
                // exception.
                try { File.Delete(snapshotPath); } catch { }
            }
        }

        return results;
    }

    private static async Task<byte[]?> RenderPageAsync(Windows.Data.Pdf.PdfPage page)
    {
        try
        {
            using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
            var options = new Windows.Data.Pdf.PdfPageRenderOptions
            {
                DestinationWidth = (uint)(page.Size.Width * 2),
                DestinationHeight = (uint)(page.Size.Height * 2)
            };
            await page.RenderToStreamAsync(stream, options);
            // The stream is rewound to 0 after rendering so that the read below gets all
            // stream.Size bytes from the start.
            stream.Seek(0);
            var result = new byte[stream.Size];
            await stream.ReadAsync(result.AsBuffer(), (uint)result.Length, Windows.Storage.Streams.InputStreamOptions.None);
            return result;
        }
        catch
        {
            return null;
        }
    }
}
