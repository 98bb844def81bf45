using RenlaNor.App.Models;
using RenlaNor.GrpcDependencies.Device;

namespace RenlaNor.App.Services;

/// <summary>
/// Most calls address a device by vendor id, product id and a device key; the keyboard calls take
/// only vendor and product id.
/// </summary>
public interface IUsbHidDeviceService
{
    /// <summary>
    /// Synchronous, so it returns whatever the service currently holds.
    /// </summary>
    List<HidDeviceResponse> GetDevices();
    /// <summary>
    /// Async start; pair it with StopCommunication.
    /// </summary>
    Task StartCommunication();
    /// <summary>
    /// Reports whether no tracked device is still connected.
    /// </summary>
    bool CheckIfAllDevicesAreDisconnected();
    void StopCommunication();

    /// <summary>
    /// Reads the device's battery percentage and charging state.
    /// </summary>
    Task<(int Level, bool IsCharging)> GetBatteryLevelAsync(int vendorId, int productId, string deviceKey);

    // ─── Write methods ────────────────────────────────────────────────────────
    Task<bool> SetDeviceLedColorAsync(
        int vendorId, int productId, string deviceKey, string deviceType,
        byte r, byte g, byte b, byte effect, byte brightness, byte speed);

    /// <summary>
    /// Push all DPI stages at once. Each tuple is (DpiValue, R, G, B).
    /// </summary>
    Task<bool> SetDpiStagesAsync(
        int vendorId, int productId, string deviceKey,
        IReadOnlyList<(int DpiValue, byte R, byte G, byte B)> stages);

    /// <summary>Pick which stage is active (0-indexed).</summary>
    Task<bool> SetActiveDpiStageAsync(
        int vendorId, int productId, string deviceKey, byte stageIndex);

    /// <summary>
    /// Push the report rate, in Hz (e.g. 125 / 250 / 500 / 1000).
    /// </summary>
    Task<bool> SetReportRateAsync(
        int vendorId, int productId, string deviceKey, int hz);

    /// <summary>
    /// Push the full per-button binding table at once.
    /// </summary>
    Task<bool> SetButtonBindingsAsync(
        int vendorId, int productId, string deviceKey,
        IReadOnlyList<(MouseButton Button, MouseButtonAction Action, MacroDefinition? Macro)> bindings);

    /// <summary>
    /// Push a whole device configuration at once: lighting, button bindings, mouse settings,
    /// DPI stages, active stage and report rate.
    /// </summary>
    Task<bool> ApplyDeviceConfigurationAsync(
        int vendorId, int productId, string deviceKey,
        (byte R, byte G, byte B, byte Effect, byte Brightness, byte Speed)? led,
        IReadOnlyList<(MouseButton Button, MouseButtonAction Action, MacroDefinition? Macro)>? bindings,
        (byte BtnDebounceMs, byte LiftOffMm)? mouseSettings,
        IReadOnlyList<(int DpiValue, byte R, byte G, byte B)>? dpiStages,
        int? activeStage,
        int? reportRateHz);

    /// <summary>
    /// Push the macro table at once. Each tuple is (Index, RepeatMode, Events, RepeatCount).
    /// </summary>
    Task<bool> SetMacrosAsync(
        int vendorId, int productId, string deviceKey,
        IReadOnlyList<(int Index, MacroRepeatMode Mode, IReadOnlyList<MacroEvent> Events, int RepeatCount)> entries);

    // ─── Last-applied reads ──────────────────────────────────────────────────
    /// <summary>
    /// Returns the most recent DPI stage index applied to the device. False if none is known.
    /// </summary>
    bool TryGetLastDpiStage(int vendorId, int productId, string deviceKey, out int stageIndex);

    /// <summary>Same as <see cref="TryGetLastDpiStage"/>, for the report rate.</summary>
    bool TryGetLastReportRate(int vendorId, int productId, string deviceKey, out int hz);

    // ─── Keyboard remapping ──────────────────────────────────────────────────

    /// <summary>
    /// Remap one key of the keyboard matrix.
    /// </summary>
    Task<bool> SetKeyMappingAsync(
        int vendorId, int productId, byte matrixIndex, byte type, byte code1, byte code2);

    /// <summary>
    /// Enumerate the keyboard's matrix slots as two maps (scancode to slot, and the user's
    /// overrides), bounded by <paramref name="maxSlot"/>. Null when the probe fails.
    /// </summary>
    Task<(IReadOnlyDictionary<byte, byte> ScancodeToSlot, IReadOnlyDictionary<byte, byte> UserOverrides)?>
        ProbeKeyMatrixAsync(int vendorId, int productId, int maxSlot = 128);

    /// <summary>
    /// Read the key configuration of each matrix slot up to <paramref name="maxSlot"/>.
    /// </summary>
    Task<IReadOnlyDictionary<byte, (byte Type, byte Code1, byte Code2)>?> ReadKeyMatrixAsync(
        int vendorId, int productId, int maxSlot = 128);

    /// <summary>
    /// Current key-actuation settings of the keyboard.
    /// </summary>
    Task<KeyActuationInfo?> GetKeyActuationAsync(int vendorId, int productId);

    /// <summary>
    /// Push key-actuation values to the keyboard.
    /// </summary>
    Task<bool> SetKeyActuationAsync(
        int vendorId, int productId,
        int pressCentiMm, int releaseCentiMm, bool rapidTrigger,
        int quickPressCentiMm, int quickReleaseCentiMm);

    /// <summary>
    /// Per-key actuation write for the given physical <paramref name="slots"/>.
    /// </summary>
    Task<bool> SetPerKeyActuationAsync(
        int vendorId, int productId,
        IReadOnlyCollection<int> slots,
        int pressCentiMm, int releaseCentiMm, bool rapidTrigger,
        int quickPressCentiMm, int quickReleaseCentiMm);

    /// <summary>
    /// Reads the extended-key table that SetExtendedKeysAsync writes.
    /// </summary>
    Task<ExtendedKeysInfo?> GetExtendedKeysAsync(int vendorId, int productId);

    /// <summary>
    /// Writes the whole set of entries in one call.
    /// </summary>
    Task<bool> SetExtendedKeysAsync(
        int vendorId, int productId,
        IReadOnlyList<ExtendedKeyRecord> entries);

    /// <summary>
    /// Raised when a device turns up on the device subscription.
    /// </summary>
    event EventHandler<SubscribeOnDevicesResponse> DeviceFound;
    /// <summary>
    /// Pushed stage changes, separate from the cached TryGetLastDpiStage value.
    /// </summary>
    event EventHandler<DpiStageChange> DpiStageChanged;
    /// <summary>
    /// Pushed report-rate changes, separate from the cached TryGetLastReportRate value.
    /// </summary>
    event EventHandler<ReportRateChange> ReportRateChanged;
    /// <summary>
    /// Pushed battery changes, apart from the polled GetBatteryLevelAsync.
    /// </summary>
    event EventHandler<BatteryChange> BatteryChanged;
    /// <summary>
    /// Carries the error message as a plain string.
    /// </summary>
    event EventHandler<string> NotifyError;
    /// <summary>
    /// True when the host becomes available, false when it is lost.
    /// </summary>
    event EventHandler<bool> HostAvailabilityChanged;
}

/// <summary>
/// None sits first, so it is the default value.
/// </summary>
public enum SessionState
{
    None,
    Active,
    Expired,
}

/// <summary>
/// Nothing, the first member, is the default value.
/// </summary>
public enum SignOutOutcome
{
    Nothing,
    SignedOut,
}
