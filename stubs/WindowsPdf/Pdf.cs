// Stand-in for the Windows Runtime PDF API (Windows.Data.Pdf) on machines without it: only what
// PdfPageRenderer calls. Page counts, sizes and rendering are handed to PDFtoImage (PDFium via SkiaSharp).
using PDFtoImage;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Windows.Data.Pdf;

public sealed class PdfDocument
{
    private readonly byte[] _pdf;

    private PdfDocument(byte[] pdf)
    {
        _pdf = pdf;
        PageCount = (uint)Conversion.GetPageCount(_pdf);
    }

    public uint PageCount { get; }

    public static async Task<PdfDocument> LoadFromFileAsync(StorageFile file)
        => new PdfDocument(await File.ReadAllBytesAsync(file.Path));

    /// <summary>Pages are numbered from zero.</summary>
    public PdfPage GetPage(uint pageIndex) => new PdfPage(_pdf, (int)pageIndex);
}

public sealed class PdfPage : IDisposable
{
    private readonly byte[] _pdf;
    private readonly int _index;

    internal PdfPage(byte[] pdf, int index)
    {
        _pdf = pdf;
        _index = index;
        // PDFium gives the size in points (1/72 inch); Size is in device-independent pixels
        // (1/96 inch), so a page rendered at Size comes out at 96 dpi.
        var points = Conversion.GetPageSize(_pdf, _index);
        Size = (points.Width * 96.0 / 72.0, points.Height * 96.0 / 72.0);
    }

    public (double Width, double Height) Size { get; }

    /// <summary>Renders the page as PNG into the stream and leaves the stream at its end, as a
    /// written stream is. A destination size of 0 means "as Size gives it".</summary>
    public Task RenderToStreamAsync(InMemoryRandomAccessStream stream, PdfPageRenderOptions options)
    {
        var width = options.DestinationWidth > 0 ? options.DestinationWidth : (uint)Math.Round(Size.Width);
        var height = options.DestinationHeight > 0 ? options.DestinationHeight : (uint)Math.Round(Size.Height);
        Conversion.SavePng(stream.Stream, _pdf, _index, options: new RenderOptions(
            Width: (int)width, Height: (int)height, WithAnnotations: true, WithFormFill: true));
        return Task.CompletedTask;
    }

    public void Dispose() { }
}

public sealed class PdfPageRenderOptions
{
    public uint DestinationWidth { get; set; }
    public uint DestinationHeight { get; set; }
}
