using MiroRio.Core.Api;
using MiroRio.Core.Platform;
namespace MiroRio.Core.Setup;
/// <summary>Does the actual bootstrap work for a setup run — shell
/// commands, HTTP-API-key prompts, browser OAuth, file writes.</summary>
public interface ISetupStepRunner
{
    /// <summary>Single-walk gate for a setup run: exactly one acquisition may be
    /// held per instance; a second acquisition fails.</summary>
    Task<IDisposable> AcquireExclusiveAsync(CancellationToken ct = default);

    /// <summary>The shared step context every bootstrap action runs against.</summary>
    StepContext Context { get; }

    /// <summary>Records the activated <paramref name="plan"/> on the run's context.</summary>
    void ActivatePlan(SetupPlan plan);

    /// <summary>A step's read-only probe over the same executable and
    /// arguments execution uses, without installing or configuring anything.</summary>
    Task<StepOutcome> DetectAsync(SetupStepDescriptor step, CancellationToken ct = default);

    /// <summary>The command lines the step would run, built from the same
    /// commands execution launches, so a real command can't drift from the
    /// plan the user reviewed.</summary>
    IReadOnlyList<string> PlannedCommands(SetupStepDescriptor step);

    /// <summary>Runs one step's selected strategy (configure/install/prompt/openBrowser)
    /// over the descriptor's executable and argument vector.</summary>
    Task<StepOutcome> ExecuteAsync(SetupStepDescriptor step,
        IProgress<string>? log, CancellationToken ct = default);
}
