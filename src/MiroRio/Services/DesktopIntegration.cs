using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;
using MiroRio.Native;
using MiroRio.Views;

namespace MiroRio.Services;

/// <summary>Clipboard, launcher and window lifetime through the main window.</summary>
public sealed class DesktopIntegration : IDesktopIntegration
{
    private readonly MainWindow _window;
    private readonly IClassicDesktopStyleApplicationLifetime _lifetime;

    public DesktopIntegration(MainWindow window, IClassicDesktopStyleApplicationLifetime lifetime)
    {
        _window = window;
        _lifetime = lifetime;
    }

    public async Task<bool> CopyTextAsync(string text)
    {
        if (_window.Clipboard is not { } clipboard) return false;
        await clipboard.SetTextAsync(text);
        return true;
    }

    public Task<bool> OpenUriAsync(Uri uri) => _window.Launcher.LaunchUriAsync(uri);

    public Task<bool> OpenFolderAsync(string path) => _window.Launcher.LaunchDirectoryInfoAsync(new DirectoryInfo(path));

    public void ShowMainWindow()
    {
        if (OperatingSystem.IsMacOS()) MacDockIcon.Show();
        _window.Show();
        _window.Activate();
    }

    public void Quit()
    {
        _window.RequestQuit();
        _lifetime.Shutdown();
    }
}
