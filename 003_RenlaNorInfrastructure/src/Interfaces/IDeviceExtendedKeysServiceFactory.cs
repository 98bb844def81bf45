/*
 * Returns an extended-keys service for a vendor and product ID, or null.
 */
namespace RenlaNor.Infrastructure.Interfaces;

public interface IDeviceExtendedKeysServiceFactory
{
    IKeyboardExtendedKeysService? CreateForDevice(int vendorId, int productId);
}
