using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using RenlaNor.App.Models.Keyboards;

namespace RenlaNor.App.ViewModels;

/// <summary>
/// Keyboard key remapping: the board's keys from its key catalogue, the key dialog that picks a
/// key's new output, and the stored overrides that are written again on reconnect.
/// </summary>
public partial class DeviceDetailsViewModel
{
    private const string KeySettingPrefix = "key.";

    /// <summary>Consumer (media) usages the System tab offers.</summary>
    private static readonly (string LabelKey, byte Usage)[] SystemCommands =
    [
        ("KeyDialog_System_PlayPause", 0xCD), ("KeyDialog_System_NextTrack", 0xB5), ("KeyDialog_System_PreviousTrack", 0xB6),
        ("KeyDialog_System_Mute", 0xE2), ("KeyDialog_System_VolumeUp", 0xE9), ("KeyDialog_System_VolumeDown", 0xEA),
    ];

    /// <summary>The board's keys; a pick selects the key to remap, or, while the dialog is open, its new output.</summary>
    public ObservableCollection<KeyAssignmentOptionViewModel> PhysicalKeys { get; } = [];

    private static IReadOnlyList<PhysicalKey>? KeysFor(DeviceCardViewModel card) =>
        AressKeyCatalog.IsAress(card.VendorId, card.ProductId) || AressKeyCatalog.IsAress(card.Name) ? AressKeyCatalog.Keys
        : CyrexKeyCatalog.IsCyrex(card.VendorId, card.ProductId) || CyrexKeyCatalog.IsCyrex(card.Name ?? string.Empty) ? CyrexKeyCatalog.Keys
        : RampageKeyCatalog.IsRampage(card.VendorId, card.ProductId) || RampageKeyCatalog.IsRampage(card.Name ?? string.Empty) ? RampageKeyCatalog.Keys
        : RasterKeyCatalog.IsRaster(card.VendorId, card.ProductId) || RasterKeyCatalog.IsRaster(card.Name) ? RasterKeyCatalog.Keys
        : T800KeyCatalog.IsT800(card.VendorId, card.ProductId) || T800KeyCatalog.IsT800(card.Name) ? T800KeyCatalog.Keys
        : TRacerKeyCatalog.IsTRacer(card.VendorId, card.ProductId) || TRacerKeyCatalog.IsTRacer(card.Name) ? TRacerKeyCatalog.Keys
        : null;

    private bool IsT800Board => _device is { } d && (T800KeyCatalog.IsT800(d.VendorId, d.ProductId) || T800KeyCatalog.IsT800(d.Name));

    private void LoadKeysForDevice(DeviceCardViewModel card)
    {
        PhysicalKeys.Clear();
        SystemCommandTargets.Clear();
        _selectedPhysicalKey = null;
        if (KeysFor(card) is not { } keys) return;
        var pick = new RelayCommand<KeyAssignmentOptionViewModel>(PickKey);
        var type = IsT800Board ? T800KbTypeByte : KbTypeByte;
        foreach (var key in keys)
            PhysicalKeys.Add(new KeyAssignmentOptionViewModel
            {
                DevKeyName = key.DevKeyName, KeyLabel = key.KeyLabel, Category = key.Category, MatrixIndex = key.MatrixIndex,
                CatalogMatrixIndex = key.MatrixIndex, ScanCode = key.HidUsageCode, Bitmask = key.ModifierMask, TypeByte = type,
                SelectCommand = pick,
            });
        foreach (var (labelKey, usage) in SystemCommands)
            SystemCommandTargets.Add(new KeyAssignmentOptionViewModel
            {
                DevKeyName = labelKey, KeyLabel = LocalizationManager.GetString(labelKey), ScanCode = usage,
                TypeByte = SmartInfiniteConsumerType, SelectCommand = pick,
            });
    }

    private void PickKey(KeyAssignmentOptionViewModel? key)
    {
        if (key is null || RoutePickedKey(key)) return;
        if (IsKeyAssignmentDialogOpen && _selectedPhysicalKey is { } source)
        {
            _ = RemapKeyAsync(source, key.TypeByte, key.ScanCode, key.Bitmask);
            IsKeyAssignmentDialogOpen = false;
            return;
        }
        if (_selectedPhysicalKey is { } old) old.IsSelected = false;
        _selectedPhysicalKey = key;
        key.IsSelected = true;
        _keyDialogPurpose = KeyDialogPurpose.Remap;
        SetKeyDialogTab(KeyDialogTab.Keys);
        OnPropertyChanged(nameof(KeyDialogTitle));
        IsKeyAssignmentDialogOpen = true;
    }

    /// <summary>Gives the selected key its own output back and forgets its override.</summary>
    private void ResetSelectedKey()
    {
        if (_selectedPhysicalKey is { } key) _ = RemapKeyAsync(key, key.TypeByte, key.ScanCode, key.Bitmask);
        IsKeyAssignmentDialogOpen = false;
    }

    private async Task RemapKeyAsync(KeyAssignmentOptionViewModel key, byte type, byte code1, byte code2)
    {
        if (_device is not { } card || _ownerProvider.GetCurrent() is not { } owner) return;
        var (vid, pid, deviceKey) = SettingsIdentity(card);
        var settingKey = KeySettingPrefix + key.MatrixIndex;
        // A key given its own output keeps no override (stored as -1); the push writes the overrides.
        var own = type == key.TypeByte && code1 == key.ScanCode && code2 == key.Bitmask;
        // A macro bound to the key would be written over the new output, so the binding goes first.
        if (_macroBindingsBySlot?.ContainsKey(key.MatrixIndex) == true) await UnbindKeyMacrosAsync([key.MatrixIndex]);
        await SaveAndPushAsync(() => _localStorage.RunOnStorageAsync(() => _localStorage.SetDeviceSetting(owner.Kind, owner.Id, vid, pid,
            deviceKey, settingKey, own ? -1 : type * 65536 + code1 * 256 + code2)), DeviceApplyAspects.None);
        if (own && card.Connected) await _usbHidDeviceService.SetKeyMappingAsync(card.VendorId, card.ProductId, key.MatrixIndex, type, code1, code2);
    }

    /// <summary>Writes every stored key override of the shown keyboard.</summary>
    private async Task ApplyKeyOverridesToDeviceAsync()
    {
        if (_device is not { } card || await _localStorage.RunOnStorageAsync(() => CurrentOwnerSettings(card)) is not { } values) return;
        foreach (var (settingKey, value) in values)
        {
            if (!settingKey.StartsWith(KeySettingPrefix) || !byte.TryParse(settingKey.AsSpan(KeySettingPrefix.Length), out var matrix) || value < 0) continue;
            var packed = (int)value;
            await _usbHidDeviceService.SetKeyMappingAsync(card.VendorId, card.ProductId, matrix,
                (byte)(packed >> 16), (byte)(packed >> 8), (byte)packed);
        }
    }
}
