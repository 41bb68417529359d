/*
 * A keyed value under a category, with an optional normalized form, optional start and end dates
 * kept as strings, a confidence and a verification status.
 */
namespace Lanvetec.Core.Models;

public sealed class Fact
{
    public long FactId { get; set; }
    public string Category { get; set; } = "";
    public string Key { get; set; } = "";
    public string Value { get; set; } = "";
    public string? NormalizedValue { get; set; }
    public string? StartDate { get; set; }
    public string? EndDate { get; set; }
    public double Confidence { get; set; }
    public FactStatus VerificationStatus { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
