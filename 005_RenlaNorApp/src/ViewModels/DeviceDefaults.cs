namespace RenlaNor.App.ViewModels;

/// <summary>
/// Hardware configuration values for a device, sourced from the user's saved profile.
/// Used to pre-populate the device view when a device connects or the profile changes.
/// All properties are nullable — null means "no preference saved, leave field blank".
/// </summary>
public sealed record DeviceDefaults(
    int? Dpi = null,
    int? ReportRateHz = null,
    int? ButtonDebounceMs = null,
    int? LiftOffDistanceMm = null,
    bool? RgbEnabled = null,
    string? RgbEffect = null,
    string? RgbColorHex = null,
    int? RgbBrightness = null,
    int? RgbSpeed = null);
