using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using MiroRio.Core.Diagnostics;
using MiroRio.Views;

namespace MiroRio.Services;

/// <summary>AboutDialog with the app version, the backend address and this machine's id.</summary>
public sealed class AboutDialogService(Func<Window?> ownerProvider, string version, Uri backend, IMachineInfoProvider machineInfo)
    : IAboutDialogService
{
    public async Task ShowAsync()
    {
        if (ownerProvider() is not { } owner) return;
        var machineId = (await machineInfo.CollectAsync()).MachineId;
        await new AboutDialog("v" + version, backend.ToString(), machineId).ShowDialog(owner);
    }
}
