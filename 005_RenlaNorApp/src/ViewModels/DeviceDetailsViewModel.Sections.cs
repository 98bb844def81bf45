/*
 * Builds and drives the device page's sections as the views bind them. InitializeSectionCommands
 * creates the commands once. LoadSectionsForDevice rebuilds the hotspots, button options, keys and
 * DPI cells for a newly shown card and starts the asynchronous loads. The preset, macro, image and
 * extended-key loads shown here drop their result if _device has moved to another card by the time
 * storage or the device answers. ActiveSection decides which section shows and refuses sections
 * the device does not offer. Preset switches and leaving the page first pass through the
 * unsaved-changes dialog when the selected preset has unsaved changes.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using RenlaNor.App.Models;
using RenlaNor.App.Services;
using RenlaNor.GrpcDependencies.Device;

namespace RenlaNor.App.ViewModels;

/// <summary>
/// The page's sections as the views bind them: navigation, the device image and its hotspots,
/// buttons, the key dialog, DPI cells and the custom DPI editor, settings, presets and their
/// dialogs, firmware and extended keys.
/// </summary>
public partial class DeviceDetailsViewModel
{
    /// <summary>
    /// The brush is static and immutable, so one instance serves every page. It is only handed out
    /// through DeviceGlowBrush.
    /// </summary>
    private static readonly IBrush AccentBrush = new ImmutableSolidColorBrush(Color.Parse("#6357FF"));

    /// <summary>
    /// Creates the section commands; until this runs, every command property is null. The macro
    /// commands and the preset-confirm commands are created at the end through their own
    /// initializers.
    /// </summary>
    private void InitializeSectionCommands()
    {
        SelectRgbEffectCommand = new RelayCommand<string>(SelectRgbEffect);
        SelectSectionCommand = new RelayCommand<NavSection>(s => ActiveSection = s);
        SelectPartCommand = new RelayCommand<DevicePartHotspotViewModel>(SelectPart);
        UnassignMacroCommand = new RelayCommand<DevicePartHotspotViewModel>(h =>
        {
            if (ButtonOf(h) is not { } button) return;
            // Unassigning binds the button back to its own action, cast from the button's number.
            // The write is not awaited, and the hotspot macro labels are refreshed right away.
            _ = SetButtonBindingAsync(button, (MouseButtonAction)(int)button);
            RefreshAssignedMacros();
        });
        // The enabled state reads CanResetButton, so every change to the selection or binding must
        // call NotifyCanExecuteChanged, as SelectedButton, AssignSelectedButton and
        // ResetSelectedButton do.
        ResetButtonCommand = new RelayCommand(ResetSelectedButton, () => CanResetButton);
        DeselectPhysicalKeyCommand = new RelayCommand(() =>
        {
            if (_selectedPhysicalKey is { } key) key.IsSelected = false;
            _selectedPhysicalKey = null;
        });
        SelectKeyDialogKeysTabCommand = new RelayCommand(() => SetKeyDialogTab(KeyDialogTab.Keys));
        SelectKeyDialogSystemTabCommand = new RelayCommand(() => SetKeyDialogTab(KeyDialogTab.System));
        SelectKeyDialogMacrosTabCommand = new RelayCommand(() => SetKeyDialogTab(KeyDialogTab.Macros));
        ResetKeyFromDialogCommand = new RelayCommand(ResetSelectedKey);
        // Passes only the selected key's matrix slot to UnbindKeyMacrosAsync and does nothing when
        // no key is selected. Unlike ResetKeyFromDialogCommand, it does not rewrite the key's
        // output.
        ResetSelectedMacroTargetCommand = new RelayCommand(() => { if (_selectedPhysicalKey is { } key) _ = UnbindKeyMacrosAsync([key.MatrixIndex]); });
        CloseKeyAssignmentDialogCommand = new RelayCommand(() => IsKeyAssignmentDialogOpen = false);
        AddDpiPointCommand = new RelayCommand(AddDpiPoint);
        DeleteDpiPointCommand = new RelayCommand<DpiPresetViewModel>(DeleteDpiPoint);
        // Each call flips IsCustomDpiVisible, showing or hiding the custom DPI editor.
        OpenDpiRecommendationsCommand = new RelayCommand(() => IsCustomDpiVisible = !IsCustomDpiVisible);
        ResetDefaultSettingsCommand = new RelayCommand(ResetDefaultSettings);
        ApplyPresetCommand = new AsyncRelayCommand<PresetViewModel>(ApplyPresetAsync);
        // Selecting goes through RequestPresetSwitch, which may stop at the unsaved-changes
        // dialog. ApplyPresetCommand applies directly.
        SelectPresetCommand = new RelayCommand<PresetViewModel>(RequestPresetSwitch);
        StartNewPresetCommand = new RelayCommand(() => OpenPresetDialog(PresetDialogMode.Create, null));
        StartPresetRenameCommand = new RelayCommand<PresetViewModel>(p => OpenPresetDialog(PresetDialogMode.Edit, p));
        StartPresetDuplicateCommand = new RelayCommand<PresetViewModel>(p => OpenPresetDialog(PresetDialogMode.Duplicate, p));
        // Restore and delete ask first (ConfirmResetPresetCommand, ConfirmDeletePresetCommand).
        StartPresetUpdateCommand = new AsyncRelayCommand<PresetViewModel>(p => { PendingResetPreset = p; return Task.CompletedTask; });
        StartPresetDeleteCommand = new AsyncRelayCommand<PresetViewModel>(p => { PendingDeletePreset = p; return Task.CompletedTask; });
        ConfirmNewPresetCommand = new AsyncRelayCommand(ConfirmPresetDialogAsync);
        CancelNewPresetCommand = new RelayCommand(() => IsNewPresetOpen = false);
        // The search is cleared before opening, so every preset is listed again.
        OpenSavePresetCommand = new RelayCommand(() => { SavePresetSearchQuery = string.Empty; IsSavePresetOpen = true; });
        SelectSavePresetTargetCommand = new RelayCommand<PresetViewModel>(SelectSavePresetTarget);
        ConfirmSavePresetCommand = new AsyncRelayCommand(ConfirmSavePresetAsync);
        CancelSavePresetCommand = new RelayCommand(() => IsSavePresetOpen = false);
        DiscardUnsavedChangesCommand = new AsyncRelayCommand(() => ResolveUnsavedChangesAsync(save: false));
        SaveUnsavedChangesCommand = new AsyncRelayCommand(() => ResolveUnsavedChangesAsync(save: true));
        CancelUnsavedChangesCommand = new RelayCommand(() => IsUnsavedChangesOpen = false);
        BackCommand = new RelayCommand(RequestBack);
        CheckForUpdatesCommand = new RelayCommand(() => { }, () => FirmwareUpdateEnabled);
        InitializeMacroCommands();
        InitializePresetConfirmCommands();
    }

    /// <summary>Builds the per-device rows once a card's state is loaded.</summary>
    private void LoadSectionsForDevice(DeviceCardViewModel card)
    {
        // Hotspots come from the card's description. Each label is looked up by hotspot id. A
        // missing or unknown label side falls back to Left. Disabled hotspots are still shown, but
        // SelectPart ignores them.
        PartHotspots.Clear();
        foreach (var h in card.Hotspots)
        {
            PartHotspots.Add(new DevicePartHotspotViewModel
            {
                Id = h.Id,
                ButtonPoint = new Point(h.ButtonX, h.ButtonY),
                TargetPoint = new Point(h.TargetX, h.TargetY),
                Label = LocalizationManager.GetString("DeviceDetails_Part_" + h.Id),
                LabelSide = Enum.TryParse<HotspotLabelSide>(h.LabelSide, ignoreCase: true, out var side) ? side : HotspotLabelSide.Left,
                IsAssignable = !h.Disabled,
            });
        }
        // New hotspots get the current canvas width, so they scale like hotspots already resized
        // by SyncHotspotCanvasWidth.
        foreach (var h in PartHotspots) h.SetCanvasWidth(HotspotCanvasWidth);
        _ = LoadAudioAsync(card);
        // The selection is cleared before the action groups are rebuilt, so no option of the
        // previous device stays marked.
        SelectedButton = null;
        BuildButtonActionGroups();
        LoadKeysForDevice(card);
        RebuildDpiCells();
        // The check runs after the DPI cells are rebuilt because Dpi availability depends on the
        // stage count. An undefined or unoffered section is replaced by the first offered one in
        // menu order. It is written to the field directly, so no visibility notifications fire
        // here; RaiseDeviceChanged covers those.
        if (!Enum.IsDefined(_activeSection) || !IsSectionAvailable(_activeSection))
            _activeSection = AvailableSections().FirstOrDefault();
        // These loads are not awaited and may finish in any order.
        _ = LoadPresetsAsync(card);
        _ = LoadExtendedKeysAsync(card);
        _ = LoadActuationAsync(card);
        _ = LoadDeviceImageAsync(card);
    }

    private void RaiseDeviceChanged()
    {
        // An empty property name tells bindings that any property may have changed, so one call
        // refreshes the whole page.
        OnPropertyChanged(string.Empty);
    }

    /// <summary>
    /// Clearing the pending presets and the pending macro goes through their setters, so their open
    /// flags drop too. The macro editor is closed only when it is open.
    /// </summary>
    private void CloseAllDialogs()
    {
        IsKeyAssignmentDialogOpen = false;
        IsNewPresetOpen = false;
        IsSavePresetOpen = false;
        IsUnsavedChangesOpen = false;
        PendingResetPreset = null;
        PendingDeletePreset = null;
        PendingDeleteMacro = null;
        if (IsCreateMacroOpen) CloseMacroEditor();
    }

    // ── Navigation ──────────────────────────────────────────────────────

    public IRelayCommand<NavSection> SelectSectionCommand { get; private set; } = null!;

    public NavSection ActiveSection
    {
        get => _activeSection;
        set
        {
            // A section the device does not offer is ignored, and so is reselecting the active
            // one. Only a real change raises the visibility flags below, including
            // ShowPartHotspots, which depends on the Buttons section.
            if (!IsSectionAvailable(value) || !SetProperty(ref _activeSection, value)) return;
            OnPropertyChanged(nameof(IsPresetsSectionVisible));
            OnPropertyChanged(nameof(IsAudioSectionVisible));
            OnPropertyChanged(nameof(IsButtonsSectionVisible));
            OnPropertyChanged(nameof(IsDpiSectionVisible));
            OnPropertyChanged(nameof(IsSettingsSectionVisible));
            OnPropertyChanged(nameof(IsActuationSectionVisible));
            OnPropertyChanged(nameof(IsFirmwareSectionVisible));
            OnPropertyChanged(nameof(IsRgbSectionVisible));
            OnPropertyChanged(nameof(IsExtendedKeysSectionVisible));
            OnPropertyChanged(nameof(IsMacrosSectionVisible));
            OnPropertyChanged(nameof(ShowPartHotspots));
        }
    }

    /// <summary>The sections this device offers, in menu order.</summary>
    public IReadOnlyList<NavSection> AvailableSections() =>
        Enum.GetValues<NavSection>().Where(IsSectionAvailable).ToList();

    /// <summary>
    /// No section is available while no device is shown. Presets and Firmware are always offered
    /// once one is. Dpi depends on the loaded DPI stages and Settings on a debounce or lift-off
    /// setting existing. Values outside the enum give false.
    /// </summary>
    private bool IsSectionAvailable(NavSection section) => _device is { } d && section switch
    {
        NavSection.Presets => true,
        NavSection.RgbLighting => d.SupportsRgb,
        NavSection.Buttons => d.SupportsButtonRemap,
        NavSection.Macros => d.SupportsMacros,
        NavSection.Dpi => DpiPresets.Count > 0,
        NavSection.Settings => ShowDeviceSettings,
        NavSection.Actuation => d.SupportsActuation,
        NavSection.ExtendedKeys => d.SupportsExtendedKeys,
        NavSection.Audio => d.SupportedAudioSettings.Count > 0,
        NavSection.Firmware => true,
        _ => false,
    };

    public bool IsPresetsSectionVisible => _activeSection == NavSection.Presets;
    public bool IsRgbSectionVisible => _activeSection == NavSection.RgbLighting;
    public bool IsButtonsSectionVisible => _activeSection == NavSection.Buttons;
    public bool IsMacrosSectionVisible => _activeSection == NavSection.Macros;
    public bool IsDpiSectionVisible => _activeSection == NavSection.Dpi;
    public bool IsSettingsSectionVisible => _activeSection == NavSection.Settings;
    public bool IsExtendedKeysSectionVisible => _activeSection == NavSection.ExtendedKeys;
    public bool IsFirmwareSectionVisible => _activeSection == NavSection.Firmware;

    /// <summary>Raised by BackCommand once no unsaved preset change stands in the way.</summary>
    public event Action? BackRequested;
    public IRelayCommand BackCommand { get; private set; } = null!;

    private void RequestBack()
    {
        // Leaving is held back only when a preset is selected and has unsaved changes. The reason
        // is kept so that ResolveUnsavedChangesAsync raises BackRequested after the user saves or
        // discards.
        if (_hasUnsavedPresetChanges && _selectedPreset is not null)
        {
            _unsavedChangesReason = UnsavedChangesReason.LeavingView;
            IsUnsavedChangesOpen = true;
            return;
        }
        BackRequested?.Invoke();
    }

    // ── Device image and hotspots ───────────────────────────────────────

    public ObservableCollection<DevicePartHotspotViewModel> PartHotspots { get; } = [];
    /// <summary>
    /// Hotspots are drawn only on the Buttons section, and never for a device with none.
    /// </summary>
    public bool ShowPartHotspots => IsButtonsSectionVisible && PartHotspots.Count > 0;
    public IRelayCommand<DevicePartHotspotViewModel> SelectPartCommand { get; private set; } = null!;
    public IRelayCommand<DevicePartHotspotViewModel> UnassignMacroCommand { get; private set; } = null!;

    public Bitmap? DeviceImage => _deviceOnlyBitmap;
    /// <summary>
    /// An image counts as present when the prewarmed bitmap loaded, or else when the image path is
    /// an SVG. If both exist, the bitmap is shown and the SVG hidden.
    /// </summary>
    public bool HasDeviceImage => _deviceOnlyBitmap is not null || IsDeviceSvgVisible;
    /// <summary>
    /// Only a path ending in .svg, in any letter case, counts as SVG.
    /// </summary>
    public string? DeviceSvgPath => _device?.ImagePath is { } p && p.EndsWith(".svg", StringComparison.OrdinalIgnoreCase) ? p : null;
    public bool IsDeviceSvgVisible => _deviceOnlyBitmap is null && DeviceSvgPath is not null;
    /// <summary>
    /// The base size is multiplied by the card's image scale, or by 1 with no device; a scale of
    /// 1.5 draws the image at one and a half times the base width.
    /// </summary>
    public double DeviceImageWidth => DeviceImageBaseWidth * (_device?.ImageScale ?? 1.0);
    public double DeviceImageHeight => DeviceImageBaseHeight * (_device?.ImageScale ?? 1.0);

    /// <summary>
    /// The glow art is looked up by device name. With no match, both layer lists are empty and
    /// HasDeviceGlow is false.
    /// </summary>
    public DeviceGlowArt? DeviceGlow => DeviceGlowArtCatalog.For(_device?.Name);
    public IReadOnlyList<DeviceGlowLayer> GlowLayersBehind => DeviceGlow?.LayersBehind ?? [];
    public IReadOnlyList<DeviceGlowLayer> GlowLayersOver => DeviceGlow?.LayersOver ?? [];
    public bool HasDeviceGlow => DeviceGlow is not null;
    public IBrush DeviceGlowBrush => AccentBrush;

    private double _hotspotCanvasWidth = HotspotCanvasDesignWidth;
    public double HotspotCanvasWidth
    {
        get => _hotspotCanvasWidth;
        private set => SetProperty(ref _hotspotCanvasWidth, value);
    }

    public void SyncHotspotCanvasWidth(double width)
    {
        // Widths of zero or less, such as before the canvas is measured, are ignored, so hotspots
        // keep their last scaling.
        if (width <= 0) return;
        HotspotCanvasWidth = width;
        foreach (var h in PartHotspots) h.SetCanvasWidth(width);
    }

    private async Task LoadDeviceImageAsync(DeviceCardViewModel card)
    {
        // The card's RGB image is preferred when it has one. After the await, the card is compared
        // with _device, so a slow load for an earlier device cannot replace the image of the one
        // now shown.
        var bitmap = await PrewarmDeviceOnlyBitmapAsync(card.RgbImagePath ?? card.ImagePath);
        if (!ReferenceEquals(card, _device)) return;
        _deviceOnlyBitmap = bitmap;
        OnPropertyChanged(nameof(DeviceImage));
        OnPropertyChanged(nameof(HasDeviceImage));
        OnPropertyChanged(nameof(IsDeviceSvgVisible));
    }

    // ── Buttons ─────────────────────────────────────────────────────────

    public ObservableCollection<ButtonActionGroupViewModel> ButtonActionGroups { get; } = [];

    /// <summary>Raised after an assignment so the list can scroll to the assigned option.</summary>
    public event Action? ScrollToAssignedRequested;

    private DevicePartHotspotViewModel? SelectedButtonHotspot => _selectedHotspot;
    public DevicePartHotspotViewModel? SelectedButton
    {
        get => _selectedHotspot;
        set
        {
            if (_selectedHotspot is { } old) old.IsSelected = false;
            // The selection-dependent state refreshes only on a real change: the title, the reset
            // button's visibility and enabled state, the reset command, and which action option is
            // marked.
            if (!SetProperty(ref _selectedHotspot, value)) return;
            if (value is not null) value.IsSelected = true;
            OnPropertyChanged(nameof(SelectedButtonTitle));
            OnPropertyChanged(nameof(IsResetButtonVisible));
            OnPropertyChanged(nameof(CanResetButton));
            ResetButtonCommand.NotifyCanExecuteChanged();
            MarkSelectedButtonAction();
        }
    }

    public string SelectedButtonTitle => SelectedButtonHotspot?.Label ?? string.Empty;
    public bool IsResetButtonVisible => SelectedButtonHotspot is not null;
    /// <summary>
    /// Reset is possible only when the hotspot maps to a MouseButton and has a stored binding that
    /// differs from the button's own action. A button with no stored binding counts as unchanged.
    /// </summary>
    public bool CanResetButton => ButtonOf(SelectedButtonHotspot) is { } b && _buttonBindings.TryGetValue(b, out var action) && action != (MouseButtonAction)(int)b;
    public IRelayCommand ResetButtonCommand { get; private set; } = null!;

    private string _buttonActionSearchText = string.Empty;
    public string ButtonActionSearchText
    {
        get => _buttonActionSearchText;
        set
        {
            if (!SetProperty(ref _buttonActionSearchText, value)) return;
            // Matching trims the text and ignores case in the current culture. Blank text shows
            // every option, and a group hides when none of its options match.
            foreach (var group in ButtonActionGroups)
            {
                foreach (var option in group.Options)
                    option.IsVisible = string.IsNullOrWhiteSpace(value) || option.Label.Contains(value.Trim(), StringComparison.CurrentCultureIgnoreCase);
                group.IsVisible = group.Options.Any(o => o.IsVisible);
            }
        }
    }

    /// <summary>
    /// These are the fixed action groups in display order. Each action's label key is ButtonAction_
    /// plus the enum member's name, and each group title is looked up by the group key.
    /// </summary>
    private static readonly (string Group, MouseButtonAction[] Actions)[] ActionGroups =
    [
        ("ButtonActions_Mouse", [MouseButtonAction.LeftClick, MouseButtonAction.RightClick, MouseButtonAction.WheelClick, MouseButtonAction.Forward, MouseButtonAction.Back]),
        ("ButtonActions_Media", [MouseButtonAction.PlayPause, MouseButtonAction.NextTrack, MouseButtonAction.PreviousTrack, MouseButtonAction.Stop,
            MouseButtonAction.Mute, MouseButtonAction.VolumeUp, MouseButtonAction.VolumeDown, MouseButtonAction.MediaPlayer]),
        ("ButtonActions_System", [MouseButtonAction.WwwHome, MouseButtonAction.MyComputer, MouseButtonAction.Desktop, MouseButtonAction.WwwSearch]),
    ];

    private void BuildButtonActionGroups()
    {
        ButtonActionGroups.Clear();
        // One select command is shared by every fixed option; it assigns to whichever button is
        // selected when invoked.
        var select = new RelayCommand<ButtonActionOptionViewModel>(AssignSelectedButton);
        foreach (var (groupKey, actions) in ActionGroups)
        {
            var group = new ButtonActionGroupViewModel { TitleKey = groupKey, Title = LocalizationManager.GetString(groupKey) };
            foreach (var action in actions)
            {
                var labelKey = "ButtonAction_" + action;
                group.Options.Add(new ButtonActionOptionViewModel
                {
                    GroupName = groupKey, LabelKey = labelKey, Label = LocalizationManager.GetString(labelKey),
                    Action = action, SelectCommand = select,
                });
            }
            ButtonActionGroups.Add(group);
        }
        // Saved macros are offered as one more group once they are loaded.
        _macrosGroup.Options.Clear();
        // The macro group is emptied here and added back only for devices with macros.
        // LoadMacrosAsync refills its options.
        if (_device?.SupportsMacros == true) ButtonActionGroups.Add(_macrosGroup);
    }

    /// <summary>
    /// Parses "Button" plus the hotspot id, ignoring case, so an id X looks up the member ButtonX.
    /// Unknown ids and ButtonUnspecified give null, so such hotspots cannot be bound or reset.
    /// </summary>
    private static MouseButton? ButtonOf(DevicePartHotspotViewModel? hotspot) =>
        hotspot is not null && Enum.TryParse<MouseButton>("Button" + hotspot.Id, ignoreCase: true, out var b) && b != MouseButton.ButtonUnspecified ? b : null;

    private void SelectPart(DevicePartHotspotViewModel? hotspot)
    {
        // A hotspot not marked assignable never becomes the selected button.
        if (hotspot is { IsAssignable: true }) SelectedButton = hotspot;
    }

    private void MarkSelectedButtonAction()
    {
        var button = ButtonOf(SelectedButtonHotspot);
        // A button with no stored binding counts as bound to its own action. For a macro binding,
        // the option must also carry the bound macro's id, so only that macro's entry is marked.
        // With no button, every group gets null and nothing is marked.
        var action = button is { } b ? _buttonBindings.GetValueOrDefault(b, (MouseButtonAction)(int)b) : MouseButtonAction.Unspecified;
        var macroId = button is { } bound ? _buttonMacros.GetValueOrDefault(bound) : 0;
        foreach (var group in ButtonActionGroups)
            group.SelectOption(group.Options.FirstOrDefault(o => button is not null && o.Action == action
                && (action != MouseButtonAction.Macro || o.Macro?.Id == macroId)));
    }

    private void AssignSelectedButton(ButtonActionOptionViewModel? option)
    {
        if (option is null || ButtonOf(SelectedButtonHotspot) is not { } button) return;
        // A macro option binds through AssignMacroToSelectedButton, which also records the macro
        // id. Other options write the plain action without awaiting the write.
        if (option.Macro is { } macro) AssignMacroToSelectedButton(macro);
        else _ = SetButtonBindingAsync(button, option.Action);
        MarkSelectedButtonAction();
        OnPropertyChanged(nameof(CanResetButton));
        ResetButtonCommand.NotifyCanExecuteChanged();
        // The event is raised after the marks are updated, so the list scrolls to the newly marked
        // option.
        ScrollToAssignedRequested?.Invoke();
    }

    /// <summary>A button's own action has the button's number (left button → left click).</summary>
    private void ResetSelectedButton()
    {
        if (ButtonOf(SelectedButtonHotspot) is not { } button) return;
        _ = SetButtonBindingAsync(button, (MouseButtonAction)(int)button);
        MarkSelectedButtonAction();
        // Refreshing the macro labels lets the hotspot drop a macro name it showed before the
        // reset.
        RefreshAssignedMacros();
        OnPropertyChanged(nameof(CanResetButton));
        ResetButtonCommand.NotifyCanExecuteChanged();
    }

    // ── Key dialog ──────────────────────────────────────────────────────

    public IRelayCommand DeselectPhysicalKeyCommand { get; private set; } = null!;
    public IRelayCommand SelectKeyDialogKeysTabCommand { get; private set; } = null!;
    public IRelayCommand SelectKeyDialogSystemTabCommand { get; private set; } = null!;
    public IRelayCommand SelectKeyDialogMacrosTabCommand { get; private set; } = null!;
    public IRelayCommand ResetKeyFromDialogCommand { get; private set; } = null!;
    public IRelayCommand ResetSelectedMacroTargetCommand { get; private set; } = null!;
    public IRelayCommand CloseKeyAssignmentDialogCommand { get; private set; } = null!;
    public ObservableCollection<KeyAssignmentOptionViewModel> SystemCommandTargets { get; } = [];
    public ObservableCollection<MacroViewModel> Macros { get; } = [];
    public MacroRecorderViewModel MacroRecorder { get; } = new();

    public bool IsKeyAssignmentDialogOpen
    {
        get => _isKeyAssignmentDialogOpen;
        set => SetProperty(ref _isKeyAssignmentDialogOpen, value);
    }

    /// <summary>
    /// The Remap purpose gets the remap title; any other purpose gets the pick title.
    /// </summary>
    public string KeyDialogTitle => LocalizationManager.GetString(
        _keyDialogPurpose == KeyDialogPurpose.Remap ? "KeyDialog_Title_Remap" : "KeyDialog_Title_Pick");
    public bool IsKeyDialogKeysTabActive => _keyDialogTab == KeyDialogTab.Keys;
    public bool IsKeyDialogSystemTabActive => _keyDialogTab == KeyDialogTab.System;
    public bool IsKeyDialogMacrosTabActive => _keyDialogTab == KeyDialogTab.Macros;
    public bool IsKeyDialogSystemTabVisible => _keyDialogPurpose == KeyDialogPurpose.Remap;
    /// <summary>
    /// The System and Macros tabs exist only when remapping, and Macros also needs a device with
    /// macro support.
    /// </summary>
    public bool IsKeyDialogMacrosTabVisible => _keyDialogPurpose == KeyDialogPurpose.Remap && _device?.SupportsMacros == true;
    public bool IsKeyDialogRemapPurpose => _keyDialogPurpose == KeyDialogPurpose.Remap;
    public bool IsKeyDialogRemapKeysHintVisible => IsKeyDialogRemapPurpose && IsKeyDialogKeysTabActive;
    public bool IsKeyDialogPickKeysHintVisible => !IsKeyDialogRemapPurpose && IsKeyDialogKeysTabActive;
    /// <summary>
    /// Reset is offered when the selected key has a macro binding or a stored remap.
    /// LoadKeyOverridesAsync fills both sets and RemapKeyAsync keeps the override slots current.
    /// </summary>
    public bool CanResetSelectedMacroTarget => _selectedPhysicalKey is { } key
        && (_macroBindingsBySlot?.ContainsKey(key.MatrixIndex) == true || _keyOverrideSlots.Contains(key.MatrixIndex));

    /// <summary>
    /// Only the tab-dependent flags are raised here. The hints also depend on the purpose, and
    /// RaiseKeyDialogChanged does not raise them, so the tab is set after the purpose changes, as
    /// PickKey does.
    /// </summary>
    private void SetKeyDialogTab(KeyDialogTab tab)
    {
        _keyDialogTab = tab;
        OnPropertyChanged(nameof(IsKeyDialogKeysTabActive));
        OnPropertyChanged(nameof(IsKeyDialogSystemTabActive));
        OnPropertyChanged(nameof(IsKeyDialogMacrosTabActive));
        OnPropertyChanged(nameof(IsKeyDialogRemapKeysHintVisible));
        OnPropertyChanged(nameof(IsKeyDialogPickKeysHintVisible));
    }

    private string _macroSearchText = string.Empty;
    public string MacroSearchText
    {
        get => _macroSearchText;
        set
        {
            // Macros are filtered by name with the same trimmed, culture-aware, case-insensitive
            // rule as button actions; blank text shows all.
            if (!SetProperty(ref _macroSearchText, value)) return;
            foreach (var m in Macros)
                m.IsVisible = string.IsNullOrWhiteSpace(value) || m.Name.Contains(value.Trim(), StringComparison.CurrentCultureIgnoreCase);
        }
    }

    private async Task LoadMacrosAsync(DeviceCardViewModel card)
    {
        // With no owner, or on a device without macros, the list is emptied and storage is not
        // read. After the read, the card check drops results meant for an earlier device.
        if (_ownerProvider.GetCurrent() is not { } owner || !card.SupportsMacros) { Macros.Clear(); return; }
        var (vid, pid, _) = SettingsIdentity(card);
        var records = await _localStorage.RunOnStorageAsync(() => _localStorage.GetMacros(owner.Kind, owner.Id, vid, pid));
        if (!ReferenceEquals(card, _device)) return;
        Macros.Clear();
        // The reload resets the macro group, the inspected macro and the recorder steps, so
        // nothing points at a macro from the previous list.
        _macrosGroup.Options.Clear();
        _inspectedMacro = null;
        MacroRecorder.Steps.Clear();
        var assign = new RelayCommand<MacroViewModel>(AssignMacroToSelectedButton);
        var inspect = new RelayCommand<MacroViewModel>(InspectMacro);
        foreach (var record in records ?? [])
        {
            var macro = MacroViewModel.FromRecord(record);
            macro.AssignCommand = assign;
            macro.InspectCommand = inspect;
            macro.RemoveCommand = RequestDeleteMacroCommand;
            macro.EditCommand = EditMacroCommand;
            Macros.Add(macro);
            // Each macro also becomes an option in the button action group, with action Macro and
            // the macro attached, so AssignSelectedButton routes it to
            // AssignMacroToSelectedButton.
            _macrosGroup.Options.Add(new ButtonActionOptionViewModel
            {
                GroupName = MacrosOptionsGroupName, Label = macro.DisplayName, Action = MouseButtonAction.Macro, Macro = macro,
                SelectCommand = new RelayCommand<ButtonActionOptionViewModel>(AssignSelectedButton),
            });
        }
        // Hotspot macro labels are recomputed now that the macro names are known.
        RefreshAssignedMacros();
    }

    private void AssignMacroToSelectedButton(MacroViewModel? macro)
    {
        // On a keyboard with a key selected, the macro binds to that key rather than to a mouse
        // button.
        if (macro is not null && IsKeyboardDevice && _selectedPhysicalKey is not null) { _ = BindSelectedKeyToMacroAsync(macro); return; }
        if (macro is null || ButtonOf(SelectedButtonHotspot) is not { } button) return;
        // The macro id is stored locally before the write, so RefreshAssignedMacros and
        // MarkSelectedButtonAction can find it without waiting.
        _buttonMacros[button] = macro.Id;
        _ = SetButtonBindingAsync(button, MouseButtonAction.Macro, macro.Id);
        // Only the assigned macro stays selected in the list.
        foreach (var m in Macros) m.IsSelected = ReferenceEquals(m, macro);
        RefreshAssignedMacros();
        IsKeyAssignmentDialogOpen = false;
    }

    private void InspectMacro(MacroViewModel? macro)
    {
        _inspectedMacro = macro;
        foreach (var m in Macros) m.IsInspected = ReferenceEquals(m, macro);
        MacroRecorder.Steps.Clear();
        if (macro is null) return;
        // The inspected macro's events become keyboard steps numbered from 1 in their stored
        // order. The remove command only takes a step out of the recorder's list.
        var remove = new RelayCommand<RecordedStepViewModel>(step => { if (step is not null) MacroRecorder.Steps.Remove(step); });
        foreach (var e in macro.Events)
            MacroRecorder.Steps.Add(new RecordedStepViewModel
            {
                IsKeyboard = true, Label = HidKeyCodeMap.LabelFor(e.KeyCode), DelayMs = e.DelayMs, IsPress = e.IsPress,
                Iteration = MacroRecorder.Steps.Count + 1, RemoveCommand = remove,
            });
    }

    /// <summary>Deletes a saved macro; buttons bound to it go back to their own action.</summary>
    private async Task RemoveMacroAsync(MacroViewModel? macro)
    {
        if (macro is null) return;
        // The macro is deleted from storage first. Every button bound to it in _buttonMacros is
        // then rebound to its own action, one awaited write after another.
        await _localStorage.RunOnStorageAsync(() => _localStorage.DeleteMacro(macro.Id));
        Macros.Remove(macro);
        if (ReferenceEquals(macro, _inspectedMacro)) InspectMacro(null);
        foreach (var button in _buttonMacros.Where(b => b.Value == macro.Id).Select(b => b.Key).ToList())
            await SetButtonBindingAsync(button, (MouseButtonAction)(int)button);
        RefreshAssignedMacros();
    }

    private void RefreshAssignedMacros()
    {
        foreach (var hotspot in PartHotspots)
        {
            // A hotspot shows a macro name only when its button is bound to Macro and the bound id
            // matches a loaded macro. Otherwise the name is null and the label is hidden.
            hotspot.AssignedMacroName = ButtonOf(hotspot) is { } b && _buttonBindings.GetValueOrDefault(b) == MouseButtonAction.Macro
                ? Macros.FirstOrDefault(m => m.Id == _buttonMacros.GetValueOrDefault(b))?.Name
                : null;
            hotspot.ShowAssignedMacro = hotspot.AssignedMacroName is not null;
        }
    }

    // ── DPI cells and the custom DPI editor ─────────────────────────────

    /// <summary>The DPI stages followed by the add-point cell while another point fits.</summary>
    public ObservableCollection<object> DpiCells { get; } = [];
    public IRelayCommand AddDpiPointCommand { get; private set; } = null!;
    public IRelayCommand<DpiPresetViewModel> DeleteDpiPointCommand { get; private set; } = null!;
    public IRelayCommand OpenDpiRecommendationsCommand { get; private set; } = null!;

    private void RebuildDpiCells()
    {
        DpiCells.Clear();
        foreach (var p in DpiPresets) DpiCells.Add(p);
        // The add-point cell follows the stages only while fewer than MaxDpiPoints exist; with a
        // cap of 5 and 5 stages, no add cell is shown. The editor texts are raised because the
        // target stage may have changed.
        if (DpiPresets.Count < MaxDpiPoints) DpiCells.Add(new AddDpiPointCellViewModel());
        OnPropertyChanged(nameof(CustomDpiTitle));
        OnPropertyChanged(nameof(CustomDpiText));
        OnPropertyChanged(nameof(CustomDpiPercent));
    }

    /// <summary>
    /// The cap is the smaller of MaxNamedDpiPoints and the device's slot maximum. A missing or
    /// non-positive slot maximum leaves MaxNamedDpiPoints.
    /// </summary>
    private int MaxDpiPoints => Math.Min(MaxNamedDpiPoints, _device?.DpiSlotMax is > 0 and var max ? max : MaxNamedDpiPoints);

    private void AddDpiPoint()
    {
        if (_device is not { } card || DpiPresets.Count >= MaxDpiPoints) return;
        // A new stage starts ten steps above the last stage, or above the device minimum when
        // there is none, and is then clamped. With last 1600 and step 50 it gets 2100. Its colour
        // follows its index, and the ladder is stored without awaiting.
        var last = DpiPresets.LastOrDefault()?.DpiValue ?? card.DpiMin;
        var color = StageColor(DpiPresets.Count);
        var dpi = ClampDpi(last + Math.Max(card.DpiStep, 1) * 10);
        DpiPresets.Add(new DpiPresetViewModel(DpiPresets.Count, dpi, color.R, color.G, color.B, ActivateDpiPreset, isInteractive: true));
        RefreshDpiRemovable();
        RebuildDpiCells();
        _ = PersistDpiLadderAsync();
    }

    private void DeleteDpiPoint(DpiPresetViewModel? preset)
    {
        // Only removable stages are deleted. If the deleted stage was selected, the first
        // remaining stage becomes selected, and an editor pinned to the deleted stage is released.
        if (preset is not { CanRemove: true } || !DpiPresets.Remove(preset)) return;
        if (preset.IsSelected && DpiPresets.Count > 0) DpiPresets[0].IsSelected = true;
        if (ReferenceEquals(_editingDpiPoint, preset)) _editingDpiPoint = null;
        RefreshDpiRemovable();
        RebuildDpiCells();
        _ = PersistDpiLadderAsync();
    }

    private int ClampDpi(int dpi)
    {
        if (_device is not { } card) return dpi;
        // The value is rounded to the nearest multiple of the step, then clamped to the device
        // range. A non-positive step counts as 1, a non-positive minimum becomes one step, and a
        // maximum below the minimum lets the value be its own top. With step 50 and range 100 to
        // 26000, 1234 gives 24.68, rounds to 25 and returns 1250.
        var step = Math.Max(card.DpiStep, 1);
        var min = card.DpiMin > 0 ? card.DpiMin : step;
        var max = card.DpiMax >= min ? card.DpiMax : Math.Max(min, dpi);
        return Math.Clamp((int)Math.Round(dpi / (double)step) * step, min, max);
    }

    private bool _isCustomDpiVisible;
    public bool IsCustomDpiVisible
    {
        get => _isCustomDpiVisible;
        set => SetProperty(ref _isCustomDpiVisible, value);
    }

    /// <summary>
    /// The editor works on the stage pinned for editing, else the selected stage, else the first.
    /// It is null only when there are no stages.
    /// </summary>
    private DpiPresetViewModel? CustomDpiTarget => _editingDpiPoint ?? DpiPresets.FirstOrDefault(p => p.IsSelected) ?? DpiPresets.FirstOrDefault();
    public string CustomDpiTitle => CustomDpiTarget is { } p
        ? string.Format(LocalizationManager.GetString("DeviceDetails_Dpi_CustomTitle_Format"), p.SlotNumber)
        : string.Empty;
    public string CustomDpiSubtitle => _device is { } d
        ? string.Format(LocalizationManager.GetString("DeviceDetails_Dpi_CustomSubtitle_Format"), d.DpiMin, d.DpiMax)
        : string.Empty;
    public string CustomDpiText => CustomDpiTarget?.DpiValue.ToString() ?? string.Empty;
    /// <summary>
    /// This is the target's slider position from 0 to 100: with range 100 to 26000, a value of 2690
    /// gives 10. A zero or inverted range gives 0.
    /// </summary>
    public double CustomDpiPercent => _device is { } d && CustomDpiTarget is { } p && d.DpiMax > d.DpiMin
        ? Math.Clamp((p.DpiValue - d.DpiMin) * 100.0 / (d.DpiMax - d.DpiMin), 0, 100)
        : 0;

    /// <summary>
    /// The target is pinned at the start of a drag or edit, so a selection change meanwhile cannot
    /// move another stage.
    /// </summary>
    public void BeginCustomDpiEdit() => _editingDpiPoint = CustomDpiTarget;

    public void EndCustomDpiEdit()
    {
        _editingDpiPoint = null;
        RaiseCustomDpi();
    }

    /// <summary>Slider drag: moves the edited point without storing it until the drag ends.</summary>
    public void SetCustomDpiFraction(double fraction)
    {
        if (_device is not { } d || CustomDpiTarget is not { } p) return;
        // The fraction is clamped to 0..1, mapped linearly onto the range, then snapped: 0.5 on
        // 100 to 26000 gives 13050, which step 50 keeps. Only the value in memory changes;
        // CommitCustomDpiDrag stores the ladder.
        p.DpiValue = ClampDpi((int)Math.Round(d.DpiMin + Math.Clamp(fraction, 0, 1) * (d.DpiMax - d.DpiMin)));
        RaiseCustomDpi();
    }

    public void CommitCustomDpiDrag() => _ = PersistDpiLadderAsync();

    public void CommitCustomDpiText(string? text)
    {
        // Non-digits are stripped before parsing, so 1,600 reads as 1600. Text with no digits, or
        // too many for an int, changes nothing, but the texts are still raised, which puts the
        // current value back in the box.
        if (CustomDpiTarget is { } p && int.TryParse(KeepDigitsOnly(text ?? string.Empty), out var dpi))
        {
            p.DpiValue = ClampDpi(dpi);
            _ = PersistDpiLadderAsync();
        }
        RaiseCustomDpi();
    }

    /// <summary>
    /// Only ASCII 0 to 9 survive, so a minus sign is dropped and -400 reads as 400.
    /// </summary>
    public static string KeepDigitsOnly(string text) => new(text.Where(char.IsAsciiDigit).ToArray());

    private void RaiseCustomDpi()
    {
        OnPropertyChanged(nameof(CustomDpiTitle));
        OnPropertyChanged(nameof(CustomDpiText));
        OnPropertyChanged(nameof(CustomDpiPercent));
    }

    // ── Settings section and app preferences ────────────────────────────

    public bool ShowDeviceSettings => HasButtonDebounce || HasLiftOffDistance;
    public IRelayCommand ResetDefaultSettingsCommand { get; private set; } = null!;
    /// <summary>The page itself answers the views' Settings.* and Firmware.* paths.</summary>
    public DeviceDetailsViewModel Settings => this;
    public DeviceDetailsViewModel Firmware => this;
    public bool IsBluetoothModeBannerVisible => _device?.HasBluetooth == true;

    private double _scrollLines = DefaultScrollLines;
    private double _doubleClickSpeed = DefaultDoubleClickSpeed;
    private double _sleepTimer = DefaultSleepTimer;

    public double ScrollLines
    {
        get => _scrollLines;
        // Scroll lines are rounded, then kept within 1 to 100, so 0.4 becomes 1 and 250 becomes
        // 100. Preferences are saved only when the stored value changed.
        set { if (SetProperty(ref _scrollLines, Math.Clamp(Math.Round(value), 1, 100))) SaveAppPreferences(); }
    }

    public double DoubleClickSpeed
    {
        get => _doubleClickSpeed;
        set { if (SetProperty(ref _doubleClickSpeed, value)) SaveAppPreferences(); }
    }

    public double SleepTimer
    {
        get => _sleepTimer;
        set { if (SetProperty(ref _sleepTimer, value)) SaveAppPreferences(); }
    }

    /// <summary>The owner's stored preferences, else the defaults; loading them stores nothing.</summary>
    private async Task LoadAppPreferencesAsync()
    {
        var prefs = await _settings.LoadAppPreferencesAsync();
        // Saving is suppressed while the loaded values pass through the setters, and the loaded
        // flag is set only afterwards. SaveAppPreferences refuses both before and during loading.
        _suppressPreferencesSave = true;
        _scrollOneScreenAtATime = prefs?.ScrollOneScreenAtATime ?? DefaultScrollOneScreenAtATime;
        ScrollLines = prefs?.ScrollLines ?? DefaultScrollLines;
        DoubleClickSpeed = prefs?.DoubleClickSpeed ?? DefaultDoubleClickSpeed;
        SleepTimer = prefs?.SleepTimer ?? DefaultSleepTimer;
        _liftOffDistance = prefs?.GenericLiftOffDistance ?? DefaultLiftOffDistance;
        _suppressPreferencesSave = false;
        _appPreferencesLoaded = true;
    }

    /// <summary>The OS pointer settings are only stored; nothing here applies them to the system.</summary>
    private void SaveAppPreferences()
    {
        if (_suppressPreferencesSave || !_appPreferencesLoaded) return;
        // The payload carries all five preferences, so any one change saves all of them with their
        // current values. The save is not awaited.
        var payload = new Models.Settings.AppPreferencesPayload(_scrollOneScreenAtATime, _scrollLines, _doubleClickSpeed, _sleepTimer, _liftOffDistance);
        _ = _settings.SaveAppPreferencesAsync(payload);
    }

    private void ResetDefaultSettings()
    {
        // Device defaults win when the card has them, with each setting falling back to its own
        // default when the device gives none. The three app preferences are then reset through
        // their setters, which saves them if they changed.
        if (_device?.Defaults is { } d)
        {
            if (ButtonDebounceSetting is { } debounce) debounce.Value = d.ButtonDebounceMs ?? debounce.DefaultValue;
            if (LiftOffSetting is { } liftOff) liftOff.Value = d.LiftOffDistanceMm ?? liftOff.DefaultValue;
        }
        else
        {
            if (ButtonDebounceSetting is { } debounce) debounce.Value = debounce.DefaultValue;
            if (LiftOffSetting is { } liftOff) liftOff.Value = liftOff.DefaultValue;
        }
        ScrollLines = DefaultScrollLines;
        DoubleClickSpeed = DefaultDoubleClickSpeed;
        SleepTimer = DefaultSleepTimer;
    }

    // ── Presets ─────────────────────────────────────────────────────────

    public ObservableCollection<PresetViewModel> PresetLayout { get; } = [];
    public bool IsPresetLayoutEmpty => PresetLayout.Count == 0;
    public string PresetsCountText => string.Format(LocalizationManager.GetString("Presets_Count_Format"), PresetLayout.Count);
    public IAsyncRelayCommand<PresetViewModel> ApplyPresetCommand { get; private set; } = null!;
    public IRelayCommand<PresetViewModel> SelectPresetCommand { get; private set; } = null!;
    public IRelayCommand StartNewPresetCommand { get; private set; } = null!;
    public IRelayCommand<PresetViewModel> StartPresetRenameCommand { get; private set; } = null!;
    public IRelayCommand<PresetViewModel> StartPresetDuplicateCommand { get; private set; } = null!;
    public IAsyncRelayCommand<PresetViewModel> StartPresetUpdateCommand { get; private set; } = null!;
    public IAsyncRelayCommand<PresetViewModel> StartPresetDeleteCommand { get; private set; } = null!;

    private async Task LoadPresetsAsync(DeviceCardViewModel card)
    {
        if (_ownerProvider.GetCurrent() is not { } owner) return;
        var (vid, pid, key) = SettingsIdentity(card);
        var loaded = await _localStorage.RunOnStorageAsync(() =>
            (Presets: _localStorage.GetPresets(owner.Kind, owner.Id, vid, pid),
             Applied: _localStorage.GetAppliedPresets(owner.Kind, owner.Id, vid, pid)));
        if (!ReferenceEquals(card, _device)) return;
        // The applied preset is the one this owner has recorded for this device's key.
        var appliedId = loaded.Applied.FirstOrDefault(a => a.DeviceKey == key).PresetId;
        PresetLayout.Clear();
        foreach (var record in loaded.Presets ?? [])
            PresetLayout.Add(new PresetViewModel
            {
                Id = record.Id, Name = record.Name, Description = record.Description,
                IsDefault = record.IsDefault, IsSelected = record.Id == appliedId,
            });
        // A reload shows stored state, so the selected preset comes from the fresh rows and
        // unsaved changes are cleared.
        _selectedPreset = PresetLayout.FirstOrDefault(p => p.IsSelected);
        _hasUnsavedPresetChanges = false;
        RaisePresets();
    }

    private void RaisePresets()
    {
        OnPropertyChanged(nameof(IsPresetLayoutEmpty));
        OnPropertyChanged(nameof(PresetsCountText));
        OnPropertyChanged(nameof(FilteredSavePresets));
        OnPropertyChanged(nameof(PresetsCountLabel));
    }

    private void RequestPresetSwitch(PresetViewModel? preset)
    {
        // Choosing the current preset does nothing. With unsaved changes, the target is parked and
        // the unsaved-changes dialog opens; Save or Discard there then applies the parked preset.
        if (preset is null || ReferenceEquals(preset, _selectedPreset)) return;
        if (_hasUnsavedPresetChanges && _selectedPreset is not null)
        {
            _pendingPresetSwitch = preset;
            _unsavedChangesReason = UnsavedChangesReason.SwitchingPreset;
            IsUnsavedChangesOpen = true;
            return;
        }
        _ = ApplyPresetCommand.ExecuteAsync(preset);
    }

    /// <summary>The preset's snapshot becomes the device's settings, which are then written to it.</summary>
    private async Task ApplyPresetAsync(PresetViewModel? preset)
    {
        // The choice is stored before the rows are marked. Under _loadGate, the device state is
        // reloaded from storage without resetting unset values, and it is pushed only when the
        // card is connected. The gate is released even if either step throws.
        if (preset is null || _device is not { } card || _ownerProvider.GetCurrent() is not { } owner) return;
        var (vid, pid, key) = SettingsIdentity(card);
        await _localStorage.RunOnStorageAsync(() => _localStorage.SetAppliedPreset(owner.Kind, owner.Id, vid, pid, key, preset.Id));
        foreach (var p in PresetLayout) p.IsSelected = ReferenceEquals(p, preset);
        await _loadGate.WaitAsync();
        try
        {
            await LoadDeviceStateAsync(card, resetWhenUnset: false);
            if (card.Connected) await PushDeviceStateAsync(pushActuation: true, false, DeviceApplyAspects.All, null);
        }
        finally
        {
            _loadGate.Release();
        }
        // The selected preset is found by id among the current rows, so it is still found if the
        // rows were replaced while awaiting.
        _selectedPreset = PresetLayout.FirstOrDefault(p => p.Id == preset.Id);
        if (_selectedPreset is not null) _selectedPreset.IsSelected = true;
        _hasUnsavedPresetChanges = false;
    }

    private async Task UpdatePresetAsync(PresetViewModel? preset)
    {
        if (preset is null || _device is not { } card || _ownerProvider.GetCurrent() is not { } owner) return;
        var (vid, pid, key) = SettingsIdentity(card);
        // The preset's stored snapshot takes the device's current settings. Unsaved changes clear
        // only when this is the selected preset.
        await _localStorage.RunOnStorageAsync(() => _localStorage.CapturePresetSnapshot(preset.Id, owner.Kind, owner.Id, vid, pid, key));
        preset.IsKebabMenuOpen = false;
        if (ReferenceEquals(preset, _selectedPreset)) _hasUnsavedPresetChanges = false;
    }

    private async Task DeletePresetAsync(PresetViewModel? preset)
    {
        if (preset is null) return;
        await _localStorage.RunOnStorageAsync(() => _localStorage.DeletePreset(preset.Id));
        PresetLayout.Remove(preset);
        // Deleting the selected preset leaves no preset selected and no unsaved changes pending.
        if (ReferenceEquals(preset, _selectedPreset)) { _selectedPreset = null; _hasUnsavedPresetChanges = false; }
        RaisePresets();
    }

    // New / rename / duplicate dialog.

    private string _newPresetName = string.Empty;
    public bool IsNewPresetOpen
    {
        get => _isNewPresetOpen;
        set => SetProperty(ref _isNewPresetOpen, value);
    }

    public string NewPresetName
    {
        get => _newPresetName;
        set
        {
            // Longer names are cut to NewPresetNameMaxLength before they are stored, so the
            // counter never goes past the limit; a 40-character paste against a limit of 32 keeps
            // its first 32 characters.
            if (SetProperty(ref _newPresetName, value.Length > NewPresetNameMaxLength ? value[..NewPresetNameMaxLength] : value))
                OnPropertyChanged(nameof(NewPresetNameCounter));
        }
    }

    public string NewPresetNameCounter => $"{NewPresetName.Length}/{NewPresetNameMaxLength}";
    public bool NewPresetSetAsDefault { get => _newPresetSetAsDefault; set => SetProperty(ref _newPresetSetAsDefault, value); }
    public bool IsSetAsDefaultLocked { get => _isSetAsDefaultLocked; private set => SetProperty(ref _isSetAsDefaultLocked, value); }
    /// <summary>
    /// Each text key is the prefix plus the mode's enum name, so every PresetDialogMode needs its
    /// own Title, Subtitle and Action strings.
    /// </summary>
    public string PresetDialogTitle => LocalizationManager.GetString("NewPreset_Title_" + _presetDialogMode);
    public string PresetDialogSubtitle => LocalizationManager.GetString("NewPreset_Subtitle_" + _presetDialogMode);
    public string PresetDialogActionLabel => LocalizationManager.GetString("NewPreset_Action_" + _presetDialogMode);
    public IAsyncRelayCommand ConfirmNewPresetCommand { get; private set; } = null!;
    public IRelayCommand CancelNewPresetCommand { get; private set; } = null!;

    private void OpenPresetDialog(PresetDialogMode mode, PresetViewModel? source)
    {
        // Rename and duplicate need a source preset, while create takes none. Only rename prefills
        // the name. The two ids record which preset to rename or copy, and are 0 otherwise.
        if (mode != PresetDialogMode.Create && source is null) return;
        if (source is not null) source.IsKebabMenuOpen = false;
        _presetDialogMode = mode;
        _editingPresetId = mode == PresetDialogMode.Edit ? source!.Id : 0;
        _duplicatingSourcePresetId = mode == PresetDialogMode.Duplicate ? source!.Id : 0;
        NewPresetName = mode == PresetDialogMode.Edit ? source!.Name : string.Empty;
        // The first preset of a device is its default.
        IsSetAsDefaultLocked = PresetLayout.Count == 0 || (mode == PresetDialogMode.Edit && source!.IsDefault);
        // The box is locked when the device has no presets yet, or when renaming the default
        // preset. It starts checked exactly when locked.
        NewPresetSetAsDefault = IsSetAsDefaultLocked;
        OnPropertyChanged(nameof(PresetDialogTitle));
        OnPropertyChanged(nameof(PresetDialogSubtitle));
        OnPropertyChanged(nameof(PresetDialogActionLabel));
        IsNewPresetOpen = true;
    }

    private async Task ConfirmPresetDialogAsync()
    {
        // A blank or whitespace name falls back to the localized default name. The dialog state is
        // copied into locals, so the storage delegate uses the values from the moment of
        // confirming.
        var name = NewPresetName.Trim();
        if (name.Length == 0) name = LocalizationManager.GetString(DefaultPresetNameKey);
        if (_device is not { } card || _ownerProvider.GetCurrent() is not { } owner) { IsNewPresetOpen = false; return; }
        var (vid, pid, key) = SettingsIdentity(card);
        var isDefault = NewPresetSetAsDefault;
        var mode = _presetDialogMode;
        var editingId = _editingPresetId;
        var sourceId = _duplicatingSourcePresetId;
        await _localStorage.RunOnStorageAsync(() =>
        {
            if (mode == PresetDialogMode.Edit)
            {
                _localStorage.RenamePreset(editingId, name);
                if (isDefault) _localStorage.SetDefaultPreset(editingId);
                return;
            }
            // Create and duplicate both save a new record first. Create then fills it with a
            // snapshot of the device's current settings.
            var id = _localStorage.SavePreset(owner.Kind, owner.Id, vid, pid, new PresetRecord { Name = name, IsDefault = isDefault });
            if (mode == PresetDialogMode.Create)
            {
                _localStorage.CapturePresetSnapshot(id, owner.Kind, owner.Id, vid, pid, key);
                return;
            }
            // A duplicate takes the source's configuration through the same builder and applier
            // that carry presets to and from the server.
            var idsByUid = _localStorage.GetMacroIdsByUid(owner.Kind, owner.Id);
            // The builder gets the macro map with keys and values swapped, while the applier gets
            // it as read. The configuration is serialized and parsed so the applier receives a
            // JsonElement, and the document is disposed when the delegate ends.
            var configuration = new PresetConfigurationBuilder(_localStorage).Build(sourceId, idsByUid.ToDictionary(p => p.Value, p => p.Key));
            using var json = JsonDocument.Parse(JsonSerializer.Serialize(configuration));
            new PresetConfigurationApplier(_localStorage).Apply(id, json.RootElement, idsByUid);
        });
        IsNewPresetOpen = false;
        // The list is reloaded from storage, so a new or renamed preset appears with its stored
        // name and default flag.
        await LoadPresetsAsync(card);
    }

    // Save-into-preset dialog.

    private string _savePresetSearchQuery = string.Empty;
    public bool IsSavePresetOpen
    {
        get => _isSavePresetOpen;
        set => SetProperty(ref _isSavePresetOpen, value);
    }

    public IRelayCommand OpenSavePresetCommand { get; private set; } = null!;
    public IRelayCommand<PresetViewModel> SelectSavePresetTargetCommand { get; private set; } = null!;
    public IAsyncRelayCommand ConfirmSavePresetCommand { get; private set; } = null!;
    public IRelayCommand CancelSavePresetCommand { get; private set; } = null!;

    public string SavePresetSearchQuery
    {
        get => _savePresetSearchQuery;
        set { if (SetProperty(ref _savePresetSearchQuery, value)) OnPropertyChanged(nameof(FilteredSavePresets)); }
    }

    /// <summary>
    /// Presets are filtered by the trimmed query, ignoring case in the current culture. A new list
    /// is built on each read, which the query setter and RaisePresets trigger.
    /// </summary>
    public IReadOnlyList<PresetViewModel> FilteredSavePresets => PresetLayout
        .Where(p => string.IsNullOrWhiteSpace(SavePresetSearchQuery) || p.Name.Contains(SavePresetSearchQuery.Trim(), StringComparison.CurrentCultureIgnoreCase))
        .ToList();

    public string PresetsCountLabel => string.Format(LocalizationManager.GetString("SavePreset_Count_Format"), PresetLayout.Count);

    private void SelectSavePresetTarget(PresetViewModel? preset)
    {
        // Exactly one row, or none for null, is flagged as the save target.
        _savePresetTarget = preset;
        foreach (var p in PresetLayout) p.IsSaveTarget = ReferenceEquals(p, preset);
    }

    private async Task ConfirmSavePresetAsync()
    {
        // Confirming without a target only closes the dialog. Either way the target is cleared, so
        // the next opening starts without one.
        if (_savePresetTarget is { } target) await UpdatePresetAsync(target);
        SelectSavePresetTarget(null);
        IsSavePresetOpen = false;
    }

    // Unsaved-changes dialog.

    public bool IsUnsavedChangesOpen
    {
        get => _isUnsavedChangesOpen;
        set => SetProperty(ref _isUnsavedChangesOpen, value);
    }

    public string UnsavedChangesBody => string.Format(LocalizationManager.GetString("UnsavedChanges_Body_Format"), _selectedPreset?.Name ?? string.Empty);
    public IAsyncRelayCommand DiscardUnsavedChangesCommand { get; private set; } = null!;
    public IAsyncRelayCommand SaveUnsavedChangesCommand { get; private set; } = null!;
    public IRelayCommand CancelUnsavedChangesCommand { get; private set; } = null!;

    private async Task ResolveUnsavedChangesAsync(bool save)
    {
        // The dialog closes first. Save copies the current settings into the selected preset;
        // discard stores nothing, and the unsaved flag clears either way. The held action then
        // runs: the parked preset is applied, or BackRequested is raised.
        IsUnsavedChangesOpen = false;
        if (save && _selectedPreset is { } selected) await UpdatePresetAsync(selected);
        _hasUnsavedPresetChanges = false;
        if (_unsavedChangesReason == UnsavedChangesReason.SwitchingPreset && _pendingPresetSwitch is { } next)
        {
            _pendingPresetSwitch = null;
            await ApplyPresetCommand.ExecuteAsync(next);
        }
        else if (_unsavedChangesReason == UnsavedChangesReason.LeavingView)
        {
            BackRequested?.Invoke();
        }
    }

    // ── Firmware ────────────────────────────────────────────────────────

    public string FirmwareVersionText => PlaceholderFirmwareVersion;
    public bool IsUpdating => false;
    public IRelayCommand CheckForUpdatesCommand { get; private set; } = null!;

    // ── Extended keys ───────────────────────────────────────────────────

    public ObservableCollection<ExtendedKeyRowViewModel> ExtendedKeys { get; } = [];
    public ObservableCollection<SocdPriorityOptionViewModel> SocdPriorityOptions { get; } = [];

    private async Task LoadExtendedKeysAsync(DeviceCardViewModel card)
    {
        ExtendedKeys.Clear();
        _extendedKeysInfo = null;
        // Only connected devices with extended keys are read. The generation counter drops answers
        // from earlier calls, so a load started while another awaits makes the older one stale.
        if (!card.SupportsExtendedKeys || !card.Connected) return;
        var generation = ++_extendedKeysLoadGeneration;
        var info = await _usbHidDeviceService.GetExtendedKeysAsync(card.VendorId, card.ProductId);
        if (generation != _extendedKeysLoadGeneration || !ReferenceEquals(card, _device)) return;
        _extendedKeysInfo = info;
        _extendedKeysSupported = info?.Supported;
        foreach (var record in info?.Entries ?? [])
        {
            // Key 2 shows nothing when the record has no second slot, and the time text appears
            // only for a positive time.
            ExtendedKeys.Add(new ExtendedKeyRowViewModel
            {
                Record = record,
                Key1Label = $"#{record.Slot1}",
                Key2Label = record.Slot2 == ExtendedKeyRecord.NoSlot ? null : $"#{record.Slot2}",
                BadgeText = LocalizationManager.GetString("ExtendedKeys_Mode_" + record.Mode),
                BadgeBrush = ExtendedKeyRowViewModel.BadgeBrushFor(record.Mode),
                ParameterText = record.TimeMs > 0 ? $"{record.TimeMs} ms" : null,
                HoldLabel = ExtendedKeyOutputLabel(record.HoldKey),
                TapLabel = ExtendedKeyOutputLabel(record.TapKey),
                DeleteCommand = new RelayCommand<ExtendedKeyRowViewModel>(DeleteExtendedKey),
            });
        }
        SocdPriorityOptions.Clear();
        // The options are rebuilt with the current priority marked, and each option's callback
        // sets _socdPriority.
        foreach (var priority in new[] { SocdPriority.LastInput, SocdPriority.MutualCancel, SocdPriority.Key1, SocdPriority.Key2 })
            SocdPriorityOptions.Add(new SocdPriorityOptionViewModel(priority, o => _socdPriority = o.Priority) { IsSelected = priority == _socdPriority });
    }

    private const int ExtendedKeyEditorMaxTimeMs = 1000;
    private int _extendedKeyEditorTimeMs;

    /// <summary>The extended-key editor's time, for the entry it writes next.</summary>
    public int ExtendedKeyEditorTimeMs
    {
        get => _extendedKeyEditorTimeMs;
        private set => SetProperty(ref _extendedKeyEditorTimeMs, value);
    }

    /// <summary>
    /// Maps 0..1 onto 0 to 1000 ms, rounded, after clamping the fraction: 0.25 gives 250, and 1.5
    /// gives 1000.
    /// </summary>
    public void SetExtendedKeyEditorTimeFromFraction(double fraction) =>
        ExtendedKeyEditorTimeMs = (int)Math.Round(Math.Clamp(fraction, 0, 1) * ExtendedKeyEditorMaxTimeMs);
}

/// <summary>The recorder's captured steps, shown under the macro editor.</summary>
public sealed class MacroRecorderViewModel
{
    /// <summary>
    /// InspectMacro fills these steps, and LoadMacrosAsync clears them on reload.
    /// </summary>
    public ObservableCollection<RecordedStepViewModel> Steps { get; } = [];
}
