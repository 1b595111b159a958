namespace MiroRio.Core.Diagnostics;

/// <summary>Outcome of one reachability check against a target.</summary>
public sealed record ReachabilityResult(
    string Target,
    string? Kind,
    bool Ok,
    int? LatencyMs,
    string? ErrorCode);

/// <summary>Proxy settings: HTTP and HTTPS proxies plus the no-proxy list.</summary>
public sealed record ProxyInfo(string? Http, string? Https, string? NoProxy);

/// <summary>Public exit IP plus a small geo block.</summary>
public sealed record IpInfo(string? PublicIp, string? City, string? Region, string? Country, string? Isp);
