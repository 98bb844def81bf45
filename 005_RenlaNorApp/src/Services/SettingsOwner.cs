namespace RenlaNor.App.Services;

/// <summary>
/// Identifies what key settings are read from and written to on the attached board.
/// </summary>
/// <param name="Kind">Target category.</param>
/// <param name="Id">Owner identifier.</param>
public readonly record struct SettingsOwner(string Kind, string Id);
