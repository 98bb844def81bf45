/*
 * Serves the device host's gRPC Device API. Most unary calls resolve a per-device helper from an
 * injected factory by vendor and product ID, and sometimes a device key. They convert and
 * range-check the request fields, then answer with a Success flag; the exception is GetDevices,
 * which turns failures into an Internal RpcException. Battery reads try the monitors' cached
 * readings first, then the Cosmo dongle's status report, then a blocking discovery read.
 * SubscribeOnDevices keeps a server stream open: it stores the writer in _serverStreamWriter,
 * hooks discovery and monitor events, and sends the current device list. Every later push from
 * those events passes through _streamWriteLock, and the finally block unhooks everything when the
 * client closes its side.
 */
using HidSharp;
using Grpc.Core;
using RenlaNor.DeviceHost.Helpers;
using RenlaNor.GrpcDependencies.Device;
using RenlaNor.Infrastructure.CustomEvents;
using RenlaNor.Infrastructure.Interfaces;
using RenlaNor.Infrastructure.Services;
using RenlaNor.Infrastructure.Classes;
using Device = RenlaNor.GrpcDependencies.Device.Device;
using ExtendedKeyCode = RenlaNor.Infrastructure.Classes.ExtendedKeyCode;
using ExtendedKeyCodeProto = RenlaNor.GrpcDependencies.Device.ExtendedKeyCode;
using ButtonBinding = RenlaNor.Infrastructure.Classes.ButtonBinding;

namespace RenlaNor.DeviceHost.Services;

/// <summary>
/// Overrides the handlers of the gRPC-generated Device.DeviceBase. The using alias at the top makes
/// Device mean that generated class, not a domain type of the same name.
/// </summary>
public class DeviceService : Device.DeviceBase
{
    private readonly ILogger<DeviceService> _logger;
    private readonly IHidDeviceDiscoveryService _hidDeviceDiscoveryService;
    private readonly IBluetoothDeviceDiscoveryService _bluetoothDeviceDiscoveryService;
    private readonly IHidDeviceProvider _hidDeviceProvider;
    private readonly IDeviceRgbServiceFactory _deviceRgbServiceFactory;
    /// <summary>
    /// The monitors are concrete classes rather than interfaces. Their events feed the subscription
    /// stream. The Taipan and Infinite monitors also count consumers, which SubscribeOnDevices
    /// takes and releases per subscriber.
    /// </summary>
    private readonly DpiStageMonitor _dpiStageMonitor;
    private readonly TaipanStateMonitor _taipanStateMonitor;
    private readonly CosmoStateMonitor _cosmoStateMonitor;
    private readonly SmartInfiniteBatteryMonitor _smartInfiniteBatteryMonitor;
    private readonly IDeviceKeyMappingServiceFactory _deviceKeyMappingServiceFactory;
    private readonly IDeviceKeyboardMacroServiceFactory _deviceKeyboardMacroServiceFactory;
    private readonly IDeviceActuationServiceFactory _deviceActuationServiceFactory;
    private readonly IDeviceExtendedKeysServiceFactory _deviceExtendedKeysServiceFactory;
    /// <summary>
    /// Resolves catalogue entries by VID/PID text or by device names. It serves both the unary
    /// lookup and the decoration of every device pushed to a subscriber.
    /// </summary>
    private readonly HidDeviceMapRegistry _registry;
    /// <summary>
    /// Holds the writer of the live subscription, or null when none is open. Each event handler
    /// copies it into a local before use, so a concurrent reset to null between the check and the
    /// write cannot pass null on.
    /// </summary>
    private IServerStreamWriter<SubscribeOnDevicesResponse>? _serverStreamWriter;
    /// <summary>
    /// A semaphore rather than a lock statement because the guarded write is awaited. All five send
    /// paths take it around WriteAsync, so two events firing at once never write to the gRPC stream
    /// concurrently; a gRPC server stream does not permit overlapping writes.
    /// </summary>
    private readonly SemaphoreSlim _streamWriteLock;

    public DeviceService(
        ILogger<DeviceService> logger,
        IHidDeviceDiscoveryService hidDeviceDiscoveryService,
        IBluetoothDeviceDiscoveryService bluetoothDeviceDiscoveryService,
        IHidDeviceProvider hidDeviceProvider,
        IDeviceRgbServiceFactory deviceRgbServiceFactory,
        DpiStageMonitor dpiStageMonitor,
        TaipanStateMonitor taipanStateMonitor,
        CosmoStateMonitor cosmoStateMonitor,
        SmartInfiniteBatteryMonitor smartInfiniteBatteryMonitor,
        IDeviceKeyMappingServiceFactory deviceKeyMappingServiceFactory,
        IDeviceKeyboardMacroServiceFactory deviceKeyboardMacroServiceFactory,
        IDeviceActuationServiceFactory deviceActuationServiceFactory,
        IDeviceExtendedKeysServiceFactory deviceExtendedKeysServiceFactory,
        HidDeviceMapRegistry registry)
    {
        // Each dependency is checked here, so a misconfigured container fails when the service is
        // constructed rather than on the first call that touches the missing piece.
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _hidDeviceDiscoveryService =
            hidDeviceDiscoveryService ?? throw new ArgumentNullException(nameof(hidDeviceDiscoveryService));
        _bluetoothDeviceDiscoveryService = bluetoothDeviceDiscoveryService ?? throw new ArgumentNullException(nameof(bluetoothDeviceDiscoveryService));
        _hidDeviceProvider = hidDeviceProvider ?? throw new ArgumentNullException(nameof(hidDeviceProvider));
        _deviceRgbServiceFactory = deviceRgbServiceFactory ?? throw new ArgumentNullException(nameof(deviceRgbServiceFactory));
        _dpiStageMonitor = dpiStageMonitor ?? throw new ArgumentNullException(nameof(dpiStageMonitor));
        _taipanStateMonitor = taipanStateMonitor ?? throw new ArgumentNullException(nameof(taipanStateMonitor));
        _cosmoStateMonitor = cosmoStateMonitor ?? throw new ArgumentNullException(nameof(cosmoStateMonitor));
        _smartInfiniteBatteryMonitor = smartInfiniteBatteryMonitor ?? throw new ArgumentNullException(nameof(smartInfiniteBatteryMonitor));
        _deviceKeyMappingServiceFactory = deviceKeyMappingServiceFactory ?? throw new ArgumentNullException(nameof(deviceKeyMappingServiceFactory));
        _deviceKeyboardMacroServiceFactory = deviceKeyboardMacroServiceFactory ?? throw new ArgumentNullException(nameof(deviceKeyboardMacroServiceFactory));
        _deviceActuationServiceFactory = deviceActuationServiceFactory ?? throw new ArgumentNullException(nameof(deviceActuationServiceFactory));
        _deviceExtendedKeysServiceFactory = deviceExtendedKeysServiceFactory ?? throw new ArgumentNullException(nameof(deviceExtendedKeysServiceFactory));
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        // Initial and maximum count are both 1, so exactly one sender can hold it at a time.
        _streamWriteLock = new SemaphoreSlim(1, 1);
    }



    // ========================================================================
    //  Catalogue lookup
    // ------------------------------------------------------------------------
    //  Answers "what is this device, by name and vendor/product ID, and which
    //  feature set does the catalogue give it". It touches nothing physical,
    //  so it is safe to call at any time from any client.
    // ========================================================================

    public override Task<GetDeviceCatalogEntryResponse> GetDeviceCatalogEntry(
        GetDeviceCatalogEntryRequest request,
        ServerCallContext context)
    {
        try
        {
            // The registry receives the IDs as decimal text from int.ToString. For example, vendor
            // 4660 is looked up as "4660", not as a hex string.
            var entry = _registry.FindCatalogEntryByVidPid(request.VendorId.ToString(), request.ProductId.ToString());
            var response = new GetDeviceCatalogEntryResponse { Found = entry is not null };
            if (entry is not null)
                response.CatalogEntry = entry;

            return Task.FromResult(response);
        }
        catch (Exception ex)
        {
            // Any failure is logged and returned as Found=false, so the client sees the same
            // answer for a lookup error as for an unknown device.
            _logger.LogError(ex, "Exception in {Operation}", nameof(GetDeviceCatalogEntry));
            return Task.FromResult(new GetDeviceCatalogEntryResponse { Found = false });
        }
    }

    /// <summary>
    /// Finds a connected HID device with the Cosmo reader's VID/PID and reads its vendor status
    /// report. Without a key, the first match is used; with a key, the match whose container ID,
    /// derived from its device path, equals the key. Returns null when nothing matches or anything
    /// throws, and logs only at debug level.
    /// </summary>
    internal CosmoStateReport? TryReadCosmoState(string? deviceKey)
    {
        try
        {
            // The query is lazy: GetDevices runs when FirstOrDefault enumerates it below, which is
            // still inside the try.
            var candidates = _hidDeviceProvider.GetDevices()
                .Where(d => d.VendorID == CosmoStateReader.VendorId && d.ProductID == CosmoStateReader.ProductId);
            // An empty key counts as no key, so a request without a DeviceKey reads whichever
            // Cosmo device the provider lists first.
            var target = string.IsNullOrEmpty(deviceKey)
                ? candidates.FirstOrDefault()
                : candidates.FirstOrDefault(d => DeviceContainerId.TryGet(d.DevicePath) == deviceKey);
            return target is null ? null : CosmoStateReader.TryRead(target);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "[Cosmo] could not read the vendor status report");
            return null;
        }
    }

    // ========================================================================
    //  Battery
    // ========================================================================

    /// <summary>
    /// The fresh reading a monitor already holds (dongle keyboards, then Taipan mice), else the
    /// Cosmo dongle's status report, else a read through discovery with the catalogue's battery
    /// command. Success = false when none gives a level in 1..100.
    /// </summary>
    public override async Task<GetBatteryLevelResponse> GetBatteryLevel(
        GetBatteryLevelRequest request,
        ServerCallContext context)
    {
        try
        {
            // The Taipan check runs only when the Infinite monitor has no fresh reading. Both use
            // the same freshness window and write the same out variable. A cached reading still
            // goes through BatteryResponse, so a cached level of 0 yields Success=false.
            int vid = request.VendorId, pid = request.ProductId;
            if (_smartInfiniteBatteryMonitor.TryGetBattery(vid, pid, SmartInfiniteBatteryMonitor.CacheFreshness, out var reading)
                || _taipanStateMonitor.TryGetBattery(vid, pid, SmartInfiniteBatteryMonitor.CacheFreshness, out reading))
                return BatteryResponse(reading.Percent, reading.IsCharging);

            // A Cosmo VID/PID never reaches the discovery read below; its answer comes from the
            // status report alone.
            if (vid == CosmoStateReader.VendorId && pid == CosmoStateReader.ProductId)
            {
                // A headset that is off has no level to give, though its dongle answers.
                var cosmo = TryReadCosmoState(request.DeviceKey);
                // The property pattern is false for null as well, so a missing dongle and a
                // powered-off headset both give Success=false. A powered-on reading still has to
                // pass the 1..100 filter.
                return cosmo is { PoweredOn: true }
                    ? BatteryResponse(cosmo.BatteryPercent, cosmo.IsCharging)
                    : new GetBatteryLevelResponse { Success = false };
            }

            // The read blocks on device I/O, so it runs off the request thread.
            var (percent, charging) = await Task.Run(() => _hidDeviceDiscoveryService.TryGetBatteryLevel(vid, pid));
            // The discovery result goes through the same filter. For example, 57 gives
            // Success=true with BatteryValue=57, while 0 or 101 gives Success=false.
            return BatteryResponse(percent, charging);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Exception in {Operation}", nameof(GetBatteryLevel));
            return new GetBatteryLevelResponse { Success = false };
        }
    }

    /// <summary>
    /// Only 1..100 counts as a reading. For any other value the charging flag is dropped too,
    /// because the failure response carries neither field.
    /// </summary>
    private static GetBatteryLevelResponse BatteryResponse(int percent, bool charging) =>
        percent is >= 1 and <= 100
            ? new GetBatteryLevelResponse { Success = true, BatteryValue = percent, IsCharging = charging }
            : new GetBatteryLevelResponse { Success = false };

    // ========================================================================
    //  RGB
    // ========================================================================

    public override async Task<SetDeviceLedColorResponse> SetDeviceLedColor(
        SetDeviceLedColorRequest request,
        ServerCallContext context)
    {
        try
        {
            // Null means no RGB-capable device matched. The request's DeviceType is only logged;
            // the service is chosen by VID, PID and device key.
            var service = _deviceRgbServiceFactory.CreateForDevice(request.VendorId, request.ProductId, request.DeviceKey);
            if (service is null)
            {
                _logger.LogWarning("[LED] no RGB-capable device for VID={VID} PID={PID} deviceType={Type}",
                    request.VendorId, request.ProductId, request.DeviceType);
                return new SetDeviceLedColorResponse { Success = false };
            }

            // Effect, brightness and speed are clamped into a byte rather than truncated. So 300
            // becomes 255 and -5 becomes 0, instead of wrapping to 44 and 251.
            var effectByte = (byte)Math.Clamp(request.Effect, 0, 255);
            var brightnessByte = (byte)Math.Clamp(request.Brightness, 0, 255);
            var speedByte = (byte)Math.Clamp(request.Speed, 0, 255);

            var success = await service.SetLedColorAsync(
                (byte)request.R, (byte)request.G, (byte)request.B,
                effectByte, brightnessByte, speedByte);
            return new SetDeviceLedColorResponse { Success = success };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Exception in {Operation}", nameof(SetDeviceLedColor));
            return new SetDeviceLedColorResponse { Success = false };
        }
    }

    // ========================================================================
    //  Mouse settings (DPI / polling rate)
    // ========================================================================

    public override async Task<SetDpiStagesResponse> SetDpiStages(
        SetDpiStagesRequest request,
        ServerCallContext context)
    {
        try
        {
            // The as-cast turns an RGB service that is not a mouse service into null. A lit device
            // without mouse support therefore gets the same refusal as no device at all.
            var service = _deviceRgbServiceFactory.CreateForDevice(request.VendorId, request.ProductId, request.DeviceKey) as IMouseRgbService;
            if (service is null)
            {
                _logger.LogWarning("[DPI] no mouse device for VID={VID} PID={PID}",
                    request.VendorId, request.ProductId);
                return new SetDpiStagesResponse { Success = false };
            }

            // Each stage is clamped field by field: the DPI into 0..65535 (70000 becomes 65535)
            // and the colour channels into 0..255. ToArray runs the conversion once, before the
            // await.
            var stages = request.Stages.Select(s => new DpiStageParams(
                DpiValue: (ushort)Math.Clamp(s.DpiValue, 0, 65535),
                R: (byte)Math.Clamp(s.R, 0, 255),
                G: (byte)Math.Clamp(s.G, 0, 255),
                B: (byte)Math.Clamp(s.B, 0, 255))).ToArray();

            // The stages array is passed in request order, so the first proto stage becomes the
            // first device stage.
            var success = await service.SetDpiStagesAsync(stages);
            return new SetDpiStagesResponse { Success = success };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Exception in {Operation}", nameof(SetDpiStages));
            return new SetDpiStagesResponse { Success = false };
        }
    }

    public override async Task<SetActiveDpiStageResponse> SetActiveDpiStage(
        SetActiveDpiStageRequest request,
        ServerCallContext context)
    {
        try
        {
            var service = _deviceRgbServiceFactory.CreateForDevice(request.VendorId, request.ProductId, request.DeviceKey) as IMouseRgbService;
            if (service is null)
            {
                _logger.LogWarning("[DPI] no mouse device for VID={VID} PID={PID}",
                    request.VendorId, request.ProductId);
                return new SetActiveDpiStageResponse { Success = false };
            }

            // The index is clamped into 0..7, so 9 selects index 7 and -1 selects index 0.
            var success = await service.SetActiveDpiStageAsync((byte)Math.Clamp(request.StageIndex, 0, 7));
            return new SetActiveDpiStageResponse { Success = success };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Exception in {Operation}", nameof(SetActiveDpiStage));
            return new SetActiveDpiStageResponse { Success = false };
        }
    }

    public override async Task<SetReportRateResponse> SetReportRate(
        SetReportRateRequest request,
        ServerCallContext context)
    {
        try
        {
            var service = _deviceRgbServiceFactory.CreateForDevice(request.VendorId, request.ProductId, request.DeviceKey) as IMouseRgbService;
            if (service is null)
            {
                _logger.LogWarning("[ReportRate] no mouse device for VID={VID} PID={PID}",
                    request.VendorId, request.ProductId);
                return new SetReportRateResponse { Success = false };
            }

            // Hz is passed through without a range check; the mouse service decides which rates it
            // accepts.
            var success = await service.SetReportRateAsync(request.Hz);
            return new SetReportRateResponse { Success = success };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Exception in {Operation}", nameof(SetReportRate));
            return new SetReportRateResponse { Success = false };
        }
    }

    // ========================================================================
    //  Button bindings
    // ========================================================================

    public override async Task<SetButtonBindingsResponse> SetButtonBindings(
        SetButtonBindingsRequest request,
        ServerCallContext context)
    {
        try
        {
            // Bindings are validated before the device is looked up. A malformed request is
            // therefore refused, with its reason logged, even when no mouse is attached.
            // MapBindings returns null plus a reason instead of clamping.
            var bindings = ProtoInput.MapBindings(request.Bindings, out var reason);
            if (bindings is null)
            {
                _logger.LogWarning("[Buttons] rejected request for VID={VID} PID={PID}: {Reason}",
                    request.VendorId, request.ProductId, reason);
                return new SetButtonBindingsResponse { Success = false };
            }

            var service = _deviceRgbServiceFactory.CreateForDevice(request.VendorId, request.ProductId, request.DeviceKey) as IMouseRgbService;
            if (service is null)
            {
                _logger.LogWarning("[Buttons] no mouse device for VID={VID} PID={PID}",
                    request.VendorId, request.ProductId);
                return new SetButtonBindingsResponse { Success = false };
            }

            var success = await service.SetButtonBindingsAsync(bindings);
            // A failed write is logged apart from the missing-device case, so the log tells the
            // two apart even though the client sees Success=false for both.
            if (!success)
                _logger.LogWarning("[Buttons] device write failed for VID={VID} PID={PID}",
                    request.VendorId, request.ProductId);

            return new SetButtonBindingsResponse { Success = success };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Exception in {Operation}", nameof(SetButtonBindings));
            return new SetButtonBindingsResponse { Success = false };
        }
    }

    // ========================================================================
    //  Macros
    // ========================================================================

    public override async Task<SetMacrosResponse> SetMacros(
        SetMacrosRequest request,
        ServerCallContext context)
    {
        try
        {
            // The macro factory takes no device key, so the service is chosen by VID/PID alone.
            // Here the service is resolved before the entries are checked, so a missing service is
            // reported even for invalid entries.
            var service = _deviceKeyboardMacroServiceFactory.CreateForDevice(request.VendorId, request.ProductId);
            if (service is null)
            {
                _logger.LogWarning("[MACRO] no macro service for VID={VID} PID={PID}",
                    request.VendorId, request.ProductId);
                return new SetMacrosResponse { Success = false };
            }

            var entries = ProtoInput.MapLibraryEntries(request.Entries, out var reason);
            if (entries is null)
            {
                _logger.LogWarning("[MACRO] rejected request for VID={VID} PID={PID}: {Reason}",
                    request.VendorId, request.ProductId, reason);
                return new SetMacrosResponse { Success = false };
            }

            // The call's cancellation token is passed through, so a client that cancels or
            // disconnects can stop the upload. The resulting exception lands in the catch below
            // and is reported as Success=false.
            var success = await service.UploadMacrosAsync(entries, context.CancellationToken);
            return new SetMacrosResponse { Success = success };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Exception in {Operation}", nameof(SetMacros));
            return new SetMacrosResponse { Success = false };
        }
    }

    // ========================================================================
    //  Apply a whole profile as one operation
    // ========================================================================

    public override async Task<ApplyDeviceConfigurationResponse> ApplyDeviceConfiguration(
        ApplyDeviceConfigurationRequest request,
        ServerCallContext context)
    {
        try
        {
            // An out-of-range binding refuses the whole request rather than
            // being clamped into a plausible one - see ProtoInput.
            List<ButtonBinding>? buttons = null;
            // Buttons stays null when the request carries no bindings, so the configuration
            // distinguishes "no buttons sent" from a mapped list.
            if (request.Bindings.Count > 0)
            {
                buttons = ProtoInput.MapBindings(request.Bindings, out var reason);
                if (buttons is null)
                {
                    _logger.LogWarning("[Apply] rejected request for VID={VID} PID={PID}: {Reason}",
                        request.VendorId, request.ProductId, reason);
                    return new ApplyDeviceConfigurationResponse { Success = false };
                }
            }

            var service = _deviceRgbServiceFactory.CreateForDevice(request.VendorId, request.ProductId, request.DeviceKey) as IMouseRgbService;
            if (service is null)
            {
                _logger.LogWarning("[Apply] no mouse device for VID={VID} PID={PID}",
                    request.VendorId, request.ProductId);
                return new ApplyDeviceConfigurationResponse { Success = false };
            }

            // Every section is optional. A missing LED or mouse-settings message, an empty DPI
            // list, or an unset active stage or report rate each becomes null here. Present values
            // are clamped into their byte or ushort ranges; for example, a brightness of 400
            // becomes 255.
            var configuration = new DeviceConfiguration
            {
                Led = request.Led is { } led
                    ? new LedConfig(
                        R: (byte)Math.Clamp(led.R, 0, 255),
                        G: (byte)Math.Clamp(led.G, 0, 255),
                        B: (byte)Math.Clamp(led.B, 0, 255),
                        Effect: (byte)led.Effect,
                        Brightness: (byte)Math.Clamp(led.Brightness, 0, 255),
                        Speed: (byte)Math.Clamp(led.Speed, 0, 255))
                    : null,
                Buttons = buttons,
                Settings = request.MouseSettings is { } settings
                    ? new MouseSettings(
                        BtnDebounceMs: (byte)Math.Clamp(settings.BtnDebounceMs, 0, 255),
                        LiftOffMm: (byte)Math.Clamp(settings.LiftOffMm, 0, 255))
                    : null,
                DpiStages = request.DpiStages.Count > 0
                    ? request.DpiStages.Select(s => new DpiStageParams(
                        DpiValue: (ushort)Math.Clamp(s.DpiValue, 0, 65535),
                        R: (byte)Math.Clamp(s.R, 0, 255),
                        G: (byte)Math.Clamp(s.G, 0, 255),
                        B: (byte)Math.Clamp(s.B, 0, 255))).ToArray()
                    : null,
                ActiveStage = request.HasActiveStage
                    ? (byte)Math.Clamp(request.ActiveStage, 0, 255)
                    : null,
                ReportRateHz = request.HasReportRateHz ? request.ReportRateHz : null,
            };

            // The whole configuration goes to the mouse service in one call. A false result is
            // logged and returned unchanged.
            var success = await service.ApplyConfigurationAsync(configuration);
            if (!success)
                _logger.LogWarning("[Apply] device write failed for VID={VID} PID={PID}",
                    request.VendorId, request.ProductId);

            return new ApplyDeviceConfigurationResponse { Success = success };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Exception in {Operation}", nameof(ApplyDeviceConfiguration));
            return new ApplyDeviceConfigurationResponse { Success = false };
        }
    }

    // ========================================================================
    //  Per-key matrix
    // ========================================================================

    public override async Task<ProbeKeyMatrixResponse> ProbeKeyMatrix(
        ProbeKeyMatrixRequest request,
        ServerCallContext context)
    {
        try
        {
            // The key-mapping factory is chosen by VID/PID only; a null service yields
            // Success=false without a log entry.
            var service = _deviceKeyMappingServiceFactory.CreateForDevice(request.VendorId, request.ProductId);
            if (service is null)
                return new ProbeKeyMatrixResponse { Success = false };

            // A MaxSlot of zero or below means the default of 128. For example, 0 and -3 both
            // probe 128 slots, while 64 probes 64.
            var maxSlot = request.MaxSlot <= 0 ? 128 : request.MaxSlot;
            // Both probes run one after the other, and the overrides probe runs even when the
            // defaults came back null. Only the defaults decide success; a null overrides result
            // just leaves UserOverrides empty.
            var defaults = await service.ProbeDefaultMatrixAsync(maxSlot, context.CancellationToken);
            var overrides = await service.ProbeUserOverridesAsync(maxSlot, context.CancellationToken);
            if (defaults is null)
                return new ProbeKeyMatrixResponse { Success = false };

            var response = new ProbeKeyMatrixResponse { Success = true };
            // Each scancode-to-slot pair goes into the proto map. The indexer overwrites, so a
            // repeated scancode keeps its last slot.
            foreach (var (scancode, slot) in defaults)
                response.ScancodeToSlot[scancode] = slot;

            if (overrides is not null)
            {
                foreach (var (scancode, slot) in overrides)
                    response.UserOverrides[scancode] = slot;
            }

            return response;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Exception in {Operation}", nameof(ProbeKeyMatrix));
            return new ProbeKeyMatrixResponse { Success = false };
        }
    }

    // The combined read: every slot's record in one round trip.
    public override async Task<ReadKeyMatrixResponse> ReadKeyMatrix(
        ReadKeyMatrixRequest request,
        ServerCallContext context)
    {
        try
        {
            var service = _deviceKeyMappingServiceFactory.CreateForDevice(request.VendorId, request.ProductId);
            if (service is null)
                return new ReadKeyMatrixResponse { Success = false };

            // Same default as the probe: zero or below reads 128 slots.
            var maxSlot = request.MaxSlot <= 0 ? 128 : request.MaxSlot;
            var records = await service.ReadKeyMatrixAsync(maxSlot, context.CancellationToken);
            if (records is null)
                return new ReadKeyMatrixResponse { Success = false };

            var response = new ReadKeyMatrixResponse { Success = true };
            // Records come keyed by slot. Each record's low code becomes Code1 and its high code
            // becomes Code2.
            foreach (var (slot, record) in records)
            {
                response.Records[slot] = new KeyMatrixRecordProto
                {
                    Type = record.Type,
                    Code1 = record.CodeLow,
                    Code2 = record.CodeHigh,
                };
            }

            return response;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Exception in {Operation}", nameof(ReadKeyMatrix));
            return new ReadKeyMatrixResponse { Success = false };
        }
    }

    public override async Task<SetKeyMappingResponse> SetKeyMapping(
        SetKeyMappingRequest request,
        ServerCallContext context)
    {
        try
        {
            var service = _deviceKeyMappingServiceFactory.CreateForDevice(request.VendorId, request.ProductId);
            if (service is null)
            {
                _logger.LogWarning("[KEY] no key-mapping service for VID={VID} PID={PID}",
                    request.VendorId, request.ProductId);
                return new SetKeyMappingResponse { Success = false };
            }

            // Every byte field is clamped rather than refused, so a matrix index of 300 is written
            // to index 255. Extended keys instead refuse an out-of-range code.
            var matrixIndex = (byte)Math.Clamp(request.MatrixIndex, 0, 255);
            var typeByte = (byte)Math.Clamp(request.TypeByte, 0, 255);
            var code1 = (byte)Math.Clamp(request.Code1, 0, 255);
            var code2 = (byte)Math.Clamp(request.Code2, 0, 255);

            // The four bytes go to the service in this order, with the call's cancellation token.
            var success = await service.SetKeyMappingAsync(
                matrixIndex, typeByte, code1, code2,
                context.CancellationToken);
            return new SetKeyMappingResponse { Success = success };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Exception in {Operation}", nameof(SetKeyMapping));
            return new SetKeyMappingResponse { Success = false };
        }
    }

    // ========================================================================
    //  Per-key actuation
    // ========================================================================
    //
    //  Every distance crosses as centi-millimetres, so nothing rounds between
    //  the wire and the device. The service resolves which keys to touch.

    public override async Task<GetKeyActuationResponse> GetKeyActuation(
        GetKeyActuationRequest request,
        ServerCallContext context)
    {
        try
        {
            var service = _deviceActuationServiceFactory.CreateForDevice(request.VendorId, request.ProductId);
            if (service is null)
                // Supported false, NOT success false. Conflating the two
                // is how an unsupported keyboard ends up looking broken.
                return new GetKeyActuationResponse { Success = true, Supported = false };

            // A service that exists but reads no state is also reported as unsupported, with
            // Success still true.
            var state = await service.ReadAsync(context.CancellationToken);
            if (state is null)
                return new GetKeyActuationResponse { Success = true, Supported = false };

            // Everything comes from one ReadAsync: the global values, the press and rapid-trigger
            // limits, the step size and the defaults.
            var response = new GetKeyActuationResponse
            {
                Success = true,
                Supported = true,
                Values = ToProto(state.Values),
                PressMinCentiMm = (uint)state.Limits.PressMinCentiMm,
                PressMaxCentiMm = (uint)state.Limits.PressMaxCentiMm,
                RtMinCentiMm = (uint)state.Limits.RtMinCentiMm,
                RtMaxCentiMm = (uint)state.Limits.RtMaxCentiMm,
                StepMicrometres = (uint)state.Limits.StepMicrometres,
                Defaults = ToProto(state.Limits.Defaults),
            };
            // Per-key values are copied into the proto map keyed by slot. An empty PerKeyValues
            // leaves the map empty.
            foreach (var (slot, values) in state.PerKeyValues)
                response.PerKeyValues[slot] = ToProto(values);

            return response;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Exception in {Operation}", nameof(GetKeyActuation));
            return new GetKeyActuationResponse { Success = false };
        }
    }

    public override async Task<SetKeyActuationResponse> SetKeyActuation(
        SetKeyActuationRequest request,
        ServerCallContext context)
    {
        try
        {
            var service = _deviceActuationServiceFactory.CreateForDevice(request.VendorId, request.ProductId);
            // A request without a Values message is refused the same way as a device without an
            // actuation service, under the same warning text.
            if (service is null || request.Values is null)
            {
                _logger.LogWarning("[ACT] no actuation service for VID={VID} PID={PID}",
                    request.VendorId, request.ProductId);
                return new SetKeyActuationResponse { Success = false };
            }

            // The uint wire fields become ints unchanged. In centi-millimetres, a press of 150
            // stands for 1.50 mm.
            var values = new KeyboardActuationValues(
                PressCentiMm: (int)request.Values.PressCentiMm,
                ReleaseCentiMm: (int)request.Values.ReleaseCentiMm,
                RapidTrigger: request.Values.RapidTrigger,
                QuickPressCentiMm: (int)request.Values.QuickPressCentiMm,
                QuickReleaseCentiMm: (int)request.Values.QuickReleaseCentiMm);

            var success = await service.WriteAsync(values, context.CancellationToken);
            return new SetKeyActuationResponse { Success = success };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Exception in {Operation}", nameof(SetKeyActuation));
            return new SetKeyActuationResponse { Success = false };
        }
    }

    public override async Task<SetPerKeyActuationResponse> SetPerKeyActuation(
        SetPerKeyActuationRequest request,
        ServerCallContext context)
    {
        try
        {
            var service = _deviceActuationServiceFactory.CreateForDevice(request.VendorId, request.ProductId);
            // Refuses when the service, the values or the slots are missing, and logs which was
            // present. An empty slot list is refused here, so WriteKeysAsync never receives one.
            if (service is null || request.Values is null || request.Slots.Count == 0)
            {
                _logger.LogWarning("[ACT] per-key write refused for VID={VID} PID={PID}: service={HasService} values={HasValues} slots={Slots}",
                    request.VendorId, request.ProductId, service is not null, request.Values is not null, request.Slots.Count);
                return new SetPerKeyActuationResponse { Success = false };
            }

            var values = new KeyboardActuationValues(
                PressCentiMm: (int)request.Values.PressCentiMm,
                ReleaseCentiMm: (int)request.Values.ReleaseCentiMm,
                RapidTrigger: request.Values.RapidTrigger,
                QuickPressCentiMm: (int)request.Values.QuickPressCentiMm,
                QuickReleaseCentiMm: (int)request.Values.QuickReleaseCentiMm);

            // The repeated slots field is handed over directly; the service resolves which keys to
            // write.
            var success = await service.WriteKeysAsync(request.Slots, values, context.CancellationToken);
            return new SetPerKeyActuationResponse { Success = success };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Exception in {Operation}", nameof(SetPerKeyActuation));
            return new SetPerKeyActuationResponse { Success = false };
        }
    }

    /// <summary>
    /// Converts the service's int distances back to the wire's uint fields, the reverse of the
    /// mapping in the two setters above.
    /// </summary>
    private static KeyActuationValues ToProto(KeyboardActuationValues values) => new()
    {
        PressCentiMm = (uint)values.PressCentiMm,
        ReleaseCentiMm = (uint)values.ReleaseCentiMm,
        RapidTrigger = values.RapidTrigger,
        QuickPressCentiMm = (uint)values.QuickPressCentiMm,
        QuickReleaseCentiMm = (uint)values.QuickReleaseCentiMm,
    };

    // ========================================================================
    //  Extended keys
    // ========================================================================
    //
    //  The richer key kinds - hold/tap, dual-mapping, snap-tap. A failed or
    //  refused operation is reported as success-false, NEVER as "not
    //  supported"; only a device without such a service says so.

    public override async Task<GetExtendedKeysResponse> GetExtendedKeys(
        GetExtendedKeysRequest request,
        ServerCallContext context)
    {
        try
        {
            // There are three outcomes. No service, or an Unsupported read status, gives
            // Success=true with Supported=false. A null State otherwise gives Success=false.
            // Anything else is a full answer.
            var service = _deviceExtendedKeysServiceFactory.CreateForDevice(request.VendorId, request.ProductId);
            if (service is null)
                return new GetExtendedKeysResponse { Success = true, Supported = false };

            var result = await service.ReadAsync(context.CancellationToken);
            if (result.Status == ExtendedKeysReadStatus.Unsupported)
                return new GetExtendedKeysResponse { Success = true, Supported = false };

            if (result.State is null)
            {
                _logger.LogWarning("[EXT] read failed for VID={VID} PID={PID} — reporting a failure, not a verdict",
                    request.VendorId, request.ProductId);
                return new GetExtendedKeysResponse { Success = false };
            }

            // AreaBytes, FreeBytes and Repaired are copied from the read state unchanged.
            var state = result.State;
            var response = new GetExtendedKeysResponse
            {
                Success = true,
                Supported = true,
                AreaBytes = state.AreaBytes,
                FreeBytes = state.FreeBytes,
                Repaired = state.Repaired,
            };
            foreach (var entry in state.Entries)
                response.Entries.Add(ToProto(entry));
            // Blocked slots are copied as the service reports them.
            response.BlockedSlots.AddRange(state.BlockedSlots);

            return response;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Exception in {Operation}", nameof(GetExtendedKeys));
            return new GetExtendedKeysResponse { Success = false };
        }
    }

    public override async Task<SetExtendedKeysResponse> SetExtendedKeys(
        SetExtendedKeysRequest request,
        ServerCallContext context)
    {
        try
        {
            // Unlike the getter, a missing service here is Success=false, because there is nothing
            // to write to.
            var service = _deviceExtendedKeysServiceFactory.CreateForDevice(request.VendorId, request.ProductId);
            if (service is null)
            {
                _logger.LogWarning("[EXT] no extended-keys service for VID={VID} PID={PID}",
                    request.VendorId, request.ProductId);
                return new SetExtendedKeysResponse { Success = false };
            }

            // Entries are converted in request order, and the first bad one refuses the whole
            // request before WriteAsync. A request is never written partially. For example, a Mode
            // of 300 fails the range test, and a byte value with no named ExtendedKeyMode fails
            // IsDefined.
            var entries = new List<ExtendedKeyEntry>(request.Entries.Count);
            foreach (var proto in request.Entries)
            {
                // The range check happens on the way in: an out-of-range enum is
                // refused rather than clamped into a mode that was never meant.
                if (proto.Mode is < 0 or > 0xFF || !Enum.IsDefined(typeof(ExtendedKeyMode), (byte)proto.Mode))
                {
                    _logger.LogWarning("[EXT] refusing entry with unknown mode 0x{Mode:X2}", proto.Mode);
                    return new SetExtendedKeysResponse { Success = false };
                }
                // A missing hold or tap key is accepted as ExtendedKeyCode.None. Only a present
                // code with a field outside 0..255 refuses the entry.
                if (!TryFromProto(proto.HoldKey, out var hold) || !TryFromProto(proto.TapKey, out var tap))
                {
                    _logger.LogWarning("[EXT] refusing entry on slot {Slot}: an output code is outside a byte",
                        proto.Slot1);
                    return new SetExtendedKeysResponse { Success = false };
                }
                // The mode is cast through byte because it was validated as a byte-valued
                // ExtendedKeyMode above. The slots, priority and time pass through unchanged.
                entries.Add(new ExtendedKeyEntry(
                    (ExtendedKeyMode)(byte)proto.Mode,
                    proto.Slot1,
                    proto.Slot2,
                    proto.Priority,
                    proto.TimeMs,
                    hold,
                    tap));
            }

            // WriteAsync returns an ExtendedKeysWriteResult rather than a bool; only its Verified
            // value counts.
            var success = await service.WriteAsync(entries, context.CancellationToken);
            return new SetExtendedKeysResponse
            {
                // Only a verified write counts; any other outcome, or none,
                // is reported as a failure.
                Success = success == ExtendedKeysWriteResult.Verified,
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Exception in {Operation}", nameof(SetExtendedKeys));
            return new SetExtendedKeysResponse { Success = false };
        }
    }

    /// <summary>
    /// Maps an entry back to the wire, widening the mode to int; this is the inverse of the byte
    /// check in SetExtendedKeys.
    /// </summary>
    private static ExtendedKey ToProto(ExtendedKeyEntry entry) => new()
    {
        Mode = (int)entry.Mode,
        Slot1 = entry.Slot1,
        Slot2 = entry.Slot2,
        Priority = entry.Priority,
        TimeMs = entry.TimeMs,
        HoldKey = ToProto(entry.HoldKey),
        TapKey = ToProto(entry.TapKey),
    };

    /// <summary>
    /// Each byte widens to the proto's int fields, so a read never needs the range check that
    /// writes do.
    /// </summary>
    private static ExtendedKeyCodeProto ToProto(ExtendedKeyCode code) => new()
    {
        TypeByte = code.TypeByte,
        Code1 = code.Code1,
        Code2 = code.Code2,
    };

    // Returns false rather than clamping: an output code that does not fit a byte
    // is a failure, not something to silently make different.
    private static bool TryFromProto(ExtendedKeyCodeProto? code, out ExtendedKeyCode result)
    {
        // The result starts as None, so both the null path and the refused path leave a defined
        // value in the out parameter.
        result = ExtendedKeyCode.None;
        if (code is null)
            return true;
        if (code.TypeByte is < 0 or > 255
            || code.Code1 is < 0 or > 255
            || code.Code2 is < 0 or > 255)
        {
            return false;
        }
        result = new ExtendedKeyCode((byte)code.TypeByte, (byte)code.Code1, (byte)code.Code2);
        return true;
    }

    // ========================================================================
    //  Device subscription
    // ------------------------------------------------------------------------
    //  Read path: drain the request stream (discard the opening client
    //  handshake), then push current HID/Bluetooth state and react to device
    //  change events until the client disconnects. Every message is wrapped
    //  in try/catch so a single failed device touch cannot kill the
    //  subscription.
    // ========================================================================

    public override async Task<BatchDevicesResponse> GetDevices(
        GetDevicesRequest request,
        ServerCallContext context)
    {
        try
        {
            // A single snapshot tagged with the caller's RequestId. It goes through the same Cosmo
            // filter, grouping and catalogue decoration as the subscription pushes.
            var response = new BatchDevicesResponse { RequestId = request.RequestId };
            var hidDevices = PresentableDevices(_hidDeviceDiscoveryService.GetClientUsbDevicesList()).ToArray();
            foreach (var device in hidDevices)
                response.HidEntries.Add(MapHidWithCatalog(device));
            return response;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Exception occurred in {Operation}", nameof(GetDevices));
            // Unlike the other handlers, a failure here reaches the client as an Internal
            // RpcException with a fixed message; the exception itself is only logged.
            throw new RpcException(new Status(StatusCode.Internal, "Server internal error occurred"));
        }
    }

    public override async Task SubscribeOnDevices(
        IAsyncStreamReader<SubscribeOnDevicesRequest> requestStream,
        IServerStreamWriter<SubscribeOnDevicesResponse> responseStream,
        ServerCallContext context)
    {
        try
        {
            // Drain the request stream for the connection's whole life,
            // discarding the client handshake until the client closes its
            // side of the stream.
            var readTask = Task.Run(async () =>
            {
                // Each incoming message calls the handshake handler. The loop ends when the client
                // completes its side of the stream, which in turn completes readTask.
                await foreach (var request in requestStream.ReadAllAsync())
                    await HandleClientHandshakeRequestAsync(requestStream, responseStream);
            }, context.CancellationToken);

            // Take a consumer reference on the Taipan and Infinite state
            // pollers; the finally block below releases it again when the
            // client disconnects.
            _taipanStateMonitor.AddConsumer();
            _smartInfiniteBatteryMonitor.AddConsumer();
            // This try pairs with the finally below, so the consumer counts taken above are
            // released even when sending the initial snapshot throws.
            try
            {
                // Skips all setup if the call was already cancelled or the client already closed
                // its stream. The finally still releases the consumers.
                if (!context.CancellationToken.IsCancellationRequested && !readTask.IsCompleted)
                {
                    // The writer is stored before the handlers are attached, so an event arriving
                    // right after attachment already finds a writer to push through.
                    _serverStreamWriter = responseStream;
                    _hidDeviceDiscoveryService.HidDeviceListChanged += HidDeviceDiscoveryService_DeviceListChanged;
                    _bluetoothDeviceDiscoveryService.DeviceConnectionChanged += BluetoothDeviceDiscoveryService_DeviceConnectionChanged;
                    _dpiStageMonitor.StageChanged += DpiStageMonitor_StageChanged;
                    _dpiStageMonitor.ReportRateChanged += DpiStageMonitor_ReportRateChanged;
                    _taipanStateMonitor.StageChanged += TaipanStateMonitor_StageChanged;
                    _taipanStateMonitor.BatteryChanged += TaipanStateMonitor_BatteryChanged;
                    _smartInfiniteBatteryMonitor.BatteryChanged += SmartInfiniteBatteryMonitor_BatteryChanged;
                    _cosmoStateMonitor.PowerStateChanged += CosmoStateMonitor_PowerStateChanged;

                    // The initial snapshot goes out with request ID 0, the same ID the
                    // event-driven pushes use. It sends one message for all HID devices, then one
                    // message per Bluetooth device.
                    var hidDevices = PresentableDevices(_hidDeviceDiscoveryService.GetClientUsbDevicesList())
                        .ToArray();
                    await SendHidDevicesChanged(responseStream, 0, hidDevices);
                    foreach (var bluetoothDevice in await _bluetoothDeviceDiscoveryService.GetBluetoothDevicesAsync())
                        await SendBluetoothDevicesChanged(responseStream, 0, bluetoothDevice);

                    // Ask the monitors to push the current state right away:
                    // the change events only fire on a change, so the client
                    // would otherwise see nothing until the next one.
                    _dpiStageMonitor.RequestStateRefresh();
                    _taipanStateMonitor.RequestStateRefresh();

                    // Awaiting the read loop keeps the call, and so the response stream, open.
                    // When the client closes its side, control falls through to the finally.
                    await readTask;
                }
            }
            finally
            {
                // The handlers are detached before the writer is cleared. A push already in flight
                // has copied the writer earlier; if its write fails, the sender's own try/catch
                // logs it.
                _hidDeviceDiscoveryService.HidDeviceListChanged -= HidDeviceDiscoveryService_DeviceListChanged;
                _bluetoothDeviceDiscoveryService.DeviceConnectionChanged -= BluetoothDeviceDiscoveryService_DeviceConnectionChanged;
                _dpiStageMonitor.StageChanged -= DpiStageMonitor_StageChanged;
                _dpiStageMonitor.ReportRateChanged -= DpiStageMonitor_ReportRateChanged;
                _taipanStateMonitor.StageChanged -= TaipanStateMonitor_StageChanged;
                _taipanStateMonitor.BatteryChanged -= TaipanStateMonitor_BatteryChanged;
                _smartInfiniteBatteryMonitor.BatteryChanged -= SmartInfiniteBatteryMonitor_BatteryChanged;
                _cosmoStateMonitor.PowerStateChanged -= CosmoStateMonitor_PowerStateChanged;
                _taipanStateMonitor.RemoveConsumer();
                _smartInfiniteBatteryMonitor.RemoveConsumer();
                // Clearing the field makes any handler that runs after this point return without
                // writing.
                _serverStreamWriter = null;
            }
        }
        catch (Exception e)
        {
            // The exception is logged and swallowed, so the call ends normally from the client's
            // side.
            _logger.LogError(e, "Exception occurred in {Operation}", nameof(SubscribeOnDevices));
        }
    }

    private async Task HandleClientHandshakeRequestAsync(
        IAsyncStreamReader<SubscribeOnDevicesRequest> requestStream,
        IServerStreamWriter<SubscribeOnDevicesResponse> responseStream)
    {
    }

    /// <summary>
    /// Sends all devices in one message, so the client always receives the full list rather than a
    /// change set.
    /// </summary>
    private async Task SendHidDevicesChanged(
        IServerStreamWriter<SubscribeOnDevicesResponse> responseStream,
        int requestId,
        IEnumerable<HidDeviceState> hidDevices)
    {
        // The argument checks sit outside the try, so a null argument throws to the caller instead
        // of being logged here. Every current caller wraps the call in its own try/catch.
        ArgumentNullException.ThrowIfNull(responseStream);
        ArgumentNullException.ThrowIfNull(hidDevices);

        try
        {
            var response = new SubscribeOnDevicesResponse
            {
                RequestId = requestId,
                SenderType = SenderType.Usb,
            };
            foreach (var device in hidDevices)
                response.HidEntries.Add(MapHidWithCatalog(device));

            // The message is built before the lock is taken, so catalogue lookups never hold up
            // other senders.
            await _streamWriteLock.WaitAsync();
            try
            {
                await responseStream.WriteAsync(response);
            }
            finally
            {
                _streamWriteLock.Release();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Exception occurred in {Operation}", nameof(SendHidDevicesChanged));
        }
    }

    private async Task SendBluetoothDevicesChanged(
        IServerStreamWriter<SubscribeOnDevicesResponse> responseStream,
        int requestId,
        BluetoothDeviceState bluetoothDevice)
    {
        ArgumentNullException.ThrowIfNull(responseStream);
        ArgumentNullException.ThrowIfNull(bluetoothDevice);

        try
        {
            var response = new SubscribeOnDevicesResponse
            {
                RequestId = requestId,
                SenderType = SenderType.Bluetooth,
                BluetoothEntry = MapBluetoothWithCatalog(bluetoothDevice),
            };

            // The same lock as the HID path, so a Bluetooth message cannot overlap a HID list or
            // an event push.
            await _streamWriteLock.WaitAsync();
            try
            {
                await responseStream.WriteAsync(response);
            }
            finally
            {
                _streamWriteLock.Release();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Exception occurred in {Operation}", nameof(SendBluetoothDevicesChanged));
        }
    }

    /// <summary>
    /// Tries the VID/PID catalogue key first, then falls back to a lookup by client and product
    /// name. A device whose IDs are missing from the catalogue can thus still be matched by its
    /// names.
    /// </summary>
    private HidDeviceResponse MapHidWithCatalog(HidDeviceState hidDeviceState)
    {
        var response = DevicesHelper.Map(hidDeviceState);
        var catalogEntry = _registry.FindCatalogEntryByVidPid(hidDeviceState.VendorId, hidDeviceState.ProductId) ??
                           _registry.FindCatalogEntry(hidDeviceState.ClientName, hidDeviceState.ProductName);
        if (catalogEntry is not null)
            response.CatalogEntry = catalogEntry;

        return response;
    }

    private BluetoothDeviceResponse MapBluetoothWithCatalog(BluetoothDeviceState bluetoothDevice)
    {
        var response = DevicesHelper.Map(bluetoothDevice);
        // Bluetooth devices are matched by client name alone.
        var catalogEntry = _registry.FindBluetoothCatalogEntry(bluetoothDevice.ClientName);
        if (catalogEntry is not null)
            response.CatalogEntry = catalogEntry;

        return response;
    }

    private void DpiStageMonitor_StageChanged(DpiStageMonitor.StageEvent e)
    {
        // The discard lets the event handler return at once. SendDpiStageChangeAsync checks for a
        // writer itself and logs its own write failures.
        _ = SendDpiStageChangeAsync(e.VendorId, e.ProductId, e.DevicePath, e.Stage, e.DeviceKey); // fire-and-forget
    }

    private void TaipanStateMonitor_BatteryChanged(TaipanStateMonitor.BatteryEvent e)
    {
        // The field is read once into a local, so a concurrent reset to null between the check and
        // the send cannot pass null on.
        IServerStreamWriter<SubscribeOnDevicesResponse>? writer = _serverStreamWriter;
        if (writer is null) return;
        _ = SendBatteryChangedAsync(writer, e);
    }

    // Second producer into the same battery push as the Taipan; the client
    // tells the devices apart by the PID inside.
    private void SmartInfiniteBatteryMonitor_BatteryChanged(TaipanStateMonitor.BatteryEvent e)
    {
        IServerStreamWriter<SubscribeOnDevicesResponse>? writer = _serverStreamWriter;
        if (writer is null) return;
        _ = SendBatteryChangedAsync(writer, e);
    }

    private async Task SendBatteryChangedAsync(
        IServerStreamWriter<SubscribeOnDevicesResponse> writer,
        TaipanStateMonitor.BatteryEvent e)
    {
        try
        {
            // Here the lock wait sits inside the try as well, so any failure on this path is
            // logged only at debug level.
            await _streamWriteLock.WaitAsync();
            try
            {
                // A null DeviceKey is sent as an empty string, because Google.Protobuf string
                // properties reject null.
                await writer.WriteAsync(new SubscribeOnDevicesResponse
                {
                    RequestId = 0,
                    SenderType = SenderType.Usb,
                    BatteryChange = new BatteryChange
                    {
                        VendorId = e.VendorId,
                        ProductId = e.ProductId,
                        DeviceKey = e.DeviceKey ?? string.Empty,
                        Known = e.Known,
                        Percent = e.Percent,
                        IsCharging = e.IsCharging,
                    },
                });
            }
            finally
            {
                _streamWriteLock.Release();
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to push a battery change to the client");
        }
    }

    private void TaipanStateMonitor_StageChanged(TaipanStateMonitor.StageEvent e)
    {
        _ = SendDpiStageChangeAsync(e.VendorId, e.ProductId, e.DevicePath, e.Stage, e.DeviceKey); // fire-and-forget
    }

    /// <summary>
    /// Both the Taipan and the DPI monitor feed this one message type. The lock wait sits outside
    /// the try, so the finally releases only a semaphore that was actually acquired.
    /// </summary>
    private async Task SendDpiStageChangeAsync(int vendorId, int productId, string devicePath, int stage, string deviceKey)
    {
        IServerStreamWriter<SubscribeOnDevicesResponse>? writer = _serverStreamWriter;
        if (writer is null) return;
        await _streamWriteLock.WaitAsync();
        try
        {
            // RequestId keeps its proto default of 0, matching the other event pushes.
            await writer.WriteAsync(new SubscribeOnDevicesResponse
            {
                SenderType = SenderType.Usb,
                DpiStageChange = new DpiStageChange
                {
                    VendorId = vendorId,
                    ProductId = productId,
                    DevicePath = devicePath,
                    StageIndex = stage,
                    DeviceKey = deviceKey ?? string.Empty,
                },
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Exception occurred in {Operation}", nameof(SendDpiStageChangeAsync));
        }
        finally
        {
            _streamWriteLock.Release();
        }
    }

    private void DpiStageMonitor_ReportRateChanged(DpiStageMonitor.RateEvent e)
    {
        // Report-rate changes come only from the DPI stage monitor and take the same
        // fire-and-forget route as stage changes.
        _ = SendReportRateChangeAsync(e.VendorId, e.ProductId, e.DevicePath, e.Hz, e.DeviceKey); // fire-and-forget
    }

    /// <summary>
    /// Same shape as the stage push: writer snapshot, lock, write, and a logged failure that never
    /// reaches the event source.
    /// </summary>
    private async Task SendReportRateChangeAsync(int vendorId, int productId, string devicePath, int hz, string deviceKey)
    {
        IServerStreamWriter<SubscribeOnDevicesResponse>? writer = _serverStreamWriter;
        if (writer is null) return;
        await _streamWriteLock.WaitAsync();
        try
        {
            await writer.WriteAsync(new SubscribeOnDevicesResponse
            {
                SenderType = SenderType.Usb,
                ReportRateChange = new ReportRateChange
                {
                    VendorId = vendorId,
                    ProductId = productId,
                    DevicePath = devicePath,
                    Hz = hz,
                    DeviceKey = deviceKey ?? string.Empty,
                },
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Exception occurred in {Operation}", nameof(SendReportRateChangeAsync));
        }
        finally
        {
            _streamWriteLock.Release();
        }
    }

    /// <summary>
    /// async void because the event's delegate returns void. The whole body is in try/catch because
    /// an exception escaping an async void method is not observed by any caller and can take down
    /// the process.
    /// </summary>
    private async void HidDeviceDiscoveryService_DeviceListChanged(object? sender, HidDeviceListChangedEventArgs e)
    {
        try
        {
            var writer = _serverStreamWriter;
            if (writer is null) return;
            // Uses the list carried by the event rather than a fresh query, with the same Cosmo
            // filter and interface grouping as the initial snapshot.
            var hidDevices = PresentableDevices(e.HidDevices).ToArray();
            await SendHidDevicesChanged(writer, 0, hidDevices);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Exception occurred in {Operation}", nameof(HidDeviceDiscoveryService_DeviceListChanged));
        }
    }

    // The devices the user should see: the Cosmo monitor decides whether a
    // Cosmo is presentable, and same-device interfaces are grouped into one.
    private IEnumerable<HidDeviceState> PresentableDevices(IEnumerable<HidDeviceState> devices)
        => DevicesHelper.GroupByDevice(devices
            .Where(d => _cosmoStateMonitor.IsPresentable(d.VendorId, d.ProductId, d.DeviceKey)));

    // A power state change re-sends the whole presentable device list.
    private async void CosmoStateMonitor_PowerStateChanged()
    {
        try
        {
            var writer = _serverStreamWriter;
            if (writer is null) return;
            // The power event carries no list, so the current one is queried again and
            // IsPresentable is evaluated anew for every device.
            var hidDevices = PresentableDevices(_hidDeviceDiscoveryService.GetClientUsbDevicesList()).ToArray();
            await SendHidDevicesChanged(writer, 0, hidDevices);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Exception occurred in {Operation}", nameof(CosmoStateMonitor_PowerStateChanged));
        }
    }

    private async void BluetoothDeviceDiscoveryService_DeviceConnectionChanged(
        object? sender,
        BluetoothDeviceConnectionChangedEventArgs e)
    {
        try
        {
            var writer = _serverStreamWriter;
            if (writer is null) return;
            // Each connection change is mapped to a single Bluetooth device state and sent as its
            // own message, decorated with its catalogue entry.
            await SendBluetoothDevicesChanged(writer, 0, DevicesHelper.Map(e));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Exception occurred in {Operation}", nameof(BluetoothDeviceDiscoveryService_DeviceConnectionChanged));
        }
    }
}
