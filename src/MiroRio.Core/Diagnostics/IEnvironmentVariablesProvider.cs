namespace MiroRio.Core.Diagnostics;
/// <summary>Snapshots the curated environment variables for the report.</summary>
public interface IEnvironmentVariablesProvider
{
    /// <summary>Collects the environment-variables section.</summary>
    Task<EnvironmentVariablesInfo> CollectAsync(CancellationToken ct = default);
}
