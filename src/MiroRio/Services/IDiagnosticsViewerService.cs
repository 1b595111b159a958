/*
 * Awaitable contract for showing a diagnostics viewer, taking no arguments.
 */
namespace MiroRio.Services;

public interface IDiagnosticsViewerService
{
    Task ShowAsync();
}
