namespace MiroRio.Core.Platform;
/// <summary>The operating-system services the client uses: processes, environment
/// variables, disk space and files.</summary>
public interface IPlatformOps
{
    /// <summary>The current operating system.</summary>
    OsPlatform Platform { get; }

    /// <summary>The user's home directory.</summary>
    string HomeDirectory { get; }

    /// <summary>Combines <paramref name="relativeParts"/> under the home directory.</summary>
    string HomePath(params string[] relativeParts);

    /// <summary>Runs an executable with an argument vector.</summary>
    Task<ProcessResult> RunAsync(string executable, IReadOnlyList<string> arguments,
        IReadOnlyDictionary<string, string>? extraEnvironment = null,
        IProgress<string>? log = null, CancellationToken ct = default);

    /// <summary>Runs a script through the platform shell.</summary>
    Task<ProcessResult> RunShellAsync(string script,
        IReadOnlyDictionary<string, string>? extraEnvironment = null,
        IProgress<string>? log = null, CancellationToken ct = default);

    /// <summary>Resolves an executable on the path, or <c>null</c> when it is not found.</summary>
    Task<string?> WhichAsync(string executable, CancellationToken ct = default);

    /// <summary>Reads a user-scope environment variable, or <c>null</c> when it is not set.</summary>
    Task<string?> GetUserEnvironmentVariableAsync(string name, CancellationToken ct = default);

    /// <summary>Persists user-scope environment variables.</summary>
    Task SetUserEnvironmentVariablesAsync(IReadOnlyDictionary<string, string> values, CancellationToken ct = default);

    /// <summary>Reads all environment variables of one scope.</summary>
    Task<IReadOnlyDictionary<string, string>> GetEnvironmentVariablesAsync(EnvironmentScope scope, CancellationToken ct = default);

    /// <summary>Free bytes on the drive holding <paramref name="path"/>, or <c>null</c> when unknown.</summary>
    long? FreeDiskSpaceBytes(string path);

    /// <summary>Whether a file exists.</summary>
    bool FileExists(string path);

    /// <summary>Whether a directory exists.</summary>
    bool DirectoryExists(string path);

    /// <summary>Reads a whole text file.</summary>
    Task<string> ReadAllTextAsync(string path, CancellationToken ct = default);

    /// <summary>Writes a whole text file.</summary>
    Task WriteAllTextAsync(string path, string content, CancellationToken ct = default);
}
