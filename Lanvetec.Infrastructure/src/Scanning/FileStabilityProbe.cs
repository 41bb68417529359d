/*
 * Treats a file as finished being written when its size and UTC write time are the same before and
 * after a pause (300 ms by default) and it can then be opened for shared reading. A missing file,
 * any change or a failed open gives false, while cancellation during the pause throws instead.
 */
using System.IO;

namespace Lanvetec.Infrastructure.Scanning;

/// <summary>
/// 判定文件是否已写完：能以共享读打开，且隔一小段时间后大小与修改时间都不再变化。
/// </summary>
public sealed class FileStabilityProbe : IFileStabilityProbe
{
    private readonly TimeSpan _interval;

    public FileStabilityProbe(TimeSpan? interval = null) => _interval = interval ?? TimeSpan.FromMilliseconds(300);

    public async Task<bool> IsStableAsync(string path, CancellationToken ct)
    {
        if (!File.Exists(path)) return false;
        var before = new FileInfo(path);
        var (size, time) = (before.Length, before.LastWriteTimeUtc);
        await Task.Delay(_interval, ct);
        var after = new FileInfo(path);
        if (!after.Exists || after.Length != size || after.LastWriteTimeUtc != time) return false;
        try
        {
            // The open is only a test and is closed at once; an exclusive lock held by another
            // process makes it fail, which returns false.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return true;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }
}
