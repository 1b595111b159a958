using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace MiroRio.Views;

/// <summary>
/// Pre-execution confirmation. Lists the exact shell commands a step is
/// about to run so the user can spot a wrong one before it
/// changes the machine. Returns true (run) / false (skip).
/// </summary>
public partial class CommandConfirmDialog : Window
{
    public CommandConfirmDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chains to this() so the named controls exist before use; without it they would be null.
    /// </summary>
    public CommandConfirmDialog(string title, IReadOnlyList<string> commands) : this()
    {
        TitleText.Text = title;
        CommandList.ItemsSource = commands;

        // A step can declare zero commands. Show an explicit warning in that
        // case instead of an empty command box.
        bool hasCommands = commands.Count > 0;
        CommandBox.IsVisible = hasCommands;
        NoCommandsWarning.IsVisible = !hasCommands;

        // The value passed to Close becomes the dialog result: true runs the step, false skips it.
        ApproveButton.Click += (_, _) => Close(true);
        CancelButton.Click += (_, _) => Close(false);
    }
}
