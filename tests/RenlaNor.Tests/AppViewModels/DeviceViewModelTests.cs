/*
 * Drives the App's device view models (Home, device details and the audio mute monitor) through
 * the App's own service registration, with device traffic going to a recorder instead of hardware.
 * The constructor builds one provider per test. Each test resolves view models from it and feeds
 * device events through the recorder's Raise. It then checks both the writes the recorder captured
 * and what the settings repository or local storage now holds. View-model work posted to the UI
 * dispatcher is pumped by Until, which tests await after each action that writes asynchronously.
 */
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using RenlaNor.App;
using RenlaNor.App.Models;
using RenlaNor.App.Models.Settings;
using RenlaNor.App.Services;
using RenlaNor.App.ViewModels;
using RenlaNor.GrpcDependencies.Device;

namespace RenlaNor.Tests.AppViewModels;

/// <summary>
/// Parallel runs are turned off for this collection because the constructor sets environment
/// variables, and those are shared by the whole process.
/// </summary>
[CollectionDefinition(nameof(AppDataFolder), DisableParallelization = true)]
public sealed class AppDataFolder;

/// <summary>
/// The App's view models built by ServiceRegistration on a temporary data folder, signed in as
/// customer 7, with the device seam replaced by a recorder.
/// </summary>
[Collection(nameof(AppDataFolder))]
public sealed class DeviceViewModelTests : IDisposable
{
    /// <summary>
    /// Vendor and product ids used for every device here. The mouse response carries them as
    /// decimal strings (4660 and 22136), while cards and repository calls take the ints.
    /// </summary>
    private const int Vid = 0x1234, Pid = 0x5678;
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test gets its own temporary folder
    /// and no stored settings carry over between tests.
    /// </summary>
    private readonly string _dataHome = Directory.CreateTempSubdirectory("renlanor-appvm-").FullName;
    private readonly RecordingDeviceService _devices = new();
    private readonly ServiceProvider _provider;

    public DeviceViewModelTests()
    {
        // Both variables point at the temporary folder before any service is resolved, so the
        // App's data folder lands inside it on either platform convention.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        Environment.SetEnvironmentVariable("LOCALAPPDATA", _dataHome);
        // Only the users API base URL is configured, from an in-memory collection.
        var config = new RenlaNor.App.ConfigurationManager(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ApiSettings:UsersApiBaseUrl"] = "http://127.0.0.1:9/",
        }).Build());
        // The recorder is registered after AddAppServices. Microsoft DI resolves the last
        // registration of a service type, so a single resolution of IUsbHidDeviceService gets the
        // recorder instead of the App's implementation.
        _provider = new ServiceCollection().AddAppServices(config)
            .AddSingleton<IUsbHidDeviceService>(_devices)
            .BuildServiceProvider();
        // Signs the profile in as customer 7. Stored notifications are then owned by kind "user"
        // with id "7", which the notification test reads back.
        _provider.GetRequiredService<UserProfile>().CustomerId = 7;
    }

    public void Dispose()
    {
        // The storage service is shut down before the folder it was given is deleted.
        _provider.GetRequiredService<LocalStorageService>().Dispose();
        Directory.Delete(_dataHome, recursive: true);
    }

    private T Get<T>() where T : notnull => _provider.GetRequiredService<T>();

    /// <summary>
    /// Polls done up to 300 times, each round running pending dispatcher jobs and then waiting 10
    /// ms, so a condition has about 3 s to come true. The final assert fails the test if it never
    /// does.
    /// </summary>
    private static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 300 && !done(); i++)
        {
            // View-model work posted to the UI dispatcher only runs when this pumps it; the delay
            // gives background tasks time to finish.
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(10);
        }
        Assert.True(done());
    }

    /// <summary>
    /// Builds a wired mouse response whose catalogue name is "Taipan" while its client name
    /// defaults to "TAIPAN". Passing null gives an entry with no client name.
    /// </summary>
    private static HidDeviceResponse Mouse(string? clientName = "TAIPAN") => new()
    {
        ClientName = clientName,
        VendorId = Vid.ToString(),
        ProductId = Pid.ToString(),
        DeviceKey = "unit-1",
        CatalogEntry = new DeviceCatalogEntry
        {
            Name = "Taipan", DeviceType = "Mouse", ConnectionType = "Wired", SupportsRgb = true, SupportsButtonRemap = true,
            DpiStages = { 800, 1600 }, DpiMin = 100, DpiMax = 16000, DpiStep = 50,
            SupportedMouseSettings = { "ButtonDebounce", "LiftOffDistance" },
        },
    };

    private static SubscribeOnDevicesResponse UsbList(params HidDeviceResponse[] entries)
    {
        // These tests pass an empty entry list to say that every USB device is gone.
        var response = new SubscribeOnDevicesResponse { SenderType = SenderType.Usb };
        response.HidEntries.Add(entries);
        return response;
    }

    [AvaloniaFact]
    public async Task UsbListMakesACardAndResendsItsStoredSettings()
    {
        // Settings are stored before Home starts, so the first sight of the device is what makes
        // them get resent.
        var repository = Get<ISettingsRepository>();
        // Stages are (index, DPI, R, G, B); they are expected back in this order with the same
        // colours.
        await repository.SaveDpiPresetsAsync(Vid, Pid, "unit-1", new DpiPresetsSettings([new(0, 400, 255, 0, 0), new(1, 3200, 0, 0, 255)]));
        await repository.SaveActiveDpiStageAsync(Vid, Pid, "unit-1", 1);
        await repository.SavePollingRateAsync(Vid, Pid, "unit-1", 500);
        var home = Get<HomeViewModel>();
        home.Start();

        _devices.Raise(UsbList(Mouse()));
        // Waits for the first configuration write; Until fails the test if none comes.
        await Until(() => _devices.Applied.Count > 0);

        var card = Assert.Single(home.Devices.OfType<DeviceCardViewModel>());
        // The card shows the catalogue name "Taipan", not the client name "TAIPAN", and a wired
        // USB entry yields a wired, connected card.
        Assert.Equal(("Taipan", true, true), (card.Name, card.HasWire, card.Connected));
        var applied = _devices.Applied[0];
        Assert.Equal([(400, 255, 0, 0), (3200, 0, 0, 255)], applied.Stages!.Select(s => (s.DpiValue, (int)s.R, (int)s.G, (int)s.B)));
        // Active stage 1 and 500 Hz come straight from the repository values saved above.
        Assert.Equal((1, 500), (applied.ActiveStage, applied.RateHz));
        // Nothing was stored for the lighting, so the device keeps its own.
        Assert.Null(applied.Led);

        // An unnamed entry beside it does not throw the whole list away.
        var renamed = Mouse();
        // This entry has the same DeviceKey as before, so it updates the existing card instead of
        // adding a second one.
        renamed.CatalogEntry.DisplayName = "Taipan Pro";
        // The null-named entry comes first, and the update still reaches the card listed after it.
        _devices.Raise(UsbList(Mouse(clientName: null), renamed));
        await Until(() => card.DisplayName == "Taipan Pro");
        Assert.Single(home.Devices.OfType<DeviceCardViewModel>());

        // The device leaves: the card stays, inactive, and the user is told.
        _devices.Raise(UsbList());
        // The notification title is compared with the string key itself.
        await Until(() => home.Notifications.Any(n => n.Title == "Notification_DeviceDisconnected"));
        Assert.False(card.Connected);
        // Start and Stop are paired so each test leaves Home stopped.
        home.Stop();
    }

    [AvaloniaFact]
    public async Task BluetoothEntryMakesABluetoothCard()
    {
        var home = Get<HomeViewModel>();
        home.Start();
        var entry = Mouse().CatalogEntry;
        // The USB entry carries its ids as strings on the response, but this Bluetooth entry gets
        // them on the catalogue entry.
        entry.VendorId = Vid;
        entry.ProductId = Pid;

        _devices.Raise(new SubscribeOnDevicesResponse
        {
            SenderType = SenderType.Bluetooth,
            BluetoothEntry = new BluetoothDeviceResponse { ClientName = "Taipan", IsConnected = true, BatteryLevel = 80, CatalogEntry = entry },
        });
        await Until(() => home.Devices.OfType<DeviceCardViewModel>().Any());

        var card = home.Devices.OfType<DeviceCardViewModel>().Single();
        // Expected result: a Bluetooth-only card, with the reported level of 80 shown as
        // BatteryState.Full.
        Assert.Equal((true, false, 80, BatteryState.Full), (card.HasBluetooth, card.HasWire, card.BatteryLevel, card.BatteryState));
        home.Stop();
    }

    /// <summary>
    /// Builds a card directly, without Home or a device event, and loads it into the details view
    /// model. The card supports RGB, button remap and macros, and offers only the ButtonDebounce
    /// mouse setting.
    /// </summary>
    private async Task<(DeviceDetailsViewModel Details, DeviceCardViewModel Card)> ShownMouseAsync()
    {
        var card = new SingleCardViewModel
        {
            Name = "Taipan", VendorId = Vid, ProductId = Pid, DeviceKey = "unit-1", SettingsDeviceKey = "unit-1",
            HasWire = true, SupportsRgb = true, DpiStages = [800, 1600], DpiMin = 100, DpiMax = 16000, DpiStep = 50,
            SupportedMouseSettings = ["ButtonDebounce"], SupportsButtonRemap = true, SupportsMacros = true,
        };
        var details = Get<DeviceDetailsViewModel>();
        // Awaited so the details view model has finished taking the card before any edit is made.
        await details.SetDevice(card);
        return (details, card);
    }

    [AvaloniaFact]
    public async Task EditsAreStoredAndWrittenAsTheirOwnAspect()
    {
        var (details, _) = await ShownMouseAsync();
        var repository = Get<ISettingsRepository>();

        // Each edit below should produce exactly one ApplyDeviceConfigurationAsync call carrying
        // only its own aspect; the running count of 1, 2, 3 and 4 checks this.
        details.PollingRateOptions.Single(o => o.Hz == 250).SelectCommand.Execute(null);
        await Until(() => _devices.Applied.Count == 1);
        // The rate write leaves the LED part null, so the device's lighting is not touched.
        Assert.Equal((250, null), (_devices.Applied[0].RateHz, _devices.Applied[0].Led));
        Assert.Equal(250, await repository.LoadPollingRateAsync(Vid, Pid, "unit-1"));

        details.SelectRgbEffectCommand.Execute("Neon");
        await Until(() => _devices.Applied.Count == 2);
        // The "Neon" effect is sent as effect value 2, with no report rate in the same write.
        Assert.Equal(2, _devices.Applied[1].Led!.Value.Effect);
        Assert.Null(_devices.Applied[1].RateHz);
        Assert.Equal("Neon", (await repository.LoadRgbAsync(Vid, Pid, "unit-1"))!.SelectedEffectKey);

        details.IsRgbEnabled = false;
        await Until(() => _devices.Applied.Count == 3);
        // Turning RGB off is still an LED write, with effect value 0xED.
        Assert.Equal(0xED, _devices.Applied[2].Led!.Value.Effect);

        // The custom DPI editor snaps to the device's step and range, and the ladder is stored.
        details.BeginCustomDpiEdit();
        // Worked case: 99999 is above DpiMax 16000, so stage 0 is stored as 16000.
        details.CommitCustomDpiText("99999");
        details.EndCustomDpiEdit();
        await Until(() => _devices.Applied.Count == 4);
        var ladder = await repository.LoadDpiPresetsAsync(Vid, Pid, "unit-1");
        Assert.Equal(16000, ladder!.Stages[0].DpiValue);
        // KeepDigitsOnly drops every non-digit, so "1a2 " becomes "12".
        Assert.Equal("12", DeviceDetailsViewModel.KeepDigitsOnly("1a2 "));
    }

    [AvaloniaFact]
    public async Task PresetsCaptureAndRestoreTheDeviceSettings()
    {
        var (details, _) = await ShownMouseAsync();
        // Rate 250 is set before saving "Quiet" and rate 1000 before "Fast", so each preset
        // captures a different rate.
        details.PollingRateOptions.Single(o => o.Hz == 250).SelectCommand.Execute(null);
        details.StartNewPresetCommand.Execute(null);
        details.NewPresetName = "Quiet";
        await details.ConfirmNewPresetCommand.ExecuteAsync(null);
        details.PollingRateOptions.Single(o => o.Hz == 1000).SelectCommand.Execute(null);
        details.StartNewPresetCommand.Execute(null);
        details.NewPresetName = "Fast";
        await details.ConfirmNewPresetCommand.ExecuteAsync(null);
        // Both presets must be listed before they are looked up by name.
        await Until(() => details.PresetLayout.Count == 2);
        // The first preset of a device is its default.
        Assert.True(details.PresetLayout.Single(p => p.Name == "Quiet").IsDefault);

        // The list is cleared so the single write checked below is the one made by applying the
        // preset.
        _devices.Applied.Clear();
        await details.ApplyPresetCommand.ExecuteAsync(details.PresetLayout.Single(p => p.Name == "Quiet"));

        // Applying "Quiet" restores both the selected rate option and the device's rate, in one
        // write.
        Assert.Equal(250, details.PollingRateOptions.Single(o => o.IsSelected).Hz);
        Assert.Equal(250, Assert.Single(_devices.Applied).RateHz);

        // A rename is cut to the name limit and keeps the preset.
        details.StartPresetRenameCommand.Execute(details.PresetLayout.Single(p => p.Name == "Fast"));
        // Worked case: the name has 27 characters, yet the counter reads 20/20 at once, so the
        // text is cut to 20 when set and the preset becomes "Turbo mode for ranke".
        details.NewPresetName = "Turbo mode for ranked games";
        Assert.Equal("20/20", details.NewPresetNameCounter);
        await details.ConfirmNewPresetCommand.ExecuteAsync(null);
        Assert.Contains(details.PresetLayout, p => p.Name == "Turbo mode for ranke");
    }

    [AvaloniaFact]
    public async Task KeyboardRemapIsWrittenStoredAndResentUntilReset()
    {
        // A wired keyboard card that supports remapping; its details list physical keys such as
        // Escape and F1.
        var keyboard = new SingleCardViewModel { Name = "Rampage", DeviceTypeLabel = "Keyboard", VendorId = 1, ProductId = 2, HasWire = true, SupportsButtonRemap = true };
        var details = Get<DeviceDetailsViewModel>();
        await details.SetDevice(keyboard);
        var escape = details.PhysicalKeys.Single(k => k.DevKeyName == "Escape");
        var f1 = details.PhysicalKeys.Single(k => k.DevKeyName == "F1");

        // Picking a key opens the assignment dialog, and picking a second key while it is open
        // assigns that key to the first.
        escape.SelectCommand!.Execute(escape);
        Assert.True(details.IsKeyAssignmentDialogOpen);
        f1.SelectCommand!.Execute(f1);
        await Until(() => _devices.KeyMaps.Count == 1);
        // One SetKeyMappingAsync call, recorded as (matrix, type, code1, code2).
        Assert.Equal(((byte)0, (byte)16, (byte)0, (byte)58), _devices.KeyMaps[0]);
        Assert.False(details.IsKeyAssignmentDialogOpen);

        _devices.KeyMaps.Clear();
        // Cleared first so only the writes made by the reconnect are counted.
        await details.ReapplyOnConnectAsync(keyboard, resetWhenUnset: false);
        // Written before and again after the actuation and extended-key writes.
        Assert.Equal(2, _devices.KeyMaps.Count);
        Assert.All(_devices.KeyMaps, m => Assert.Equal(((byte)0, (byte)16, (byte)0, (byte)58), m));

        // Reset gives Escape its own code back, and a later reconnect sends no override.
        _devices.KeyMaps.Clear();
        escape.SelectCommand!.Execute(escape);
        details.ResetKeyFromDialogCommand.Execute(null);
        await Until(() => _devices.KeyMaps.Count == 1);
        // The reset is one write whose last code differs from the F1 assignment above.
        Assert.Equal(((byte)0, (byte)16, (byte)0, (byte)41), _devices.KeyMaps[0]);
        _devices.KeyMaps.Clear();
        await details.ReapplyOnConnectAsync(keyboard, resetWhenUnset: false);
        Assert.Empty(_devices.KeyMaps);
    }

    [AvaloniaFact]
    public async Task NotificationDeleteRemovesItFromHomeAndStorage()
    {
        var home = Get<HomeViewModel>();
        home.AddNotification("Hello", "World");
        // Awaiting the persist task makes sure the notification is in storage before it is read
        // back.
        await home.LastNotificationPersist;
        var item = Assert.Single(home.Notifications);
        var storage = Get<LocalStorageService>();
        // Owner "user"/"7" matches the CustomerId set in the constructor.
        Assert.Single(storage.GetNotifications("user", "7"));

        item.DeleteCommand.Execute(null);

        // Home drops the item at once, while its removal from storage may still be pending.
        Assert.Empty(home.Notifications);
        // Awaits an empty job on the storage, so storage work queued before it has had its turn
        // when storage is read again.
        await storage.RunOnStorageAsync(() => { });
        Assert.Empty(storage.GetNotifications("user", "7"));
    }

    [AvaloniaFact]
    public async Task MuteMonitorShowsTheEndpointsMuteAndNoEndpointAsUnmuted()
    {
        var endpoints = new MutedEndpoints();
        // The monitor is built by hand with the endpoint service below, not taken from the
        // provider.
        var monitor = new AudioMuteMonitor(endpoints, Microsoft.Extensions.Logging.Abstractions.NullLogger<AudioMuteMonitor>.Instance);
        var headset = new SingleCardViewModel { HasBluetooth = true, SupportedAudioSettings = ["OutputVolume"], AudioContainerId = "bt-1" };
        var unknown = new SingleCardViewModel { HasBluetooth = true, SupportedAudioSettings = ["OutputVolume"], AudioContainerId = "bt-2" };

        // Three cards: one whose endpoint reports muted output, one that gets no endpoint answer,
        // and a wired card with no audio container.
        monitor.Track([headset, unknown, new SingleCardViewModel { HasWire = true }]);
        // PollOnceAsync runs a single round, after which the monitor is stopped.
        await monitor.PollOnceAsync();
        monitor.Stop();

        Assert.Equal((true, false), (headset.IsAudioOutMuted, headset.IsAudioInMuted));
        // A null answer from the endpoint service leaves both flags false.
        Assert.Equal((false, false), (unknown.IsAudioOutMuted, unknown.IsAudioInMuted));
    }

    /// <summary>
    /// Answers only for container "bt-1", with output muted and microphone unmuted. Every other
    /// container gets null, and volumes and states come back empty.
    /// </summary>
    private sealed class MutedEndpoints : IAudioEndpointService
    {
        public Task<bool?> GetOutputMutedAsync(string containerId, CancellationToken ct = default) => Task.FromResult<bool?>(containerId == "bt-1" ? true : null);
        public Task<bool?> GetMicrophoneMutedAsync(string containerId, CancellationToken ct = default) => Task.FromResult<bool?>(containerId == "bt-1" ? false : null);
        public Task<int?> GetOutputVolumeAsync(string containerId, CancellationToken ct = default) => Task.FromResult<int?>(null);
        public Task<int?> GetMicrophoneVolumeAsync(string containerId, CancellationToken ct = default) => Task.FromResult<int?>(null);
        public Task SetOutputVolumeAsync(string containerId, int percent, CancellationToken ct = default) => Task.CompletedTask;
        public Task SetMicrophoneVolumeAsync(string containerId, int percent, CancellationToken ct = default) => Task.CompletedTask;
        public Task<AudioEndpointState> GetOutputStateAsync(string containerId, CancellationToken ct = default) => Task.FromResult(default(AudioEndpointState));
        public Task<AudioEndpointState> GetMicrophoneStateAsync(string containerId, CancellationToken ct = default) => Task.FromResult(default(AudioEndpointState));
    }
}
