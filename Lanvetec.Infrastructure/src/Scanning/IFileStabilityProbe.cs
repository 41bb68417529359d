using System.Threading;
using System.Threading.Tasks;

namespace Lanvetec.Infrastructure.Scanning;

/// <summary>
/// Determines whether a file appears fully written / no longer being copied.
/// </summary>
public interface IFileStabilityProbe
{
    /// <summary>Returns true if the file appears stable.</summary>
    Task<bool> IsStableAsync(string path, CancellationToken ct);
}
