/*
 * Modal window that closes with the button's choice, HaveKey or NeedKey, as its result.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace MiroRio.Views;

public enum OpenRouterKeyChoice
{
    HaveKey,
    NeedKey,
}

public partial class OpenRouterKeyChoiceDialog : Window
{
    public OpenRouterKeyChoiceDialog()
    {
        InitializeComponent();
        HaveKeyButton.Click += (_, _) => Close(OpenRouterKeyChoice.HaveKey);
        NeedKeyButton.Click += (_, _) => Close(OpenRouterKeyChoice.NeedKey);
        // Cancel returns null, meaning no choice was made.
        CancelButton.Click += (_, _) => Close(null);
    }
}
