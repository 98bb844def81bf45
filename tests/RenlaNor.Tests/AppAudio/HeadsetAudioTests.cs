/*
 * Drives a headset's volume settings through DeviceDetailsViewModel as AddAppServices builds it,
 * with the device service replaced by a recording one and the endpoint store seeded with render 30
 * and capture 40 in each test's constructor. The constructor points XDG_DATA_HOME and LOCALAPPDATA
 * at a fresh temp folder before the provider is built, and Dispose disposes LocalStorageService
 * before deleting that folder. Until pumps the Avalonia dispatcher while it polls, because
 * view-model updates arrive as queued UI jobs. The second class reuses Until and runs the same
 * slider-to-endpoint path on services that the device host fixture builds.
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
using RenlaNor.Infrastructure.Classes;
using RenlaNor.Stubs.Audio;
using RenlaNor.Tests.AppKeyboard;
using RenlaNor.Tests.AppViewModels;

namespace RenlaNor.Tests.AppAudio;

/// <summary>
/// A headset's audio through the App's view models as ServiceRegistration builds them (temporary
/// data folder, customer 7, the device seam replaced by the recorder), with the stand-in OS
/// endpoint store that registration puts behind IAudioEndpointService.
/// </summary>
[Collection(nameof(AppDataFolder))]
public sealed class HeadsetAudioTests : IDisposable
{
    /// <summary>
    /// This is the card's AudioContainerId and the id under which the constructor connects both
    /// endpoints, so the view model and the store meet on it.
    /// </summary>
    private const string Container = "{0c1f-headset}";
    private readonly string _dataHome = Directory.CreateTempSubdirectory("renlanor-audio-").FullName;
    private readonly RecordingDeviceService _devices = new();
    private readonly ServiceProvider _provider;

    public HeadsetAudioTests()
    {
        // Both variables are set, one per platform convention, before the provider is built, so
        // the App's data lands in this test's folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        Environment.SetEnvironmentVariable("LOCALAPPDATA", _dataHome);
        var config = new RenlaNor.App.ConfigurationManager(new ConfigurationBuilder().AddInMemoryCollection(
            new Dictionary<string, string?> { ["ApiSettings:UsersApiBaseUrl"] = "http://127.0.0.1:9/" }).Build());
        // The recorder is registered after AddAppServices, so the later registration is the one
        // GetRequiredService resolves for IUsbHidDeviceService.
        _provider = new ServiceCollection().AddAppServices(config).AddSingleton<IUsbHidDeviceService>(_devices).BuildServiceProvider();
        _provider.GetRequiredService<UserProfile>().CustomerId = 7;
        // The first test waits for exactly these seeded levels, 30 on render and 40 on capture, to
        // reach the sliders.
        Store.Connect(Container, AudioFlow.Render, 30);
        Store.Connect(Container, AudioFlow.Capture, 40);
    }

    public void Dispose()
    {
        // Storage is disposed before the recursive delete of the folder it stores in.
        _provider.GetRequiredService<LocalStorageService>().Dispose();
        Directory.Delete(_dataHome, recursive: true);
    }

    /// <summary>
    /// This is the same singleton that registration puts behind IAudioEndpointService, so a change
    /// made through Store is what the view model observes.
    /// </summary>
    private StandInAudioEndpointStore Store => _provider.GetRequiredService<StandInAudioEndpointStore>();

    /// <summary>
    /// Polls up to 400 rounds, running queued UI jobs and waiting 10 ms each round (about 4 s plus
    /// job time), then asserts the condition so that a timeout fails the test.
    /// </summary>
    internal static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 400 && !done(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(10);
        }
        Assert.True(done());
    }

    /// <summary>
    /// The target chooses whether the sliders act on the OS endpoint or on the device; both audio
    /// settings are listed as supported and the shared container is set.
    /// </summary>
    private static SingleCardViewModel Headset(AudioVolumeTarget target = AudioVolumeTarget.OperatingSystem) => new()
    {
        Name = "Cosmo", VendorId = CosmoStateReader.VendorId, ProductId = CosmoStateReader.ProductId, HasBluetooth = true, AudioVolumeTarget = target,
        SupportedAudioSettings = ["OutputVolume", "MicrophoneVolume"], AudioContainerId = Container,
    };

    [AvaloniaFact]
    public async Task AudioSectionSetsTheEndpointVolumeStoresItAndFollowsTheOs()
    {
        var details = _provider.GetRequiredService<DeviceDetailsViewModel>();
        await details.SetDevice(Headset());
        // The endpoint's seeded 30 must load into the output slider before the microphone slider
        // is checked for its 40.
        await Until(() => details.OutputVolumeSetting?.Value == 30);
        Assert.Equal(40, details.MicrophoneVolumeSetting!.Value);
        details.SelectSectionCommand.Execute(NavSection.Audio);
        Assert.True(details.IsAudioSectionVisible);

        // A fraction of 0.75 becomes 75 percent on the render endpoint, and the stored payload
        // then holds (75, 40): the new output level beside the untouched microphone level.
        details.OutputVolumeSetting!.SetSliderFromFraction(0.75);
        await Until(() => Store.GetState(Container, AudioFlow.Render).VolumePercent == 75);
        var repository = _provider.GetRequiredService<ISettingsRepository>();
        Assert.Equal(new AudioSettingsPayload(75, 40), await repository.LoadAudioSettingsAsync(CosmoStateReader.VendorId, CosmoStateReader.ProductId, string.Empty));

        // A change made in the system shows on the slider and is not written back as the user's.
        Store.SetVolume(Container, AudioFlow.Capture, 10);
        await Until(() => details.MicrophoneVolumeSetting.Value == 10);
        Assert.Equal(new AudioSettingsPayload(75, 40), await repository.LoadAudioSettingsAsync(CosmoStateReader.VendorId, CosmoStateReader.ProductId, string.Empty));
    }

    [AvaloniaFact]
    public async Task DeviceTargetedLevelsAreStoredButLeaveTheOsEndpointAlone()
    {
        var details = _provider.GetRequiredService<DeviceDetailsViewModel>();
        await details.SetDevice(Headset(AudioVolumeTarget.Device));
        // This waits only for the row to exist, since the check that matters here is that the
        // endpoint keeps its seeded 30.
        await Until(() => details.OutputVolumeSetting is not null);

        // No state change marks a write that must not happen, so a fixed 400 ms wait and one job
        // pump take the place of Until before the endpoint is read.
        details.OutputVolumeSetting!.SetSliderFromFraction(0.9);
        await Task.Delay(400);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(30, Store.GetState(Container, AudioFlow.Render).VolumePercent);
        var stored = await _provider.GetRequiredService<ISettingsRepository>().LoadAudioSettingsAsync(CosmoStateReader.VendorId, CosmoStateReader.ProductId, string.Empty);
        // The slider's 0.9 is stored as 90 while the render endpoint stayed at 30.
        Assert.Equal(90, stored!.OutputVolume);
    }
}

/// <summary>
/// The stand-in Cosmo as the DeviceHost's stand-in start holds it (dongle and Bluetooth pairing) and
/// the App's services as ServiceRegistration builds them, with its endpoints in the App's stand-in store.
/// </summary>
[Collection(nameof(StandInDeviceHostCollection))]
public sealed class CosmoOnTheDeviceHostTests(StandInDeviceHostFixture host) : IDisposable
{
    /// <summary>
    /// This is the store's own container id, which the host's headset card carries, as the assert
    /// on card.AudioContainerId confirms.
    /// </summary>
    private const string Container = StandInAudioEndpointStore.CosmoContainerId;
    private readonly string _dataHome = Directory.CreateTempSubdirectory("renlanor-cosmo-").FullName;
    /// <summary>
    /// The provider is built inside the test after the battery check, so Dispose has to accept
    /// null.
    /// </summary>
    private ServiceProvider? _provider;

    public void Dispose()
    {
        _provider?.GetRequiredService<LocalStorageService>().Dispose();
        Directory.Delete(_dataHome, recursive: true);
    }

    [AvaloniaFact]
    public async Task CosmoCardShowsItsDongleBatteryAndTheEndpointMuteAndItsAudioSectionSetsTheEndpoint()
    {
        // The host is asked directly first, so the 64 later shown on the card is known to come
        // from the host.
        var level = await host.Client.GetBatteryLevelAsync(new GetBatteryLevelRequest { VendorId = CosmoStateReader.VendorId, ProductId = CosmoStateReader.ProductId });
        Assert.Equal((true, 64), (level.Success, level.BatteryValue));
        _provider = host.BuildAppServices(_dataHome);
        var store = _provider.GetRequiredService<StandInAudioEndpointStore>();
        // Render is seeded at 30 and capture at 40 and muted; the card wait below keys on the
        // capture mute, and output mute is expected to be false.
        store.Connect(Container, AudioFlow.Render, 30);
        store.Connect(Container, AudioFlow.Capture, 40);
        store.SetMuted(Container, AudioFlow.Capture, true);
        var home = _provider.GetRequiredService<HomeViewModel>();
        home.Start();

        await HeadsetAudioTests.Until(() => home.Devices.OfType<DeviceCardViewModel>().Any(c => c is { Name: "Cosmo", IsAudioInMuted: true }));
        var card = home.Devices.OfType<DeviceCardViewModel>().Single(c => c.Name == "Cosmo");
        Assert.Equal((64, Container, false), (card.BatteryLevel, card.AudioContainerId, card.IsAudioOutMuted));

        var details = _provider.GetRequiredService<DeviceDetailsViewModel>();
        await details.SetDevice(card);
        details.SelectSectionCommand.Execute(NavSection.Audio);
        Assert.True(details.IsAudioSectionVisible);
        // Opening the card on its audio section must load the endpoint's 30 before the slider is
        // moved to 75 percent.
        await HeadsetAudioTests.Until(() => details.OutputVolumeSetting?.Value == 30);
        details.OutputVolumeSetting!.SetSliderFromFraction(0.75);
        await HeadsetAudioTests.Until(() => store.GetState(Container, AudioFlow.Render).VolumePercent == 75);
        // Home is stopped at the end because it keeps polling the host otherwise.
        home.Stop();
    }
}
