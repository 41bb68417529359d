/*
 * Recovers a JSON value from raw model output that may be wrapped in a code fence, surrounded by
 * prose, or cut off mid-structure. Parse tries progressively looser inputs: the fence-stripped
 * text, then the span from the first '{' to the last '}', then RepairTruncated applied to the tail
 * after the first '{' and to that span. It flags any result that needed repair.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Lanvetec.Core.AI;

namespace Lanvetec.Infrastructure.AI;

/// <summary>
/// 大模型返回 JSON 的稳健解析：剥离 ```json 代码围栏、截取首尾花括号、自动闭合被截断的结构。
/// </summary>
public static class JsonResponseParser
{
    public sealed class ParseOutcome
    {
        public JsonElement Root { get; init; }
        public bool WasRepaired { get; init; }
        public string JsonText { get; init; } = "";
    }

    public static ParseOutcome Parse(string rawContent)
    {
        string text = rawContent ?? "";
        text = StripFence(text);

        // Any valid JSON value passes here, not only an object, since TryParseObject does not
        // check the value kind.
        if (TryParseObject(text, out var root, out var parsed))
            return new ParseOutcome { Root = root, JsonText = parsed };

        // 截取首个 { 到末尾 }
        int start = text.IndexOf('{');
        int end = text.LastIndexOf('}');
        if (start == -1)
            throw new AiException("AI 输出不是合法 JSON", "INVALID_JSON");
        // When no '}' follows the first '{', the candidate runs to the end of the text.
        string candidate = end > start ? text[start..(end + 1)] : text[start..];

        if (TryParseObject(candidate, out root, out parsed))
            return new ParseOutcome { Root = root, JsonText = parsed };

        // 被截断常见：尝试闭合
        string repaired = RepairTruncated(text[start..]);
        if (repaired != null && TryParseObject(repaired, out root, out parsed))
            return new ParseOutcome { Root = root, JsonText = parsed, WasRepaired = true };
        repaired = RepairTruncated(candidate);
        if (repaired != null && TryParseObject(repaired, out root, out parsed))
            return new ParseOutcome { Root = root, JsonText = parsed, WasRepaired = true };

        throw new AiException("AI 输出 JSON 解析失败", "INVALID_JSON");
    }

    public static string StripFence(string text)
    {
        string t = text.Trim();
        // Only a fence followed by a newline is unwrapped: the first line with its language tag is
        // dropped, and everything from the last ``` onward is cut; a single-line fence stays as it
        // is.
        if (t.StartsWith("```"))
        {
            int firstLine = t.IndexOf('\n');
            if (firstLine > 0)
            {
                string rest = t[(firstLine + 1)..];
                int fenceEnd = rest.LastIndexOf("```", StringComparison.Ordinal);
                t = fenceEnd >= 0 ? rest[..fenceEnd] : rest;
            }
        }
        return t.Trim();
    }

    /// <summary>闭合被截断的 JSON：去掉尾随逗号/冒号，补齐未闭合的字符串与括号。</summary>
    public static string? RepairTruncated(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        string t = json.TrimEnd();
        if (t.Length == 0) return null;

        // 去掉末尾空白
        while (t.Length > 0 && t[^1] is ' ' or '\t' or '\n' or '\r')
            t = t[..^1];

        // 去掉末尾悬空逗号
        if (t.Length > 0 && t[^1] == ',') t = t[..^1];
        // Removes a comma directly before a closing bracket at the very end, e.g. {"a":1,} becomes
        // {"a":1}.
        var danglingComma = Regex.Match(t, @",(\s*[}\]])$");
        if (danglingComma.Success) t = t[..danglingComma.Index] + danglingComma.Groups[1].Value;

        // 统计未闭合的引号与括号
        bool inString = false;
        bool escape = false;
        // Escaped characters are skipped, so an odd number of real quotes means the text was cut
        // inside a string, and one quote is appended.
        foreach (char c in t)
        {
            if (escape) { escape = false; continue; }
            if (c == '\\') { escape = true; continue; }
            if (c == '"') inString = !inString;
        }
        if (inString) t += "\"";

        // 去掉闭合引号之后悬空的 "key": 片段
        string trimmedTail = t.TrimEnd();
        // A trailing colon means a key lost its value, so the text is cut back to the comma before
        // that key; e.g. {"a":1,"b": becomes {"a":1 and then closes to {"a":1}.
        if (trimmedTail.EndsWith(':'))
        {
            int commaBefore = trimmedTail.LastIndexOf(',');
            if (commaBefore > 0) t = trimmedTail[..commaBefore];
        }

        // This second pass tracks open brackets outside strings; a closer that does not match the
        // top of the stack is ignored, and the missing closers are appended innermost first, so
        // {"a":[1,2 gets "]}".
        var stack = new Stack<char>();
        inString = false;
        escape = false;
        foreach (char c in t)
        {
            if (escape) { escape = false; continue; }
            if (c == '\\') { escape = true; continue; }
            if (c == '"') { inString = !inString; continue; }
            if (inString) continue;
            if (c == '{') stack.Push('}');
            else if (c == '[') stack.Push(']');
            else if (c == '}') { if (stack.Count > 0 && stack.Peek() == '}') stack.Pop(); }
            else if (c == ']') { if (stack.Count > 0 && stack.Peek() == ']') stack.Pop(); }
        }
        // Appending stops once the text reaches 100,000 characters, so very long input may be
        // returned partly unclosed.
        while (stack.Count > 0 && t.Length < 100_000)
            t += stack.Pop();
        return t;
    }

    private static bool TryParseObject(string text, out JsonElement root, out string parsed)
    {
        parsed = text;
        try
        {
            using var doc = JsonDocument.Parse(text);
            // Clone detaches the element from the document, which is disposed when this method
            // returns.
            root = doc.RootElement.Clone();
            return true;
        }
        catch (JsonException)
        {
            root = default;
            return false;
        }
    }
}
