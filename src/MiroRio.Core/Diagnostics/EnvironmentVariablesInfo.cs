namespace MiroRio.Core.Diagnostics;

/// <summary>
/// One environment variable, name and value.
/// </summary>
public sealed record EnvironmentVariableEntry(
    string Name,
    string Value);

/// <summary>
/// One scope's variables, where they were read from, and whether the list was truncated.
/// </summary>
public sealed record EnvironmentVariableScope(
    string? Path,
    IReadOnlyList<EnvironmentVariableEntry> Variables,
    bool Truncated);

/// <summary>
/// The three scopes: user, machine, process.
/// </summary>
public sealed record EnvironmentVariablesInfo(
    EnvironmentVariableScope User,
    EnvironmentVariableScope Machine,
    EnvironmentVariableScope Process);
