/*
 * Wraps a gRPC device client so the app can query and configure HID mice and keyboards held by a
 * separate host process, and keeps one long-lived subscription stream open for pushed events. Each
 * request method has the same shape: with no client it returns a failure value (false, null, an
 * empty list or (-1, false)); otherwise it builds a request, turning a null device key into an
 * empty string where one is sent, awaits the call, and routes any exception into NotifyError
 * instead of throwing. Unless the test constructor supplied a client, the request methods have one
 * only after StartCommunication runs. StartCommunication loops over RestartCommunication, which
 * runs AwaitServerStreaming and ReadServerResponses until StopCommunication ends the loop.
 * Successful stage and rate writes and pushed stage and rate changes update two in-memory caches,
 * which TryGetLastDpiStage and TryGetLastReportRate read back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Grpc.Core;
using Grpc.Net.Client;
using RenlaNor.App.Models;
using RenlaNor.GrpcDependencies.Device;
using static RenlaNor.GrpcDependencies.Device.Device;

namespace RenlaNor.App.Services
{
    /// <summary>gRPC client for the device-host service, which holds the HID handles.</summary>
    public class UsbHidDeviceService : IUsbHidDeviceService, IDisposable
    {
        /// <summary>
        /// Cancels the current subscription read and the retry wait. RestartCommunication replaces
        /// it on each attempt, so only the latest source is live.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// StopCommunication or the next restart completes this, which makes RestartCommunication's
        /// WhenAny finish with success. A stream that ends on its own leaves it pending.
        /// </summary>
        private TaskCompletionSource? _tcs;
        /// <summary>
        /// Created only when the service owns its channel. It stays null with the test constructor,
        /// so Dispose then only touches _cts.
        /// </summary>
        private GrpcChannel? _channel;
        /// <summary>
        /// Null until StartCommunication creates it or the test constructor supplies it. Every RPC
        /// method checks it first and returns its failure value while it is null.
        /// </summary>
        private DeviceClient? _client;
        /// <summary>
        /// True for the public constructor and false when a client is injected. When false,
        /// StartCommunication does not replace the client with a new channel.
        /// </summary>
        private readonly bool _ownsChannel = true;
        /// <summary>
        /// Loop flag for StartCommunication: set true when it starts and cleared only by
        /// StopCommunication. AwaitServerStreaming also reads it to tell an observed drop from a
        /// shutdown.
        /// </summary>
        private bool _reconnecting;

        /// <summary>
        /// Raised for every pushed stream message that carries none of the DPI-stage, battery or
        /// report-rate change parts.
        /// </summary>
        public event EventHandler<SubscribeOnDevicesResponse>? DeviceFound;
        /// <summary>Hardware DPI stage the device reports as active.</summary>
        public event EventHandler<DpiStageChange>? DpiStageChanged;
        /// <summary>Fresh wireless battery percentage, pushed by the host.</summary>
        public event EventHandler<BatteryChange>? BatteryChanged;
        /// <summary>A mouse's USB polling rate as reported by the host.</summary>
        public event EventHandler<ReportRateChange>? ReportRateChanged;
        /// <summary>
        /// Carries a text message for each failed RPC, and for macro, actuation and extended-key
        /// writes the host rejects. The methods report through it and return a failure value
        /// instead of throwing.
        /// </summary>
        public event EventHandler<string>? NotifyError;

        /// <summary>Test seam: awaited before retrying after a dropped stream. Production keeps the
        /// 3-second back-off; tests inject an immediate delay so the reconnect path stays exercisable.</summary>
        internal Func<CancellationToken, Task> RetryDelayAsync = t => Task.Delay(3000, t);

        // Last DPI stage and report rate per device, kept in memory only so a reconnecting mouse
        // can be given its settings again.
        private readonly System.Collections.Concurrent.ConcurrentDictionary<(int Vid, int Pid, string Key), int> _lastDpiStage = new();
        private readonly System.Collections.Concurrent.ConcurrentDictionary<(int Vid, int Pid, string Key), int> _lastReportRate = new();
        /// <summary>
        /// True while StartCommunication is inside its connect loop; a second call during that time
        /// returns at once.
        /// </summary>
        public bool IsRunning { get; private set; }

        /// <summary>
        /// Leaves the client null; StartCommunication builds the channel and the client.
        /// </summary>
        public UsbHidDeviceService() { }

        /// <summary>Constructs the service over an existing client — used by tests to point it at an
        /// in-process stub instead of a live device-host.</summary>
        internal UsbHidDeviceService(DeviceClient client)
        {
            // Because _ownsChannel is cleared, the injected client is kept across
            // StartCommunication calls, and no channel is created or disposed.
            _client = client;
            _ownsChannel = false;
        }

        /// <summary>Returns the HID devices the device-host currently owns. An empty list means the host
        /// has not found any supported HID interface (or is unreachable).</summary>
        public List<HidDeviceResponse> GetDevices()
        {
            if (_client is null)
            {
                return [];
            }

            try
            {
                // Synchronous call with a 5-second deadline. A null response becomes an empty
                // list, and so does any failure after it has been reported.
                BatchDevicesResponse? response = _client.GetDevices(new GetDevicesRequest(),
                    deadline: DateTime.UtcNow.AddSeconds(5));
                return response?.HidEntries.ToList() ?? [];
            }
            catch (RpcException ex)
            {
                // RpcException is caught first so the message carries the gRPC status detail;
                // other exceptions report their own message.
                NotifyError?.Invoke(this, $"GetDevices RPC failed: {ex.Status.Detail}");
                return [];
            }
            catch (Exception ex)
            {
                NotifyError?.Invoke(this, $"GetDevices failed: {ex.Message}");
                return [];
            }
        }

        /// <summary>Reads the device battery through the device-host. A device whose battery cannot be read
        /// returns (-1, false) rather than an error.</summary>
        public async Task<(int Level, bool IsCharging)> GetBatteryLevelAsync(int vendorId, int productId, string deviceKey)
        {
            if (_client is null)
            {
                return (-1, false);
            }

            try
            {
                // Allows 20 seconds for the host to answer. When Success is false the battery
                // fields are ignored: a response with Success false and BatteryValue 80 still
                // yields (-1, false).
                GetBatteryLevelResponse response = await _client.GetBatteryLevelAsync(new GetBatteryLevelRequest
                {
                    VendorId = vendorId,
                    ProductId = productId,
                    DeviceKey = deviceKey ?? string.Empty,
                }, deadline: DateTime.UtcNow.AddSeconds(20));
                return response.Success ? (response.BatteryValue, response.IsCharging) : (-1, false);
            }
            catch (RpcException ex)
            {
                NotifyError?.Invoke(this, $"GetBatteryLevel RPC failed: {ex.Status.Detail}");
                return (-1, false);
            }
            catch (Exception ex)
            {
                NotifyError?.Invoke(this, $"GetBatteryLevel failed: {ex.Message}");
                return (-1, false);
            }
        }

        /// <summary>
        /// Sends one LED state with no deadline, so the call waits as long as the channel allows. A
        /// null device type is sent as an empty string, and the result is the host's Success flag.
        /// </summary>
        public async Task<bool> SetDeviceLedColorAsync(int vendorId, int productId, string deviceKey, string deviceType,
            byte r, byte g, byte b, byte effect, byte brightness, byte speed)
        {
            if (_client is null)
            {
                return false;
            }

            try
            {
                SetDeviceLedColorResponse response = await _client.SetDeviceLedColorAsync(new SetDeviceLedColorRequest
                {
                    VendorId = vendorId,
                    ProductId = productId,
                    DeviceKey = deviceKey ?? string.Empty,
                    DeviceType = deviceType ?? string.Empty,
                    R = r,
                    G = g,
                    B = b,
                    Effect = effect,
                    Brightness = brightness,
                    Speed = speed,
                });
                return response.Success;
            }
            catch (RpcException ex)
            {
                NotifyError?.Invoke(this, $"SetDeviceLedColor RPC failed: {ex.Status.Detail}");
                return false;
            }
            catch (Exception ex)
            {
                NotifyError?.Invoke(this, $"SetDeviceLedColor failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Copies each stage tuple into a DpiStage message in list order, so the host receives the
        /// stages in the order given. An empty list sends a request with no stages.
        /// </summary>
        public async Task<bool> SetDpiStagesAsync(int vendorId, int productId, string deviceKey,
            IReadOnlyList<(int DpiValue, byte R, byte G, byte B)> stages)
        {
            if (_client is null)
            {
                return false;
            }

            try
            {
                SetDpiStagesRequest request = new()
                {
                    VendorId = vendorId,
                    ProductId = productId,
                    DeviceKey = deviceKey ?? string.Empty,
                };
                foreach ((int dpiValue, byte r, byte g, byte b) in stages)
                {
                    request.Stages.Add(new DpiStage { DpiValue = dpiValue, R = r, G = g, B = b });
                }

                SetDpiStagesResponse response = await _client.SetDpiStagesAsync(request);
                return response.Success;
            }
            catch (RpcException ex)
            {
                NotifyError?.Invoke(this, $"SetDpiStages RPC failed: {ex.Status.Detail}");
                return false;
            }
            catch (Exception ex)
            {
                NotifyError?.Invoke(this, $"SetDpiStages failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// The cache is written only after the host reports success, so a failed write leaves the
        /// last known stage as it was. A null key is stored as an empty key, the same key the
        /// getters use.
        /// </summary>
        public async Task<bool> SetActiveDpiStageAsync(int vendorId, int productId, string deviceKey, byte stageIndex)
        {
            if (_client is null)
            {
                return false;
            }

            try
            {
                SetActiveDpiStageResponse response = await _client.SetActiveDpiStageAsync(new SetActiveDpiStageRequest
                {
                    VendorId = vendorId,
                    ProductId = productId,
                    DeviceKey = deviceKey ?? string.Empty,
                    StageIndex = stageIndex,
                });
                if (response.Success)
                {
                    // Changing the active stage is a settings change too: remember it for reconnects.
                    _lastDpiStage[(vendorId, productId, deviceKey ?? string.Empty)] = stageIndex;
                }
                return response.Success;
            }
            catch (RpcException ex)
            {
                NotifyError?.Invoke(this, $"SetActiveDpiStage RPC failed: {ex.Status.Detail}");
                return false;
            }
            catch (Exception ex)
            {
                NotifyError?.Invoke(this, $"SetActiveDpiStage failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// hz is passed through with no range check here. Only a successful write updates
        /// _lastReportRate for that (vid, pid, key) tuple.
        /// </summary>
        public async Task<bool> SetReportRateAsync(int vendorId, int productId, string deviceKey, int hz)
        {
            if (_client is null)
            {
                return false;
            }

            try
            {
                SetReportRateResponse response = await _client.SetReportRateAsync(new SetReportRateRequest
                {
                    VendorId = vendorId,
                    ProductId = productId,
                    DeviceKey = deviceKey ?? string.Empty,
                    Hz = hz,
                });
                if (response.Success)
                {
                    // Same as DPI stage above: changing the rate is a settings change too.
                    _lastReportRate[(vendorId, productId, deviceKey ?? string.Empty)] = hz;
                }
                return response.Success;
            }
            catch (RpcException ex)
            {
                NotifyError?.Invoke(this, $"SetReportRate RPC failed: {ex.Status.Detail}");
                return false;
            }
            catch (Exception ex)
            {
                NotifyError?.Invoke(this, $"SetReportRate failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Builds one ButtonBinding per tuple in order. Macro is set only when one is given, so a
        /// binding without a macro leaves that field unset.
        /// </summary>
        public async Task<bool> SetButtonBindingsAsync(int vendorId, int productId, string deviceKey,
            IReadOnlyList<(MouseButton Button, MouseButtonAction Action, MacroDefinition? Macro)> bindings)
        {
            if (_client is null)
            {
                return false;
            }

            try
            {
                SetButtonBindingsRequest request = new()
                {
                    VendorId = vendorId,
                    ProductId = productId,
                    DeviceKey = deviceKey ?? string.Empty,
                };
                foreach ((MouseButton button, MouseButtonAction action, MacroDefinition? macro) in bindings)
                {
                    ButtonBinding binding = new() { Button = button, Action = action };
                    if (macro is not null) { binding.Macro = macro; }
                    request.Bindings.Add(binding);
                }

                SetButtonBindingsResponse response = await _client.SetButtonBindingsAsync(request);
                return response.Success;
            }
            catch (RpcException ex)
            {
                NotifyError?.Invoke(this, $"SetButtonBindings RPC failed: {ex.Status.Detail}");
                return false;
            }
            catch (Exception ex)
            {
                NotifyError?.Invoke(this, $"SetButtonBindings failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Sends any mix of LED, bindings, mouse settings, DPI stages, active stage and report rate
        /// in one request. A null argument leaves that part out of the request.
        /// </summary>
        public async Task<bool> ApplyDeviceConfigurationAsync(int vendorId, int productId, string deviceKey,
            (byte R, byte G, byte B, byte Effect, byte Brightness, byte Speed)? led,
            IReadOnlyList<(MouseButton Button, MouseButtonAction Action, MacroDefinition? Macro)>? bindings,
            (byte BtnDebounceMs, byte LiftOffMm)? mouseSettings,
            IReadOnlyList<(int DpiValue, byte R, byte G, byte B)>? dpiStages,
            int? activeStage,
            int? reportRateHz)
        {
            if (_client is null)
            {
                return false;
            }

            try
            {
                ApplyDeviceConfigurationRequest request = new()
                {
                    VendorId = vendorId,
                    ProductId = productId,
                    DeviceKey = deviceKey ?? string.Empty,
                };
                // A null LED argument leaves Led unset; a value becomes one nested config holding
                // all six bytes.
                if (led.HasValue)
                {
                    (byte R, byte G, byte B, byte Effect, byte Brightness, byte Speed) l = led.Value;
                    request.Led = new DeviceLedConfig
                    {
                        R = l.R, G = l.G, B = l.B, Effect = l.Effect, Brightness = l.Brightness, Speed = l.Speed,
                    };
                }

                // A null or an empty bindings list both leave the request's Bindings list empty.
                if (bindings is not null)
                {
                    foreach ((MouseButton button, MouseButtonAction action, MacroDefinition? macro) in bindings)
                    {
                        ButtonBinding binding = new() { Button = button, Action = action };
                        if (macro is not null) { binding.Macro = macro; }
                        request.Bindings.Add(binding);
                    }
                }

                if (mouseSettings.HasValue)
                {
                    (byte BtnDebounceMs, byte LiftOffMm) m = mouseSettings.Value;
                    request.MouseSettings = new DeviceMouseSettings { BtnDebounceMs = m.BtnDebounceMs, LiftOffMm = m.LiftOffMm };
                }

                // Stages keep their list order, as in SetDpiStagesAsync.
                if (dpiStages is not null)
                {
                    foreach ((int dpiValue, byte r, byte g, byte b) in dpiStages)
                    {
                        request.DpiStages.Add(new DpiStage { DpiValue = dpiValue, R = r, G = g, B = b });
                    }
                }

                // ActiveStage and ReportRateHz are assigned only when given; otherwise the message
                // keeps its default.
                if (activeStage.HasValue)
                {
                    request.ActiveStage = activeStage.Value;
                }

                if (reportRateHz.HasValue)
                {
                    request.ReportRateHz = reportRateHz.Value;
                }

                ApplyDeviceConfigurationResponse response = await _client.ApplyDeviceConfigurationAsync(request);
                // After success the caches take only the values actually sent. For example,
                // activeStage 2 with reportRateHz null sets _lastDpiStage to 2 and leaves any
                // cached rate as it was.
                if (response.Success)
                {
                    // Record the stage and rate that were just applied successfully.
                    (int vid, int pid, string dk) = (vendorId, productId, deviceKey ?? string.Empty);
                    if (activeStage.HasValue)
                    {
                        _lastDpiStage[(vid, pid, dk)] = activeStage.Value;
                    }

                    if (reportRateHz.HasValue)
                    {
                        _lastReportRate[(vid, pid, dk)] = reportRateHz.Value;
                    }
                }

                return response.Success;
            }
            catch (RpcException ex)
            {
                NotifyError?.Invoke(this, $"ApplyDeviceConfiguration RPC failed: {ex.Status.Detail}");
                return false;
            }
            catch (Exception ex)
            {
                NotifyError?.Invoke(this, $"ApplyDeviceConfiguration failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Sends a whole macro library in one request with a 60-second deadline, the longest used
        /// in this class.
        /// </summary>
        public async Task<bool> SetMacrosAsync(int vendorId, int productId, string deviceKey,
            IReadOnlyList<(int Index, MacroRepeatMode Mode, IReadOnlyList<MacroEvent> Events, int RepeatCount)> entries)
        {
            if (_client is null)
            {
                return false;
            }

            try
            {
                SetMacrosRequest request = new()
                {
                    VendorId = vendorId,
                    ProductId = productId,
                    DeviceKey = deviceKey ?? string.Empty,
                };
                foreach ((int index, MacroRepeatMode mode, IReadOnlyList<MacroEvent> events, int repeatCount) in entries)
                {
                    // Index goes out unsigned, and Mode is converted to the wire enum by numeric
                    // value. RepeatCount is clamped: 0 becomes 1, 70000 becomes 65535 and 5 stays
                    // 5.
                    MacroLibraryEntry entry = new()
                    {
                        Index = (uint)index,
                        Mode = (RenlaNor.GrpcDependencies.Device.MacroRepeatMode)mode,
                        RepeatCount = (uint)Math.Clamp(repeatCount, 1, 65535),
                    };
                    // Each event is copied field by field into a new message in the given order,
                    // keeping its key code, press flag and delay.
                    foreach (MacroEvent stroke in events)
                    {
                        entry.Events.Add(new MacroEvent { KeyCode = stroke.KeyCode, IsPress = stroke.IsPress, DelayMs = stroke.DelayMs });
                    }
                    request.Entries.Add(entry);
                }

                SetMacrosResponse response = await _client.SetMacrosAsync(request, deadline: DateTime.UtcNow.AddSeconds(60));
                if (!response.Success)
                {
                    // Report the failure so no save is claimed that never reached the device.
                    NotifyError?.Invoke(this, "SetMacros failed: the device did not store the macro library");
                }
                return response.Success;
            }
            catch (RpcException ex)
            {
                NotifyError?.Invoke(this, $"SetMacros RPC failed: {ex.Status.Detail}");
                return false;
            }
            catch (Exception ex)
            {
                NotifyError?.Invoke(this, $"SetMacros failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Writes one key-matrix slot, addressed by vendor and product only, with no device key.
        /// The type and the two codes are forwarded as given, and the host has 20 seconds to
        /// answer.
        /// </summary>
        public async Task<bool> SetKeyMappingAsync(int vendorId, int productId, byte matrixIndex,
            byte type, byte code1, byte code2)
        {
            if (_client is null)
            {
                return false;
            }

            try
            {
                SetKeyMappingResponse response = await _client.SetKeyMappingAsync(new SetKeyMappingRequest
                {
                    VendorId = vendorId,
                    ProductId = productId,
                    MatrixIndex = matrixIndex,
                    TypeByte = type,
                    Code1 = code1,
                    Code2 = code2,
                }, deadline: DateTime.UtcNow.AddSeconds(20));
                return response.Success;
            }
            catch (RpcException ex)
            {
                NotifyError?.Invoke(this, $"SetKeyMapping RPC failed: {ex.Status.Detail}");
                return false;
            }
            catch (Exception ex)
            {
                NotifyError?.Invoke(this, $"SetKeyMapping failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// maxSlot defaults to 128 and is forwarded to the host unchanged. The result is null
        /// either when the call throws or when the host reports no success.
        /// </summary>
        public async Task<(IReadOnlyDictionary<byte, byte> ScancodeToSlot,
            IReadOnlyDictionary<byte, byte> UserOverrides)?> ProbeKeyMatrixAsync(int vendorId, int productId,
            int maxSlot = 128)
        {
            if (_client is null)
            {
                return null;
            }

            try
            {
                ProbeKeyMatrixResponse response = await _client.ProbeKeyMatrixAsync(new ProbeKeyMatrixRequest
                {
                    VendorId = vendorId,
                    ProductId = productId,
                    MaxSlot = maxSlot,
                }, deadline: DateTime.UtcNow.AddSeconds(20));

                // An unsuccessful response returns null without raising NotifyError; only a thrown
                // failure is reported.
                if (!response.Success)
                {
                    return null;
                }

                // Rebuilds the host's int-keyed maps as byte-keyed dictionaries sized to the
                // incoming counts, narrowing each key and value to byte.
                Dictionary<byte, byte> scancodeToSlot = new(response.ScancodeToSlot.Count);
                foreach (KeyValuePair<int, int> kvp in response.ScancodeToSlot)
                {
                    scancodeToSlot[(byte)kvp.Key] = (byte)kvp.Value;
                }

                Dictionary<byte, byte> userOverrides = new(response.UserOverrides.Count);
                foreach (KeyValuePair<int, int> kvp in response.UserOverrides)
                {
                    userOverrides[(byte)kvp.Key] = (byte)kvp.Value;
                }

                return (scancodeToSlot, userOverrides);
            }
            catch (RpcException ex)
            {
                NotifyError?.Invoke(this, $"ProbeKeyMatrix RPC failed: {ex.Status.Detail}");
                return null;
            }
            catch (Exception ex)
            {
                NotifyError?.Invoke(this, $"ProbeKeyMatrix failed: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Returns a map from slot to its (type, code1, code2) record as the host reads it. Null
        /// means the call failed or the host reported no success.
        /// </summary>
        public async Task<IReadOnlyDictionary<byte, (byte Type, byte Code1, byte Code2)>?> ReadKeyMatrixAsync(
            int vendorId, int productId, int maxSlot = 128)
        {
            if (_client is null)
            {
                return null;
            }

            try
            {
                ReadKeyMatrixResponse response = await _client.ReadKeyMatrixAsync(new ReadKeyMatrixRequest
                {
                    VendorId = vendorId,
                    ProductId = productId,
                    MaxSlot = maxSlot,
                }, deadline: DateTime.UtcNow.AddSeconds(20));

                if (!response.Success)
                {
                    return null;
                }

                // The slot key and each record field are narrowed from the wire's int and unsigned
                // values to byte.
                Dictionary<byte, (byte Type, byte Code1, byte Code2)> records = new(response.Records.Count);
                foreach (KeyValuePair<int, KeyMatrixRecordProto> kvp in response.Records)
                {
                    KeyMatrixRecordProto rec = kvp.Value;
                    records[(byte)kvp.Key] = ((byte)rec.Type, (byte)rec.Code1, (byte)rec.Code2);
                }

                return records;
            }
            catch (RpcException ex)
            {
                NotifyError?.Invoke(this, $"ReadKeyMatrix RPC failed: {ex.Status.Detail}");
                return null;
            }
            catch (Exception ex)
            {
                NotifyError?.Invoke(this, $"ReadKeyMatrix failed: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// There are three outcomes. Null means the call failed or Success was false. A
        /// not-supported info means the host lacks support or sent no current or default values.
        /// Anything else gives full data.
        /// </summary>
        public async Task<KeyActuationInfo?> GetKeyActuationAsync(int vendorId, int productId)
        {
            if (_client is null)
            {
                return null;
            }

            try
            {
                GetKeyActuationResponse response = await _client.GetKeyActuationAsync(new GetKeyActuationRequest
                {
                    VendorId = vendorId,
                    ProductId = productId,
                }, deadline: DateTime.UtcNow.AddSeconds(20));

                if (!response.Success)
                {
                    return null;
                }

                if (!response.Supported || response.Values is null || response.Defaults is null)
                {
                    // Sixteen positional arguments: the leading false marks the keyboard as
                    // unsupported, and every other flag and number is false or zero.
                    return new KeyActuationInfo(false, 0, 0, false, 0, 0,
                        0, 0, 0, 0, 0, 0, 0, false, 0, 0);
                }

                // Map only overridden slots — an absent slot means the global values apply.
                Dictionary<int, KeyActuationKeyValues> perKeyValues = new(response.PerKeyValues.Count);
                // Protobuf message equality compares field values. A slot equal to the global
                // values is skipped, while a slot that differs only in RapidTrigger is mapped.
                foreach ((int slot, KeyActuationValues v) in response.PerKeyValues)
                {
                    if (v.Equals(response.Values)) continue;
                    perKeyValues[slot] = new KeyActuationKeyValues(
                        (int)v.PressCentiMm, (int)v.ReleaseCentiMm, v.RapidTrigger,
                        (int)v.QuickPressCentiMm, (int)v.QuickReleaseCentiMm);
                }

                // Arguments in order: the supported flag, the five current global values, press
                // min and max, rapid-trigger min and max, the step, then the five defaults.
                // Unsigned wire values are narrowed to int.
                return new KeyActuationInfo(true,
                    (int)response.Values.PressCentiMm, (int)response.Values.ReleaseCentiMm, response.Values.RapidTrigger,
                    (int)response.Values.QuickPressCentiMm, (int)response.Values.QuickReleaseCentiMm,
                    (int)response.PressMinCentiMm, (int)response.PressMaxCentiMm,
                    (int)response.RtMinCentiMm, (int)response.RtMaxCentiMm, (int)response.StepMicrometres,
                    (int)response.Defaults.PressCentiMm, (int)response.Defaults.ReleaseCentiMm,
                    response.Defaults.RapidTrigger,
                    (int)response.Defaults.QuickPressCentiMm, (int)response.Defaults.QuickReleaseCentiMm)
                {
                    PerKeyValues = perKeyValues,
                };
            }
            catch (RpcException ex)
            {
                NotifyError?.Invoke(this, $"GetKeyActuation RPC failed: {ex.Status.Detail}");
                return null;
            }
            catch (Exception ex)
            {
                NotifyError?.Invoke(this, $"GetKeyActuation failed: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Writes the keyboard-wide actuation values. The centi-mm inputs are sent as unsigned
        /// values, and the call has 30 seconds.
        /// </summary>
        public async Task<bool> SetKeyActuationAsync(int vendorId, int productId,
            int pressCentiMm, int releaseCentiMm, bool rapidTrigger,
            int quickPressCentiMm, int quickReleaseCentiMm)
        {
            if (_client is null)
            {
                return false;
            }

            try
            {
                SetKeyActuationResponse response = await _client.SetKeyActuationAsync(new SetKeyActuationRequest
                {
                    VendorId = vendorId,
                    ProductId = productId,
                    Values = new KeyActuationValues
                    {
                        PressCentiMm = (uint)pressCentiMm,
                        ReleaseCentiMm = (uint)releaseCentiMm,
                        RapidTrigger = rapidTrigger,
                        QuickPressCentiMm = (uint)quickPressCentiMm,
                        QuickReleaseCentiMm = (uint)quickReleaseCentiMm,
                    },
                }, deadline: DateTime.UtcNow.AddSeconds(30));

                if (!response.Success)
                {
                    // Report the failure so no save is claimed that never reached the device.
                    NotifyError?.Invoke(this, "SetKeyActuation failed: the device did not accept the actuation write");
                }
                return response.Success;
            }
            catch (RpcException ex)
            {
                NotifyError?.Invoke(this, $"SetKeyActuation RPC failed: {ex.Status.Detail}");
                return false;
            }
            catch (Exception ex)
            {
                NotifyError?.Invoke(this, $"SetKeyActuation failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// An empty slot set returns false before any call and without raising NotifyError.
        /// Otherwise every listed slot gets the same five values in one request.
        /// </summary>
        public async Task<bool> SetPerKeyActuationAsync(int vendorId, int productId,
            IReadOnlyCollection<int> slots, int pressCentiMm, int releaseCentiMm, bool rapidTrigger,
            int quickPressCentiMm, int quickReleaseCentiMm)
        {
            if (_client is null || slots.Count == 0)
            {
                return false;
            }

            try
            {
                SetPerKeyActuationRequest request = new()
                {
                    VendorId = vendorId,
                    ProductId = productId,
                    Values = new KeyActuationValues
                    {
                        PressCentiMm = (uint)pressCentiMm,
                        ReleaseCentiMm = (uint)releaseCentiMm,
                        RapidTrigger = rapidTrigger,
                        QuickPressCentiMm = (uint)quickPressCentiMm,
                        QuickReleaseCentiMm = (uint)quickReleaseCentiMm,
                    },
                };
                // Slots are sent in the collection's enumeration order.
                request.Slots.AddRange(slots);

                SetPerKeyActuationResponse response = await _client.SetPerKeyActuationAsync(
                    request, deadline: DateTime.UtcNow.AddSeconds(30));

                if (!response.Success)
                {
                    // Report the failure so no save is claimed that never reached the device.
                    NotifyError?.Invoke(this, "SetPerKeyActuation failed: the device did not accept the actuation write");
                }
                return response.Success;
            }
            catch (RpcException ex)
            {
                NotifyError?.Invoke(this, $"SetPerKeyActuation RPC failed: {ex.Status.Detail}");
                return false;
            }
            catch (Exception ex)
            {
                NotifyError?.Invoke(this, $"SetPerKeyActuation failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Null means the call failed or Success was false. An unsupported keyboard gets an info
        /// with no entries, zero area and free bytes, and no blocked slots.
        /// </summary>
        public async Task<ExtendedKeysInfo?> GetExtendedKeysAsync(int vendorId, int productId)
        {
            if (_client is null)
            {
                return null;
            }

            try
            {
                GetExtendedKeysResponse response = await _client.GetExtendedKeysAsync(new GetExtendedKeysRequest
                {
                    VendorId = vendorId,
                    ProductId = productId,
                }, deadline: DateTime.UtcNow.AddSeconds(20));

                if (!response.Success)
                {
                    return null;
                }

                if (!response.Supported)
                {
                    return new ExtendedKeysInfo(false,
                        Array.Empty<ExtendedKeyRecord>(), 0, 0, Array.Empty<int>());
                }

                List<ExtendedKeyRecord> entries = new(response.Entries.Count);
                foreach (ExtendedKey entry in response.Entries)
                {
                    entries.Add(FromProto(entry));
                }

                // Repaired is carried over from the response, along with the area size, free bytes
                // and the blocked slot list, which is copied to an array.
                return new ExtendedKeysInfo(true, entries, response.AreaBytes, response.FreeBytes,
                    response.BlockedSlots.ToArray())
                {
                    Repaired = response.Repaired,
                };
            }
            catch (RpcException ex)
            {
                NotifyError?.Invoke(this, $"GetExtendedKeys RPC failed: {ex.Status.Detail}");
                return null;
            }
            catch (Exception ex)
            {
                NotifyError?.Invoke(this, $"GetExtendedKeys failed: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Sends the full list of extended-key records in one request, each converted by ToProto in
        /// order; an empty list is still sent.
        /// </summary>
        public async Task<bool> SetExtendedKeysAsync(int vendorId, int productId,
            IReadOnlyList<ExtendedKeyRecord> entries)
        {
            if (_client is null)
            {
                return false;
            }

            try
            {
                SetExtendedKeysRequest request = new()
                {
                    VendorId = vendorId,
                    ProductId = productId,
                };
                foreach (ExtendedKeyRecord entry in entries)
                {
                    request.Entries.Add(ToProto(entry));
                }

                SetExtendedKeysResponse response = await _client.SetExtendedKeysAsync(
                    request, deadline: DateTime.UtcNow.AddSeconds(30));

                if (!response.Success)
                {
                    // Report the failure so no save is claimed that never reached the device.
                    NotifyError?.Invoke(this, "SetExtendedKeys failed: the device did not accept the extended-keys write");
                }
                return response.Success;
            }
            catch (RpcException ex)
            {
                NotifyError?.Invoke(this, $"SetExtendedKeys RPC failed: {ex.Status.Detail}");
                return false;
            }
            catch (Exception ex)
            {
                NotifyError?.Invoke(this, $"SetExtendedKeys failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Converts a wire entry to the app record. Both nested codes go through the overload
        /// below, so a missing hold or tap code becomes ExtendedKeyCodeRecord.None.
        /// </summary>
        private static ExtendedKeyRecord FromProto(ExtendedKey entry) =>
            new(entry.Mode, entry.Slot1, entry.Slot2, entry.Priority, entry.TimeMs,
                FromProto(entry.HoldKey), FromProto(entry.TapKey));

        private static ExtendedKeyCodeRecord FromProto(ExtendedKeyCode? code) =>
            code is null
                ? ExtendedKeyCodeRecord.None
                : new ExtendedKeyCodeRecord(code.TypeByte, code.Code1, code.Code2);

        /// <summary>
        /// Always attaches both a hold and a tap code message with the record's three bytes, so a
        /// None code is sent as its own bytes rather than left out.
        /// </summary>
        private static ExtendedKey ToProto(ExtendedKeyRecord entry) =>
            new()
            {
                Mode = entry.Mode,
                Slot1 = entry.Slot1,
                Slot2 = entry.Slot2,
                Priority = entry.Priority,
                TimeMs = entry.TimeMs,
                HoldKey = new ExtendedKeyCode
                {
                    TypeByte = entry.HoldKey.TypeByte,
                    Code1 = entry.HoldKey.Code1,
                    Code2 = entry.HoldKey.Code2
                },
                TapKey = new ExtendedKeyCode
                {
                    TypeByte = entry.TapKey.TypeByte,
                    Code1 = entry.TapKey.Code1,
                    Code2 = entry.TapKey.Code2
                }
            };

        /// <summary>
        /// Returns false on every call and does not query the host.
        /// </summary>
        public bool CheckIfAllDevicesAreDisconnected()
        {
            return false;
        }

        /// <summary>
        /// Reads the cache that successful writes and pushed changes fill. A null key matches an
        /// entry stored under an empty key. Returns false when nothing has been recorded for that
        /// device since this instance was created.
        /// </summary>
        public bool TryGetLastDpiStage(int vendorId, int productId, string deviceKey, out int stageIndex)
            => _lastDpiStage.TryGetValue((vendorId, productId, deviceKey ?? string.Empty), out stageIndex);

        public bool TryGetLastReportRate(int vendorId, int productId, string deviceKey, out int hz)
            => _lastReportRate.TryGetValue((vendorId, productId, deviceKey ?? string.Empty), out hz);

        /// <summary>
        /// Each pass opens one subscription through RestartCommunication. A pass that ends with the
        /// stream closing waits RetryDelayAsync before the next. Trace: the host drops,
        /// RestartCommunication returns false, the delay runs, then a new stream opens. A
        /// StopCommunication during the delay cancels it, and the loop ends because _reconnecting
        /// is false.
        /// </summary>
        public async Task StartCommunication()
        {
            if (IsRunning)
            {
                return;
            }

            IsRunning = true;

            try
            {
                // In owned mode each start builds a fresh channel and client and disposes any
                // channel from an earlier run; an injected client is left as it is.
                if (_ownsChannel)
                {
                    _channel?.Dispose();
                    _channel = DeviceHostConnection.CreateChannel();
                    _client = new DeviceClient(_channel);
                }

                _reconnecting = true;
                bool success = false;

                // success becomes true only when the completion source finishes first, as after
                // StopCommunication. The loop therefore ends through that path or through
                // _reconnecting turning false.
                while (_reconnecting && !success)
                {
                    success = await RestartCommunication();
                    if (!success && _reconnecting)
                    {
                        try
                        {
                            // The token comes from the latest restart, so StopCommunication's
                            // cancel cuts the wait short.
                            await RetryDelayAsync(_cts?.Token ?? CancellationToken.None);
                        }
                        catch (OperationCanceledException)
                        {
                            // retry wait interrupted by a deliberate shutdown; the loop exits
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                NotifyError?.Invoke(this, ex.Message);
            }
            finally
            {
                // Cleared even after an exception, so a later StartCommunication can run the loop
                // again.
                IsRunning = false;
            }
        }

        /// <summary>
        /// Tears down the previous attempt before starting a new one: cancel and dispose its token
        /// source, then release its completion source. Only then does it start the stream with
        /// fresh ones, so the old stream's read is cancelled before a second subscription opens.
        /// </summary>
        private async Task<bool> RestartCommunication()
        {
            if (_cts is not null)
            {
                _cts.Cancel();
                _cts.Dispose();
            }
            if (_tcs is not null)
            {
                _tcs.TrySetResult();
                _tcs = null;
            }

            _cts = new CancellationTokenSource();
            CancellationToken token = _cts.Token;

            _tcs = new TaskCompletionSource();
            Task completionTask = _tcs.Task;

            Task curr = AwaitServerStreaming(token);

            // The completion source winning means a stop was requested, so this returns true. The
            // stream task finishing first means the subscription ended or was rejected, so this
            // returns false.
            if (await Task.WhenAny(completionTask, curr) == completionTask)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Clears the loop flag first so no retry starts, cancels the stream read and any retry
        /// wait, and completes the pending wait so RestartCommunication returns true. Before any
        /// start both fields are null, and only the flag changes.
        /// </summary>
        public void StopCommunication()
        {
            _reconnecting = false;
            _cts?.Cancel();
            _tcs?.TrySetResult();
        }

        /// <summary>Host presence: up once the subscribe stream is accepted, down on the first failure
        /// after that. Edge-triggered: fires on change, never on a steady state.</summary>
        public event EventHandler<bool>? HostAvailabilityChanged;
        /// <summary>
        /// Holds 0 or 1, swapped atomically so concurrent callers raise at most one event per
        /// change. It starts at 0, which means down.
        /// </summary>
        private int _hostAvailable;

        private void SetHostAvailable(bool available)
        {
            int now = available ? 1 : 0;
            // Exchange returns the old value. Starting from 0, SetHostAvailable(true) gets 0,
            // which differs from 1, so the event fires; a second true gets 1 and returns without
            // firing.
            if (Interlocked.Exchange(ref _hostAvailable, now) == now)
            {
                return;
            }
            HostAvailabilityChanged?.Invoke(this, available);
        }

        /// <summary>
        /// Runs one subscription until the server ends it, the token is cancelled, or an error
        /// occurs. Failures are caught and reported through NotifyError, so RestartCommunication
        /// only sees the task complete.
        /// </summary>
        private async Task AwaitServerStreaming(CancellationToken cancellationToken)
        {
            try
            {
                if (_client is null)
                {
                    // The general catch below turns this into a NotifyError message instead of
                    // letting it escape.
                    throw new Exception("Grpc client is not initialized.");
                }

                // Send the subscription request — the server responds with live device events.
                using AsyncDuplexStreamingCall<SubscribeOnDevicesRequest, SubscribeOnDevicesResponse> call =
                    _client.SubscribeOnDevices(cancellationToken: CancellationToken.None);
                // The call is opened without the token, so cancellation reaches the read loop only
                // through MoveNext. The using declaration disposes the call when this attempt
                // ends.
                try
                {
                    // One request with RequestId 0 starts the flow; nothing else is written on the
                    // request stream.
                    await call.RequestStream.WriteAsync(new SubscribeOnDevicesRequest { RequestId = 0 });

                    // The server has the stream: the host is reachable again.
                    SetHostAvailable(true);

                    await ReadServerResponses(call, cancellationToken);
                }
                finally
                {
                    // Closing the request side can fail once the connection is gone. Its exception
                    // is ignored so the outer handlers see the original error.
                    try { await call.RequestStream.CompleteAsync(); } catch { /* connection may already be gone */ }
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // a deliberate StopCommunication() — not an error
            }
            catch (RpcException ex) when (cancellationToken.IsCancellationRequested && ex.StatusCode == StatusCode.Cancelled)
            {
                // canceled by normal shutdown — not an error worth reporting
            }
            catch (RpcException ex)
            {
                // Any other RPC failure is reported, including a Cancelled status while this
                // attempt's token is still active.
                NotifyError?.Invoke(this, ex.Message);
            }
            catch (Exception ex)
            {
                NotifyError?.Invoke(this, ex.Message);
            }
            finally
            {
                // A drop during a deliberate shutdown is not an outage, so only an observed drop
                // is reported. SetHostAvailable returns early when already down.
                if (_reconnecting && !cancellationToken.IsCancellationRequested)
                {
                    SetHostAvailable(false);
                }
            }
        }

        /// <summary>
        /// Dispatches pushed messages in arrival order. The loop ends when MoveNext returns false
        /// because the server ended the stream, or when token cancellation makes MoveNext throw to
        /// the caller.
        /// </summary>
        private async Task ReadServerResponses(AsyncDuplexStreamingCall<SubscribeOnDevicesRequest, SubscribeOnDevicesResponse> call,
            CancellationToken token)
        {
            while (await call.ResponseStream.MoveNext(token))
            {
                SubscribeOnDevicesResponse response = call.ResponseStream.Current;
                if (response is null)
                {
                    continue;
                }

                // Each push carries one event type; anything else is a device event.
                if (response.DpiStageChange is not null)
                {
                    DpiStageChange change = response.DpiStageChange;
                    // The cache is updated before the event fires, so a handler calling
                    // TryGetLastDpiStage already sees the new stage.
                    _lastDpiStage[(change.VendorId, change.ProductId, change.DeviceKey ?? string.Empty)] = change.StageIndex;
                    DpiStageChanged?.Invoke(this, change);
                }
                else if (response.BatteryChange is not null)
                {
                    BatteryChanged?.Invoke(this, response.BatteryChange);
                }
                else if (response.ReportRateChange is not null)
                {
                    ReportRateChange change = response.ReportRateChange;
                    // As with the stage, the rate cache is written before ReportRateChanged fires,
                    // keyed with a null device key turned into an empty one.
                    _lastReportRate[(change.VendorId, change.ProductId, change.DeviceKey ?? string.Empty)] = change.Hz;
                    ReportRateChanged?.Invoke(this, change);
                }
                else
                {
                    // A message with none of the three change parts is passed whole to
                    // DeviceFound.
                    DeviceFound?.Invoke(this, response);
                }
            }
        }

        /// <summary>
        /// Disposes the current token source and any owned channel. It does not clear _reconnecting
        /// or complete the pending wait; StopCommunication does those.
        /// </summary>
        public void Dispose()
        {
            _cts?.Dispose();
            _channel?.Dispose();
        }
    }
}
