using Avalonia;

namespace TeltaTra.Desktop;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        App.App.Platform = new DesktopPlatformServices();
        // The first argument is a .pmbook to open at start.
        App.App.StartupFile = args.FirstOrDefault();
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App.App>().UsePlatformDetect().LogToTrace();
}
