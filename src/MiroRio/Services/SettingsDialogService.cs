using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using MiroRio.Views;

namespace MiroRio.Services;

/// <summary>Shows the settings dialog (start at login).</summary>
public sealed class SettingsDialogService(Func<Window?> ownerProvider, IAutoStartService autoStart) : ISettingsDialogService
{
    public async Task ShowAsync()
    {
        // Without an owner window the dialog is not shown and nothing is reported.
        if (ownerProvider() is not { } owner) return;
        await new SettingsDialog(autoStart).ShowDialog(owner);
    }
}
