/*
 * Returns a keyboard macro service for a vendor and product ID, or null.
 */
namespace RenlaNor.Infrastructure.Interfaces;

public interface IDeviceKeyboardMacroServiceFactory
{
    IKeyboardMacroService? CreateForDevice(int vendorId, int productId);
}
