/*
 * Writes the view's current settings to the connected device. Keyboards get a fixed sequence of
 * separate writes. Mice get one combined configuration call, where each part stays null unless its
 * aspect is requested and supported. After a mouse write, the DPI stage and report rate that were
 * actually sent are recorded. The nested enums at the end label key dialogs, preset dialogs and
 * unsaved-change prompts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenlaNor.App.Services;
using RenlaNor.GrpcDependencies.Device;

namespace RenlaNor.App.ViewModels;

public partial class DeviceDetailsViewModel : ViewModelBase, IDeviceDetailsExit
{
    /// <summary>Writes the view's current configuration to the connected
    /// device. Keyboards get RGB, key overrides and macro bindings (plus
    /// actuation and extended keys when requested); mice get one combined
    /// configuration write limited to the requested aspects.</summary>
    private async Task PushDeviceStateAsync(bool pushActuation, bool restoreUnsetActuationToDefaults,
        DeviceApplyAspects aspects, (int? DpiStageIndex, int? ReportRateHz)? dpiRateOverride)
    {
        // With no device, no HID service, or a device that is not configurable, nothing is written
        // and the method returns quietly.
        if (Device is null || _usbHidDeviceService is null || !IsDeviceConfigurable)
        {
            return;
        }

        if (IsKeyboardDevice)
        {
            if (IsRgbSupported)
            {
                await PushRgbToDeviceAsync();
            }

            // Overrides and macro bindings are written before the actuation branch, so they reach
            // the device even when pushActuation is false.
            await ApplyKeyOverridesToDeviceAsync();
            await ResyncKeyMacroBindingsAsync();

            if (!pushActuation)
            {
                return;
            }

            // Actuation and extended keys come next, then overrides and macro bindings are written
            // a second time; that second pass runs only when the extended-key write returns true.
            await ApplyStoredActuationToDeviceAsync(restoreUnsetActuationToDefaults);
            if (!await ApplyStoredExtendedKeysToDeviceAsync())
            {
                return;
            }

            await ApplyKeyOverridesToDeviceAsync();
            await ResyncKeyMacroBindingsAsync();
            return;
        }

        (byte, byte, byte, byte, byte, byte)? ledConfig =
            IsRgbSupported && aspects.HasFlag(DeviceApplyAspects.Led) ? BuildLedConfig() : null;

        // Parts left null here are passed as null to ApplyDeviceConfigurationAsync.
        var bindings = IsButtonRemapSupported && aspects.HasFlag(DeviceApplyAspects.Buttons)
            ? CurrentBindingSet()
            : null;

        (byte, byte)? settings = null;
        if (aspects.HasFlag(DeviceApplyAspects.Settings) && (HasButtonDebounce || HasLiftOffDistance))
        {
            // Debounce defaults to 8 and is clamped to a byte. Lift-off defaults to 2 and is
            // clamped to 2..3, so 1.4 rounds to 1 and becomes 2, while 3.6 rounds to 4 and becomes
            // 3.
            var debounce = (byte)Math.Clamp(Math.Round(ButtonDebounceSetting?.Value ?? 8d), 0d, 255d);
            var liftOff = (byte)Math.Clamp(Math.Round(LiftOffSetting?.Value ?? 2d), 2d, 3d);
            settings = (debounce, liftOff);
        }

        List<(int, byte, byte, byte)>? dpiStages = null;
        int? dpiStageIndex = null;
        if (aspects.HasFlag(DeviceApplyAspects.DpiStages) && Device.SupportsDpiStageSwitch && DpiPresets.Count > 0)
        {
            dpiStages = DpiPresets.Select(p => (p.DpiValue, p.R, p.G, p.B)).ToList();

            // An explicit override wins even when its stage index is null, and then the selected
            // preset is not consulted.
            if (dpiRateOverride is { } stageOverride)
            {
                dpiStageIndex = stageOverride.DpiStageIndex;
            }
            else if (_dpiStageKnown)
            {
                dpiStageIndex = DpiPresets.FirstOrDefault(p => p.IsSelected)?.StageIndex;
            }

            // An index past the end is pulled back to the last stage; index 5 with four stages
            // becomes 3.
            if (dpiStageIndex is int index && index >= dpiStages.Count)
            {
                dpiStageIndex = dpiStages.Count - 1;
            }
        }

        int? reportRateHz;
        // The report rate resolves in this order: null if the aspect is not requested, then the
        // override, then null if the current rate is unknown, then the selected polling option.
        if (!aspects.HasFlag(DeviceApplyAspects.ReportRate))
        {
            reportRateHz = null;
        }
        else if (dpiRateOverride is { } rateOverride)
        {
            reportRateHz = rateOverride.ReportRateHz;
        }
        else if (!_reportRateKnown)
        {
            reportRateHz = null;
        }
        else
        {
            reportRateHz = PollingRateOptions.FirstOrDefault(o => o.IsSelected)?.Hz;
        }

        // A local copy of Device is used, so the write and the notes that follow refer to the same
        // device.
        var device = Device;
        await _usbHidDeviceService.ApplyDeviceConfigurationAsync(device.VendorId, device.ProductId, device.DeviceKey ?? string.Empty,
            ledConfig, bindings, settings, dpiStages, dpiStageIndex, reportRateHz);

        // Only values that were actually sent are noted as asserted.
        if (dpiStageIndex is int assertedStage)
        {
            NoteAssertedDpiStage(device, assertedStage);
        }

        if (reportRateHz is int assertedRate)
        {
            NoteAssertedReportRate(device, assertedRate);
        }
    }

    private enum KeyDialogPurpose
    {
        Remap,
        PickExtendedKeyOutput,
    }

    private enum KeyDialogTab
    {
        Keys,
        System,
        Macros,
    }

    private enum PresetDialogMode
    {
        Create,
        Edit,
        Duplicate,
    }

    private enum UnsavedChangesReason
    {
        LeavingView,
        SwitchingPreset,
    }
}

public sealed class AddDpiPointCellViewModel
{
}
