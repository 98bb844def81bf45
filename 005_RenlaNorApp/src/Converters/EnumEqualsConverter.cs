using System.Globalization;
using Avalonia.Data.Converters;

namespace RenlaNor.App.Converters;

/// <summary>
/// True when the bound enum value's name equals the converter parameter (e.g. ConverterParameter=Low).
/// </summary>
public sealed class EnumEqualsConverter : IValueConverter
{
    public static readonly EnumEqualsConverter Instance = new();

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is Enum && string.Equals(value.ToString(), parameter?.ToString(), StringComparison.Ordinal);

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
