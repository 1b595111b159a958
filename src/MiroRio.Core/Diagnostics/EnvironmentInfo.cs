/*
 * Builds a snapshot of the machine's user, locale, runtime, shell and tooling, and the three
 * environment-variable scopes are modelled beside it. CollectAsync picks Windows or Unix probes
 * from the injected platform and awaits them one after another. Each probe runs a shell command or
 * executable through IPlatformOps, and Trimmed reduces its output to the first non-blank line. A
 * failed run, empty output or blank system value becomes null rather than a default.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using MiroRio.Core.Platform;

namespace MiroRio.Core.Diagnostics;

/// <summary>
/// The environment fields only the client can know: who it runs as, what it runs on, and where.
/// Every field is nullable; a value that could not be determined is left <c>null</c>.
/// </summary>
public sealed record EnvironmentInfo(
    string? UserName,
    string? Locale,
    string? UiLanguage,
    string? TimeZone,
    int? UtcOffsetMinutes,
    bool? IsElevated,
    string? DotnetRuntime,
    string? ProcessArch,
    string? Shell,
    string? ShellVersion);

/// <summary>
/// The package-manager / runtime facts. Only the fields that apply to the current platform
/// are filled in; the others stay <c>null</c>.
/// </summary>
public sealed record ToolingInfo(
    string? HomebrewVersion,
    string? WingetVersion,
    [property: JsonPropertyName("webview2_version")] string? WebView2Version,
    string? XcodeCltPath);

/// <summary>
/// Asks the machine about its user, locale, runtime, shell and tooling, and reports what it finds.
/// </summary>
public sealed class EnvironmentInfoCollector : IEnvironmentInfoProvider
{
    private readonly IPlatformOps ops;

    public EnvironmentInfoCollector(IPlatformOps ops)
    {
        this.ops = ops;
    }

    public async Task<(EnvironmentInfo Environment, ToolingInfo Tooling)> CollectAsync(
        CancellationToken ct = default)
    {
        // The branch follows the platform reported by ops, not the OS the process runs on.
        // IsElevatedAsync therefore adds its own real OS check before calling Windows-only APIs.
        bool isWindows = this.ops.Platform == OsPlatform.Windows;

        (string? shell, string? shellVersion) = await ShellAsync(isWindows, ct);

        string? userName = Blank(Environment.UserName);
        string? locale = Blank(System.Globalization.CultureInfo.CurrentCulture.Name);
        string? uiLanguage = Blank(System.Globalization.CultureInfo.CurrentUICulture.Name);
        string? timeZone = Blank(TimeZoneInfo.Local.Id);
        // The offset is taken at the current instant, so it includes daylight saving. For example,
        // +05:30 gives 330 and -08:00 gives -480.
        int? utcOffsetMinutes = (int)TimeZoneInfo.Local.GetUtcOffset(DateTimeOffset.Now).TotalMinutes;
        bool? isElevated = await IsElevatedAsync(isWindows, ct);

        var environment = new EnvironmentInfo(
            UserName: userName,
            Locale: locale,
            UiLanguage: uiLanguage,
            TimeZone: timeZone,
            UtcOffsetMinutes: utcOffsetMinutes,
            IsElevated: isElevated,
            DotnetRuntime: Blank(System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription),
            ProcessArch: System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture
                .ToString().ToLowerInvariant(),
            Shell: shell,
            ShellVersion: shellVersion);

        // Only the probes for the chosen platform run. Brew and xcode-select run on Unix, winget
        // and the WebView2 lookup run on Windows, and the fields for the other platform stay null.
        var tooling = new ToolingInfo(
            HomebrewVersion: isWindows ? null : await FirstLineAsync("brew", ["--version"], ct),
            WingetVersion: isWindows ? await FirstLineAsync("winget", ["--version"], ct) : null,
            WebView2Version: isWindows ? await WebView2VersionAsync(ct) : null,
            XcodeCltPath: isWindows ? null : await FirstLineAsync("xcode-select", ["-p"], ct));

        return (environment, tooling);
    }

    /// <summary>
    /// The shell the commands actually run under, and its version, measured rather than inferred
    /// from the platform name.
    /// </summary>
    private async Task<(string? Shell, string? ShellVersion)> ShellAsync(bool isWindows, CancellationToken ct)
    {
        if (isWindows)
        {
            ProcessResult version = await this.ops.RunShellAsync(
                "$PSVersionTable.PSVersion.ToString()", ct: ct);
            // The shell name is fixed. Only the version is measured, and it is null if the
            // PowerShell command fails or prints nothing.
            return ("powershell", Trimmed(version));
        }

        ProcessResult shell = await this.ops.RunShellAsync("printf %s \"$SHELL\"", ct: ct);
        string? shellPath = Trimmed(shell);
        // If $SHELL is unset or empty, shellPath is null. The version is then read from zsh, but
        // Shell is still reported as null.
        return (shellPath, await FirstLineAsync(shellPath ?? "zsh", ["--version"], ct));
    }

    private async Task<bool?> IsElevatedAsync(bool isWindows, CancellationToken ct)
    {
        if (isWindows)
        {
            // Guards the Windows-only identity APIs. It returns null when ops claims Windows but
            // the process is not actually running on Windows.
            if (!OperatingSystem.IsWindows())
            {
                return null;
            }

            return IsWindowsAdministrator();
        }

        ProcessResult id = await this.ops.RunAsync("id", ["-u"], ct: ct);
        // A uid of 0 counts as elevated and any other number does not. A failed run or non-numeric
        // output yields null.
        return id.Success && int.TryParse(id.StandardOutput.Trim(), out int uid)
            ? uid == 0
            : null;
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static bool? IsWindowsAdministrator()
    {
        try
        {
            using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            return new System.Security.Principal.WindowsPrincipal(identity)
                .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or InvalidOperationException)
        {
            return null;
        }
    }

    private async Task<string?> WebView2VersionAsync(CancellationToken ct)
    {
        // The lines are joined with "; " into one command. It tries the three registry keys in
        // order and prints the pv value of the first key that has one. Missing keys are silenced,
        // so no match produces empty output and therefore null.
        string script = string.Join(
            "; ",
            "$paths = @(",
            "  'HKLM:\\SOFTWARE\\WOW6432Node\\Microsoft\\EdgeUpdate\\Clients\\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}',",
            "  'HKLM:\\SOFTWARE\\Microsoft\\EdgeUpdate\\Clients\\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}',",
            "  'HKCU:\\SOFTWARE\\Microsoft\\EdgeUpdate\\Clients\\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}'",
            ")",
            "foreach ($p in $paths) { $v = (Get-ItemProperty -Path $p -Name pv -ErrorAction SilentlyContinue).pv; if ($v) { $v; break } }");
        return Trimmed(await this.ops.RunShellAsync(script, ct: ct));
    }

    private async Task<string?> FirstLineAsync(string executable, IReadOnlyList<string> arguments, CancellationToken ct)
    {
        return Trimmed(await this.ops.RunAsync(executable, arguments, ct: ct));
    }

    /// <summary>
    /// First non-blank line of a successful command's output, trimmed, or <c>null</c>.
    /// </summary>
    private static string? Trimmed(ProcessResult result)
    {
        if (!result.Success)
        {
            return null;
        }

        // Splitting on '\n' alone still handles CRLF, because Trim removes the trailing '\r'. For
        // example, "\r\nzsh 5.9\r\n" skips the blank first line and returns "zsh 5.9".
        foreach (string line in result.StandardOutput.Split('\n'))
        {
            string trimmed = line.Trim();
            if (trimmed.Length > 0)
            {
                return trimmed;
            }
        }

        return null;
    }

    /// <summary>
    /// Empty or whitespace-only values become null, so every nullable field uses null to mean not
    /// determined.
    /// </summary>
    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;
}
