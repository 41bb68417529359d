/*
 * Reads a file into memory while sharing read, write and delete access, so a copy can be taken
 * even when another program has the file open. The copy can be saved as a randomly named file in a
 * temp subfolder. Open failures surface as FileLockedException, and callers pair
 * CreateSnapshotFile with DeleteSnapshot.
 */
using System.IO;

namespace Lanvetec.Infrastructure.Forms;

/// <summary>源文件读取快照：以 <c>FileShare.Read/Write/Delete</c> 共享读取并落临时副本，
/// 原文件即使被 Excel 打开也能被读取。</summary>
public static class FileSnapshot
{
    /// <summary>以共享读取将源文件读入内存（只读，多程序可同时打开）。</summary>
    public static byte[] ReadShared(string path)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            using var ms = new MemoryStream();
            fs.CopyTo(ms);
            return ms.ToArray();
        }
        catch (IOException ex)
        {
            throw new FileLockedException(path, ex);
        }
        catch (UnauthorizedAccessException ex)
        {
            throw new FileLockedException(path, ex);
        }
    }

    /// <summary>把只读快照落到临时目录，返回临时路径（结束后请 <see cref="DeleteSnapshot"/>）。</summary>
    public static string CreateSnapshotFile(string sourcePath, string extension)
    {
        var temp = Path.Combine(Path.GetTempPath(), "lanvetec-snapshots");
        Directory.CreateDirectory(temp);
        // The GUID name keeps snapshots from clashing; extension is appended as given, so it must
        // include its dot.
        var snapshot = Path.Combine(temp, Guid.NewGuid().ToString("N") + extension);
        var bytes = ReadShared(sourcePath);
        File.WriteAllBytes(snapshot, bytes);
        return snapshot;
    }

    /// <summary>删除快照容错（仅清理快照临时目录下的文件）。</summary>
    public static void DeleteSnapshot(string path)
    {
        if (string.IsNullOrEmpty(path)) return;
        try
        {
            // Only paths containing the snapshot folder name are deleted, and any error is
            // ignored.
            if (File.Exists(path) && path.Contains("lanvetec-snapshots", StringComparison.OrdinalIgnoreCase))
                File.Delete(path);
        }
        catch { }
    }
}
