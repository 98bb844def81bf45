/*
 * Describes one adjustable mouse or audio setting as a value bounded by Min and Max. The value
 * drives a slider position and a display string with its unit. Create builds each known setting
 * from its key with its range, unit and starting value.
 */
namespace RenlaNor.App.ViewModels;

public partial class MouseSettingViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    /// <summary>
    /// Changing Value raises change notices for SliderPct and DisplayValue too, so the slider and
    /// the label stay in step. For example, 8 on 2..50 gives a SliderPct of 12.5.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    [CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(SliderPct))]
    [CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(DisplayValue))]
    private double _value;

    public MouseSettingType Type { get; init; }
    public double Min { get; init; }
    public double Max { get; init; }
    public double DefaultValue { get; init; }
    public string Key { get; init; } = string.Empty;
    public string Unit { get; init; } = string.Empty;

    // Slider % bereken (0..100)
    public double SliderPct => Max > Min ? (Value - Min) / (Max - Min) * 100 : 0;

    // Weergavewaarde met eenheid (1000Hz, 4mm, etc.)
    public string DisplayValue => $"{(int)Math.Round(Value)}{Unit}";

    public void SetSliderFromFraction(double fraction)
    {
        // The fraction is of the range: 0.5 on 2..50 gives 26. The result is clamped to
        // Min..Max.
        Value = Math.Clamp(Min + fraction * (Max - Min), Min, Max);
    }

    /// <summary>
    /// Each setting starts at its DefaultValue. An unknown key yields null, so callers must check
    /// before use.
    /// </summary>
    public static MouseSettingViewModel? Create(string key) => key switch
    {
        "ButtonDebounce" => new()
        {
            Key = key, Min = 2, Max = 50, Unit = "ms", Value = 8, DefaultValue = 8
        },
        "LiftOffDistance" => new()
        {
            Key = key, Min = 2, Max = 3, Unit = "mm", Value = 2, DefaultValue = 2
        },
        "OutputVolume" => new()
        {
            Key = key, Min = 0, Max = 100, Unit = "%", Value = 50, DefaultValue = 50
        },
        "MicrophoneVolume" => new()
        {
            Key = key, Min = 0, Max = 100, Unit = "%", Value = 50, DefaultValue = 50
        },
        _ => null
    };
}
