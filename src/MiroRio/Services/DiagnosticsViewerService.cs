using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using MiroRio.Core.Reporting;
using MiroRio.Views;

namespace MiroRio.Services;

/// <summary>Shows the exact report JSON that would be sent.</summary>
public sealed class DiagnosticsViewerService(Func<Window?> ownerProvider, ISetupReporter reporter) : IDiagnosticsViewerService
{
    public async Task ShowAsync()
    {
        // With no owner window nothing is shown and the report JSON is never built.
        if (ownerProvider() is not { } owner) return;
        await new DiagnosticsViewerDialog(await reporter.BuildJsonAsync()).ShowDialog(owner);
    }
}
