namespace RenlaNor.App.Models;

/// <summary>
/// Serialized shape of an RGB keyboard effect (effect key, colour, brightness,
/// speed and rainbow flag).
/// </summary>
public sealed class RgbEffectRecord
{
    public string EffectKey { get; set; } = string.Empty;
    public string Hex { get; set; } = string.Empty;
    public double Brightness { get; set; }
    public double Speed { get; set; }
    public bool IsRainbow { get; set; }
}

public sealed class RgbStateRecord
{
    /// <summary>
    /// Defaults to true, so a record built without setting this field leaves lighting switched on.
    /// </summary>
    public bool IsEnabled { get; set; } = true;
    public string SelectedEffect { get; set; } = string.Empty;
    public List<RgbEffectRecord> Effects { get; set; } = [];
}
