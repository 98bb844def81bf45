/*
 * Exposes the device maps and resolves a client name from product and vendor ID strings with an
 * optional product name, or from one device ID.
 */
using RenlaNor.Infrastructure.Classes;

namespace RenlaNor.Infrastructure.Interfaces
{
    public interface IDeviceInfoProvider
    {
        IReadOnlyList<DeviceMap> DevicesMaps { get; }

        string GetClientName(string productId, string vendorId, string? productName = null);

        string GetClientName(string deviceId);
    }
}
