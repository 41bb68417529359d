/*
 * Result types for an AI connection test, with latency, model, estimated cost and error details,
 * and for an archive rebuild, with a backup path, counts and a budget-pause flag.
 */
namespace Lanvetec.Core.Services;

public sealed class ConnectionTestResult
{
    public bool Ok { get; set; }
    public long LatencyMs { get; set; }
    public string Model { get; set; } = "";
    public double EstimatedCostCny { get; set; }
    public string? ErrorMessage { get; set; }
    public string? ErrorCode { get; set; }
}

public sealed class RebuildResult
{
    public bool Success { get; set; }
    public string? BackupPath { get; set; }
    public int FilesReanalyzed { get; set; }
    public int NewRecords { get; set; }
    public bool PausedByBudget { get; set; }
    public string? Message { get; set; }
}
