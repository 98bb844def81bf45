/*
 * Returns a key-mapping service for a vendor and product ID, or null.
 */
namespace RenlaNor.Infrastructure.Interfaces;

public interface IDeviceKeyMappingServiceFactory
{
    IKeyboardKeyMappingService? CreateForDevice(int vendorId, int productId);
}
