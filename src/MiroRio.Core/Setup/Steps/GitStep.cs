/*
 * Gets git installed, sets the global user name and email, keeps an ed25519 key at
 * ~/.ssh/id_ed25519, and checks an SSH login to GitHub. DetectAsync checks these in order and
 * stops at the first gap. When the SSH output yields a username, the step is Ok and the name goes
 * into context.GitHubUsername for GitHubAccountStep. ExecuteAsync installs git if it is missing
 * and writes the profile's name and email when a profile exists. It generates a key only when the
 * public key file is absent. It ends by calling DetectAsync, whose outcome becomes the step's
 * result.
 */
using MiroRio.Core.Platform;

namespace MiroRio.Core.Setup.Steps;

/// <summary>
/// Git 使用者資訊與一把 ed25519 金鑰。
/// 金鑰存放在固定檔名 id_ed25519，下次重跑會看見它而不是另外反覆產生。
/// </summary>
public sealed class GitStep : ISetupStep
{
    /// <summary>
    /// Target of the `ssh -T` test. GitHub answers it with a greeting that names the account, and
    /// ParseGitHubUsername reads the username from the combined output.
    /// </summary>
    private const string SshHost = "git@github.com";

    public string Id => StepIds.Git;

    public IReadOnlyList<string> PlannedCommands(StepContext context)
    {
        // These placeholders appear only in preview text; ExecuteAsync skips the config commands
        // entirely when Profile is null.
        var email = context.Profile?.Email ?? "<你的 email>";
        var name = context.Profile?.Name ?? "<你的名字>";
        var key = PrivateKeyPath(context);

        var installGit = context.Ops.Platform == OsPlatform.Windows
            ? "winget install --id Git.Git -e --accept-source-agreements --accept-package-agreements"
            : "xcode-select --install";

        return
        [
            $"{installGit}    # 若 git 已安裝則略過",
            $"git config --global user.name \"{name}\"",
            $"git config --global user.email \"{email}\"",
            $"ssh-keygen -t ed25519 -C \"{email}\" -N \"\" -f \"{key}\"    # 若金鑰已存在則略過",
            $"ssh -o StrictHostKeyChecking=accept-new -T {SshHost}",
        ];
    }

    public async Task<StepOutcome> DetectAsync(StepContext context, CancellationToken ct)
    {
        var ops = context.Ops;

        // Any failure of `git --version` is reported as not installed, and Classify supplies the
        // error code.
        var version = await ops.RunAsync("git", ["--version"], ct: ct);
        if (!version.Success)
        {
            return new StepOutcome(StepState.Missing, "尚未安裝 Git。", ErrorCode: ToolOutput.Classify(version));
        }

        // The parsed version is carried on every later outcome of this method.
        var parsedVersion = ToolOutput.ParseVersion(version.CombinedOutput);

        var name = await ConfigValueAsync(ops, "user.name", ct);
        var email = await ConfigValueAsync(ops, "user.email", ct);
        // ConfigValueAsync returns null both for a failed command and for a blank value, so either
        // case counts as missing.
        if (name is null || email is null)
        {
            return new StepOutcome(StepState.Missing, "Git 已安裝，但尚未設定 user.name / user.email。", parsedVersion);
        }

        // The login test runs before the key-file check. Any key the ssh client offers that yields
        // a username is therefore accepted as Ok.
        var test = await AuthenticateAsync(ops, ct);
        var username = ToolOutput.ParseGitHubUsername(test.CombinedOutput);
        if (username is not null)
        {
            context.GitHubUsername = username;
            return new StepOutcome(StepState.Ok, $"已連線 GitHub（{username}）", parsedVersion);
        }

        // Reached only when no username was parsed; a missing public key is reported before the
        // SSH error is classified.
        if (!ops.FileExists(PublicKeyPath(context)))
        {
            return new StepOutcome(StepState.Missing, "尚未產生 SSH 金鑰。", parsedVersion);
        }

        // PublicKeyDenied means a key exists but GitHub rejected it, so the user must add the
        // public key. Any other code, including null, yields Failed with the summarized output.
        var errorCode = ToolOutput.Classify(test);
        return errorCode == ToolOutput.PublicKeyDenied
            ? new StepOutcome(StepState.NeedsUserAction, "SSH 金鑰還沒加到 GitHub 帳號，請複製公鑰後貼到 GitHub 設定頁。", parsedVersion, errorCode)
            : new StepOutcome(StepState.Failed, ToolOutput.Summarize(test.CombinedOutput), parsedVersion, errorCode);
    }

    public async Task<StepOutcome> ExecuteAsync(StepContext context, IProgress<string> log, CancellationToken ct)
    {
        var ops = context.Ops;

        // InstallGitAsync returns null when git is usable afterwards, and the flow continues. A
        // non-null outcome ends the step there.
        var version = await ops.RunAsync("git", ["--version"], ct: ct);
        if (!version.Success)
        {
            var install = await InstallGitAsync(context, log, ct);
            if (install is not null)
            {
                return install;
            }
        }

        if (context.Profile is { } profile)
        {
            log.Report("設定 git user.name / user.email…");
            // The exit codes of these config calls are not checked; the final DetectAsync reports
            // any value that is still missing.
            await ops.RunAsync("git", ["config", "--global", "user.name", profile.Name], ct: ct);
            await ops.RunAsync("git", ["config", "--global", "user.email", profile.Email], ct: ct);
        }
        else
        {
            log.Report("尚未登入，略過 git 使用者資訊設定。");
        }

        var keyPath = PrivateKeyPath(context);
        // Presence is judged by the .pub file, while ssh-keygen is given the private path with -f.
        // An existing key is never regenerated.
        if (!ops.FileExists(PublicKeyPath(context)))
        {
            var email = context.Profile?.Email ?? "mirorio";
            log.Report("產生 ed25519 SSH 金鑰…");

            // -N "" 與 -f 必須用獨立的 argument 傳入；不能塞進單一字串，否則 Process API 會把引號當成字面字元。
            var keygen = await ops.RunAsync(
                "ssh-keygen",
                ["-t", "ed25519", "-C", email, "-N", "", "-f", keyPath],
                log: log,
                ct: ct);

            if (!keygen.Success)
            {
                return new StepOutcome(StepState.Failed, ToolOutput.Summarize(keygen.CombinedOutput),
                    ErrorCode: ToolOutput.Classify(keygen));
            }
        }
        else
        {
            log.Report("SSH 金鑰已存在，保留不覆寫。");
        }

        log.Report($"測試 SSH 連線至 {SshHost}…");
        // The step's result is whatever DetectAsync finds. It is Ok only when the SSH login yields
        // a username.
        return await DetectAsync(context, ct);
    }

    /// <summary>Windows: winget。macOS: xcode-select --install（使用者按視窗確認後重跑）。</summary>
    private static async Task<StepOutcome?> InstallGitAsync(
        StepContext context, IProgress<string> log, CancellationToken ct)
    {
        var ops = context.Ops;

        if (ops.Platform == OsPlatform.Windows)
        {
            log.Report("以 winget 安裝 Git…");
            var install = await ops.RunAsync(
                "winget",
                ["install", "--id", "Git.Git", "-e", "--accept-source-agreements", "--accept-package-agreements"],
                log: log,
                ct: ct);

            if (!install.Success)
            {
                // A failing winget run still counts as success if git now runs. Only when both
                // checks fail is the winget output reported as Failed.
                var recheck = await ops.RunAsync("git", ["--version"], ct: ct);
                if (!recheck.Success)
                {
                    return new StepOutcome(StepState.Failed,
                        ToolOutput.Summarize(install.CombinedOutput),
                        ErrorCode: ToolOutput.Classify(install));
                }
            }

            return null;
        }

        log.Report("要求安裝 Xcode Command Line Tools…");
        // The xcode-select result is ignored. Off Windows, this path always returns
        // NeedsUserAction, and the next run's `git --version` decides whether git is installed.
        await ops.RunAsync("xcode-select", ["--install"], ct: ct);
        return new StepOutcome(StepState.NeedsUserAction,
            "已開啟 Xcode Command Line Tools 安裝視窗，請按「安裝」完成後再執行這一步。");
    }

    private static async Task<string?> ConfigValueAsync(IPlatformOps ops, string key, CancellationToken ct)
    {
        var result = await ops.RunAsync("git", ["config", "--global", key], ct: ct);
        // `git config --global` for an unset key does not succeed, so it yields null just like an
        // empty value does.
        var value = result.StandardOutput.Trim();
        return result.Success && value.Length > 0 ? value : null;
    }

    private static Task<ProcessResult> AuthenticateAsync(IPlatformOps ops, CancellationToken ct)
        => ops.RunAsync("ssh", ["-o", "StrictHostKeyChecking=accept-new", "-T", SshHost], ct: ct);

    /// <summary>
    /// Public overloads over IPlatformOps let callers without a StepContext locate the key; the
    /// private overloads below forward context.Ops.
    /// </summary>
    public static string PrivateKeyPath(IPlatformOps ops)
        => ops.HomePath(".ssh", "id_ed25519");

    public static string PublicKeyPath(IPlatformOps ops)
        => PrivateKeyPath(ops) + ".pub";

    private static string PrivateKeyPath(StepContext context) => PrivateKeyPath(context.Ops);

    private static string PublicKeyPath(StepContext context) => PublicKeyPath(context.Ops);
}
