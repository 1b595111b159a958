using MiroRio.Core.Platform;

namespace MiroRio.Core.Setup.Steps;

/// <summary>
/// Claude Code CLI：以官方安裝程式安裝，它把 claude 放在 ~/.local/bin，
/// 安裝後由 <see cref="PathRepair"/> 把該資料夾補進 PATH。
/// </summary>
public sealed class ClaudeCodeStep : ISetupStep
{
    private const string WindowsInstaller = "irm https://claude.ai/install.ps1 | iex";

    private const string MacInstaller = "curl -fsSL https://claude.ai/install.sh | bash";

    public string Id => StepIds.ClaudeCode;

    public IReadOnlyList<string> PlannedCommands(StepContext context) =>
        [context.Ops.Platform == OsPlatform.Windows ? WindowsInstaller : MacInstaller];

    public async Task<StepOutcome> DetectAsync(StepContext context, CancellationToken ct)
    {
        // Any non-success, including claude not being on PATH, counts as Missing. The classified
        // error code goes into the report.
        var result = await context.Ops.RunAsync("claude", ["--version"], ct: ct);
        if (!result.Success)
        {
            return new StepOutcome(StepState.Missing, "尚未安裝 Claude Code CLI。", ErrorCode: ToolOutput.Classify(result));
        }

        var version = ToolOutput.ParseVersion(result.CombinedOutput);
        return new StepOutcome(StepState.Ok, version is null ? "已安裝。" : $"已安裝 {version}。", version);
    }

    public async Task<StepOutcome> ExecuteAsync(StepContext context, IProgress<string> log, CancellationToken ct)
    {
        var command = PlannedCommands(context)[0];
        log.Report($"執行：{command}");
        var install = await context.Ops.RunShellAsync(command, log: log, ct: ct);
        // This runs even when the installer failed. A claude already in ~/.local/bin but not on
        // PATH then becomes reachable for the re-probe.
        await PathRepair.EnsureOnUserPathAsync(context, context.Ops.HomePath(".local", "bin"), ct, log);

        var afterwards = await DetectAsync(context, ct);
        // The re-probe decides. A failed installer that leaves a working claude is Ok. A
        // successful install that still can't be found returns the re-probe's Missing.
        return afterwards.State == StepState.Ok || install.Success
            ? afterwards
            : new StepOutcome(StepState.Failed, ToolOutput.Summarize(install.CombinedOutput), ErrorCode: ToolOutput.Classify(install));
    }
}
