/*
 * Groups text copying plus URI and folder opening, each awaited for a bool, with synchronous calls
 * to show the main window and quit.
 */
namespace MiroRio.Services;

public interface IDesktopIntegration
{
    Task<bool> CopyTextAsync(string text);
    Task<bool> OpenUriAsync(Uri uri);
    Task<bool> OpenFolderAsync(string path);
    void ShowMainWindow();
    void Quit();
}
