namespace RenlaNor.App.Services;

/// <summary>
/// Lets the DeviceDetails page be left cleanly when its current device can no
/// longer be acted on.
/// </summary>
public interface IDeviceDetailsExit
{
    /// <summary>
    /// Takes no device argument; it acts on whatever device the page currently holds.
    /// </summary>
    void ClearDeviceForExit();
}
