/*
 * Holds the result of a per-file credit gate, proceed or paused, with a message, a ticket and
 * references. CreditBatchItem is one file's input to a batch estimate and defaults to text ingest
 * with one page.
 */
namespace Lanvetec.Core.Services;

public sealed class FileBillingGateResult
{
    public bool Proceed { get; init; }
    public bool Paused { get; init; }
    public string Ticket { get; init; } = "";
    public string Message { get; init; }
    public string FeatureCode { get; init; } = "";
    public string ReferenceId { get; init; } = "";
    public object? Session { get; init; }
}

public sealed class CreditBatchItem
{
    public string FeatureCode { get; set; } = "archive_ingest_text";
    public double EstimatedAiCostCny { get; set; }
    public bool Cached { get; set; }
    public int Pages { get; set; } = 1;
}
