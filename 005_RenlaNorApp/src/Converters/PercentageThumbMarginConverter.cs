using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;

namespace RenlaNor.App.Converters;

/// <summary>
/// (percent 0..100, track width) → the left margin of the slider's thumb, which stays inside the track.
/// </summary>
public sealed class PercentageThumbMarginConverter : IMultiValueConverter
{
    public const double ThumbWidth = 9;

    public static readonly PercentageThumbMarginConverter Instance = new();

    public object Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture) =>
        values.Count > 1 && values[0] is double percent && values[1] is double width
            ? new Thickness(Math.Max(0, width - ThumbWidth) * Math.Clamp(percent, 0, 100) / 100, 0, 0, 0)
            : default(Thickness);
}
