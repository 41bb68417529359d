/*
 * Decides from the file name alone, without touching the disk, whether a file is an editor lock or
 * temp file, a hidden file or system clutter; a blank name also counts as ignorable.
 */
namespace Lanvetec.Infrastructure.Forms;

/// <summary>
/// Word/WPS/Excel 编辑时留下的锁文件与临时文件（~$xxx.docx、.~xxx、~WRL1234.tmp 等）及系统杂项文件，
/// 不是用户资料，扫描与选文件时一律跳过。
/// </summary>
public static class TransientFileFilter
{
    public static bool ShouldIgnore(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName)) return true;
        var name = fileName.Trim();
        if (name.StartsWith("~$") || name.StartsWith(".~") || name.StartsWith("~WRL", StringComparison.OrdinalIgnoreCase)) return true;
        if (name.StartsWith('.')) return true; // 隐藏文件（.DS_Store 等）
        var ext = Path.GetExtension(name).ToLowerInvariant();
        // The extension is lowered first, so "A.TMP" and "a.tmp" are both ignored.
        if (ext is ".tmp" or ".temp" or ".lck" or ".crdownload" or ".part") return true;
        return name.Equals("Thumbs.db", StringComparison.OrdinalIgnoreCase) || name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase);
    }
}
