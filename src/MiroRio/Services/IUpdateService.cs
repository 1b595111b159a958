/*
 * One call checks for and applies updates with no result; two others take an optional apiBaseUrl
 * that defaults to null and yield a nullable UpdateCheckResult.
 */
using MiroRio.Models;

namespace MiroRio.Services;

public interface IUpdateService
{
    Task CheckAndApplyUpdatesAsync();

    Task<UpdateCheckResult?> CheckForUpdatesManualAsync(string? apiBaseUrl = null);

    Task<UpdateCheckResult?> CheckApiConnectionAsync(string? apiBaseUrl = null);
}
