/*
 * A window hosting a browser control lets the user sign up or log in to GitHub, then reports
 * whether the step is done and which account name to use. The constructor wires three buttons and
 * opens the signup page. The check button sets a flag and navigates to the profile settings page,
 * and the navigation-completed handler uses that flag to decide whether to inspect the resulting
 * path. If the path is not a login or signup page, it tries to read the account name by running
 * script through reflection, lets the text box value win, and closes after a short pause. Callers
 * read IsMarkedCompleted and DetectedUsername once the window has closed.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;

namespace MiroRio.Views
{
    public partial class GitHubAuthWebViewWindow : Window
    {
        /// <summary>
        /// Only the check button sets this, and the next navigation completion clears it, so
        /// ordinary browsing never triggers login detection.
        /// </summary>
        private bool _isCheckingStatus = false;

        /// <summary>
        /// Set to true by a successful check or by the mark-complete button, and never reset while
        /// the window is open.
        /// </summary>
        public bool IsMarkedCompleted { get; private set; }

        /// <summary>
        /// 從 WebView 中自動抓取到的 GitHub 帳號名稱
        /// </summary>
        public string? DetectedUsername { get; private set; }

        public GitHubAuthWebViewWindow()
        {
            InitializeComponent();

            // 監聽 WebView 的網頁調轉完畢事件
            Browser.NavigationCompleted += OnNavigationCompleted;

            // 返回首頁上方按鈕
            GoHomeButton.Click += (_, _) =>
            {
                LoadingBar.IsVisible = true;
                Browser.Source = new Uri("https://github.com/signup");
            };

            // 點擊「檢查登入狀態」
            CheckStatusButton.Click += (_, _) =>
            {
                // The flag is raised before Source changes so the completion handler for this
                // navigation sees it.
                _isCheckingStatus = true;
                LoadingBar.IsVisible = true;
                StatusMessageText.Text = "正在檢查 GitHub 登入狀態…";
                StatusMessageText.Foreground = new SolidColorBrush(Color.Parse("#2563EB"));
                StatusMessageText.IsVisible = true;

                // 前往設定頁來確認是否處於登入狀態
                Browser.Source = new Uri("https://github.com/settings/profile");
            };

            // 點擊「標記為完成」
            MarkCompleteButton.Click += (_, _) =>
            {
                // A non-blank typed name overrides the detected one; otherwise DetectedUsername
                // keeps its earlier value, which may be null.
                var typedUsername = UsernameInput.Text?.Trim();
                if (!string.IsNullOrWhiteSpace(typedUsername))
                {
                    DetectedUsername = typedUsername;
                }
                IsMarkedCompleted = true;
                Close();
            };

            // 啟動時載入註冊頁
            Browser.Source = new Uri("https://github.com/signup");
        }

        private async void OnNavigationCompleted(object? sender, WebViewNavigationCompletedEventArgs e)
        {
            LoadingBar.IsVisible = false;

            // 只有當使用者點擊「檢查登入狀態」時，才執行登入偵測，避免一般瀏覽時打擾
            if (_isCheckingStatus)
            {
                // Cleared at once so one click evaluates exactly one navigation completion.
                _isCheckingStatus = false;
                var source = Browser.Source;
                if (source == null)
                {
                    return;
                }
                // Only the lowercased path is tested, not the query; for example, a redirect to
                // /login?return_to=... has the path "/login" and counts as not logged in.
                var url = source.AbsolutePath.ToLowerInvariant();

                // 如果被導向了 /login 或 /signup，代表未登入
                if (url.Contains("/login") || url.Contains("/signup"))
                {
                    StatusMessageText.Text = "尚未登入 GitHub，請在右側輸入帳號密碼登入或註冊後，再次點擊檢查。";
                    StatusMessageText.Foreground = new SolidColorBrush(Color.Parse("#DC2626"));
                    StatusMessageText.IsVisible = true;
                }
                else
                {
                    // 已經登入了！進入該登入使用者的設定檔頁面 (github.com/settings/profile)
                    IsMarkedCompleted = true;

                    // 1. 優先透過 JavaScript 抓取該使用者的 meta 標籤
                    var detectedFromJs = await TryExtractUsernameFromWebViewAsync(Browser);
                    // A detected name is shown in the text box, so the user sees it and the next
                    // step reads it back from there.
                    if (!string.IsNullOrWhiteSpace(detectedFromJs))
                    {
                        UsernameInput.Text = detectedFromJs;
                    }

                    // 2. 以帳號名稱欄位中的內容為準
                    var typedUsername = UsernameInput.Text?.Trim();
                    // The text box is the final source, so a name the user typed earlier is still
                    // used when the script finds nothing.
                    if (!string.IsNullOrWhiteSpace(typedUsername))
                    {
                        DetectedUsername = typedUsername;
                        StatusMessageText.Text = $"已成功登入 GitHub 帳號：{typedUsername}！";
                    }
                    else
                    {
                        StatusMessageText.Text = "已成功登入 GitHub 帳號！";
                    }

                    StatusMessageText.Foreground = new SolidColorBrush(Color.Parse("#16A34A"));
                    StatusMessageText.IsVisible = true;

                    // The 1500 ms pause keeps the green success message visible before the window
                    // closes.
                    await Task.Delay(1500);
                    Close();
                }
            }
        }

        /// <summary>
        /// 利用 WebView 執行 JavaScript 擷取當前登入的 GitHub 使用者帳號。
        /// </summary>
        private static async Task<string?> TryExtractUsernameFromWebViewAsync(object webView)
        {
            try
            {
                // 直接從文件元標籤抓取登入帳號
                string js = @"(function(){ return document.querySelector('meta[name=""user-login""]')?.content || document.querySelector('meta[name=""octolytics-actor-login""]')?.content || ''; })()";

                // 透過反射尋找可執行 JavaScript 的方法，以相容不同版本的 WebView
                var type = webView.GetType();
                // Public and non-public instance methods are scanned in turn, and the first one
                // that returns a usable value wins.
                foreach (var m in type.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic))
                {
                    if (!m.Name.Contains("Script", StringComparison.OrdinalIgnoreCase)
                        && !m.Name.Contains("Eval", StringComparison.OrdinalIgnoreCase)
                        && !m.Name.Contains("Execute", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    var ps = m.GetParameters();
                    // Only methods taking exactly one string parameter, the script text, are
                    // invoked.
                    if (ps.Length != 1 || ps[0].ParameterType != typeof(string))
                    {
                        continue;
                    }

                    var res = m.Invoke(webView, new object[] { js });
                    // Blank, "null" or "undefined" results fall through to the next candidate
                    // method, and surrounding quotes are stripped, so a JSON-style "\"abc\""
                    // becomes abc.
                    if (res is Task<string> task)
                    {
                        var val = await task;
                        if (!string.IsNullOrWhiteSpace(val) && val != "null" && val != "undefined")
                            return val.Trim('"').Trim();
                    }
                    else if (res is Task objTask)
                    {
                        await objTask;
                        // For a Task with no Result property, GetProperty returns null and val
                        // ends up null, so this candidate is skipped.
                        var resultProperty = objTask.GetType().GetProperty("Result");
                        var val = resultProperty?.GetValue(objTask)?.ToString();
                        if (!string.IsNullOrWhiteSpace(val) && val != "null" && val != "undefined")
                            return val.Trim('"').Trim();
                    }
                    else if (res is string str && !string.IsNullOrWhiteSpace(str) && str != "null" && str != "undefined")
                    {
                        return str.Trim('"').Trim();
                    }
                }
            }
            catch
            {
                // 忽略反射失敗
            }
            // Also reached when any invocation throws, because the catch ends the whole search.
            return null;
        }
    }
}
