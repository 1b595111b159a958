namespace MiroRio.Core.Diagnostics;

/// <summary>One hop in a traceroute — one router the path passed through.</summary>
/// <param name="Ttl">The TTL this hop was probed with.</param>
/// <param name="Address">The responding router's address, or null if it never answered.</param>
/// <param name="Hostname">Reverse-resolved name for the address, or null if unset.</param>
/// <param name="RoundTripMs">Round-trip time in milliseconds, or null if this hop timed out.</param>
public sealed record TracerouteHop(int Ttl, string? Address, string? Hostname, long? RoundTripMs);

/// <summary>The outcome of a traceroute to a target host.</summary>
public sealed record TracerouteResult(string Target, bool ReachedTarget, IReadOnlyList<TracerouteHop> Hops);

/// <summary>Everything collected about a host's network.</summary>
public sealed record NetworkInfo(
    ProxyInfo Proxy,
    IReadOnlyList<ReachabilityResult> Reachability,
    IpInfo? Ip,
    TracerouteResult Traceroute);
