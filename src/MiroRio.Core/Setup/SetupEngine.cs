using System.Collections.Concurrent;
using System.Diagnostics;
using MiroRio.Core.Api;
using MiroRio.Core.Platform;
namespace MiroRio.Core.Setup;
/// <summary>Runs the steps by descriptor id over one shared <see cref="StepContext"/> and
/// keeps the last outcome and duration of each for the report.</summary>
public sealed class SetupEngine : ISetupStepRunner
{
    private readonly IReadOnlyDictionary<string, ISetupStep> _steps;
    private readonly ConcurrentDictionary<string, StepResult> _results = new();
    private readonly SemaphoreSlim _gate = new(1, 1);

    public SetupEngine(IEnumerable<ISetupStep> steps, IPlatformOps ops)
    {
        // ToDictionary throws on a duplicate Id, so each step id maps to exactly one
        // implementation.
        _steps = steps.ToDictionary(step => step.Id);
        Context = new StepContext(ops);
    }

    public StepContext Context { get; }

    /// <summary>Last outcome of every step run so far, by step id.</summary>
    public IReadOnlyDictionary<string, StepResult> Results => _results;

    public async Task<IDisposable> AcquireExclusiveAsync(CancellationToken ct = default)
    {
        // The zero timeout makes a second caller fail at once instead of queuing behind the
        // running operation.
        if (!await _gate.WaitAsync(TimeSpan.Zero, ct))
            throw new InvalidOperationException("另一個設定作業正在進行中。");
        return new Lease(_gate);
    }

    public void ActivatePlan(SetupPlan plan) => Context.ActivePlan = plan;

    /// <summary>
    /// The indexer throws KeyNotFoundException when no registered step has this descriptor's id.
    /// </summary>
    public Task<StepOutcome> DetectAsync(SetupStepDescriptor step, CancellationToken ct = default) =>
        RecordAsync(step, () => _steps[step.Id].DetectAsync(Context, ct));

    public IReadOnlyList<string> PlannedCommands(SetupStepDescriptor step) =>
        _steps[step.Id].PlannedCommands(Context);

    /// <summary>
    /// Steps take a non-null log, so a throwaway Progress is passed when the caller gives none.
    /// </summary>
    public Task<StepOutcome> ExecuteAsync(SetupStepDescriptor step, IProgress<string>? log, CancellationToken ct = default) =>
        RecordAsync(step, () => _steps[step.Id].ExecuteAsync(Context, log ?? new Progress<string>(), ct));

    private async Task<StepOutcome> RecordAsync(SetupStepDescriptor step, Func<Task<StepOutcome>> run)
    {
        var stopwatch = Stopwatch.StartNew();
        // If run throws, nothing is recorded and the step's previous result stays.
        var outcome = await run();
        _results[step.Id] = new StepResult(outcome, stopwatch.ElapsedMilliseconds);
        return outcome;
    }

    private sealed class Lease(SemaphoreSlim gate) : IDisposable
    {
        private int _released;

        public void Dispose()
        {
            // Exchange lets a repeated Dispose release the gate only once. A second Release would
            // admit two operations at the same time.
            if (Interlocked.Exchange(ref _released, 1) == 0) gate.Release();
        }
    }
}
