// Stand-in for the Windows Runtime Windows.Storage.Streams types on machines without it: only what
// PdfPageRenderer calls. A memory stream that PdfPage (rendering through PDFtoImage) writes PNG into.
namespace Windows.Storage.Streams;

public enum InputStreamOptions
{
    None,
}

public sealed class InMemoryRandomAccessStream : IDisposable
{
    internal MemoryStream Stream { get; } = new();

    public ulong Size => (ulong)Stream.Length;

    public void Seek(ulong position) => Stream.Position = (long)position;

    /// <summary>Reads up to <paramref name="count"/> bytes from the current position into the buffer
    /// (and so into the array behind it); returns how many were read.</summary>
    public async Task<uint> ReadAsync(Memory<byte> buffer, uint count, InputStreamOptions options)
    {
        var wanted = (int)Math.Min(count, (uint)buffer.Length);
        return (uint)await Stream.ReadAtLeastAsync(buffer[..wanted], wanted, throwOnEndOfStream: false);
    }

    public void Dispose() => Stream.Dispose();
}
