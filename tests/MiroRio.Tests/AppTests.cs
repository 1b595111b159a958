/*
 * Drives the view models as the composition root wires them. FakeHost answers every service
 * interface, FakeOps serves commands, user variables and files, and FakeHttp sits behind
 * OpenRouterApi. Upcoming's id 102 is Plan's event id, and FakeHost's only setup event pairs the
 * two. Navigation tests go through the MainWindowViewModel from CreateMain, moving CurrentView
 * between login, home and setup. The other tests build HomeViewModel, SetupViewModel or
 * CampEventViewModel directly and assert their state and text after one call.
 */
using System.Net;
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

    /// <summary>
    /// Dates come from DateTimeOffset.Now, so the camp is always 30 days ahead and stays upcoming
    /// whenever the suite runs.
    /// </summary>
    private static readonly CampEvent Upcoming = new(102, "寒假營", DateTimeOffset.Now.AddDays(30), DateTimeOffset.Now.AddDays(34), "新竹");

    /// <summary>
    /// Git is listed first, but positions put OpenRouterKey at 1, Git at 2 and Python at 3, so
    /// setup rows must follow position. Python is the only optional step, which the readiness check
    /// relies on.
    /// </summary>
    private static readonly SetupPlan Plan = new(102, "hash-1",
    [
        new SetupStepPlanItem(StepIds.Git, true, 2),
        new SetupStepPlanItem(StepIds.OpenRouterKey, true, 1),
        new SetupStepPlanItem(StepIds.Python, false, 3),
    ]);

    [Fact]
    public async Task Home_loads_upcoming_camps_with_their_plans_and_selects_the_only_planned_one()
    {
        // The second camp is a copy with id 103 that has no plan, so only 102 can be selected.
        var host = new FakeHost { Events = [Upcoming, Upcoming with { Id = 103, Name = "春季營" }] };
        var home = new HomeViewModel(host, host, host, host);

        await home.LoadAsync();

        Assert.Null(home.ErrorMessage);
        Assert.Equal(["寒假營", "春季營"], home.Events.Select(e => e.Name));
        Assert.True(home.HasSetupEvents);
        Assert.Equal(102, home.SelectedEvent?.Id);
        // A camp without a plan shows the not-open text instead of a step count.
        Assert.Equal("目前未開放行前設定", home.Events[1].SetupSummaryText);
    }

    [Fact]
    public async Task Home_still_lists_camps_when_the_plans_cannot_be_loaded()
    {
        // Plans fail while events succeed. The camps must still be listed, with the status-unknown
        // summary and an error message naming the plan load.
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
        // Restored is null, so start finds no session and lands on login.
        var login = Assert.IsType<LoginViewModel>(main.CurrentView);

        await login.SignInCommand.ExecuteAsync(null);
        var home = Assert.IsType<HomeViewModel>(main.CurrentView);
        Assert.Equal("王小明", main.AccountName);
        home.StartSetupForCommand.Execute(home.Events.Single());

        var setup = Assert.IsType<SetupViewModel>(main.CurrentView);
        Assert.Equal("寒假營", setup.EventNameText);
        // Rows follow plan position, not the order the plan lists them.
        Assert.Equal([StepIds.OpenRouterKey, StepIds.Git, StepIds.Python], setup.Steps.Select(s => s.Descriptor.Id));
        // Opening setup hands both the plan and the signed-in profile to the engine's context.
        Assert.Same(Plan, engine.Context.ActivePlan);
        Assert.Equal(Camper, engine.Context.Profile);
        // FakeHost counts each SendAsync call. This path expects at least two by the time setup
        // opens, while the restored path expects exactly one on reaching home.
        Assert.True(host.Heartbeats >= 2);
        Assert.False(main.IsAllReady);
        // Python is optional and stays unchecked, yet readiness turns true. So IsAllReady counts
        // only required steps and follows row state changes as they happen.
        foreach (var step in setup.Steps.Where(s => s.IsRequired)) step.State = StepState.Ok;
        Assert.True(main.IsAllReady);

        setup.BackCommand.Execute(null);
        // Back returns the same HomeViewModel instance, so its loaded state is kept.
        Assert.Same(home, main.CurrentView);
        await main.LogoutCommand.ExecuteAsync(null);
        Assert.IsType<LoginViewModel>(main.CurrentView);
        Assert.Null(main.AccountName);
        // Logout must clear the profile from the engine context as well as the account name.
        Assert.Null(engine.Context.Profile);
        Assert.True(host.SignedOut);
    }

    [Fact]
    public async Task A_restored_session_goes_straight_home()
    {
        var (host, main, _) = CreateMain();
        // Set before StartAsync, because FakeHost's TryRestoreAsync copies Restored into Current
        // at call time.
        host.Restored = new AuthSession("token", Camper);

        await main.StartAsync();

        Assert.IsType<HomeViewModel>(main.CurrentView);
        Assert.Equal(1, host.Heartbeats);
    }

    [Fact]
    public async Task Detect_all_fills_every_step_and_a_409_raises_the_plan_changed_banner()
    {
        using var ops = new FakeOps();
        // Only the Python probe is answered, and no user variable holds a key.
        ops.Answers["python3 --version"] = FakeOps.Ok("Python 3.12.1");
        var host = new FakeHost { Outcome = new ReportOutcome(false, "活動的行前設定已更新", ConfigurationChanged: true) };
        using var setup = new SetupViewModel(Engine(ops, HttpStatusCode.OK), host, host, host, Plan);

        await setup.DetectAllAsync();

        // States follow plan order: the key row waits for the user, Git is missing and Python is
        // found. The summary counts one Ok over all three steps, optional ones included.
        Assert.Equal([StepState.NeedsUserAction, StepState.Missing, StepState.Ok], setup.Steps.Select(s => s.State));
        Assert.Equal("1 / 3 項完成", setup.ProgressSummary);
        // The banner can only come from ReportAsync's outcome, so detection reports once it
        // finishes, and a ConfigurationChanged outcome leaves the setup unreported.
        Assert.True(setup.ConfigurationChanged);
        Assert.False(setup.IsReported);
    }

    [Fact]
    public async Task A_detection_that_throws_leaves_no_step_checking()
    {
        using var ops = new FakeOps();
        // A key-shaped value makes the key step call OpenRouter, whose client throws
        // InvalidOperationException rather than an HTTP failure.
        ops.UserVariables["ANTHROPIC_AUTH_TOKEN"] = "sk-or-v1-0123456789abcdef";
        var engine = new SetupEngine(SetupSteps.CreateAll(new OpenRouterApi(new FakeHttp(0, failure: new InvalidOperationException("壞了")).Client())), ops);
        var host = new FakeHost();
        using var setup = new SetupViewModel(engine, host, host, host, Plan);

        await setup.DetectAllAsync();

        // Every row returns to Unknown instead of staying Checking, and the exception message
        // reaches the log.
        Assert.All(setup.Steps, step => Assert.Equal(StepState.Unknown, step.State));
        Assert.Contains("檢測發生錯誤：壞了", setup.LogText);
    }

    [Fact]
    public async Task Running_or_installing_asks_first_with_the_exact_commands_and_a_refusal_skips()
    {
        using var ops = new FakeOps();
        var host = new FakeHost { Confirms = false };
        var engine = Engine(ops, HttpStatusCode.OK);
        using var setup = new SetupViewModel(engine, host, host, host, Plan);
        var python = setup.Steps.Single(s => s.Descriptor.Id == StepIds.Python);

        await setup.RunStepAsync(python);
        Assert.Equal(StepState.Skipped, python.State);
        // The dialog receives exactly the commands the engine would run for that step, and
        // refusing marks the step Skipped.
        Assert.Equal(engine.PlannedCommands(python.Descriptor), host.Confirmed);

        host.Confirmed.Clear();
        python.State = StepState.Unknown;
        await setup.InstallAllAsync();
        // Install all offers the planned commands of every row in row order, logs the
        // cancellation, and runs nothing.
        Assert.Equal(setup.Steps.SelectMany(s => engine.PlannedCommands(s.Descriptor)), host.Confirmed);
        Assert.EndsWith("已取消安裝。" + Environment.NewLine, setup.LogText);
        Assert.Empty(ops.Ran);
    }

    [Fact]
    public async Task An_obtained_key_is_validated_then_written_as_the_three_variables()
    {
        using var ops = new FakeOps();
        // ObtainKeyAsync hands over this key, and OpenRouter answers 200, so it validates.
        var host = new FakeHost { KeyToGive = "sk-or-v1-0123456789abcdef" };
        var plan = new SetupPlan(1, "h", [new SetupStepPlanItem(StepIds.OpenRouterKey, true, 1), new SetupStepPlanItem(StepIds.EnvVars, true, 2)]);
        using var setup = new SetupViewModel(Engine(ops, HttpStatusCode.OK), host, host, host, plan);

        await setup.ObtainOpenRouterKeyCommand.ExecuteAsync(null);

        Assert.All(setup.Steps, step => Assert.Equal(StepState.Ok, step.State));
        Assert.Equal("sk-or-v1-0123456789abcdef", ops.UserVariables["ANTHROPIC_AUTH_TOKEN"]);
        Assert.Equal("https://openrouter.ai/api", ops.UserVariables["ANTHROPIC_BASE_URL"]);
    }

    private static SetupEngine Engine(FakeOps ops, HttpStatusCode openRouter) =>
        new(SetupSteps.CreateAll(new OpenRouterApi(new FakeHttp(openRouter).Client())), ops);

    [Fact]
    public async Task Update_check_reads_the_feed_and_the_badge_follows_it()
    {
        // The highest version must win and the unparsable entry must be skipped. Plain string
        // comparison would rank bad above 1.0.10.
        var feed = new FakeHttp(HttpStatusCode.OK, """{"Assets":[{"Version":"0.4.9"},{"Version":"1.0.10"},{"Version":"bad"}]}""");
        var result = await new VelopackUpdateService(feed.Client()).CheckApiConnectionAsync("http://127.0.0.1:1/feed/");

        Assert.True(result.IsConnected);
        Assert.Equal("1.0.10", result.LatestVersion);
        Assert.StartsWith("http://127.0.0.1:1/feed/releases.", feed.Requests.Single().RequestUri!.ToString());

        var offline = await new VelopackUpdateService(new FakeHttp(0, failure: new HttpRequestException("offline")).Client()).CheckForUpdatesManualAsync();
        Assert.False(offline!.IsConnected);
        var host = new FakeHost();
        var home = new HomeViewModel(host, host, host, host);
        await home.CheckForUpdatesAsync();
        // Home shows the failed-connection badge together with the status text of FakeHost's
        // not-connected result.
        Assert.Equal(("🔴 連線失敗", "離線"), (home.UpdateStatusBadgeText, home.UpdateStatusText));
    }

    [Fact]
    public void Start_at_login_is_switched_on_and_off_with_a_launch_agent()
    {
        // A temporary directory serves as the home directory, and finally deletes it even when an
        // assertion fails.
        var home = Directory.CreateTempSubdirectory("mirorio-autostart-").FullName;
        try
        {
            var host = new FakeHost();
            var page = new HomeViewModel(host, host, host, new AutoStartService(home, "/Applications/MiroRio.app/Contents/MacOS/MiroRio"));
            var agent = Path.Combine(home, "Library", "LaunchAgents", "com.pelnolin.mirorio.plist");

            page.ToggleAutoStart();
            Assert.True(page.IsAutoStartEnabled);
            // Switching on writes a launch agent plist under the given home that names the
            // executable path passed in.
            Assert.Contains("<string>/Applications/MiroRio.app/Contents/MacOS/MiroRio</string>", File.ReadAllText(agent));

            page.ToggleAutoStart();
            Assert.False(page.IsAutoStartEnabled);
            // Switching off deletes the plist rather than leaving a disabled one.
            Assert.False(File.Exists(agent));
        }
        finally
        {
            Directory.Delete(home, recursive: true);
        }
    }

    [Fact]
    public async Task Menu_copies_the_diagnostics_and_the_ssh_public_key()
    {
        var (host, main, engine) = CreateMain();
        await main.CopySshPublicKeyCommand.ExecuteAsync(null);
        // No key file exists yet, so nothing is copied and the status says the key has not been
        // generated.
        Assert.Null(host.Copied);
        Assert.StartsWith("尚未產生 SSH 金鑰", main.StatusMessage);

        await main.CopyDiagnosticsCommand.ExecuteAsync(null);
        Assert.Equal("{}", host.Copied);

        // The engine's context holds the FakeOps that CreateMain made. It is disposed by hand at
        // the end because no using covers it.
        var ops = (FakeOps)engine.Context.Ops;
        await ops.WriteAllTextAsync(Core.Setup.Steps.GitStep.PublicKeyPath(ops), "ssh-ed25519 AAAA camper\n");
        await main.CopySshPublicKeyCommand.ExecuteAsync(null);
        // The copied key drops the file's trailing newline.
        Assert.Equal("ssh-ed25519 AAAA camper", host.Copied);
        ops.Dispose();
    }

    [Fact]
    public void Camp_texts_cover_missing_dates_and_place()
    {
        var start = new DateTimeOffset(2027, 1, 25, 9, 0, 0, TimeSpan.FromHours(8));
        var full = new CampEventViewModel(new CampEvent(1, "營", start, start.AddDays(4), "新竹"), Plan);
        var bare = new CampEventViewModel(new CampEvent(2, "營", null, null, " "));

        // Both dates are shown, the location as given, and a step count from the plan. Setup is
        // allowed only because a plan was passed.
        Assert.Equal(("2027/01/25 – 2027/01/29", "新竹", "行前設定：3 個步驟", true), (full.DateRangeText, full.LocationText, full.SetupSummaryText, full.CanStartSetup));
        // Null dates and a whitespace-only location fall back to the undecided texts, and without
        // a plan setup cannot start.
        Assert.Equal(("日期未定", "地點未定", false), (bare.DateRangeText, bare.LocationText, bare.CanStartSetup));
        Assert.Equal("2027/01/25", new CampEventViewModel(new CampEvent(3, "營", start, null, "x")).DateRangeText);
    }

    [Theory]
    [InlineData(StepState.Ok, "✓", "完成", true)]
    [InlineData(StepState.Missing, "!", "未安裝", false)]
    [InlineData(StepState.NeedsUserAction, "→", "待處理", false)]
    [InlineData(StepState.Checking, "…", "檢查中", false)]
    [InlineData(StepState.Unknown, "?", "未檢測", false)]
    public void A_step_row_renders_its_state(StepState state, string glyph, string label, bool verified)
    {
        var row = new SetupStepViewModel(SetupStepCatalog.All.Single(s => s.Id == StepIds.Python)) { State = state };

        Assert.Equal((glyph, label, verified), (row.StatusGlyph, row.StatusLabel, row.Verified));
        // All[0] is chosen by position, so reordering SetupStepCatalog changes which row this
        // checks.
        Assert.True(new SetupStepViewModel(SetupStepCatalog.All[0]).Verified); // the key row has its own button
    }

    private static (FakeHost, MainWindowViewModel, SetupEngine) CreateMain()
    {
        var host = new FakeHost { Events = [Upcoming] };
        var engine = new SetupEngine(SetupSteps.CreateAll(new OpenRouterApi(new HttpClient())), new FakeOps());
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
        /// <summary>
        /// Current becomes Restored on each call, so a null Restored means start finds no session.
        /// </summary>
        public Task<AuthSession?> TryRestoreAsync(CancellationToken ct = default) => Task.FromResult(Current = Restored);
        /// <summary>
        /// Sign-in always succeeds as Camper, with the literal token string "token".
        /// </summary>
        public Task<AuthSession> SignInAsync(CancellationToken ct = default) => Task.FromResult((Current = new AuthSession("token", Camper))!);
        public Task SignOutAsync(CancellationToken ct = default) { (Current, SignedOut) = (null, true); return Task.CompletedTask; }

        public Task<IReadOnlyList<CampEvent>> GetEventsAsync(CancellationToken ct = default) => Task.FromResult(Events);
        /// <summary>
        /// The method is not async, so the throw happens at the call itself rather than inside a
        /// returned task. HomeViewModel has to cope with that for the plans-fail test to pass.
        /// </summary>
        public Task<IReadOnlyList<SetupEvent>> GetSetupEventsAsync(CancellationToken ct = default) => SetupEventsFail
            ? throw new HttpRequestException("offline")
            : Task.FromResult<IReadOnlyList<SetupEvent>>([new SetupEvent(Upcoming, Plan)]);

        public Task CheckAndApplyUpdatesAsync() => Task.CompletedTask;
        /// <summary>
        /// Delegates so that the manual check and the connection check return the same
        /// not-connected result, with current version 1.0.0.
        /// </summary>
        public Task<UpdateCheckResult?> CheckForUpdatesManualAsync(string? apiBaseUrl = null) => CheckApiConnectionAsync(apiBaseUrl);
        public Task<UpdateCheckResult?> CheckApiConnectionAsync(string? apiBaseUrl = null) =>
            Task.FromResult<UpdateCheckResult?>(new UpdateCheckResult(false, "離線", null, "1.0.0", false, DateTimeOffset.Now));

        public bool IsAutoStartEnabled() => false;
        public bool SetAutoStart(bool enable) => true;
        /// <summary>
        /// Records every command offered, in order, and answers with Confirms.
        /// </summary>
        public Task<bool> ConfirmCommandsAsync(string title, IReadOnlyList<string> commands)
        {
            Confirmed.AddRange(commands);
            return Task.FromResult(Confirms);
        }
        /// <summary>
        /// ReportAsync returns this; it defaults to a successful report.
        /// </summary>
        public ReportOutcome Outcome { get; set; } = new(true, "ok");
        public bool Confirms { get; init; } = true;
        public List<string> Confirmed { get; } = [];
        public string? KeyToGive { get; init; }
        public Task<ReportOutcome> ReportAsync(CancellationToken ct = default) => Task.FromResult(Outcome);
        public Task<string> BuildJsonAsync(CancellationToken ct = default) => Task.FromResult("{}");
        public Task<OpenRouterKeySetupResult> ObtainKeyAsync() => Task.FromResult(new OpenRouterKeySetupResult(KeyToGive));
        public Task<bool> SendAsync(CancellationToken ct = default) { Heartbeats++; return Task.FromResult(true); }
        public string? Copied { get; private set; }
        public Task<bool> CopyTextAsync(string text) { Copied = text; return Task.FromResult(true); }
        public Task<bool> OpenUriAsync(Uri uri) => Task.FromResult(true);
        public Task<bool> OpenFolderAsync(string path) => Task.FromResult(true);
        public void ShowMainWindow() { }
        public void Quit() { }
        public Task ShowAsync() => Task.CompletedTask;
    }
}
