using MiroRio.Core.Platform;

namespace MiroRio.Tests;

/// <summary>An <see cref="IPlatformOps"/> whose processes answer from a table; files live in a
/// temporary home and user variables in a dictionary.</summary>
internal sealed class FakeOps(OsPlatform platform = OsPlatform.MacOs) : IPlatformOps, IDisposable
{
    public Dictionary<string, ProcessResult> Answers { get; } = [];
    public Dictionary<string, string> UserVariables { get; } = [];
    public List<string> Ran { get; } = [];

    public OsPlatform Platform => platform;
    public string HomeDirectory { get; } = Directory.CreateTempSubdirectory("mirorio-fake-").FullName;
    public string HomePath(params string[] relativeParts) => Path.Combine([HomeDirectory, .. relativeParts]);

    public static ProcessResult Ok(string output) => new(0, output, "");
    public static ProcessResult Fail(string error) => new(1, "", error);

    public Task<ProcessResult> RunAsync(string executable, IReadOnlyList<string> arguments,
        IReadOnlyDictionary<string, string>? extraEnvironment = null, IProgress<string>? log = null, CancellationToken ct = default)
    {
        var command = string.Join(' ', [executable, .. arguments]);
        Ran.Add(command);
        return Task.FromResult(Answers.GetValueOrDefault(command) ?? new ProcessResult(-1, "", "", NotFound: true));
    }

    public Task<ProcessResult> RunShellAsync(string script, IReadOnlyDictionary<string, string>? extraEnvironment = null,
        IProgress<string>? log = null, CancellationToken ct = default) => RunAsync(script, [], extraEnvironment, log, ct);

    public Task<string?> WhichAsync(string executable, CancellationToken ct = default) => Task.FromResult<string?>(null);
    public Task<string?> GetUserEnvironmentVariableAsync(string name, CancellationToken ct = default) =>
        Task.FromResult(UserVariables.GetValueOrDefault(name));
    public Task SetUserEnvironmentVariablesAsync(IReadOnlyDictionary<string, string> values, CancellationToken ct = default)
    {
        foreach (var (name, value) in values) UserVariables[name] = value;
        return Task.CompletedTask;
    }
    public Task<IReadOnlyDictionary<string, string>> GetEnvironmentVariablesAsync(EnvironmentScope scope, CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyDictionary<string, string>>(scope == EnvironmentScope.User ? UserVariables : new Dictionary<string, string>());
    public long? FreeDiskSpaceBytes(string path) => null;
    public bool FileExists(string path) => File.Exists(path);
    public bool DirectoryExists(string path) => Directory.Exists(path);
    public Task<string> ReadAllTextAsync(string path, CancellationToken ct = default) => File.ReadAllTextAsync(path, ct);
    public Task WriteAllTextAsync(string path, string content, CancellationToken ct = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        return File.WriteAllTextAsync(path, content, ct);
    }

    public void Dispose() => Directory.Delete(HomeDirectory, recursive: true);
}
