/*
 * Holds a parser's output for one file: full text, per-page text, tables as rows of cell strings,
 * and string metadata. The lists and the dictionary are get-only and start empty, so parsers fill
 * them in place.
 */
namespace Lanvetec.Core.Models;

public sealed class ParsedDocument
{
    public string FileName { get; set; } = "";
    public string FullText { get; set; } = "";
    public List<ParsedPage> Pages { get; } = new();
    public List<ParsedTable> Tables { get; } = new();
    public Dictionary<string, string> Metadata { get; } = new();

    /// <summary>Word 等格式没有真实页码的，PageCount 至少返回 1（兜底）。</summary>
    public int PageCount { get; set; }
    /// <summary>解析失败时给一张"文件无法识别"的兜底卡片（IsImageLike=false + Error 非空）。</summary>
    public string? Error { get; set; }
    /// <summary>扫描件用 OCR 兜底后置位 — 调用方据此强制置信度封顶 0.55。</summary>
    public bool IsImageLike { get; set; }
}

public sealed class ParsedPage
{
    public int PageNumber { get; set; }
    public string Text { get; set; } = "";
}

public sealed class ParsedTable
{
    public int Page { get; set; }
    public List<List<string>> Rows { get; } = new();
}
