using Avalonia;
using Velopack;

namespace MiroRio;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Velopack's install/update hooks must run before anything else.
        VelopackApp.Build().Run();
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}
