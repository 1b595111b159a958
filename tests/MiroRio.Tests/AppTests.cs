using MiroRio.Core.Api;
using MiroRio.Core.Platform;
using MiroRio.Core.Reporting;
using MiroRio.Core.Setup;
using MiroRio.Models;
using MiroRio.Services;
using MiroRio.ViewModels;

namespace MiroRio.Tests;

/// <summary>The view models as the composition root joins them, over fakes of the services.</summary>
public sealed class AppTests
{
    private static readonly UserProfile Camper = new("club-001", "王小明", "xiaoming@example.com");

    private static readonly CampEvent Upcoming = new(102, "寒假營", DateTimeOffset.Now.AddDays(30), DateTimeOffset.Now.AddDays(34), "新竹");

    private static readonly SetupPlan Plan = new(102, "hash-1",
    [
        new SetupStepPlanItem(StepIds.Git, true, 2),
        new SetupStepPlanItem(StepIds.OpenRouterKey, true, 1),
        new SetupStepPlanItem(StepIds.Python, false, 3),
    ]);

    [Fact]
    public async Task Home_loads_upcoming_camps_with_their_plans_and_selects_the_only_planned_one()
    {
        var host = new FakeHost { Events = [Upcoming, Upcoming with { Id = 103, Name = "春季營" }] };
        var home = new HomeViewModel(host, host, host, host);

        await home.LoadAsync();

        Assert.Null(home.ErrorMessage);
        Assert.Equal(["寒假營", "春季營"], home.Events.Select(e => e.Name));
        Assert.True(home.HasSetupEvents);
        Assert.Equal(102, home.SelectedEvent?.Id);
        Assert.Equal("目前未開放行前設定", home.Events[1].SetupSummaryText);
    }

    [Fact]
    public async Task Home_still_lists_camps_when_the_plans_cannot_be_loaded()
    {
        var host = new FakeHost { Events = [Upcoming], SetupEventsFail = true };
        var home = new HomeViewModel(host, host, host, host);

        await home.LoadAsync();

        Assert.Single(home.Events);
        Assert.False(home.HasSetupEvents);
        Assert.Equal("無法確認行前設定狀態", home.Events[0].SetupSummaryText);
        Assert.StartsWith("無法載入行前設定步驟", home.ErrorMessage);
    }

    [Fact]
    public async Task Sign_in_opens_home_then_setup_in_plan_order_and_sign_out_returns_to_login()
    {
        var (host, main, engine) = CreateMain();
        await main.StartAsync();
        var login = Assert.IsType<LoginViewModel>(main.CurrentView);

        await login.SignInCommand.ExecuteAsync(null);
        var home = Assert.IsType<HomeViewModel>(main.CurrentView);
        Assert.Equal("王小明", main.AccountName);
        home.StartSetupForCommand.Execute(home.Events.Single());

        var setup = Assert.IsType<SetupViewModel>(main.CurrentView);
        Assert.Equal("寒假營", setup.EventNameText);
        Assert.Equal([StepIds.OpenRouterKey, StepIds.Git, StepIds.Python], setup.Steps.Select(s => s.Descriptor.Id));
        Assert.Same(Plan, engine.Context.ActivePlan);
        Assert.Equal(Camper, engine.Context.Profile);
        Assert.True(host.Heartbeats >= 2);
        Assert.False(main.IsAllReady);
        foreach (var step in setup.Steps.Where(s => s.IsRequired)) step.State = StepState.Ok;
        Assert.True(main.IsAllReady);

        setup.BackCommand.Execute(null);
        Assert.Same(home, main.CurrentView);
        await main.LogoutCommand.ExecuteAsync(null);
        Assert.IsType<LoginViewModel>(main.CurrentView);
        Assert.Null(main.AccountName);
        Assert.Null(engine.Context.Profile);
        Assert.True(host.SignedOut);
    }

    [Fact]
    public async Task A_restored_session_goes_straight_home()
    {
        var (host, main, _) = CreateMain();
        host.Restored = new AuthSession("token", Camper);

        await main.StartAsync();

        Assert.IsType<HomeViewModel>(main.CurrentView);
        Assert.Equal(1, host.Heartbeats);
    }

    private static (FakeHost, MainWindowViewModel, SetupEngine) CreateMain()
    {
        var host = new FakeHost { Events = [Upcoming] };
        var engine = new SetupEngine(SetupSteps.CreateAll(new OpenRouterApi(new HttpClient())), new PlatformOps(Path.GetTempPath()));
        var main = new MainWindowViewModel(host, host, host, host, engine, host, host, host, host, host, host, host, host,
            Path.GetTempPath(), "1.0.0");
        return (host, main, engine);
    }

    /// <summary>One fake for every service the main window is handed.</summary>
    private sealed class FakeHost : IAuthService, IEventsService, IUpdateService, IAutoStartService, IConfirmDialogService,
        ISetupReporter, IOpenRouterKeySetupService, IHeartbeatService, IDesktopIntegration, IAboutDialogService,
        IDiagnosticsViewerService, ISettingsDialogService
    {
        public IReadOnlyList<CampEvent> Events { get; init; } = [];
        public bool SetupEventsFail { get; init; }
        public AuthSession? Restored { get; set; }
        public int Heartbeats { get; private set; }
        public bool SignedOut { get; private set; }

        public AuthSession? Current { get; private set; }
        public Task<AuthSession?> TryRestoreAsync(CancellationToken ct = default) => Task.FromResult(Current = Restored);
        public Task<AuthSession> SignInAsync(CancellationToken ct = default) => Task.FromResult((Current = new AuthSession("token", Camper))!);
        public Task SignOutAsync(CancellationToken ct = default) { (Current, SignedOut) = (null, true); return Task.CompletedTask; }

        public Task<IReadOnlyList<CampEvent>> GetEventsAsync(CancellationToken ct = default) => Task.FromResult(Events);
        public Task<IReadOnlyList<SetupEvent>> GetSetupEventsAsync(CancellationToken ct = default) => SetupEventsFail
            ? throw new HttpRequestException("offline")
            : Task.FromResult<IReadOnlyList<SetupEvent>>([new SetupEvent(Upcoming, Plan)]);

        public Task CheckAndApplyUpdatesAsync() => Task.CompletedTask;
        public Task<UpdateCheckResult?> CheckForUpdatesManualAsync(string? apiBaseUrl = null) => CheckApiConnectionAsync(apiBaseUrl);
        public Task<UpdateCheckResult?> CheckApiConnectionAsync(string? apiBaseUrl = null) =>
            Task.FromResult<UpdateCheckResult?>(new UpdateCheckResult(false, "離線", null, "1.0.0", false, DateTimeOffset.Now));

        public bool IsAutoStartEnabled() => false;
        public bool SetAutoStart(bool enable) => true;
        public Task<bool> ConfirmCommandsAsync(string title, IReadOnlyList<string> commands) => Task.FromResult(true);
        public Task<ReportOutcome> ReportAsync(CancellationToken ct = default) => Task.FromResult(new ReportOutcome(true, "ok"));
        public Task<string> BuildJsonAsync(CancellationToken ct = default) => Task.FromResult("{}");
        public Task<OpenRouterKeySetupResult> ObtainKeyAsync() => Task.FromResult(new OpenRouterKeySetupResult(null));
        public Task<bool> SendAsync(CancellationToken ct = default) { Heartbeats++; return Task.FromResult(true); }
        public Task<bool> CopyTextAsync(string text) => Task.FromResult(true);
        public Task<bool> OpenUriAsync(Uri uri) => Task.FromResult(true);
        public Task<bool> OpenFolderAsync(string path) => Task.FromResult(true);
        public void ShowMainWindow() { }
        public void Quit() { }
        public Task ShowAsync() => Task.CompletedTask;
    }
}
