/*
 * Cleans form field values. ToHalfWidth folds full-width ASCII and the ideographic space, then
 * NormalizeIdentityValue applies a per-key rule and reports whether the result differs from the
 * trimmed input. NormalizeDateIso produces the yyyy-MM(-dd) form that TryParseDate and FormatDate
 * read back. InferDateStyle picks a FormatDate style from a sample value. The remaining helpers
 * map yes/no words and detect an explicit "none" answer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Lanvetec.Infrastructure.Forms
{
    /// <summary>
    /// 表单字段值的规范化：全角转半角，统一性别、民族、日期、是否等取值。
    /// </summary>
    public static class ValueNormalizer
    {
        private static readonly Dictionary<string, string> GenderMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "male", "男" }, { "m", "男" }, { "man", "男" }, { "boy", "男" },
            { "female", "女" }, { "f", "女" }, { "woman", "女" }, { "girl", "女" }
        };

        private static readonly Dictionary<string, string> YesNoMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "yes", "是" }, { "y", "是" }, { "true", "是" }, { "1", "是" },
            { "no", "否" }, { "n", "否" }, { "false", "否" }, { "0", "否" }
        };

        public sealed class NormalizedValue
        {
            public bool Transformed { get; set; }
            public string Value { get; set; } = "";
        }

        /// <summary>
        /// value must not be null: ToHalfWidth returns null unchanged and the following Trim
        /// throws. Transformed is compared against the raw value trimmed, so collapsing inner
        /// whitespace alone counts as a change.
        /// </summary>
        public static NormalizedValue NormalizeIdentityValue(string key, string value)
        {
            var normalized = ToHalfWidth(value).Trim();
            normalized = Regex.Replace(normalized, "\\s+", " ");
            var original = value.Trim();
            switch (key)
            {
                case "gender":
                    // Lookup ignores case. For example, "Ｍ" becomes "M" after folding and maps to
                    // 男 with Transformed true.
                    if (GenderMap.TryGetValue(normalized, out var gender) && gender != normalized)
                        return new NormalizedValue { Value = gender, Transformed = true };
                    return new NormalizedValue { Value = normalized, Transformed = normalized != original };
                case "birth_date":
                    var date = NormalizeDateIso(normalized);
                    return new NormalizedValue { Value = date, Transformed = date != original };
                case "ethnicity":
                    // 纯汉字且未以「族」「人」结尾时补「族」
                    if (normalized.Length >= 1 && !normalized.EndsWith("族") && !normalized.EndsWith("人")
                        && normalized.All(c => c >= '\u4E00' && c <= '\u9FFF'))
                        return new NormalizedValue { Value = normalized + "族", Transformed = true };
                    return new NormalizedValue { Value = normalized, Transformed = normalized != original };
                case "phone":
                case "id_number":
                    // For example, "138 0000 0000" becomes "13800000000"; all whitespace is
                    // dropped here, not just collapsed.
                    var compact = new string(normalized.Where(c => !char.IsWhiteSpace(c)).ToArray());
                    return new NormalizedValue { Value = compact, Transformed = compact != original };
                default:
                    return new NormalizedValue { Value = normalized, Transformed = normalized != original };
            }
        }

        /// <summary>把「1990年5月3日」「1990.5」等写法规范为 yyyy-MM(-dd)；无法识别时返回半角去空白后的原值。</summary>
        public static string NormalizeDateIso(string value)
        {
            var s = ToHalfWidth(value).Trim();
            // Each separator slot accepts 年 . / or -, and a bare 月 may end the month. Traces:
            // "1990年5月3日" gives 1990-05-03, "1990.5" gives 1990-05, and "1990年5月" gives 1990-05.
            var m = Regex.Match(s, "^(\\d{4})[年./\\-](\\d{1,2})(?:[月./\\-](\\d{1,2})|月)?日?$");
            if (m.Success)
            {
                int month = int.Parse(m.Groups[2].Value);
                // A month outside 1–12 returns s unchanged. A day outside 1–31 drops the day and
                // keeps the year and month, so "1990-05-32" gives "1990-05". Days are not checked
                // against the month length.
                if (month >= 1 && month <= 12)
                {
                    if (m.Groups[3].Success)
                    {
                        int day = int.Parse(m.Groups[3].Value);
                        if (day >= 1 && day <= 31)
                            return $"{m.Groups[1].Value}-{month:D2}-{day:D2}";
                    }
                    return $"{m.Groups[1].Value}-{month:D2}";
                }
            }
            return s;
        }

        public static string FormatDate(string isoDate, string targetStyle)
        {
            // Anything TryParseDate rejects is returned unchanged, and so is an unknown style.
            if (!TryParseDate(isoDate, out var y, out var mo, out var d))
                return isoDate;
            switch (targetStyle)
            {
                // A missing day was defaulted to 1, so "1990-05" formatted as ymd gives
                // "1990.05.01". The cn styles do not pad, giving "1990年5月3日".
                case "ym": return $"{y}.{mo:D2}";
                case "ymd": return $"{y}.{mo:D2}.{d:D2}";
                case "cn_ym": return $"{y}年{mo}月";
                case "cn_ymd": return $"{y}年{mo}月{d}日";
                case "iso": return $"{y}-{mo:D2}-{d:D2}";
                default: return isoDate;
            }
        }

        public static string InferDateStyle(string sample)
        {
            if (string.IsNullOrWhiteSpace(sample)) return null;
            var s = sample.Trim();
            // Returns the style keys FormatDate understands, or null. Only iso needs a two-digit
            // month and day, so "1990-5-3" gives null.
            if (Regex.IsMatch(s, "^\\d{4}\\.\\d{1,2}$")) return "ym";
            if (Regex.IsMatch(s, "^\\d{4}\\.\\d{1,2}\\.\\d{1,2}$")) return "ymd";
            if (Regex.IsMatch(s, "^\\d{4}年\\d{1,2}月$")) return "cn_ym";
            if (Regex.IsMatch(s, "^\\d{4}年\\d{1,2}月\\d{1,2}日$")) return "cn_ymd";
            if (Regex.IsMatch(s, "^\\d{4}-\\d{2}-\\d{2}$")) return "iso";
            return null;
        }

        public static string NormalizeYesNo(string value)
        {
            var s = ToHalfWidth(value).Trim().ToLowerInvariant();
            // Unknown words such as "maybe" return null rather than 否.
            return YesNoMap.TryGetValue(s, out var result) ? result : null;
        }

        private static bool TryParseDate(string iso, out int y, out int mo, out int d)
        {
            y = mo = d = 0;
            var m = Regex.Match(iso.Trim(), "^(\\d{4})-(\\d{1,2})(?:-(\\d{1,2}))?$");
            if (!m.Success) return false;
            y = int.Parse(m.Groups[1].Value);
            mo = int.Parse(m.Groups[2].Value);
            d = m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : 1;
            return mo >= 1 && mo <= 12 && d >= 1 && d <= 31;
        }

        /// <summary>全角 ASCII（U+FF01–U+FF5E）与全角空格转半角。</summary>
        public static string ToHalfWidth(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            var sb = new StringBuilder(s.Length);
            foreach (var ch in s)
            {
                // 0xFEE0 is the fixed offset between the two ranges; for example, 'Ａ' U+FF21
                // becomes 'A' U+0041.
                if (ch >= '\uFF01' && ch <= '\uFF5E')
                    sb.Append((char)(ch - 0xFEE0));
                else if (ch == '\u3000')
                    sb.Append(' ');
                else
                    sb.Append(ch);
            }
            return sb.ToString();
        }

        public static bool IsConfirmedAbsence(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            var s = value.Trim();
            // These are exact matches on the trimmed text with no half-width folding. The "无（"
            // prefix needs the full-width bracket, "none" is case-sensitive, and whitespace-only
            // input does not count as an absence.
            bool explicitNo = s == "无" || s == "没有" || s == "否" || s == "未发现" || s == "不存在";
            return explicitNo || s.StartsWith("无（") || s == "none";
        }
    }
}
