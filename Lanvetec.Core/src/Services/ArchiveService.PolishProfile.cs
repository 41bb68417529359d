/*
 * Request and response for polishing a field's user text using supporting facts, an optional
 * length hint and an optional style instruction; the response text may be null.
 */
using Lanvetec.Core.AI;

namespace Lanvetec.Core.Services;

public sealed class PolishRequest
{
    public string FieldName { get; set; } = "";
    public string UserText { get; set; } = "";
    public List<FactSummary> Facts { get; set; } = new();
    public int? MaxLengthHint { get; set; }
    public string? StyleInstruction { get; set; }
}

public sealed class PolishResponse
{
    public string? Text { get; set; }
}
