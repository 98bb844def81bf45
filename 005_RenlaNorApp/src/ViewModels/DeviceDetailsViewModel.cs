using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using RenlaNor.App.Models;
using RenlaNor.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace RenlaNor.App.ViewModels;

public partial class DeviceDetailsViewModel : ViewModelBase, IDeviceDetailsExit
{
    /// <summary>
    /// Last actuation report read from the device. Cleared on disconnect.
    /// The dropdown is rebuilt from this snapshot whenever a new device
    /// connects (or the user switches device classes e.g. going from
    /// Bladeshark's 3-profile to Taipan's 1-profile), with the saved
    /// per-device local-storage record applied on top.
    /// </summary>
    private KeyActuationInfo? _actuationInfo;

    // Backing fields for the five actuation properties. They're typed plain
    // ints (cm-to-centimm conversions happen at apply time) so the XAML text
    // boxes bind cleanly.
    private int _actuationPressCentiMm;
    /// <summary>
    /// Release point, in the same hundredths-of-a-millimetre unit as the press field above, so a
    /// value of 150 means 1.5 mm.
    /// </summary>
    private int _actuationReleaseCentiMm;
    /// <summary>
    /// Rapid-trigger toggle. It is kept beside the two quick-press/quick-release distances below so
    /// all five fields can be refreshed together under _suppressActuationApply.
    /// </summary>
    private bool _actuationRapidTrigger;
    private int _actuationQuickPressCentiMm;
    private int _actuationQuickReleaseCentiMm;

    // Tri-state mirror of _actuationInfo.Supported. Null until the firmware
    // tells us. Drives whether the actuation control disables itself.
    private bool? _actuationSupported;

    // Set true when the device reported the actuation registers (so button is
    // enabled) but a write attempt failed. Drives a red message under the
    // Apply button so the user knows their change didn't reach the device.
    private bool _actuationWriteFailed;

    /// <summary>
    /// Set while we're refreshing the actuation controls from a freshly
    /// loaded profile (or from local storage) so the auto-apply debounce
    /// in <see cref="OnActuationEditChanged"/> doesn't fire — those writes
    /// are user-driven, not environment-driven, and shouldn't push to the
    /// device.
    /// </summary>
    private bool _suppressActuationApply;

    /// <summary>
    /// Pending auto-apply debounce. Cancelled and recreated on every edit so
    /// the device only receives one 64-byte report per slider/radio settle.
    /// </summary>
    private CancellationTokenSource? _actuationDebounceCts;

    /// <summary>
    /// True while a per-keyswitch actuation report is in flight. Edits during
    /// this window cancel the report and re-fire after it lands so the device
    /// always receives the most recent settings — same pattern as the global
    /// LED / DPI / Audio sliders.
    /// </summary>
    private bool _actuationApplyInFlight;

    /// <summary>
    /// Monotonic counter, incremented whenever an in-flight actuation write
    /// must be cancelled (dropdown selection or scope change). Each write
    /// captures the current value at send time and discards its Ok response
    /// if the counter has advanced — otherwise a cancelled write's late ack
    /// would set _suppressActuationApply = true around the reload that its
    /// replacement write triggers, starving that replacement's own ack.
    /// </summary>
    private int _actuationApplyGeneration;

    /// <summary>
    /// Per-keyswitch unique actuation bindings (keys outside the four
    /// uniform default groups), parsed off the last profile read. Null
    /// until a read succeeds. The dropdown preview only goes per-key when
    /// this is non-null and non-empty, which keeps the one-time default
    /// repair demotions (up to eight keys) out of the preview.
    /// </summary>
    private List<ActuationRecord>? _actuationOnDevice;

    /// <summary>
    /// All per-keyswitch actuation settings known to hold unique values,
    /// captured at the last profile read (and updated optimistically on
    /// each per-key write). Keyed by keyswitch index (0..143) — note that's
    /// NOT the HID usage: the matrix index is row-major, <c>row * 18 + col</c>,
    /// 18 columns across. Read <see cref="KeyLayoutCatalog.MatrixLedOf"/> to
    /// go from a usage to its entry, and use <c>% 18</c> (not <c>% 17</c>)
    /// when deriving a column — the Bladeshark/Taipan body hitbox is a 17-wide
    /// grid but the matrix behind it stays 18 columns wide with the spare
    /// column unused, so <c>% 17</c> overshoots every row past the first.
    /// Null until a read succeeds.
    /// </summary>
    private Dictionary<int, KeyActuationKeyValues>? _perKeyActuation;

    /// <summary>
    /// Persisted "Edit by key" toggle, seeded from where the loaded data
    /// already lives once per open — per-key mode with no prefilled key
    /// when unique data exists, group mode otherwise. Not re-seeded by
    /// later reads (Reset to Recommended included): switching devices
    /// opens a fresh view model, which re-derives it.
    /// </summary>
    private bool _actuationPerKeyMode;

    /// <summary>
    /// Key currently targeted in "Edit by key" mode. This is null when per-key mode opens without a
    /// prefilled key, so per-key handlers must treat null as "nothing picked yet".
    /// </summary>
    private KeyAssignmentOptionViewModel? _actuationSelectedKey;
    private bool _actuationEditPending;

    /// <summary>
    /// Each actuation edit restarts this wait, so the device write fires 400 ms after the last edit
    /// in a burst. A slider dragged for two seconds sends one report, not one per tick.
    /// </summary>
    private const int ActuationApplyDebounceMs = 400;

    /// <summary>
    /// Debounce for the Volume / Microphone settings backends. Cancelled and
    /// recreated on every UI interaction so we only invoke the CLI once per
    /// burst — the WMI calls aren't free (each `Set` spins up wmic).
    /// </summary>
    private CancellationTokenSource? _audioDebounceCts;

    /// <summary>
    /// True while we're populating the audio picker from local storage so the
    /// VM's auto-save subscriptions don't immediately re-write the same
    /// values back to settings.
    /// </summary>
    private bool _suppressAudioSave;

    /// <summary>
    /// Incremented each time the audio device list is rebuilt so a rebuild
    /// task started moments ago doesn't stomp on whatever the user clicked
    /// in the newer list.
    /// </summary>
    private int _audioRebuildVersion;

    /// <summary>
    /// DispatcherTimer ticks on the UI thread, so its handler can update bound volume properties
    /// without marshalling.
    /// </summary>
    private Avalonia.Threading.DispatcherTimer? _volumeTrackTimer;

    private readonly ButtonActionGroupViewModel _macrosGroup;
    private const string MacrosOptionsGroupName = "DeviceDetailsButtonsGroupMacrosesOptions";

    /// <summary>
    /// Mirrors AssignedMacrosesViewModel's _isCreateMacroOpen — when true the
    /// tile's RHS shows the new-macro dialog instead of the 16-slot grid.
    /// </summary>
    private bool _isCreateMacroOpen;
    private bool _newMacroRepeatUntilReleased;
    private int _editingMacroId;
    private MacroViewModel? _pendingDeleteMacro;
    private MacroViewModel? _inspectedMacro;

    /// <summary>
    /// Navigation layout measurements in pixels: button height, gap between buttons, and the
    /// frame's top/bottom inset. Keep them in step with the nav XAML so computed positions line up
    /// with the drawn buttons.
    /// </summary>
    private const int NavButtonHeight = 64;
    private const int NavButtonSpacing = 4;
    private const int NavFrameVerticalInset = 20;

    private readonly IUsbHidDeviceService _usbHidDeviceService;
    private readonly LocalStorageService _localStorage;
    private readonly ISettingsRepository _settings;
    private readonly ICurrentOwnerProvider _ownerProvider;
    private readonly IAudioEndpointService _audioEndpoints;
    private readonly ISettingsSyncService? _settingsSync;
    private readonly ILogger<DeviceDetailsViewModel> _logger;

    /// <summary>
    /// Assigned before first use. The null-forgiving initialiser only silences the compiler, so
    /// reading _device before it is set throws rather than yielding a usable card.
    /// </summary>
    private DeviceCardViewModel _device = null!;
    private DevicePartHotspotViewModel? _selectedHotspot;
    private NavSection _activeSection = NavSection.RgbLighting;

    /// <summary>
    /// Pixel size the device + hotspot overlay was drawn at in SVG coordinate
    /// units. The actual rendered size depends on the chosen image quality
    /// (X1 = 1x, X2 = 2x, X3 = 3x). The VM scales SVG coordinates by
    /// (selectedQuality / currentlyLoadedQuality) when setting hotspot
    /// positions so the user-facing computer size stays constant regardless
    /// of render scale.
    /// </summary>
    private const double DeviceImageBaseWidth = 620.0;
    /// <summary>
    /// With these base units, an X2 render produces a 1240x920 bitmap. If X1 is selected while X2
    /// is loaded, hotspot coordinates are multiplied by 1/2, so the on-screen size stays 620x460.
    /// </summary>
    private const double DeviceImageBaseHeight = 460.0;

    /// <summary>
    /// True only after at least one device report has confirmed a real stage
    /// for this device (including a genuine "no stage set"). Until then the DPI
    /// panel shows off rather than stage one, so it can't contradict the tray
    /// applet before the first stage report lands — the device sometimes
    /// refuses to answer the first read.
    /// </summary>
    private bool _dpiStageKnown;

    /// <summary>
    /// True only after the device has reported a real polling rate.
    /// </summary>
    private bool _reportRateKnown;

    /// <summary>
    /// True for exactly one silent retry pass after a cached driver path
    /// fails. It covers Bluetooth endpoint rebind latency.
    /// </summary>
    private bool _bluetoothRecoveryArmed;
    private int _setDeviceGeneration;

    /// <summary>
    /// Signalled once the owned core's <see cref="NativeApi.IxmerexOpenWithCheckLib"/>
    /// finishes (with success or failure). The saved settings/presets load
    /// chain awaits this first, and applies via the core's own native layer —
    /// without it LoadDeviceStateAsync would query the host
    /// <see cref="IUsbHidDeviceService"/>, which never opens the keyboard for a
    /// client-owned connection.
    /// </summary>
    private TaskCompletionSource _openCoreLoaded = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Design-time pixel width of the Keys hotspot canvas (1080 raster aspect),
    /// matching the WPF port's 1236px reference so the shared coordinate JSON
    /// computes identically. Rendered square via
    /// <see cref="KeyAssignmentLayout.CanvasDisplaySize"/>.
    /// </summary>
    public const double HotspotCanvasDesignWidth = 1236.0;

    /// <summary>
    /// Debounce for ladder persistence (<see cref="PersistDpiLadderCommandedAsync"/>):
    /// each "add point" drags three existing widgets via
    /// <see cref="DpiStageRecordBuilder.GuardMarchGeometry"/>, and a burst of
    /// adds would otherwise fire one save per add. Mirrors
    /// <see cref="DeviceApplyDebounceMs"/>' cancel-then-delay-then-guard shape.
    /// </summary>
    private CancellationTokenSource? _dpiLadderPersistCts;

    /// <summary>
    /// Upper bound on named DPI points in the ladder. Adds beyond eight are refused rather than
    /// displacing an existing point.
    /// </summary>
    private const int MaxNamedDpiPoints = 8;

    private DpiPresetViewModel? _editingDpiPoint;

    /// <summary>Row pending remove confirmation — set by
    /// <see cref="RequestRemoveDpiPoint"/>, consumed by
    /// <see cref="ConfirmDeleteDpiPointAsync"/>/<see cref="CancelDeleteDpiPoint"/>.</summary>
    private DpiPresetViewModel? _pendingDeleteDpiPoint;

    /// <summary>
    /// Tri-state mirror of _extendedKeysInfo.Supported. Null until the
    /// firmware tells us (we just don't show the section until then).
    /// </summary>
    private bool? _extendedKeysSupported;

    /// <summary>
    /// Managed-protocol support type from firmware identification. Null until
    /// the manifest/catalog responds. Capable devices use typed backend writes;
    /// the current manifest stimulus is qualification evidence only.
    /// </summary>
    private ExtendedKeysInfo? _extendedKeysInfo;

    private bool _extendedKeysWriteFailed;

    /// <summary>
    /// True while a firmware write cycle is in flight. Blocks the user
    /// from queueing a second remap until the firmware acks.
    /// </summary>
    private bool _extendedKeysWriteInFlight;

    /// <summary>
    /// Last extended-keys block read off the device. Cleared on disconnect.
    /// Holds the parsed records so the device-details screen could surface
    /// "what the firmware thinks you've configured" once we decide on UX.
    /// </summary>
    private List<ExtendedKeyRecord>? _extendedKeysOnDevice;

    private bool _extendedKeysReadWasRepaired;

    /// <summary>
    /// Bumped at the start of every extended-keys load. Async backend reads
    /// (which await a device report) compare it after awaiting so a stale
    /// completion from a previous device or process generation can't write
    /// into a row collection that has since been rebuilt. Not target
    /// identity: every command's act after its await re-reads the target it
    /// captured pre-await, so a reload landing mid-command can't change what
    /// the command acts on.
    /// </summary>
    private int _extendedKeysLoadGeneration;

    /// <summary>
    /// Which kind of binding the edit popup is creating, or null when the
    /// popup is closed. One popup serves all four modes — the XAML picks
    /// which inputs and description strings to show — because every mode
    /// needs the same two key pickers.
    /// </summary>
    private int? _extendedKeyEditorMode;

    /// <summary>The edit popup's first key picker (Rapid Snap's only key,
    /// SOCD's first key, Mod-Tap's held key).</summary>
    private KeyAssignmentOptionViewModel? _extendedKeyEditorKey1;

    /// <summary>The edit popup's second key picker (SOCD's second key,
    /// Mod-Tap's tapped key; unused by Rapid Snap).</summary>
    private KeyAssignmentOptionViewModel? _extendedKeyEditorKey2;

    /// <summary>
    /// Which of the two pickers the next key clicked routes to. Bool rather
    /// than int so the popup can bind outlines to it directly. Only Mod-Tap
    /// has two distinct pickers with different roles; SOCD targets Key 2
    /// exclusively — its first key is only ever chosen by opening the popup
    /// off that key — and Rapid Snap routes both
    /// picker-activating handlers to key 1 since it has only one key.
    /// </summary>
    private bool _extendedKeyEditorTargetIsKey2;

    /// <summary>
    /// Text of the last warning popup shown by the key dialog (e.g.
    /// "You can always try again"); empty until one has been raised.
    /// </summary>
    private string _extendedKeyEditorMessage = "";

    /// <summary>
    /// Secondary order of precedence for SOCD pairs, 0-3 or -1 for "key 1"
    /// — deliberately not the app's usual 1-4 profile-slot convention.
    /// Meaningless outside SOCD mode.
    /// </summary>
    private int _socdPriority;

    /// <summary>
    /// The Mod-Tap held action once the first shortcut has been read —
    /// a modifier. N-key rollover isn't
    /// directly possible on any of these keyboards, so "both shortcuts
    /// held simultaneously" works differently: the first
    /// shortcut arms this field and relays messages until the second
    /// completes, at which point both records are defined at once.
    /// null while the first shortcut hasn't finished. Captured by
    /// reference in the step list pick() builds while armed, so it
    /// only has effect on the next arm.
    /// </summary>
    private ExtendedKeyCodeRecord? _extendedKeyEditorHold;

    /// <summary>
    /// The Mod-Tap tapped action's first shortcut once captured,
    /// rendered frozen under the prefill so the user sees their last
    /// capture before starting a second one.
    /// </summary>
    private ExtendedKeyCodeRecord? _extendedKeyEditorTap;

    /// <summary>
    /// Whether _extendedKeyEditorHold came from the prefilled first
    /// shortcut (shift+F4 or plain F4) rather than a manual capture —
    /// the UI shows "First shortcut prefilled." and a second-shortcut
    /// arm re-captures from shift+F11 to keep the RDP pair unmistakable.
    /// </summary>
    private bool _extendedKeyEditorHoldIsPrefill;

    private bool _isResetExtendedKeysOpen;

    /// <summary>
    /// Text of the blocked-message banner at the top of the Special Key
    /// Features tab; empty when no message is up. Reassigned per block with
    /// its own 5-second auto-hide countdown.
    /// </summary>
    private string _extendedKeyBlockedMessage = "";
    private CancellationTokenSource? _extendedKeyBlockedCts;
    /// <summary>
    /// 5000 ms auto-hide. A newer block message cancels _extendedKeyBlockedCts and starts a fresh
    /// countdown, so an older timer cannot clear the newer text.
    /// </summary>
    private const int ExtendedKeyBlockedAutoHideMs = 5000;

    /// <summary>
    /// Hardcoded placeholder FW version. Treats every connected device as
    /// out-of-date so the button always lights up. The real comparison will
    /// live behind a future UpdateCapabilityService that hits a version
    /// endpoint, not on the VM.
    /// </summary>
    private const string PlaceholderFirmwareVersion = "v1.2.3";

    /// <summary>
    /// Master switch for the BLE OTA path. While false the Firmware section
    /// shows a static "Coming soon" tile and the update button is hidden,
    /// even on devices whose firmware is newer than PlaceholderFirmware-
    /// Version. Flip back to true a firmware-update milestone.
    /// </summary>
    private const bool FirmwareUpdateEnabled = false;

    /// <summary>
    /// Capability gate for the Key Assignment panel — mirrors the gate in
    /// RenlaNor.Soundly.Core.LoadDeviceKeyAssignmentsAsync. The rebind
    /// write path is HID kbtype 16's On-Board assignment, which only the two
    /// Smart-keyboard families implement. The T800 device map carries a
    /// byte-identical catalogue under kbtype 0, but its firmware gates that
    /// type's class 16 off entirely, so claiming the device would just yield
    /// empty reads and 28ms-timeout writes for a panel that pretends to be
    /// interactive.
    /// </summary>
    private const byte KbTypeByte = 16;
    /// <summary>
    /// kbtype used on T800 devices. Per the gate above, its class 16 is switched off in firmware,
    /// so this value must not enable the assignment panel on its own.
    /// </summary>
    private const byte T800KbTypeByte = 0;

    /// <summary>
    /// Key Assignment state. Picking a production key replaces the assignment
    /// panel's content with that key's dialog.
    /// </summary>
    private KeyAssignmentOptionViewModel? _selectedPhysicalKey;

    /// <summary>
    /// Usage → matrix-LED map for the device's keyboard interface profile
    /// (null when the device has no assignment panel). Drives usage-resolved
    /// overrides and prefilling.
    /// </summary>
    private IReadOnlyDictionary<byte, byte>? _matrixMap;

    /// <summary>
    /// User remaps cached host-side as usage → firmware usage (Key "A" set to
    /// F12 stores A→F12). Display defaults only — the firmware owns assignment
    /// state in EEPROM, so this is a hand-off cache that prevents snap-back to
    /// the usage's own hardware.
    /// </summary>
    private Dictionary<byte, byte>? _userOverrides;

    /// <summary>
    /// Pending (staged) remaps, keyed by matrix LED index — matching
    /// RenlaNor.Soundly.Core.StagedKeyOverrides, the shipped semantic for
    /// the extended-keys catalogue (dialog editing in progress, no write yet).
    /// A staged remap affects every key sharing the matrix slot, which is what
    /// the shared Device Details XAML expects. Boot state comes from the
    /// universal DeviceInfo class 16 GetAssignment read.
    /// </summary>
    private Dictionary<byte, (byte Slot, byte Family, byte Code)>? _stagedKeyOverrides;

    /// <summary>
    /// Assignment categorization dictionary: matrix LED index → the record
    /// last received through that LED's Key Assignment GetAssignment/SetAassignment
    /// report stream, so a caption rebuild classifies each key without
    /// re-reading. Recorded hotspots keep their last recording messages.
    /// </summary>
    private Dictionary<byte, (byte Slot, byte Family, byte Code)>? _assignments;

    /// <summary>
    /// Device-verified remaps per application Key Assignment / LUT target,
    /// keyed by that target's <see cref="KeyAssignmentOptionViewModel.SlotId"/>
    /// — the same semantic convention the WPF port ships, so the XAML way of
    /// talking about displayed keys stays unchanged. These come from a
    /// successful SetKeyOverrides write and have precedence over scan-code
    /// categorization and matrix-LED staging, so every key
    /// backed by one slot shows the new assignment. A target with neither kind
    /// of evidence is blank in the UI.
    /// </summary>
    private Dictionary<byte, (byte Slot, byte Family, byte Code)>? _slotKeyOverrides;

    /// <summary>
    /// Application targets with a successful Key Assignment or LUT write,
    /// retained for the lifetime of this device view. The regular slot map is
    /// session evidence only; this checkmark evidence must not disappear when
    /// the user opens another key or dialog tab.
    /// </summary>
    private HashSet<byte>? _appliedSlotOverrides;
    private HashSet<byte>? _appliedMacroSlots;
    private Dictionary<byte, int>? _macroBindingsBySlot;

    private bool _keyAssignmentReadFailed;

    /// <summary>
    /// Set when a macro slot read or download failed outright (a malformed
    /// block or an outpoint that didn't answer) — what flips the Macros tab
    /// into its warning state.
    /// </summary>
    private bool _macroUploadFailed;

    /// <summary>
    /// Stale layout invalidation counter — every async layout handler captures
    /// it before doing work and discards its result if it has moved since.
    /// Incremented only on device teardown now: cardinality changes rebuild
    /// the items collection in place, so a layout
    /// result arriving mid-teardown must not write into the cleared items
    /// and re-publish changes with no device behind them.
    /// </summary>
    private int _keyLayoutGeneration;

    /// <summary>
    /// Coalesces a burst of completed layout builds (boot waves, startup
    /// reconcile, assignment reads each landing their own rebuild) into one
    /// items-collection clear-and-recreate on the dispatcher — 200 flat
    /// hotspot rows rendered per repopulate spiked GDI handles to ~15k.
    /// </summary>
    private bool _keyLayoutPopulatePending;

    /// <summary>
    /// Highest index valid in GetMacro/SetMacro's 0x3D byte — 16 macro slots,
    /// 0-15, no off slot.
    /// Shared by every macro wire family (Taipan 0xA0, Bladeshark 0x49/0x96) and
    /// Blaze's 0x74/0x6D/0xA9, each of which carries its own safety cap instead.
    /// </summary>
    private const int MacroLibrarySlots = 16;
    private const byte RasterMacroBindingTypePlay = 0x60;
    private const byte RasterMacroBindingTypeRepeat = 0x61;
    private const byte SmartInfiniteMacroBindingTypeStopMode = 0x50;
    private const byte SmartInfiniteMacroBindingTypePlayCount = 0x51;

    // T800/Kylix (companion 41) macro-binding wire layout:
    // binding type 9 (cls13StructB09_on_device TRUE),
    // attr[0] = play type (0 repeat / 2 while-held — NOT the shared
    // 0/1 tap/hold-to-repeat vocabulary; type 2 is "exclusive: stops
    // if another key is pressed", same activation family as 0/6),
    // attr[1] = play count (0 infinite / 1+ exact count), attr[2]
    // unused (0) — no delay-between-repeats or delay-after-complete
    // fields at all.
    private const byte T800MacroBindingType = 9;
    /// <summary>
    /// T800 play-type values. The skip from 0 to 2 is deliberate: 1 has no meaning in this wire
    /// field, and the shared 0/1 constants below must be mapped, not copied, into it.
    /// </summary>
    private const byte T800MacroPlayTypeRepeat = 0;
    private const byte T800MacroPlayTypeWhileHeld = 2;

    /// <summary>
    /// Shared play-mode vocabulary (0 once, 1 while held). It differs from the T800 play-type bytes
    /// above, so a value from one set is never valid in the other without translation.
    /// </summary>
    private const byte MacroPlayModeOnce = 0;
    private const byte MacroPlayModeWhileHeld = 1;

    /// <summary>
    /// Escalated retry pass that runs a couple of seconds after the initial
    /// 28ms-timeout pass when slots still came back unreadable — covers slow
    /// boots where the firmware's init transfers land after the first pass.
    /// </summary>
    private const int SlotReadSlowRetryCount = 24;
    /// <summary>
    /// Holds the delayed self-heal retry pass. Cancelling it drops a pending retry, for example
    /// when the device goes away before the escalated pass starts.
    /// </summary>
    private CancellationTokenSource? _slotReadSelfHealCts;

    /// <summary>
    /// In-flight guard for device writes. Blocks a second write from being
    /// issued while the firmware is still answering the previous one.
    /// </summary>
    private bool _assignmentWriteInFlight;

    private bool _isKeyAssignmentDialogOpen;
    private KeyDialogTab _keyDialogTab;
    private KeyDialogPurpose _keyDialogPurpose;
    private Action<(byte Slot, byte Family, byte Code, string Label)>? _keyDialogPickCallback;
    private const byte SmartInfiniteConsumerType = 32;
    /// <summary>
    /// The HID modifier usages form the inclusive range 0xE0..0xE7, which is eight codes: left and
    /// right Ctrl, Shift, Alt and GUI. Range checks must use &lt;= on the upper bound, or right GUI
    /// falls outside.
    /// </summary>
    private const byte HidModifierUsageFirst = 0xE0;
    private const byte HidModifierUsageLast = 0xE7;
    private bool _isRemapToastVisible;
    private KeyAssignmentOptionViewModel? _remapToastKey;
    private KeyAssignmentOptionViewModel? _remapToastUndoTarget;
    private CancellationTokenSource? _remapToastCts;
    /// <summary>
    /// 5000 ms means the undo toast stays up five seconds. Each new remap replaces _remapToastCts,
    /// so the countdown restarts instead of the earlier timer hiding the newer toast.
    /// </summary>
    private const int RemapToastAutoHideMs = 5000;

    private int _recordClickCount;
    private bool _isRecording;
    private bool _isRecordLimitReached;
    /// <summary>
    /// Per-family recording caps: Blaze accepts up to 62 events and Taipan 32.
    /// _isRecordLimitReached flips when the active family's cap is hit, so the cap must be picked
    /// by family, not shared.
    /// </summary>
    private const int BlazeMaxMacroEvents = 62;
    private const int TaipanMaxMacroEvents = 32;
    private const int DefaultMaxDelayMs = 1000;

    /// <summary>
    /// Public so the view can cap the name box at 20 characters with the same limit the view model
    /// enforces.
    /// </summary>
    public const int NewPresetNameMaxLength = 20;

    private PresetViewModel? _selectedPreset;
    private bool _hasUnsavedPresetChanges;

    /// <summary>
    /// Shared debounce for pushing preset-driven changes to hardware. Edits within 250 ms of each
    /// other collapse into one apply, and the aspects they touched are gathered in
    /// _pendingApplyAspects until it runs.
    /// </summary>
    private const int DeviceApplyDebounceMs = 250;
    private CancellationTokenSource? _deviceApplyDebounceCts;
    private DeviceApplyAspects _pendingApplyAspects;
    private int _dirtyRecomputeGeneration;
    private bool _suppressPresetDirty;
    private bool _isPresetsDropdownOpen;
    private bool _presetsCountHooked;
    private bool _isPresetsLoading;
    private bool _isNewPresetOpen;
    private bool _isSavePresetOpen;
    private PresetViewModel? _savePresetTarget;
    private bool _isResetPresetOpen;
    private PresetViewModel? _pendingResetPreset;
    private bool _isDeletePresetOpen;
    private PresetViewModel? _pendingDeletePreset;
    private PresetDialogMode _presetDialogMode;
    private int _editingPresetId;
    private int _duplicatingSourcePresetId;
    private bool _newPresetSetAsDefault;
    private bool _isSetAsDefaultLocked;
    private UnsavedChangesReason _unsavedChangesReason;
    private PresetViewModel? _pendingPresetSwitch;
    private bool _isUnsavedChangesOpen;
    /// <summary>
    /// Resource key for the default preset name, not the display text itself. Look it up before
    /// showing or saving a name.
    /// </summary>
    private const string DefaultPresetNameKey = "Presets_DefaultName";
    private bool _suppressAutoApply;
    private CancellationTokenSource? _sliderDebounceCts;

    /// <summary>
    /// Latest host lighting mirror. It is refreshed only by an explicit read or
    /// our own committed effect-family action; active-mode alone is not a
    /// descriptor, and settings/native callbacks never write it.
    /// </summary>
    private RgbEffectSettingsViewModel? _selectedEffect;

    private double _hueCycleAngle;
    private Avalonia.Threading.DispatcherTimer? _hueCycleTimer;
    private Avalonia.Threading.DispatcherTimer? _animationTimer;
    private double _animationPhase;
    private Bitmap? _deviceOnlyBitmap;

    private RenlaNor.App.Services.SettingsOwner? _displayedRgbOwner;

    /// <summary>Stored mouse-wave value from the pre-named-effect app.</summary>
    private const string LegacyMouseWaveKey = "ColorCycle";
    /// <summary>
    /// Colour, brightness and speed used when no stored lighting value exists for the device. All
    /// three must stay within the ranges the lighting controls accept.
    /// </summary>
    private const string FallbackRgbColorHex = "#7620EE";
    private const double FallbackRgbBrightness = 60.0;
    private const double FallbackRgbSpeed = 50.0;
    private const double DefaultLiftOffDistance = 0.0;
    private const bool DefaultScrollOneScreenAtATime = false;
    private const double DefaultScrollLines = 3.0;
    private const double DefaultDoubleClickSpeed = 550.0;
    /// <summary>
    /// Defaults used when a mouse setting has no saved value. Changing one changes what a fresh
    /// device shows before any user edit.
    /// </summary>
    private const double DefaultSleepTimer = 120.0;
    private double _liftOffDistance;
    /// <summary>
    /// Starts at the default so anything that reads it before saved mouse settings load sees a
    /// sensible value, not false by accident.
    /// </summary>
    private bool _scrollOneScreenAtATime = DefaultScrollOneScreenAtATime;
    private CancellationTokenSource? _mouseSettingsDebounceCts;
    private CancellationTokenSource? _appPrefsDebounceCts;
    private bool _suppressPreferencesSave;
    private bool _suppressMouseSettingsSave;
    /// <summary>
    /// Stays false until saved preferences have been read once, so change handlers firing during
    /// the initial population do not save defaults over stored values.
    /// </summary>
    private bool _appPreferencesLoaded;

    // Placeholder rate-limit for the Current Polling Rate stepper — the
    // device's real implementation depends on its report-rate response
    // semantics, which we don't have yet. Internal (not private) so the
    // regression test can pin the exact floor.
    internal const int FallbackPollingRateHz = 1000;
}
