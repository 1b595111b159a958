/*
 * Shows a titled list of commands in a modal CommandConfirmDialog over the window the supplied
 * delegate returns, and answers false when that delegate gives no window.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using MiroRio.Views;

using Avalonia.Controls;

namespace MiroRio.Services;

public sealed class WindowConfirmDialogService : IConfirmDialogService
{
    private readonly Func<Window?> _ownerProvider;

    public WindowConfirmDialogService(Func<Window?> ownerProvider)
    {
        _ownerProvider = ownerProvider;
    }

    public async Task<bool> ConfirmCommandsAsync(string title, IReadOnlyList<string> commands)
    {
        var owner = _ownerProvider();
        var dialog = new CommandConfirmDialog(title, commands);
        if (owner is null)
            return false; // no owner → fail closed

        // Completes only when the modal dialog closes, yielding the bool it closed with.
        return await dialog.ShowDialog<bool>(owner);
    }
}
