/*
 * Hosts an embedded browser for adding an SSH key to GitHub, opening the new-key page on
 * construction. A copy button reads the public key through the step context's platform operations,
 * puts the trimmed text on the clipboard, and reports success or a missing file in a status line.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using MiroRio.Core.Platform;
using MiroRio.Core.Setup;
using MiroRio.Core.Setup.Steps;

namespace MiroRio.Views;

public partial class GitHubSshKeyWebViewWindow : Window
{
    /// <summary>
    /// Null after the parameterless constructor, so the copy button then does nothing.
    /// </summary>
    private readonly StepContext? _context;

    public GitHubSshKeyWebViewWindow()
    {
        InitializeComponent();

        // Hides the loading bar that the keys-page button shows.
        Browser.NavigationCompleted += (_, _) =>
        {
            LoadingBar.IsVisible = false;
        };

        GoKeysPageButton.Click += (_, _) =>
        {
            LoadingBar.IsVisible = true;
            Browser.Source = new Uri("https://github.com/settings/keys");
        };

        DoneButton.Click += (_, _) =>
        {
            Close();
        };

        CopyPublicKeyButton.Click += async (_, _) =>
        {
            if (_context is null) return;

            IPlatformOps ops = _context.Ops;
            string pubPath = GitStep.PublicKeyPath(ops);
            if (!ops.FileExists(pubPath))
            {
                CopyStatusText.Text = "找不到 SSH 公鑰檔案！";
                CopyStatusText.Foreground = new SolidColorBrush(Color.Parse("#DC2626"));
                CopyStatusText.IsVisible = true;
                return;
            }

            string pubKey = await ops.ReadAllTextAsync(pubPath);
            // With no clipboard available, nothing is copied and no status appears.
            IClipboard? clipboard = Clipboard;
            if (clipboard is not null)
            {
                // Trimming removes surrounding whitespace, such as a final newline, before
                // pasting.
                await clipboard.SetTextAsync(pubKey.Trim());
                CopyStatusText.Text = "已成功複製 SSH 公鑰！請在右側 Key 欄位貼上 (⌘+V / Ctrl+V)。";
                CopyStatusText.Foreground = new SolidColorBrush(Color.Parse("#16A34A"));
                CopyStatusText.IsVisible = true;
            }
        };

        Browser.Source = new Uri("https://github.com/settings/ssh/new");
    }

    /// <summary>
    /// Handlers are wired first by the chained constructor; they read the context only when
    /// clicked.
    /// </summary>
    public GitHubSshKeyWebViewWindow(StepContext context) : this()
    {
        _context = context;
    }
}
