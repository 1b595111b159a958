using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MiroRio.Core.Api;
using MiroRio.Core.Reporting;
using MiroRio.Core.Setup;
using MiroRio.Core.Setup.Steps;
using MiroRio.Services;

namespace MiroRio.ViewModels;

/// <summary>The main window: which page is shown (login → home → setup), the menu commands
/// and the status bar.</summary>
public partial class MainWindowViewModel : ViewModelBase
{
    private readonly IAuthService _auth;
    private readonly IEventsService _events;
    private readonly IUpdateService _updates;
    private readonly IAutoStartService _autoStart;
    private readonly ISetupStepRunner _runner;
    private readonly IConfirmDialogService _confirm;
    private readonly ISetupReporter _reporter;
    private readonly IOpenRouterKeySetupService _keySetup;
    private readonly IHeartbeatService _heartbeat;
    private readonly IDesktopIntegration _desktop;
    private readonly IAboutDialogService _about;
    private readonly IDiagnosticsViewerService _diagnostics;
    private readonly ISettingsDialogService _settings;
    private readonly string _reportFolder;

    /// <summary>
    /// The version is shown with a leading v: for example, "1.2.0" becomes "v1.2.0".
    /// </summary>
    public MainWindowViewModel(IAuthService auth, IEventsService events, IUpdateService updates,
        IAutoStartService autoStart, ISetupStepRunner runner, IConfirmDialogService confirm,
        ISetupReporter reporter, IOpenRouterKeySetupService keySetup, IHeartbeatService heartbeat,
        IDesktopIntegration desktop, IAboutDialogService about, IDiagnosticsViewerService diagnostics,
        ISettingsDialogService settings, string reportFolder, string version)
    {
        (_auth, _events, _updates, _autoStart, _runner, _confirm, _reporter) = (auth, events, updates, autoStart, runner, confirm, reporter);
        (_keySetup, _heartbeat, _desktop, _about, _diagnostics, _settings) = (keySetup, heartbeat, desktop, about, diagnostics, settings);
        _reportFolder = reportFolder;
        VersionText = $"v{version}";
    }

    [ObservableProperty] private object? _currentView;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowReadiness))] private string? _accountName;
    [ObservableProperty] private HomeViewModel? _home;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsAllReady)), NotifyPropertyChangedFor(nameof(ReadinessText))]
    private SetupViewModel? _setup;

    public string VersionText { get; }
    public bool ShowReadiness => AccountName is not null;

    /// <summary>Every required step of the open plan is Ok.</summary>
    public bool IsAllReady => Setup is { } setup && setup.Steps.Where(s => s.IsRequired).All(s => s.State == StepState.Ok);
    public string ReadinessText => IsAllReady ? "必要步驟皆已完成" : "尚有必要步驟未完成";

    /// <summary>Restores a stored session straight to the home page, else shows the login page.</summary>
    public async Task StartAsync()
    {
        AuthSession? session = null;
        // A failed restore is shown in the status bar and falls back to the login page instead of
        // stopping startup.
        try { session = await _auth.TryRestoreAsync(); }
        catch (Exception ex) { StatusMessage = "無法還原登入狀態：" + ex.Message; }
        if (session is null) ShowLogin();
        else await ShowHomeAsync(session);
    }

    private void ShowLogin()
    {
        var login = new LoginViewModel(_auth);
        // Each login page gets its own handler, so signing out and in again wires a fresh one.
        login.SignedIn += async session => await ShowHomeAsync(session);
        CurrentView = login;
    }

    private async Task ShowHomeAsync(AuthSession session)
    {
        AccountName = session.Profile.Name;
        // The runner context follows the session: it is set here, refreshed in StartSetup and
        // cleared in LogoutAsync.
        _runner.Context.Profile = session.Profile;
        var home = new HomeViewModel(_auth, _events, _updates, _autoStart);
        home.StartSetupRequested += StartSetup;
        home.SignOutRequested += async () => await LogoutAsync();
        Home = home;
        CurrentView = home;
        await home.InitializeAsync();
    }

    private void StartSetup(SetupPlan plan, string eventName)
    {
        _runner.ActivatePlan(plan);
        _runner.Context.Profile = _auth.Current?.Profile;
        // The previous setup page is disposed before it is replaced, which stops its report
        // timers.
        Setup?.Dispose();
        var setup = new SetupViewModel(_runner, _confirm, _reporter, _keySetup, plan) { EventNameText = eventName };
        setup.BackRequested += () => CurrentView = Home;
        // IsAllReady is computed and raises nothing on its own, so every row's state change has to
        // raise it here.
        foreach (var step in setup.Steps) step.PropertyChanged += OnStepChanged;
        Setup = setup;
        CurrentView = setup;
    }

    private void OnStepChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only State affects readiness; changes to Detail or Version are ignored.
        if (e.PropertyName != nameof(SetupStepViewModel.State)) return;
        OnPropertyChanged(nameof(IsAllReady));
        OnPropertyChanged(nameof(ReadinessText));
    }

    /// <summary>Every page change while signed in sends a heartbeat.</summary>
    partial void OnCurrentViewChanged(object? value)
    {
        // Not awaited: the page change does not wait for the heartbeat, and a failure of it is not
        // observed here.
        if (_auth.Current is not null) _ = _heartbeat.SendAsync();
    }

    [RelayCommand]
    private async Task LogoutAsync()
    {
        // Sign out first, then clear the pages, so the login page appears only once the session is
        // gone.
        await _auth.SignOutAsync();
        Setup?.Dispose();
        (Setup, Home, AccountName) = (null, null, null);
        _runner.Context.Profile = null;
        ShowLogin();
    }

    [RelayCommand]
    private Task RecheckAsync() => OnSetupPage(setup => setup.DetectAllAsync());

    [RelayCommand]
    private Task InstallAllAsync() => OnSetupPage(setup => setup.InstallAllAsync());

    [RelayCommand]
    private Task OpenSystemPropertiesAsync() => OnSetupPage(setup => { setup.OpenSystemPropertiesAdvanced(); return Task.CompletedTask; });

    [RelayCommand]
    private async Task ReportProgressAsync()
    {
        // On the setup page the report goes through its view model so that page's report status
        // stays current; otherwise the reporter is called directly.
        if (Setup is not null)
        {
            await Setup.ReportAsync();
            StatusMessage = Setup.ReportStatusText;
            return;
        }
        try { StatusMessage = (await _reporter.ReportAsync()).Detail; }
        catch (Exception ex) { StatusMessage = "回報失敗：" + ex.Message; }
    }

    /// <summary>
    /// Menu commands that need the setup page switch to it first, so the user sees the result.
    /// </summary>
    private Task OnSetupPage(Func<SetupViewModel, Task> action)
    {
        if (Setup is null)
        {
            StatusMessage = "請先在首頁選擇活動並開始設定。";
            return Task.CompletedTask;
        }
        CurrentView = Setup;
        return action(Setup);
    }

    [RelayCommand]
    private async Task CopyDiagnosticsAsync()
    {
        try
        {
            // Building the JSON may throw and is caught below; a clipboard failure comes back as
            // false, not as an exception.
            StatusMessage = await _desktop.CopyTextAsync(await _reporter.BuildJsonAsync()) ? "已複製診斷資訊。" : "無法存取剪貼簿。";
        }
        catch (Exception ex) { StatusMessage = "無法收集診斷資訊：" + ex.Message; }
    }

    [RelayCommand]
    private async Task CopySshPublicKeyAsync()
    {
        var ops = _runner.Context.Ops;
        var path = GitStep.PublicKeyPath(ops);
        // Until a key exists, the expected path is shown instead of copying anything.
        if (!ops.FileExists(path))
        {
            StatusMessage = "尚未產生 SSH 金鑰（" + path + "）。";
            return;
        }
        // Trimmed so surrounding whitespace, such as a trailing newline, is not copied.
        StatusMessage = await _desktop.CopyTextAsync((await ops.ReadAllTextAsync(path)).Trim()) ? "已複製 SSH 公鑰。" : "無法存取剪貼簿。";
    }

    [RelayCommand]
    private async Task OpenReportFolderAsync()
    {
        // Created first so the folder can be opened even before any report has been written there.
        Directory.CreateDirectory(_reportFolder);
        if (!await _desktop.OpenFolderAsync(_reportFolder)) StatusMessage = "無法開啟資料夾：" + _reportFolder;
    }

    [RelayCommand]
    private Task OpenChecklistAsync() => OpenAsync(ChecklistUri);

    [RelayCommand]
    private Task OpenOpenRouterKeysAsync() => OpenAsync(new Uri("https://openrouter.ai/keys"));

    [RelayCommand]
    private Task OpenGitHubSshKeysAsync() => OpenAsync(new Uri("https://github.com/settings/keys"));

    /// <summary>The camps' pre-camp checklist on the club site.</summary>
    private Uri ChecklistUri => new(ClubApiOptions.FromEnvironment().BaseAddress, "/checklist");

    private async Task OpenAsync(Uri uri)
    {
        if (!await _desktop.OpenUriAsync(uri)) StatusMessage = "無法開啟 " + uri;
    }

    [RelayCommand]
    private Task PreviewReportAsync() => _diagnostics.ShowAsync();

    [RelayCommand]
    private Task OpenSettingsAsync() => _settings.ShowAsync();

    [RelayCommand]
    private Task ShowAboutAsync() => _about.ShowAsync();

    [RelayCommand]
    private void Quit() => _desktop.Quit();
}
