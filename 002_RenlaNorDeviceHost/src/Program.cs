using Microsoft.AspNetCore.Server.Kestrel.Core;
using RenlaNor.DeviceHost.Helpers;
using RenlaNor.DeviceHost.Services;
using RenlaNor.GrpcDependencies;
using RenlaNor.Infrastructure.Interfaces;
using RenlaNor.Infrastructure.Services;
using RenlaNor.Stubs.Bluetooth;

#if STAND_INS
IHidDeviceProvider hidDeviceProvider = RenlaNor.Stubs.Devices.StandInHidDeviceProvider.CreateDefault();
// Stand-in settings (--Name=value or the environment): StandInBatteryPercent, the receiver's battery percent;
// StandInAressUnplugged=true, the Aress P1 on its receiver alone (off its cable, so not charging).
var standInSettings = new ConfigurationBuilder().AddEnvironmentVariables().AddCommandLine(args).Build();
foreach (var device in hidDeviceProvider.GetDevices())
    if (device is RenlaNor.Stubs.Devices.SmartInfiniteReceiverStandInDevice receiver && int.TryParse(standInSettings["StandInBatteryPercent"], out var percent))
        receiver.SetBattery(percent, charging: false);
    else if (device.ProductID == RenlaNor.Stubs.Devices.SmartInfiniteStandInDevice.AressProductId && standInSettings.GetValue<bool>("StandInAressUnplugged"))
        ((RenlaNor.Stubs.Devices.StandInHidDeviceProvider)hidDeviceProvider).Detach(device);
#else
IHidDeviceProvider hidDeviceProvider = new HidDeviceProvider();
#endif
var host = Program.BuildApp(args, hidDeviceProvider);
#if STAND_INS
// The stand-in Cosmo is paired on the Bluetooth stand-in too, with its dongle's battery: only a
// Bluetooth card carries the container id that the headset's audio endpoints are found by.
((StandInBluetoothDeviceDiscoveryService)host.Services.GetRequiredService<IBluetoothDeviceDiscoveryService>()).Connect(
    RenlaNor.Stubs.Audio.StandInAudioEndpointStore.CosmoContainerId, "Cosmo",
    hidDeviceProvider.GetDevices().OfType<RenlaNor.Stubs.Devices.CosmoStandInDevice>().First().BatteryPercent);
#endif
host.Run();

public partial class Program
{
    /// <summary>
    /// The DeviceHost: the gRPC DeviceService on the app's pipe (a named pipe on Windows, the
    /// Unix socket .NET's NamedPipeClientStream opens for the same name elsewhere), with the
    /// HID devices of <paramref name="hidDeviceProvider"/>.
    /// </summary>
    public static WebApplication BuildApp(string[] args, IHidDeviceProvider hidDeviceProvider)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Configuration.UseEmbeddedAppSettings(builder.Environment.EnvironmentName);
        builder.Host.UseWindowsService(options => options.ServiceName = "RenlaNorDeviceHost");

        if (OperatingSystem.IsWindows())
        {
            var pipeSecurity = DeviceHostPipeSecurity.Build();
            builder.WebHost.UseNamedPipes(options =>
            {
                options.PipeSecurity = pipeSecurity;
                // The default admits only this account, and the app runs as the signed-in user.
                options.CurrentUserOnly = false;
            });
            builder.WebHost.ConfigureKestrel(kestrel =>
                kestrel.ListenNamedPipe(DeviceHostPipe.PipeName, listen => listen.Protocols = HttpProtocols.Http2));
        }
        else
        {
            // A socket file left by a host that did not shut down cleanly would fail the bind.
            File.Delete(DeviceHostPipe.UnixSocketPath);
            builder.WebHost.ConfigureKestrel(kestrel =>
                kestrel.ListenUnixSocket(DeviceHostPipe.UnixSocketPath, listen => listen.Protocols = HttpProtocols.Http2));
        }

        var services = builder.Services;
        services.AddGrpc();
        services.AddSingleton(hidDeviceProvider);
        services.AddSingleton<IDeviceInfoProvider>(new DeviceInfoProvider(Path.Combine(AppContext.BaseDirectory, "DevicesMaps.json")));
        services.AddSingleton<IHidDeviceStateFactory, HidDeviceStateFactory>();
        services.AddSingleton<IHidDeviceDiscoveryService, HidDeviceDiscoveryService>();
        // Bluetooth discovery is a Windows API no code here reaches; its stand-in is the only one.
        services.AddSingleton<IBluetoothDeviceDiscoveryService, StandInBluetoothDeviceDiscoveryService>();
        services.AddSingleton<DeviceServiceFactory>();
        services.AddSingleton<IDeviceRgbServiceFactory>(sp => sp.GetRequiredService<DeviceServiceFactory>());
        services.AddSingleton<IDeviceKeyMappingServiceFactory>(sp => sp.GetRequiredService<DeviceServiceFactory>());
        services.AddSingleton<IDeviceKeyboardMacroServiceFactory>(sp => sp.GetRequiredService<DeviceServiceFactory>());
        services.AddSingleton<IDeviceActuationServiceFactory>(sp => sp.GetRequiredService<DeviceServiceFactory>());
        services.AddSingleton<IDeviceExtendedKeysServiceFactory>(sp => sp.GetRequiredService<DeviceServiceFactory>());
        services.AddSingleton<HidDeviceMapRegistry>();
        // Each monitor is one instance: the one DeviceService subscribes to is the one running.
        services.AddSingleton<DpiStageMonitor>();
        services.AddSingleton<TaipanStateMonitor>();
        services.AddSingleton<CosmoStateMonitor>();
        services.AddSingleton<SmartInfiniteBatteryMonitor>();
        services.AddHostedService(sp => sp.GetRequiredService<DpiStageMonitor>());
        services.AddHostedService(sp => sp.GetRequiredService<TaipanStateMonitor>());
        services.AddHostedService(sp => sp.GetRequiredService<CosmoStateMonitor>());
        services.AddHostedService(sp => sp.GetRequiredService<SmartInfiniteBatteryMonitor>());

        var app = builder.Build();
        app.MapGrpcService<DeviceService>();

        var hidDiscovery = app.Services.GetRequiredService<IHidDeviceDiscoveryService>();
        var bluetoothDiscovery = app.Services.GetRequiredService<IBluetoothDeviceDiscoveryService>();
        app.Lifetime.ApplicationStarted.Register(() =>
        {
            hidDiscovery.Start();
            _ = bluetoothDiscovery.StartDiscoveringIfNotStartedAsync();
        });
        app.Lifetime.ApplicationStopping.Register(() =>
        {
            hidDiscovery.Stop();
            bluetoothDiscovery.StopDiscovering();
        });
        return app;
    }
}
