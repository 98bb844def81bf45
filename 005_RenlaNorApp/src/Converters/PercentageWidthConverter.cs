/*
 * Scales the track width by the percent clamped to 0..100: 40 on a 200 track gives 80, 150 gives
 * 200. A missing or non-double value gives 0.
 */
using System.Globalization;
using Avalonia.Data.Converters;

namespace RenlaNor.App.Converters;

/// <summary>
/// (percent 0..100, track width) → the filled part's width.
/// </summary>
public sealed class PercentageWidthConverter : IMultiValueConverter
{
    public static readonly PercentageWidthConverter Instance = new();

    public object Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture) =>
        values.Count > 1 && values[0] is double percent && values[1] is double width
            ? width * Math.Clamp(percent, 0, 100) / 100
            : 0d;
}
