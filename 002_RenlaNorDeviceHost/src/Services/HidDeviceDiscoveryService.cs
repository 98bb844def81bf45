/*
 * Keeps a cached list of the catalogue HID interfaces now attached, and reads battery levels from
 * them on request. Start subscribes to the provider's plug events and refreshes at once. Each
 * event calls Refresh, which enumerates, filters against the catalogue, names each state, swaps
 * the list in under _sync and raises HidDeviceListChanged. Readers of the list get clones taken
 * under the same lock. The battery query skips the cache and opens the device itself.
 */
using HidSharp;
using RenlaNor.DeviceHost.Helpers;
using RenlaNor.Infrastructure.Classes;
using RenlaNor.Infrastructure.CustomEvents;
using RenlaNor.Infrastructure.Interfaces;

namespace RenlaNor.DeviceHost.Services;

/// <summary>
/// The attached HID interfaces of catalogue devices. Enumerates through the device provider
/// on Start and on every plug or unplug, keeps the catalogue devices with their catalogue name,
/// and raises <see cref="HidDeviceListChanged"/> with the full list after each change.
/// </summary>
public sealed class HidDeviceDiscoveryService : IHidDeviceDiscoveryService
{
    private const int BatteryReadTimeoutMs = 600;
    private const int BatteryReadAttempts = 5;

    private readonly ILogger<HidDeviceDiscoveryService> _logger;
    private readonly IHidDeviceProvider _hidDeviceProvider;
    private readonly IHidDeviceStateFactory _hidDeviceStateFactory;
    private readonly IDeviceInfoProvider _deviceInfoProvider;
    /// <summary>
    /// Guards _started and the _devices reference only; it is never held across device I/O or while
    /// the event is raised.
    /// </summary>
    private readonly object _sync = new();
    private IReadOnlyList<HidDeviceState> _devices = Array.Empty<HidDeviceState>();
    private bool _started;

    public HidDeviceDiscoveryService(
        ILogger<HidDeviceDiscoveryService> logger,
        IHidDeviceProvider hidDeviceProvider,
        IHidDeviceStateFactory hidDeviceStateFactory,
        IDeviceInfoProvider deviceInfoProvider)
    {
        _logger = logger;
        _hidDeviceProvider = hidDeviceProvider;
        _hidDeviceStateFactory = hidDeviceStateFactory;
        _deviceInfoProvider = deviceInfoProvider;
    }

    public event EventHandler<HidDeviceListChangedEventArgs>? HidDeviceListChanged;

    // Bluetooth adapters are not HID interfaces this service enumerates; nothing raises it here.
    public event EventHandler<HidDeviceListChangedEventArgs>? HidDeviceListBluetoothAdapterConnected { add { } remove { } }

    public void Start()
    {
        lock (_sync)
        {
            // A second Start without a Stop returns here, so the handler is not subscribed twice.
            if (_started) return;
            _started = true;
        }
        _hidDeviceProvider.SubscribeToDeviceListChanged(OnDeviceListChanged);
        Refresh();
    }

    public void Stop()
    {
        lock (_sync)
        {
            if (!_started) return;
            _started = false;
        }
        // The cached list keeps its last contents after Stop; only further plug events stop
        // reaching Refresh.
        _hidDeviceProvider.UnsubscribeFromDeviceListChanged(OnDeviceListChanged);
    }

    public IReadOnlyList<HidDeviceState> GetClientUsbDevicesList()
    {
        // Each state is cloned, so callers can change what they get without touching the cached
        // list.
        lock (_sync) return _devices.Select(_hidDeviceStateFactory.Clone).ToList();
    }

    public bool IsHidDevicePresent(int vendorId, int productId)
    {
        // Ids are stored as decimal strings, so a vendorId of 0x0D8C is matched against "3468".
        lock (_sync) return _devices.Any(d => d.VendorId == vendorId.ToString() && d.ProductId == productId.ToString());
    }

    /// <summary>
    /// Asks the device for its battery with the catalogue entry's battery command, framed for the
    /// interface's report size (64-byte SmartInfinite framing, 33-byte Taipan framing); the reply
    /// data is [0] percent, [1] charging. (0, false) when there is no such entry, device or reply.
    /// </summary>
    public (int Percent, bool Charging) TryGetBatteryLevel(int vendorId, int productId)
    {
        var command = _deviceInfoProvider.DevicesMaps
            .FirstOrDefault(m => m.VendorId == vendorId.ToString() && m.ProductId == productId.ToString() && m.BatteryCommand.HasValue)
            ?.BatteryCommand;
        if (command is null)
            return (0, false);

        // Scans the live devices rather than the cache, so it does not depend on Start; each
        // matching interface is tried in turn until one gives a valid reply.
        foreach (var device in _hidDeviceProvider.GetDevices().Where(d => d.VendorID == vendorId && d.ProductID == productId))
        {
            try
            {
                // The maximum output report length picks the framing, and an interface of any
                // other length is skipped.
                bool taipan = device.GetMaxOutputReportLength() == TaipanFrame.Length;
                if (!taipan && device.GetMaxOutputReportLength() != SmartInfiniteProtocol.ReportLength)
                    continue;
                if (!device.TryOpen(out HidStream? stream))
                    continue;
                using (stream)
                {
                    stream.ReadTimeout = BatteryReadTimeoutMs;
                    byte cmd = (byte)command.Value;
                    stream.Write(taipan ? TaipanFrame.Build(cmd, 0, 0, 2) : SmartInfiniteProtocol.BuildReadCommand(cmd, 0, 2));
                    var reply = new byte[device.GetMaxInputReportLength()];
                    // Reads that do not match the command, such as unrelated input reports, are
                    // passed over, for up to five reads on this interface.
                    for (int attempt = 0; attempt < BatteryReadAttempts; attempt++)
                    {
                        int read = stream.Read(reply);
                        int payloadOffset = taipan ? TaipanFrame.HeaderLength : SmartInfiniteProtocol.ResponsePayloadOffset;
                        bool match = taipan
                            ? reply[0] == TaipanFrame.ReportId && reply[3] == cmd
                            : reply[1] == cmd && reply[SmartInfiniteProtocol.ResponseStatusOffset] == SmartInfiniteProtocol.ResponseSuccess;
                        // The read must cover both payload bytes; the percent is the raw reply
                        // byte and is not clamped to 100.
                        if (read >= payloadOffset + 2 && match)
                            return (reply[payloadOffset], reply[payloadOffset + 1] == 1);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed open, write or read on one interface is logged at debug level, and the
                // next matching interface is tried.
                _logger.LogDebug(ex, "[Battery] read failed VID={Vid} PID={Pid} path={Path}", vendorId, productId, device.DevicePath);
            }
        }
        return (0, false);
    }

    private void OnDeviceListChanged(object? sender, DeviceListChangedEventArgs e)
    {
        try
        {
            // This runs on the provider's callback, so a failure is logged here instead of being
            // thrown back into the provider.
            Refresh();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[HID] device list refresh failed");
        }
    }

    private void Refresh()
    {
        // Enumeration and naming run outside the lock and only the reference swap is locked, so
        // readers see either the whole old list or the whole new one.
        var devices = _hidDeviceProvider.GetDevices()
            .Select(_hidDeviceStateFactory.Create)
            .FilterDevices(_deviceInfoProvider.DevicesMaps)
            .ToList();
        foreach (var device in devices)
            device.ClientName = _deviceInfoProvider.GetClientName(device.ProductId, device.VendorId, device.ProductName);

        lock (_sync) _devices = devices;
        _logger.LogInformation("[HID] {Count} catalogue interface(s) attached", devices.Count);
        // Listeners get a freshly cloned list, and the event is raised outside the lock.
        HidDeviceListChanged?.Invoke(this, new HidDeviceListChangedEventArgs(GetClientUsbDevicesList()));
    }
}
