using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using RenlaNor.App.Services;
using RenlaNor.App.ViewModels;
using RenlaNor.App.Views;
using RenlaNor.Common.Classes;
using Serilog;

namespace RenlaNor.App;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    /// <summary>
    /// Settings file, then the log, then the services, then the kept language, then the main window
    /// (which picks the first screen), then the background update check.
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

            var provider = BuildServices(configuration);
            desktop.Exit += (_, _) => provider.Dispose();

            LocalizationManager.SetLanguage(LocalizationManager.CurrentLanguageCode);
            var window = new MainWindow { DataContext = provider.GetRequiredService<MainWindowViewModel>() };
            desktop.MainWindow = window;
            window.Start(provider);
            provider.GetRequiredService<UpdateCheckService>().Start();
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>The App's services, with the session coordinator and the settings sync it drives.</summary>
    internal static ServiceProvider BuildServices(ConfigurationManager configuration)
    {
        var services = new ServiceCollection().AddAppServices(configuration);
        services.TryAddSingleton<AuthSessionCoordinator>();
        var provider = services.BuildServiceProvider();
        // Made at the start, so the changes made in the App are pushed to the cloud.
        provider.GetRequiredService<SyncCoordinator>();
        return provider;
    }
}
