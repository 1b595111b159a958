/*
 * Hosts a web view where the user signs in to OpenRouter, and ends with either an OAuth code or a
 * pasted API key. Each navigation start is checked with OpenRouterOAuth.IsCallback: a callback is
 * cancelled, its code parsed into ResultCode and the window closed. Otherwise buttons steer the
 * browser to the home or keys page, each finished navigation recolours a status badge, and the
 * save button checks a typed key and stores it in ResultKey before closing. Callers read the
 * results after the window closes.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using MiroRio.Core.Api;
using MiroRio.Core.Setup.Steps;

namespace MiroRio.Views;

public partial class OpenRouterAuthWebViewWindow : Window
{
    /// <summary>
    /// Code parsed from the callback URL; the Closed handler copies it into ResultCode if neither
    /// result is set by then.
    /// </summary>
    private string? _code;

    /// <summary>
    /// Only loads the markup; no handlers are attached and nothing is navigated.
    /// </summary>
    public OpenRouterAuthWebViewWindow()
    {
        InitializeComponent();
    }

    public OpenRouterAuthWebViewWindow(Uri authorizeUri)
        : this()
    {
        Browser.NavigationStarted += OnNavigationStarted;
        Browser.NavigationCompleted += (_, e) =>
        {
            LoadingBar.IsVisible = false;
            UpdateStatusFromUri(e.Request);
        };
        Closed += (_, _) =>
        {
            if (string.IsNullOrEmpty(ResultKey) && string.IsNullOrEmpty(ResultCode))
            {
                ResultCode = _code;
            }
        };

        GoHomeButton.Click += (_, _) =>
        {
            LoadingBar.IsVisible = true;
            Browser.Source = new Uri("https://openrouter.ai");
        };
        GoKeysButton.Click += (_, _) =>
        {
            LoadingBar.IsVisible = true;
            Browser.Source = new Uri("https://openrouter.ai/keys");
        };
        SaveKeyButton.Click += (_, _) =>
        {
            var key = KeyInput.Text?.Trim();
            if (string.IsNullOrWhiteSpace(key))
            {
                ErrorText.Text = "請輸入金鑰。";
                ErrorText.IsVisible = true;
                return;
            }
            // Prefix match ignores case; a key that fails it leaves the window open with the error
            // shown.
            if (!key.StartsWith(AnthropicEnvironment.KeyPrefix, StringComparison.OrdinalIgnoreCase))
            {
                ErrorText.Text = "金鑰格式不符（應為 sk-or- 開頭）。";
                ErrorText.IsVisible = true;
                return;
            }
            ErrorText.IsVisible = false;
            ResultKey = key;
            Close();
        };

        // Navigation starts only after every handler is attached, so the first page's events are
        // handled.
        Browser.Source = authorizeUri;
    }

    public string? ResultCode { get; private set; }
    public string? ResultKey { get; private set; }

    /// <summary>
    /// Mirrors ResultCode only, so a saved key never appears here.
    /// </summary>
    public string? Result => ResultCode;

    private void OnNavigationStarted(object? sender, WebViewNavigationStartingEventArgs e)
    {
        var uri = e.Request;
        if (uri is null || !OpenRouterOAuth.IsCallback(uri))
        {
            return;
        }

        // Cancelling keeps the callback page from loading; whatever TryParseCode returns, possibly
        // null, becomes the result.
        e.Cancel = true;
        _code = OpenRouterOAuth.TryParseCode(uri);
        ResultCode = _code;
        Close();
    }

    private void UpdateStatusFromUri(Uri? uri)
    {
        if (uri is null) return;
        // Lowercasing makes the matches case-insensitive; "sign_in" is searched in the whole URL,
        // so a query string can trigger it.
        var urlStr = uri.ToString().ToLowerInvariant();
        var pathStr = uri.AbsolutePath.ToLowerInvariant();

        // Checked first, so a path containing both "/keys" and "/login" shows the green state.
        if (pathStr.Contains("/keys"))
        {
            StatusText.Text = "🟢 已進入 Keys 金鑰頁面（已完成登入！）";
            StatusBadge.Background = Avalonia.Media.Brush.Parse("#DCFCE7");
            StatusBadge.BorderBrush = Avalonia.Media.Brush.Parse("#86EFAC");
            StatusText.Foreground = Avalonia.Media.Brush.Parse("#166534");
        }
        else if (pathStr.Contains("/auth") || urlStr.Contains("sign_in") || pathStr.Contains("/login"))
        {
            StatusText.Text = "🔵 請在右側畫面進行登入 / 註冊…";
            StatusBadge.Background = Avalonia.Media.Brush.Parse("#EFF6FF");
            StatusBadge.BorderBrush = Avalonia.Media.Brush.Parse("#BFDBFE");
            StatusText.Foreground = Avalonia.Media.Brush.Parse("#1E40AF");
        }
        else
        {
            StatusText.Text = "🟡 已進入 OpenRouter，請點選「前往 2. Keys 金鑰頁面」";
            StatusBadge.Background = Avalonia.Media.Brush.Parse("#FEF3C7");
            StatusBadge.BorderBrush = Avalonia.Media.Brush.Parse("#FCD34D");
            StatusText.Foreground = Avalonia.Media.Brush.Parse("#92400E");
        }
    }
}
