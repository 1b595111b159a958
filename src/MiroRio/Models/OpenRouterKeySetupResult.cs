namespace MiroRio.Models;

/// <summary>What the OpenRouter key flow ended with: a key, an error, or neither (cancelled).</summary>
public sealed record OpenRouterKeySetupResult(string? Key, string? ErrorDetail = null);
