/*
 * Shapes for an AI model's reading of one image. ImageIntelligence holds classification flags,
 * free-text summaries and suggested archive records. Each AIImageRecordCandidate carries
 * attributes, optional dates and evidence snippets. The only behaviour is IsCardLike, and only
 * Evidence has an explicit JSON name.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Lanvetec.Core.Models;

public class ImageIntelligence
{
    // 图片大类 (压制文字描述里由 AI 自己表达的自由化判断)
    public string ContentType { get; set; } = "unclear";
    public bool ContainsPerson { get; set; }
    public int PersonCount { get; set; }
    public string PrimarySubject { get; set; } = "";
    public bool IsPortraitPhoto { get; set; }
    public bool IsIdPhoto { get; set; }
    public bool IsGroupPhoto { get; set; }
    public bool IsScreenshot { get; set; }
    public bool IsDocumentPhoto { get; set; }
    public bool IsCertificate { get; set; }
    public bool IsIdCard { get; set; }           // 任何带二维码/大量结构化文字/防伪标识的证件类卡片
    public bool IsSocialSecurityCard { get; set; }
    public bool IsBankCard { get; set; }
    public bool IsReceipt { get; set; }
    public bool IsForm { get; set; }
    public bool IsOtherCard { get; set; }
    /// <summary>
    /// True if any of the four card flags is set, or ContentType equals one of seven fixed strings.
    /// The match is exact and case-sensitive, so the default unclear never counts.
    /// </summary>
    public bool IsCardLike => IsSocialSecurityCard || IsBankCard || IsIdCard || IsOtherCard
        || ContentType == "social_security_card" || ContentType == "bank_card" || ContentType == "id_card"
        || ContentType == "student_id_card" || ContentType == "driver_license" || ContentType == "other_card" || ContentType == "business_license";
    public bool ContainsReadableText { get; set; }
    public string Description { get; set; } = "";
    public string ImportantTextSummary { get; set; } = "";

    /// <summary>
    /// 给当前档案照片候选用的入库准入判断。只要模型明确判定 true，
    /// 就允许入"证件/照片"分类——无论是介绍视频静帧、活动截图、演示图还是真实照片。
    /// </summary>
    public bool PhotoLibraryEligibility { get; set; }
    public double Confidence { get; set; }
    public List<string> PossiblePersonalInformation { get; set; } = new();
    public List<AIImageRecordCandidate> PossibleArchiveRecords { get; set; } = new();
    public List<string> SearchKeywords { get; set; } = new();
}

public sealed class AIImageRecordCandidate
{
    public string RecordType { get; set; } = "other";
    public string Title { get; set; } = "";
    public Dictionary<string, string> Attributes { get; set; } = new();
    public double Confidence { get; set; } = 0.5;

    /// <summary>
    /// Nullable, so an absent answer stays distinct from an explicit false.
    /// </summary>
    public bool? SubjectIsUser { get; set; }

    public string? StartDate { get; set; }

    public string? EndDate { get; set; }

    /// <summary>
    /// Pins the JSON key to evidence; the other properties keep the serializer's naming policy.
    /// </summary>
    [JsonPropertyName("evidence")]
    public List<AIImageEvidence> Evidence { get; set; } = new();
}

public sealed class AIImageEvidence
{
    public int? Page { get; set; }
    public string? Text { get; set; }
}
