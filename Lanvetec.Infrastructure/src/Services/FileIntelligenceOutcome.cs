/*
 * Carries the result of analysing one file: the required intelligence result, any record
 * candidates, and whether AI was used, at what cost, and whether the work was deferred.
 */
using Lanvetec.Core.AI;
using Lanvetec.Core.Models;

namespace Lanvetec.Infrastructure.Services;

/// <summary>
/// Result of analysing a single file.
/// </summary>
public sealed class FileIntelligenceOutcome
{
    public required FileIntelligence Intelligence { get; init; }
    public List<RecordCandidate> Records { get; init; } = new();
    public bool AiUsed { get; set; }
    public string Model { get; init; } = "";
    public double AiCostCny { get; set; }
    public bool Deferred { get; set; }
}
