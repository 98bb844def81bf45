// Stands in for the host's Bluetooth radio (Windows Bluetooth device discovery): the paired
// devices are held in memory, and a device that connects, disconnects or reports a new battery
// level is announced while discovery runs, as a radio watcher would.
using RenlaNor.Infrastructure.Classes;
using RenlaNor.Infrastructure.CustomEvents;
using RenlaNor.Infrastructure.Interfaces;

namespace RenlaNor.Stubs.Bluetooth;

public sealed class StandInBluetoothDeviceDiscoveryService : IBluetoothDeviceDiscoveryService
{
    private readonly IDeviceInfoProvider _deviceInfoProvider;
    private readonly Dictionary<string, BluetoothDeviceState> _devices = new(StringComparer.OrdinalIgnoreCase);
    private bool _discovering;

    public StandInBluetoothDeviceDiscoveryService(IDeviceInfoProvider deviceInfoProvider)
    {
        _deviceInfoProvider = deviceInfoProvider ?? throw new ArgumentNullException(nameof(deviceInfoProvider));
    }

    public event EventHandler<BluetoothDeviceConnectionChangedEventArgs>? DeviceConnectionChanged;

    public Task StartDiscoveringIfNotStartedAsync(CancellationToken cancellationToken = default)
    {
        lock (_devices) _discovering = true;
        return Task.CompletedTask;
    }

    public void StopDiscovering()
    {
        lock (_devices) _discovering = false;
    }

    public Task<IReadOnlyList<BluetoothDeviceState>> GetBluetoothDevicesAsync()
    {
        lock (_devices)
        {
            IReadOnlyList<BluetoothDeviceState> copies = _devices.Values.Select(Copy).ToList();
            return Task.FromResult(copies);
        }
    }

    /// <summary>A paired device comes into range (or pairs) with this battery level.</summary>
    public void Connect(string deviceId, string name, int batteryLevel) => Update(deviceId, name, true, batteryLevel);

    private void Update(string deviceId, string name, bool connected, int batteryLevel)
    {
        BluetoothDeviceState state;
        bool announce;
        lock (_devices)
        {
            state = new BluetoothDeviceState
            {
                DeviceId = deviceId,
                Name = name,
                ClientName = _deviceInfoProvider.GetClientName(deviceId),
                IsPaired = true,
                IsConnected = connected,
                BatteryLevel = batteryLevel,
            };
            _devices[deviceId] = state;
            announce = _discovering;
        }

        if (announce)
        {
            DeviceConnectionChanged?.Invoke(this, new BluetoothDeviceConnectionChangedEventArgs
            {
                DeviceId = state.DeviceId,
                DeviceName = state.Name,
                ClientName = state.ClientName,
                IsPaired = state.IsPaired,
                IsConnected = state.IsConnected,
                BatteryLevel = state.BatteryLevel,
            });
        }
    }

    private static BluetoothDeviceState Copy(BluetoothDeviceState s) => new()
    {
        DeviceId = s.DeviceId,
        Name = s.Name,
        ClientName = s.ClientName,
        IsPaired = s.IsPaired,
        IsConnected = s.IsConnected,
        BatteryLevel = s.BatteryLevel,
    };
}
