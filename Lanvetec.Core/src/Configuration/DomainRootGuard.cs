/*
 * Checks that the personal and work archive roots neither coincide nor nest. Paths are compared
 * after expanding them to full form, following directory links and lower-casing. Validate is the
 * entry point and turns failures into user-facing messages. PathsOverlap and IsSameOrInside expect
 * paths that have already passed through NormalizePath.
 */
namespace Lanvetec.Core.Configuration;

/// <summary>
/// 个人档案根目录 / 职场档案根目录不得相同或互相包含（用于 Storage 与修改路径弹窗）。
/// </summary>
public static class DomainRootGuard
{
    public const string OverlapMessage = "个人档案目录与职场档案目录不能相同或互相包含，请选择另一个文件夹。";

    public static (bool Ok, string? Detail) Validate(string? personalRoot, string? workRoot)
    {
        // No work root means there is nothing to compare, so it passes. A work root without a
        // personal root does not.
        if (string.IsNullOrWhiteSpace(workRoot)) return (true, null);
        if (string.IsNullOrWhiteSpace(personalRoot))
            return (false, "请先设置个人档案目录。");
        try
        {
            var p = NormalizePath(personalRoot);
            var w = NormalizePath(workRoot);
            if (PathsOverlap(p, w))
                return (false, OverlapMessage);
            return (true, null);
        }
        catch
        {
            return (false, "目录路径无法识别，请重新选择。");
        }
    }

    public static string NormalizePath(string path)
    {
        var full = Path.GetFullPath(path.Trim());
        var target = TryResolveFinalTarget(full) ?? full;
        // Trailing separators are dropped so "D:\Docs\" and "D:\Docs" compare equal. If trimming
        // empties the string, the untrimmed path is kept.
        target = target.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (target.Length == 0) target = full;
        // Lower-casing makes the later ordinal comparisons case-insensitive.
        return target.ToLowerInvariant();
    }

    public static bool PathsOverlap(string normalizedA, string normalizedB)
        => IsSameOrInside(normalizedA, normalizedB) || IsSameOrInside(normalizedB, normalizedA);

    public static bool IsSameOrInside(string candidate, string parent)
    {
        if (string.Equals(candidate, parent, StringComparison.Ordinal))
            return true;
        // Appending a separator keeps siblings apart: "d:\docs2" does not start with "d:\docs\",
        // so it is not inside "d:\docs".
        var prefix = parent + Path.DirectorySeparatorChar;
        return candidate.StartsWith(prefix, StringComparison.Ordinal);
    }

    private static string? TryResolveFinalTarget(string full)
    {
        try
        {
            var root = Path.GetPathRoot(full) ?? "";
            var rest = full.Length > root.Length ? full[root.Length..] : "";
            var cur = root.Length > 0 ? root : full;
            // Walks the path one segment at a time. Whenever an existing directory is a link, the
            // prefix built so far is replaced by the link's final target, so later segments are
            // joined onto the resolved location. Segments that do not exist are appended
            // unchanged.
            foreach (var segment in rest.Split(
                         [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
                         StringSplitOptions.RemoveEmptyEntries))
            {
                cur = Path.Combine(cur, segment);
                if (!Directory.Exists(cur)) continue;
                var info = new DirectoryInfo(cur);
                if (info.LinkTarget is not null)
                    cur = info.ResolveLinkTarget(returnFinalTarget: true)?.FullName ?? cur;
            }
            return cur;
        }
        catch
        {
            // On any error the caller falls back to the unresolved full path.
            return null;
        }
    }
}
