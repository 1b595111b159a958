using System.Threading.Tasks;
using MiroRio.Models;

namespace MiroRio.Services;

/// <summary>Fallback when no key flow is handed in: it obtains no key and says so.</summary>
public sealed class NoopOpenRouterKeySetupService : IOpenRouterKeySetupService
{
    /// <summary>
    /// Always returns no key but with a detail, so callers log a failure rather than a cancel.
    /// </summary>
    public Task<OpenRouterKeySetupResult> ObtainKeyAsync() =>
        Task.FromResult(new OpenRouterKeySetupResult(null, "此版本沒有金鑰設定流程。"));
}
