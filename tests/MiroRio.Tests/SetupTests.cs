using MiroRio.Core.Platform;
using MiroRio.Core.Setup;

namespace MiroRio.Tests;

public sealed class SetupTests
{
    [Fact]
    public async Task Engine_records_each_outcome_and_allows_one_acquisition_at_a_time()
    {
        var engine = new SetupEngine([new FixedStep(StepIds.Git, StepState.Missing)], new PlatformOps(Path.GetTempPath()));
        var git = SetupStepCatalog.All.Single(step => step.Id == StepIds.Git);

        var outcome = await engine.DetectAsync(git);

        Assert.Equal(StepState.Missing, outcome.State);
        Assert.Same(outcome, engine.Results[StepIds.Git].Outcome);
        using (await engine.AcquireExclusiveAsync())
        {
            await Assert.ThrowsAsync<InvalidOperationException>(() => engine.AcquireExclusiveAsync());
        }
        using var again = await engine.AcquireExclusiveAsync();
    }

    private sealed class FixedStep(string id, StepState state) : ISetupStep
    {
        public string Id => id;
        public IReadOnlyList<string> PlannedCommands(StepContext context) => [];
        public Task<StepOutcome> DetectAsync(StepContext context, CancellationToken ct) => Task.FromResult(new StepOutcome(state, "fixed"));
        public Task<StepOutcome> ExecuteAsync(StepContext context, IProgress<string>? log, CancellationToken ct) => DetectAsync(context, ct);
    }
}
