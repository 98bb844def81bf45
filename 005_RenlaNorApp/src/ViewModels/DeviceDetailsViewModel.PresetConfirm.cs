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
            var preset = _pendingResetPreset;
            PendingResetPreset = null;
            await UpdatePresetAsync(preset);
        });
        CancelResetPresetCommand = new RelayCommand(() => PendingResetPreset = null);
        ConfirmDeletePresetCommand = new AsyncRelayCommand(async () =>
        {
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
        private set
        {
            _pendingResetPreset = value;
            if (value is not null) value.IsKebabMenuOpen = false;
            IsResetPresetOpen = value is not null;
            OnPropertyChanged(nameof(ResetPresetBody));
        }
    }

    public bool IsResetPresetOpen
    {
        get => _isResetPresetOpen;
        private set => SetProperty(ref _isResetPresetOpen, value);
    }

    public string ResetPresetBody => string.Format(LocalizationManager.GetString("Presets_Reset_Body_Format"), _pendingResetPreset?.Name ?? string.Empty);

    public PresetViewModel? PendingDeletePreset
    {
        get => _pendingDeletePreset;
        private set
        {
            _pendingDeletePreset = value;
            if (value is not null) value.IsKebabMenuOpen = false;
            IsDeletePresetOpen = value is not null;
            OnPropertyChanged(nameof(DeletePresetBody));
        }
    }

    public bool IsDeletePresetOpen
    {
        get => _isDeletePresetOpen;
        private set => SetProperty(ref _isDeletePresetOpen, value);
    }

    public string DeletePresetBody => string.Format(LocalizationManager.GetString("Presets_Delete_Body_Format"), _pendingDeletePreset?.Name ?? string.Empty);
}
