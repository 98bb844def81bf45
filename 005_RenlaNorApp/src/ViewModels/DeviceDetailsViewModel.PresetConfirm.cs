/*
 * Handles two confirmations for presets: overwriting one with the current settings, and deleting
 * one. The Start commands only set a pending preset, and setting it opens the matching dialog. The
 * confirm command takes the pending preset, clears the slot, and only then awaits the storage
 * work. Cancel just clears the slot, which closes the dialog. The four command properties stay
 * null until InitializePresetConfirmCommands runs from InitializeSectionCommands.
 */
using CommunityToolkit.Mvvm.Input;

namespace RenlaNor.App.ViewModels;

/// <summary>
/// The presets' restore (overwrite with the current settings) and delete confirmations: the row
/// menu sets the pending preset, and only the confirm command does the work.
/// </summary>
public partial class DeviceDetailsViewModel
{
    private void InitializePresetConfirmCommands()
    {
        ConfirmResetPresetCommand = new AsyncRelayCommand(async () =>
        {
            // The preset is read before PendingResetPreset is cleared, because clearing nulls the
            // field and closes the dialog. UpdatePresetAsync returns at once on null, so
            // confirming with nothing pending does nothing.
            var preset = _pendingResetPreset;
            PendingResetPreset = null;
            await UpdatePresetAsync(preset);
        });
        CancelResetPresetCommand = new RelayCommand(() => PendingResetPreset = null);
        ConfirmDeletePresetCommand = new AsyncRelayCommand(async () =>
        {
            // This follows the same order as the reset confirm: capture, clear, then delete.
            // DeletePresetAsync also ignores null.
            var preset = _pendingDeletePreset;
            PendingDeletePreset = null;
            await DeletePresetAsync(preset);
        });
        CancelDeletePresetCommand = new RelayCommand(() => PendingDeletePreset = null);
    }

    public IAsyncRelayCommand ConfirmResetPresetCommand { get; private set; } = null!;
    public IRelayCommand CancelResetPresetCommand { get; private set; } = null!;
    public IAsyncRelayCommand ConfirmDeletePresetCommand { get; private set; } = null!;
    public IRelayCommand CancelDeletePresetCommand { get; private set; } = null!;

    public PresetViewModel? PendingResetPreset
    {
        get => _pendingResetPreset;
        // The field and its open flag are passed by ref, so one helper serves both the reset pair
        // and the delete pair.
        private set => SetPendingPreset(ref _pendingResetPreset, ref _isResetPresetOpen, value, nameof(IsResetPresetOpen), nameof(ResetPresetBody));
    }

    public bool IsResetPresetOpen => _isResetPresetOpen;
    public string ResetPresetBody => string.Format(LocalizationManager.GetString("Presets_Reset_Body_Format"), _pendingResetPreset?.Name ?? string.Empty);

    public PresetViewModel? PendingDeletePreset
    {
        get => _pendingDeletePreset;
        private set => SetPendingPreset(ref _pendingDeletePreset, ref _isDeletePresetOpen, value, nameof(IsDeletePresetOpen), nameof(DeletePresetBody));
    }

    public bool IsDeletePresetOpen => _isDeletePresetOpen;
    public string DeletePresetBody => string.Format(LocalizationManager.GetString("Presets_Delete_Body_Format"), _pendingDeletePreset?.Name ?? string.Empty);

    /// <summary>Sets a pending preset (closing its row menu) and opens or closes its confirmation.</summary>
    private void SetPendingPreset(ref PresetViewModel? pending, ref bool isOpen, PresetViewModel? value, string isOpenName, string bodyName)
    {
        pending = value;
        if (value is not null) value.IsKebabMenuOpen = false;
        // The dialog is open exactly while a preset is pending. Clearing to null also raises the
        // body, so its preset name falls back to empty.
        isOpen = value is not null;
        OnPropertyChanged(isOpenName);
        OnPropertyChanged(bodyName);
    }
}
