/*
 * Awaitable contract for showing a settings dialog, taking no arguments.
 */
namespace MiroRio.Services;

public interface ISettingsDialogService
{
    Task ShowAsync();
}
