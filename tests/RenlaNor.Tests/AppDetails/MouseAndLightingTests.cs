/*
 * Opens catalogue devices of the shared device host in Home and DeviceDetailsViewModel and checks
 * each change twice: in the App's storage and in the device tables or lighting state that the host
 * exposes. Each test gets its own temp data folder and a provider from the fixture, and Dispose
 * stops Home, disposes storage and then deletes the folder. ShownAsync starts Home and waits until
 * the opened page stops being rebuilt; InWindowAsync then places that page in a real
 * DeviceDetailsView for the tests that click controls. Until pumps the UI dispatcher in 20 ms
 * steps because results arrive as queued UI jobs.
 */
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using RenlaNor.App.Models;
using RenlaNor.App.Services;
using RenlaNor.App.ViewModels;
using RenlaNor.App.Views;
using RenlaNor.GrpcDependencies.Device;
using RenlaNor.Infrastructure.Classes;
using RenlaNor.Tests.AppKeyboard;
using Infra = RenlaNor.Infrastructure.Classes;

namespace RenlaNor.Tests.AppDetails;

/// <summary>
/// The App's Home and DeviceDetailsViewModel (built by ServiceRegistration, signed in as customer 7)
/// with the real UsbHidDeviceService on AppKeyboard's DeviceHost: the cards come from its catalogue
/// and its stand-in Taipan and T800.
/// </summary>
[Collection(nameof(StandInDeviceHostCollection))]
public sealed class MouseAndLightingTests : IDisposable
{
    /// <summary>
    /// These are the USB ids under which storage and the host's requests key the mouse.
    /// </summary>
    private const int TaipanVid = 0x3554, TaipanPid = 0xF58A;
    private readonly string _dataHome = Directory.CreateTempSubdirectory("renlanor-appdetails-").FullName;
    private readonly StandInDeviceHostFixture _host;
    /// <summary>
    /// Not readonly, because the restart test replaces it with a second provider over the same data
    /// folder.
    /// </summary>
    private ServiceProvider _provider;
    /// <summary>
    /// Set by ShownAsync so that Dispose can stop Home; it stays null when a test never opened a
    /// page.
    /// </summary>
    private HomeViewModel? _home;

    public MouseAndLightingTests(StandInDeviceHostFixture host)
    {
        _host = host;
        _provider = host.BuildAppServices(_dataHome);
    }

    public void Dispose()
    {
        _home?.Stop();
        _provider.GetRequiredService<LocalStorageService>().Dispose();
        Directory.Delete(_dataHome, recursive: true);
    }

    private T Get<T>() where T : notnull => _provider.GetRequiredService<T>();

    /// <summary>
    /// Up to 400 rounds of 20 ms, about 8 s, after which the condition is asserted so that a
    /// timeout fails the test.
    /// </summary>
    private static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 400 && !done(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
        Assert.True(done());
    }

    /// <summary>Starts Home, waits for the catalogue card named <paramref name="name"/> and opens it.</summary>
    private async Task<(DeviceDetailsViewModel Details, DeviceCardViewModel Card)> ShownAsync(string name)
    {
        _home = Get<HomeViewModel>();
        _home.Start();
        DeviceCardViewModel? card = null;
        // The card is assigned inside the lambda, so the connected match that ended the wait is
        // the one used below.
        await Until(() => (card = _home.Devices.OfType<DeviceCardViewModel>().FirstOrDefault(c => c.Name == name && c.Connected)) is not null);
        var details = Get<DeviceDetailsViewModel>();
        // Home re-applies each card's settings as it connects, and each re-apply builds the shown page's rows anew:
        // the page is taken once a second has passed without that.
        for (RgbEffectSettingsViewModel? seen = null; seen is null || !ReferenceEquals(seen, details.RgbEffects[0]);)
        {
            // Each round reopens the card, remembers the first effect row and then pumps about 1 s
            // (50 jobs-and-20 ms); the loop ends only when that row is still the same instance
            // afterwards.
            await details.SetDevice(card!);
            seen = details.RgbEffects[0];
            for (var i = 0; i < 50; i++)
            {
                Dispatcher.UIThread.RunJobs();
                await Task.Delay(20);
            }
        }
        return (details, card!);
    }

    /// <summary>Opens the card named <paramref name="name"/> on <paramref name="section"/> of a shown DeviceDetailsView.</summary>
    private async Task<(DeviceDetailsViewModel Details, DeviceCardViewModel Card, DeviceDetailsView View, Window Window)> InWindowAsync(
        string name, NavSection section)
    {
        var (details, card) = await ShownAsync(name);
        AppViews.AppViewsTests.UseAppResources();
        var view = new DeviceDetailsView();
        // A fixed window size gives the view laid-out bounds, which the preset test uses to click
        // at a button's centre.
        var window = new Window { Content = view, DataContext = details, Width = 1400, Height = 900 };
        window.Show();
        details.ActiveSection = section;
        return (details, card, view, window);
    }

    [AvaloniaFact]
    public async Task TaipanHotspotsFromTheCatalogueTakeAnActionThenAMacroStoredAndWritten()
    {
        var storage = Get<LocalStorageService>();
        // The macro is saved for customer 7 before the page opens, so it is among the button
        // options; it presses and releases key 0x15, with a 30 ms delay after the press, and
        // repeats twice.
        storage.SaveMacro("user", "7", TaipanVid, TaipanPid, new MacroRecord
        {
            Name = "Reload", RepeatCount = 2, Events = [new() { KeyCode = 0x15, IsPress = true, DelayMs = 30 }, new() { KeyCode = 0x15, IsPress = false }],
        });
        var (details, card) = await ShownAsync("Taipan");
        details.ActiveSection = NavSection.Buttons;
        // The hotspot ids and their order come from the catalogue.
        Assert.Equal(["Left", "Wheel", "Right", "Forward", "Back"], details.PartHotspots.Select(h => h.Id));
        Assert.True(details.ShowPartHotspots && details.HasDeviceImage);

        var back = details.PartHotspots.Single(h => h.Id == "Back");
        details.SelectPartCommand.Execute(back);
        var options = details.ButtonActionGroups.SelectMany(g => g.Options).ToList();
        var forward = options.Single(o => o.Action == RenlaNor.GrpcDependencies.Device.MouseButtonAction.Forward);
        forward.SelectCommand.Execute(forward);
        // The device table must equal one built from the single Back-to-Forward binding, so no
        // other button entry changed.
        await Until(() => _host.Taipan.Table(TaipanButtonMap.ButtonCommand)
            .SequenceEqual(TaipanButtonMap.BuildTable([new(Infra.MouseButton.Back, Infra.MouseButtonAction.Forward)])));
        var stored = storage.GetDeviceSettings("user", "7", TaipanVid, TaipanPid, card.SettingsDeviceKey ?? string.Empty);
        // Storage keeps the Back binding under button.5 as the action's numeric value, the same
        // slot that EntryOffset(5) reads on the device.
        Assert.Equal((double)Infra.MouseButtonAction.Forward, stored["button.5"]);
        details.ResetButtonCommand.Execute(null);
        // Once reset there is nothing left to reset, so the command turns off, and the device
        // table goes back to the default.
        Assert.False(details.ResetButtonCommand.CanExecute(null));
        await Until(() => _host.Taipan.Table(TaipanButtonMap.ButtonCommand).SequenceEqual(TaipanButtonMap.CreateDefault()));

        var reload = options.Single(o => o.Macro?.Name == "Reload");
        var resetRaised = false;
        // Subscribed before the macro is chosen, to show that the command announces its new state.
        details.ResetButtonCommand.CanExecuteChanged += (_, _) => resetRaised = true;
        reload.SelectCommand.Execute(reload);
        // This waits for the byte 0x91 that the test expects at the Back entry once the macro is
        // bound.
        await Until(() => _host.Taipan.Table(TaipanButtonMap.ButtonCommand)[TaipanButtonMap.EntryOffset(5)] == 0x91);
        Assert.True(back.ShowAssignedMacro && resetRaised && details.ResetButtonCommand.CanExecute(null));
        Assert.Equal("Reload", back.AssignedMacroName);
        stored = storage.GetDeviceSettings("user", "7", TaipanVid, TaipanPid, card.SettingsDeviceKey ?? string.Empty);
        // Storage holds the macro action under button.5 and the macro's id under button.5.macro,
        // which is read back as an int.
        Assert.Equal(((double)Infra.MouseButtonAction.Macro, reload.Macro!.Id), (stored["button.5"], (int)stored["button.5.macro"]));

        // The mouse loses its table; on reconnect the stored binding goes out again with its macro.
        var reset = new SetButtonBindingsRequest { VendorId = TaipanVid, ProductId = TaipanPid, DeviceKey = card.DeviceKey ?? string.Empty };
        // A request with no bindings, sent by the client, clears the mouse's table without the App
        // being involved.
        Assert.True((await _host.Client.SetButtonBindingsAsync(reset)).Success);
        // Called directly rather than waiting for Home, so the re-apply has finished before the
        // table is read.
        await details.ReapplyOnConnectAsync(card, resetWhenUnset: false);
        Assert.Equal(0x91, _host.Taipan.Table(TaipanButtonMap.ButtonCommand)[TaipanButtonMap.EntryOffset(5)]);

        // Deleting the macro gives the button its own action back.
        details.Macros.Single().RemoveCommand!.Execute(details.Macros.Single());
        // Removal only asks for confirmation; the confirm command performs the delete.
        details.ConfirmDeleteMacroCommand.Execute(null);
        await Until(() => details.PartHotspots.Single(h => h.Id == "Back").AssignedMacroName is null);
        Assert.Equal(TaipanButtonMap.CreateDefault(), _host.Taipan.Table(TaipanButtonMap.ButtonCommand));
    }

    [AvaloniaFact]
    public async Task AStageSetOutsideTheAppShowsOnTheOpenPageAndOnThePageOpenedLaterAndAPresetsStageWins()
    {
        var (details, card) = await ShownAsync("Taipan");
        // Stage 0 is stored as active first, so the preset made next captures stage 0.
        await Get<ISettingsRepository>().SaveActiveDpiStageAsync(TaipanVid, TaipanPid, card.SettingsDeviceKey ?? string.Empty, 0);
        async Task<PresetViewModel> NewPreset(string name)
        {
            details.NewPresetName = name;
            await details.ConfirmNewPresetCommand.ExecuteAsync(null);
            return details.PresetLayout.Single(p => p.Name == name);
        }
        // The client sets the stage on the mouse from outside the App; only the call's response is
        // awaited.
        Task SetOnDevice(int stage) => _host.Client.SetActiveDpiStageAsync(new SetActiveDpiStageRequest
        {
            VendorId = TaipanVid, ProductId = TaipanPid, StageIndex = stage, DeviceKey = card.DeviceKey ?? string.Empty,
        }).ResponseAsync;

        // The mouse holds the catalogue's three stages.
        var ladder = new SetDpiStagesRequest { VendorId = TaipanVid, ProductId = TaipanPid, DeviceKey = card.DeviceKey ?? string.Empty };
        // The mouse gets the card's stages, so stage indexes 0 to 2 exist on it.
        ladder.Stages.Add(card.DpiStages.Select(dpi => new DpiStage { DpiValue = dpi }));
        Assert.True((await _host.Client.SetDpiStagesAsync(ladder)).Success);
        var stageZero = await NewPreset("Stage 0");
        await SetOnDevice(2);
        await Until(() => details.DpiPresets.SingleOrDefault(p => p.IsSelected)?.StageIndex == 2);
        var stageTwo = await NewPreset("Stage 2");
        // A preset stores the stage that was active when it was made, here 2.
        Assert.Equal(2, Get<LocalStorageService>().GetPresetSettings(stageTwo.Id)[SettingsRepository.KeyDpiActiveStage]);

        var t800 = _home!.Devices.OfType<DeviceCardViewModel>().First(c => c.Name == "T800");
        // While another card is open, the mouse moves to stage 1, and the App's device service
        // must record it before the mouse's page is reopened.
        await details.SetDevice(t800);
        await SetOnDevice(1);
        await Until(() => Get<IUsbHidDeviceService>().TryGetLastDpiStage(TaipanVid, TaipanPid, card.DeviceKey ?? string.Empty, out var s) && s == 1);
        await details.SetDevice(card);
        // The reopened page selects stage 1 from that record, not the 2 last shown or the 0 stored
        // earlier.
        Assert.Equal(1, details.DpiPresets.Single(p => p.IsSelected).StageIndex);

        // Applying a preset writes and shows its own stage.
        await details.ApplyPresetCommand.ExecuteAsync(stageZero);
        Assert.Equal(0, details.DpiPresets.Single(p => p.IsSelected).StageIndex);
        // The mouse's table 1 is read for its active stage, which the preset wrote as 0.
        Assert.Equal(0, TaipanMsConfig.ActiveDpiStage(_host.Taipan.Table(1)));
        // The host reports the written stage back before the next test's App starts.
        await Until(() => Get<IUsbHidDeviceService>().TryGetLastDpiStage(TaipanVid, TaipanPid, card.DeviceKey ?? string.Empty, out var s) && s == 0);
    }

    [AvaloniaFact]
    public async Task PointerPreferencesComeBackAfterARestart()
    {
        var (details, _) = await ShownAsync("Taipan");
        // Each of the three setters saves a preference.
        details.ScrollLines = 7;
        details.DoubleClickSpeed = 450;
        details.SleepTimer = 200;
        // The storage queue runs in order, so this read comes after the three saves.
        Assert.Equal(200, (await Get<ISettingsRepository>().LoadAppPreferencesAsync())!.SleepTimer);
        // Home is stopped and storage disposed before a second provider is built over the same
        // folder, so the values must come back from stored data and not from the old objects.
        _home!.Stop();
        _provider.GetRequiredService<LocalStorageService>().Dispose();

        _provider = _host.BuildAppServices(_dataHome);
        (details, _) = await ShownAsync("Taipan");
        Assert.Equal((7d, 450d, 200d), (details.ScrollLines, details.DoubleClickSpeed, details.SleepTimer));
        details.ResetDefaultSettingsCommand.Execute(null);
        var prefs = (await Get<ISettingsRepository>().LoadAppPreferencesAsync())!;
        // After reset the stored preferences are 3, 550 and 120.
        Assert.Equal((3d, 550d, 120d), (prefs.ScrollLines, prefs.DoubleClickSpeed, prefs.SleepTimer));
    }

    [AvaloniaFact]
    public async Task T800BrightnessSliderAloneIsStoredAndWritten()
    {
        var (details, card) = await ShownAsync("T800");
        var effect = details.RgbEffects.Single(e => e.IsSelected);
        // A brightness of 100 on the slider reaches the device as 4, while the stored RGB settings
        // keep the slider's 100 for the effect.
        effect.Brightness = 100;
        await Until(() => _host.T800.Lighting.Brightness == 4);
        var rgb = await Get<ISettingsRepository>().LoadRgbAsync(card.SettingsVendorId, card.SettingsProductId, card.SettingsDeviceKey ?? string.Empty);
        Assert.Equal(100, rgb!.Effects[effect.EffectKey].Brightness);
    }

    [AvaloniaFact]
    public async Task T800SpeedSliderAtTenAndNinetyPercentGivesTwoSteps()
    {
        var (details, _) = await ShownAsync("T800");
        var breathing = details.RgbEffects.Single(e => e.EffectKey == "Breathing");
        breathing.SelectCommand.Execute(null);
        breathing.Speed = 10;
        // Speed 10 is written as 4 and speed 90 as 2, so a higher percentage gives a smaller
        // device value.
        await Until(() => _host.T800.Lighting.Speed == 4);
        breathing.Speed = 90;
        await Until(() => _host.T800.Lighting.Speed == 2);
    }

    [AvaloniaFact]
    public async Task T800SwatchAndGradientPickedInTheOpenPickerAreWrittenOnApply()
    {
        var (details, _, view, window) = await InWindowAsync("T800", NavSection.RgbLighting);
        var breathing = details.RgbEffects.Single(e => e.EffectKey == "Breathing");
        breathing.SelectCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        var picker = view.GetVisualDescendants().OfType<RenlaNor.App.Controls.RgbColorPickerControl>().Single(p => p.DataContext == breathing);
        // Only visible buttons count, and Single throws if more than one visible button matches.
        Button In(Visual parent, Func<Button, bool> which) =>
            parent.GetVisualDescendants().OfType<Button>().Single(b => b.IsEffectivelyVisible && which(b));
        // The box's chamfer clip defeats headless hit-testing, so a click goes through the button's automation peer,
        // once the write of the last edit has ended and the section is enabled again.
        async Task Click(Button button)
        {
            await Until(() => button.IsEffectivelyEnabled);
            ((IInvokeProvider)ControlAutomationPeer.CreatePeerForElement(button)).Invoke();
            Dispatcher.UIThread.RunJobs();
        }
        // Opens the picker, clicks a swatch inside its box, then Apply.
        async Task Pick(Func<Button, bool> swatch)
        {
            await Click(In(picker, b => b.Command == breathing.OpenPickerCommand));
            var box = In(picker, b => b.Command == breathing.ApplyPickerCommand).FindAncestorOfType<Border>()!;
            await Click(In(box, swatch));
            // The hex field shows the picked colour.
            Assert.Equal(breathing.PickerHexColor, box.GetVisualDescendants().OfType<TextBox>().Single().Text);
            await Click(In(box, b => b.Command == breathing.ApplyPickerCommand));
        }

        // A mistyped hex keeps the chip filled, with the colour the keyboard gets, so a click on it still opens the picker.
        await Click(In(picker, b => b.Command == breathing.OpenPickerCommand));
        picker.GetVisualDescendants().OfType<TextBox>().Single().Text = "#GG00ZZ";
        await Click(In(picker, b => b.Command == breathing.ApplyPickerCommand));
        // After the bad input is applied, the open-picker chip's brush must still be #7620EE.
        Assert.Equal(Avalonia.Media.Color.Parse("#7620EE"), (In(picker, b => b.Command == breathing.OpenPickerCommand).Background as Avalonia.Media.ISolidColorBrush)?.Color);
        await Pick(b => "#00CC44".Equals(b.CommandParameter));
        // The lighting is matched by pattern: 0x02 stays the same in both checks, 0x07 comes with
        // 00, CC and 44 from the #00CC44 swatch, and 0x08 comes with any colour after the
        // gradient.
        await Until(() => _host.T800.Lighting is (false, false, 0x02, _, _, 0x07, 0x00, 0xCC, 0x44));
        await Pick(b => b.Command == breathing.SelectGradientCommand);
        await Until(() => _host.T800.Lighting is (false, false, 0x02, _, _, 0x08, _, _, _));
        window.Close();
    }

    [AvaloniaFact]
    public async Task NewPresetAndSaveButtonsCreateAPresetAndStoreAChangeIntoIt()
    {
        var (details, card, view, window) = await InWindowAsync("Taipan", NavSection.Presets);
        void Click(string name)
        {
            Dispatcher.UIThread.RunJobs();
            var button = view.FindControl<Button>(name)!;
            // The click lands at the button's centre in window coordinates as real pointer events,
            // so hit-testing and the button's own handling both take part.
            var point = button.TranslatePoint(new Point(button.Bounds.Width / 2, button.Bounds.Height / 2), window)!.Value;
            window.MouseDown(point, Avalonia.Input.MouseButton.Left);
            window.MouseUp(point, Avalonia.Input.MouseButton.Left);
        }

        Click("NewPresetButton");
        Assert.True(details.IsNewPresetOpen);
        details.NewPresetName = "Quiet";
        await details.ConfirmNewPresetCommand.ExecuteAsync(null);
        // The new preset must be the only one in the layout.
        var preset = Assert.Single(details.PresetLayout);
        await details.ApplyPresetCommand.ExecuteAsync(preset);

        details.PollingRateOptions.Single(o => o.Hz == 250).SelectCommand.Execute(null);
        var storage = Get<LocalStorageService>();
        var key = card.SettingsDeviceKey ?? string.Empty;
        // The polling-rate choice goes into the device's settings but not into the applied preset
        // until it is saved.
        await Until(() => storage.GetDeviceSettings("user", "7", TaipanVid, TaipanPid, key).ContainsValue(250));
        Assert.DoesNotContain(250d, storage.GetPresetSettings(preset.Id).Values);
        Click("SavePresetButton");
        Assert.True(details.IsSavePresetOpen);
        details.SelectSavePresetTargetCommand.Execute(details.PresetLayout.Single());
        await details.ConfirmSavePresetCommand.ExecuteAsync(null);
        // After Save, the preset's settings equal the device's current settings.
        Assert.Equal(storage.GetDeviceSettings("user", "7", TaipanVid, TaipanPid, key), storage.GetPresetSettings(preset.Id));
        window.Close();
    }
}
