/*
 * Builds an unused output path beside the source file from the stem plus a fixed suffix, then
 * tries (2), (3) and so on while a file of that name exists.
 */
namespace Lanvetec.Infrastructure.Forms;

/// <summary>输出命名：<原文件名>_已填写.<输出格式>，重名追加 (2)。不覆盖原件。</summary>
public static class OutputPathHelper
{
    public static string Build(string sourcePath) => Build(sourcePath, Path.GetExtension(sourcePath));

    public static string Build(string sourcePath, string outputExtension)
    {
        var dir = Path.GetDirectoryName(sourcePath) ?? ".";
        var stem = Path.GetFileNameWithoutExtension(sourcePath);
        var ext = string.IsNullOrEmpty(outputExtension) ? Path.GetExtension(sourcePath) : outputExtension;
        // Extensions given with or without the dot give the same name, so "xlsx" and ".xlsx" both
        // end in ".xlsx".
        if (!ext.StartsWith('.')) ext = "." + ext;

        var candidate = Path.Combine(dir, stem + "_已填写" + ext);
        int n = 2;
        while (File.Exists(candidate))
        {
            candidate = Path.Combine(dir, $"{stem}_已填写({n}){ext}");
            n++;
        }
        return candidate;
    }
}
