namespace Lanvetec.Core.Services;

/// <summary>
/// Outcome of a batch credit preflight.
/// </summary>
public sealed class BatchBillingGateResult
{
    /// <summary>
    /// Proceed and Paused are separate flags, so a caller must check both rather than infer one
    /// from the other.
    /// </summary>
    public bool Proceed { get; init; }

    public bool Paused { get; init; }

    /// <summary>
    /// Message has no initializer, so it stays null unless the producer sets it.
    /// </summary>
    public string Message { get; init; }
}
