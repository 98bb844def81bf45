/*
 * Bluetooth discovery contract: start it once with optional cancellation, stop it, list device
 * states, and receive connection-change events.
 */
using RenlaNor.Infrastructure.Classes;
using RenlaNor.Infrastructure.CustomEvents;

namespace RenlaNor.Infrastructure.Interfaces
{
    public interface IBluetoothDeviceDiscoveryService
    {
        event EventHandler<BluetoothDeviceConnectionChangedEventArgs> DeviceConnectionChanged;

        Task StartDiscoveringIfNotStartedAsync(CancellationToken cancellationToken = default);

        void StopDiscovering();

        Task<IReadOnlyList<BluetoothDeviceState>> GetBluetoothDevicesAsync();
    }
}
