using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace RenlaNor.App.Converters;

/// <summary>
/// Look of a navigation icon: full opacity and the accent tint when active, dimmed text colour when not.
/// The NavSection converters below compare the bound section with the parameter instead of taking a bool.
/// </summary>
public sealed class BoolToActiveOpacityConverter : IValueConverter
{
    public const double ActiveOpacity = 1.0;
    public const double InactiveOpacity = 0.7;

    public static readonly BoolToActiveOpacityConverter Instance = new();

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is true ? ActiveOpacity : InactiveOpacity;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

public sealed class BoolToActiveTintConverter : IValueConverter
{
    public static readonly Color ActiveTint = Color.Parse("#FF6357FF");
    public static readonly Color InactiveTint = Color.Parse("#FFBEBCEA");

    public static readonly BoolToActiveTintConverter Instance = new();

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is true ? ActiveTint : InactiveTint;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

public sealed class NavSectionToIconOpacityConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        BoolToActiveOpacityConverter.Instance.Convert(IsActive(value, parameter), targetType, null, culture);

    internal static bool IsActive(object? value, object? parameter) =>
        value is not null && string.Equals(value.ToString(), parameter?.ToString(), StringComparison.Ordinal);

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

public sealed class NavSectionToIconTintConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        BoolToActiveTintConverter.Instance.Convert(
            NavSectionToIconOpacityConverter.IsActive(value, parameter), targetType, null, culture);

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
