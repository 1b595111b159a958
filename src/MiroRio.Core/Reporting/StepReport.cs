using System.Text.Json.Serialization;
using MiroRio.Core.Setup;

namespace MiroRio.Core.Reporting;

/// <summary>One step's declared result in the report (snake_case).</summary>
public sealed record StepReport(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("state")] StepState State,
    [property: JsonPropertyName("version")] string? Version,
    [property: JsonPropertyName("error_code")] string? ErrorCode,
    [property: JsonPropertyName("duration_ms")] long DurationMs);
