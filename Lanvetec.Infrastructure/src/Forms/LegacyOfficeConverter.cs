/*
 * Converts legacy Office files to newer formats by trying each converter that reports itself
 * available, in the order CreateAvailable lists them. Each Try method builds a fresh list and
 * calls the converters in turn. It returns the first result that reports success and left a
 * non-empty file at OutputPath, or null when none did.
 */
namespace Lanvetec.Infrastructure.Forms;


public sealed class LegacyConvertResult {
    public bool Success { get; set; }
    public string? OutputPath { get; set; }
    public string? Error { get; set; }
}

public static class LegacyOfficeConverterFactory {
    public static IReadOnlyList<ILegacyOfficeConverter> CreateAvailable() {
        var list = new List<ILegacyOfficeConverter> {
            new WordComConverter(),
            new WpsComConverter()
        };
        return list.Where(c => SafeCheck(c)).ToList();
    }

    static bool SafeCheck(ILegacyOfficeConverter c) {
        // A converter whose IsAvailable throws is treated as unavailable instead of failing the
        // whole list.
        try { return c.IsAvailable; } catch { return false; }
    }

    public static async Task<LegacyConvertResult?> TryConvertToDocxAsync(string sourcePath, string destPath, CancellationToken ct) {
        var converters = CreateAvailable();
        foreach (var conv in converters) {
            var r = await conv.ConvertToDocxAsync(sourcePath, destPath, ct);
            // The success flag alone is not enough: the output file must also exist and be
            // non-empty. Otherwise the next converter is tried with the same paths.
            if (r.Success && File.Exists(r.OutputPath) && new FileInfo(r.OutputPath!).Length > 0) return r;
        }
        return null;
    }

    public static async Task<LegacyConvertResult?> TryConvertToXlsxAsync(string sourcePath, string destPath, CancellationToken ct) {
        var converters = CreateAvailable();
        foreach (var conv in converters) {
            var r = await conv.ConvertToXlsxAsync(sourcePath, destPath, ct);
            if (r.Success && File.Exists(r.OutputPath) && new FileInfo(r.OutputPath!).Length > 0) return r;
        }
        return null;
    }

    public static async Task<LegacyConvertResult?> TryConvertToXlsAsync(string sourcePath, string destPath, CancellationToken ct) {
        var converters = CreateAvailable();
        foreach (var conv in converters) {
            // Only converters that also implement the nested interface are tried. If none do, the
            // result is null.
            if (conv is ILegacyOfficeConverterForTests forTests) {
                var r = await forTests.ConvertToXlsAsync(sourcePath, destPath, ct);
                if (r.Success && File.Exists(r.OutputPath) && new FileInfo(r.OutputPath!).Length > 0) return r;
            }
        }
        return null;
    }

    public interface ILegacyOfficeConverterForTests {
        Task<LegacyConvertResult> ConvertToXlsAsync(string sourcePath, string destPath, CancellationToken ct);
    }
}
