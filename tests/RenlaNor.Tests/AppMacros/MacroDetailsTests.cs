/*
 * Checks macro recording, editing, key binding, deletion and preset confirmation in the App's
 * DeviceDetailsViewModel, against the DeviceHost shared with the keyboard tests. Unlike those
 * tests, this class reads the host's Aress object directly: Snapshot returns its raw macro region
 * and key table. The expected bytes are built with SmartInfiniteMacroEncoder so the region can be
 * compared byte for byte. Each test builds its own service provider and data folder, and most
 * start from RecordedComboAsync, which leaves one saved macro named Combo.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using Avalonia.Input;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using RenlaNor.App;
using RenlaNor.App.Models;
using RenlaNor.App.Services;
using RenlaNor.App.ViewModels;
using RenlaNor.Infrastructure.Classes;
using RenlaNor.Stubs.Devices;
using RenlaNor.App.Views.DeviceDetailsSections;
using RenlaNor.Tests.AppKeyboard;
using HostMacroEvent = RenlaNor.Infrastructure.Classes.MacroEvent;
using HostRepeatMode = RenlaNor.Infrastructure.Classes.MacroRepeatMode;

namespace RenlaNor.Tests.AppMacros;

/// <summary>
/// The App's DeviceDetailsViewModel (built by ServiceRegistration, signed in as customer 7) with the
/// real UsbHidDeviceService on AppKeyboard's DeviceHost and its stand-in Aress; the stand-in's macro
/// region and key table are read from the host's device provider.
/// </summary>
[Collection(nameof(StandInDeviceHostCollection))]
public sealed class MacroDetailsTests : IDisposable
{
    private const int SmartVid = 0x28E9, AressPid = 0x326E;
    private readonly string _dataHome = Directory.CreateTempSubdirectory("renlanor-appmacros-").FullName;
    private readonly ServiceProvider _provider;
    /// <summary>
    /// The same object the host serves, so its snapshots show exactly what the App's writes
    /// reached.
    /// </summary>
    private readonly SmartInfiniteStandInDevice _aress;

    public MacroDetailsTests(StandInDeviceHostFixture host)
    {
        _provider = host.BuildAppServices(_dataHome);
        _aress = host.Aress;
    }

    public void Dispose()
    {
        _provider.GetRequiredService<LocalStorageService>().Dispose();
        Directory.Delete(_dataHome, recursive: true);
    }

    private IUsbHidDeviceService Hid => _provider.GetRequiredService<IUsbHidDeviceService>();
    private byte[] MacroRegion => _aress.Snapshot(SmartInfiniteProtocol.CmdReadMacroInfo);
    /// <summary>
    /// Decodes one key's (type, bitmask, scan code) record at a matrix index from a fresh key-table
    /// snapshot.
    /// </summary>
    private KeyMatrixRecord Slot(byte matrix) => SmartInfiniteProtocol.ReadSlot(_aress.Snapshot(SmartInfiniteProtocol.CmdReadKeyInfo), matrix);

    /// <summary>
    /// Checks the condition before each wait, so nothing is delayed once it holds; otherwise it
    /// runs UI jobs and waits 20 ms, up to 300 times, then asserts once more.
    /// </summary>
    private static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 300 && !done(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
        Assert.True(done());
    }

    /// <summary>
    /// The expected macro region for a library holding only this macro, as entry 0. It is encoded
    /// from the view model's events and repeat count in the given mode, with
    /// SmartInfiniteStandInDevice.MacroBytes passed to the encoder.
    /// </summary>
    private static byte[] Library(MacroViewModel macro, HostRepeatMode mode) => SmartInfiniteMacroEncoder.EncodePacked(
        [new MacroLibraryEntry(0, mode, [.. macro.Events.Select(e => new HostMacroEvent(e.KeyCode, e.IsPress, e.DelayMs))], macro.RepeatCount)],
        SmartInfiniteStandInDevice.MacroBytes).Buffer;

    /// <summary>
    /// The card enables remapping and macros only, and there is no wait after SetDevice as in the
    /// keyboard tests.
    /// </summary>
    private async Task<(DeviceDetailsViewModel Details, DeviceCardViewModel Card)> ShownAressAsync()
    {
        var card = new SingleCardViewModel
        {
            Name = "Aress", DeviceTypeLabel = "Keyboard", VendorId = SmartVid, ProductId = AressPid, DeviceKey = "unit-1",
            SettingsDeviceKey = "unit-1", HasWire = true, SupportsButtonRemap = true, SupportsMacros = true,
        };
        var details = _provider.GetRequiredService<DeviceDetailsViewModel>();
        await details.SetDevice(card);
        return (details, card);
    }

    /// <summary>Shows the Aress (no stored macros yet, an empty library on the board), records A then B and saves them as "Combo".</summary>
    private async Task<(DeviceDetailsViewModel Details, DeviceCardViewModel Card, MacroViewModel Macro)> RecordedComboAsync()
    {
        // Empties the board's library and the stored macros for unit-1, since the device keeps its
        // state across tests.
        Assert.True(await Hid.SetMacrosAsync(SmartVid, AressPid, "unit-1", []));
        var (details, card) = await ShownAressAsync();
        details.ActiveSection = NavSection.Macros;

        details.StartCreateMacroCommand.Execute(null);
        Assert.True(details.IsCreateMacroOpen);
        Assert.False(details.RecordMacroKey(Key.A, true)); // not recording yet
        details.ToggleMacroRecordingCommand.Execute(null);
        Assert.True(details.RecordMacroKey(Key.A, true));
        // The 30 ms pause makes the measured press-to-release gap reach the lower bound checked
        // below.
        await Task.Delay(30);
        Assert.False(details.RecordMacroKey(Key.A, true)); // the held key's repeat
        Assert.True(details.RecordMacroKey(Key.A, false));
        Assert.True(details.RecordMacroKey(Key.B, true));
        Assert.True(details.RecordMacroKey(Key.B, false));
        Assert.False(details.CanSaveMacro); // no name yet
        // The surrounding spaces test trimming: the saved name is "Combo".
        details.NewMacroName = " Combo ";
        details.NewMacroRepeatCount = 3;
        await details.SaveMacroCommand.ExecuteAsync(null);

        Assert.False(details.IsCreateMacroOpen);
        var macro = Assert.Single(details.Macros);
        Assert.Equal(("Combo", 3), (macro.Name, macro.RepeatCount));
        Assert.Equal([(0x04, true), (0x04, false), (0x05, true), (0x05, false)], macro.Events.Select(e => ((int)e.KeyCode, e.IsPress)));
        Assert.InRange(macro.Events[1].DelayMs, 20, 1000); // the measured gap, capped at the default maximum
        // The macro is also stored locally under customer 7, with the same id.
        Assert.Equal(macro.Id, Assert.Single(_provider.GetRequiredService<LocalStorageService>().GetMacros("user", "7", SmartVid, AressPid)).Id);
        return (details, card, macro);
    }

    /// <summary>
    /// Selecting the key opens its assignment dialog; the macros tab is then shown and the macro
    /// assigned to the key. The key is returned for its matrix index and factory record.
    /// </summary>
    private static KeyAssignmentOptionViewModel BindToKey(DeviceDetailsViewModel details, string keyName, MacroViewModel macro)
    {
        var key = details.PhysicalKeys.Single(k => k.DevKeyName == keyName);
        key.SelectCommand!.Execute(key);
        details.SelectKeyDialogMacrosTabCommand.Execute(null);
        macro.AssignCommand!.Execute(macro);
        return key;
    }

    [AvaloniaFact]
    public async Task RecordedMacroIsSavedListedBoundToAKeyWrittenAndResentOnReconnect()
    {
        var (details, card, macro) = await RecordedComboAsync();
        var f = BindToKey(details, "F", macro);

        // A repeat count without while-held encodes as PlayCount, and the bound key's slot becomes
        // a PlayCount record with zero codes.
        var library = Library(macro, HostRepeatMode.PlayCount);
        await Until(() => MacroRegion.SequenceEqual(library) && Slot(f.MatrixIndex) == new KeyMatrixRecord(SmartInfiniteProtocol.TypeMacroPlayCount, 0, 0));
        Assert.False(details.IsKeyAssignmentDialogOpen);

        // The keyboard loses its library and the key's binding, then comes back.
        Assert.True(await Hid.SetMacrosAsync(SmartVid, AressPid, "unit-1", []));
        // Puts F's factory record back, as though the binding had been lost on the device.
        Assert.True(await Hid.SetKeyMappingAsync(SmartVid, AressPid, f.MatrixIndex, f.TypeByte, f.Bitmask, f.ScanCode));
        await details.ReapplyOnConnectAsync(card, resetWhenUnset: false);

        Assert.Equal(library, MacroRegion);
        Assert.Equal(new KeyMatrixRecord(SmartInfiniteProtocol.TypeMacroPlayCount, 0, 0), Slot(f.MatrixIndex));

        // Remapping the key to another output drops its macro binding, so the remap is what stays.
        f.SelectCommand!.Execute(f);
        var h = details.PhysicalKeys.Single(k => k.DevKeyName == "H");
        h.SelectCommand!.Execute(h);
        await Until(() => Slot(f.MatrixIndex) == new KeyMatrixRecord(h.TypeByte, h.Bitmask, h.ScanCode));
        Assert.Empty(_provider.GetRequiredService<LocalStorageService>().GetDeviceKeyMacroBindings("user", "7", SmartVid, AressPid, "unit-1"));
    }

    [AvaloniaFact]
    public async Task EditedBoundMacroIsRewrittenAndDeletingAsksFirstThenFreesTheKey()
    {
        var (details, _, macro) = await RecordedComboAsync();
        var g = BindToKey(details, "G", macro);
        await Until(() => Slot(g.MatrixIndex).Type == SmartInfiniteProtocol.TypeMacroPlayCount);

        // Editing keeps the macro's id; while-held plays through a stop-mode binding.
        macro.EditCommand!.Execute(macro);
        // The four steps are A press, A release, B press and B release; removing the last step
        // leaves three events.
        Assert.Equal(4, details.MacroRecorder.Steps.Count);
        details.MacroRecorder.Steps[3].RemoveCommand.Execute(details.MacroRecorder.Steps[3]);
        // While-held changes both the library's repeat mode and the key's record, to the stop-mode
        // type.
        details.NewMacroRepeatUntilReleased = true;
        await details.SaveMacroCommand.ExecuteAsync(null);
        var edited = Assert.Single(details.Macros);
        Assert.Equal((macro.Id, 3), (edited.Id, edited.Events.Count));
        await Until(() => Slot(g.MatrixIndex).Type == SmartInfiniteProtocol.TypeMacroStopMode
            && MacroRegion.SequenceEqual(Library(edited, HostRepeatMode.WhileHeld)));

        // Deleting asks first; cancelling keeps the macro.
        details.RequestDeleteMacroCommand.Execute(edited);
        Assert.True(details.IsDeleteMacroOpen);
        details.CancelDeleteMacroCommand.Execute(null);
        Assert.Single(details.Macros);

        details.RequestDeleteMacroCommand.Execute(edited);
        // Confirming removes the macro and its stored binding; the key gets its factory record
        // back and the library region is zeroed.
        await details.ConfirmDeleteMacroCommand.ExecuteAsync(null);
        Assert.Empty(details.Macros);
        Assert.Empty(_provider.GetRequiredService<LocalStorageService>().GetDeviceKeyMacroBindings("user", "7", SmartVid, AressPid, "unit-1"));
        await Until(() => Slot(g.MatrixIndex) == new KeyMatrixRecord(g.TypeByte, g.Bitmask, g.ScanCode) && MacroRegion.All(b => b == 0));
    }

    [AvaloniaFact]
    public async Task EditorViewRecordsTypedKeysAndTheRowMenuAsksBeforeRemoving()
    {
        var (details, _, macro) = await RecordedComboAsync();
        var window = new Window { Content = new StackPanel { Children = { new MacrosSectionView(), new MacroEditorView() } }, DataContext = details };
        // The App styles are loaded so the kebab's dots get their size and fill, which are checked
        // below.
        window.Styles.Add(new StyleInclude(new Uri("avares://RenlaNor.Tests/")) { Source = new Uri("avares://RenlaNor.App/src/Styles/AppStyles.axaml") });
        window.Show();

        details.StartCreateMacroCommand.Execute(null);
        details.ToggleMacroRecordingCommand.Execute(null);
        var editor = window.GetVisualDescendants().OfType<MacroEditorView>().Single();
        // The editor has focus, so the headless key events reach it while recording.
        editor.Focus();
        // Physical C is pressed and released, so two steps with C's code are recorded.
        window.KeyPressQwerty(PhysicalKey.C, RawInputModifiers.None);
        window.KeyReleaseQwerty(PhysicalKey.C, RawInputModifiers.None);
        Assert.Equal([(0x06, true), (0x06, false)], details.MacroRecorder.Steps.Select(s => ((int)s.KeyCode, s.IsPress)));
        // Cancelling leaves only Combo in the list.
        details.CancelCreateMacroCommand.Execute(null);

        var kebab = window.GetVisualDescendants().OfType<MacroRowKebabView>().First().GetVisualDescendants().OfType<Button>().First();
        Assert.All(kebab.GetVisualDescendants().OfType<Ellipse>(), dot => Assert.Equal((3d, true), (dot.Bounds.Height, dot.Fill is not null)));
        kebab.Flyout!.ShowAt(kebab);
        Dispatcher.UIThread.RunJobs();
        // The flyout must be shown and UI jobs run before its content exists; the last button in
        // that content is the remove action.
        var remove = ((Control)((Flyout)kebab.Flyout).Content!).GetLogicalDescendants().OfType<Button>().Last();
        // Remove only asks: the macro becomes PendingDeleteMacro and stays listed.
        remove.Command!.Execute(remove.CommandParameter);
        Assert.Same(macro, details.PendingDeleteMacro);
        Assert.Single(details.Macros);
        window.Close();
    }

    [AvaloniaFact]
    public async Task PresetRestoreAndDeleteWaitForConfirmation()
    {
        var (details, _) = await ShownAressAsync();
        var storage = _provider.GetRequiredService<LocalStorageService>();
        details.StartNewPresetCommand.Execute(null);
        details.NewPresetName = "P1";
        await details.ConfirmNewPresetCommand.ExecuteAsync(null);
        var preset = Assert.Single(details.PresetLayout);
        // The setting is written after the preset was created, so the preset does not hold it yet.
        storage.SetDeviceSetting("user", "7", SmartVid, AressPid, "unit-1", "key.5", 7);

        // Starting an update opens a confirmation and changes nothing until ConfirmResetPreset,
        // which copies key.5 = 7 into the preset.
        await details.StartPresetUpdateCommand.ExecuteAsync(preset);
        Assert.True(details.IsResetPresetOpen);
        Assert.False(storage.GetPresetSettings(preset.Id).ContainsKey("key.5"));
        await details.ConfirmResetPresetCommand.ExecuteAsync(null);
        Assert.False(details.IsResetPresetOpen);
        Assert.Equal(7, storage.GetPresetSettings(preset.Id)["key.5"]);

        // Deletion also waits for confirmation; after a cancel the preset is still there, and only
        // Confirm removes it from the page and from storage.
        await details.StartPresetDeleteCommand.ExecuteAsync(preset);
        Assert.True(details.IsDeletePresetOpen);
        details.CancelDeletePresetCommand.Execute(null);
        Assert.False(details.IsDeletePresetOpen);
        await details.StartPresetDeleteCommand.ExecuteAsync(preset);
        await details.ConfirmDeletePresetCommand.ExecuteAsync(null);
        Assert.Empty(details.PresetLayout);
        Assert.Empty(storage.GetPresets("user", "7", SmartVid, AressPid));
    }
}
