/*
 * Shows a settings panel where the user can switch the language, see the installed version and run
 * a manual update check. The host supplies the check delegate and an update-available callback
 * through ConfigureUpdateChecking. Back navigation is passed on through BackRequested. Each load
 * resets the check status and syncs the language selector.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using RenlaNor.App.Models;
using RenlaNor.App.Services;

namespace RenlaNor.App.Views;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// While null, the manual check button click does nothing.
    /// </summary>
    private Func<Task<UpdateManualCheckResult>>? _manualCheck;
    private Action<AppUpdateInfo>? _onUpdateAvailable;

    public event Action? BackRequested;

    public void ConfigureUpdateChecking(Func<Task<UpdateManualCheckResult>>? check, Action<AppUpdateInfo>? onAvailable)
    {
        _manualCheck = check;
        _onUpdateAvailable = onAvailable;
    }

    private static string AppVersion =>
        typeof(SettingsView).Assembly.GetName().Version?.ToString(3) ?? "?";

    private async void OnManualCheckClick(object? sender, RoutedEventArgs e)
    {
        if (_manualCheck == null) return;
        // Keeps a second check from starting while one is awaited. The finally block re-enables
        // the button on every path.
        ManualUpdateCheckButton.IsEnabled = false;
        UpdateCheckStatus.IsVisible = true;
        UpdateCheckStatus.Text = LocalizationManager.GetString("PG_Update_Checking");
        try
        {
            var result = await _manualCheck();
            // A missing manifest is tested first, so it wins even when Success is false.
            if (result.ManifestMissing)
                UpdateCheckStatus.Text = LocalizationManager.GetString("PG_Update_NotPublished");
            else if (!result.Success)
                UpdateCheckStatus.Text = LocalizationManager.GetString("PG_Update_ConnectionError");
            else if (result.AvailableUpdate is { } update)
            {
                UpdateCheckStatus.Text = string.Format(LocalizationManager.GetString("PG_Update_AvailableStatus"), update.Version);
                _onUpdateAvailable?.Invoke(update);
            }
            else
                UpdateCheckStatus.Text = string.Format(LocalizationManager.GetString("PG_Update_UpToDate"), AppVersion);
        }
        catch
        {
            // An exception from the delegate shows the same message as an unsuccessful result.
            UpdateCheckStatus.Text = LocalizationManager.GetString("PG_Update_ConnectionError");
        }
        finally
        {
            ManualUpdateCheckButton.IsEnabled = true;
        }
    }

    public SettingsView()
    {
        InitializeComponent();
        NavBackButton.Click += OnBackClick;
        ManualUpdateCheckButton.Click += OnManualCheckClick;
        UpdateInstalledVersion.Text = AppVersion;

        LanguageSelect.LanguageSelected += code =>
        {
            LocalizationManager.SetLanguage(code);
        };
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        LanguageSelect.SetSelectedLanguage(LocalizationManager.CurrentLanguageCode);
        UpdateInstalledVersion.Text = AppVersion;
        // Clears any result left from an earlier visit.
        UpdateCheckStatus.Text = string.Empty;
        UpdateCheckStatus.IsVisible = false;
    }

    private void OnBackClick(object? sender, RoutedEventArgs e)
    {
        BackRequested?.Invoke();
    }
}
