using Lanvetec.Core.AI;

namespace Lanvetec.Core.Services;

public interface IAIProvider
{
    /// <summary>
    /// Name, models and availability let callers check the provider before sending any request.
    /// </summary>
    string Name { get; }
    string Model { get; }
    string VisionModel { get; }
    bool IsAvailable { get; }
    Task<AnalyzeDocumentResponse> AnalyzeDocumentAsync(AnalyzeDocumentRequest request, CancellationToken ct);
    Task<ClassifyFieldsResponse> ClassifyFieldsAsync(ClassifyFieldsRequest request, CancellationToken ct);
    Task<DraftResponse> DraftAsync(DraftRequest request, CancellationToken ct);
    Task<SemanticQueryResponse> SemanticQueryAsync(SemanticQueryRequest request, CancellationToken ct);
    /// <summary>v1.7.5 档案库自然语言查询（表单填写可不依赖）。</summary>
    Task<ArchiveQueryResponse> ArchiveQueryAsync(ArchiveQueryRequest request, CancellationToken ct);

    /// <summary>v1.7.5 Query Planner（只输出结构化计划，不执行）。</summary>
    Task<QueryPlanResponse> QueryPlanAsync(QueryPlanRequest request, CancellationToken ct);

    /// <summary>v1.7.5 Answer Compose（只引用已给出的 source_id，entailed=true）。</summary>
    Task<QueryComposeResponse> QueryComposeAsync(QueryComposeRequest request, CancellationToken ct);
    /// <summary>
    /// v1.7：整页表单图经多模态 AI 转成结构化字段（一次调用、仅整页图输入）。
    /// 产出 chunk 经与启发式 <c>VisualLayoutDetector</c> 相同的
    /// <c>VisualFormStructurer.ClassifyAiParsedResult</c> 处理；AI 只给语义（labels /
    /// suggested evidence strength），字段坐标一律走本地占位映射。
    /// </summary>
    Task<FormUnderstandingResponse> FormUnderstandingAsync(FormUnderstandingRequest request, CancellationToken ct);
    /// <summary>
    /// Intelligent form workflow (question mode): propose records the archive
    /// does NOT have from the form request, the user's answer, then derived
    /// requirements and archive material. Archive-file text is untrusted data.
    /// </summary>
    Task<SupplementResponse> SupplementAsync(SupplementRequest request, CancellationToken ct);
    Task<FormQuestionsResponse> FormQuestionsAsync(FormQuestionsRequest request, CancellationToken ct);
    /// <summary>v1.7.6 语音转文字（Qwen3-ASR-Flash）。AI 不可用抛错，咽喉抓取。</summary>
    Task<SpeechToTextResponse> SpeechToTextAsync(SpeechToTextRequest request, CancellationToken ct);
    /// <summary>
    /// v2.0 image document analysis — multimodal, E1 layer. input_image is ONE complete
    /// image; evidence spans come back as FIELD_NOT_FOUND or character buckets, never pixel
    /// coordinates.
    /// </summary>
    Task<AnalyzeDocumentResponse> AnalyzeImageAsync(AnalyzeImageRequest request, CancellationToken ct);
    /// <summary>
    /// v3.1 credential-image entry: like <see cref="AnalyzeImageAsync"/> but also tags
    /// image_category (IDENTITY_PHOTO / CERTIFICATE_PHOTO / APPLICATION_MATERIAL / SCREENSHOT / OTHER), deriving
    /// extracted_info from the classification. image_category is a DocumentCategory sentinel value, nothing else.
    /// </summary>
    Task<ImageIntelligenceResponse> AnalyzeImageIntelligenceAsync(AnalyzeImageRequest request, CancellationToken ct);
    /// <summary>
    /// v2.3 链路 D Polish — runs AFTER left_empty and BEFORE the E5 ledger.
    /// string-in / string-out_text; Rust Router never sees field_key, the six-enum, the ledger,
    /// evidence_source_ids, fill_item_id, pages, or any Mapper type.
    /// </summary>
    Task<PolishResponse> PolishAsync(PolishRequest request, CancellationToken ct);
    /// <summary>
    /// v1.7：多页整份 Workflow 表单页图一次性解析（AI_DIRECT_SEMANTIC）。两次调用——
    /// 先识别推演链各步骤、带边界坐标的答案区域候选（<c>semantic_answer_zones</c>）、整页字段
    /// 语义（<c>semantic_fields</c>），再逐页做 VLM 标点/勾选/证件面等增强。Tier 1 显式勾选
    /// （VERIFIED）与 Tier 3 推断（PROPOSED）分层；整页 parser 必须用当前
    /// <c>PostProcessVersion</c> 重建——跨 <c>AiFormFieldMap.schema_version</c> 的结果不承认。
    /// 任一调用解析失败 → 降级为逐页语义
    /// （<see cref="VisualDocumentParseRequest.UseSemanticFallback"/>），绝不展示坏编号：表单管线内的
    /// 文件会触发整页重建（<see cref="FormPipelineContext.SemanticFallback"/>），未知文件则由可选
    /// 文本 hint 撑腰，都不行才留 UNKNOWN；再不行 <see cref="VisualDocumentParser.ParseAsync"/>
    /// 整体失败交确定性链路兜底。
    /// </summary>
    Task<VisualDocumentParseResponse> VisualDocumentParsingAsync(VisualDocumentParseRequest request, CancellationToken ct);
    /// <summary>v1.7.6 扫描件语义补全（两阶段续跑的第二阶段）。</summary>
    Task<ScannedSemanticResponse> ScannedSemanticAsync(ScannedSemanticRequest request, CancellationToken ct);
    /// <summary>
    /// Checks the connection before AI features are used.
    /// </summary>
    Task<ConnectionTestResult> TestConnectionAsync(CancellationToken ct);
}
