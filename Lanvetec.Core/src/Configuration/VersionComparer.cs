/*
 * Compares version strings such as v1.2.3 and 2.0.0-beta.1 and reports whether a candidate is
 * newer. Compare splits each string into a numeric core and an optional pre-release suffix. It
 * compares the cores part by part and consults the suffixes only when the cores are equal.
 */
namespace Lanvetec.Core.Configuration;

/// <summary>
/// 语义化版本大小比较（用于更新检查的「新版本 vs 当前版本」判断）。
/// 形如 1.2.3、v1.2.3、2.0.0-beta.1；核心号段按数值逐位比，
/// 预发布标识（-…）在同一核心号下低于正式版。
/// </summary>
public static class VersionComparer
{
    public static int Compare(string a, string b)
    {
        var (coreA, preA) = Split(a);
        var (coreB, preB) = Split(b);
        var core = CompareCore(coreA, coreB);
        if (core != 0) return core;
        return ComparePre(preA, preB);
    }

    public static bool IsNewer(string candidate, string current) => Compare(candidate, current) > 0;

    private static (string core, string pre) Split(string version)
    {
        var v = (version ?? "").Trim();
        // One leading v or V is dropped unless it is the whole string, and only the first dash
        // separates the core from the suffix.
        if (v.StartsWith("v", StringComparison.OrdinalIgnoreCase) && v.Length > 1) v = v[1..];
        var dash = v.IndexOf('-');
        return dash < 0 ? (v, "") : (v[..dash], v[(dash + 1)..]);
    }

    private static int CompareCore(string a, string b)
    {
        var pa = a.Split('.');
        var pb = b.Split('.');
        // Missing parts count as 0, so "1.2" equals "1.2.0".
        var n = Math.Max(pa.Length, pb.Length);
        for (var i = 0; i < n; i++)
        {
            var x = Part(pa, i);
            var y = Part(pb, i);
            if (x != y) return x.CompareTo(y);
        }
        return 0;
    }

    private static int Part(string[] parts, int index)
    {
        if (index >= parts.Length) return 0;
        // 取开头的数字段，"1beta" 退化为 1，"beta" 退化为 0
        return int.TryParse(LeadingDigits(parts[index]), out var n) ? n : 0;
    }

    private static int ComparePre(string a, string b)
    {
        if (a == b) return 0;
        // Any release outranks a pre-release of the same core, so "2.0.0" is newer than
        // "2.0.0-rc.1".
        if (a.Length == 0) return 1;   // 正式版 > 预发布
        if (b.Length == 0) return -1;
        var (ua, na) = SplitPre(a);
        var (ub, nb) = SplitPre(b);
        // Names compare ordinally and numbers numerically, so "beta.2" ranks below "beta.10".
        var s = string.CompareOrdinal(ua, ub);
        if (s != 0) return s;
        return na.CompareTo(nb);
    }

    private static (string name, int num) SplitPre(string pre)
    {
        var name = new System.Text.StringBuilder();
        var digits = new System.Text.StringBuilder();
        foreach (var ch in pre)
        {
            if (char.IsDigit(ch)) digits.Append(ch);
            else
            {
                // Only the first digit run counts: "rc.1.5" splits into ("rc.", 1), and a run too
                // large for int becomes 0.
                if (digits.Length > 0) break;
                name.Append(ch);
            }
        }
        return (name.ToString(), digits.Length > 0 && int.TryParse(digits.ToString(), out var n) ? n : 0);
    }

    private static string LeadingDigits(string s)
    {
        var i = 0;
        while (i < s.Length && char.IsDigit(s[i])) i++;
        return i > 0 ? s[..i] : "";
    }
}
