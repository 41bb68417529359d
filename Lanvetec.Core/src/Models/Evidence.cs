/*
 * One quoted location that supports a Fact, linked by FactId and FileId, with page, sheet, cell,
 * excerpt and confidence; it mirrors RecordEvidence, but for facts.
 */
namespace Lanvetec.Core.Models;

public sealed class Evidence
{
    public long EvidenceId { get; set; }
    public long FactId { get; set; }
    public long FileId { get; set; }
    public string FileName { get; set; } = "";
    public int? Page { get; set; }
    public string? Sheet { get; set; }
    public string? Cell { get; set; }
    public string? EvidenceText { get; set; }
    public double Confidence { get; set; }
}
