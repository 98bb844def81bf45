// Resolves an IDeviceRgbService by VID + PID.

namespace RenlaNor.Infrastructure.Interfaces
{
    public interface IDeviceRgbServiceFactory
    {
        /// <summary>
        /// deviceKey is passed along with VID and PID to pick or identify the device instance.
        /// </summary>
        IDeviceRgbService? CreateForDevice(int vendorId, int productId, string deviceKey);

        bool IsCatalogMouse(int vendorId, int productId);
    }
}
