/*
 * Decides whether a Python 3 interpreter of version 3.9 or later is usable, and installs one on
 * request. Detection runs each PATH candidate with --version, skips Windows Store stubs and keeps
 * the highest parsed version. If nothing usable answers, a second pass runs on Windows only: it
 * probes resolved paths and standard install folders, and it adds the folder of an interpreter it
 * finds to the process PATH. Judge turns a command and a version into the step outcome. Execution
 * runs winget on Windows or xcode-select elsewhere, then re-detects, and that detection decides
 * the state reported.
 */
using MiroRio.Core.Platform;

namespace MiroRio.Core.Setup.Steps;

/// <summary>
/// Python 安裝：確認解譯器存在且版本 ≥ 3.9。protocol 不寫
/// 機器專屬路徑，因此以 `python3`/`python` 在 PATH 上查找，不硬編路徑。
/// </summary>
public sealed class PythonStep : ISetupStep
{
    public string Id => StepIds.Python;

    /// <summary>
    /// Comparison follows System.Version rules: 3.9.6 counts as at least 3.9, while 3.8.10 is too
    /// old. Its Minor value (9) is also the lowest folder minor that WindowsInstallLocations
    /// probes.
    /// </summary>
    public static readonly Version MinimumVersion = new(3, 9);

    /// <summary>
    /// 列舉 3.x 次版本的上限。列舉時從這裡往下試，比寫固定範圍耐用：新版一出就會被掃到，不用改程式。
    /// </summary>
    private const int NewestKnownMinor = 20;

    /// <remarks>
    /// `InstallLauncherAllUsers=0` 給使用者安裝時必須指定，否則 winget 因為永遠需要 UAC 而
    /// 直接拒絕這條路線（`--scope` 只對 winget 自己的安裝資料夾生效，不含 .exe 安裝器的政策）。
    /// </remarks>
    private const string WingetPackage = "Python.Python.3.13";

    /// <summary>
    /// Rebuilt on each access and shared by PlannedCommands and ExecuteAsync, so the logged command
    /// and the executed command stay identical.
    /// </summary>
    private static string[] WingetArguments =>
    [
        "install", "--id", WingetPackage, "-e",
        "--scope", "user",
        "--custom", "Include_launcher=1 InstallLauncherAllUsers=0",
        "--accept-source-agreements", "--accept-package-agreements",
    ];

    /// <summary>
    /// Every non-Windows platform gets the xcode-select plan.
    /// </summary>
    public IReadOnlyList<string> PlannedCommands(StepContext context) =>
        context.Ops.Platform switch
        {
            OsPlatform.Windows => [$"winget {string.Join(' ', WingetArguments)}"],
            _ => ["xcode-select --install"],
        };

    /// <summary>
    /// Public detection passes no log, so an off-path discovery is not reported as progress.
    /// </summary>
    public Task<StepOutcome> DetectAsync(StepContext context, CancellationToken ct) =>
        DetectAsync(context, log: null, ct);

    public async Task<StepOutcome> ExecuteAsync(StepContext context, IProgress<string> log, CancellationToken ct)
    {
        var ops = context.Ops;
        if (ops.Platform == OsPlatform.Windows)
        {
            log.Report("執行：" + PlannedCommands(context)[0]);
            // The winget exit code is not trusted on its own. Detection runs right after, and a
            // usable interpreter wins even if winget reported failure.
            var install = await ops.RunAsync("winget", WingetArguments, log: log, ct: ct);
            var afterward = await DetectAsync(context, log, ct);
            if (afterward.State == StepState.Ok)
            {
                return afterward;
            }

            // Reaching this line means detection is not Ok. A failed install then becomes Failed
            // with a one-line summary and a classified code. A successful install instead returns
            // the detection outcome, for example PathNotRefreshed.
            if (!install.Success)
            {
                return new StepOutcome(StepState.Failed, ToolOutput.Summarize(install.CombinedOutput), ErrorCode: ToolOutput.Classify(install));
            }

            return afterward;
        }

        log.Report("執行：xcode-select --install（請在跳出的視窗按「安裝」）");
        // The xcode-select result is ignored. The installation finishes in a dialog, so a non-Ok
        // re-detection becomes NeedsUserAction rather than Failed.
        await ops.RunAsync("xcode-select", ["--install"], log: log, ct: ct);
        var after = await DetectAsync(context, log, ct);
        return after.State == StepState.Ok
            ? after
            : new StepOutcome(StepState.NeedsUserAction, "已要求安裝 Xcode Command Line Tools。完成後請重新檢測。");
    }

    /// <summary>`python3` 不可信：微軟商店可能裝過一個指向 Store 的捷徑而讓 PATH 不為空——
    /// 使用者未裝 Python 仍會卡「需要動作」，與報告 recovery 文案自相矛盾（2026-08-12）。
    /// 沒有可用的真實解譯器（版本高到本工具無法判斷、或只剩可疑捷徑）時，Windows 補一輪
    /// 固定安裝位置與 `py` 啟動器，捷徑之類的錯誤候選改判為「尚未安裝」。</summary>
    private static async Task<StepOutcome> DetectAsync(StepContext context, IProgress<string>? log, CancellationToken ct)
    {
        // The off-path search runs only when no PATH candidate answered with either a version or
        // non-stub output.
        var found = await FindInterpreterAsync(context, ct);
        if (found is not null)
        {
            return Judge(found.Value.Command, found.Value.Version, found.Value.Output);
        }

        var discovered = await FindOffPathInterpreterAsync(context, log, ct);
        // When neither pass finds anything, the outcome is Missing with CommandNotFound. Off
        // Windows this happens whenever PATH has no answer.
        return discovered ?? new StepOutcome(StepState.Missing, "尚未安裝 Python 3。", ErrorCode: ToolOutput.CommandNotFound);
    }

    private static StepOutcome Judge(string command, Version? version, string raw, string? suffix = null)
    {
        // An interpreter that answered without a parsable version leads to NeedsUserAction rather
        // than to an install.
        if (version is null)
        {
            return new StepOutcome(StepState.NeedsUserAction, $"找到 {command} 但無法判讀版本：{ToolOutput.Summarize(raw)}");
        }

        if (version < MinimumVersion)
        {
            return new StepOutcome(StepState.NeedsUserAction, $"{command} 是 Python {version}，需要 {MinimumVersion} 以上。", Version: version.ToString(), ErrorCode: ToolOutput.PythonTooOld);
        }

        // Only the off-path route passes a suffix.
        return new StepOutcome(StepState.Ok, $"已安裝 Python {version}（{command}）。{suffix}", Version: version.ToString());
    }

    private static async Task<(string Command, Version? Version, string Output)?> FindInterpreterAsync(StepContext context, CancellationToken ct)
    {
        (string Command, Version? Version, string Output)? versioned = null;
        (string Command, Version? Version, string Output)? answered = null;
        // Every candidate runs even after a hit, so the highest version wins. If python3 reports
        // 3.9.6 and python reports 3.12.1, python is chosen. Unversioned non-stub output is
        // remembered only as the first such answer and is used only when no candidate gave a
        // version.
        foreach (var (file, arguments) in Candidates(context))
        {
            var result = await context.Ops.RunAsync(file, arguments, ct: ct);
            if (!result.Success)
            {
                continue;
            }

            // 微軟商店捷徑（App execution alias）的輸出不帶版本，不能讀成「可用」。
            var command = arguments.Length == 0 ? file : $"{file} {string.Join(' ', arguments[..^1])}".Trim();
            var version = ParseVersion(result.CombinedOutput);
            if (version is null)
            {
                // Store stubs are dropped entirely, so they never become the answer and cannot
                // block the off-path search.
                if (!IsStoreStub(context, result.CombinedOutput))
                {
                    answered ??= (command, null, result.CombinedOutput);
                }

                continue;
            }

            if (versioned is null || version > versioned.Value.Version)
            {
                // The label drops the trailing --version: ("py", ["-3", "--version"]) becomes "py
                // -3", and ("python3", ["--version"]) becomes "python3" after Trim.
                versioned = (command, version, result.CombinedOutput);
            }
        }

        return versioned ?? answered;
    }

    /// <summary>
    /// Always false off Windows. On Windows, any one of the three substrings marks the output as a
    /// stub.
    /// </summary>
    private static bool IsStoreStub(StepContext context, string output) =>
        context.Ops.Platform == OsPlatform.Windows
        && (output.Contains("Microsoft Store", StringComparison.OrdinalIgnoreCase)
            || output.Contains("WindowsApps", StringComparison.OrdinalIgnoreCase)
            || output.Contains("was not found", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Candidates are tried in order: resolved commands first, then install folders from the newest
    /// minor down. The first candidate that runs and reports a version is returned, not the highest
    /// version.
    /// </summary>
    private static async Task<StepOutcome?> FindOffPathInterpreterAsync(StepContext context, IProgress<string>? log, CancellationToken ct)
    {
        if (context.Ops.Platform != OsPlatform.Windows)
        {
            return null;
        }

        // Paths are deduplicated case-insensitively, so the same executable reached through two
        // routes runs only once.
        var probed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string? seenOnDisk = null;
        foreach (var path in await OffPathCandidatesAsync(context, ct))
        {
            if (!probed.Add(path))
            {
                continue;
            }

            // seenOnDisk records the first existing candidate, even one that cannot run. That is
            // what turns a total failure into PathNotRefreshed instead of Missing.
            seenOnDisk ??= path;
            // py 啟動器要用 `-3` 限定 Python 3。
            var arguments = FileNameOf(path).StartsWith("py.", StringComparison.OrdinalIgnoreCase) ? new[] { "-3", "--version" } : new[] { "--version" };
            var result = await context.Ops.RunAsync(path, arguments, ct: ct);
            if (!result.Success)
            {
                continue;
            }

            var version = ParseVersion(result.CombinedOutput);
            if (version is null)
            {
                continue;
            }

            // DirectoryOf returns null for a bare file name. In that case logging and the
            // PathRepair call are skipped, but the interpreter is still judged.
            if (DirectoryOf(path) is { } directory)
            {
                log?.Report("在 PATH 之外找到 Python：" + path);
                PathRepair.EnsureOnProcessPath(context, directory);
            }

            // Judge still enforces the 3.9 minimum, so an old interpreter found here yields
            // PythonTooOld.
            return Judge(path, version, result.CombinedOutput, "（在 PATH 之外找到，新開的終端機可能仍需設定 PATH）");
        }

        return seenOnDisk is null
            ? null
            : new StepOutcome(StepState.NeedsUserAction, $"已安裝 Python（{seenOnDisk}）但目前無法執行，請重新啟動本程式後再檢測。", ErrorCode: ToolOutput.PathNotRefreshed);
    }

    /// <summary>
    /// The order here feeds the first-match rule above: resolved PATH commands come first, then the
    /// fixed install locations that exist.
    /// </summary>
    private static async Task<IReadOnlyList<string>> OffPathCandidatesAsync(StepContext context, CancellationToken ct)
    {
        var candidates = new List<string>();
        foreach (var (file, _) in Candidates(context))
        {
            var resolved = await context.Ops.WhichAsync(file, ct);
            // Consistent with IsStoreStub, a resolution inside a WindowsApps folder is not taken
            // as a real interpreter.
            if (!string.IsNullOrEmpty(resolved) && !resolved.Contains("WindowsApps", StringComparison.OrdinalIgnoreCase))
            {
                candidates.Add(resolved);
            }
        }

        candidates.AddRange(WindowsInstallLocations(context).Where(context.Ops.FileExists));
        return candidates;
    }

    /// <summary>官方安裝器的使用者與全機安裝、32 位元與 arm64 版都覆蓋＋啟動器。</summary>
    private static IEnumerable<string> WindowsInstallLocations(StepContext context)
    {
        // Yields 62 paths, newest minor first. For each minor from 20 down to 9 there are three
        // per-user folders and two machine-wide folders. For minor 13 these are Python313,
        // Python313-32 and Python313-arm64 under Programs\Python, then the two Program Files
        // paths. The two launcher paths come last.
        var ops = context.Ops;
        for (var minor = NewestKnownMinor; minor >= MinimumVersion.Minor; minor--)
        {
            foreach (var architecture in new[] { "", "-32", "-arm64" })
            {
                yield return ops.HomePath("AppData", "Local", "Programs", "Python", $"Python3{minor}{architecture}", "python.exe");
            }

            yield return $@"C:\Program Files\Python3{minor}\python.exe";
            yield return $@"C:\Program Files (x86)\Python3{minor}-32\python.exe";
        }

        yield return ops.HomePath("AppData", "Local", "Programs", "Python", "Launcher", "py.exe");
        yield return @"C:\Windows\py.exe";
    }

    private static string FileNameOf(string path)
    {
        // Both separators are accepted, so Windows and POSIX paths split the same way.
        var cut = path.LastIndexOfAny(['/', '\\']);
        return cut < 0 ? path : path[(cut + 1)..];
    }

    private static string? DirectoryOf(string path)
    {
        var cut = path.LastIndexOfAny(['/', '\\']);
        // A separator at index 0 also returns null, so a root-level path such as /python yields no
        // directory.
        return cut > 0 ? path[..cut] : null;
    }

    private static IEnumerable<(string File, string[] Arguments)> Candidates(StepContext context)
    {
        // The order python3, py -3 (Windows only), python sets the order of both the PATH probes
        // and the WhichAsync lookups.
        yield return ("python3", ["--version"]);
        if (context.Ops.Platform == OsPlatform.Windows)
        {
            yield return ("py", ["-3", "--version"]);
        }

        yield return ("python", ["--version"]);
    }

    /// <summary>解析 `Python X.Y[.Z]` 成 (大, 小[, 修訂])。輸出形狀見 TEST_LOG 2026-08-12：
    /// macOS 系統 Python 3.9.6 回 `Python 3.9.6`；Store stub 回
    /// `Python was not found; run without arguments to install from the Microsoft Store`（無版本）。</summary>
    internal static Version? ParseVersion(string output)
    {
        var raw = ToolOutput.ParseVersion(output);
        if (raw is null)
        {
            return null;
        }

        var parts = raw.Split('.').Take(3).ToArray();
        // TryParse rejects a component that overflows int, and that case also yields null.
        return parts.Length >= 2 && Version.TryParse(string.Join('.', parts), out var version) ? version : null;
    }
}
