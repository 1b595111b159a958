/*
 * Awaitable contract for showing an about dialog, taking no arguments.
 */
namespace MiroRio.Services;

public interface IAboutDialogService
{
    Task ShowAsync();
}
