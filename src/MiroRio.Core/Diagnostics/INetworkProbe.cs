namespace MiroRio.Core.Diagnostics;
/// <summary>Probes name resolution and reachability for the report's network section.</summary>
public interface INetworkProbe
{
    /// <summary>Runs the probe.</summary>
    Task<NetworkInfo> ProbeAsync(CancellationToken ct = default);
}
