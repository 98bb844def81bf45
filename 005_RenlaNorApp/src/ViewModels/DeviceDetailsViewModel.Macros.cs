/*
 * Records, edits and deletes keyboard macros and binds them to keyboard keys.
 * InitializeMacroCommands must run first, since every command property is null until it does.
 * Recording runs only while the editor is open. Each accepted key event becomes a step in
 * MacroRecorder, timed by _recordClock; SaveMacroAsync stores those steps and relists the macros.
 * Key bindings live in _macroBindingsBySlot, which the key-remap code shares. Binding or unbinding
 * updates that map and storage first and then pushes; ResyncKeyMacroBindingsAsync uploads the
 * bound macros as a library and points each bound key at its library index.
 */
using System.Diagnostics;
using Avalonia.Input;
using CommunityToolkit.Mvvm.Input;
using RenlaNor.App.Models;
using RenlaNor.App.Services;
using RenlaNor.GrpcDependencies.Device;

namespace RenlaNor.App.ViewModels;

/// <summary>
/// The Macros section's editor (create, record, edit, delete with its confirmation) and the
/// keyboard's per-key macro bindings, stored per device and written with the macro library.
/// </summary>
public partial class DeviceDetailsViewModel
{
    /// <summary>
    /// Fallback for MaxMacroRepetitions when the device reports no positive maximum.
    /// </summary>
    private const int DefaultMaxRepetitions = 65535;
    /// <summary>
    /// Times the gap between accepted events; it restarts when recording starts and after each
    /// event, and stops when recording ends.
    /// </summary>
    private readonly Stopwatch _recordClock = new();
    /// <summary>
    /// Codes held down during recording, used to drop auto-repeat presses and unmatched releases;
    /// cleared whenever IsRecording changes.
    /// </summary>
    private readonly HashSet<byte> _recordKeysDown = [];
    private string _newMacroName = string.Empty;
    private int _newMacroRepeatCount = 1;

    private void InitializeMacroCommands()
    {
        StartCreateMacroCommand = new RelayCommand(() => OpenMacroEditor(null));
        EditMacroCommand = new RelayCommand<MacroViewModel>(OpenMacroEditor);
        // Goes through IsRecording's setter, which silently refuses to start while the editor is
        // closed or the limit is reached.
        ToggleMacroRecordingCommand = new RelayCommand(() => IsRecording = !IsRecording);
        SaveMacroCommand = new AsyncRelayCommand(SaveMacroAsync);
        CancelCreateMacroCommand = new RelayCommand(CloseMacroEditor);
        // Only stages the macro: IsDeleteMacroOpen follows PendingDeleteMacro, and
        // ConfirmDeleteMacroCommand does the deletion.
        RequestDeleteMacroCommand = new RelayCommand<MacroViewModel>(m => PendingDeleteMacro = m);
        ConfirmDeleteMacroCommand = new AsyncRelayCommand(ConfirmDeleteMacroAsync);
        CancelDeleteMacroCommand = new RelayCommand(() => PendingDeleteMacro = null);
    }

    public IRelayCommand StartCreateMacroCommand { get; private set; } = null!;
    public IRelayCommand<MacroViewModel> EditMacroCommand { get; private set; } = null!;
    public IRelayCommand ToggleMacroRecordingCommand { get; private set; } = null!;
    public IAsyncRelayCommand SaveMacroCommand { get; private set; } = null!;
    public IRelayCommand CancelCreateMacroCommand { get; private set; } = null!;
    public IRelayCommand<MacroViewModel> RequestDeleteMacroCommand { get; private set; } = null!;
    public IAsyncRelayCommand ConfirmDeleteMacroCommand { get; private set; } = null!;
    public IRelayCommand CancelDeleteMacroCommand { get; private set; } = null!;

    /// <summary>True while the section shows the new-macro (or edit-macro) dialog instead of the list.</summary>
    public bool IsCreateMacroOpen
    {
        get => _isCreateMacroOpen;
        private set => SetProperty(ref _isCreateMacroOpen, value);
    }

    /// <summary>
    /// A new macro has id 0, which SaveMacroAsync passes on as the record's Id.
    /// </summary>
    public bool IsEditingMacro => _editingMacroId > 0;
    public string MacroEditorTitle => LocalizationManager.GetString(IsEditingMacro ? "Macros_Editor_Title_Edit" : "Macros_Editor_Title_New");

    public string NewMacroName
    {
        get => _newMacroName;
        // CanSaveMacro depends on the name, so it is raised only when the name really changes.
        set { if (SetProperty(ref _newMacroName, value)) OnPropertyChanged(nameof(CanSaveMacro)); }
    }

    /// <summary>Plays while the key is held (UntilReleased) instead of a repeat count.</summary>
    public bool NewMacroRepeatUntilReleased
    {
        get => _newMacroRepeatUntilReleased;
        set => SetProperty(ref _newMacroRepeatUntilReleased, value);
    }

    /// <summary>The repeat count, held to 1 through the device's catalogue maximum.</summary>
    public int NewMacroRepeatCount
    {
        get => _newMacroRepeatCount;
        // For example, 0 becomes 1, and 70000 becomes 65535 when the device reports no maximum;
        // the clamp uses the maximum at the time of the set.
        set => SetProperty(ref _newMacroRepeatCount, Math.Clamp(value, 1, MaxMacroRepetitions));
    }

    /// <summary>
    /// A null or non-positive device value falls back to the default.
    /// </summary>
    private int MaxMacroRepetitions => _device?.MacroMaxRepetitions is > 0 and var max ? max : DefaultMaxRepetitions;
    private int MaxMacroDelayMs => _device?.MacroMaxDelayMs is > 0 and var max ? max : DefaultMaxDelayMs;
    /// <summary>
    /// A case-insensitive "Taipan" in the device name picks the Taipan event limit; every other
    /// device gets the Blaze limit.
    /// </summary>
    private int MaxMacroEvents => _device?.Name?.Contains("Taipan", StringComparison.OrdinalIgnoreCase) == true
        ? TaipanMaxMacroEvents : BlazeMaxMacroEvents;

    public bool IsRecording
    {
        get => _isRecording;
        set
        {
            if (value && (!_isCreateMacroOpen || _isRecordLimitReached)) return;
            // SetProperty returns false for an unchanged value, so setting the same state again
            // neither clears the held keys nor resets the clock.
            if (!SetProperty(ref _isRecording, value)) return;
            _recordKeysDown.Clear();
            if (value) { _recordClickCount++; _recordClock.Restart(); }
            else _recordClock.Stop();
        }
    }

    /// <summary>True once the recording holds as many events as the device's macros can.</summary>
    public bool IsRecordLimitReached
    {
        get => _isRecordLimitReached;
        private set => SetProperty(ref _isRecordLimitReached, value);
    }

    /// <summary>
    /// Trimming means a name of only spaces cannot be saved.
    /// </summary>
    public bool CanSaveMacro => NewMacroName.Trim().Length > 0 && MacroRecorder.Steps.Count > 0;

    /// <summary>
    /// Takes a key press or release while recording (the dialog forwards its KeyDown/KeyUp); the
    /// delay is the gap since the previous event, capped at the device's maximum. The key repeat a
    /// held key sends is not a new press.
    /// </summary>
    public bool RecordMacroKey(Key key, bool isPress)
    {
        if (!_isRecording || !HidKeyCodeMap.TryMap(key, out var code, out var label)) return false;
        // Holding A sends repeated KeyDowns: only the first one adds A to the set, so the others
        // return false. A release of a key pressed before recording started is not in the set, so
        // it is dropped too.
        if (isPress ? !_recordKeysDown.Add(code) : !_recordKeysDown.Remove(code)) return false;
        // The first step always gets 0. For example, if 1200 ms have passed and the device maximum
        // is 1000, the step gets 1000.
        var delay = MacroRecorder.Steps.Count == 0 ? 0 : (int)Math.Min(_recordClock.ElapsedMilliseconds, MaxMacroDelayMs);
        _recordClock.Restart();
        AddRecordedStep(code, label, isPress, delay);
        // The event that reaches the limit is kept, then recording stops. Recording can start
        // again only after a step is removed or the editor reopens.
        if (MacroRecorder.Steps.Count >= MaxMacroEvents)
        {
            IsRecordLimitReached = true;
            IsRecording = false;
        }
        // True tells the dialog that the key was consumed.
        return true;
    }

    private void AddRecordedStep(byte code, string label, bool isPress, int delayMs)
    {
        // Iteration is the 1-based position at the time of adding and is not renumbered after a
        // removal; all steps share one remove command.
        MacroRecorder.Steps.Add(new RecordedStepViewModel
        {
            IsKeyboard = true, KeyCode = code, Label = label, DelayMs = delayMs, IsPress = isPress,
            Iteration = MacroRecorder.Steps.Count + 1, RemoveCommand = _removeRecordedStep ??= new RelayCommand<RecordedStepViewModel>(RemoveRecordedStep),
        });
        OnPropertyChanged(nameof(CanSaveMacro));
    }

    private IRelayCommand<RecordedStepViewModel>? _removeRecordedStep;

    private void RemoveRecordedStep(RecordedStepViewModel? step)
    {
        if (step is null || !MacroRecorder.Steps.Remove(step)) return;
        // Any removal drops the count below the limit, so recording may resume.
        IsRecordLimitReached = false;
        OnPropertyChanged(nameof(CanSaveMacro));
    }

    /// <summary>Opens the editor empty for a new macro, or filled from <paramref name="macro"/> to edit it.</summary>
    private void OpenMacroEditor(MacroViewModel? macro)
    {
        // Stops recording first, so the held-key set and clock do not carry over into the loaded
        // content.
        IsRecording = false;
        // Editing from the key dialog's macro list moves to the Macros section, where the editor shows.
        IsKeyAssignmentDialogOpen = false;
        ActiveSection = NavSection.Macros;
        InspectMacro(null);
        _editingMacroId = macro?.Id ?? 0;
        NewMacroName = macro?.Name ?? string.Empty;
        NewMacroRepeatUntilReleased = macro?.RepeatUntilReleased ?? false;
        NewMacroRepeatCount = macro?.RepeatCount ?? 1;
        MacroRecorder.Steps.Clear();
        // Stored events keep their delays; labels are derived again from the key codes.
        foreach (var e in macro?.Events ?? [])
            AddRecordedStep(e.KeyCode, HidKeyCodeMap.LabelFor(e.KeyCode), e.IsPress, e.DelayMs);
        // A macro already at the limit opens with recording blocked.
        IsRecordLimitReached = MacroRecorder.Steps.Count >= MaxMacroEvents;
        OnPropertyChanged(nameof(IsEditingMacro));
        OnPropertyChanged(nameof(MacroEditorTitle));
        OnPropertyChanged(nameof(CanSaveMacro));
        // Shown last, once the name, mode and steps are filled in.
        IsCreateMacroOpen = true;
    }

    private void CloseMacroEditor()
    {
        IsRecording = false;
        IsCreateMacroOpen = false;
        IsRecordLimitReached = false;
        _editingMacroId = 0;
        MacroRecorder.Steps.Clear();
    }

    /// <summary>Stores the edited or new macro, relists the macros and rewrites what plays an edited one.</summary>
    private async Task SaveMacroAsync()
    {
        if (!CanSaveMacro || _device is not { } card || _ownerProvider.GetCurrent() is not { } owner) return;
        IsRecording = false;
        var (vid, pid, _) = SettingsIdentity(card);
        // Copied because CloseMacroEditor resets _editingMacroId to 0 before the binding check
        // below.
        var editingId = _editingMacroId;
        var record = new MacroRecord
        {
            Id = editingId, Name = NewMacroName.Trim(), RepeatCount = NewMacroRepeatCount,
            Mode = NewMacroRepeatUntilReleased ? MacroRepeatMode.UntilReleased : MacroRepeatMode.Continuous,
            Events = [.. MacroRecorder.Steps.Select(s => new MacroEventRecord { KeyCode = s.KeyCode, IsPress = s.IsPress, DelayMs = s.DelayMs })],
        };
        await _localStorage.RunOnStorageAsync(() => _localStorage.SaveMacro(owner.Kind, owner.Id, vid, pid, record));
        CloseMacroEditor();
        await LoadMacrosAsync(card);
        // Only an edited macro that a button or key uses triggers a push, so the device picks up
        // its new events.
        var bound = _buttonMacros.ContainsValue(editingId) || _macroBindingsBySlot?.ContainsValue(editingId) == true;
        if (editingId > 0 && bound) await SaveAndPushAsync(() => Task.CompletedTask, DeviceApplyAspects.Buttons);
    }

    public MacroViewModel? PendingDeleteMacro
    {
        get => _pendingDeleteMacro;
        private set
        {
            if (!SetProperty(ref _pendingDeleteMacro, value)) return;
            OnPropertyChanged(nameof(IsDeleteMacroOpen));
            OnPropertyChanged(nameof(DeleteMacroBody));
        }
    }

    public bool IsDeleteMacroOpen => _pendingDeleteMacro is not null;
    public string DeleteMacroBody => string.Format(LocalizationManager.GetString("Macros_Delete_Body_Format"), _pendingDeleteMacro?.Name ?? string.Empty);

    /// <summary>Deletes the macro waiting for confirmation.</summary>
    private async Task ConfirmDeleteMacroAsync()
    {
        if (_pendingDeleteMacro is not { } macro) return;
        // Cleared before awaiting, so the confirmation closes at once and cannot be confirmed
        // twice.
        PendingDeleteMacro = null;
        await DeleteMacroAsync(macro);
    }

    /// <summary>Deletes a saved macro; buttons and keys bound to it get their own output back.</summary>
    private async Task DeleteMacroAsync(MacroViewModel? macro)
    {
        if (macro is null) return;
        await RemoveMacroAsync(macro);
        // ToList snapshots the keys before UnbindKeyMacrosAsync removes entries from the same
        // dictionary.
        var keys = _macroBindingsBySlot?.Where(b => b.Value == macro.Id).Select(b => b.Key).ToList() ?? [];
        if (keys.Count > 0) await UnbindKeyMacrosAsync(keys);
    }

    // ── Keyboard key macro bindings ─────────────────────────────────────

    /// <summary>Binds the key picked for remapping to <paramref name="macro"/>, stores it and writes it.</summary>
    private async Task BindSelectedKeyToMacroAsync(MacroViewModel macro)
    {
        if (_device is not { } card || _ownerProvider.GetCurrent() is not { } owner || _selectedPhysicalKey is not { } key) return;
        var (vid, pid, deviceKey) = SettingsIdentity(card);
        (_macroBindingsBySlot ??= [])[key.MatrixIndex] = macro.Id;
        // Highlights only the bound macro in the list.
        foreach (var m in Macros) m.IsSelected = ReferenceEquals(m, macro);
        OnPropertyChanged(nameof(CanResetSelectedMacroTarget));
        IsKeyAssignmentDialogOpen = false;
        await SaveAndPushAsync(() => _localStorage.RunOnStorageAsync(() =>
            _localStorage.SetDeviceKeyMacroBinding(owner.Kind, owner.Id, vid, pid, deviceKey, key.MatrixIndex, macro.Id)), DeviceApplyAspects.None);
    }

    /// <summary>Forgets the macro bindings of <paramref name="keys"/>, gives them their own output back and rewrites the rest.</summary>
    private async Task UnbindKeyMacrosAsync(IReadOnlyList<byte> keys)
    {
        if (_device is not { } card || _ownerProvider.GetCurrent() is not { } owner) return;
        var (vid, pid, deviceKey) = SettingsIdentity(card);
        // The in-memory map is updated here; storage is cleared below by writing null for each
        // key.
        foreach (var matrix in keys) _macroBindingsBySlot?.Remove(matrix);
        foreach (var m in Macros) m.IsSelected = false;
        OnPropertyChanged(nameof(CanResetSelectedMacroTarget));
        await _localStorage.RunOnStorageAsync(() =>
        {
            foreach (var matrix in keys) _localStorage.SetDeviceKeyMacroBinding(owner.Kind, owner.Id, vid, pid, deviceKey, matrix, null);
        });
        // Only keys in PhysicalKeys get their catalogue output back, and only while the device is
        // connected.
        if (card.Connected)
            foreach (var key in PhysicalKeys.Where(k => keys.Contains(k.MatrixIndex)))
                await _usbHidDeviceService.SetKeyMappingAsync(card.VendorId, card.ProductId, key.MatrixIndex, key.TypeByte, key.Bitmask, key.ScanCode);
        // The final push writes again the bindings and overrides that remain.
        await SaveAndPushAsync(() => Task.CompletedTask, DeviceApplyAspects.None);
    }

    /// <summary>
    /// Writes the keyboard's stored key macro bindings: the bound macros as the device's macro
    /// library (each once, up to its 16 slots), then each bound key to its library slot.
    /// </summary>
    private async Task ResyncKeyMacroBindingsAsync()
    {
        // Devices without macro support are skipped.
        if (_device is not { SupportsMacros: true } card || _ownerProvider.GetCurrent() is not { } owner) return;
        var (vid, pid, deviceKey) = SettingsIdentity(card);
        var bindings = await _localStorage.RunOnStorageAsync(() => _localStorage.GetDeviceKeyMacroBindings(owner.Kind, owner.Id, vid, pid, deviceKey)) ?? [];
        // The device may have changed during the await; a stale result is dropped.
        if (!ReferenceEquals(card, _device)) return;
        _macroBindingsBySlot = bindings.ToDictionary(b => (byte)b.MatrixIndex, b => b.MacroId);
        OnPropertyChanged(nameof(CanResetSelectedMacroTarget));
        // Bindings to macros 7, 3 and 7 give the library [3, 7], so 3 uses index 0 and 7 uses
        // index 1. Ids missing from Macros, and any beyond MacroLibrarySlots, are dropped, and
        // their keys get no mapping.
        var library = bindings.Select(b => b.MacroId).Distinct().Order()
            .Select(id => Macros.FirstOrDefault(m => m.Id == id)).OfType<MacroViewModel>().Take(MacroLibrarySlots).ToList();
        // With nothing bound and nothing applied before, no upload is made. If slots were applied
        // earlier, an empty library is still uploaded.
        if (library.Count == 0 && _appliedMacroSlots is not { Count: > 0 }) return;
        // Negative delays become 0 before the cast to uint.
        var entries = library.Select((m, index) => (index, m.Mode,
            (IReadOnlyList<MacroEvent>)m.Events.Select(e => new MacroEvent { KeyCode = e.KeyCode, IsPress = e.IsPress, DelayMs = (uint)Math.Max(0, e.DelayMs) }).ToList(),
            m.RepeatCount)).ToList();
        // If the upload fails, no key is mapped and _appliedMacroSlots keeps its previous set.
        _macroUploadFailed = !await _usbHidDeviceService.SetMacrosAsync(card.VendorId, card.ProductId, card.DeviceKey ?? string.Empty, entries);
        if (_macroUploadFailed) return;
        var applied = new HashSet<byte>();
        var t800 = IsT800Board;
        foreach (var (matrix, macroId) in _macroBindingsBySlot)
        {
            var index = library.FindIndex(m => m.Id == macroId);
            if (index < 0) continue;
            var whileHeld = library[index].RepeatUntilReleased;
            // The T800 puts the play mode in the third byte; the other boards encode it in the
            // type byte and send 0.
            var (type, code2) = t800
                ? (T800MacroBindingType, whileHeld ? T800MacroPlayTypeWhileHeld : T800MacroPlayTypeRepeat)
                : (whileHeld ? SmartInfiniteMacroBindingTypeStopMode : SmartInfiniteMacroBindingTypePlayCount, (byte)0);
            // The library index goes in the second code byte; only keys whose write succeeded are
            // counted as applied.
            if (await _usbHidDeviceService.SetKeyMappingAsync(card.VendorId, card.ProductId, matrix, type, (byte)index, code2)) applied.Add(matrix);
        }
        _appliedMacroSlots = applied;
    }
}
