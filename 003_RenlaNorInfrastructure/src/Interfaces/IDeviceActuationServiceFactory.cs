/*
 * Returns an actuation service for a vendor and product ID, or null.
 */
namespace RenlaNor.Infrastructure.Interfaces;

public interface IDeviceActuationServiceFactory
{
    IKeyboardActuationService? CreateForDevice(int vendorId, int productId);
}
