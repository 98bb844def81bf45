using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using RenlaNor.Uninstaller.Views;

namespace RenlaNor.Uninstaller;

internal partial class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        // The uninstaller has no language switch of its own: it speaks the language kept by the app.
        LocalizationManager.SetLanguage(LocalizationManager.CurrentLanguageCode);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new MainWindow();
        base.OnFrameworkInitializationCompleted();
    }
}
