/*
 * Implements the App's device-service interface in memory so view-model tests can push device
 * lists and inspect what was written. Raise fires DeviceFound synchronously on the caller's thread
 * with the response the test built. The configuration, LED and key-map writes append their
 * arguments to public lists in call order and return WritesSucceed. The other writes only return
 * that flag, and the reads answer with null, false or a negative level.
 */
using RenlaNor.App.Models;
using RenlaNor.App.Services;
using RenlaNor.GrpcDependencies.Device;

namespace RenlaNor.Tests.AppViewModels;

/// <summary>
/// The App's device seam without a DeviceHost: device events are raised by the test, and every
/// write is recorded and answered with the given result.
/// </summary>
internal sealed class RecordingDeviceService : IUsbHidDeviceService
{
    /// <summary>
    /// Result returned by every Set and Apply method. It is true by default, so writes succeed
    /// unless a test changes it.
    /// </summary>
    public bool WritesSucceed { get; set; } = true;
    /// <summary>
    /// Returned as-is by GetDevices and used for the all-disconnected check; nothing in this class
    /// adds to it.
    /// </summary>
    public List<HidDeviceResponse> Devices { get; } = [];
    /// <summary>
    /// Holds one entry per ApplyDeviceConfigurationAsync call, and a null part means the caller
    /// left that aspect out. The mouseSettings argument is not kept.
    /// </summary>
    public List<(int Vid, int Pid, string Key, (byte R, byte G, byte B, byte Effect, byte Brightness, byte Speed)? Led,
        IReadOnlyList<(MouseButton Button, MouseButtonAction Action, MacroDefinition? Macro)>? Bindings,
        IReadOnlyList<(int DpiValue, byte R, byte G, byte B)>? Stages, int? ActiveStage, int? RateHz)> Applied { get; } = [];
    public List<(byte R, byte G, byte B, byte Effect, byte Brightness, byte Speed)> Leds { get; } = [];
    public List<(byte Matrix, byte Type, byte Code1, byte Code2)> KeyMaps { get; } = [];

    /// <summary>
    /// Invokes subscribers synchronously, and does nothing when there are none.
    /// </summary>
    public void Raise(SubscribeOnDevicesResponse response) => DeviceFound?.Invoke(this, response);

    public List<HidDeviceResponse> GetDevices() => Devices;
    public Task StartCommunication() => Task.CompletedTask;
    /// <summary>
    /// True while Devices is empty, which it stays unless a test fills it.
    /// </summary>
    public bool CheckIfAllDevicesAreDisconnected() => Devices.Count == 0;
    public void StopCommunication() { }
    /// <summary>
    /// Every battery query gets level -1, not charging.
    /// </summary>
    public Task<(int Level, bool IsCharging)> GetBatteryLevelAsync(int vendorId, int productId, string deviceKey) => Task.FromResult((-1, false));

    public Task<bool> SetDeviceLedColorAsync(int vendorId, int productId, string deviceKey, string deviceType,
        byte r, byte g, byte b, byte effect, byte brightness, byte speed)
    {
        Leds.Add((r, g, b, effect, brightness, speed));
        return Task.FromResult(WritesSucceed);
    }

    public Task<bool> ApplyDeviceConfigurationAsync(int vendorId, int productId, string deviceKey,
        (byte R, byte G, byte B, byte Effect, byte Brightness, byte Speed)? led,
        IReadOnlyList<(MouseButton Button, MouseButtonAction Action, MacroDefinition? Macro)>? bindings,
        (byte BtnDebounceMs, byte LiftOffMm)? mouseSettings, IReadOnlyList<(int DpiValue, byte R, byte G, byte B)>? dpiStages,
        int? activeStage, int? reportRateHz)
    {
        Applied.Add((vendorId, productId, deviceKey, led, bindings, dpiStages, activeStage, reportRateHz));
        return Task.FromResult(WritesSucceed);
    }

    public Task<bool> SetDpiStagesAsync(int vendorId, int productId, string deviceKey, IReadOnlyList<(int DpiValue, byte R, byte G, byte B)> stages) => Task.FromResult(WritesSucceed);
    public Task<bool> SetActiveDpiStageAsync(int vendorId, int productId, string deviceKey, byte stageIndex) => Task.FromResult(WritesSucceed);
    public Task<bool> SetReportRateAsync(int vendorId, int productId, string deviceKey, int hz) => Task.FromResult(WritesSucceed);
    public Task<bool> SetButtonBindingsAsync(int vendorId, int productId, string deviceKey,
        IReadOnlyList<(MouseButton Button, MouseButtonAction Action, MacroDefinition? Macro)> bindings) => Task.FromResult(WritesSucceed);
    public Task<bool> SetMacrosAsync(int vendorId, int productId, string deviceKey,
        IReadOnlyList<(int Index, RenlaNor.App.MacroRepeatMode Mode, IReadOnlyList<MacroEvent> Events, int RepeatCount)> entries) => Task.FromResult(WritesSucceed);
    /// <summary>
    /// Both Try methods report no last value: false, with 0 in the out parameter.
    /// </summary>
    public bool TryGetLastDpiStage(int vendorId, int productId, string deviceKey, out int stageIndex) { stageIndex = 0; return false; }
    public bool TryGetLastReportRate(int vendorId, int productId, string deviceKey, out int hz) { hz = 0; return false; }
    public Task<bool> SetKeyMappingAsync(int vendorId, int productId, byte matrixIndex, byte type, byte code1, byte code2)
    {
        KeyMaps.Add((matrixIndex, type, code1, code2));
        return Task.FromResult(WritesSucceed);
    }
    /// <summary>
    /// The matrix probe and the read both return null.
    /// </summary>
    public Task<(IReadOnlyDictionary<byte, byte> ScancodeToSlot, IReadOnlyDictionary<byte, byte> UserOverrides)?> ProbeKeyMatrixAsync(int vendorId, int productId, int maxSlot = 128) =>
        Task.FromResult<(IReadOnlyDictionary<byte, byte>, IReadOnlyDictionary<byte, byte>)?>(null);
    public Task<IReadOnlyDictionary<byte, (byte Type, byte Code1, byte Code2)>?> ReadKeyMatrixAsync(int vendorId, int productId, int maxSlot = 128) =>
        Task.FromResult<IReadOnlyDictionary<byte, (byte, byte, byte)>?>(null);
    public Task<KeyActuationInfo?> GetKeyActuationAsync(int vendorId, int productId) => Task.FromResult<KeyActuationInfo?>(null);
    public Task<bool> SetKeyActuationAsync(int vendorId, int productId, int pressCentiMm, int releaseCentiMm, bool rapidTrigger,
        int quickPressCentiMm, int quickReleaseCentiMm) => Task.FromResult(WritesSucceed);
    public Task<bool> SetPerKeyActuationAsync(int vendorId, int productId, IReadOnlyCollection<int> slots, int pressCentiMm,
        int releaseCentiMm, bool rapidTrigger, int quickPressCentiMm, int quickReleaseCentiMm) => Task.FromResult(WritesSucceed);
    public Task<ExtendedKeysInfo?> GetExtendedKeysAsync(int vendorId, int productId) => Task.FromResult<ExtendedKeysInfo?>(null);
    public Task<bool> SetExtendedKeysAsync(int vendorId, int productId, IReadOnlyList<ExtendedKeyRecord> entries) => Task.FromResult(WritesSucceed);

    /// <summary>
    /// The only event that can fire, and only through Raise.
    /// </summary>
    public event EventHandler<SubscribeOnDevicesResponse>? DeviceFound;
    /// <summary>
    /// These events have empty accessors, so subscriptions are discarded and they never fire.
    /// </summary>
    public event EventHandler<DpiStageChange>? DpiStageChanged { add { } remove { } }
    public event EventHandler<ReportRateChange>? ReportRateChanged { add { } remove { } }
    public event EventHandler<BatteryChange>? BatteryChanged { add { } remove { } }
    public event EventHandler<string>? NotifyError { add { } remove { } }
    public event EventHandler<bool>? HostAvailabilityChanged { add { } remove { } }
}
