using System.Text.Json.Serialization;
using MiroRio.Core.Setup;

namespace MiroRio.Core.Reporting;

/// <summary>Resultado declarado de um passo no relatório (snake_case).</summary>
public sealed record StepReport(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("state")] StepState State,
    [property: JsonPropertyName("version")] string? Version,
    [property: JsonPropertyName("error_code")] string? ErrorCode,
    [property: JsonPropertyName("duration_ms")] long DurationMs);
