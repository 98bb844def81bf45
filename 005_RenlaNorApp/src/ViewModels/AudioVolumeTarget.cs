/*
 * Two-value choice of volume target: the operating system or the device.
 */
namespace RenlaNor.App.ViewModels;

public enum AudioVolumeTarget
{
    OperatingSystem,
    Device,
}
