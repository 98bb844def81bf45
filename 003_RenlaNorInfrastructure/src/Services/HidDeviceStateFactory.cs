using System;
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using HidSharp;
using RenlaNor.Infrastructure.Classes;
using RenlaNor.Infrastructure.Interfaces;

namespace RenlaNor.Infrastructure.Services;

public class HidDeviceStateFactory : IHidDeviceStateFactory
{
    private ILogger<IHidDeviceStateFactory> _logger;

    // Identity read once per device path.
    private readonly ConcurrentDictionary<string, DeviceIdentity> _identityCache = new();

    public HidDeviceStateFactory(ILogger<IHidDeviceStateFactory> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Builds a state that is always marked connected; identity fields come from the per-path
    /// cache, other fields from the live device.
    /// </summary>
    public HidDeviceState Create(HidDevice hidDevice)
    {
        if (hidDevice == null)
        {
            throw new ArgumentNullException(nameof(hidDevice));
        }

        var path = hidDevice.DevicePath;
        var deviceState = new HidDeviceState
                          {
                              DevicePath = path,
                              ProductId = hidDevice.ProductID.ToString(),
                              ReleaseNumber = hidDevice.ReleaseNumber.ToString(),
                              ReleaseNumberBcd = hidDevice.ReleaseNumberBcd,
                              VendorId = hidDevice.VendorID.ToString()
                          };

        // Per-path identity is read from USB descriptors and never changes while a
        // device stays enumerated; caching it means a reconnect (or a follow-up event
        // for the same path) doesn't re-read descriptors via HidSharp.
        var identity = _identityCache.GetOrAdd(path, _ => ReadIdentity(hidDevice, path));

        // Arrays are handed over by reference, so every state built for one path shares the same
        // cached descriptor and port arrays until Clone copies them.
        deviceState.DeviceKey          = identity.DeviceKey;
        deviceState.Manufacturer       = identity.Manufacturer;
        deviceState.RawReportDescriptor = identity.RawReportDescriptor;
        deviceState.SerialPorts        = identity.SerialPorts;
        deviceState.SerialNumber       = identity.SerialNumber;
        deviceState.FileSystemName     = identity.FileSystemName;
        deviceState.FriendlyName       = identity.FriendlyName;
        deviceState.ProductName        = identity.ProductName;

        // Read on every call rather than cached, so it can differ between two states for the same
        // path.
        deviceState.FullString  = hidDevice.ToString();
        deviceState.IsConnected = true;

        return deviceState;
    }

    /// <summary>Reads the identity HidSharp exposes for a device path. Optional reads fall back
    /// to an empty value on devices that expose no such string (e.g. a keyboard with no serial).</summary>
    private DeviceIdentity ReadIdentity(HidDevice hidDevice, string path)
    {
        // A missing container id becomes an empty key, so devices without one share the same empty
        // DeviceKey.
        var deviceKey = DeviceContainerId.TryGet(path) ?? string.Empty;
        var rawReportDescriptor = ReadOptional(() => hidDevice.GetRawReportDescriptor(), Array.Empty<byte>(), "raw report descriptor", path);
        // An empty array means the read failed or returned nothing, and then nothing is logged.
        if (rawReportDescriptor.Length > 0)
        {
            _logger?.LogDebug("[RawDescriptor] VID=0x{VID:X4} PID=0x{PID:X4}: {Hex}",
                              hidDevice.VendorID, hidDevice.ProductID,
                              BitConverter.ToString(rawReportDescriptor));
        }

        return new DeviceIdentity(
            DeviceKey: deviceKey,
            Manufacturer: ReadOptional(() => hidDevice.GetManufacturer(), string.Empty, "manufacturer", path),
            RawReportDescriptor: rawReportDescriptor,
            SerialPorts: ReadOptional(() => hidDevice.GetSerialPorts(), Array.Empty<string>(), "serial ports", path),
            SerialNumber: ReadOptional(() => hidDevice.GetSerialNumber(), string.Empty, "serial number", path),
            FileSystemName: ReadOptional(() => hidDevice.GetFileSystemName(), string.Empty, "file system name", path),
            FriendlyName: ReadOptional(() => hidDevice.GetFriendlyName(), string.Empty, "friendly name", path),
            ProductName: ReadOptional(() => hidDevice.GetProductName(), string.Empty, "product name", path));
    }

    /// <summary>
    /// Optional HidSharp reads raise for absent string descriptors (common — only the
    /// string indices a device advertises are populated) and some have internal default
    /// branches that throw, e.g. GetRawReportDescriptor on non-Windows. Device entries
    /// are always enumerated, so these reads must degrade to an empty value rather than
    /// propagating out of the factory.
    /// </summary>
    private T ReadOptional<T>(Func<T> read, T fallback, string what, string path)
    {
        try
        {
            // A null result is treated the same as a thrown read, so callers never see null in the
            // identity.
            return read() ?? fallback;
        }
        catch (Exception e)
        {
            // Logged at debug level because an absent descriptor is expected, not an error.
            _logger?.LogDebug(e, "Device does not expose {What}: {Path}", what, path);
            return fallback;
        }
    }

    /// <summary>
    /// Copies both arrays so that editing the clone never changes the cached identity shared by
    /// other states; strings need no copy because they are immutable.
    /// </summary>
    public HidDeviceState Clone(HidDeviceState deviceState)
    {
        if (deviceState == null)
        {
            throw new ArgumentNullException(nameof(deviceState));
        }

        var cloned = new HidDeviceState();
        
        cloned.DevicePath = deviceState.DevicePath;
        cloned.DeviceKey = deviceState.DeviceKey;
        cloned.ProductId = deviceState.ProductId;
        cloned.ReleaseNumber = deviceState.ReleaseNumber;
        cloned.ReleaseNumberBcd = deviceState.ReleaseNumberBcd;
        cloned.VendorId = deviceState.VendorId;
        cloned.Manufacturer = deviceState.Manufacturer;
        cloned.SerialNumber = deviceState.SerialNumber;
        cloned.FileSystemName = deviceState.FileSystemName;
        cloned.FriendlyName = deviceState.FriendlyName;
        cloned.ProductName = deviceState.ProductName;
        cloned.FullString = deviceState.FullString;
        cloned.ClientName = deviceState.ClientName;
        
        // A null array stays null in the clone rather than becoming an empty array.
        if (deviceState.RawReportDescriptor != null)
        {
            var length = deviceState.RawReportDescriptor.Length;
            var newArray = new byte[length];
            Array.Copy(deviceState.RawReportDescriptor, newArray, length);
            cloned.RawReportDescriptor = newArray;
        }

        if (deviceState.SerialPorts != null)
        {
            var length = deviceState.SerialPorts.Length;
            var newArray = new string[length];
            Array.Copy(deviceState.SerialPorts, newArray, length);
            cloned.SerialPorts = newArray;
        }

        // Copied, not forced true, so a clone of a disconnected state stays disconnected.
        cloned.IsConnected = deviceState.IsConnected;
        
        return cloned;
    }

    // The identity HidSharp reads per device path.
    private sealed record DeviceIdentity(
        string DeviceKey,
        string Manufacturer,
        byte[] RawReportDescriptor,
        string[] SerialPorts,
        string SerialNumber,
        string FileSystemName,
        string FriendlyName,
        string ProductName);
}
