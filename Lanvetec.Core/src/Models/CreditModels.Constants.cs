/*
 * Fixed credit amounts and the feature codes under which AI usage and credit ledger entries are
 * recorded.
 */
using System.Text.Json;

namespace Lanvetec.Core.Models;

/// <summary>v1.7.5 商业规则：100 API 积分 = ¥1；积分不支持回扣。</summary>
public static class CreditConstants
{
    /// <summary>
    /// At 100 credits per yuan, the 150-credit signup bonus is worth ¥1.50, the 1000 test credits
    /// ¥10 and a 500-credit refill ¥5.
    /// </summary>
    public const int CreditsPerCny = 100;
    public const int PlannedGlobalSignupBonus = 150;
    public const int DevelopmentTestCredits = 1000;
    public const int DevelopmentRefillCredits = 500;
}

/// <summary>Stable feature codes stored in AI usage and credit ledger metadata.</summary>
public static class FeatureCodes
{
    /// <summary>
    /// These strings are stored in usage and ledger metadata, so editing one separates existing
    /// rows from new ones.
    /// </summary>
    public const string ArchiveIngestText = "archive_ingest_text";
    public const string ArchiveIngestImage = "archive_ingest_image";
    public const string ArchiveIngestScannedPdf = "archive_ingest_scanned_pdf";
    public const string ArchiveQueryAi = "archive_query_ai";
    public const string FormUnderstanding = "form_understanding";
    public const string FormDraft = "form_draft";
    public const string FormPolish = "form_polish";
    public const string FormSupplement = "form_supplement";
    public const string SpeechToText = "speech_to_text";
    public const string ProductCode = "document_assistant";
}
