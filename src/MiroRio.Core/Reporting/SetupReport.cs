/*
 * Defines the serialized record of one setup run and the builder that assembles it from machine
 * info, the step context and the engine's per-step results. JsonPropertyName attributes fix the
 * wire names of these records. SerializerOptions applies snake_case to any property without an
 * explicit name, leaves out null values, indents output and writes enums as snake_case strings.
 * SetupReportBuilder.Build takes every input, including the timestamp, as a parameter. Optional
 * diagnostics sections stay null when not passed, so they disappear from the JSON.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using MiroRio.Core.Diagnostics;
using MiroRio.Core.Setup;

namespace MiroRio.Core.Reporting;

/// <summary>The report of one setup run (snake_case on the wire, as the contract has it).</summary>
public sealed record SetupReport(
    [property: JsonPropertyName("event_id")] int? EventId,
    [property: JsonPropertyName("configuration_hash")] string? ConfigurationHash,
    [property: JsonPropertyName("client_version")] string ClientVersion,
    [property: JsonPropertyName("machine_id")] string MachineId,
    [property: JsonPropertyName("hostname")] string Hostname,
    [property: JsonPropertyName("os")] OsInfo Os,
    [property: JsonPropertyName("hardware")] HardwareInfo Hardware,
    [property: JsonPropertyName("environment")] EnvironmentInfo? Environment,
    [property: JsonPropertyName("tooling")] ToolingInfo? Tooling,
    [property: JsonPropertyName("network")] NetworkInfo? Network,
    [property: JsonPropertyName("environment_variables")]
    EnvironmentVariablesInfo? EnvironmentVariables,
    [property: JsonPropertyName("github_username")] string? GitHubUsername,
    [property: JsonPropertyName("steps")] IReadOnlyList<StepReport> Steps,
    [property: JsonPropertyName("reported_at")] DateTimeOffset ReportedAt)
{
    /// <summary>The canonical serializer options (snake_case, nulls left out).</summary>
    public static JsonSerializerOptions SerializerOptions { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower) }
    };

    /// <summary>
    /// Uses the shared options, so nullable fields such as event_id or github_username are omitted
    /// instead of being written as null.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this, SerializerOptions);
}

/// <summary>Builds the report from the context and the engine's results.</summary>
public static class SetupReportBuilder
{
    /// <summary>
    /// Reads the plan, the active steps and the GitHub username from context, and reads the outcome
    /// and duration of each step from results keyed by step id.
    /// </summary>
    public static SetupReport Build(
        string clientVersion,
        MachineInfo machine,
        StepContext context,
        IReadOnlyDictionary<string, StepResult> results,
        DateTimeOffset reportedAt,
        EnvironmentInfo? environment = null,
        ToolingInfo? tooling = null,
        NetworkInfo? network = null,
        EnvironmentVariablesInfo? environmentVariables = null)
    {
        // Steps follow the order of context.ActiveSteps. An active step with no result is reported
        // as Unknown with null version and error code and a duration of 0. Results whose ids are
        // not among the active steps are dropped.
        var steps = context.ActiveSteps.Select(descriptor =>
            results.TryGetValue(descriptor.Id, out var result)
                ? new StepReport(
                    descriptor.Id,
                    result.Outcome.State,
                    result.Outcome.Version,
                    result.Outcome.ErrorCode,
                    result.DurationMs)
                : new StepReport(descriptor.Id, StepState.Unknown, null, null, 0)).ToList();

        // With no active plan, EventId and ConfigurationHash are null and are therefore left out
        // of the JSON.
        return new SetupReport(
            context.ActivePlan?.EventId,
            context.ActivePlan?.ConfigurationHash,
            clientVersion,
            machine.MachineId,
            machine.Hostname,
            machine.Os,
            machine.Hardware,
            environment,
            tooling,
            network,
            environmentVariables,
            context.GitHubUsername,
            steps,
            reportedAt);
    }
}
