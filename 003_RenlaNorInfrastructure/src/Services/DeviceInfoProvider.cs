using System.Text.Json;
using System.Text.RegularExpressions;
using RenlaNor.Infrastructure.Classes;
using RenlaNor.Infrastructure.Interfaces;

namespace RenlaNor.Infrastructure.Services;

/// <summary>
/// The device catalogue: the DeviceMap entries of the catalogue data file (a JSON array) shipped
/// with the DeviceHost, read once. Ids in the file are decimal strings, as HidSharp reports them.
/// </summary>
public class DeviceInfoProvider : IDeviceInfoProvider
{
    private static readonly Regex BluetoothIds = new(
        @"VID&(?:[0-9A-F]{4})?(?<vid>[0-9A-F]{4})_PID&(?<pid>[0-9A-F]{4})",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public DeviceInfoProvider(string catalogPath)
    {
        using var stream = File.OpenRead(catalogPath);
        DevicesMaps = JsonSerializer.Deserialize<List<DeviceMap>>(stream,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip })
            ?? new List<DeviceMap>();
    }

    public IReadOnlyList<DeviceMap> DevicesMaps { get; }

    /// <summary>
    /// The catalogue Name of the entry with these ids, preferring the one whose ProductName also
    /// matches; empty for a device the catalogue does not know.
    /// </summary>
    public string GetClientName(string productId, string vendorId, string? productName = null)
    {
        var matches = DevicesMaps.Where(m => m.ProductId == productId && m.VendorId == vendorId).ToList();
        var map = matches.FirstOrDefault(m => !string.IsNullOrEmpty(productName)
                      && string.Equals(m.ProductName, productName, StringComparison.OrdinalIgnoreCase))
                  ?? matches.FirstOrDefault();
        return map?.Name ?? string.Empty;
    }

    /// <summary>
    /// The catalogue Name for a Bluetooth device id carrying "VID&amp;[source]vvvv_PID&amp;pppp" (hex),
    /// preferring the Bluetooth entry; empty when the id names no catalogue device.
    /// </summary>
    public string GetClientName(string deviceId)
    {
        var match = BluetoothIds.Match(deviceId ?? string.Empty);
        if (!match.Success)
            return string.Empty;
        var vid = Convert.ToInt32(match.Groups["vid"].Value, 16).ToString();
        var pid = Convert.ToInt32(match.Groups["pid"].Value, 16).ToString();
        var matches = DevicesMaps.Where(m => m.VendorId == vid && m.ProductId == pid).ToList();
        return (matches.FirstOrDefault(m => m.HasBluetooth) ?? matches.FirstOrDefault())?.Name ?? string.Empty;
    }
}
