/*
 * Carries the outcome of FormInputNormalizer.NormalizeAsync. It holds the route in Kind, the
 * template, text or page images for that route, and messages for the user.
 */
using Lanvetec.Core.Models;

namespace Lanvetec.Infrastructure.Forms;

public sealed class NormalizedFormSource
{
    public FormSourceKind Kind { get; set; }
    public string? TemplatePath { get; set; }
    public string? ExtractedText { get; set; }
    public string? UserNotice { get; set; }
    public DocumentOrigin Origin { get; set; }
    public bool IsLarge { get; set; }
    /// <summary>
    /// This is set to the hash-named cache directory before any conversion writes into it.
    /// </summary>
    public string CacheDir { get; set; } = "";
    public List<string> PageImages { get; } = new();
    public string UserMessage { get; set; } = "";
    public string SourceSha256 { get; set; } = "";
}
