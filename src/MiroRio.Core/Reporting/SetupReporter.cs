/*
 * Builds a setup run's report at call time and either submits it through the report service or
 * returns it as JSON. BuildAsync first collects machine info, then environment and tooling,
 * network, and environment variables one after another. It then passes them, with the engine's
 * current context and results, to SetupReportBuilder. The three optional collectors are skipped
 * when not supplied, and a failure in any of them only blanks its section while cancellation still
 * propagates. Machine info has no such guard, so an exception there ends the build.
 */
using MiroRio.Core.Diagnostics;
using MiroRio.Core.Setup;

namespace MiroRio.Core.Reporting;

/// <summary>Collects the diagnostics and the engine's snapshot, and submits the report of one setup run.</summary>
public sealed class SetupReporter : ISetupReporter
{
    /// <summary>
    /// The engine is read when a report is built, not at construction, so the report reflects its
    /// Context and Results at that moment.
    /// </summary>
    private readonly SetupEngine engine;
    private readonly IMachineInfoProvider machineInfo;
    private readonly IReportService reports;
    private readonly string clientVersion;
    /// <summary>
    /// The three nullable collaborators are optional; when absent, their sections are null and are
    /// omitted from the JSON.
    /// </summary>
    private readonly IEnvironmentInfoProvider? environmentInfo;
    private readonly INetworkProbe? networkProbe;
    private readonly IEnvironmentVariablesProvider? environmentVariables;

    public SetupReporter(
        SetupEngine engine,
        IMachineInfoProvider machineInfo,
        IReportService reports,
        string clientVersion,
        IEnvironmentInfoProvider? environmentInfo = null,
        INetworkProbe? networkProbe = null,
        IEnvironmentVariablesProvider? environmentVariables = null)
    {
        this.engine = engine;
        this.machineInfo = machineInfo;
        this.reports = reports;
        this.clientVersion = clientVersion;
        this.environmentInfo = environmentInfo;
        this.networkProbe = networkProbe;
        this.environmentVariables = environmentVariables;
    }

    public async Task<ReportOutcome> ReportAsync(CancellationToken ct = default)
    {
        // Every call builds a fresh report, so two calls may differ in timestamp and collected
        // diagnostics.
        var report = await BuildAsync(ct);
        return await reports.SubmitAsync(report, ct);
    }

    public async Task<string> BuildJsonAsync(CancellationToken ct = default)
        => (await BuildAsync(ct)).ToJson();

    private async Task<SetupReport> BuildAsync(CancellationToken ct)
    {
        var machine = await machineInfo.CollectAsync(ct);
        var (environment, tooling) = await CollectEnvironmentAsync(ct);
        var network = await CollectNetworkAsync(ct);
        var variables = await CollectVariablesAsync(ct);
        // The timestamp is local time with its offset, taken only after every collector has
        // finished.
        return SetupReportBuilder.Build(
            clientVersion,
            machine,
            engine.Context,
            engine.Results,
            DateTimeOffset.Now,
            environment,
            tooling,
            network,
            variables);
    }

    private async Task<EnvironmentVariablesInfo?> CollectVariablesAsync(CancellationToken ct)
    {
        if (environmentVariables is null)
        {
            return null;
        }

        try
        {
            return await environmentVariables.CollectAsync(ct);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so a cancelled token aborts the whole report. This catch
            // must precede the general one, which would otherwise swallow it.
            throw;
        }
        catch (Exception)
        {
            // Any other failure drops only this section and still lets the report be built.
            return null;
        }
    }

    private async Task<(EnvironmentInfo?, ToolingInfo?)> CollectEnvironmentAsync(CancellationToken ct)
    {
        if (environmentInfo is null)
        {
            return (null, null);
        }

        try
        {
            return await environmentInfo.CollectAsync(ct);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            // A failure drops the environment and tooling sections together, because one provider
            // supplies both.
            return (null, null);
        }
    }

    private async Task<NetworkInfo?> CollectNetworkAsync(CancellationToken ct)
    {
        if (networkProbe is null)
        {
            return null;
        }

        try
        {
            return await networkProbe.ProbeAsync(ct);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            // Network failures are handled the same way, leaving the network section null.
            return null;
        }
    }
}
