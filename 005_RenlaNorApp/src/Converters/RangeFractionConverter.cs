using System.Globalization;
using Avalonia.Data.Converters;

namespace RenlaNor.App.Converters;

/// <summary>
/// A value in the range given as the parameter "min,max" → its place in that range, 0..1, or
/// scaled to 0..scale with "min,max,scale" (e.g. 100 for a percent).
/// </summary>
public sealed class RangeFractionConverter : IValueConverter
{
    public static readonly RangeFractionConverter Instance = new();

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var range = (parameter as string ?? "0,1").Split(',');
        var min = double.Parse(range[0], CultureInfo.InvariantCulture);
        var max = double.Parse(range[1], CultureInfo.InvariantCulture);
        var scale = range.Length > 2 ? double.Parse(range[2], CultureInfo.InvariantCulture) : 1;
        return value is IConvertible v && max > min
            ? Math.Clamp((v.ToDouble(culture) - min) / (max - min), 0, 1) * scale
            : 0d;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
