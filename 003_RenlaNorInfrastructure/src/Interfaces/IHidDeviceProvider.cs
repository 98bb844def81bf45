/*
 * Wraps HidSharp device access: returns the device list and adds or removes handlers for its
 * list-changed event.
 */
using HidSharp;

namespace RenlaNor.Infrastructure.Interfaces
{
    public interface IHidDeviceProvider
    {
        void SubscribeToDeviceListChanged(EventHandler<DeviceListChangedEventArgs> eventHandler);

        void UnsubscribeFromDeviceListChanged(EventHandler<DeviceListChangedEventArgs> eventHandler);

        List<HidDevice> GetDevices();
    }
}
