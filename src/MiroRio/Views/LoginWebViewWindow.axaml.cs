/*
 * Shows an authorization page in a web view and checks each navigation for a callback address.
 * When a callback parses into a session, the window stores it and closes itself. The Closed
 * handler then copies the session into Result for the caller.
 */
using Avalonia.Controls;
using MiroRio.Core.Api;

namespace MiroRio.Views;

public partial class LoginWebViewWindow : Window
{
    private AuthSession? _session;

    public LoginWebViewWindow()
    {
        InitializeComponent();
    }

    public LoginWebViewWindow(Uri authorizeUri) : this()
    {
        Browser.NavigationStarted += OnNavigationStarted;
        Browser.NavigationCompleted += OnNavigationCompleted;
        // Result stays null when the window closes before any callback parses.
        Closed += (_, _) => Result = _session;
        Browser.Source = authorizeUri;
    }

    public AuthSession? Result { get; private set; }

    private void OnNavigationStarted(object? sender, WebViewNavigationStartingEventArgs e)
    {
        if (e.Request is { } request && TryHandleCallback(request))
        {
            e.Cancel = true;
            return;
        }

        // Falls back to the current source when the request itself is not a handled callback.
        if (Browser.Source is { } current && TryHandleCallback(current))
        {
            e.Cancel = true;
        }
    }

    private void OnNavigationCompleted(object? sender, WebViewNavigationCompletedEventArgs e)
    {
        LoadingBar.IsVisible = false;
        if (Browser.Source is { } current)
        {
            TryHandleCallback(current);
        }
    }

    private bool TryHandleCallback(Uri uri)
    {
        // Once a session is held, every later navigation is cancelled and the window is not closed
        // again.
        if (_session is not null)
        {
            return true;
        }

        if (!PelnolinAuth.IsCallback(uri))
        {
            return false;
        }

        var session = PelnolinAuth.TryParseCallback(uri);
        if (session is not null)
        {
            _session = session;
            Close();
            return true;
        }

        return false;
    }
}
