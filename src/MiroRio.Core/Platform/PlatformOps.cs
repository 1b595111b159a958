using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
namespace MiroRio.Core.Platform;
/// <summary>The real <see cref="IPlatformOps"/>. Windows uses its user and machine environment
/// scopes and PowerShell; every other OS takes the macOS path: a POSIX shell, and user variables
/// kept in a managed block of <c>~/.zshrc</c> that a re-run replaces instead of appending.</summary>
public sealed partial class PlatformOps : IPlatformOps
{
    private const string BlockStart = "# >>> PELNOLIN 環境安裝器 >>>";
    private const string BlockEnd = "# <<< PELNOLIN 環境安裝器 <<<";

    public PlatformOps(string? homeDirectory = null) =>
        HomeDirectory = homeDirectory ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>
    /// Every OS other than Windows, Linux included, is reported as MacOs.
    /// </summary>
    public OsPlatform Platform { get; } = OperatingSystem.IsWindows() ? OsPlatform.Windows : OsPlatform.MacOs;

    public string HomeDirectory { get; }

    public string HomePath(params string[] relativeParts) => Path.Combine([HomeDirectory, .. relativeParts]);

    public async Task<ProcessResult> RunAsync(string executable, IReadOnlyList<string> arguments,
        IReadOnlyDictionary<string, string>? extraEnvironment = null,
        IProgress<string>? log = null, CancellationToken ct = default)
    {
        var info = new ProcessStartInfo(executable)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        // Extra values override same-named inherited variables.
        foreach (var (name, value) in extraEnvironment ?? new Dictionary<string, string>()) info.Environment[name] = value;

        using var process = new Process { StartInfo = info };
        var output = new StringBuilder();
        var error = new StringBuilder();
        process.OutputDataReceived += (_, e) => Collect(output, e.Data, log);
        process.ErrorDataReceived += (_, e) => Collect(error, e.Data, log);
        try
        {
            process.Start();
        }
        catch (Win32Exception)
        {
            // An executable that cannot be started gives NotFound with exit code -1 and no output.
            return new ProcessResult(-1, "", "", NotFound: true);
        }

        process.StandardInput.Close(); // 沒有人會回答提示：讓工具讀到 EOF 而不是卡住
        // Line events arrive on other threads, which is why Collect locks each buffer.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        try
        {
            await process.WaitForExitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            // The whole process tree is killed. InvalidOperationException means the process had
            // already exited.
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            throw;
        }

        // Both locks are held, so the snapshot cannot race a callback that is still appending.
        lock (output) lock (error) return new ProcessResult(process.ExitCode, output.ToString(), error.ToString());
    }

    private static void Collect(StringBuilder buffer, string? line, IProgress<string>? log)
    {
        if (line is null) return;
        lock (buffer) buffer.AppendLine(line);
        log?.Report(line);
    }

    public Task<ProcessResult> RunShellAsync(string script,
        IReadOnlyDictionary<string, string>? extraEnvironment = null,
        IProgress<string>? log = null, CancellationToken ct = default) =>
        Platform == OsPlatform.Windows
            ? RunAsync("powershell", ["-NoProfile", "-NonInteractive", "-Command", script], extraEnvironment, log, ct)
            : RunAsync("/bin/sh", ["-c", script], extraEnvironment, log, ct);

    public Task<string?> WhichAsync(string executable, CancellationToken ct = default) =>
        Task.FromResult(ExecutablePathResolver.Resolve(executable,
            Environment.GetEnvironmentVariable("PATH") ?? "",
            Platform == OsPlatform.Windows
                ? ExecutablePathResolver.WindowsExtensions(Environment.GetEnvironmentVariable("PATHEXT"))
                : [""],
            Path.PathSeparator, File.Exists));

    public async Task<string?> GetUserEnvironmentVariableAsync(string name, CancellationToken ct = default)
    {
        if (Platform == OsPlatform.Windows)
            return Environment.GetEnvironmentVariable(name, EnvironmentVariableTarget.User);
        return (await ReadBlockAsync(ct)).GetValueOrDefault(name);
    }

    public async Task SetUserEnvironmentVariablesAsync(IReadOnlyDictionary<string, string> values, CancellationToken ct = default)
    {
        if (Platform == OsPlatform.Windows)
        {
            foreach (var (name, value) in values)
                Environment.SetEnvironmentVariable(name, value, EnvironmentVariableTarget.User);
            return;
        }

        var block = await ReadBlockAsync(ct);
        foreach (var (name, value) in values) block[name] = value;
        // Single quotes are escaped for the shell, e.g. O'Brien becomes 'O'\''Brien'. Existing
        // names keep their place and new ones are appended.
        var lines = block.Select(entry => $"export {entry.Key}='{entry.Value.Replace("'", "'\\''")}'");
        var text = FileExists(ZshrcPath) ? await ReadAllTextAsync(ZshrcPath, ct) : "";
        // The old block and its leading blank lines are removed; the rest of the file is kept.
        var kept = BlockPattern().Replace(text, "").TrimEnd('\n');
        var content = string.Join('\n', [BlockStart, .. lines, BlockEnd]);
        // A blank line separates the kept content from the block. An empty file ends up holding
        // only the block.
        await WriteAllTextAsync(ZshrcPath, (kept.Length == 0 ? "" : kept + "\n\n") + content + "\n", ct);
    }

    public async Task<IReadOnlyDictionary<string, string>> GetEnvironmentVariablesAsync(EnvironmentScope scope, CancellationToken ct = default)
    {
        if (scope == EnvironmentScope.User && Platform != OsPlatform.Windows)
            return await ReadBlockAsync(ct);
        // There is no machine scope outside Windows, so the result is empty.
        if (scope == EnvironmentScope.Machine && Platform != OsPlatform.Windows)
            return new Dictionary<string, string>();

        var target = scope switch
        {
            EnvironmentScope.User => EnvironmentVariableTarget.User,
            EnvironmentScope.Machine => EnvironmentVariableTarget.Machine,
            _ => EnvironmentVariableTarget.Process,
        };
        // Variables with a null value come back as empty strings.
        return Environment.GetEnvironmentVariables(target).Cast<System.Collections.DictionaryEntry>()
            .ToDictionary(entry => (string)entry.Key, entry => (string?)entry.Value ?? "");
    }

    public long? FreeDiskSpaceBytes(string path)
    {
        try
        {
            // GetFullPath lets a relative path resolve to the drive that holds it.
            return new DriveInfo(Path.GetFullPath(path)).AvailableFreeSpace;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public bool FileExists(string path) => File.Exists(path);

    public bool DirectoryExists(string path) => Directory.Exists(path);

    public Task<string> ReadAllTextAsync(string path, CancellationToken ct = default) => File.ReadAllTextAsync(path, ct);

    public Task WriteAllTextAsync(string path, string content, CancellationToken ct = default)
    {
        // The parent directory is created first, so a first write to a new location succeeds.
        if (Path.GetDirectoryName(path) is { Length: > 0 } directory) Directory.CreateDirectory(directory);
        return File.WriteAllTextAsync(path, content, ct);
    }

    private string ZshrcPath => HomePath(".zshrc");

    /// <summary>The variables of the managed block, in the order written.</summary>
    private async Task<Dictionary<string, string>> ReadBlockAsync(CancellationToken ct)
    {
        var values = new Dictionary<string, string>();
        if (!FileExists(ZshrcPath)) return values;
        var block = BlockPattern().Match(await ReadAllTextAsync(ZshrcPath, ct));
        foreach (Match line in ExportPattern().Matches(block.Value))
            values[line.Groups["name"].Value] = line.Groups["value"].Value.Replace("'\\''", "'");
        return values;
    }

    /// <summary>
    /// The markers must stay identical to BlockStart and BlockEnd. The lazy .*? stops at the first
    /// end marker.
    /// </summary>
    [GeneratedRegex(@"\n*# >>> PELNOLIN 環境安裝器 >>>.*?# <<< PELNOLIN 環境安裝器 <<<\n?", RegexOptions.Singleline)]
    private static partial Regex BlockPattern();

    /// <summary>
    /// Only lines of the form export NAME='value' are read; other lines inside the block are
    /// ignored.
    /// </summary>
    [GeneratedRegex(@"^export (?<name>[A-Za-z_][A-Za-z0-9_]*)='(?<value>.*)'$", RegexOptions.Multiline)]
    private static partial Regex ExportPattern();
}
