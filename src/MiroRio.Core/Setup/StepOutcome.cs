namespace MiroRio.Core.Setup;
/// <summary>The result of one probe or execution: the state, a detail line for the
/// card, the detected version and the standard error code that goes into the report.</summary>
public sealed record StepOutcome(StepState State, string Detail, string? Version = null, string? ErrorCode = null);

/// <summary>The last outcome of a step and how long it took, as reported.</summary>
public sealed record StepResult(StepOutcome Outcome, long DurationMs);
