namespace RenlaNor.App.ViewModels;

/// <summary>
/// A connection path's transport as the catalogue names it; any other value reads as Wired.
/// </summary>
public enum DeviceConnectionType
{
    Wired,
    Bluetooth,
    Dongle2_4G,
}
