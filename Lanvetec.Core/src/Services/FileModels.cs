/*
 * Contracts for the file pipeline: scanning a root, parsing documents, extracting form fields and
 * filling forms, each keyed by file extension so an implementation can be picked before its work
 * method is called.
 */
namespace Lanvetec.Core.Services;

public interface IFileScanner
{
    Task<Models.ScanResult> ScanAsync(string rootPath, IProgress<Models.ScanProgress>? progress, CancellationToken ct);
}

public interface IDocumentParser
{
    bool CanParse(string extension);
    Models.ParsedDocument Parse(string path);
}

public interface IFieldExtractor
{
    bool CanExtract(string extension);
    List<Models.FormField> ExtractFields(string path);
}

public interface IFormFiller
{
    bool CanFill(string extension);
    string Fill(string sourcePath, string outputPath, IReadOnlyList<Models.FillItem> items);
}
