/*
 * Contract for a named converter that writes legacy Office sources to a destination path as docx
 * or xlsx, asynchronously and cancellably.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Lanvetec.Infrastructure.Forms;

public interface ILegacyOfficeConverter
{
    string Name { get; }
    bool IsAvailable { get; }
    Task<LegacyConvertResult> ConvertToDocxAsync(string sourcePath, string destPath, CancellationToken ct);
    Task<LegacyConvertResult> ConvertToXlsxAsync(string sourcePath, string destPath, CancellationToken ct);
}
