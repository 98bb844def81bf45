/*
 * Turns a text setting into an AudioVolumeTarget value.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace RenlaNor.App.ViewModels;

public static class AudioVolumeTargetParser
{
    /// <summary>
    /// The match ignores case, so "device" gives Device, while null or any other text falls back to
    /// OperatingSystem.
    /// </summary>
    public static AudioVolumeTarget Parse(string value) =>
        string.Equals(value, "Device", StringComparison.OrdinalIgnoreCase)
            ? AudioVolumeTarget.Device
            : AudioVolumeTarget.OperatingSystem;
}
