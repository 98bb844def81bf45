// Stands in for the operating system's HID device list (HidSharp's DeviceList.Local): the
// IHidDeviceProvider the project's code enumerates devices through, listing stand-in devices.
using HidSharp;
using RenlaNor.Infrastructure.Interfaces;

namespace RenlaNor.Stubs.Devices;

public sealed class StandInHidDeviceProvider : IHidDeviceProvider
{
    private readonly List<HidDevice> _devices = new();
    private event EventHandler<DeviceListChangedEventArgs>? Changed;

    public StandInHidDeviceProvider(params HidDevice[] devices) => _devices.AddRange(devices);

    /// <summary>One stand-in of every family the tests and the stand-in start use.</summary>
    public static StandInHidDeviceProvider CreateDefault() => new(
        new SmartInfiniteStandInDevice(SmartInfiniteStandInDevice.AressProductId, "Aress P1"),
        new SmartInfiniteStandInDevice(SmartInfiniteStandInDevice.CyrexProductId, "Cyrex"),
        new CosmoStandInDevice(),
        new RampageStandInDevice(),
        new T800StandInDevice(),
        new RasterStandInDevice(),
        new TaipanStandInDevice(),
        new SmartInfiniteReceiverStandInDevice());

    public void SubscribeToDeviceListChanged(EventHandler<DeviceListChangedEventArgs> eventHandler)
    {
        ArgumentNullException.ThrowIfNull(eventHandler);
        Changed += eventHandler;
    }

    public void UnsubscribeFromDeviceListChanged(EventHandler<DeviceListChangedEventArgs> eventHandler)
    {
        ArgumentNullException.ThrowIfNull(eventHandler);
        Changed -= eventHandler;
    }

    public List<HidDevice> GetDevices()
    {
        lock (_devices) return _devices.ToList();
    }

    /// <summary>Plugs a device in.</summary>
    public void Attach(HidDevice device)
    {
        lock (_devices) _devices.Add(device);
        Changed?.Invoke(this, new DeviceListChangedEventArgs());
    }

    /// <summary>Unplugs a device.</summary>
    public void Detach(HidDevice device)
    {
        lock (_devices) _devices.Remove(device);
        Changed?.Invoke(this, new DeviceListChangedEventArgs());
    }
}
