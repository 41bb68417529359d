/*
 * Exception that keeps the path of a file that could not be read, names only the file in its
 * message, and carries the original error as inner exception.
 */
using System.IO;
using System.IO.Compression;

namespace Lanvetec.Infrastructure.Forms;

/// <summary>文件锁定异常 —— 源文件被 Excel / WPS 等程序占用而无法读取时抛出，
/// 让调用方提示「请先关闭该文件」而不是崩溃。</summary>
public sealed class FileLockedException : Exception
{
    public string LockedPath { get; }

    public FileLockedException(string filePath, Exception inner)
        : base("文件正在被 Excel、WPS 或其他程序使用：" + Path.GetFileName(filePath), inner)
    {
        LockedPath = filePath;
    }
}
