/*
 * Runs the App's device details view model and its keyboard views against a DeviceHost that runs
 * in this process and is reached over its pipe through gRPC. StandInDeviceHostFixture starts the
 * host once for the whole collection. Each test class instance builds a fresh App service provider
 * on its own temporary data folder, so stored settings start empty while the host's device state
 * carries over from test to test. Tests reset the Aress's actuation and extended keys before they
 * need them, act through view-model commands or headless mouse clicks, then poll the device
 * through UsbHidDeviceService until the written values appear.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using RenlaNor.App;
using RenlaNor.App.Models;
using RenlaNor.App.Services;
using RenlaNor.App.ViewModels;
using RenlaNor.App.Views.DeviceDetailsDialogs;
using RenlaNor.App.Views.DeviceDetailsSections;
using RenlaNor.GrpcDependencies;
using RenlaNor.GrpcDependencies.Device;
using RenlaNor.Infrastructure.Interfaces;
using RenlaNor.Stubs.Audio;
using RenlaNor.Stubs.Bluetooth;
using RenlaNor.Stubs.Devices;
using Grpc.Net.Client;
using Microsoft.AspNetCore.Builder;

namespace RenlaNor.Tests.AppKeyboard;

/// <summary>
/// The DeviceHost as Program builds it, on its pipe, with a stand-in Aress, Taipan and T800 and, as its stand-in
/// start has it, a stand-in Cosmo whose dongle is attached and which is paired on Bluetooth under
/// the container id of its stand-in audio endpoints. .NET fixes the folder
/// of its pipes at a process's first pipe connection and DeviceHostFixture (tests/DeviceHost) makes
/// its folder under the current one, so this host takes that same folder whichever starts first;
/// the collection runs alone, as two hosts on one pipe would take it from each other.
/// </summary>
public sealed class StandInDeviceHostFixture : IAsyncLifetime
{
    /// <summary>
    /// TMPDIR as it was before InitializeAsync may repoint it; DisposeAsync writes it back, which
    /// also removes the variable when it was unset (null).
    /// </summary>
    private readonly string? _tmpDir = Environment.GetEnvironmentVariable("TMPDIR");
    private GrpcChannel? _channel;
    private WebApplication? _app;

    /// <summary>
    /// Assigned only in InitializeAsync, so BuildAppServices works only after the host has started;
    /// xUnit initializes a collection fixture before it constructs any test class that uses it.
    /// </summary>
    public Device.DeviceClient Client { get; private set; } = null!;

    /// <summary>The stand-in keyboard the host serves, whose stores the tests read.</summary>
    public SmartInfiniteStandInDevice Aress { get; } = new();
    public TaipanStandInDevice Taipan { get; } = new();
    public T800StandInDevice T800 { get; } = new();
    public RasterStandInDevice Raster { get; } = new();

    /// <summary>
    /// Its BatteryPercent is what InitializeAsync reports to the Bluetooth discovery service when
    /// it connects the Cosmo.
    /// </summary>
    public CosmoStandInDevice Cosmo { get; } = new(64);

    /// <summary>
    /// The App's services as ServiceRegistration builds them on <paramref name="dataHome"/>, signed in as
    /// customer 7, with the real UsbHidDeviceService talking to this host.
    /// </summary>
    public ServiceProvider BuildAppServices(string dataHome)
    {
        // These variables are process-wide, covering the Linux and Windows per-user data
        // locations; a later call for another test repoints them, which is one more reason the
        // collection runs serially.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
        Environment.SetEnvironmentVariable("LOCALAPPDATA", dataHome);
        // The configuration holds a single key; the users API URL is set explicitly so the App
        // does not read it from elsewhere.
        var config = new RenlaNor.App.ConfigurationManager(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ApiSettings:UsersApiBaseUrl"] = "http://127.0.0.1:9/",
        }).Build());
        // With Microsoft's DI the last registration of a service type wins for GetRequiredService,
        // so this UsbHidDeviceService over the host's Client replaces any IUsbHidDeviceService
        // that AddAppServices registered.
        var provider = new ServiceCollection().AddAppServices(config)
            .AddSingleton<IUsbHidDeviceService>(new UsbHidDeviceService(Client))
            .BuildServiceProvider();
        // Tests read storage under ("user", "7"), so this id must match the string they pass.
        provider.GetRequiredService<UserProfile>().CustomerId = 7;
        return provider;
    }

    public async ValueTask InitializeAsync()
    {
        // Path.GetTempPath reads TMPDIR on Unix. If the temp path already ends in this process's
        // folder, because DeviceHostFixture or an earlier run set it, it is kept. Otherwise, with
        // temp /tmp/ and pid 1234, TMPDIR becomes /tmp/renlanor-devicehost-1234.
        var folder = "renlanor-devicehost-" + Environment.ProcessId;
        if (Path.GetFileName(Path.TrimEndingDirectorySeparator(Path.GetTempPath())) != folder)
        {
            folder = Path.Combine(Path.GetTempPath(), folder);
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("TMPDIR", folder);
        }
        // The host gets the five device objects owned by this fixture, so tests can read their
        // state directly. The cast that follows throws InvalidCastException if the registered
        // discovery service is of another type.
        _app = Program.BuildApp([], new StandInHidDeviceProvider(Aress, Taipan, T800, Raster, Cosmo));
        ((StandInBluetoothDeviceDiscoveryService)_app.Services.GetRequiredService<IBluetoothDeviceDiscoveryService>())
            .Connect(StandInAudioEndpointStore.CosmoContainerId, "Cosmo", Cosmo.BatteryPercent);
        await _app.StartAsync();
        // Client is created only after StartAsync has completed, so the first call already finds
        // the host serving.
        _channel = DeviceHostPipe.CreateChannel(true);
        Client = new Device.DeviceClient(_channel);
    }

    public async ValueTask DisposeAsync()
    {
        // Disposal runs in reverse order: the channel is closed, then the host is stopped and
        // disposed, then TMPDIR is restored.
        _channel?.Dispose();
        await _app!.StopAsync();
        await _app.DisposeAsync();
        Environment.SetEnvironmentVariable("TMPDIR", _tmpDir);
    }
}

/// <summary>
/// Both test classes join this collection by name, so they share one fixture instance and run one
/// after the other.
/// </summary>
[CollectionDefinition(nameof(StandInDeviceHostCollection), DisableParallelization = true)]
public sealed class StandInDeviceHostCollection : ICollectionFixture<StandInDeviceHostFixture>;

/// <summary>
/// The App's DeviceDetailsViewModel, built by ServiceRegistration on a temporary data folder and
/// signed in as customer 7, with the real UsbHidDeviceService talking to the DeviceHost's stand-in
/// Aress (a SmartInfinite keyboard).
/// </summary>
[Collection(nameof(StandInDeviceHostCollection))]
public sealed class KeyboardDetailsTests : IDisposable
{
    /// <summary>
    /// The ids every Hid call in this class passes to address the Aress.
    /// </summary>
    private const int SmartVid = 0x28E9, AressPid = 0x326E;
    /// <summary>
    /// xUnit makes one instance per test, so each test gets its own folder, which Dispose removes.
    /// </summary>
    private readonly string _dataHome = Directory.CreateTempSubdirectory("renlanor-appkbd-").FullName;
    private readonly ServiceProvider _provider;

    /// <summary>
    /// A new provider per test means its singletons, view models included, carry nothing over from
    /// earlier tests.
    /// </summary>
    public KeyboardDetailsTests(StandInDeviceHostFixture host) => _provider = host.BuildAppServices(_dataHome);

    public void Dispose()
    {
        // Storage is disposed before the folder is deleted, so anything it holds open inside the
        // folder is released first.
        _provider.GetRequiredService<LocalStorageService>().Dispose();
        Directory.Delete(_dataHome, recursive: true);
    }

    private IUsbHidDeviceService Hid => _provider.GetRequiredService<IUsbHidDeviceService>();

    /// <summary>
    /// Polls up to 300 times at 20 ms (about 6 s plus the work done). Each round first runs queued
    /// UI-thread jobs, so dispatcher-posted work moves forward in the headless test. The assertion
    /// after the loop re-checks once and fails the test if the condition never held.
    /// </summary>
    private static async Task Until(Func<Task<bool>> done)
    {
        for (var i = 0; i < 300; i++)
        {
            Dispatcher.UIThread.RunJobs();
            if (await done()) return;
            await Task.Delay(20);
        }
        Assert.True(await done());
    }

    /// <summary>
    /// Returns the Aress shown on the details page in the given section, starting from firmware
    /// defaults and no extended keys.
    /// </summary>
    private async Task<(DeviceDetailsViewModel Details, DeviceCardViewModel Card)> ShownAressAsync(NavSection section)
    {
        // The stand-in keeps its state across tests: start from the firmware's defaults and no entries.
        var info = (await Hid.GetKeyActuationAsync(SmartVid, AressPid))!;
        // The values read supply their own defaults, so writing those back restores factory
        // actuation whatever an earlier test left.
        Assert.True(await Hid.SetKeyActuationAsync(SmartVid, AressPid, info.DefaultPressCentiMm, info.DefaultReleaseCentiMm,
            info.DefaultRapidTrigger, info.DefaultQuickPressCentiMm, info.DefaultQuickReleaseCentiMm));
        Assert.True(await Hid.SetExtendedKeysAsync(SmartVid, AressPid, []));
        var card = new SingleCardViewModel
        {
            Name = "Aress", DeviceTypeLabel = "Keyboard", VendorId = SmartVid, ProductId = AressPid, DeviceKey = "unit-1",
            SettingsDeviceKey = "unit-1", HasWire = true, SupportsActuation = true, SupportsExtendedKeys = true,
        };
        // SetDevice returns before actuation support is known, so the wait below is needed before
        // the section is switched.
        var details = _provider.GetRequiredService<DeviceDetailsViewModel>();
        await details.SetDevice(card);
        await Until(() => Task.FromResult(details.IsActuationSupported));
        details.ActiveSection = section;
        return (details, card);
    }

    /// <summary>Home's Aress card, made from the host's device list and its catalogue entry, shown on the details page.</summary>
    private async Task<DeviceDetailsViewModel> CatalogueAressAsync(HomeViewModel home)
    {
        // Start begins the device listing; every test that calls this must call home.Stop at its
        // end.
        home.Start();
        // Re-queried on each call because Devices is filled in over time.
        DeviceCardViewModel? Card() => home.Devices.OfType<DeviceCardViewModel>().FirstOrDefault(c => c is { Name: "Aress", Connected: true });
        await Until(() => Task.FromResult(Card() is not null));
        var details = _provider.GetRequiredService<DeviceDetailsViewModel>();
        await details.SetDevice(Card()!);
        return details;
    }

    /// <summary>
    /// Clicks the first effectively visible matching button. "Reset" is matched by its
    /// keyDialogReset style class, and any other key by the DevKeyName of its
    /// KeyAssignmentOptionViewModel. First throws when nothing matches.
    /// </summary>
    private static void Click(Window window, Visual board, string key)
    {
        var button = board.GetVisualDescendants().OfType<Button>().First(b => b.IsEffectivelyVisible
            && (key == "Reset" ? b.Classes.Contains("keyDialogReset") : b.DataContext is KeyAssignmentOptionViewModel k && k.DevKeyName == key));
        // The button's centre is converted to window coordinates. TranslatePoint gives null when
        // the two are not in one visual tree, and .Value then throws.
        var at = button.TranslatePoint(new Point(button.Bounds.Width / 2, button.Bounds.Height / 2), window)!.Value;
        window.MouseDown(at, Avalonia.Input.MouseButton.Left);
        window.MouseUp(at, Avalonia.Input.MouseButton.Left);
        // The click's command and any work it posts run before the caller asserts.
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public async Task KeyClickedOnTheBoardIsRemappedOnTheKeyboardAndResetToItsFactoryRecord()
    {
        var home = _provider.GetRequiredService<HomeViewModel>();
        var details = await CatalogueAressAsync(home);
        // q and w come from the catalogue layout; their TypeByte, Bitmask and ScanCode are each
        // key's factory record.
        var q = details.PhysicalKeys.Single(k => k.DevKeyName == "Q");
        var w = details.PhysicalKeys.Single(k => k.DevKeyName == "W");
        // Reads the whole key matrix and picks Q's entry as (type, bitmask, scan code).
        async Task<(int, int, int)> SlotQ() => (await Hid.ReadKeyMatrixAsync(SmartVid, AressPid))![q.MatrixIndex];
        // Before any remap, Q's slot holds Q's own factory record.
        Assert.Equal<(int, int, int)>((q.TypeByte, q.Bitmask, q.ScanCode), await SlotQ());
        var board = new RasterKeyboardOverlayView { Keys = details.PhysicalKeys };
        var dialog = new KeyAssignmentDialog();
        // Click aims at the centre of each button's laid-out Bounds, so both views must sit in a
        // shown window large enough to lay them out.
        var window = new Window { Width = 1000, Height = 900, DataContext = details, Content = new StackPanel { Children = { board, dialog } } };
        window.Show();

        // Clicking Q on the board opens the assignment dialog for Q; Reset is not offered because
        // Q still has its factory record.
        Click(window, board, "Q");
        Assert.True(details.IsKeyAssignmentDialogOpen);
        Assert.False(details.CanResetSelectedMacroTarget);
        // Picking W in the dialog writes W's record into Q's slot.
        Click(window, dialog, "W");
        await Until(async () => await SlotQ() == (w.TypeByte, w.Bitmask, w.ScanCode));

        // Q is now remapped, so reopening it offers Reset, which writes Q's factory record back
        // and withdraws the offer.
        Click(window, board, "Q");
        Assert.True(details.CanResetSelectedMacroTarget);
        Click(window, dialog, "Reset");
        await Until(async () => await SlotQ() == (q.TypeByte, q.Bitmask, q.ScanCode));
        Assert.False(details.CanResetSelectedMacroTarget);

        // The Raster has no key-mapping code: a click on its keys opens no remap dialog.
        DeviceCardViewModel? Raster() => home.Devices.OfType<DeviceCardViewModel>().FirstOrDefault(c => c is { Name: "Raster", Connected: true });
        // The Raster card also comes from home's device list, so the test waits for it to appear
        // connected.
        await Until(() => Task.FromResult(Raster() is not null));
        await details.SetDevice(Raster()!);
        // Work queued by the device switch runs before the board is clicked again.
        Dispatcher.UIThread.RunJobs();
        Click(window, board, "Q");
        Assert.False(details.IsKeyAssignmentDialogOpen);
        // Closing the window and stopping home keep later tests from seeing this test's views and
        // polling.
        window.Close();
        home.Stop();
    }

    [AvaloniaFact]
    public async Task ModTapOutputPickerOffersKeysOnlyAndWritesAModifierHoldAndAKeyTap()
    {
        // The stand-in keeps its entries across tests: none before the page reads them.
        Assert.True(await Hid.SetExtendedKeysAsync(SmartVid, AressPid, []));
        var home = _provider.GetRequiredService<HomeViewModel>();
        var details = await CatalogueAressAsync(home);
        details.ActiveSection = NavSection.ExtendedKeys;
        // Outside the extended-key editor, picking a key opens the plain assignment dialog, where
        // the system tab is shown.
        Pick(details, "Q");
        Assert.True(details.IsKeyDialogSystemTabVisible);
        details.CloseKeyAssignmentDialogCommand.Execute(null);

        // In ModTap mode the first pick is the trigger; choosing the Hold output then limits the
        // dialog to keys, hiding the system and macros tabs.
        details.OpenExtendedKeyEditorCommand.Execute(ExtendedKeyMode.ModTap);
        Pick(details, "CapsLock");
        details.PickExtendedKeyOutputCommand.Execute("Hold");
        Assert.False(details.IsKeyDialogSystemTabVisible || details.IsKeyDialogMacrosTabVisible);
        Pick(details, "LeftShift");
        details.PickExtendedKeyOutputCommand.Execute("Tap");
        // Escape fills the Tap output picked just before it, as the labels then show.
        Pick(details, "Escape");
        Assert.Equal(("SHIFT (L)", "ESC"), (details.ExtendedKeyEditorHoldLabel, details.ExtendedKeyEditorTapLabel));
        await details.ConfirmExtendedKeyEditorCommand.ExecuteAsync(null);

        var entry = Assert.Single((await Hid.GetExtendedKeysAsync(SmartVid, AressPid))!.Entries);
        // Both outputs are written with type byte 0x10; the modifier's code is in Code1 and the
        // tap key's code is in Code2.
        Assert.Equal((0x10, 0x02, 0x00), (entry.HoldKey.TypeByte, entry.HoldKey.Code1, entry.HoldKey.Code2));
        Assert.Equal((0x10, 0x00, 0x29), (entry.TapKey.TypeByte, entry.TapKey.Code1, entry.TapKey.Code2));
        // Clears the entry so later tests start with no extended keys on the device.
        Assert.True(await Hid.SetExtendedKeysAsync(SmartVid, AressPid, []));
        home.Stop();
    }

    /// <summary>
    /// Runs the key's own SelectCommand with itself; what a selection does (open the dialog, fill
    /// an editor slot, pick a per-key actuation key) depends on the view model's current state.
    /// Single throws if the layout has no key with that name.
    /// </summary>
    private KeyAssignmentOptionViewModel Pick(DeviceDetailsViewModel details, string name)
    {
        var key = details.PhysicalKeys.Single(k => k.DevKeyName == name);
        key.SelectCommand!.Execute(key);
        return key;
    }

    [AvaloniaFact]
    public async Task ActuationEditsAreStoredAndWrittenForAllKeysThenForOneKey()
    {
        var (details, _) = await ShownAressAsync(NavSection.Actuation);

        // Fraction 1 takes the top of the press range; the resulting centimillimetre value is read
        // back from the view model instead of being computed here.
        details.ActuationRapidTrigger = true;
        details.SetActuationFromFraction("Press", 1);
        var press = details.ActuationPressCentiMm;
        await Until(async () => await Hid.GetKeyActuationAsync(SmartVid, AressPid) is { PressCentiMm: var p, RapidTrigger: true } && p == press);
        var storage = _provider.GetRequiredService<LocalStorageService>();
        // The all-keys value is also stored locally, under AllKeysSlot for customer 7 and device
        // key unit-1.
        Assert.Equal(press, storage.GetDeviceActuation("user", "7", SmartVid, AressPid, "unit-1").Single(r => r.Slot == ActuationRecord.AllKeysSlot).PressCentiMm);

        // "Edit by key": a key picked on the keyboard takes the next edit; the other keys keep theirs.
        details.ActuationPerKeyMode = true;
        // In per-key mode nothing is editable until a key is picked.
        Assert.False(details.IsActuationEditable);
        var a = Pick(details, "A");
        // In this mode picking a key selects it for actuation rather than opening the assignment
        // dialog.
        Assert.False(details.IsKeyAssignmentDialogOpen);
        Assert.Equal("A", details.ActuationSelectedKeyLabel);
        details.SetActuationFromFraction("Release", 0);
        var release = details.ActuationReleaseCentiMm;
        // Waits for A's own release value to reach the device, keyed by A's matrix index.
        await Until(async () => (await Hid.GetKeyActuationAsync(SmartVid, AressPid))!.PerKeyValues.TryGetValue(a.MatrixIndex, out var v) && v.ReleaseCentiMm == release);
        var read = (await Hid.GetKeyActuationAsync(SmartVid, AressPid))!;
        // The all-keys press and rapid trigger are unchanged, and A is the only key with its own
        // values.
        Assert.Equal((press, true), (read.PressCentiMm, read.RapidTrigger));
        Assert.Single(read.PerKeyValues);
    }

    [AvaloniaFact]
    public async Task ExtendedKeyIsAddedWrittenAndDeletedAndAKeyInUseIsRefused()
    {
        var (details, _) = await ShownAressAsync(NavSection.ExtendedKeys);

        // Confirming with no keys picked is refused with a message, and the editor stays open.
        details.OpenExtendedKeyEditorCommand.Execute(ExtendedKeyMode.RapidSnap);
        await details.ConfirmExtendedKeyEditorCommand.ExecuteAsync(null);
        Assert.True(details.HasExtendedKeyBlockedMessage);
        var d = Pick(details, "D");
        var a = Pick(details, "A");
        await details.ConfirmExtendedKeyEditorCommand.ExecuteAsync(null);

        Assert.False(details.IsExtendedKeyEditorOpen);
        var entry = Assert.Single((await Hid.GetExtendedKeysAsync(SmartVid, AressPid))!.Entries);
        // The written entry holds A in Slot1 and D in Slot2, the reverse of the order they were
        // picked in.
        Assert.Equal((ExtendedKeyMode.RapidSnap, a.MatrixIndex, d.MatrixIndex), (entry.Mode, entry.Slot1, entry.Slot2));
        // The page's list shows the same record the device returned.
        Assert.Equal(entry, Assert.Single(details.ExtendedKeys).Record);

        // A SOCD pair on a key that is already in an entry is refused and nothing is written.
        details.OpenExtendedKeyEditorCommand.Execute(ExtendedKeyMode.Socd);
        Pick(details, "A");
        Pick(details, "W");
        await details.ConfirmExtendedKeyEditorCommand.ExecuteAsync(null);
        // The refusal names the in-use reason, taken from the localized string table.
        Assert.Equal(RenlaNor.Common.Localization.LocalizationManager.GetString("ExtendedKeys_Blocked_InUse"), details.ExtendedKeyBlockedMessage);
        Assert.Single((await Hid.GetExtendedKeysAsync(SmartVid, AressPid))!.Entries);

        // The device is cleared first and the page's list follows, so the test waits for each in
        // turn.
        details.ExtendedKeys.Single().DeleteCommand!.Execute(details.ExtendedKeys.Single());
        await Until(async () => (await Hid.GetExtendedKeysAsync(SmartVid, AressPid))!.Entries.Count == 0);
        await Until(() => Task.FromResult(details.ExtendedKeys.Count == 0));
    }

    [AvaloniaFact]
    public async Task StoredActuationAndExtendedKeysAreResentOnReconnect()
    {
        var (details, card) = await ShownAressAsync(NavSection.ExtendedKeys);
        // In Toggle mode S is the trigger; choosing Hold opens the key dialog for the output, and
        // W fills it.
        details.OpenExtendedKeyEditorCommand.Execute(ExtendedKeyMode.Toggle);
        Pick(details, "S");
        details.PickExtendedKeyOutputCommand.Execute("Hold");
        Assert.True(details.IsKeyAssignmentDialogOpen);
        Pick(details, "W");
        await details.ConfirmExtendedKeyEditorCommand.ExecuteAsync(null);
        var written = Assert.Single((await Hid.GetExtendedKeysAsync(SmartVid, AressPid))!.Entries);
        // W's hold record is written with Code1 0 and Code2 0x1A.
        Assert.Equal((0, 0x1A), (written.HoldKey.Code1, written.HoldKey.Code2));
        details.SetActuationFromFraction("Press", 0);
        var press = details.ActuationPressCentiMm;
        await Until(async () => (await Hid.GetKeyActuationAsync(SmartVid, AressPid))!.PressCentiMm == press);

        // The keyboard loses both (as after its own reset), then comes back.
        var info = (await Hid.GetKeyActuationAsync(SmartVid, AressPid))!;
        Assert.True(await Hid.SetKeyActuationAsync(SmartVid, AressPid, info.DefaultPressCentiMm, info.DefaultReleaseCentiMm,
            info.DefaultRapidTrigger, info.DefaultQuickPressCentiMm, info.DefaultQuickReleaseCentiMm));
        Assert.True(await Hid.SetExtendedKeysAsync(SmartVid, AressPid, []));
        // With resetWhenUnset false, only stored values are rewritten; the assertions below show
        // both the entry and the press value coming back.
        await details.ReapplyOnConnectAsync(card, resetWhenUnset: false);

        Assert.Equal(written, Assert.Single((await Hid.GetExtendedKeysAsync(SmartVid, AressPid))!.Entries));
        Assert.Equal(press, (await Hid.GetKeyActuationAsync(SmartVid, AressPid))!.PressCentiMm);
    }
}
