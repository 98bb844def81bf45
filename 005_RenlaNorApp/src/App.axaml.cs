using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using RenlaNor.Common.Classes;
using Serilog;

namespace RenlaNor.App;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    /// <summary>
    /// Settings file, then the log, then the kept language, then the main window.
    /// </summary>
    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var configuration = ConfigurationManager.Load();
            Log.Logger = new LoggerConfiguration()
                .WriteTo.File(Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        InstallLayout.AppDataFolderName, "logs", "app-.log"),
                    rollingInterval: RollingInterval.Day)
                .CreateLogger();
            desktop.Exit += (_, _) => Log.CloseAndFlush();

            LocalizationManager.SetLanguage(LocalizationManager.CurrentLanguageCode);
            desktop.MainWindow = new Avalonia.Controls.Window { Content = new Views.SplashView() };
        }

        base.OnFrameworkInitializationCompleted();
    }
}
