/*
 * Carries a credit balance together with a tag naming its source, which defaults to "account_me".
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lanvetec.Infrastructure.Studio;

public sealed class StudioBalance
{
    public double Balance { get; set; }
    public string Source { get; set; } = "account_me";
}
