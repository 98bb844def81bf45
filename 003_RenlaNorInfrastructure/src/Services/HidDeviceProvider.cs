/*
 * Wraps HidSharp's local device list so callers can enumerate HID devices and attach or detach
 * handlers for its Changed event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HidSharp;
using RenlaNor.Infrastructure.Interfaces;

namespace RenlaNor.Infrastructure.Services;

public class HidDeviceProvider : IHidDeviceProvider
{
    public void SubscribeToDeviceListChanged(EventHandler<DeviceListChangedEventArgs> eventHandler)
    {
        if (eventHandler == null)
        {
            throw new ArgumentNullException(nameof(eventHandler));
        }

        // Attaches to the shared DeviceList.Local; only passing this same delegate to the
        // unsubscribe method detaches it.
        DeviceList.Local.Changed += eventHandler;
    }

    public void UnsubscribeFromDeviceListChanged(EventHandler<DeviceListChangedEventArgs> eventHandler)
    {
        if (eventHandler == null)
        {
            throw new ArgumentNullException(nameof(eventHandler));
        }

        DeviceList.Local.Changed -= eventHandler;
    }

    public List<HidDevice> GetDevices()
    {
        // ToList takes a snapshot, so devices attached later appear only on the next call.
        return DeviceList.Local.GetHidDevices().ToList();
    }
}
