/*
 * Loads the shown device's page state from the current owner's stored settings, stores UI edits,
 * and writes the edited aspects to the device. LoadDeviceAsync holds _loadGate, skips stale
 * requests by generation, and calls LoadDeviceStateAsync. That method fills the RGB, DPI,
 * report-rate, mouse-setting and button-binding state, and returns flags naming the aspects that
 * had stored values. Each edit handler stores its value through SaveAndPushAsync, which then
 * writes only that aspect while the card is busy. ReapplyOnConnectAsync borrows the shared page
 * state to push another card's settings, then restores the shown card. The bitmap cache is static
 * and shared by every instance.
 */
using System.Collections.ObjectModel;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using RenlaNor.App.Models;
using RenlaNor.App.Models.Settings;
using RenlaNor.App.Services;
using RenlaNor.GrpcDependencies.Device;

namespace RenlaNor.App.ViewModels;

/// <summary>
/// Construction, the device being shown, and the state the device writes are built from: RGB,
/// DPI ladder, report rate, mouse settings and button bindings. One instance serves every card;
/// SetDevice loads a card's stored state, and ReapplyOnConnectAsync writes any card's stored
/// state to its device.
/// </summary>
public partial class DeviceDetailsViewModel
{
    /// <summary>
    /// The four report rates offered as options. A stored or default rate outside this list selects
    /// no option, but _reportRateKnown is still set, because it only tests the rate for null.
    /// </summary>
    private static readonly int[] PollingRatesHz = [125, 250, 500, 1000];

    /// <summary>App effect bytes the device services map to their own modes; 0xED is off.</summary>
    private const byte AppEffectRainbowBreathing = 0;
    private const byte AppEffectOff = 0xED;
    /// <summary>
    /// Each row holds a settings key, the effect byte written to the device, and the colour,
    /// brightness and speed flags given to that effect's view model. RgbEffects is built in this
    /// order, so index 0, Static, is the fallback selection. BuildLedConfig looks up the byte by
    /// key.
    /// </summary>
    private static readonly (string Key, byte Effect, bool Color, bool Brightness, bool Speed)[] EffectDefinitions =
    [
        ("Static", 4, true, true, false),
        ("Breathing", 1, true, true, true),
        ("Neon", 2, false, true, true),
        ("ColorCycle", 3, false, true, true),
        ("Wave", 5, false, true, true),
    ];

    /// <summary>
    /// Bindings are stored as flat keys: "button.3" holds button 3's action and "button.3.macro"
    /// its macro id. The parser in LoadDeviceStateAsync depends on exactly this shape.
    /// </summary>
    private const string ButtonSettingPrefix = "button.";
    private const string ButtonMacroSuffix = ".macro";

    /// <summary>
    /// Serialises loads and reapplies, so two runs of LoadDeviceStateAsync never interleave their
    /// clears and adds on the shared collections.
    /// </summary>
    private readonly SemaphoreSlim _loadGate = new(1, 1);
    /// <summary>
    /// Keyed by hardware identity (vendor id, product id, device key), not by the settings
    /// identity. It holds the last stage the App set or saw, so a differing stage from the service
    /// can be recognised as changed on the device itself.
    /// </summary>
    private readonly Dictionary<(int Vid, int Pid, string Key), int> _assertedDpiStage = new();
    private readonly Dictionary<(int Vid, int Pid, string Key), int> _assertedReportRate = new();
    /// <summary>
    /// In-memory bindings and macro ids for the shown card only. They are cleared when the card
    /// changes and replaced when stored bindings load.
    /// </summary>
    private readonly Dictionary<MouseButton, MouseButtonAction> _buttonBindings = new();
    private readonly Dictionary<MouseButton, int> _buttonMacros = new();
    private bool _isRgbEnabled = true;

    public DeviceDetailsViewModel(
        IUsbHidDeviceService usbHidDeviceService,
        LocalStorageService localStorage,
        ISettingsRepository settings,
        ICurrentOwnerProvider ownerProvider,
        IAudioEndpointService audioEndpoints,
        ILogger<DeviceDetailsViewModel> logger,
        ISettingsSyncService? settingsSync = null)
    {
        _usbHidDeviceService = usbHidDeviceService;
        _localStorage = localStorage;
        _settings = settings;
        _ownerProvider = ownerProvider;
        _audioEndpoints = audioEndpoints;
        _settingsSync = settingsSync;
        _logger = logger;
        _macrosGroup = new ButtonActionGroupViewModel
        {
            TitleKey = MacrosOptionsGroupName,
            Title = LocalizationManager.GetString(MacrosOptionsGroupName),
        };
        InitializeSectionCommands();
        // The handler runs on the UI thread and ignores events for any device other than the shown
        // one.
        _usbHidDeviceService.DpiStageChanged += OnDeviceDpiStageChanged;
    }

    // ── The device ──────────────────────────────────────────────────────

    public DeviceCardViewModel? Device => _device;
    /// <summary>The current device under the names the section views use.</summary>
    public DeviceCardViewModel? SelectedDevice => _device;
    public DeviceCardViewModel? DeviceState => _device;

    /// <summary>
    /// Needs both a live connection and catalogue support. A disconnected configurable device reads
    /// false.
    /// </summary>
    public bool IsDeviceConfigurable => _device is { Connected: true, SupportsConfiguration: true };
    /// <summary>
    /// A device counts as a keyboard if its type label contains "keyboard" in any case, or if its
    /// name has keyboard art. A null name is looked up as empty.
    /// </summary>
    public bool IsKeyboardDevice => _device is { } d
        && (d.DeviceTypeLabel.Contains("keyboard", StringComparison.OrdinalIgnoreCase)
            || RgbKeyboardArtCatalog.For(d.Name ?? string.Empty) is not null);
    public bool IsRgbSupported => _device?.SupportsRgb == true;
    /// <summary>
    /// Each pair below returns the same value under two names.
    /// </summary>
    public bool HasRgbLighting => IsRgbSupported;
    public bool IsButtonRemapSupported => _device?.SupportsButtonRemap == true;
    public bool IsButtonRemappingSupported => IsButtonRemapSupported;
    public bool HasButtonDebounce => ButtonDebounceSetting is not null;
    public bool IsButtonDebounceSupported => HasButtonDebounce;
    public bool HasLiftOffDistance => LiftOffSetting is not null;
    public bool IsLiftOffVisible => HasLiftOffDistance;

    /// <summary>Loads a card into the page (fed by Home's details request).</summary>
    public Task SetDevice(DeviceCardViewModel card) => LoadDeviceAsync(card);

    private async Task LoadDeviceAsync(DeviceCardViewModel card)
    {
        // The number is taken before waiting on the gate. A later SetDevice or ClearDeviceForExit
        // bumps the counter, so a load queued behind a busy one gives up. Example: A (5) is
        // loading while B (6) and C (7) wait; B sees 6 ≠ 7 and returns, and only C loads.
        var generation = ++_setDeviceGeneration;
        await _loadGate.WaitAsync();
        try
        {
            if (generation != _setDeviceGeneration) return;
            // resetWhenUnset is false and nothing is pushed, so the returned flags are not used
            // here.
            await LoadDeviceStateAsync(card, resetWhenUnset: false);
        }
        finally
        {
            _loadGate.Release();
        }
    }

    /// <summary>
    /// Builds the page state for <paramref name="card"/> from the current owner's stored settings,
    /// falling back to the catalogue defaults. Returns which aspects had stored values.
    /// </summary>
    private async Task<DeviceApplyAspects> LoadDeviceStateAsync(DeviceCardViewModel card, bool resetWhenUnset)
    {
        // Per-device state is cleared only when switching to a different card. Reloading the same
        // card, on an owner change or a reapply, keeps the known flags and the in-memory bindings.
        if (!ReferenceEquals(_device, card))
        {
            _device = card;
            // Per-device state does not carry from one card to the next.
            _dpiStageKnown = false;
            _reportRateKnown = false;
            _selectedHotspot = null;
            _deviceOnlyBitmap = null;
            _buttonBindings.Clear();
            _buttonMacros.Clear();
            _macroBindingsBySlot = null;
            _appliedMacroSlots = null;
        }

        // These are the settings identity. The service calls further down use the card's hardware
        // ids instead.
        var (vid, pid, key) = SettingsIdentity(card);
        var stored = DeviceApplyAspects.None;

        // RGB effects, with the stored per-effect values on top of the catalogue defaults.
        var rgb = await _settings.LoadRgbAsync(vid, pid, key);
        // With resetWhenUnset, Led is reported as stored even when nothing was saved, so the
        // caller's push includes the LED aspect.
        if (rgb is not null || resetWhenUnset) stored |= DeviceApplyAspects.Led;
        RgbEffects.Clear();
        var defaults = card.Defaults;
        foreach (var (effectKey, _, color, brightness, speed) in EffectDefinitions)
        {
            var effect = new RgbEffectSettingsViewModel(effectKey, "RgbEffect_" + effectKey, color, brightness, speed,
                e => SelectRgbEffect(e.EffectKey), onColorApplied: _ => OnRgbEdited());
            var saved = rgb?.Effects.GetValueOrDefault(effectKey);
            // Order of precedence for each value: saved per-effect value, then catalogue default,
            // then fallback constant. Example: no saved brightness and a catalogue default of 80
            // gives 80.
            effect.SelectedHexColor = saved?.Hex ?? defaults?.RgbColorHex ?? FallbackRgbColorHex;
            effect.Brightness = saved?.Brightness ?? defaults?.RgbBrightness ?? FallbackRgbBrightness;
            effect.Speed = saved?.Speed ?? defaults?.RgbSpeed ?? FallbackRgbSpeed;
            if (effect.SupportsRainbow) effect.IsRainbow = saved?.IsRainbow ?? false;
            // The slider handler is attached after the initial values are set, so loading does not
            // start a debounced save.
            effect.PropertyChanged += OnRgbSliderChanged;
            RgbEffects.Add(effect);
        }
        var selectedKey = rgb?.SelectedEffectKey ?? defaults?.RgbEffect;
        // The legacy key becomes "Wave" only when no current effect uses that key.
        if (selectedKey == LegacyMouseWaveKey && RgbEffects.All(e => e.EffectKey != selectedKey)) selectedKey = "Wave";
        // A missing or unknown key falls back to the first definition.
        _selectedEffect = RgbEffects.FirstOrDefault(e => e.EffectKey == selectedKey) ?? RgbEffects[0];
        foreach (var e in RgbEffects) e.IsSelected = ReferenceEquals(e, _selectedEffect);
        _isRgbEnabled = rgb?.IsEnabled ?? defaults?.RgbEnabled ?? true;

        // DPI ladder: stored stages, else the catalogue's.
        var ladder = await _settings.LoadDpiPresetsAsync(vid, pid, key);
        var activeStage = await _settings.LoadActiveDpiStageAsync(vid, pid, key);
        // Only a non-empty stored ladder counts as stored. An empty stored list falls back to the
        // catalogue stages.
        if (ladder is { Stages.Count: > 0 }) stored |= DeviceApplyAspects.DpiStages;
        DpiPresets.Clear();
        // Stored stages are sorted and then renumbered by position, because each preset takes
        // DpiPresets.Count as its index. Stored indices 0, 2, 5 become 0, 1, 2. Catalogue stages
        // take colours cycling through the default palette.
        var stages = ladder is { Stages.Count: > 0 }
            ? ladder.Stages.OrderBy(s => s.StageIndex).Select(s => (s.DpiValue, s.R, s.G, s.B))
            : card.DpiStages.Select((dpi, i) => (dpi, StageColor(i).R, StageColor(i).G, StageColor(i).B));
        foreach (var (dpi, r, g, b) in stages)
            DpiPresets.Add(new DpiPresetViewModel(DpiPresets.Count, dpi, r, g, b, ActivateDpiPreset, isInteractive: true));
        // A stage the device reported that the App did not know yet (changed on the device) is stored and shown;
        // otherwise the stored one wins, e.g. an applied preset's.
        var deviceId = (Vid: card.VendorId, Pid: card.ProductId, Key: card.DeviceKey ?? string.Empty);
        // The device's reported stage wins only if it lies inside the ladder and differs from the
        // last asserted one. Example: asserted 1, reported 3: stage 3 is asserted, saved and
        // shown. Reported 1: the stored stage is kept.
        if (_usbHidDeviceService.TryGetLastDpiStage(deviceId.Vid, deviceId.Pid, deviceId.Key, out var last)
            && last < DpiPresets.Count && (!_assertedDpiStage.TryGetValue(deviceId, out var known) || known != last))
        {
            NoteAssertedDpiStage(card, last);
            activeStage = last;
            await _settings.SaveActiveDpiStageAsync(vid, pid, key, last);
        }
        // A missing or out-of-range stage leaves every preset's selection as constructed and does
        // not set _dpiStageKnown.
        if (activeStage is int stage && stage >= 0 && stage < DpiPresets.Count)
        {
            _dpiStageKnown = true;
            foreach (var p in DpiPresets) p.IsSelected = p.StageIndex == stage;
        }
        // Renumbers the presets and sets whether each can be removed, against the catalogue's
        // minimum slot count.
        RefreshDpiRemovable();

        // Report rate.
        var rate = await _settings.LoadPollingRateAsync(vid, pid, key);
        if (rate is not null) stored |= DeviceApplyAspects.ReportRate;
        // The catalogue default selects an option, but it does not set the ReportRate flag.
        rate ??= card.Defaults?.ReportRateHz;
        PollingRateOptions.Clear();
        foreach (var hz in PollingRatesHz)
            PollingRateOptions.Add(new PollingRateOptionViewModel(hz, SelectPollingRate) { IsSelected = hz == rate });
        _reportRateKnown = rate is not null;

        // Mouse settings the catalogue names.
        var mouse = await _settings.LoadMouseSettingsAsync(vid, pid, key);
        if (mouse is not null) stored |= DeviceApplyAspects.Settings;
        // Each setting is null when the card's catalogue does not list it. The views test
        // HasButtonDebounce and HasLiftOffDistance for that.
        ButtonDebounceSetting = CreateSetting(card, "ButtonDebounce", mouse?.ButtonDebounce ?? defaults?.ButtonDebounceMs);
        LiftOffSetting = CreateSetting(card, "LiftOffDistance", mouse?.LiftOffDistance ?? defaults?.LiftOffDistanceMm);
        await LoadAppPreferencesAsync();

        // Button bindings, stored as device settings.
        if (_localStorage.RunOnStorageAsync(() => CurrentOwnerSettings(card)) is { } bindingsTask
            && await bindingsTask is { } values)
        {
            _buttonBindings.Clear();
            _buttonMacros.Clear();
            foreach (var (settingKey, value) in values)
            {
                if (!settingKey.StartsWith(ButtonSettingPrefix)) continue;
                var rest = settingKey[ButtonSettingPrefix.Length..];
                // An integer remainder is an action; a remainder ending in ".macro" is a macro id.
                // Any other key under the prefix is ignored. Stored doubles are truncated to int.
                if (int.TryParse(rest, out var button))
                    _buttonBindings[(MouseButton)button] = (MouseButtonAction)(int)value;
                else if (rest.EndsWith(ButtonMacroSuffix) && int.TryParse(rest[..^ButtonMacroSuffix.Length], out button))
                    _buttonMacros[(MouseButton)button] = (int)value;
            }
            // Only actions set the Buttons flag; macro ids alone do not.
            if (_buttonBindings.Count > 0) stored |= DeviceApplyAspects.Buttons;
        }

        LoadSectionsForDevice(card);
        // Macro bindings are written with their macros, so the list is in before any write.
        await LoadMacrosAsync(card);
        RaiseDeviceChanged();
        return stored;
    }

    /// <summary>
    /// Null when no owner is signed in; the caller then treats bindings as absent.
    /// </summary>
    private Dictionary<string, double>? CurrentOwnerSettings(DeviceCardViewModel card)
    {
        if (_ownerProvider.GetCurrent() is not { } owner) return null;
        var (vid, pid, key) = SettingsIdentity(card);
        return _localStorage.GetDeviceSettings(owner.Kind, owner.Id, vid, pid, key);
    }

    /// <summary>
    /// Each settings id replaces the hardware id only when it is positive. A SettingsVendorId of 0
    /// falls back to VendorId, and a null key becomes empty.
    /// </summary>
    private static (int Vid, int Pid, string Key) SettingsIdentity(DeviceCardViewModel card) =>
        (card.SettingsVendorId > 0 ? card.SettingsVendorId : card.VendorId,
         card.SettingsProductId > 0 ? card.SettingsProductId : card.ProductId,
         card.SettingsDeviceKey ?? string.Empty);

    /// <summary>
    /// Returns null when the card does not list the key or the factory knows no such setting. A
    /// stored value is clamped to the setting's range: with a 2..3 range, 5 becomes 3.
    /// </summary>
    private static MouseSettingViewModel? CreateSetting(DeviceCardViewModel card, string key, double? value)
    {
        if (!card.SupportedMouseSettings.Contains(key) || MouseSettingViewModel.Create(key) is not { } setting)
            return null;
        if (value is { } v) setting.Value = Math.Clamp(v, setting.Min, setting.Max);
        return setting;
    }

    /// <summary>
    /// Wraps around the palette: the index equal to its count maps back to colour 0.
    /// </summary>
    private static Color StageColor(int index) => Color.Parse(
        RgbEffectSettingsViewModel.DefaultPresetColors[index % RgbEffectSettingsViewModel.DefaultPresetColors.Count]);

    /// <summary>
    /// Writes a card's stored settings to its device after it (re)connects. The shown card's page
    /// state is rebuilt afterwards, so a reconnect of another card leaves the page as it was.
    /// </summary>
    public async Task ReapplyOnConnectAsync(DeviceCardViewModel card, bool resetWhenUnset)
    {
        // There is no generation check here, so a reapply always runs. LoadDeviceStateAsync points
        // _device at the reconnecting card, which is why the shown card is captured first.
        await _loadGate.WaitAsync();
        var shown = _device;
        try
        {
            var stored = await LoadDeviceStateAsync(card, resetWhenUnset);
            // The returned flags decide which aspects the push treats as stored. Actuation is
            // included, unlike on a single edit.
            await PushDeviceStateAsync(pushActuation: true, resetWhenUnset, stored, null);
        }
        catch (Exception ex)
        {
            // Errors are logged and not rethrown, so the shown card is still restored below.
            _logger.LogError(ex, "Re-applying settings to {Device} failed.", card.Name);
        }
        finally
        {
            try
            {
                // Restores the page if another card was shown. If nothing was shown, the
                // reconnected card stays loaded. The inner finally releases the gate even if this
                // reload throws.
                if (shown is not null && !ReferenceEquals(shown, card))
                    await LoadDeviceStateAsync(shown, resetWhenUnset: false);
            }
            finally
            {
                _loadGate.Release();
            }
        }
    }

    /// <summary>Another owner's settings apply from now on: the shown card is reloaded under it.</summary>
    public void OnOwnerChanged(SettingsOwner? owner)
    {
        _displayedRgbOwner = owner;
        // Goes through the generation check, so a newer SetDevice that is queued supersedes this
        // reload.
        if (_device is { } card)
            _ = LoadDeviceAsync(card);
    }

    /// <summary>Leaves the page without a device, e.g. when the session ends.</summary>
    public void ClearDeviceForExit()
    {
        // Bumping the generation makes any queued load return without setting a device.
        ++_setDeviceGeneration;
        _device = null!;
        CloseAllDialogs();
        RaiseDeviceChanged();
    }

    /// <summary>
    /// Caches the decode task per path, so concurrent callers share one load. A null result for a
    /// path is cached like any other.
    /// </summary>
    private static readonly Dictionary<string, Task<Bitmap?>> DeviceOnlyBitmaps = new();

    /// <summary>Decodes a device-only image ahead of the page opening; null for a missing asset.</summary>
    public static Task<Bitmap?> PrewarmDeviceOnlyBitmapAsync(string? path)
    {
        if (string.IsNullOrEmpty(path)) return Task.FromResult<Bitmap?>(null);
        lock (DeviceOnlyBitmaps)
        {
            // The lock only covers lookup and insertion; decoding runs on the thread pool outside
            // it.
            if (!DeviceOnlyBitmaps.TryGetValue(path, out var task))
                DeviceOnlyBitmaps[path] = task = Task.Run(() => LoadBitmap(path));
            return task;
        }
    }

    private static Bitmap? LoadBitmap(string path)
    {
        try
        {
            var uri = path.StartsWith("avares://") ? new Uri(path) : new Uri("avares://RenlaNor.App" + (path.StartsWith('/') ? path : "/" + path));
            // SVGs and absent assets give null, and so does any exception while opening or
            // decoding.
            if (path.EndsWith(".svg", StringComparison.OrdinalIgnoreCase) || !AssetLoader.Exists(uri)) return null;
            using var stream = AssetLoader.Open(uri);
            return new Bitmap(stream);
        }
        catch (Exception)
        {
            return null;
        }
    }

    // ── RGB ─────────────────────────────────────────────────────────────

    public ObservableCollection<RgbEffectSettingsViewModel> RgbEffects { get; } = [];

    public bool IsRgbEnabled
    {
        get => _isRgbEnabled;
        set
        {
            // Only an actual change refreshes IsRandomLightingAvailable and stores and writes the
            // RGB state.
            if (SetProperty(ref _isRgbEnabled, value))
            {
                OnPropertyChanged(nameof(IsRandomLightingAvailable));
                OnRgbEdited();
            }
        }
    }

    public bool IsRandomLightingAvailable => IsRgbEnabled && RgbEffects.Count > 0;

    public IRelayCommand<string> SelectRgbEffectCommand { get; private set; } = null!;

    /// <summary>Selects an effect by key; "Random" picks an effect and a colour at random.</summary>
    private void SelectRgbEffect(string? key)
    {
        if (RgbEffects.Count == 0) return;
        RgbEffectSettingsViewModel? effect;
        if (key == "Random")
        {
            effect = RgbEffects[Random.Shared.Next(RgbEffects.Count)];
            // Next(0x1000000) yields any 24-bit value, formatted as six upper-case hex digits: 255
            // gives "#0000FF". Effects without a colour picker keep their colour.
            if (effect.HasColorPicker) effect.SelectedHexColor = $"#{Random.Shared.Next(0x1000000):X6}";
        }
        else
        {
            effect = RgbEffects.FirstOrDefault(e => e.EffectKey == key);
        }
        // An unknown key changes nothing and saves nothing.
        if (effect is null) return;
        _selectedEffect = effect;
        foreach (var e in RgbEffects) e.IsSelected = ReferenceEquals(e, effect);
        OnRgbEdited();
    }

    private void OnRgbEdited()
    {
        // Without a shown device the edit stays on the page and is not stored.
        if (_device is not { } card) return;
        var (vid, pid, key) = SettingsIdentity(card);
        // Snapshots every effect's values, not only the selected one's, so switching effects later
        // restores each one's own settings.
        var state = new RgbDeviceSettings(IsRgbEnabled, _selectedEffect?.EffectKey,
            RgbEffects.ToDictionary(e => e.EffectKey, e => new PerEffectSettings(e.SelectedHexColor, e.Brightness, e.Speed, e.IsRainbow)));
        // Fire and forget; SaveAndPushAsync logs any failure.
        _ = SaveAndPushAsync(() => _settings.SaveRgbAsync(vid, pid, key, state), DeviceApplyAspects.Led);
    }

    /// <summary>A brightness or speed drag is stored and written once it settles.</summary>
    private void OnRgbSliderChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is not (nameof(RgbEffectSettingsViewModel.Brightness) or nameof(RgbEffectSettingsViewModel.Speed))) return;
        // Each change cancels the pending delay, so only the last change inside
        // DeviceApplyDebounceMs is stored. With a 300 ms delay, drags at 0, 50 and 100 ms save
        // once, at about 400 ms.
        _sliderDebounceCts?.Cancel();
        _sliderDebounceCts = new CancellationTokenSource();
        _ = DebouncedRgbEditAsync(_sliderDebounceCts.Token);
    }

    private async Task DebouncedRgbEditAsync(CancellationToken token)
    {
        try { await Task.Delay(DeviceApplyDebounceMs, token); }
        catch (OperationCanceledException) { return; }
        OnRgbEdited();
    }

    /// <summary>(R, G, B, effect, brightness, speed) of the selected effect, brightness scaled to 0..255 and speed to the keyboards' 1..7.</summary>
    internal (byte R, byte G, byte B, byte Effect, byte Brightness, byte Speed) BuildLedConfig()
    {
        var effect = _selectedEffect;
        // Disabled RGB, or no selected effect, sends black with the off effect byte.
        if (!IsRgbEnabled || effect is null) return (0, 0, 0, AppEffectOff, 0, 0);
        var color = Color.TryParse(effect.SelectedHexColor, out var c) ? c : Color.Parse(FallbackRgbColorHex);
        // This lookup always succeeds, because RgbEffects is built only from EffectDefinitions.
        var code = EffectDefinitions.First(d => d.Key == effect.EffectKey).Effect;
        // Rainbow replaces the effect's own byte with 0.
        if (effect.SupportsRainbow && effect.IsRainbow) code = AppEffectRainbowBreathing;
        // Brightness 0..100 becomes 0..255, and Math.Round rounds halves to even: 50 gives 127.5,
        // then 128. Speed becomes 1..7: 0 gives 1, 50 gives 4, 25 gives 1 + round(1.5) = 3.
        return (color.R, color.G, color.B, code,
            (byte)Math.Round(Math.Clamp(effect.Brightness, 0, 100) * 2.55),
            (byte)(1 + Math.Round(Math.Clamp(effect.Speed, 0, 100) * 0.06)));
    }

    private async Task PushRgbToDeviceAsync()
    {
        if (_device is not { } d) return;
        var (r, g, b, effect, brightness, speed) = BuildLedConfig();
        // The write uses hardware ids, not the settings identity.
        await _usbHidDeviceService.SetDeviceLedColorAsync(d.VendorId, d.ProductId, d.DeviceKey ?? string.Empty,
            d.DeviceTypeLabel, r, g, b, effect, brightness, speed);
    }

    // ── DPI and report rate ─────────────────────────────────────────────

    public ObservableCollection<DpiPresetViewModel> DpiPresets { get; } = [];
    public ObservableCollection<PollingRateOptionViewModel> PollingRateOptions { get; } = [];

    private void ActivateDpiPreset(DpiPresetViewModel preset)
    {
        // Selection and the known flag update even without a device, so the page reflects the
        // click.
        foreach (var p in DpiPresets) p.IsSelected = ReferenceEquals(p, preset);
        _dpiStageKnown = true;
        if (_device is not { } card) return;
        var (vid, pid, key) = SettingsIdentity(card);
        // Stores only the active index; the DpiStages aspect is what the push writes.
        _ = SaveAndPushAsync(() => _settings.SaveActiveDpiStageAsync(vid, pid, key, preset.StageIndex), DeviceApplyAspects.DpiStages);
    }

    private void SelectPollingRate(PollingRateOptionViewModel option)
    {
        foreach (var o in PollingRateOptions) o.IsSelected = ReferenceEquals(o, option);
        // Marks the rate as known even if the option was not previously selected.
        _reportRateKnown = true;
        if (_device is not { } card) return;
        var (vid, pid, key) = SettingsIdentity(card);
        _ = SaveAndPushAsync(() => _settings.SavePollingRateAsync(vid, pid, key, option.Hz), DeviceApplyAspects.ReportRate);
    }

    private Task PersistDpiLadderAsync()
    {
        if (_device is not { } card) return Task.CompletedTask;
        var (vid, pid, key) = SettingsIdentity(card);
        // The ladder is saved in display order. StageIndex matches that order once
        // RefreshDpiRemovable has run.
        var ladder = new DpiPresetsSettings(DpiPresets.Select(p => new DpiPresetSetting(p.StageIndex, p.DpiValue, p.R, p.G, p.B)).ToList());
        return SaveAndPushAsync(() => _settings.SaveDpiPresetsAsync(vid, pid, key, ladder), DeviceApplyAspects.DpiStages);
    }

    private void RefreshDpiRemovable()
    {
        // The minimum is never below 1. With DpiSlotMin 3, a three-stage ladder can remove none,
        // while a four-stage ladder can remove any stage.
        var min = Math.Max(1, _device?.DpiSlotMin ?? 1);
        for (var i = 0; i < DpiPresets.Count; i++)
        {
            DpiPresets[i].StageIndex = i;
            DpiPresets[i].CanRemove = DpiPresets.Count > min;
        }
    }

    internal void NoteAssertedDpiStage(DeviceCardViewModel card, int stage)
    {
        // Keyed by hardware identity, to match DpiStageChange events and the service's last-stage
        // lookup.
        _assertedDpiStage[(card.VendorId, card.ProductId, card.DeviceKey ?? string.Empty)] = stage;
        // Only the shown card's known flag is set. Other cards keep just their dictionary entry.
        if (ReferenceEquals(card, _device)) _dpiStageKnown = true;
    }

    internal void NoteAssertedReportRate(DeviceCardViewModel card, int hz)
    {
        _assertedReportRate[(card.VendorId, card.ProductId, card.DeviceKey ?? string.Empty)] = hz;
        if (ReferenceEquals(card, _device)) _reportRateKnown = true;
    }

    /// <summary>A stage changed on the device shows on the open page.</summary>
    private void OnDeviceDpiStageChanged(object? sender, DpiStageChange e) => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
    {
        // _device is read when the posted action runs, not when the event fires. Events for other
        // devices, or for stages outside the ladder, are dropped.
        if (_device is not { } card || card.VendorId != e.VendorId || card.ProductId != e.ProductId
            || (card.DeviceKey ?? string.Empty) != e.DeviceKey || e.StageIndex >= DpiPresets.Count) return;
        _dpiStageKnown = true;
        foreach (var p in DpiPresets) p.IsSelected = p.StageIndex == e.StageIndex;
        RaiseCustomDpi();
        // Stored too, so that a preset made or saved now captures it.
        NoteAssertedDpiStage(card, e.StageIndex);
        var (vid, pid, key) = SettingsIdentity(card);
        // Stored without SaveAndPushAsync: the device already has this stage, so nothing is
        // written, the card is not marked busy and the preset is not marked changed.
        _ = _settings.SaveActiveDpiStageAsync(vid, pid, key, e.StageIndex);
    });

    // ── Mouse settings and button bindings ──────────────────────────────

    private MouseSettingViewModel? _buttonDebounceSetting;
    private MouseSettingViewModel? _liftOffSetting;

    /// <summary>Button debounce slider (the views name it so).</summary>
    public MouseSettingViewModel? ButtonDebounceSetting
    {
        get => _buttonDebounceSetting;
        private set
        {
            // The old slider is detached first, so a replaced slider stops saving.
            if (_buttonDebounceSetting is { } old) old.PropertyChanged -= OnMouseSettingChanged;
            if (SetProperty(ref _buttonDebounceSetting, value) && value is not null) value.PropertyChanged += OnMouseSettingChanged;
        }
    }

    public MouseSettingViewModel? LiftOffSetting
    {
        get => _liftOffSetting;
        private set
        {
            if (_liftOffSetting is { } old) old.PropertyChanged -= OnMouseSettingChanged;
            if (SetProperty(ref _liftOffSetting, value) && value is not null) value.PropertyChanged += OnMouseSettingChanged;
        }
    }

    private void OnMouseSettingChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Other property changes, the absence of a device and a load-time suppression all skip the
        // save.
        if (e.PropertyName != nameof(MouseSettingViewModel.Value) || _device is not { } card || _suppressMouseSettingsSave) return;
        var (vid, pid, key) = SettingsIdentity(card);
        // Both values are always sent together. A missing debounce defaults to 8 and is rounded
        // and clamped to 0..255. A missing lift-off defaults to 2 and is clamped to 2..3, so 2.6
        // becomes 3.
        var payload = new MouseSettingsPayload(
            (byte)Math.Clamp(Math.Round(ButtonDebounceSetting?.Value ?? 8d), 0d, 255d),
            (byte)Math.Clamp(Math.Round(LiftOffSetting?.Value ?? 2d), 2d, 3d));
        _ = SaveAndPushAsync(() => _settings.SaveMouseSettingsAsync(vid, pid, key, payload), DeviceApplyAspects.Settings);
    }

    /// <summary>The bindings written to a mouse: every button that has one.</summary>
    internal IReadOnlyList<(MouseButton Button, MouseButtonAction Action, MacroDefinition? Macro)> CurrentBindingSet() =>
        _buttonBindings.OrderBy(b => b.Key).Select(b => (b.Key, b.Value, b.Value == MouseButtonAction.Macro ? MacroDefinitionFor(b.Key) : null)).ToList();

    /// <summary>The wire form of the saved macro bound to <paramref name="button"/>, or null when it is gone.</summary>
    private MacroDefinition? MacroDefinitionFor(MouseButton button)
    {
        // A button without a stored macro looks up id 0. The result is null when no saved macro
        // has the id.
        if (Macros.FirstOrDefault(m => m.Id == _buttonMacros.GetValueOrDefault(button)) is not { } macro) return null;
        // Repeat count and mode are cast to the wire types by numeric value.
        var definition = new MacroDefinition
        {
            Name = macro.Name, RepeatCount = (uint)macro.RepeatCount, Mode = (RenlaNor.GrpcDependencies.Device.MacroRepeatMode)macro.Mode,
        };
        // Negative delays become 0 before the unsigned cast.
        definition.Events.Add(macro.Events.Select(e => new MacroEvent { KeyCode = e.KeyCode, IsPress = e.IsPress, DelayMs = (uint)Math.Max(0, e.DelayMs) }));
        return definition;
    }

    /// <summary>Binds <paramref name="button"/> to <paramref name="action"/>, stores it and writes the table.</summary>
    internal Task SetButtonBindingAsync(MouseButton button, MouseButtonAction action, int macroId = 0)
    {
        // Without a device or owner, nothing changes, not even the in-memory binding.
        if (_device is not { } card || _ownerProvider.GetCurrent() is not { } owner) return Task.CompletedTask;
        // Both keys are written on every bind; non-macro actions store macro id 0.
        _buttonBindings[button] = action;
        _buttonMacros[button] = macroId;
        var (vid, pid, key) = SettingsIdentity(card);
        return SaveAndPushAsync(() => _localStorage.RunOnStorageAsync(() => _localStorage.SetDeviceSettings(owner.Kind, owner.Id, vid, pid, key,
                [(ButtonSettingPrefix + (int)button, (int)action), (ButtonSettingPrefix + (int)button + ButtonMacroSuffix, macroId)])),
            DeviceApplyAspects.Buttons);
    }

    // ── Keyboard writes ─────────────────────────────────────────────────
    // Key overrides are in DeviceDetailsViewModel.Keys.cs, key macro bindings in
    // DeviceDetailsViewModel.Macros.cs, actuation and extended keys in their own files.

    // ── Save then write ─────────────────────────────────────────────────

    /// <summary>Stores an edit, then writes the edited aspect to the device while the card is busy.</summary>
    private async Task SaveAndPushAsync(Func<Task> save, DeviceApplyAspects aspects)
    {
        // Captured before awaiting, so the busy flag is cleared on the same card even if the shown
        // device changes meanwhile.
        var card = _device;
        try
        {
            await save();
            // An edit on top of an applied preset makes it differ from the preset.
            if (_selectedPreset is not null) _hasUnsavedPresetChanges = true;
            // A disconnected card's edit is only stored; ReapplyOnConnectAsync writes it later.
            if (card is null || !card.Connected) return;
            card.IsBusy = true;
            // Only the edited aspect is written, and actuation is skipped.
            await PushDeviceStateAsync(pushActuation: false, restoreUnsetActuationToDefaults: false, aspects, null);
        }
        catch (Exception ex)
        {
            // Logged, not rethrown, because callers fire and forget this task.
            _logger.LogError(ex, "Saving or writing {Aspects} failed.", aspects);
        }
        finally
        {
            if (card is not null) card.IsBusy = false;
        }
    }
}
