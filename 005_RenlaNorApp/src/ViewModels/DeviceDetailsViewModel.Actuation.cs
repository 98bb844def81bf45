using System.Globalization;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.Input;
using RenlaNor.App.Models;
using RenlaNor.App.Services;

namespace RenlaNor.App.ViewModels;

/// <summary>
/// Key actuation: the global press/release points, rapid trigger and its quick press/release
/// distances, or the same five values for one key ("Edit by key"). Each edit is stored and, 400 ms
/// after the last one, written to the keyboard; a reconnect writes the stored values again.
/// </summary>
public partial class DeviceDetailsViewModel
{
    /// <summary>The all-keys values last loaded or edited, shown again when no key is picked.</summary>
    private KeyActuationKeyValues? _actuationGlobalValues;
    private IRelayCommand? _resetActuationCommand;

    public bool IsActuationSectionVisible => _activeSection == NavSection.Actuation;
    public bool IsActuationSupported => _actuationSupported == true;
    public bool IsActuationUnsupported => _actuationSupported == false;
    public bool IsActuationWriteFailed => _actuationWriteFailed;

    public int ActuationPressCentiMm { get => _actuationPressCentiMm; set => SetActuation(ref _actuationPressCentiMm, value); }
    public int ActuationReleaseCentiMm { get => _actuationReleaseCentiMm; set => SetActuation(ref _actuationReleaseCentiMm, value); }
    public bool ActuationRapidTrigger { get => _actuationRapidTrigger; set => SetActuation(ref _actuationRapidTrigger, value); }
    public int ActuationQuickPressCentiMm { get => _actuationQuickPressCentiMm; set => SetActuation(ref _actuationQuickPressCentiMm, value); }
    public int ActuationQuickReleaseCentiMm { get => _actuationQuickReleaseCentiMm; set => SetActuation(ref _actuationQuickReleaseCentiMm, value); }

    // Slider places (0..100) and the values in millimetres, for the section's sliders and captions.
    public double ActuationPressCentiMmPercent => ActuationPercent(_actuationPressCentiMm, false);
    public double ActuationReleaseCentiMmPercent => ActuationPercent(_actuationReleaseCentiMm, false);
    public double ActuationQuickPressCentiMmPercent => ActuationPercent(_actuationQuickPressCentiMm, true);
    public double ActuationQuickReleaseCentiMmPercent => ActuationPercent(_actuationQuickReleaseCentiMm, true);
    public string ActuationPressCentiMmText => Millimetres(_actuationPressCentiMm);
    public string ActuationReleaseCentiMmText => Millimetres(_actuationReleaseCentiMm);
    public string ActuationQuickPressCentiMmText => Millimetres(_actuationQuickPressCentiMm);
    public string ActuationQuickReleaseCentiMmText => Millimetres(_actuationQuickReleaseCentiMm);

    /// <summary>"Edit by key": edits go to the key picked on the keyboard, not to all keys.</summary>
    public bool ActuationPerKeyMode
    {
        get => _actuationPerKeyMode;
        set
        {
            if (value == _actuationPerKeyMode) return;
            FlushActuationEdit();
            SetProperty(ref _actuationPerKeyMode, value);
            SelectActuationKey(null);
        }
    }

    public string? ActuationSelectedKeyLabel => _actuationSelectedKey?.KeyLabel;
    public bool HasActuationSelectedKey => _actuationSelectedKey is not null;
    /// <summary>In "Edit by key" with no key picked yet there is nothing to edit.</summary>
    public bool IsActuationEditable => IsActuationSupported && (!_actuationPerKeyMode || _actuationSelectedKey is not null);

    /// <summary>Reset to Recommended: the firmware's defaults for every key; the stored values go.</summary>
    public IRelayCommand ResetActuationCommand => _resetActuationCommand ??= new AsyncRelayCommand(ResetActuationAsync);

    /// <summary>Sets one field ("Press", "Release", "QuickPress", "QuickRelease") from its slider's place (0..1), snapped to the device's step.</summary>
    public void SetActuationFromFraction(string field, double fraction)
    {
        var quick = field.StartsWith("Quick", StringComparison.Ordinal);
        var (min, max) = ActuationRange(quick);
        var step = Math.Max(1, (_actuationInfo?.StepMicrometres ?? 10) / 10);
        var value = min + (int)Math.Round(Math.Clamp(fraction, 0, 1) * (max - min) / step) * step;
        switch (field)
        {
            case "Press": ActuationPressCentiMm = value; break;
            case "Release": ActuationReleaseCentiMm = value; break;
            case "QuickPress": ActuationQuickPressCentiMm = value; break;
            case "QuickRelease": ActuationQuickReleaseCentiMm = value; break;
        }
    }

    private (int Min, int Max) ActuationRange(bool quick) => _actuationInfo is not { Supported: true } info ? (0, 400)
        : quick ? (info.RtMinCentiMm, info.RtMaxCentiMm) : (info.PressMinCentiMm, info.PressMaxCentiMm);

    private double ActuationPercent(int value, bool quick)
    {
        var (min, max) = ActuationRange(quick);
        return max > min ? Math.Clamp((value - min) * 100.0 / (max - min), 0, 100) : 0;
    }

    private static string Millimetres(int centiMm) => (centiMm / 100.0).ToString("0.00", CultureInfo.CurrentCulture) + " mm";

    private KeyActuationKeyValues CurrentActuationValues() => new(_actuationPressCentiMm, _actuationReleaseCentiMm,
        _actuationRapidTrigger, _actuationQuickPressCentiMm, _actuationQuickReleaseCentiMm);

    private void SetActuation<T>(ref T field, T value, [CallerMemberName] string name = "")
    {
        if (!SetProperty(ref field, value, name)) return;
        OnPropertyChanged(name + "Percent");
        OnPropertyChanged(name + "Text");
        OnActuationEditChanged();
    }

    /// <summary>Shows <paramref name="values"/> without treating them as an edit.</summary>
    private void ShowActuationValues(KeyActuationKeyValues? values)
    {
        if (values is null) return;
        _suppressActuationApply = true;
        ActuationPressCentiMm = values.PressCentiMm;
        ActuationReleaseCentiMm = values.ReleaseCentiMm;
        ActuationRapidTrigger = values.RapidTrigger;
        ActuationQuickPressCentiMm = values.QuickPressCentiMm;
        ActuationQuickReleaseCentiMm = values.QuickReleaseCentiMm;
        _suppressActuationApply = false;
    }

    private void OnActuationEditChanged()
    {
        if (_suppressActuationApply) return;
        _actuationEditPending = true;
        _actuationDebounceCts?.Cancel();
        var cts = _actuationDebounceCts = new CancellationTokenSource();
        _ = ApplyActuationEditAfterDelayAsync(cts.Token);
    }

    private async Task ApplyActuationEditAfterDelayAsync(CancellationToken token)
    {
        if (await DelayUnlessCancelledAsync(ActuationApplyDebounceMs, token)) await ApplyActuationEditAsync();
    }

    /// <summary>Waits <paramref name="milliseconds"/>; false when <paramref name="token"/> cancelled the wait.</summary>
    private static async Task<bool> DelayUnlessCancelledAsync(int milliseconds, CancellationToken token)
    {
        try
        {
            await Task.Delay(milliseconds, token);
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// Stores the pending edit for its target (all keys, or the picked key) and writes it. The target
    /// and values are taken before the first await, so a target change right after still sends the
    /// edit to the key it was made for.
    /// </summary>
    private async Task ApplyActuationEditAsync()
    {
        if (!_actuationEditPending || _device is not { } card || _ownerProvider.GetCurrent() is not { } owner) return;
        _actuationEditPending = false;
        if (_actuationPerKeyMode && _actuationSelectedKey is null) return;
        var values = CurrentActuationValues();
        var slot = _actuationSelectedKey is { } key && _actuationPerKeyMode ? key.MatrixIndex : ActuationRecord.AllKeysSlot;
        if (slot == ActuationRecord.AllKeysSlot) _actuationGlobalValues = values;
        else (_perKeyActuation ??= [])[slot] = values;
        var (vid, pid, deviceKey) = SettingsIdentity(card);
        await _localStorage.RunOnStorageAsync(() => _localStorage.SaveDeviceActuation(owner.Kind, owner.Id, vid, pid, deviceKey,
            [new ActuationRecord(slot, values.PressCentiMm, values.ReleaseCentiMm, values.RapidTrigger, values.QuickPressCentiMm, values.QuickReleaseCentiMm)]));
        if (_selectedPreset is not null) _hasUnsavedPresetChanges = true;
        if (!card.Connected) return;
        // An all-keys write rewrites every key, so the stored per-key values go out again after it.
        if (slot == ActuationRecord.AllKeysSlot) await ApplyStoredActuationToDeviceAsync(restoreUnsetToDefaults: false);
        else SetActuationWriteFailed(!await _usbHidDeviceService.SetPerKeyActuationAsync(card.VendorId, card.ProductId, [slot],
            values.PressCentiMm, values.ReleaseCentiMm, values.RapidTrigger, values.QuickPressCentiMm, values.QuickReleaseCentiMm));
    }

    /// <summary>Sends a waiting edit now, to the target it was made for.</summary>
    private void FlushActuationEdit()
    {
        _actuationDebounceCts?.Cancel();
        _ = ApplyActuationEditAsync();
    }

    private void SetActuationWriteFailed(bool failed)
    {
        _actuationWriteFailed = failed;
        OnPropertyChanged(nameof(IsActuationWriteFailed));
    }

    /// <summary>Picks the key "Edit by key" edits (null: none), showing its values or the all-keys ones.</summary>
    private void SelectActuationKey(KeyAssignmentOptionViewModel? key)
    {
        FlushActuationEdit();
        if (_actuationSelectedKey is { } old) old.IsSelected = false;
        _actuationSelectedKey = key;
        if (key is not null) key.IsSelected = true;
        ShowActuationValues(key is not null && _perKeyActuation?.TryGetValue(key.MatrixIndex, out var own) == true ? own : _actuationGlobalValues);
        OnPropertyChanged(nameof(ActuationSelectedKeyLabel));
        OnPropertyChanged(nameof(HasActuationSelectedKey));
        OnPropertyChanged(nameof(IsActuationEditable));
    }

    /// <summary>
    /// Reads the keyboard's actuation, then shows the stored all-keys values over it; stored
    /// per-key values are laid over the device's own.
    /// </summary>
    private async Task LoadActuationAsync(DeviceCardViewModel card)
    {
        _actuationInfo = null;
        _actuationSupported = null;
        _perKeyActuation = null;
        _actuationGlobalValues = null;
        _actuationSelectedKey = null;
        if (!card.SupportsActuation || !card.Connected || _ownerProvider.GetCurrent() is not { } owner) return;
        var info = await _usbHidDeviceService.GetKeyActuationAsync(card.VendorId, card.ProductId);
        var (vid, pid, deviceKey) = SettingsIdentity(card);
        var stored = await _localStorage.RunOnStorageAsync(() => _localStorage.GetDeviceActuation(owner.Kind, owner.Id, vid, pid, deviceKey)) ?? [];
        if (!ReferenceEquals(card, _device)) return;
        _actuationInfo = info;
        _actuationSupported = info?.Supported;
        if (info is { Supported: true })
        {
            _perKeyActuation = new(info.PerKeyValues);
            _actuationGlobalValues = new(info.PressCentiMm, info.ReleaseCentiMm, info.RapidTrigger, info.QuickPressCentiMm, info.QuickReleaseCentiMm);
        }
        foreach (var r in stored)
        {
            var values = new KeyActuationKeyValues(r.PressCentiMm, r.ReleaseCentiMm, r.RapidTrigger, r.QuickPressCentiMm, r.QuickReleaseCentiMm);
            if (r.Slot == ActuationRecord.AllKeysSlot) _actuationGlobalValues = values;
            else (_perKeyActuation ??= [])[r.Slot] = values;
        }
        _actuationPerKeyMode = _perKeyActuation is { Count: > 0 };
        ShowActuationValues(_actuationGlobalValues);
        OnPropertyChanged(string.Empty);
    }

    /// <summary>
    /// Writes the stored all-keys values, then the stored per-key values (keys that share values go
    /// in one write). With nothing stored for all keys and <paramref name="restoreUnsetToDefaults"/>,
    /// the firmware's defaults go out instead.
    /// </summary>
    private async Task ApplyStoredActuationToDeviceAsync(bool restoreUnsetToDefaults)
    {
        if (_device is not { SupportsActuation: true } card || _ownerProvider.GetCurrent() is not { } owner) return;
        var (vid, pid, deviceKey) = SettingsIdentity(card);
        var stored = await _localStorage.RunOnStorageAsync(() => _localStorage.GetDeviceActuation(owner.Kind, owner.Id, vid, pid, deviceKey)) ?? [];
        var all = stored.FirstOrDefault(r => r.Slot == ActuationRecord.AllKeysSlot);
        if (all is null && restoreUnsetToDefaults && await _usbHidDeviceService.GetKeyActuationAsync(card.VendorId, card.ProductId) is { Supported: true } info)
            all = new(ActuationRecord.AllKeysSlot, info.DefaultPressCentiMm, info.DefaultReleaseCentiMm, info.DefaultRapidTrigger,
                info.DefaultQuickPressCentiMm, info.DefaultQuickReleaseCentiMm);
        var ok = all is null || await _usbHidDeviceService.SetKeyActuationAsync(card.VendorId, card.ProductId,
            all.PressCentiMm, all.ReleaseCentiMm, all.RapidTrigger, all.QuickPressCentiMm, all.QuickReleaseCentiMm);
        foreach (var group in stored.Where(r => r.Slot != ActuationRecord.AllKeysSlot).GroupBy(r => r with { Slot = 0 }))
            ok &= await _usbHidDeviceService.SetPerKeyActuationAsync(card.VendorId, card.ProductId, group.Select(r => r.Slot).ToList(),
                group.Key.PressCentiMm, group.Key.ReleaseCentiMm, group.Key.RapidTrigger, group.Key.QuickPressCentiMm, group.Key.QuickReleaseCentiMm);
        SetActuationWriteFailed(!ok);
    }

    private async Task ResetActuationAsync()
    {
        if (_device is not { } card || _ownerProvider.GetCurrent() is not { } owner || _actuationInfo is not { Supported: true } info) return;
        _actuationDebounceCts?.Cancel();
        _actuationEditPending = false;
        var (vid, pid, deviceKey) = SettingsIdentity(card);
        await _localStorage.RunOnStorageAsync(() => _localStorage.SaveDeviceActuation(owner.Kind, owner.Id, vid, pid, deviceKey, [], replaceAll: true));
        _perKeyActuation = [];
        _actuationGlobalValues = new(info.DefaultPressCentiMm, info.DefaultReleaseCentiMm, info.DefaultRapidTrigger,
            info.DefaultQuickPressCentiMm, info.DefaultQuickReleaseCentiMm);
        SelectActuationKey(null);
        if (card.Connected) await ApplyStoredActuationToDeviceAsync(restoreUnsetToDefaults: true);
    }
}
