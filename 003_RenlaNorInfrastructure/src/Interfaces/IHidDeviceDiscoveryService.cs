/*
 * Start and Stop bracket watching for HID devices; the service raises list-change and
 * Bluetooth-adapter events, returns the USB device list, and answers presence and battery queries
 * by vendor and product ID.
 */
using RenlaNor.Infrastructure.Classes;
using RenlaNor.Infrastructure.CustomEvents;

namespace RenlaNor.Infrastructure.Interfaces
{
    public interface IHidDeviceDiscoveryService
    {
        void Start();

        void Stop();

        event EventHandler<HidDeviceListChangedEventArgs> HidDeviceListChanged;

        event EventHandler<HidDeviceListChangedEventArgs> HidDeviceListBluetoothAdapterConnected;

        IReadOnlyList<HidDeviceState> GetClientUsbDevicesList();

        (int Percent, bool Charging) TryGetBatteryLevel(int vendorId, int productId);

        bool IsHidDevicePresent(int vendorId, int productId);
    }
}
