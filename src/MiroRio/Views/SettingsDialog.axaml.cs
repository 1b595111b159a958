/*
 * Switches start at login: the checkbox is loaded from the service before the change handler is
 * attached, so only user toggles are written back, and a write that reports failure shows the
 * error text.
 */
using Avalonia.Controls;
using MiroRio.Services;

namespace MiroRio.Views;

/// <summary>The app's one setting: start at login.</summary>
public partial class SettingsDialog : Window
{
    public SettingsDialog()
    {
        InitializeComponent();
    }

    public SettingsDialog(IAutoStartService autoStart) : this()
    {
        AutoStartBox.IsChecked = autoStart.IsAutoStartEnabled();
        AutoStartBox.IsCheckedChanged += (_, _) =>
            ErrorText.IsVisible = !autoStart.SetAutoStart(AutoStartBox.IsChecked == true);
        CloseButton.Click += (_, _) => Close();
    }
}
