using System.Linq;
using MiroRio.Core.Platform;

namespace MiroRio.Core.Diagnostics;

/// <summary>
/// Captures a point-in-time snapshot of the user / machine / process
/// environment variables for the diagnostics payload. It applies a per-value
/// length cap and a per-scope variable-count cap to each scope. A scope that
/// cannot be read or is empty is reported as <c>null</c>.
/// </summary>
public sealed class EnvironmentVariablesCollector : IEnvironmentVariablesProvider
{
    /// <summary>Per-value character cap. Values above this get truncated and a
    /// <c>…（已截斷）</c> marker appended.</summary>
    public const int MaxValueLength = 8192;

    /// <summary>Per-scope variable-count cap.</summary>
    public const int MaxVariables = 200;

    /// <summary>
    /// Appended after the first MaxValueLength characters, so a capped value is longer than the cap
    /// by the marker's length.
    /// </summary>
    internal const string TruncationMarker = "…（已截斷）";

    private readonly IPlatformOps _ops;

    public EnvironmentVariablesCollector(IPlatformOps ops)
    {
        _ops = ops;
    }

    public async Task<EnvironmentVariablesInfo> CollectAsync(CancellationToken ct = default)
    {
        var user = await ScopeAsync(EnvironmentScope.User, ct);
        var machine = await ScopeAsync(EnvironmentScope.Machine, ct);
        var process = await ScopeAsync(EnvironmentScope.Process, ct);
        return new EnvironmentVariablesInfo(user, machine, process);
    }

    private async Task<EnvironmentVariableScope?> ScopeAsync(EnvironmentScope scope, CancellationToken ct)
    {
        IReadOnlyDictionary<string, string> raw;
        try
        {
            raw = await _ops.GetEnvironmentVariablesAsync(scope, ct);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown before the catch-all, so a cancelled run is not reported as
            // an unreadable scope.
            throw;
        }
        catch (Exception)
        {
            return null;
        }

        // An empty scope is reported the same way as an unreadable one.
        if (raw.Count == 0) return null;

        // Sorting case-insensitively before Take makes the set of 200 kept variables deterministic
        // whatever order the dictionary returns.
        var sortedEntries = raw.OrderBy(e => e.Key, StringComparer.OrdinalIgnoreCase).ToList();
        var variables = sortedEntries
            .Take(MaxVariables)
            .Select(entry => new EnvironmentVariableEntry(entry.Key, Cap(entry.Value)))
            .ToList();

        // PATH is searched in the full set, not the capped list, so it is still reported when it
        // sorts past the 200th entry. When PATH is absent the default pair's null Value passes
        // through Cap.
        var pathEntry = raw.FirstOrDefault(e => string.Equals(e.Key, "PATH", StringComparison.OrdinalIgnoreCase));
        var path = Cap(pathEntry.Value);

        return new EnvironmentVariableScope(
            Path: path,
            Variables: variables,
            Truncated: sortedEntries.Count > MaxVariables);
    }

    internal static string? Cap(string? value)
    {
        if (value is null) return null;
        if (value.Length <= MaxValueLength) return value;
        // E.g. a 10,000-character value becomes its first 8,192 characters plus the marker.
        return value[..MaxValueLength] + TruncationMarker;
    }
}
