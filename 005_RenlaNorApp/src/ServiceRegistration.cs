using Microsoft.Extensions.DependencyInjection;
using RenlaNor.App.Models;
using RenlaNor.App.Services;
using RenlaNor.App.ViewModels;
using Serilog;

namespace RenlaNor.App;

/// <summary>
/// The App's services and view models in one container. The App's start builds a
/// ServiceCollection, calls AddAppServices, and resolves the view models from the provider once
/// Avalonia's dispatcher runs (HomeViewModel posts to it while it is built).
/// </summary>
public static class ServiceRegistration
{
    public static IServiceCollection AddAppServices(this IServiceCollection services, ConfigurationManager? configuration = null)
    {
        // Loading the settings file also sets the static AppSettings the session code reads.
        configuration ??= ConfigurationManager.Load();
        // The ILoggers write to the Serilog log the App's start sets up (Log.Logger).
        services.AddLogging(logging => logging.AddSerilog());
        services.AddSingleton(configuration);
        services.AddSingleton(configuration.ApiSettings);

        // Cloud.
        services.AddSingleton<ApiHttpClient>();
        services.AddSingleton<IAuthApiService, AuthApiService>();
        services.AddSingleton<ISyncApiService, SyncApiService>();
        services.AddSingleton<UpdateCheckService>();

        // Session, storage and settings.
        services.AddSingleton<SessionService>();
        services.AddSingleton<LocalStorageService>();
        services.AddSingleton<UserProfile>();
        services.AddSingleton<ICurrentOwnerProvider, CurrentOwnerProvider>();
        services.AddSingleton<ISettingsRepository, SettingsRepository>();
        services.AddSingleton<PresetConfigurationApplier>();
        services.AddSingleton<ISettingsSyncService, SettingsSyncService>();
        // The push side of the sync: once made, it runs from its own subscriptions and timers.
        services.AddSingleton<PresetConfigurationBuilder>();
        services.AddSingleton<SyncCoordinator>();

        // Devices (the DeviceHost over its pipe) and audio endpoints.
        services.AddSingleton<IUsbHidDeviceService, UsbHidDeviceService>();
        services.AddSingleton<IDeviceCatalogResolver, DeviceCatalogResolver>();
#if STAND_INS
        // `-p:StandIns=true`: the stand-in Cosmo headset's endpoints, as the DeviceHost's stand-ins hold the headset.
        services.AddSingleton(RenlaNor.Stubs.Audio.StandInAudioEndpointStore.CreateDefault());
#else
        services.AddSingleton<RenlaNor.Stubs.Audio.StandInAudioEndpointStore>();
#endif
        services.AddSingleton<IAudioEndpointService, OsAudioEndpointService>();
        services.AddSingleton<AudioMuteMonitor>();

        // Notices.
        services.AddSingleton<NotificationService>();
        services.AddSingleton<SystemNotificationService>();

        // View models: one of each page, the interfaces they serve pointing at the same instance.
        services.AddSingleton<HomeViewModel>();
        services.AddSingleton<IOwnerScopedState>(sp => sp.GetRequiredService<HomeViewModel>());
        services.AddSingleton<DeviceDetailsViewModel>();
        services.AddSingleton<IDeviceDetailsExit>(sp => sp.GetRequiredService<DeviceDetailsViewModel>());
        services.AddSingleton(sp =>
        {
            var profile = ActivatorUtilities.CreateInstance<ProfileViewModel>(sp);
            // Home shows the avatar the profile page sets.
            profile.AvatarChanged += bitmap => sp.GetRequiredService<HomeViewModel>().AvatarImage = bitmap;
            return profile;
        });
        services.AddSingleton<IProfileSession>(sp => sp.GetRequiredService<ProfileViewModel>());
        services.AddSingleton<MainWindowViewModel>();

        // One per card or per visit.
        services.AddTransient<SingleCardViewModel>();
        services.AddTransient<DoubleCardViewModel>();
        services.AddTransient<InactiveDeviceCardViewModel>();
        services.AddTransient<AddDeviceCardViewModel>();
        services.AddTransient<WelcomeViewModel>();
        services.AddTransient<SupportedDevicesViewModel>();
        return services;
    }
}
