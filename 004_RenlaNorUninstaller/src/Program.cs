using Avalonia;

namespace RenlaNor.Uninstaller;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        LaunchContext.StartupArgs = args;
        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
