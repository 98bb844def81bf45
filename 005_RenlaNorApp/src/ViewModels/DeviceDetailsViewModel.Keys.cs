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

    /// <summary>The T800's artwork units to pixels: its keys come out about as large as the 34 px grid units of the others.</summary>
    private const double T800ArtworkToPixels = 1.0 / 3;

    /// <summary>The board's key rectangles by key name, and the factor that turns them into pixels.</summary>
    private static (IReadOnlyDictionary<string, RasterKeyBounds> Bounds, double Scale)? LayoutFor(IReadOnlyList<PhysicalKey> keys) =>
        keys == AressKeyCatalog.Keys ? (AressVisualLayout.Layout, 1)
        : keys == CyrexKeyCatalog.Keys ? (CyrexVisualLayout.Layout, 1)
        : keys == RampageKeyCatalog.Keys ? (RampageVisualLayout.Layout, 1)
        : keys == RasterKeyCatalog.Keys ? (RasterVisualLayout.Layout, 1)
        : keys == T800KeyCatalog.Keys ? (T800ArtworkLayout.LayoutFor(keys), T800ArtworkToPixels)
        : null;

    /// <summary>Matrix slots of the shown keyboard that have a stored remap.</summary>
    private HashSet<byte> _keyOverrideSlots = [];

    private bool IsT800Board => _device is { } d && (T800KeyCatalog.IsT800(d.VendorId, d.ProductId) || T800KeyCatalog.IsT800(d.Name));

    private void LoadKeysForDevice(DeviceCardViewModel card)
    {
        PhysicalKeys.Clear();
        SystemCommandTargets.Clear();
        _selectedPhysicalKey = null;
        _keyOverrideSlots = [];
        if (KeysFor(card) is not { } keys) return;
        _ = LoadKeyOverridesAsync(card);
        var pick = new RelayCommand<KeyAssignmentOptionViewModel>(PickKey);
        var type = IsT800Board ? T800KbTypeByte : KbTypeByte;
        var (layout, scale) = LayoutFor(keys) ?? (new Dictionary<string, RasterKeyBounds>(), 0);
        foreach (var key in keys)
        {
            var at = layout.GetValueOrDefault(key.DevKeyName);
            PhysicalKeys.Add(new KeyAssignmentOptionViewModel
            {
                DevKeyName = key.DevKeyName, KeyLabel = key.KeyLabel, Category = key.Category, MatrixIndex = key.MatrixIndex,
                CatalogMatrixIndex = key.MatrixIndex, ScanCode = key.HidUsageCode, Bitmask = key.ModifierMask, TypeByte = type,
                CanvasX = (at?.X ?? 0) * scale, CanvasY = (at?.Y ?? 0) * scale,
                PixelWidth = (at?.Width ?? 0) * scale, PixelHeight = (at?.Height ?? 0) * scale,
                SelectCommand = pick,
            });
        }
        foreach (var (labelKey, usage) in SystemCommands)
            SystemCommandTargets.Add(new KeyAssignmentOptionViewModel
            {
                DevKeyName = labelKey, KeyLabel = LocalizationManager.GetString(labelKey), ScanCode = usage,
                TypeByte = SmartInfiniteConsumerType, SelectCommand = pick,
            });
    }

    private void PickKey(KeyAssignmentOptionViewModel? key)
    {
        if (key is null || RoutePickedKey(key) || !IsButtonRemapSupported) return;
        if (IsKeyAssignmentDialogOpen && _selectedPhysicalKey is { } source)
        {
            _ = RemapKeyAsync(source, key.TypeByte, key.Bitmask, key.ScanCode);
            IsKeyAssignmentDialogOpen = false;
            return;
        }
        if (_selectedPhysicalKey is { } old) old.IsSelected = false;
        _selectedPhysicalKey = key;
        key.IsSelected = true;
        _keyDialogPurpose = KeyDialogPurpose.Remap;
        SetKeyDialogTab(KeyDialogTab.Keys);
        RaiseKeyDialogChanged();
        IsKeyAssignmentDialogOpen = true;
    }

    /// <summary>The dialog's title, the tabs its purpose offers and its Reset follow the purpose and the selected key.</summary>
    private void RaiseKeyDialogChanged()
    {
        foreach (var name in new[] { nameof(KeyDialogTitle), nameof(IsKeyDialogSystemTabVisible), nameof(IsKeyDialogMacrosTabVisible),
                     nameof(IsKeyDialogRemapPurpose), nameof(CanResetSelectedMacroTarget) })
            OnPropertyChanged(name);
    }

    /// <summary>Gives the selected key its own output back and forgets its override.</summary>
    private void ResetSelectedKey()
    {
        if (_selectedPhysicalKey is { } key) _ = RemapKeyAsync(key, key.TypeByte, key.Bitmask, key.ScanCode);
        IsKeyAssignmentDialogOpen = false;
    }

    private async Task RemapKeyAsync(KeyAssignmentOptionViewModel key, byte type, byte code1, byte code2)
    {
        if (_device is not { } card || _ownerProvider.GetCurrent() is not { } owner) return;
        var (vid, pid, deviceKey) = SettingsIdentity(card);
        var settingKey = KeySettingPrefix + key.MatrixIndex;
        // A key given its own output keeps no override (stored as -1); the push writes the overrides.
        var own = type == key.TypeByte && code1 == key.Bitmask && code2 == key.ScanCode;
        // A macro bound to the key would be written over the new output, so the binding goes first.
        if (_macroBindingsBySlot?.ContainsKey(key.MatrixIndex) == true) await UnbindKeyMacrosAsync([key.MatrixIndex]);
        if (own) _keyOverrideSlots.Remove(key.MatrixIndex);
        else _keyOverrideSlots.Add(key.MatrixIndex);
        OnPropertyChanged(nameof(CanResetSelectedMacroTarget));
        await SaveAndPushAsync(() => _localStorage.RunOnStorageAsync(() => _localStorage.SetDeviceSetting(owner.Kind, owner.Id, vid, pid,
            deviceKey, settingKey, own ? -1 : type * 65536 + code1 * 256 + code2)), DeviceApplyAspects.None);
        if (own && card.Connected) await _usbHidDeviceService.SetKeyMappingAsync(card.VendorId, card.ProductId, key.MatrixIndex, type, code1, code2);
    }

    /// <summary>Reads which keys have a stored remap or macro binding: the key dialog's Reset undoes them.</summary>
    private async Task LoadKeyOverridesAsync(DeviceCardViewModel card)
    {
        if (_ownerProvider.GetCurrent() is not { } owner) return;
        var (vid, pid, deviceKey) = SettingsIdentity(card);
        var stored = await _localStorage.RunOnStorageAsync(() =>
            (Values: CurrentOwnerSettings(card), Bindings: _localStorage.GetDeviceKeyMacroBindings(owner.Kind, owner.Id, vid, pid, deviceKey)));
        if (!ReferenceEquals(card, _device)) return;
        _keyOverrideSlots = (stored.Values ?? []).Where(v => v.Value >= 0 && v.Key.StartsWith(KeySettingPrefix))
            .Select(v => byte.TryParse(v.Key.AsSpan(KeySettingPrefix.Length), out var matrix) ? matrix : (byte?)null).OfType<byte>().ToHashSet();
        _macroBindingsBySlot ??= (stored.Bindings ?? []).ToDictionary(b => (byte)b.MatrixIndex, b => b.MacroId);
        OnPropertyChanged(nameof(CanResetSelectedMacroTarget));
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
