namespace RenlaNor.App.Models.Settings;

/// <summary>
/// One hardware DPI stage: its index, the DPI it maps to, and its backlight color.
/// </summary>
public sealed record DpiPresetSetting(int StageIndex, int DpiValue, byte R, byte G, byte B);
