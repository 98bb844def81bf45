/*
 * Physical mouse buttons; Unspecified comes first, so it is the default zero value.
 */
namespace RenlaNor.Infrastructure.Classes
{
    public enum MouseButton
    {
        Unspecified,
        Left,
        Right,
        Wheel,
        Forward,
        Back,
    }
}
