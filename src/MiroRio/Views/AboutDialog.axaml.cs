using Avalonia.Controls;
using Avalonia.Interactivity;

namespace MiroRio.Views;

public partial class AboutDialog : Window
{
    public AboutDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chains to the parameterless constructor so InitializeComponent creates the named controls
    /// before they are set.
    /// </summary>
    public AboutDialog(string version, string backend, string machineId) : this()
    {
        VersionText.Text = version;
        BackendText.Text = backend;
        // Show the first 16 chars + an ellipsis so the line stays one row.
        MachineText.Text = machineId.Length > 16 ? machineId[..16] + "…" : machineId;

        CloseButton.Click += (_, _) => Close();
    }
}
