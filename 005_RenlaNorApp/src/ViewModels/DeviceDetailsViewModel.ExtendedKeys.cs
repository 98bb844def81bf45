using CommunityToolkit.Mvvm.Input;
using RenlaNor.App.Models;

namespace RenlaNor.App.ViewModels;

/// <summary>
/// Extended keys: the editor that adds one entry (Rapid Snap, SOCD, Mod-Tap, Toggle), deleting an
/// entry and resetting them all. Every change writes the whole set; the set the keyboard accepted
/// is stored and written again on reconnect.
/// </summary>
public partial class DeviceDetailsViewModel
{
    private IRelayCommand<object>? _openExtendedKeyEditorCommand;
    private IRelayCommand<string>? _targetExtendedKeyEditorKeyCommand;
    private IRelayCommand<string>? _pickExtendedKeyOutputCommand;
    private IAsyncRelayCommand? _confirmExtendedKeyEditorCommand;
    private IRelayCommand? _cancelExtendedKeyEditorCommand;
    private IRelayCommand? _requestResetExtendedKeysCommand;
    private IAsyncRelayCommand? _confirmResetExtendedKeysCommand;
    private IRelayCommand? _cancelResetExtendedKeysCommand;

    /// <summary>Opens the editor for a mode (its type byte: 129 Mod-Tap, 130 Toggle, 131 SOCD, 132 Rapid Snap).</summary>
    public IRelayCommand<object> OpenExtendedKeyEditorCommand => _openExtendedKeyEditorCommand ??= new RelayCommand<object>(OpenExtendedKeyEditor);
    /// <summary>"1" or "2": the picker the next key clicked on the keyboard goes to.</summary>
    public IRelayCommand<string> TargetExtendedKeyEditorKeyCommand => _targetExtendedKeyEditorKeyCommand ??= new RelayCommand<string>(n =>
    {
        _extendedKeyEditorTargetIsKey2 = n == "2" && IsExtendedKeyEditorPair;
        OnPropertyChanged(nameof(ExtendedKeyEditorTargetIsKey2));
    });
    /// <summary>"Hold" or "Tap": opens the key dialog to pick that output (Toggle's output is its hold key).</summary>
    public IRelayCommand<string> PickExtendedKeyOutputCommand => _pickExtendedKeyOutputCommand ??= new RelayCommand<string>(OpenExtendedKeyOutputDialog);
    public IAsyncRelayCommand ConfirmExtendedKeyEditorCommand => _confirmExtendedKeyEditorCommand ??= new AsyncRelayCommand(ConfirmExtendedKeyEditorAsync);
    public IRelayCommand CancelExtendedKeyEditorCommand => _cancelExtendedKeyEditorCommand ??= new RelayCommand(() => OpenExtendedKeyEditor(null));
    public IRelayCommand RequestResetExtendedKeysCommand => _requestResetExtendedKeysCommand ??= new RelayCommand(() => IsResetExtendedKeysOpen = true);
    public IAsyncRelayCommand ConfirmResetExtendedKeysCommand => _confirmResetExtendedKeysCommand ??= new AsyncRelayCommand(async () =>
    {
        IsResetExtendedKeysOpen = false;
        if (_device is { } card) await WriteExtendedKeysAsync(card, []);
    });
    public IRelayCommand CancelResetExtendedKeysCommand => _cancelResetExtendedKeysCommand ??= new RelayCommand(() => IsResetExtendedKeysOpen = false);

    public bool IsResetExtendedKeysOpen
    {
        get => _isResetExtendedKeysOpen;
        set => SetProperty(ref _isResetExtendedKeysOpen, value);
    }

    public bool IsExtendedKeysUnsupported => _extendedKeysSupported == false;
    public bool IsExtendedKeysWriteFailed => _extendedKeysWriteFailed;
    public string ExtendedKeyBlockedMessage => _extendedKeyBlockedMessage;
    public bool HasExtendedKeyBlockedMessage => _extendedKeyBlockedMessage.Length > 0;

    public bool IsExtendedKeyEditorOpen => _extendedKeyEditorMode is not null;
    public string ExtendedKeyEditorTitle => _extendedKeyEditorMode is { } mode ? LocalizationManager.GetString("ExtendedKeys_Mode_" + mode) : string.Empty;
    public bool IsExtendedKeyEditorPair => _extendedKeyEditorMode is { } mode && ExtendedKeyMode.IsPair(mode);
    public bool IsExtendedKeyEditorSocd => _extendedKeyEditorMode == ExtendedKeyMode.Socd;
    public bool IsExtendedKeyEditorTimed => _extendedKeyEditorMode is { } mode && ExtendedKeyMode.IsSingleKey(mode);
    public bool IsExtendedKeyEditorModTap => _extendedKeyEditorMode == ExtendedKeyMode.ModTap;
    public bool ExtendedKeyEditorTargetIsKey2 => _extendedKeyEditorTargetIsKey2;
    public string ExtendedKeyEditorKey1Label => _extendedKeyEditorKey1?.KeyLabel ?? LocalizationManager.GetString("ExtendedKeys_PickKey");
    public string ExtendedKeyEditorKey2Label => _extendedKeyEditorKey2?.KeyLabel ?? LocalizationManager.GetString("ExtendedKeys_PickKey");
    public string ExtendedKeyEditorHoldLabel => ExtendedKeyOutputLabel(_extendedKeyEditorHold) ?? LocalizationManager.GetString("ExtendedKeys_PickKey");
    public string ExtendedKeyEditorTapLabel => ExtendedKeyOutputLabel(_extendedKeyEditorTap) ?? LocalizationManager.GetString("ExtendedKeys_PickKey");

    /// <summary>The label of the board's key whose code (modifier mask, usage) a Mod-Tap/Toggle output sends; null for none.</summary>
    private string? ExtendedKeyOutputLabel(ExtendedKeyCodeRecord? code) => code is null || code.IsNone ? null
        : PhysicalKeys.FirstOrDefault(k => k.Bitmask == code.Code1 && k.ScanCode == code.Code2)?.KeyLabel ?? $"0x{code.Code2:X2}";

    /// <summary>Opens the editor empty for <paramref name="mode"/>, or closes it (null).</summary>
    private void OpenExtendedKeyEditor(object? mode)
    {
        _extendedKeyEditorMode = mode is null ? null : Convert.ToInt32(mode, System.Globalization.CultureInfo.InvariantCulture);
        _extendedKeyEditorKey1 = _extendedKeyEditorKey2 = null;
        _extendedKeyEditorHold = _extendedKeyEditorTap = null;
        _extendedKeyEditorTargetIsKey2 = false;
        SetExtendedKeyEditorTimeFromFraction((double)ExtendedKeyTime.DefaultMs / ExtendedKeyEditorMaxTimeMs);
        RaiseExtendedKeyEditorChanged();
    }

    private void RaiseExtendedKeyEditorChanged()
    {
        foreach (var name in new[] { nameof(IsExtendedKeyEditorOpen), nameof(ExtendedKeyEditorTitle), nameof(IsExtendedKeyEditorPair),
                     nameof(IsExtendedKeyEditorSocd), nameof(IsExtendedKeyEditorTimed), nameof(IsExtendedKeyEditorModTap),
                     nameof(ExtendedKeyEditorTargetIsKey2), nameof(ExtendedKeyEditorKey1Label), nameof(ExtendedKeyEditorKey2Label),
                     nameof(ExtendedKeyEditorHoldLabel), nameof(ExtendedKeyEditorTapLabel) })
            OnPropertyChanged(name);
        // The two absolute-priority options name the key that wins.
        foreach (var option in SocdPriorityOptions)
            option.KeyLabel = option.Priority == SocdPriority.Key1 ? _extendedKeyEditorKey1?.KeyLabel
                : option.Priority == SocdPriority.Key2 ? _extendedKeyEditorKey2?.KeyLabel : null;
    }

    /// <summary>
    /// Where a key picked on the keyboard or in the key dialog goes when it is not a remap: an
    /// extended-key output, the key "Edit by key" actuation edits, or the extended-key editor's
    /// pickers. False leaves the pick to the remap flow.
    /// </summary>
    private bool RoutePickedKey(KeyAssignmentOptionViewModel key)
    {
        if (IsKeyAssignmentDialogOpen)
        {
            if (_keyDialogPurpose != KeyDialogPurpose.PickExtendedKeyOutput) return false;
            _keyDialogPickCallback?.Invoke((key.MatrixIndex, key.TypeByte, key.ScanCode, key.KeyLabel));
            IsKeyAssignmentDialogOpen = false;
            return true;
        }
        if (IsActuationSectionVisible && _actuationPerKeyMode)
        {
            SelectActuationKey(key);
            return true;
        }
        if (!IsExtendedKeysSectionVisible || _extendedKeyEditorMode is null) return false;
        if (_extendedKeyEditorTargetIsKey2) _extendedKeyEditorKey2 = key;
        else _extendedKeyEditorKey1 = key;
        // After the first key of a pair, the next pick goes to the second.
        _extendedKeyEditorTargetIsKey2 = IsExtendedKeyEditorPair && !_extendedKeyEditorTargetIsKey2 && _extendedKeyEditorKey2 is null;
        RaiseExtendedKeyEditorChanged();
        return true;
    }

    private void OpenExtendedKeyOutputDialog(string? which)
    {
        if (_extendedKeyEditorMode is null) return;
        _keyDialogPickCallback = picked =>
        {
            // A keyboard key's record carries its modifier mask, then its usage.
            var mask = PhysicalKeys.FirstOrDefault(k => k.MatrixIndex == picked.Slot && k.ScanCode == picked.Code)?.Bitmask ?? 0;
            var code = new ExtendedKeyCodeRecord(picked.Family, mask, picked.Code);
            if (which == "Tap") _extendedKeyEditorTap = code;
            else _extendedKeyEditorHold = code;
            RaiseExtendedKeyEditorChanged();
        };
        _keyDialogPurpose = KeyDialogPurpose.PickExtendedKeyOutput;
        SetKeyDialogTab(KeyDialogTab.Keys);
        RaiseKeyDialogChanged();
        IsKeyAssignmentDialogOpen = true;
    }

    /// <summary>
    /// Adds the editor's entry to the keyboard's set. An incomplete entry, or one whose keys are
    /// blocked or already in another entry, is refused with a message.
    /// </summary>
    private async Task ConfirmExtendedKeyEditorAsync()
    {
        if (_extendedKeyEditorMode is not { } mode || _device is not { } card || _extendedKeysWriteInFlight) return;
        var slot1 = _extendedKeyEditorKey1?.MatrixIndex ?? ExtendedKeyRecord.NoSlot;
        var slot2 = _extendedKeyEditorKey2?.MatrixIndex ?? ExtendedKeyRecord.NoSlot;
        ExtendedKeyRecord? record = slot1 == ExtendedKeyRecord.NoSlot ? null : mode switch
        {
            ExtendedKeyMode.Socd when slot2 != ExtendedKeyRecord.NoSlot => ExtendedKeyRecord.Socd(slot1, slot2, _socdPriority),
            ExtendedKeyMode.RapidSnap when slot2 != ExtendedKeyRecord.NoSlot => ExtendedKeyRecord.RapidSnap(slot1, slot2),
            ExtendedKeyMode.ModTap when _extendedKeyEditorHold is { } hold && _extendedKeyEditorTap is { } tap =>
                ExtendedKeyRecord.ModTap(slot1, ExtendedKeyEditorTimeMs, hold, tap),
            ExtendedKeyMode.Toggle when _extendedKeyEditorHold is { } output => ExtendedKeyRecord.Toggle(slot1, ExtendedKeyEditorTimeMs, output),
            _ => null,
        };
        if (record is null)
        {
            ShowExtendedKeyBlocked("ExtendedKeys_Blocked_Incomplete");
            return;
        }
        var current = ExtendedKeys.Select(r => r.Record).ToList();
        int[] slots = record.Slot2 == ExtendedKeyRecord.NoSlot ? [record.Slot1] : [record.Slot1, record.Slot2];
        if (slots.Distinct().Count() < slots.Length || slots.Any(s => current.Any(r => r.ContainsSlot(s)) || _extendedKeysInfo?.BlockedSlots.Contains(s) == true))
        {
            ShowExtendedKeyBlocked("ExtendedKeys_Blocked_InUse");
            return;
        }
        if (await WriteExtendedKeysAsync(card, [.. current, record])) OpenExtendedKeyEditor(null);
    }

    private void DeleteExtendedKey(ExtendedKeyRowViewModel? row)
    {
        if (row is null || _device is not { } card || _extendedKeysWriteInFlight) return;
        _ = WriteExtendedKeysAsync(card, ExtendedKeys.Where(r => r != row).Select(r => r.Record).ToList());
    }

    /// <summary>Writes the whole set; only a set the keyboard accepted is stored, then the rows are read back.</summary>
    private async Task<bool> WriteExtendedKeysAsync(DeviceCardViewModel card, List<ExtendedKeyRecord> records)
    {
        if (_ownerProvider.GetCurrent() is not { } owner) return false;
        _extendedKeysWriteInFlight = true;
        try
        {
            var set = ExtendedKeyRecord.NormalizeSet(records);
            var ok = card.Connected && await _usbHidDeviceService.SetExtendedKeysAsync(card.VendorId, card.ProductId, set);
            SetExtendedKeysWriteFailed(!ok);
            if (!ok) return false;
            var (vid, pid, deviceKey) = SettingsIdentity(card);
            await _localStorage.RunOnStorageAsync(() => _localStorage.SaveDeviceExtendedKeys(owner.Kind, owner.Id, vid, pid, deviceKey, set));
            if (_selectedPreset is not null) _hasUnsavedPresetChanges = true;
            await LoadExtendedKeysAsync(card);
            return true;
        }
        finally
        {
            _extendedKeysWriteInFlight = false;
        }
    }

    /// <summary>Writes the stored set again; with none stored the keyboard keeps its own. False when the keyboard refused it.</summary>
    private async Task<bool> ApplyStoredExtendedKeysToDeviceAsync()
    {
        if (_device is not { SupportsExtendedKeys: true } card || _ownerProvider.GetCurrent() is not { } owner) return true;
        var (vid, pid, deviceKey) = SettingsIdentity(card);
        var stored = await _localStorage.RunOnStorageAsync(() => _localStorage.GetDeviceExtendedKeys(owner.Kind, owner.Id, vid, pid, deviceKey));
        if (stored is not { Count: > 0 }) return true;
        var ok = await _usbHidDeviceService.SetExtendedKeysAsync(card.VendorId, card.ProductId, ExtendedKeyRecord.NormalizeSet(stored));
        SetExtendedKeysWriteFailed(!ok);
        return ok;
    }

    private void SetExtendedKeysWriteFailed(bool failed)
    {
        _extendedKeysWriteFailed = failed;
        OnPropertyChanged(nameof(IsExtendedKeysWriteFailed));
    }

    /// <summary>Shows the message for <paramref name="key"/> for five seconds; a newer one replaces it and its countdown.</summary>
    private void ShowExtendedKeyBlocked(string key)
    {
        _extendedKeyBlockedCts?.Cancel();
        var cts = _extendedKeyBlockedCts = new CancellationTokenSource();
        SetExtendedKeyBlockedMessage(LocalizationManager.GetString(key));
        _ = HideExtendedKeyBlockedAsync(cts.Token);
    }

    private async Task HideExtendedKeyBlockedAsync(CancellationToken token)
    {
        if (await DelayUnlessCancelledAsync(ExtendedKeyBlockedAutoHideMs, token)) SetExtendedKeyBlockedMessage(string.Empty);
    }

    private void SetExtendedKeyBlockedMessage(string text)
    {
        _extendedKeyBlockedMessage = text;
        OnPropertyChanged(nameof(ExtendedKeyBlockedMessage));
        OnPropertyChanged(nameof(HasExtendedKeyBlockedMessage));
    }
}
