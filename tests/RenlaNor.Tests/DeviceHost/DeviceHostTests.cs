/*
 * Runs the DeviceHost in-process through Program.BuildApp with five HID device objects, and drives
 * it over a real gRPC channel on its pipe. Each test checks what an RPC stored in the device
 * objects, or what the subscription stream pushed. xUnit creates DeviceHostFixture once for
 * DeviceHostTests through IClassFixture and runs InitializeAsync before the first test and
 * DisposeAsync after the last. All tests therefore share one host, one channel and one set of
 * devices, and what one test writes stays on the device for the others. Next reads the duplex
 * subscription until a push passes a predicate, and drops the pushes before it.
 */
using Grpc.Core;
using Grpc.Net.Client;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using RenlaNor.GrpcDependencies;
using RenlaNor.GrpcDependencies.Device;
using RenlaNor.Infrastructure.Classes;
using RenlaNor.Infrastructure.Interfaces;
using RenlaNor.Infrastructure.Services;
using RenlaNor.Stubs.Bluetooth;
using RenlaNor.Stubs.Devices;
using Infra = RenlaNor.Infrastructure.Classes;
using Proto = RenlaNor.GrpcDependencies.Device;

namespace RenlaNor.Tests.DeviceHost;

/// <summary>
/// The DeviceHost as Program builds it, listening on its pipe, with stand-in devices. The pipe's
/// Unix socket lies under Path.GetTempPath(), which both ends read from TMPDIR, so this run's host
/// gets a folder of its own and no other host on the machine is touched.
/// </summary>
public sealed class DeviceHostFixture : IAsyncLifetime
{
    /// <summary>
    /// Held so DisposeAsync can close it; it stays null if InitializeAsync stopped before creating
    /// the channel.
    /// </summary>
    private GrpcChannel? _channel;

    public SmartInfiniteStandInDevice Aress { get; } = new();
    public RampageStandInDevice Rampage { get; } = new();
    public T800StandInDevice T800 { get; } = new();
    public TaipanStandInDevice Taipan { get; } = new();
    /// <summary>
    /// The 80 and false given here are the percent and charging flag the tests expect back for
    /// ReceiverPid, both from GetBatteryLevel and in the stream's BatteryChange.
    /// </summary>
    public SmartInfiniteReceiverStandInDevice Receiver { get; } = new(80, false);
    /// <summary>
    /// Built in the constructor from the five device properties, so a test can reach a device both
    /// as the host sees it and directly. Attach and Detach on this provider are how the
    /// subscription test plugs a device in and out.
    /// </summary>
    public StandInHidDeviceProvider Devices { get; }
    /// <summary>
    /// Both App and Client stay null until InitializeAsync runs, so they are read only from within
    /// tests.
    /// </summary>
    public WebApplication App { get; private set; } = null!;
    public Device.DeviceClient Client { get; private set; } = null!;

    public DeviceHostFixture() => Devices = new(Aress, Rampage, T800, Taipan, Receiver);

    public async ValueTask InitializeAsync()
    {
        // One folder per test process, so two runs on the same machine do not share a pipe path.
        var folder = Path.Combine(Path.GetTempPath(), "renlanor-devicehost-" + Environment.ProcessId);
        Directory.CreateDirectory(folder);
        // This must come before BuildApp and CreateChannel, because both resolve the pipe path
        // when they are called. The variable changes for the whole test process, not just the
        // host.
        Environment.SetEnvironmentVariable("TMPDIR", folder);
        App = Program.BuildApp([], Devices);
        await App.StartAsync();
        // This one channel carries every test's calls, and the Device client wraps it.
        _channel = DeviceHostPipe.CreateChannel(true);
        Client = new Device.DeviceClient(_channel);
    }

    public async ValueTask DisposeAsync()
    {
        // The client channel is closed first, then the host is stopped and only then disposed, so
        // StopAsync can shut the server down before its services are released.
        _channel?.Dispose();
        await App.StopAsync();
        await App.DisposeAsync();
    }
}

public sealed class DeviceHostTests(DeviceHostFixture host) : IClassFixture<DeviceHostFixture>
{
    /// <summary>
    /// Ids as the requests carry them. The Aress, the Rampage and the receiver share SmartVid and
    /// differ only by product id.
    /// </summary>
    private const int SmartVid = 0x28E9, AressPid = 0x326E, RampagePid = 0x3258, ReceiverPid = 0x3301;
    private const int T800Vid = 0x3151, T800Pid = 0x502D, TaipanVid = 0x3554, TaipanPid = 0xF58A;

    private Device.DeviceClient Client => host.Client;

    [Fact]
    public async Task SubscriptionStreamsTheDevicesThenHotplugBatteryStageAndBluetooth()
    {
        // The first request is written before any read. Next then skips every push until the one
        // each step waits for.
        using var call = Client.SubscribeOnDevices();
        await call.RequestStream.WriteAsync(new SubscribeOnDevicesRequest { RequestId = 1 });

        // The first USB push with entries is the full list. It has five entries and two are named
        // "Aress P1", because the receiver is listed under the wired Aress's client name. Order()
        // makes the check independent of the order in which the host lists them.
        var list = await Next(call, r => r.SenderType == SenderType.Usb && r.HidEntries.Count > 0);
        Assert.Equal(["Aress P1", "Aress P1", "Rampage", "T800", "Taipan"], list.HidEntries.Select(e => e.ClientName).Order());
        Assert.Equal("Dongle2_4G", list.HidEntries.Single(e => e.ProductId == ReceiverPid.ToString()).CatalogEntry.ConnectionType);

        // No call in this test changes a stage, yet a DpiStageChange for the Taipan is expected on
        // the stream after the list.
        var stage = await Next(call, r => r.DpiStageChange is not null);
        Assert.Equal((TaipanVid, TaipanPid), (stage.DpiStageChange.VendorId, stage.DpiStageChange.ProductId));

        // Plugging a keyboard in re-sends the list, and wakes the dongle battery poll.
        var cyrex = new SmartInfiniteStandInDevice(SmartInfiniteStandInDevice.CyrexProductId, "Cyrex");
        // try/finally detaches the extra keyboard even when an assertion fails, so the provider is
        // back to its five devices for the tests that follow.
        host.Devices.Attach(cyrex);
        try
        {
            // Waits for a re-sent list that contains the Cyrex with actuation support in its
            // catalogue entry.
            await Next(call, r => r.HidEntries.Any(e => e.ClientName == "Cyrex" && e.CatalogEntry.SupportsActuation));
            var battery = await Next(call, r => r.BatteryChange is not null);
            Assert.Equal((ReceiverPid, 80, false), (battery.BatteryChange.ProductId, battery.BatteryChange.Percent, battery.BatteryChange.IsCharging));
        }
        finally
        {
            host.Devices.Detach(cyrex);
        }

        // The host's registered IBluetoothDeviceDiscoveryService is taken from its container and
        // cast to the concrete class, so the test can call Connect on it.
        var bluetooth = (StandInBluetoothDeviceDiscoveryService)host.App.Services.GetRequiredService<IBluetoothDeviceDiscoveryService>();
        // The name passed here is "Aress P1 BT" and the battery level is 55.
        bluetooth.Connect(@"BTHENUM\{00001124-0000-1000-8000-00805f9b34fb}_VID&000228e9_PID&326e\8&1", "Aress P1 BT", 55);
        var entry = (await Next(call, r => r.SenderType == SenderType.Bluetooth)).BluetoothEntry;
        // The pushed entry carries the catalogue client name "Aress P1" rather than the name given
        // to Connect, keeps the level 55, and takes the catalogue name "ARESS P1".
        Assert.Equal(("Aress P1", true, 55, "ARESS P1"), (entry.ClientName, entry.IsConnected, entry.BatteryLevel, entry.CatalogEntry.Name));

        // Completing the request stream ends the subscription from the client side, and the using
        // declaration then disposes the call.
        await call.RequestStream.CompleteAsync();
    }

    [Fact]
    public async Task DeviceSnapshotListsTheAttachedCatalogueDevices()
    {
        var batch = await Client.GetDevicesAsync(new GetDevicesRequest { RequestId = 3 });

        // RequestId is echoed back, so a caller can match the snapshot to its request.
        Assert.Equal(3, batch.RequestId);
        Assert.Contains(batch.HidEntries, e => e.ClientName == "T800" && e.CatalogEntry.SupportsMacros);
    }

    [Fact]
    public async Task CatalogueEntryIsFoundByIdsWithTheMergedSettingsIdsAndNotFoundOtherwise()
    {
        // The receiver's ids find the catalogue entry it shares with the wired Aress: the same
        // Name "ARESS P1", but its own ConnectionType.
        var dongle = await Client.GetDeviceCatalogEntryAsync(new GetDeviceCatalogEntryRequest { VendorId = SmartVid, ProductId = ReceiverPid });

        Assert.True(dongle.Found);
        Assert.Equal(("ARESS P1", "Dongle2_4G", false), (dongle.CatalogEntry.Name, dongle.CatalogEntry.ConnectionType, dongle.CatalogEntry.BatteryUnsupported));
        // Both transports of a merged device are set up under the wired variant's ids.
        Assert.Equal((SmartVid, AressPid), (dongle.CatalogEntry.SettingsVendorId, dongle.CatalogEntry.SettingsProductId));
        // Ids 1 and 2 match no catalogue entry. The call still returns normally and reports Found
        // as false.
        Assert.False((await Client.GetDeviceCatalogEntryAsync(new GetDeviceCatalogEntryRequest { VendorId = 1, ProductId = 2 })).Found);
    }

    [Fact]
    public async Task BatteryLevelIsReadThroughTheReceiverAndRefusedForADeviceWithoutOne()
    {
        var level = await Client.GetBatteryLevelAsync(new GetBatteryLevelRequest { VendorId = SmartVid, ProductId = ReceiverPid });

        Assert.Equal((true, 80, false), (level.Success, level.BatteryValue, level.IsCharging));
        // Unlike the receiver, the Taipan gives no battery reading and answers with Success false.
        Assert.False((await Client.GetBatteryLevelAsync(new GetBatteryLevelRequest { VendorId = TaipanVid, ProductId = TaipanPid })).Success);
    }

    [Fact]
    public async Task MouseStagesBindingsAndProfileAreStoredOnTheTaipan()
    {
        var stages = new SetDpiStagesRequest { VendorId = TaipanVid, ProductId = TaipanPid };
        stages.Stages.Add(new[] { new DpiStage { DpiValue = 400 }, new DpiStage { DpiValue = 3200 }, new DpiStage { DpiValue = 6400 } });
        Assert.True((await Client.SetDpiStagesAsync(stages)).Success);
        // The expected table is built from the same three DPI values with every colour 0. The
        // request's stages, which carry no colour, are therefore stored as if their colours were
        // zero.
        Assert.Equal(TaipanDpiTable.BuildTable([new(400, 0, 0, 0), new(3200, 0, 0, 0), new(6400, 0, 0, 0)]), host.Taipan.Table(TaipanDpiTable.DpiCommand));

        var bindings = new SetButtonBindingsRequest { VendorId = TaipanVid, ProductId = TaipanPid };
        bindings.Bindings.Add(new Proto.ButtonBinding { Button = Proto.MouseButton.ButtonBack, Action = Proto.MouseButtonAction.VolumeUp });
        Assert.True((await Client.SetButtonBindingsAsync(bindings)).Success);
        // The proto values ButtonBack and VolumeUp reach the device as the Infrastructure values
        // Back and VolumeUp with no macro. Only this table equals what the host wrote.
        var table = TaipanButtonMap.BuildTable([new(Infra.MouseButton.Back, Infra.MouseButtonAction.VolumeUp, null)]);
        Assert.Equal(table, host.Taipan.Table(TaipanButtonMap.ButtonCommand));
        // An undefined button refuses the whole request and leaves the table alone.
        bindings.Bindings.Add(new Proto.ButtonBinding { Button = (Proto.MouseButton)99, Action = Proto.MouseButtonAction.Mute });
        Assert.False((await Client.SetButtonBindingsAsync(bindings)).Success);
        // The table still equals the one from the first call, so none of the three bindings from
        // the refused request was stored.
        Assert.Equal(table, host.Taipan.Table(TaipanButtonMap.ButtonCommand));

        var profile = new ApplyDeviceConfigurationRequest { VendorId = TaipanVid, ProductId = TaipanPid, ActiveStage = 1, ReportRateHz = 500 };
        Assert.True((await Client.ApplyDeviceConfigurationAsync(profile)).Success);
        // Table 1 is the MsConfig block. Both the active stage 1 and the report rate land in it,
        // the rate as the single byte X43Settings.ReportRateByte gives for 500.
        var msConfig = host.Taipan.Table(1);
        Assert.Equal(1, TaipanMsConfig.ActiveDpiStage(msConfig));
        Assert.Equal(X43Settings.ReportRateByte(500), msConfig[TaipanMsConfig.ReportRateOffset]);
    }

    [Fact]
    public async Task KeyboardLightingKeysAndMacrosAreStoredOnTheKeyboards()
    {
        var led = new SetDeviceLedColorRequest { VendorId = SmartVid, ProductId = RampagePid, R = 10, G = 20, B = 30, Brightness = 100, Speed = 3 };
        Assert.True((await Client.SetDeviceLedColorAsync(led)).Success);
        // The Rampage lighting block holds R, G and B at bytes 6, 7 and 8, in that order.
        Assert.Equal(new byte[] { 10, 20, 30 }, host.Rampage.Lighting[6..9]);

        var f12 = new KeyMatrixRecord(0x10, 0x00, 0x45);
        // The record's Type, CodeLow and CodeHigh go out as the request's TypeByte, Code1 and
        // Code2.
        var remap = new SetKeyMappingRequest { VendorId = SmartVid, ProductId = AressPid, MatrixIndex = 5, TypeByte = f12.Type, Code1 = f12.CodeLow, Code2 = f12.CodeHigh };
        Assert.True((await Client.SetKeyMappingAsync(remap)).Success);
        // Slot 5 is checked twice: read straight from the keyboard's key table, and through
        // ReadKeyMatrix. Both return the same three values.
        Assert.Equal(f12, SmartInfiniteProtocol.ReadSlot(host.Aress.Snapshot(SmartInfiniteProtocol.CmdReadKeyInfo), 5));
        var matrix = await Client.ReadKeyMatrixAsync(new ReadKeyMatrixRequest { VendorId = SmartVid, ProductId = AressPid });
        Assert.Equal((0x10, 0x00, 0x45), (matrix.Records[5].Type, matrix.Records[5].Code1, matrix.Records[5].Code2));

        var macros = new SetMacrosRequest { VendorId = T800Vid, ProductId = T800Pid };
        var entry = new Proto.MacroLibraryEntry { Index = 0, Mode = Proto.MacroRepeatMode.MacroPlayCount, RepeatCount = 2 };
        // The second event leaves IsPress at its default false, which makes it the release that
        // matches new(4, false, 20) below.
        entry.Events.Add(new[] { new Proto.MacroEvent { KeyCode = 4, IsPress = true, DelayMs = 20 }, new Proto.MacroEvent { KeyCode = 4, DelayMs = 20 } });
        macros.Entries.Add(entry);
        Assert.True((await Client.SetMacrosAsync(macros)).Success);
        var blob = Ry5088MacroEncoder.Encode(new Infra.MacroLibraryEntry(0, Infra.MacroRepeatMode.PlayCount,
            [new(4, true, 20), new(4, false, 20)], 2)).Blob;
        // The slot may be longer than the blob, so only the blob's length of slot 0 is compared.
        Assert.Equal(blob, host.T800.MacroSlot(0)[..blob.Length]);
    }

    [Fact]
    public async Task ActuationAndExtendedKeysAreWrittenAndReadBackFromTheSmartInfinite()
    {
        var values = new KeyActuationValues { PressCentiMm = 200, ReleaseCentiMm = 180, RapidTrigger = true, QuickPressCentiMm = 50, QuickReleaseCentiMm = 40 };
        Assert.True((await Client.SetKeyActuationAsync(new SetKeyActuationRequest { VendorId = SmartVid, ProductId = AressPid, Values = values })).Success);
        var actuation = await Client.GetKeyActuationAsync(new GetKeyActuationRequest { VendorId = SmartVid, ProductId = AressPid });
        // The whole KeyActuationValues message round-trips equal, including the rapid-trigger flag
        // and both quick distances.
        Assert.Equal((true, true, values), (actuation.Success, actuation.Supported, actuation.Values));

        var write = new SetExtendedKeysRequest { VendorId = SmartVid, ProductId = AressPid };
        write.Entries.Add(new ExtendedKey { Mode = (int)ExtendedKeyMode.RapidSnap, Slot1 = 31, Slot2 = 33 });
        Assert.True((await Client.SetExtendedKeysAsync(write)).Success);
        var read = await Client.GetExtendedKeysAsync(new GetExtendedKeysRequest { VendorId = SmartVid, ProductId = AressPid });
        Assert.Equal((true, true), (read.Success, read.Supported));
        // The mode travels as an int, and the single entry written is the single entry read back.
        Assert.Equal(((int)ExtendedKeyMode.RapidSnap, 31, 33), (read.Entries.Single().Mode, read.Entries.Single().Slot1, read.Entries.Single().Slot2));
        // A write the keyboard refuses (the Fn key cannot take part) is a failure, not a verdict.
        write.Entries[0].Slot1 = SmartInfiniteStandInDevice.FnSlot;
        // Only Slot1 changed from the request that succeeded above.
        Assert.False((await Client.SetExtendedKeysAsync(write)).Success);
    }

    [Fact]
    public async Task CallsForADeviceNoFamilyServesFail()
    {
        // Ids 1 and 2 match no attached device, so no service takes the LED call.
        Assert.False((await Client.SetDeviceLedColorAsync(new SetDeviceLedColorRequest { VendorId = 1, ProductId = 2, R = 10 })).Success);
        // A keyboard is no mouse, and a mouse has no key matrix.
        Assert.False((await Client.SetActiveDpiStageAsync(new SetActiveDpiStageRequest { VendorId = SmartVid, ProductId = RampagePid, StageIndex = 1 })).Success);
        Assert.False((await Client.SetKeyMappingAsync(new SetKeyMappingRequest { VendorId = TaipanVid, ProductId = TaipanPid, MatrixIndex = 1 })).Success);
        // Reading actuation of a board without it answers "not supported", not a failure.
        var actuation = await Client.GetKeyActuationAsync(new GetKeyActuationRequest { VendorId = SmartVid, ProductId = RampagePid });
        Assert.Equal((true, false), (actuation.Success, actuation.Supported));
    }

    /// <summary>
    /// Pushes are read in order; each one the predicate rejects is dropped, and the first that
    /// passes is returned. The 20-second token covers the whole wait, not each push, and cancelling
    /// it makes MoveNext throw instead of returning false.
    /// </summary>
    private static async Task<SubscribeOnDevicesResponse> Next(
        AsyncDuplexStreamingCall<SubscribeOnDevicesRequest, SubscribeOnDevicesResponse> call,
        Func<SubscribeOnDevicesResponse, bool> match)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        while (await call.ResponseStream.MoveNext(timeout.Token))
        {
            if (match(call.ResponseStream.Current))
                return call.ResponseStream.Current;
        }
        // Reached only when the host closes the stream before any push matched.
        throw new InvalidOperationException("The device stream ended.");
    }
}
