/*
 * Modal window that returns the trimmed pasted key as its close result, or null on cancel.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace MiroRio.Views;

public partial class OpenRouterKeyPasteDialog : Window
{
    public OpenRouterKeyPasteDialog()
    {
        InitializeComponent();
        ConfirmButton.Click += (_, _) =>
        {
            var key = (KeyBox.Text ?? "").Trim();
            // Ordinal prefix check rejects any key not starting with sk-or, and the dialog stays
            // open showing the error.
            if (!key.StartsWith("sk-or", StringComparison.Ordinal))
            {
                ErrorText.Text = "金鑰格式不正確，應該以 sk-or 開頭。";
                ErrorText.IsVisible = true;
                return;
            }
            Close(key);
        };
        CancelButton.Click += (_, _) => Close(null);
    }
}
