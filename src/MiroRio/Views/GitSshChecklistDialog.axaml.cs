/*
 * Shows a six-step Git and SSH setup checklist: Git installed, global identity, an ed25519 key,
 * copying the key, adding it on GitHub, and an SSH test. Each step has a badge and a detail text.
 * Action buttons run commands through the shared context's Ops and then rerun every check. All
 * methods read the single `_context`, which only the second constructor sets. Without it, every
 * handler returns at once. A refresh ends with a silent SSH test, and if that test succeeds it
 * overrides the badges of steps 6-3 through 6-6 with Ok.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using MiroRio.Core.Platform;
using MiroRio.Core.Setup;
using MiroRio.Core.Setup.Steps;

namespace MiroRio.Views;

/// <summary>
/// Badge states used by SetBadge, where any value other than Ok or Failed takes the Warning branch.
/// </summary>
public enum StepStatusType
{
    Ok,
    Failed,
    Warning,
}

public partial class GitSshChecklistDialog : Window
{
    /// <summary>
    /// The icon geometries are parsed once and shared by every dialog instance; SetBadge assigns
    /// one of them to a step's icon according to the status.
    /// </summary>
    private static readonly Geometry CheckIconData = Geometry.Parse("M9 16.17L4.83 12l-1.42 1.41L9 19 21 7l-1.41-1.41z");
    private static readonly Geometry CrossIconData = Geometry.Parse("M19 6.41L17.59 5 12 10.59 6.41 5 5 6.41 10.59 12 5 17.59 6.41 19 12 13.41 17.59 19 19 17.59 13.41 12z");
    private static readonly Geometry AlertIconData = Geometry.Parse("M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm1 15h-2v-2h2v2zm0-4h-2V7h2v6z");

    /// <summary>
    /// Stays null when the dialog is built with the parameterless constructor, and every action
    /// method then returns without doing anything.
    /// </summary>
    private StepContext? _context;

    /// <summary>
    /// The Recheck button reruns all checks, and the Test button runs the SSH test non-silently so
    /// the progress text in 6-6 is shown.
    /// </summary>
    public GitSshChecklistDialog()
    {
        InitializeComponent();

        RecheckButton.Click += async (_, _) => await RefreshAllStepsAsync();
        CloseButton.Click += (_, _) => Close();

        Action61Button.Click += async (_, _) => await InstallOrCheckGitAsync();
        Action62Button.Click += async (_, _) => await SetGitIdentityAsync();
        Action63Button.Click += async (_, _) => await GenerateSshKeyAsync();
        CopyKeyButton.Click += async (_, _) => await CopyPublicKeyAsync();
        OpenKeysPageButton.Click += async (_, _) => await OpenGitHubKeysPageAsync();
        TestSshButton.Click += async (_, _) => await TestSshConnectionAsync(false);
    }

    /// <summary>
    /// Chains to the parameterless constructor so the controls and handlers exist before the
    /// context is set. The first refresh starts without being awaited, so the constructor returns
    /// before any check finishes.
    /// </summary>
    public GitSshChecklistDialog(StepContext context) : this()
    {
        _context = context;
        _ = RefreshAllStepsAsync();
    }

    /// <summary>
    /// Sets the badge background, icon shape and icon color together, so one call fully restyles a
    /// step.
    /// </summary>
    private static void SetBadge(Border badge, PathIcon icon, StepStatusType type)
    {
        switch (type)
        {
            case StepStatusType.Ok:
                badge.Background = new SolidColorBrush(Color.Parse("#DCFCE7"));
                icon.Data = CheckIconData;
                icon.Foreground = new SolidColorBrush(Color.Parse("#16A34A"));
                break;
            case StepStatusType.Failed:
                badge.Background = new SolidColorBrush(Color.Parse("#FEE2E2"));
                icon.Data = CrossIconData;
                icon.Foreground = new SolidColorBrush(Color.Parse("#DC2626"));
                break;
            default:
                badge.Background = new SolidColorBrush(Color.Parse("#FEF3C7"));
                icon.Data = AlertIconData;
                icon.Foreground = new SolidColorBrush(Color.Parse("#D97706"));
                break;
        }
    }

    /// <summary>
    /// Checks run one after another, each awaited in turn. A step's action button is disabled once
    /// that step passes, so the user can only retry failing steps.
    /// </summary>
    private async Task RefreshAllStepsAsync()
    {
        if (_context == null) return;
        var ops = _context.Ops;

        // Step 6-1: Git installed
        var gitVer = await ops.RunAsync("git", new[] { "--version" });
        if (gitVer.Success)
        {
            SetBadge(StatusBadge61, StatusIcon61, StepStatusType.Ok);
            // If ParseVersion returns null, the fallback text is shown inside the parentheses
            // instead of a version number.
            Detail61Text.Text = "已安裝 Git (" + (ToolOutput.ParseVersion(gitVer.CombinedOutput) ?? "已安裝") + ")";
            Action61Button.IsEnabled = false;
        }
        else
        {
            SetBadge(StatusBadge61, StatusIcon61, StepStatusType.Failed);
            Detail61Text.Text = "尚未安裝 Git。";
            Action61Button.IsEnabled = true;
        }

        // Step 6-2: Git user config
        var nameRes = await ops.RunAsync("git", new[] { "config", "--global", "user.name" });
        var emailRes = await ops.RunAsync("git", new[] { "config", "--global", "user.email" });
        // Ok requires both commands to succeed and both trimmed outputs to be nonempty. For
        // example, if the name is set but the email is missing, the step shows Warning and the
        // button stays enabled.
        string gitName = nameRes.StandardOutput.Trim();
        string gitEmail = emailRes.StandardOutput.Trim();
        if (nameRes.Success && !string.IsNullOrEmpty(gitName) && emailRes.Success && !string.IsNullOrEmpty(gitEmail))
        {
            SetBadge(StatusBadge62, StatusIcon62, StepStatusType.Ok);
            Detail62Text.Text = $"已設定：{gitName} <{gitEmail}>";
            Action62Button.IsEnabled = false;
        }
        else
        {
            SetBadge(StatusBadge62, StatusIcon62, StepStatusType.Warning);
            Detail62Text.Text = "尚未完成 user.name 或 user.email 設定。";
            Action62Button.IsEnabled = true;
        }

        // Step 6-3: Generate key
        string pubPath = GitStep.PublicKeyPath(ops);
        bool hasKey = ops.FileExists(pubPath);
        if (hasKey)
        {
            SetBadge(StatusBadge63, StatusIcon63, StepStatusType.Ok);
            Detail63Text.Text = "SSH 金鑰已產生 (" + pubPath + ")";
            Action63Button.IsEnabled = false;
            CopyKeyButton.IsEnabled = true;
            
            // Step 6-4: Copy key
            SetBadge(StatusBadge64, StatusIcon64, StepStatusType.Ok);
        }
        else
        {
            SetBadge(StatusBadge63, StatusIcon63, StepStatusType.Warning);
            Detail63Text.Text = "尚未產生 ed25519 SSH 金鑰。";
            Action63Button.IsEnabled = true;
            CopyKeyButton.IsEnabled = false;

            SetBadge(StatusBadge64, StatusIcon64, StepStatusType.Warning);
        }

        // Step 6-5: Paste key on GitHub (only the 6-6 test below can confirm it)
        SetBadge(StatusBadge65, StatusIcon65, StepStatusType.Warning);

        // Step 6-6: Test SSH
        await TestSshConnectionAsync(silent: true);
    }

    private async Task InstallOrCheckGitAsync()
    {
        if (_context == null) return;
        var ops = _context.Ops;

        // Windows installs through winget, and every other platform value falls through to
        // xcode-select. The command's result is ignored, and the outcome shows up only through the
        // 6-1 check in the following refresh.
        if (ops.Platform == OsPlatform.Windows)
        {
            Detail61Text.Text = "正在透過 winget 安裝 Git…";
            await ops.RunAsync("winget", new[] { "install", "--id", "Git.Git", "-e", "--accept-source-agreements", "--accept-package-agreements" });
        }
        else
        {
            Detail61Text.Text = "已開啟 xcode-select 安裝視窗…";
            await ops.RunAsync("xcode-select", new[] { "--install" });
        }
        await RefreshAllStepsAsync();
    }

    private async Task SetGitIdentityAsync()
    {
        if (_context == null) return;
        var ops = _context.Ops;

        // If the profile or either of its fields is null, the fixed fallback values are written to
        // the global config instead.
        string name = _context.Profile?.Name ?? "Student";
        string email = _context.Profile?.Email ?? "student@example.com";

        await ops.RunAsync("git", new[] { "config", "--global", "user.name", name });
        await ops.RunAsync("git", new[] { "config", "--global", "user.email", email });

        await RefreshAllStepsAsync();
    }

    private async Task GenerateSshKeyAsync()
    {
        if (_context == null) return;
        var ops = _context.Ops;

        // The email becomes the key comment. ssh-keygen writes the public half beside the private
        // path with .pub appended, and the refresh then looks for it at GitStep.PublicKeyPath.
        string email = _context.Profile?.Email ?? "mirorio";
        string priv = GitStep.PrivateKeyPath(ops);

        await ops.RunAsync("ssh-keygen", new[] { "-t", "ed25519", "-C", email, "-N", "", "-f", priv });
        await RefreshAllStepsAsync();
    }

    private async Task CopyPublicKeyAsync()
    {
        if (_context == null) return;
        var ops = _context.Ops;

        string pubPath = GitStep.PublicKeyPath(ops);
        // Without the file, the user is told to run 6-3 first and the clipboard is left unchanged.
        if (!ops.FileExists(pubPath))
        {
            Detail64Text.Text = "找不到 SSH 公鑰，請先執行 6-3 產生金鑰！";
            return;
        }

        string content = await ops.ReadAllTextAsync(pubPath);
        var clipboard = this.Clipboard;
        // When no clipboard is available, nothing is copied and the detail text keeps its previous
        // value.
        if (clipboard != null)
        {
            await clipboard.SetTextAsync(content.Trim());
            Detail64Text.Text = "已成功將 SSH 公鑰複製到剪貼簿！可直接貼至 GitHub。";
        }
    }

    private async Task OpenGitHubKeysPageAsync()
    {
        if (_context == null) return;
        try
        {
            // Refreshes only after the modal window closes, so a key added there is picked up by
            // the SSH test. An error while creating or showing the window is reported in the 6-5
            // detail.
            var win = new GitHubSshKeyWebViewWindow(_context);
            await win.ShowDialog(this);
            await RefreshAllStepsAsync();
        }
        catch (Exception ex)
        {
            Detail65Text.Text = "無法開啟 SSH 設定視窗：" + ex.Message;
        }
    }

    private async Task TestSshConnectionAsync(bool silent = false)
    {
        if (_context == null) return;
        var ops = _context.Ops;

        if (!silent)
        {
            Detail66Text.Text = "正在測試連線至 git@github.com…";
        }

        // accept-new records the host key on first contact without prompting, and -T requests no
        // terminal. Success is decided by finding a username in the output, not by the exit code.
        var res = await ops.RunAsync("ssh", new[] { "-o", "StrictHostKeyChecking=accept-new", "-T", "git@github.com" });
        var user = ToolOutput.ParseGitHubUsername(res.CombinedOutput);
        // An authenticated login proves the key works even without a local key file, so steps 6-3
        // through 6-6 are all marked Ok.
        if (user != null)
        {
            // Stores the username in the shared context so other code using the same context can
            // read it.
            _context.GitHubUsername = user;
            SetBadge(StatusBadge63, StatusIcon63, StepStatusType.Ok);
            Detail63Text.Text = "已通過 SSH 驗證 (可以使用 1Password / SSH Agent 或本機金鑰)";
            SetBadge(StatusBadge64, StatusIcon64, StepStatusType.Ok);
            Detail64Text.Text = "已成功完成金鑰與身分驗證";
            SetBadge(StatusBadge65, StatusIcon65, StepStatusType.Ok);
            Detail65Text.Text = "已成功連線 GitHub";
            SetBadge(StatusBadge66, StatusIcon66, StepStatusType.Ok);
            Detail66Text.Text = "連線成功！已登入為 GitHub 帳號：" + user;
        }
        else
        {
            // A PublicKeyDenied result points the user to steps 6-4 and 6-5. Any other failure
            // shows the output summarized by ToolOutput.Summarize with 160 passed as the limit.
            var kind = ToolOutput.Classify(res);
            SetBadge(StatusBadge66, StatusIcon66, StepStatusType.Failed);
            if (kind == ToolOutput.PublicKeyDenied)
            {
                Detail66Text.Text = "公鑰未新增至 GitHub。請點擊 6-4 複製公鑰並點擊 6-5 貼上。";
            }
            else
            {
                Detail66Text.Text = ToolOutput.Summarize(res.CombinedOutput, 160);
            }
        }
    }
}
