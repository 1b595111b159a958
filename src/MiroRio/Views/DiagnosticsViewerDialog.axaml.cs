/*
 * Displays a diagnostics JSON payload in a dialog whose buttons copy that payload to the clipboard
 * or close the window.
 */
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;

namespace MiroRio.Views;

/// <summary>
/// 張紙條：重述「會回報什麼」並給出可複製的 JSON 全文。
/// </summary>
public partial class DiagnosticsViewerDialog : Window
{
    public DiagnosticsViewerDialog()
    {
        InitializeComponent();
    }

    public DiagnosticsViewerDialog(string payloadJson)
        : this()
    {
        PayloadText.Text = payloadJson;

        // Copies the captured payloadJson rather than the text box contents, and does nothing when
        // Clipboard is null.
        CopyButton.Click += async (_, _) =>
        {
            if (Clipboard is { } clipboard)
            {
                await clipboard.SetTextAsync(payloadJson);
            }
        };
        CloseButton.Click += (_, _) => Close();
    }
}
