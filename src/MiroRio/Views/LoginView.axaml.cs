/*
 * Code-behind for an Avalonia control whose constructor only loads its XAML layout.
 */
using Avalonia.Controls;

namespace MiroRio.Views;

public partial class LoginView : UserControl
{
    public LoginView()
    {
        InitializeComponent();
    }
}
