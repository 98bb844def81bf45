using System.Collections.Generic;

namespace RenlaNor.App.Models.Settings;

/// <summary>
/// Mouse settings payload: button debounce and lift-off distance.
/// </summary>
public sealed record MouseSettingsPayload(byte ButtonDebounce, byte LiftOffDistance);

/// <summary>
/// Audio payload. Either field can be null.
/// </summary>
public sealed record AudioSettingsPayload(int? OutputVolume, int? MicrophoneVolume);

/// <summary>
/// Configuration for one RGB effect (hex color, brightness, speed, rainbow toggle).
/// </summary>
public sealed record PerEffectSettings(string Hex, double Brightness, double Speed, bool IsRainbow = false);

/// <summary>
/// Settings for an RGB device: whether lighting is enabled, the selected effect key, and
/// the per-effect settings keyed by effect key.
/// </summary>
public sealed record RgbDeviceSettings(
    bool IsEnabled,
    string? SelectedEffectKey,
    Dictionary<string, PerEffectSettings> Effects);
