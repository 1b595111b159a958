/*
 * Avalonia user control whose constructor loads the layout from its paired markup.
 */
using Avalonia.Controls;

namespace MiroRio.Views;

public partial class HomeView : UserControl
{
    public HomeView()
    {
        // Without this call the child controls declared in the markup are never created.
        InitializeComponent();
    }
}
