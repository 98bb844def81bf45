/*
 * Holds one device's identity, storage routing, transports, battery reading, capabilities,
 * catalogue values and mute flags as observable properties, and derives the values the card views
 * bind. Each source field's attribute names every computed property that reads it, so setting the
 * field also re-announces those properties. The status row and the details page's connectivity bar
 * read the same flags under two sets of names. The Delete and OpenSettings commands only raise
 * events, so the subscribers do the work. After a language switch, RefreshLocalizedText must be
 * called to re-read the dictionary-backed text.
 */
using Avalonia.Media;
using Avalonia.Media.Immutable;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenlaNor.App.Models;

namespace RenlaNor.App.ViewModels;

/// <summary>
/// One device card on Home and the device the details page shows. Every value is announced, since
/// Home watches the battery and connection flags; the card views bind the flags under two
/// vocabularies (the status row's and the details connectivity bar's).
/// </summary>
public partial class DeviceCardViewModel : ViewModelBase
{
    // ── Identity ────────────────────────────────────────────────────────
    /// <summary>Canonical catalogue name; the match key against the host's client name.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DisplayName))] private string? _name;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DisplayName))] private string? _catalogDisplayName;
    [ObservableProperty] private string _deviceTypeLabel = string.Empty;
    [ObservableProperty] private string? _imagePath;
    [ObservableProperty] private string? _rgbImagePath;
    [ObservableProperty] private double _imageScale = 1.0;
    [ObservableProperty] private double _keyOverlayArtDim;

    /// <summary>
    /// Falls back from the catalogue name to Name, then to empty, so it is never null. With
    /// CatalogDisplayName null and Name set, the card shows Name.
    /// </summary>
    public string DisplayName => CatalogDisplayName ?? Name ?? string.Empty;

    // ── Storage and routing ─────────────────────────────────────────────
    [ObservableProperty] private int _storageId;
    [ObservableProperty] private int _vendorId;
    [ObservableProperty] private int _productId;
    [ObservableProperty] private string? _deviceKey;
    [ObservableProperty] private bool _mergeTransports;
    [ObservableProperty] private int _settingsVendorId;
    [ObservableProperty] private int _settingsProductId;
    [ObservableProperty] private string? _settingsDeviceKey;

    // ── Transport ───────────────────────────────────────────────────────
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Connected), nameof(IsConnected), nameof(IsWired), nameof(IsWiredConnection),
        nameof(ShowDongleSeparator), nameof(ShowBluetoothSeparator), nameof(ConnectionTooltip), nameof(ShowAudioStatus),
        nameof(ShowBatteryText), nameof(ShowBatterySeparator), nameof(IsBatteryLevelVisible))]
    private bool _hasWire;
    /// <summary>
    /// Each transport flag's list must name every computed property that reads it. A new property
    /// that reads a flag but is missing from that list leaves its bindings stale.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Connected), nameof(IsConnected), nameof(IsDongle), nameof(IsDongleConnected),
        nameof(ShowDongleSeparator), nameof(ShowBluetoothSeparator), nameof(ConnectionTooltip), nameof(ShowAudioStatus),
        nameof(ShowBatteryText), nameof(ShowBatterySeparator), nameof(IsBatteryLevelVisible))]
    private bool _hasDongle;
    /// <summary>
    /// HasBluetooth does not re-announce ShowDongleSeparator, because that property reads only
    /// HasWire and HasDongle.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Connected), nameof(IsConnected), nameof(IsBluetooth), nameof(IsBluetoothConnected),
        nameof(ShowBluetoothSeparator), nameof(ConnectionTooltip), nameof(ShowAudioStatus),
        nameof(ShowBatteryText), nameof(ShowBatterySeparator), nameof(IsBatteryLevelVisible))]
    private bool _hasBluetooth;
    /// <summary>
    /// No computed property here reads this flag. MakeInactive clears it with the transports.
    /// </summary>
    [ObservableProperty] private bool _bluetoothLinkUp;

    /// <summary>Live on any transport.</summary>
    public bool Connected => HasWire || HasDongle || HasBluetooth;

    /// <summary>Drops every transport and the battery reading; the card stays as an inactive card.</summary>
    public void MakeInactive()
    {
        // Clearing the three transports sets Connected to false, which hides the battery text and
        // audio status. IsCharging is cleared before BatteryLevel, so BatteryState ends at None
        // rather than Charging.
        HasWire = false;
        HasDongle = false;
        HasBluetooth = false;
        BluetoothLinkUp = false;
        IsCharging = false;
        BatteryLevel = null;
        HasBattery = false;
    }

    // ── Battery ─────────────────────────────────────────────────────────
    [ObservableProperty, NotifyPropertyChangedFor(nameof(BatteryState), nameof(BatteryText), nameof(BatteryLevelText),
        nameof(BatteryForeground), nameof(BatteryLevelBrush), nameof(ShowBatteryText), nameof(ShowBatterySeparator), nameof(IsBatteryLevelVisible))]
    private int? _batteryLevel;
    /// <summary>
    /// HasBattery gates only the text and its separator. BatteryState and the brushes read the
    /// level alone.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowBatteryText), nameof(ShowBatterySeparator), nameof(IsBatteryLevelVisible))]
    private bool _hasBattery;
    /// <summary>
    /// Charging takes priority over any level in BatteryState, so a charging card at 5% shows the
    /// charging glyph in the normal brush.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(BatteryState), nameof(BatteryForeground), nameof(BatteryLevelBrush))]
    private bool _isCharging;
    /// <summary>
    /// Starts true, unlike most capability flags. No computed value in this class reads it.
    /// </summary>
    [ObservableProperty] private bool _supportsBattery = true;
    /// <summary>The leg the battery is read from (a merged card's receiver); set with the card's HID identity.</summary>
    public int BatteryVendorId { get; set; }
    public int BatteryProductId { get; set; }
    [ObservableProperty] private int _lowBatteryAnnouncedBand;

    // ── Capabilities ────────────────────────────────────────────────────
    [ObservableProperty] private bool _supportsRgb;
    [ObservableProperty] private bool _supportsButtonRemap;
    [ObservableProperty] private bool _supportsMacros;
    [ObservableProperty] private bool _supportsActuation;
    [ObservableProperty] private bool _supportsExtendedKeys;
    /// <summary>
    /// Starts true, like SupportsBattery. The other capability flags start false.
    /// </summary>
    [ObservableProperty] private bool _supportsConfiguration = true;

    /// <summary>The catalogue sends no flag for it: a device with a DPI ladder switches stages.</summary>
    public bool SupportsDpiStageSwitch => DpiStages.Length > 0;

    // ── Catalogue lists and values ──────────────────────────────────────
    [ObservableProperty] private List<string> _supportedMouseSettings = [];
    /// <summary>
    /// ShowAudioStatus reads Count, so only assigning a new list announces it. Adding to the
    /// current list does not.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowAudioStatus))] private List<string> _supportedAudioSettings = [];
    /// <summary>
    /// Assigning a new array re-announces SupportsDpiStageSwitch. An empty array turns stage
    /// switching off.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SupportsDpiStageSwitch))] private int[] _dpiStages = [];
    [ObservableProperty] private List<DeviceHotspotInfo> _hotspots = [];
    [ObservableProperty] private AudioVolumeTarget _audioVolumeTarget;
    [ObservableProperty] private string _audioContainerId = string.Empty;
    [ObservableProperty] private int _dpiMin;
    [ObservableProperty] private int _dpiMax;
    [ObservableProperty] private int _dpiStep;
    [ObservableProperty] private int _dpiSlotMin;
    [ObservableProperty] private int _dpiSlotMax;
    [ObservableProperty] private int _macroMaxDelayMs;
    [ObservableProperty] private int _macroMaxRepetitions;
    [ObservableProperty] private DeviceDefaults? _defaults;

    // ── Audio mute (kept by AudioMuteMonitor) and busy state ─────────────
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsSpeakerMuted))] private bool _isAudioOutMuted;
    /// <summary>
    /// Both mute flags are read by the details bar under the names IsSpeakerMuted and IsMicMuted.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsMicMuted))] private bool _isAudioInMuted;
    /// <summary>True while a device write is running; the sections lock their controls.</summary>
    [ObservableProperty] private bool _isBusy;

    // ── Events and the commands that raise them ─────────────────────────
    public event Action? DeleteRequested;
    public event Action<DeviceCardViewModel>? OpenSettingsRequested;

    /// <summary>
    /// The toolkit generates DeleteCommand from this method. It only raises DeleteRequested, so the
    /// command does nothing when there is no subscriber.
    /// </summary>
    [RelayCommand]
    private void Delete() => DeleteRequested?.Invoke();

    [RelayCommand]
    private void OpenSettings() => OpenSettingsRequested?.Invoke(this);

    // ── Status row vocabulary ───────────────────────────────────────────
    public bool IsConnected => Connected;
    public bool IsWired => HasWire;
    public bool IsDongle => HasDongle;
    public bool IsBluetooth => HasBluetooth;
    /// <summary>
    /// A separator goes before an icon only when another icon precedes it. Wire plus Bluetooth
    /// shows one separator, before Bluetooth, and Bluetooth alone shows none.
    /// </summary>
    public bool ShowDongleSeparator => HasWire && HasDongle;
    public bool ShowBluetoothSeparator => (HasWire || HasDongle) && HasBluetooth;
    public bool ShowAudioStatus => Connected && SupportedAudioSettings.Count > 0;
    /// <summary>
    /// A disconnected card keeps its stale level but hides the text, because all three conditions
    /// must hold.
    /// </summary>
    public bool ShowBatteryText => Connected && HasBattery && BatteryLevel is not null;
    public bool ShowBatterySeparator => ShowBatteryText;

    /// <summary>
    /// The arms are tried in order: charging, no reading, the critical band, the low band, 80 and
    /// up, then the rest. For example, 85 gives Full and 50 gives Normal when neither band reaches
    /// those levels.
    /// </summary>
    public BatteryState BatteryState => IsCharging ? BatteryState.Charging
        : BatteryLevel switch
        {
            null => BatteryState.None,
            <= HomeViewModel.CriticalBatteryBand => BatteryState.Critical,
            <= HomeViewModel.LowBatteryBand => BatteryState.Low,
            >= 80 => BatteryState.Full,
            _ => BatteryState.Normal,
        };

    public string BatteryText => BatteryLevel is { } level ? $"{level}%" : string.Empty;

    /// <summary>
    /// Charging, Full, Normal and None all fall to the normal brush. Only Critical and Low change
    /// the colour.
    /// </summary>
    public IBrush BatteryForeground => BatteryState switch
    {
        BatteryState.Critical => CriticalBrush,
        BatteryState.Low => LowBrush,
        _ => NormalBrush,
    };

    /// <summary>
    /// These immutable brushes are static, so every card shares the same three instances.
    /// </summary>
    private static readonly IBrush NormalBrush = new ImmutableSolidColorBrush(Color.Parse("#FF00CE4F"));
    private static readonly IBrush LowBrush = new ImmutableSolidColorBrush(Color.Parse("#FFF4C802"));
    private static readonly IBrush CriticalBrush = new ImmutableSolidColorBrush(Color.Parse("#FFFF383C"));

    /// <summary>
    /// The first live transport wins in the order wire, dongle, Bluetooth. A card with both wire
    /// and dongle reads as wired.
    /// </summary>
    public string ConnectionTooltip => LocalizationManager.GetString(
        HasWire ? "Card_Connection_Wired"
        : HasDongle ? "Card_Connection_Dongle"
        : HasBluetooth ? "Card_Connection_Bluetooth"
        : "Card_NoConnection");

    // ── Connectivity bar vocabulary (details page) ──────────────────────
    public bool IsWiredConnection => HasWire;
    /// <summary>
    /// These aliases are listed in the source fields' notify lists next to their status-row twins,
    /// so both vocabularies refresh together.
    /// </summary>
    public bool IsDongleConnected => HasDongle;
    public bool IsBluetoothConnected => HasBluetooth;
    public bool IsSpeakerMuted => IsAudioOutMuted;
    public bool IsMicMuted => IsAudioInMuted;
    public string BatteryLevelText => BatteryText;
    public IBrush BatteryLevelBrush => BatteryForeground;
    public bool IsBatteryLevelVisible => ShowBatteryText;

    /// <summary>Re-reads the text that comes from the string dictionary after a language switch.</summary>
    public void RefreshLocalizedText()
    {
        // ConnectionTooltip looks its string up on every read, so re-announcing it is enough to
        // pick up the new language.
        OnPropertyChanged(nameof(DisplayName));
        OnPropertyChanged(nameof(ConnectionTooltip));
    }
}

/// <summary>A card that takes one slot of the device grid.</summary>
public class SingleCardViewModel : DeviceCardViewModel
{
}
