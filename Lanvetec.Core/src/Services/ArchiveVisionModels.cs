/*
 * An image analysis request carries a Base64 image, a MIME type that defaults to "image/jpeg", and
 * optional page and document-type hints. The response type adds DocumentType and Summary to
 * ImageIntelligence.
 */
using Lanvetec.Core.Models;

namespace Lanvetec.Core.Services;

/// <summary>Request for image analysis (Base64 payload).</summary>
public sealed class AnalyzeImageRequest
{
    public string FileName { get; set; } = "";
    public string ImageBase64 { get; set; } = "";
    public string MimeType { get; set; } = "image/jpeg";
    public string? PageHint { get; set; }
    public string? DocumentTypeHint { get; set; }
}

/// <summary>UI-facing intelligence DTO (extends <see cref="ImageIntelligence"/>).</summary>
public sealed class ImageIntelligenceResponse : ImageIntelligence
{
    public string? DocumentType { get; set; }
    public string? Summary { get; set; }
}
