using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using MiroRio.Core.Api;
using MiroRio.Core.Diagnostics;
using MiroRio.Core.Platform;
using MiroRio.Core.Reporting;
using MiroRio.Core.Setup;
using MiroRio.Services;
using MiroRio.ViewModels;
using MiroRio.Views;

namespace MiroRio;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    /// <summary>The composition root: creates the real classes and hands them on.</summary>
    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var window = new MainWindow();
            Window? Owner() => window;
            var version = typeof(App).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

            var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            var options = ClubApiOptions.FromEnvironment();
            var api = new ClubApiClient(http, options);
            var ops = new PlatformOps();
            ITokenStore tokens;
            try { tokens = TokenStore.Create(ops); }
            catch (PlatformNotSupportedException) { tokens = new InMemoryTokenStore(); }
            var auth = new WebViewAuthService(api, tokens, Owner);
            var openRouter = new OpenRouterApi(http);
            var engine = new SetupEngine(SetupSteps.CreateAll(openRouter), ops);
            var machine = new MachineInfoCollector(ops);
            var localReports = new LocalJsonReportService(ops);
            var reporter = new SetupReporter(engine, machine,
                new FallbackReportService(new HttpReportService(http, options, () => auth.Current?.Token), localReports),
                version, new EnvironmentInfoCollector(ops), new NetworkProbe(http, options.BaseAddress),
                new EnvironmentVariablesCollector(ops));
            var heartbeat = new HttpHeartbeatService(http, options, () => auth.Current?.Token, machine, version,
                () => engine.Context.ActivePlan?.EventId);
            var autoStart = new AutoStartService();
            var integration = new DesktopIntegration(window, desktop);

            var viewModel = new MainWindowViewModel(auth, api, new VelopackUpdateService(), autoStart, engine,
                new WindowConfirmDialogService(Owner), reporter, new OpenRouterKeySetupService(Owner, openRouter), heartbeat, integration,
                new AboutDialogService(Owner, version, options.BaseAddress, machine),
                new DiagnosticsViewerService(Owner, reporter), new SettingsDialogService(Owner, autoStart),
                localReports.DirectoryPath, version);
            window.DataContext = viewModel;
            desktop.MainWindow = window;
            ShowTrayIcon(integration);
            _ = viewModel.StartAsync();
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>The closed window lives on in the tray: show it again, or quit.</summary>
    private void ShowTrayIcon(IDesktopIntegration integration)
    {
        var show = new NativeMenuItem("顯示主視窗");
        show.Click += (_, _) => integration.ShowMainWindow();
        var quit = new NativeMenuItem("結束");
        quit.Click += (_, _) => integration.Quit();
        var tray = new TrayIcon
        {
            Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://MiroRio/Assets/pelnolin-icon.png"))),
            ToolTipText = "PELNOLIN 環境安裝器",
            Menu = new NativeMenu { Items = { show, quit } },
        };
        tray.Clicked += (_, _) => integration.ShowMainWindow();
        TrayIcon.SetIcons(this, [tray]);
    }
}
