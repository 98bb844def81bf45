/*
 * Starts the App's services through App.BuildServices on a temp data folder and follows three
 * paths out of the App: a macro synced to the cloud server that the shared fixture runs, a device
 * card kept across a device host restart, and the App's loggers writing to Serilog. Start points
 * the data-folder variables at that folder and the API base address at the given one, and it
 * records each provider so that Dispose can release them all before the folder is deleted.
 * StartHostAsync builds and starts the device host over given HID devices, and Until polls while
 * pumping UI jobs.
 */
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using RenlaNor.App.Models;
using RenlaNor.App.Services;
using RenlaNor.App.ViewModels;
using RenlaNor.Stubs.Devices;
using RenlaNor.Tests.Cloud;
using Serilog;

namespace RenlaNor.Tests.AppHome;

/// <summary>The App's services as its start builds them (App.BuildServices), each on a fresh data folder.</summary>
[Collection(nameof(FreshDatabases))]
public sealed class HomeAndCloudTests(CloudStandIn cloud) : IDisposable
{
    private readonly string _dataHome = Directory.CreateTempSubdirectory("renlanor-home-").FullName;
    private readonly List<ServiceProvider> _providers = [];

    public void Dispose()
    {
        foreach (var provider in _providers)
            provider.Dispose();
        Directory.Delete(_dataHome, recursive: true);
    }

    [Fact]
    public async Task AMacroSavedInTheAppIsPushedToTheCloud()
    {
        // The test signs in on the cloud server first and hands its customer id and token to the
        // App's profile.
        var (_, token, customerId) = await cloud.SignedInAsync(new AuthApiService(cloud.NewClient()));
        var app = Start(cloud.Server.HttpBaseUrl);
        var user = app.GetRequiredService<UserProfile>();
        (user.CustomerId, user.SessionToken) = (customerId, token);

        // The macro goes straight into local storage, so its appearing in the cloud list shows
        // that the App pushed it by itself.
        app.GetRequiredService<LocalStorageService>().SaveMacro(LocalStorageService.OwnerKindUser, customerId.ToString(), 0x28E9, 0x326E,
            new MacroRecord { Name = "Burst", RepeatCount = 1, Events = [new() { KeyCode = 4, IsPress = true }] });

        var api = new SyncApiService(cloud.NewClient());
        // The cloud list is polled up to 100 times at 100 ms until it holds exactly one macro.
        for (var i = 0; i < 100 && (await api.ListMacrosAsync(token)).Macros is not [_]; i++)
            await Task.Delay(100);
        Assert.Equal("Burst", Assert.Single((await api.ListMacrosAsync(token)).Macros!).Name);
    }

    [AvaloniaFact]
    public async Task TheAressCardShowsItsReceiversBattery_AndAHostRestartBringsItBackOnTheSameCard()
    {
        // The pipe folder the other host tests use: .NET fixes it at the process's first pipe connection.
        var previousTmp = Environment.GetEnvironmentVariable("TMPDIR");
        var folder = "renlanor-devicehost-" + Environment.ProcessId;
        // TMPDIR is pointed at the per-process folder only when the temp path does not already end
        // in it; the finally block restores the previous value.
        if (Path.GetFileName(Path.TrimEndingDirectorySeparator(Path.GetTempPath())) != folder)
            Environment.SetEnvironmentVariable("TMPDIR", Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), folder)).FullName);
        // The same device array is passed to both hosts, and the receiver reports 15 percent.
        HidSharp.HidDevice[] devices = [new SmartInfiniteStandInDevice(), new SmartInfiniteReceiverStandInDevice(percent: 15)];
        var host = await StartHostAsync(devices);
        try
        {
            var app = Start("http://127.0.0.1:9/");
            app.GetRequiredService<UserProfile>().CustomerId = 7;
            var home = app.GetRequiredService<HomeViewModel>();
            home.Start();
            // This waits for the single card to show the receiver's 15.
            await Until(() => home.Devices.OfType<DeviceCardViewModel>().SingleOrDefault() is { BatteryLevel: 15 });
            var card = home.Devices.OfType<DeviceCardViewModel>().Single();

            await host.StopAsync();
            await host.DisposeAsync();
            // When the host stops, the card disconnects and its battery state drops to None.
            await Until(() => !card.Connected);
            Assert.Equal(BatteryState.None, card.BatteryState);
            host = await StartHostAsync(devices);
            await Until(() => card.Connected);

            // After the restart the same card object is reused, and storage holds a single device
            // entry.
            Assert.Same(card, Assert.Single(home.Devices.OfType<DeviceCardViewModel>()));
            Assert.Single(app.GetRequiredService<LocalStorageService>().GetDevices(LocalStorageService.OwnerKindUser, "7"));
            home.Stop();
        }
        finally
        {
            await host.StopAsync();
            await host.DisposeAsync();
            Environment.SetEnvironmentVariable("TMPDIR", previousTmp);
        }
    }

    [Fact]
    public void TheAppsLoggersWriteToTheSerilogLog()
    {
        var file = Path.Combine(_dataHome, "app.log");
        // The global Serilog logger is replaced by a file sink; CloseAndFlush in finally writes
        // the file before it is read.
        Log.Logger = new LoggerConfiguration().WriteTo.File(file).CreateLogger();
        try
        {
            Start("http://127.0.0.1:9/").GetRequiredService<ILogger<SystemNotificationService>>().LogWarning("Toast failed: {Title}", "Low battery");
        }
        finally
        {
            Log.CloseAndFlush();
        }
        Assert.Contains("Toast failed: Low battery", File.ReadAllText(file));
    }

    private ServiceProvider Start(string apiUrl)
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        Environment.SetEnvironmentVariable("LOCALAPPDATA", _dataHome);
        var provider = App.App.BuildServices(new App.ConfigurationManager(new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["ApiSettings:UsersApiBaseUrl"] = apiUrl }).Build()));
        // Each provider is kept so that Dispose releases it before the folder is deleted.
        _providers.Add(provider);
        return provider;
    }

    internal static async Task<WebApplication> StartHostAsync(HidSharp.HidDevice[] devices)
    {
        // The host is built from the device host's Program with the given devices as its HID
        // provider, then started.
        var host = Program.BuildApp([], new StandInHidDeviceProvider(devices));
        await host.StartAsync();
        return host;
    }

    internal static async Task Until(Func<bool> done)
    {
        // Up to 400 rounds of 50 ms, about 20 s, are allowed, which leaves room for the host
        // restart.
        for (var i = 0; i < 400 && !done(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(50);
        }
        Assert.True(done());
    }
}
