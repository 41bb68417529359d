// Stand-in for the Windows Runtime Windows.Storage.StorageFile on machines without it: only what
// PdfPageRenderer calls. It just remembers the path; PdfDocument hands the rendering to PDFtoImage.
namespace Windows.Storage;

public sealed class StorageFile
{
    private StorageFile(string path) => Path = path;

    public string Path { get; }

    public static Task<StorageFile> GetFileFromPathAsync(string path)
    {
        if (!File.Exists(path))
            throw new FileNotFoundException("File not found.", path);
        return Task.FromResult(new StorageFile(path));
    }
}
