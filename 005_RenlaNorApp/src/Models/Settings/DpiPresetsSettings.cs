namespace RenlaNor.App.Models.Settings;

/// <summary>
/// Full hardware DPI ladder, one entry per stage.
/// </summary>
public sealed record DpiPresetsSettings(IReadOnlyList<DpiPresetSetting> Stages);
