/*
 * Sorts a user question into one of five query modes using ordinal substring checks against fixed
 * word lists. Classify checks in a fixed order: the owner-participant pattern, then document nouns
 * with search markers, then scope blockers forcing Precise, then open markers, with Precise as the
 * default. NeedsFederatedCatalog is true for every mode except Precise. IsOwnerRelationQuery is a
 * separate, broader test for first-person questions about signing up or taking part.
 */
namespace Lanvetec.Infrastructure.Archive;

/// <summary>
/// 把「用户问话的性质」从关键词直读收口到一处。
/// 这个类只回答「这条话是哪种问法」，下游按问法选路，不再到处各写一份判定。
/// </summary>
public static class QuerySemantics
{
    public enum QueryMode
    {
        /// <summary>具体问「几项/第几名/最高哪个」等，走结构化档案聚合（若有档案记录）或字典计划。</summary>
        Precise,
        /// <summary>自由枚举：哪些/有什么/参加过，办公场景查附件优先。</summary>
        OpenCollection,
        /// <summary>记忆存在性试探（记得/是不是报/有没有），按开放问答处理但表述更直白。</summary>
        ExistenceFuzzy,
        /// <summary>按文件名找材料（材料/资料/证明/表格/文件 + 有没有/之类），走全量附件，不走档案结构化。</summary>
        DocumentSearch,
        /// <summary>与本人相关的开放关系问答（「我是不是参赛者」）。
        /// 档案层主指标回答「你参赛了」，明细层退成「材料里人物真值出现了你」的证据子集——
        /// 不能让档案层吞掉用户明确在问的那个明细。</summary>
        OwnerRelation
    }

    public static QueryMode Classify(string? query)
    {
        var q = (query ?? "").Trim();
        // Null, empty or one-character input defaults to Precise.
        if (q.Length < 2) return QueryMode.Precise;

        // 范围型阻断词：只要出现，整句就带范围或排序条件，已经超出"清点哪些材料"的自由枚举语义。
        // 「高中有没有参加比赛」带教育阶段锚点不是开放清点，
        // 「最高级别 / 哪年颁发 / 最早一次」带排序聚合，都必须先过范围过滤再选件。
        string[] scopeBlockers =
        {
            "高中", "初中", "小学", "大学", "本科", "硕士", "研究生", "预科",
            "哪一年", "哪年", "哪一", "最高", "最早", "最晚", "最后一次", "第一次",
            "多少", "几个", "几项", "什么时候", "是什么时候", "是谁", "在哪里", "在哪",
            "几等奖", "一等奖", "二等奖", "三等奖", "级别", "等次"
        };
        // Blockers are found up front but applied only after the owner and document checks, so
        // those two modes win even when a blocker word is present.
        var hasScopeBlocker = false;
        foreach (var b in scopeBlockers)
        {
            if (q.Contains(b, StringComparison.Ordinal))
            {
                hasScopeBlocker = true;
                break;
            }
        }

        // 先于所有开放判定：句子里出现「我」且在问是不是参赛者时，一律走 OwnerRelation，
        // 绝不能让档案层聚合把它吞成"你参加了几项"。
        if (q.Contains("我", StringComparison.Ordinal))
        {
            // Needs 我 plus one of these phrases. For example, 我是不是参赛者 becomes OwnerRelation even
            // though 是不是参赛 is also an open marker.
            if (q.Contains("是不是参赛", StringComparison.Ordinal) || q.Contains("参赛者", StringComparison.Ordinal))
                return QueryMode.OwnerRelation;
        }

        // 文件名型试探优先于 OpenMarkers：「有没有报名表」之类口语讲的是文件，准确答案是"附件里有没有这文件"，
        // 不是开放枚举。这里单独识别，保证"找得到"判据且不被成对问句混判。
        string[] documentNouns = { "材料", "资料", "证明", "报名表", "签名表", "表格", "文件" };
        foreach (var d in documentNouns)
        {
            if (!q.Contains(d, StringComparison.Ordinal)) continue;
            // A document noun alone is not enough, since one of these markers must also appear
            // somewhere in the sentence. For example, 有没有报名表 becomes DocumentSearch.
            string[] docMarkers = { "有没有", "找", "相关", "之类" };
            foreach (var m in docMarkers)
            {
                if (q.Contains(m, StringComparison.Ordinal)) return QueryMode.DocumentSearch;
            }
        }

        // 含范围阻断词则直接走精确计划（具体问法），不再因为带了一个开放标记就退到开放聚合。
        if (hasScopeBlocker) return QueryMode.Precise;

        string[] openMarkers =
        {
            // —— 明确枚举 ——
            "哪些", "参加过", "报名过", "参与过", "做过",
            "有没有", "有什么", "是否有", "是不是报", "是不是参加", "是不是参赛", "参赛者", "记得", "相关材料", "相关记录", "相关经历", "相关资料",
            "之类的", "之类的东西",
            // —— 经历类别名词充当开放修饰语 ——
            // 「什么比赛 / 什么奖」只带了类别名词，本质是开放枚举；
            // 不把它收进 OpenMarkers 时，下游放行原词句为 SearchText 后会被文本精确匹配吞掉，
            // 实际材料库里是「第十届中国研究生创新实践系列大赛——挑战杯竞赛」这类登记名称，一条都匹配不上。
            "什么比赛", "什么竞赛", "什么大创", "什么项目", "什么实习", "什么实践", "什么奖", "什么证书", "什么荣誉", "什么经历", "什么材料", "什么资料"
        };
        // The first listed marker found decides the mode, and only 记得 or a 是不是 marker gives
        // ExistenceFuzzy. For example, 是不是参加过 hits the earlier 参加过 and becomes OpenCollection.
        foreach (var m in openMarkers)
        {
            if (q.Contains(m, StringComparison.Ordinal))
            {
                if (m == "记得" || m.Contains("是不是")) return QueryMode.ExistenceFuzzy;
                return QueryMode.OpenCollection;
            }
        }

        // Text with no marker at all falls back to Precise.
        return QueryMode.Precise;
    }

    public static bool NeedsFederatedCatalog(QueryMode mode)
        => mode is QueryMode.OpenCollection or QueryMode.ExistenceFuzzy or QueryMode.DocumentSearch or QueryMode.OwnerRelation;

    /// <summary>「我报了哪些比赛 / 有没有我参加的」这类与本人相关的关系问话。
    /// 句子里出现「我」并带报名 / 参加 / 参赛 / 参与 / 成员 / 队员之一即算。
    /// 本函数只识别句子形状，不触发任何新路径。</summary>
    public static bool IsOwnerRelationQuery(string? query)
    {
        var q = (query ?? "").Trim();
        // Unlike Classify's owner check, any of six markers is enough, so 我报名了哪些 matches here
        // while Classify returns OpenCollection.
        if (!q.Contains("我", StringComparison.Ordinal)) return false;
        string[] markers = { "报名", "参加", "参赛", "参与", "成员", "队员" };
        foreach (var m in markers)
            if (q.Contains(m, StringComparison.Ordinal)) return true;
        return false;
    }
}
