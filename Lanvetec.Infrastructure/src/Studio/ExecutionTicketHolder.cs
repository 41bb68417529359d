/*
 * Carries the three ticket values, each starting as an empty string.
 */
namespace Lanvetec.Infrastructure.Studio;

public sealed class ExecutionTicketHolder
{
    public string Ticket { get; set; } = "";

    public string FeatureCode { get; set; } = "";

    public string ReferenceId { get; set; } = "";
}
