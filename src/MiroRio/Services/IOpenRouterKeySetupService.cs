/*
 * Brings in the models namespace so ObtainKeyAsync can hand back an OpenRouterKeySetupResult.
 */
using MiroRio.Models;

namespace MiroRio.Services;

public interface IOpenRouterKeySetupService
{
    Task<OpenRouterKeySetupResult> ObtainKeyAsync();
}
