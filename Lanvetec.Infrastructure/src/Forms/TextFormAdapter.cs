/*
 * Turns a plain-text or CSV form into an inventory of numbered fields and renders that inventory
 * as a text listing. Parse walks the lines once, carrying the latest # header as the current
 * section. For each line it tries, in order: header, separator, checkbox continuation, CSV row,
 * pipe-table row, then label-colon line. Fields get IDs T1, T2 and so on in the order they are
 * added. BuildStructureText lists each field by that ID with its label, options, section, length
 * class and source line.
 */
using System.Text;

namespace Lanvetec.Infrastructure.Forms;

/// <summary>
/// 文本型表单 → 标准“表单结构 JSON”，复用小模型填充链 + 文档重建链。（依据：F-TXT-1，πC）
/// 识别：「标签：」/「标签:」/「标签（提示）」行；`■/□[/☐/☑/✓/✔]` 复选行；CSV `标题,值` 行；`#` 区块头。
/// </summary>
public sealed class TextFormField
{
    public string FieldId { get; set; } = "";      // 顺序编号 T1、T2 …
    public string Label { get; set; } = "";
    public string RawLine { get; set; } = "";      // 原始行（供保留出处）
    public List<string> Options { get; set; } = new();   // 候选项
    public string? Prefilled { get; set; }         // 已填内容
    public string Section { get; set; } = "";      // 归属大区块（# 头）
    public bool IsLongText { get; set; }
}

public sealed class TextFormInventory
{
    public string? DocTitle { get; set; }
    public int DetectedCount => Fields.Count;
    /// <summary>
    /// Counts fields with a non-empty FieldId, since the Any check always finds the field itself;
    /// Parse always assigns one, so for parsed inventories this equals DetectedCount.
    /// </summary>
    public int ClassifiedCount => Fields.Count(f => f.FieldId != "" && Fields.Any(x => x.FieldId == f.FieldId));
    public List<TextFormField> Fields { get; } = new();
    public List<string> Sections { get; } = new();
}

public static class TextFormAdapter
{
    public static TextFormInventory Parse(string text, string fileName)
    {
        var inv = new TextFormInventory();
        // CRLF and lone CR both become LF so every line ending splits the same way.
        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        var seq = 0;
        string? section = null;
        bool isCsv = Path.GetExtension(fileName).ToLowerInvariant() == ".csv";

        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (line.Length == 0) continue;
            // section header
            if (line.StartsWith("#"))
            {
                // "## 基本信息" becomes section 基本信息; the first header also becomes DocTitle, and
                // later fields are tagged with the latest header.
                section = line.TrimStart('#', ' ').Trim();
                if (section.Length > 0 && !inv.Sections.Contains(section)) inv.Sections.Add(section);
                if (inv.DocTitle == null) inv.DocTitle = section;
                continue;
            }
            // separator line
            if (line.All(c => c is ' ' or '-' or ':' or '|')) continue;

            var options = ParseCheckboxOptions(line);
            // A line opening with a box mark adds its new options to the previous field and never
            // creates a field or uses a number; with no earlier field, it is dropped.
            if (StartsWithBox(line))
            {
                // continuation line: append options to the previous field
                if (options.Count >= 1 && inv.Fields.Count > 0)
                {
                    var last = inv.Fields[^1];
                    last.Options.AddRange(options.Where(o => !last.Options.Contains(o)));
                }
                continue;
            }

            // "姓名,张三" gives label 姓名 with prefilled 张三; a row with a blank first cell falls
            // through to the pipe and colon rules, while one whose label cleans to empty is
            // skipped.
            if (isCsv && !line.StartsWith("|"))
            {
                var cells = SplitCsv(line);
                if (cells.Count >= 1 && cells[0].Trim().Length > 0)
                {
                    var label = CleanLabel(cells[0]);
                    if (label.Length == 0) continue;
                    inv.Fields.Add(new TextFormField
                    {
                        FieldId = $"T{++seq}",
                        Label = label,
                        RawLine = line,
                        Prefilled = cells.Count >= 2 ? cells[1].Trim() : null,
                        Section = section ?? "",
                        IsLongText = IsLongTextLabel(label)
                    });
                    continue;
                }
            }

            // 「|标签|内容|」管道表格行
            if (line.StartsWith("|"))
            {
                var cells = line.Trim('|').Split('|').Select(c => c.Trim()).ToList();
                // "|姓名|张三|" gives label 姓名 and prefilled 张三; the label is the first non-empty cell
                // not starting with a dash, while Prefilled is always the second cell.
                var rawLabel = cells.FirstOrDefault(c => c.Length > 0 && !c.StartsWith("-"));
                if (!string.IsNullOrEmpty(rawLabel))
                {
                    var label = CleanLabel(rawLabel);
                    if (label.Length > 0 && !IsHeadingRow(cells))
                        inv.Fields.Add(new TextFormField
                        {
                            FieldId = $"T{++seq}",
                            Label = label,
                            RawLine = line,
                            Prefilled = cells.Count >= 2 ? cells[1].Trim() : null,
                            Section = section ?? "",
                            IsLongText = IsLongTextLabel(label)
                        });
                }
                continue;
            }

            // label:content 文本行
            var colonIdx = FindColon(line);
            // "性别：□男 □女" gives label 性别, prefilled "□男 □女" and options 男 and 女; a line with no
            // usable colon adds nothing.
            if (colonIdx > 0 && colonIdx < line.Length)
            {
                var label = CleanLabel(line.Substring(0, colonIdx));
                var content = line[(colonIdx + 1)..].Trim();
                if (label.Length > 0)
                {
                    var field = new TextFormField
                    {
                        FieldId = $"T{++seq}",
                        Label = label,
                        RawLine = line,
                        Prefilled = content.Length > 0 ? content : null,
                        Section = section ?? "",
                        IsLongText = IsLongTextLabel(label)
                    };
                    var inner = ParseCheckboxOptions(content);
                    // Options are kept only when there are at least two, so a single ticked item
                    // stays plain prefilled text.
                    if (inner.Count >= 2) field.Options.AddRange(inner);
                    inv.Fields.Add(field);
                }
            }
        }
        // Without any # header, the title falls back to the file name without extension.
        if (inv.DocTitle == null) inv.DocTitle = Path.GetFileNameWithoutExtension(fileName);
        return inv;
    }

    /// <summary>
    /// True when every cell is empty or holds only spaces, dashes and colons.
    /// </summary>
    private static bool IsHeadingRow(List<string> cells) =>
        cells.All(c => c.Length == 0 || c.All(ch => ch == ' ' || ch == '-' || ch == ':'));

    private static bool StartsWithBox(string line)
    {
        var l = line.TrimStart();
        return l.Length > 0 && (l[0] is '■' or '□' or '☐' or '☑' or '✓' or '✔');
    }

    private static int FindColon(string line)
    {
        // The earliest colon of either kind wins, so "时间: 10：30" splits at the ASCII one.
        var best = -1;
        foreach (var c in new[] { '：', ':' })
        {
            var idx = line.IndexOf(c);
            // A colon kind whose first occurrence is at index 0 is ignored entirely, even if it
            // appears again later.
            if (idx > 0 && (best < 0 || idx < best)) best = idx;
        }
        return best;
    }

    /// <summary>从一行识别候选项：■/□/☐/☑/✓/✔ + 紧跟文字（截断后 ≤ 12 字）。</summary>
    public static List<string> ParseCheckboxOptions(string line)
    {
        var result = new List<string>();
        // Splitting drops the marks, and text before the first mark also becomes a part. A part is
        // cut at a space in positions 1 to 7, so "☐ Other please specify" gives Other. Pieces over
        // 12 characters, or already collected, are dropped.
        foreach (var part in line.Split(new[] { '□', '☐', '■', '☑', '✔', '✓' },
                     StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.Trim()))
        {
            if (part.Length == 0) continue;
            // 首个空格位于前 8 个字符内时在此截断
            var piece = part;
            var space = piece.IndexOf(' ');
            if (space > 0 && space < 8) piece = piece[..space];
            if (piece.Length <= 12 && !result.Contains(piece)) result.Add(piece);
        }
        return result;
    }

    private static List<string> SplitCsv(string line)
    {
        var cells = new List<string>();
        var sb = new StringBuilder();
        var inQ = false;
        foreach (var ch in line)
        {
            // Quotes toggle quoted mode and are not kept, so 'a,"b, c"' splits into a and "b, c";
            // cells are not trimmed here.
            if (ch == '"') { inQ = !inQ; continue; }
            if (ch == ',' && !inQ) { cells.Add(sb.ToString()); sb.Clear(); continue; }
            sb.Append(ch);
        }
        cells.Add(sb.ToString());
        return cells;
    }

    private static string CleanLabel(string label)
    {
        // "**姓名（必填）**" becomes 姓名: edge marks are trimmed, text from the first full-width or ASCII
        // opening parenthesis after position 0 is cut, and the result is capped at 60 characters.
        var t = label.Trim().Trim('*', '_', '`', ' ', '|', '-');
        var p = t.IndexOfAny(new[] { '（', '(' });
        if (p > 0) t = t[..p].Trim();
        if (t.Length > 60) t = t[..60];
        return t;
    }

    /// <summary>
    /// Substring match, so 自我介绍 counts as long text through 介绍.
    /// </summary>
    private static bool IsLongTextLabel(string label) =>
        label.Contains("简介") || label.Contains("介绍") || label.Contains("陈述") || label.Contains("理由")
        || label.Contains("经历") || label.Contains("说明") || label.Contains("评价") || label.Contains("特长")
        || label.Contains("爱好") || label.Contains("荣誉") || label.Contains("获奖情况") || label.Contains("描述");

    public static string BuildStructureText(TextFormInventory inv)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"文档标题：{inv.DocTitle}");
        if (inv.Sections.Count > 0) sb.AppendLine("大区块：" + string.Join("、", inv.Sections));
        sb.AppendLine("填写字段（region_id 必须引用下面这些 ID）：");
        // Each field becomes one line such as "T3 | 标签：性别 候选：[男/女] 区块：基本信息 | 短文本 | 原文：性别：□男 □女".
        foreach (var f in inv.Fields)
        {
            var opts = f.Options.Count > 0 ? " 候选：[" + string.Join("/", f.Options) + "]" : "";
            var sec = string.IsNullOrEmpty(f.Section) ? "" : " 区块：" + f.Section;
            sb.AppendLine($"{f.FieldId} | 标签：{f.Label}{opts}{sec} | {(f.IsLongText ? "长文本" : "短文本")} | 原文：{f.RawLine}");
        }
        return sb.ToString();
    }
}
