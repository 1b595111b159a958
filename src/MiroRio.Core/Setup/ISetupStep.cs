using MiroRio.Core.Platform;
namespace MiroRio.Core.Setup;
/// <summary>One bootstrap step: probe "is it there", plan the commands it would
/// run, and perform the install.</summary>
public interface ISetupStep
{
    /// <summary>The plan's step id this implementation handles.</summary>
    string Id { get; }

    /// <summary>The exact commands this step would run (the step card's "plan" lines).</summary>
    IReadOnlyList<string> PlannedCommands(StepContext context);

    /// <summary>The read-only "does this need doing?" probe. <see cref="StepState.Ok"/> means skip, no command, no
    /// pre-click; anything else means the card's primary button runs
    /// <see cref="ExecuteAsync"/> (which re-probes before acting).</summary>
    Task<StepOutcome> DetectAsync(StepContext context, CancellationToken ct);

    /// <summary>Performs the install. Must be idempotent and safe to re-run
    /// (re-run is the only retry).</summary>
    Task<StepOutcome> ExecuteAsync(StepContext context, IProgress<string>? log, CancellationToken ct);
}
