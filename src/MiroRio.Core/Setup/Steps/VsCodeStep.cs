/*
 * Treats VS Code as installed when `code --version` succeeds or, failing that, when a known
 * install directory exists. On Windows, installation uses winget. Elsewhere, curl downloads the
 * universal archive into $TMPDIR and ditto extracts it to /Applications, falling back to
 * ~/Applications if that fails. Each install path ends by re-running detection, which decides the
 * final state, unless the download or both extractions fail first.
 */
using MiroRio.Core.Platform;

namespace MiroRio.Core.Setup.Steps;

/// <summary>
/// VS Code（不是硬性依賴）。
/// <para>
/// Windows 走 `winget install --id Microsoft.VisualStudioCode`（只用官方來源，不走 Chocolatey）。
/// </para>
/// <para>
/// macOS 直接下載 universal 壓縮檔並用 ditto 解壓到 `/Applications`——不走 Homebrew cask
/// （它需先裝 Homebrew）。
/// </para>
/// </summary>
public sealed class VsCodeStep : ISetupStep
{
    /// <summary>`darwin-universal` = arm64 與 x64 通用。</summary>
    private const string MacDownloadUrl = "https://update.code.visualstudio.com/latest/darwin-universal/stable";

    /// <summary>
    /// Combined with BundleName, this gives the system bundle path that InstallLocations checks and
    /// the first extraction target.
    /// </summary>
    private const string SystemApplications = "/Applications";

    private const string BundleName = "Visual Studio Code.app";

    public string Id => StepIds.VsCode;

    /// <summary>
    /// This list is only displayed, and its third entry is just a shell comment naming the fallback
    /// target. ExecuteAsync builds its commands separately, so any change must be made in both
    /// places.
    /// </summary>
    public IReadOnlyList<string> PlannedCommands(StepContext context) =>
        context.Ops.Platform == OsPlatform.Windows
            ? ["winget install --id Microsoft.VisualStudioCode -e --accept-source-agreements --accept-package-agreements"]
            :
            [
                $"curl -fsSL -o \"$TMPDIR/vscode.zip\" {MacDownloadUrl}",
                $"ditto -x -k \"$TMPDIR/vscode.zip\" \"{SystemApplications}\"",
                $"# 若 {SystemApplications} 無法寫入，改裝到 {UserApplications(context)}",
            ];

    public async Task<StepOutcome> DetectAsync(StepContext context, CancellationToken ct)
    {
        var ops = context.Ops;

        // Happy path：命令列可用（新裝的 VS Code 會自動加進 PATH；winget 亦然）。
        var result = await ops.RunAsync("code", ["--version"], ct: ct);
        // ParseVersion may return null; the outcome is then still Ok, but without a version.
        if (result.Success)
        {
            var version = ToolOutput.ParseVersion(result.CombinedOutput);
            return new StepOutcome(StepState.Ok, version is null ? "已安裝。" : $"已安裝 {version}。", Version: version);
        }

        // 命令列不在 PATH ≠ 沒裝：查各平台的安裝位置。
        foreach (var location in InstallLocations(context))
        {
            // The folder existing is enough for Ok, and this path reports no version.
            if (ops.DirectoryExists(location))
            {
                return new StepOutcome(StepState.Ok, $"已安裝於 {location}。");
            }
        }

        // The error code comes from the failed `code --version` run, for example CommandNotFound
        // when the command is missing.
        return new StepOutcome(StepState.Missing, "尚未安裝。", ErrorCode: ToolOutput.Classify(result));
    }

    public async Task<StepOutcome> ExecuteAsync(StepContext context, IProgress<string> log, CancellationToken ct)
    {
        var ops = context.Ops;
        if (ops.Platform == OsPlatform.Windows)
        {
            // The planned text is only logged; the argument array below is what actually runs.
            var command = PlannedCommands(context)[0];
            log.Report($"執行：{command}");
            var install = await ops.RunAsync(
                "winget",
                ["install", "--id", "Microsoft.VisualStudioCode", "-e", "--accept-source-agreements", "--accept-package-agreements"],
                log: log,
                ct: ct);

            // A successful detection overrides a non-zero winget exit. Only a failed winget with a
            // failed detection gives Failed.
            var afterwards = await DetectAsync(context, ct);
            if (afterwards.State == StepState.Ok)
            {
                return afterwards;
            }

            if (!install.Success)
            {
                return new StepOutcome(StepState.Failed, ToolOutput.Summarize(install.CombinedOutput), ErrorCode: ToolOutput.Classify(install));
            }

            return afterwards;
        }

        log.Report("下載 VS Code（universal）…");
        // With -f, curl turns an HTTP error response into a failing exit, so a bad download stops
        // here instead of passing an error page to ditto.
        var download = await ops.RunShellAsync($"curl -fsSL -o \"$TMPDIR/vscode.zip\" {MacDownloadUrl}", log: log, ct: ct);
        if (!download.Success)
        {
            return new StepOutcome(StepState.Failed, "下載失敗：" + ToolOutput.Summarize(download.CombinedOutput), ErrorCode: ToolOutput.Classify(download));
        }

        log.Report($"解壓縮到 {SystemApplications}…");
        // Extraction output is not streamed to the log. Any failure here, for example an
        // unwritable /Applications, triggers the per-user retry.
        var extract = await ops.RunShellAsync($"ditto -x -k \"$TMPDIR/vscode.zip\" \"{SystemApplications}\"", log: null, ct: ct);
        if (!extract.Success)
        {
            var target = UserApplications(context);
            log.Report($"無法寫入 {SystemApplications}，改裝到 {target}…");
            // mkdir -p creates ~/Applications when it is missing, and && stops before ditto if
            // mkdir fails.
            extract = await ops.RunShellAsync($"mkdir -p \"{target}\" && ditto -x -k \"$TMPDIR/vscode.zip\" \"{target}\"", log: null, ct: ct);
            if (!extract.Success)
            {
                return new StepOutcome(StepState.Failed, "解壓縮失敗：" + ToolOutput.Summarize(extract.CombinedOutput), ErrorCode: ToolOutput.Classify(extract));
            }
        }

        // `code` may not be on this process's PATH yet, so DetectAsync can succeed through its
        // directory check.
        return await DetectAsync(context, ct);
    }

    private static IEnumerable<string> InstallLocations(StepContext context)
    {
        // Per-user folder first, then both Program Files folders; detection stops at the first
        // that exists.
        if (context.Ops.Platform == OsPlatform.Windows)
        {
            yield return context.Ops.HomePath("AppData", "Local", "Programs", "Microsoft VS Code");
            yield return @"C:\Program Files\Microsoft VS Code";
            yield return @"C:\Program Files (x86)\Microsoft VS Code";
            yield break;
        }

        yield return $"{SystemApplications}/{BundleName}";
        yield return UserApplications(context) + "/" + BundleName;
    }

    private static string UserApplications(StepContext context) => context.Ops.HomePath("Applications");
}
