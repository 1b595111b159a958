using System;

namespace MiroRio.Services;

/// <summary>Result of an update check: feed reachability, status text and version information.</summary>
public record UpdateCheckResult(
    bool IsConnected,
    string StatusText,
    string? LatestVersion,
    string CurrentVersion,
    bool HasUpdate,
    DateTimeOffset CheckedAt);
