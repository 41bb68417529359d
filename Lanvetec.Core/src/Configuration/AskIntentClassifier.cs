/*
 * Decides, before any AI call, whether a short question can be answered by a local read-only path,
 * and which one. Each predicate normalizes the query, enforces a length window and then matches
 * fixed Chinese and file-extension token lists. ClassifyLocal tries the predicates in a fixed
 * order and falls back to Complex.
 */
namespace Lanvetec.Core.Configuration;

/// <summary>问答问题的意图粗判（AI 之前的**本地只读快路**资格判定）。</summary>
public static class AskIntentClassifier
{
    private static readonly string[] ImageSubjectTokens =
    [
        "图片", "图像", "图片文件", "图像文件", "图片资料", "照片文件", "相片文件", "照片资料", "相片资料",
        "jpg", "jpeg", "png", "webp", "bmp", "gif", "tif", "tiff"
    ];

    private static readonly string[] InventoryVerbTokens =
    [
        "有哪些", "哪一些", "哪些", "一共", "有多少", "多少", "几张", "几个", "列出", "列一下", "全部", "所有",
        "都有", "有什么", "有没有", "有吗", "存了", "存在", "包括", "包含", "清点", "统计", "找"
    ];

    /// <summary>语义甄选信号：这类问题仍需 AI 交叉解读，禁止走纯枚举快路。</summary>
    private static readonly string[] SemanticSelectionTokens =
    [
        "哪张", "哪一张", "哪个", "适不适合", "适合当", "适合做", "最好", "判断", "识别", "内容", "里面写",
        "是什么", "银行卡", "比较", "区分", "是不是", "对不对", "属于", "选"
    ];

    private static readonly string[] PortraitTokens =
    [
        "我的照片", "本人照片", "人像", "人物照片", "证件照"
    ];

    /// <summary>本地图片清点：问"有哪些图片 / 照片有几张"——只是枚举索引里已有文件，不触碰其语义。</summary>
    public static bool IsLocalImageInventory(string query)
    {
        // Length bounds apply to the normalized text, so spaces, punctuation and every 请 are
        // removed before counting.
        var q = Normalize(query);
        if (q.Length is < 3 or > 40) return false;
        if (PortraitTokens.Any(q.Contains)) return false; // 人像自有更紧的候选集语义，交给 IsLocalPortrait
        var hasImageSubject = ImageSubjectTokens.Any(q.Contains) || q.Contains("照片") || q.Contains("相片");
        if (!hasImageSubject) return false;
        if (!InventoryVerbTokens.Any(q.Contains)) return false; // 要求"问数量/列表"语气，光提到图片一词不算
        if (SemanticSelectionTokens.Any(q.Contains)) return false; // "哪张更适合当头像"这类要 AI 解读图像内容
        // Example: "照片有几张？" normalizes to "照片有几张". It has the 照片 subject and the 几张 inventory
        // verb, and no selection token, so it is accepted.
        return true;
    }

    /// <summary>本地人像统计：只服务自说明的人物照片类短问，不扩张为泛化媒体语义。</summary>
    public static bool IsLocalPortrait(string query)
    {
        var q = Normalize(query);
        if (q.Length is < 2 or > 40) return false;
        if (PortraitTokens.Any(q.Contains)) return true;
        // A query without an explicit portrait phrase qualifies only when it contains 照片 and also
        // 有, 几张 or 多少.
        return q.Contains("照片") && (q.Contains("有") || q.Contains("几张") || q.Contains("多少"));
    }

    /// <summary>理解覆盖率 / 积压问题：回答这类状态类问题不需要先做意图重写，直接查索引即可。</summary>
    public static bool IsLocalIntelligenceStatus(string query)
    {
        var q = Normalize(query);
        if (q.Length is < 2 or > 40) return false;
        // 整理 and 完 count together even when apart, so "整理得完吗" matches.
        if (q.Contains("未完成理解") || q.Contains("完成理解") || q.Contains("没理解") ||
            q.Contains("没整理") || q.Contains("正在理解") || q.Contains("还有多少") ||
            (q.Contains("整理") && q.Contains("完")) || q.Contains("理解完")) return true;
        return false;
    }

    /// <summary>统一入口：这条问题能不能走 AI 之前的本地只读快路，能的话是哪一类意图。</summary>
    public static AskRouteKind ClassifyLocal(string query)
    {
        // Order matters because a query can satisfy several predicates. "还有照片没整理" is also accepted
        // by IsLocalPortrait (it has 照片 and 有), but the status check runs first and wins.
        if (IsLocalImageInventory(query)) return AskRouteKind.LocalImageInventory;
        if (IsLocalIntelligenceStatus(query)) return AskRouteKind.LocalIntelligenceStatus;
        if (IsLocalPortrait(query)) return AskRouteKind.LocalPortrait;
        return AskRouteKind.Complex;
    }

    private static string Normalize(string? s)
    {
        // Null or blank input becomes empty, and every caller's minimum length then rejects it.
        if (string.IsNullOrWhiteSpace(s)) return "";
        return s.Trim()
            .ToLowerInvariant()
            .Replace(" ", "").Replace("\u3000", "")
            .Replace("？", "").Replace("?", "")
            .Replace("，", "").Replace(",", "")
            .Replace("。", "").Replace("！", "").Replace("!", "")
            .Replace("：", "").Replace(":", "")
            .Replace("（", "").Replace("）", "").Replace("(", "").Replace(")", "")
            .Replace("请", "");
    }
}
