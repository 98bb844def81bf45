namespace RenlaNor.App.ViewModels;

/// <summary>
/// Which battery glyph a card shows.
/// </summary>
public enum BatteryState
{
    Full,
    Normal,
    Low,
    Critical,
    Charging,
    /// <summary>No reading: no glyph.</summary>
    None,
}
