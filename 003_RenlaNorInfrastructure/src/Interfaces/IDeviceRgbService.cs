/*
 * Applies one LED setting of color, effect, brightness and speed, returning success.
 */
namespace RenlaNor.Infrastructure.Interfaces
{
    public interface IDeviceRgbService
    {
        Task<bool> SetLedColorAsync(byte r, byte g, byte b, byte effect, byte brightness, byte speed);
    }
}
