namespace MiroRio.Core.Diagnostics;
/// <summary>Collects the environment and tooling sections of the report.</summary>
public interface IEnvironmentInfoProvider
{
    /// <summary>Returns the environment description together with the tool versions.</summary>
    Task<(EnvironmentInfo Environment, ToolingInfo Tooling)> CollectAsync(CancellationToken ct = default);
}
