/*
 * Drives the environment setup page by building one step row per descriptor and then detecting,
 * installing or re-running those steps through the step runner, while keeping a cumulative log, an
 * "n / total" summary and a report status. The detect, install, single-step and key commands first
 * check IsBusy and then hold the runner's exclusive lease while they work, so a second click
 * during an operation is dropped. After each of those operations, progress is reported. When a
 * reporter exists, two timers also report every two minutes and refresh the relative "reported …
 * ago" text every second, both posting onto the UI thread. GitHub account and Git steps are sent
 * to their dialogs instead of being executed, and each dialog path re-detects its step when the
 * dialog returns.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MiroRio.Core.Api;
using MiroRio.Core.Reporting;
using MiroRio.Core.Setup;
using MiroRio.Core.Setup.Steps;
using MiroRio.Models;
using MiroRio.Services;

namespace MiroRio.ViewModels;

/// <summary>環境建置頁：依步驟清單檢測與安裝，活動路自動帶入；所有操作皆可重複執行。</summary>
public partial class SetupViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Supplies detection, execution, the planned-command preview and the shared Context that the
    /// key and dialog paths write into.
    /// </summary>
    private readonly ISetupStepRunner _runner;
    private readonly IConfirmDialogService _confirm;
    /// <summary>
    /// Optional; when null, no timers are created and ReportAsync returns without logging anything.
    /// </summary>
    private readonly ISetupReporter? _reporter;
    private readonly IOpenRouterKeySetupService _openRouterKeySetup;
    /// <summary>
    /// Both timers stay null without a reporter, which is why Dispose uses null-conditional calls.
    /// </summary>
    private readonly Timer? _periodicReportTimer;
    private readonly Timer? _relativeTimeTimer;
    /// <summary>
    /// Set only by a delivered report and cleared by a failed one; together with IsReported it
    /// decides the status text.
    /// </summary>
    private DateTimeOffset? _lastReportedAt;

    public event Action? BackRequested;

    public ObservableCollection<SetupStepViewModel> Steps { get; } = new();
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _logText = "";
    [ObservableProperty] private string _progressSummary = "";
    [ObservableProperty] private bool _isReported;
    [ObservableProperty] private string _reportStatusText = "尚未回報目前進度";
    [ObservableProperty] private string _eventNameText = "";
    /// <summary>
    /// Only ever set to true in this class, once a report says the setup plan changed; nothing here
    /// resets it.
    /// </summary>
    [ObservableProperty] private bool _configurationChanged;
    /// <summary>
    /// Holds the full log; each append republishes the whole buffer through LogText.
    /// </summary>
    private readonly StringBuilder _log = new();

    public SetupViewModel(
        ISetupStepRunner runner, IConfirmDialogService confirm,
        ISetupReporter? reporter = null, IOpenRouterKeySetupService? openRouterKeySetup = null,
        SetupPlan? plan = null)
    {
        _runner = runner;
        _confirm = confirm;
        _reporter = reporter;
        // A no-op fallback lets ObtainOpenRouterKeyAsync call the service without a null check.
        _openRouterKeySetup = openRouterKeySetup ?? new NoopOpenRouterKeySetupService();
        // 活動路：依回應中的 setupPlan 建步驟，每步標出是否為活動必需。
        var descriptors = plan is null
            ? SetupStepCatalog.All
            : SetupPlanResolver.Resolve(plan).Steps;
        // Without a plan, the `?? true` marks every catalog step as required; with a plan,
        // IsRequired decides per step id. CommandPreview joins the planned commands one per line.
        foreach (var s in descriptors)
            Steps.Add(new SetupStepViewModel(s, plan?.IsRequired(s.Id) ?? true)
            { CommandPreview = string.Join("\n", runner.PlannedCommands(s)) });
        // Computes the summary before any detection has run.
        UpdateSummary();

        // 啟動定時回報與每秒更新相對時間的計時器
        if (_reporter is not null)
        {
            // The first report fires after two minutes and then repeats every two minutes. The
            // System.Threading.Timer callback runs on a pool thread, so the work is posted to the
            // UI thread because ReportAsync changes bound properties.
            _periodicReportTimer = new Timer(_ =>
            {
                Dispatcher.UIThread.Post(async () => await ReportAsync());
            }, null, TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(2));

            // A per-second refresh lets "N 秒前" advance between reports.
            _relativeTimeTimer = new Timer(_ =>
            {
                Dispatcher.UIThread.Post(UpdateReportStatusText);
            }, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        }
    }

    [RelayCommand]
    public async Task DetectAllAsync()
    {
        // A click while busy is ignored rather than queued.
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            using var lease = await _runner.AcquireExclusiveAsync();
            AppendLog("開始檢測環境…");
            // Every step is shown as Checking up front and then replaced in order by its result;
            // if one throws, ResetChecking returns the steps not yet reached to Unknown.
            foreach (var step in Steps) step.State = StepState.Checking;
            foreach (var step in Steps)
            {
                step.Apply(await _runner.DetectAsync(step.Descriptor));
                AppendLog($"{step.Title}：{step.StatusLabel}{FormatDetail(step)}");
                // Updated per step so the count advances live during the loop.
                UpdateSummary();
            }
            AppendLog("檢測完成。");
        }
        catch (Exception ex) { AppendLog($"檢測發生錯誤：{ex.Message}"); ResetChecking(); }
        finally { IsBusy = false; }
        // Runs after finally has cleared IsBusy, so it also reports after a caught detection
        // error.
        await ReportAsync();
    }

    /// <summary>將尚未完成的步驟依序執行；可能變動機器的步驟在執行前顯示即將執行的指令供確認。</summary>
    [RelayCommand]
    public async Task InstallAllAsync()
    {
        if (IsBusy) return;
        // Pending means any state other than Ok or Skipped. For example, with three Ok, one
        // Skipped and one Failed step, only the Failed step is pending.
        var pending = Steps.Where(s => s.State is not (StepState.Ok or StepState.Skipped)).ToList();
        if (pending.Count == 0) { AppendLog("所有步驟都已完成，無需安裝。"); return; }
        // When any pending step mutates the machine, one confirmation shows the commands of all
        // pending steps. Passing alreadyConfirmed: true below keeps RunStepCoreAsync from asking
        // again.
        if (pending.Any(s => s.MutatesMachine))
        {
            var preview = pending.SelectMany(s => _runner.PlannedCommands(s.Descriptor)).ToList();
            // Declining returns before IsBusy is set, so no report follows.
            if (!await _confirm.ConfirmCommandsAsync("即將執行以下指令", preview))
            { AppendLog("已取消安裝。"); return; }
        }
        IsBusy = true;
        try
        {
            using var lease = await _runner.AcquireExclusiveAsync();
            // Steps run one at a time in list order. A pending GitHub account or Git step opens
            // its dialog in the middle of this loop.
            foreach (var s in pending) await RunStepCoreAsync(s, alreadyConfirmed: true);
        }
        finally { IsBusy = false; }
        await ReportAsync();
    }

    /// <summary>回報目前進度（也在每次操作後與定時自動回報）。最佳努力，不影響環境設定結果。</summary>
    [RelayCommand]
    public async Task ReportAsync()
    {
        if (_reporter is null) return;
        AppendLog("回報進度…");
        try
        {
            var outcome = await _reporter.ReportAsync();
            // A delivered report stamps the current time; any other outcome clears the timestamp
            // so the text reads as not reported.
            if (outcome.Delivered)
            {
                IsReported = true;
                _lastReportedAt = DateTimeOffset.Now;
                UpdateReportStatusText();
            }
            else
            {
                IsReported = false;
                _lastReportedAt = null;
                UpdateReportStatusText();
            }
            AppendLog(outcome.Detail);
            // 設定已變更 → 提示使用者返回首頁。
            if (outcome.ConfigurationChanged)
            {
                ConfigurationChanged = true;
                AppendLog("請返回首頁重新進入這場活動的設定，以取得最新的步驟。");
            }
        }
        catch (Exception ex)
        {
            IsReported = false;
            _lastReportedAt = null;
            UpdateReportStatusText();
            AppendLog($"回報失敗（不影響你的環境設定）：{ex.Message}");
        }
    }

    private void UpdateReportStatusText()
    {
        // Both checks are needed, because the timer keeps calling this whether or not a report has
        // succeeded.
        if (!IsReported || !_lastReportedAt.HasValue)
        {
            ReportStatusText = "尚未回報目前進度";
            return;
        }

        // The casts truncate. For example, 3 s gives "剛才", 75 s gives TotalMinutes 1.25 and "1
        // 分鐘前", and 2 h 30 min gives "2 小時前".
        var elapsed = DateTimeOffset.Now - _lastReportedAt.Value;
        string timeStr;
        if (elapsed.TotalSeconds < 5) timeStr = "剛才";
        else if (elapsed.TotalSeconds < 60) timeStr = $"{(int)elapsed.TotalSeconds} 秒前";
        else if (elapsed.TotalMinutes < 60) timeStr = $"{(int)elapsed.TotalMinutes} 分鐘前";
        else timeStr = $"{(int)elapsed.TotalHours} 小時前";

        ReportStatusText = $"已回報目前進度 ({timeStr})";
    }

    [RelayCommand]
    public async Task RunStepAsync(SetupStepViewModel step)
    {
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            using var lease = await _runner.AcquireExclusiveAsync();
            // alreadyConfirmed: false lets a mutating step ask for its own confirmation.
            await RunStepCoreAsync(step, alreadyConfirmed: false);
        }
        finally { IsBusy = false; }
        await ReportAsync();
    }

    /// <summary>自動取得並填入 OpenRouter 金鑰，取得後重新檢測；金鑰就緒則寫入 Anthropic 環境變數。</summary>
    [RelayCommand]
    public async Task ObtainOpenRouterKeyAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            using var lease = await _runner.AcquireExclusiveAsync();
            var result = await _openRouterKeySetup.ObtainKeyAsync();
            // A null key with ErrorDetail is logged as a failure; a null key without it is treated
            // as a cancel.
            if (result.Key is null) { AppendLog(result.ErrorDetail is not null ? $"取得 OpenRouter 金鑰失敗：{result.ErrorDetail}" : "已取消。"); return; }
            // Stored in the shared context before re-detection so the detector sees the new key.
            _runner.Context.OpenRouterKey = result.Key;
            // First throws if the step list has no OpenRouterKey step; the catch below logs that
            // case.
            var step = Steps.First(s => s.Descriptor.Id == StepIds.OpenRouterKey);
            step.State = StepState.Checking;
            step.Apply(await _runner.DetectAsync(step.Descriptor));
            AppendLog($"{step.Title}：{step.StatusLabel}{FormatDetail(step)}");
            UpdateSummary();

            // 金鑰步驟就緒後，自動將 Anthropic 環境變數寫入使用者層級
            if (step.State == StepState.Ok)
            {
                // Runs only after the key step detects as Ok and cannot be cancelled. The env-var
                // step, if present, is then re-detected to show the result.
                await _runner.Context.Ops.SetUserEnvironmentVariablesAsync(AnthropicEnvironment.BuildAll(result.Key), CancellationToken.None);
                var envStep = Steps.FirstOrDefault(s => s.Descriptor.Id == StepIds.EnvVars);
                if (envStep is not null)
                {
                    envStep.State = StepState.Checking;
                    envStep.Apply(await _runner.DetectAsync(envStep.Descriptor));
                    AppendLog($"{envStep.Title}：{envStep.StatusLabel}{FormatDetail(envStep)}");
                    UpdateSummary();
                }
            }
        }
        catch (Exception ex) { AppendLog($"取得金鑰時發生錯誤：{ex.Message}"); ResetChecking(); }
        finally { IsBusy = false; }
        await ReportAsync();
    }

    [RelayCommand]
    public async Task OpenGitHubSignupAsync()
    {
        AppendLog("開啟 GitHub 帳號指引與註冊頁面…");
        try
        {
            // The main window exists only under the classic desktop lifetime; without it, the
            // dialog is shown non-modally.
            var main = (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
            var window = new Views.GitHubAuthWebViewWindow();
            if (main is not null)
            {
                await window.ShowDialog(main);
            }
            else
            {
                window.Show();
            }

            // 若使用者標記已完成帳號註冊
            if (window.IsMarkedCompleted)
            {
                // Records completion and the detected username through the shared context, then
                // re-detects the account step.
                await GitHubAccountStep.MarkCompletedAsync(_runner.Context, window.DetectedUsername);
                var step = Steps.FirstOrDefault(s => s.Descriptor.Id == StepIds.GitHubAccount);
                if (step is not null)
                {
                    step.State = StepState.Checking;
                    step.Apply(await _runner.DetectAsync(step.Descriptor));
                    AppendLog($"{step.Title}：{step.StatusLabel}{FormatDetail(step)}");
                    UpdateSummary();
                }
            }
        }
        catch (Exception ex)
        {
            AppendLog($"無法開啟 GitHub 指引視窗：{ex.Message}");
            ResetChecking();
        }
    }

    [RelayCommand]
    public async Task OpenGitSshChecklistAsync()
    {
        AppendLog("開啟 Git 與 SSH 金鑰 6 大步驟檢測與輔助視窗…");
        try
        {
            var main = (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
            var checklist = new Views.GitSshChecklistDialog(_runner.Context);
            if (main is not null)
            {
                await checklist.ShowDialog(main);
            }
            else
            {
                checklist.Show();
            }

            // 視窗關閉後，自動重跑一次 Git 步驟的偵測
            var step = Steps.FirstOrDefault(s => s.Descriptor.Id == StepIds.Git);
            if (step is not null)
            {
                step.State = StepState.Checking;
                step.Apply(await _runner.DetectAsync(step.Descriptor));
                AppendLog($"{step.Title}：{step.StatusLabel}{FormatDetail(step)}");
                UpdateSummary();
            }
        }
        catch (Exception ex)
        {
            AppendLog($"無法開啟 Git & SSH 檢測視窗：{ex.Message}");
            ResetChecking();
        }
    }

    /// <summary>
    /// Neither sets IsBusy nor takes the lease; every caller already holds both.
    /// </summary>
    private async Task RunStepCoreAsync(SetupStepViewModel step, bool alreadyConfirmed)
    {
        // GitHub 帳號步驟交給指引視窗處理
        if (step.Descriptor.Id == StepIds.GitHubAccount)
        {
            await OpenGitHubSignupAsync();
            return;
        }

        if (step.Descriptor.Id == StepIds.Git)
        {
            await OpenGitSshChecklistAsync();
            return;
        }

        // A declined step becomes Skipped, which InstallAllAsync's pending filter then excludes.
        if (!alreadyConfirmed && step.MutatesMachine)
        {
            var commands = _runner.PlannedCommands(step.Descriptor);
            if (!await _confirm.ConfirmCommandsAsync($"即將執行：{step.Title}", commands))
            { AppendLog($"已略過 {step.Title}。"); step.State = StepState.Skipped; UpdateSummary(); return; }
        }
        step.State = StepState.Checking;

        // 開啟視窗化 Terminal GUI
        var main = (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        // The dialog shows a header listing the planned commands, or the step description when
        // there are none, and then echoes the run's output.
        var terminalDialog = new Views.TerminalConsoleDialog();
        terminalDialog.SetTitleText($"Terminal - {step.Title}");
        terminalDialog.AppendLog($"[INFO] 開始執行步驟：{step.Title}");

        var commandsToRun = _runner.PlannedCommands(step.Descriptor);
        if (commandsToRun.Count > 0)
        {
            terminalDialog.AppendLog($"$ 預計執行指令 ({commandsToRun.Count} 項)：");
            foreach (var cmd in commandsToRun) terminalDialog.AppendLog($"  > {cmd}");
            terminalDialog.AppendLog("----------------------------------------");
        }
        else
        {
            terminalDialog.AppendLog($"$ 正在執行：{step.Title} ({step.Description})");
            terminalDialog.AppendLog("----------------------------------------");
        }

        // Shown non-modally, so execution starts while the dialog is open.
        if (main is not null) terminalDialog.Show(main);
        else terminalDialog.Show();

        // Progress<T> captures the current synchronization context when it is created, so each
        // output line reaches both the page log and the dialog through that context.
        var progress = new Progress<string>(line => { AppendLog(line); terminalDialog.AppendLog(line); });
        try
        {
            step.Apply(await _runner.ExecuteAsync(step.Descriptor, progress, CancellationToken.None));
            // Ok and Skipped both close the dialog as successful; any other resulting state closes
            // it as unsuccessful.
            if (step.State == StepState.Ok)
                terminalDialog.MarkFinished(true, $"{step.Title} 成功：{step.Detail}");
            else if (step.State == StepState.Skipped)
                terminalDialog.MarkFinished(true, $"{step.Title} 已略過：{step.Detail}");
            else
                terminalDialog.MarkFinished(false, $"{step.Title} 未完全成功：{step.Detail}");
        }
        catch (Exception ex)
        {
            // An exception becomes a Failed outcome carrying its message, so the row shows the
            // error instead of staying Checking.
            step.Apply(new StepOutcome(StepState.Failed, ex.Message, null, null));
            AppendLog($"{step.Title} 失敗：{ex.Message}");
            terminalDialog.MarkFinished(false, $"發生錯誤：{ex.Message}");
        }
        // Runs on both success and failure paths.
        UpdateSummary();
    }

    [RelayCommand]
    private void Back() => BackRequested?.Invoke();

    [RelayCommand]
    public void OpenSystemPropertiesAdvanced()
    {
        try
        {
            // On other operating systems the command does nothing and logs nothing.
            if (OperatingSystem.IsWindows())
            {
                var sysPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "SystemPropertiesAdvanced.exe");
                if (!System.IO.File.Exists(sysPath))
                {
                    // If the file is not found in the System folder, the bare name is passed to
                    // the shell to resolve.
                    sysPath = "SystemPropertiesAdvanced.exe"; // Fallback
                }
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(sysPath) { UseShellExecute = true });
                AppendLog("已開啟 Windows 系統進階設定 (SystemPropertiesAdvanced.exe)");
            }
        }
        catch (Exception ex)
        {
            AppendLog($"無法開啟系統設定：{ex.Message}");
        }
    }

    private static string FormatDetail(SetupStepViewModel step)
    {
        var sb = new StringBuilder();
        // For example, Detail "ok" and Version "2.4" give " — ok (2.4)"; when both are blank the
        // result is "".
        if (!string.IsNullOrWhiteSpace(step.Detail)) sb.Append($" — {step.Detail}");
        if (!string.IsNullOrWhiteSpace(step.Version)) sb.Append($" ({step.Version})");
        return sb.ToString();
    }

    private void UpdateSummary()
    {
        // Only Ok counts as done. With six steps, four Ok and one Skipped, the summary reads "4 /
        // 6 項完成".
        var done = Steps.Count(s => s.State == StepState.Ok);
        ProgressSummary = $"{done} / {Steps.Count} 項完成";
    }

    /// <summary>A detection that threw leaves the steps it had not finished unprobed, not checking forever.</summary>
    private void ResetChecking()
    {
        foreach (var step in Steps.Where(s => s.State == StepState.Checking)) step.State = StepState.Unknown;
    }

    private void AppendLog(string line)
    {
        // The log grows without limit, and each append rebuilds the full string.
        _log.AppendLine(line);
        LogText = _log.ToString();
    }

    public void Dispose()
    {
        // Stops both timers so no further reports or status refreshes are posted.
        _periodicReportTimer?.Dispose();
        _relativeTimeTimer?.Dispose();
    }
}
