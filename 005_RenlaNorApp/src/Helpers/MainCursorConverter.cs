using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Input;

namespace RenlaNor.App.Helpers;

/// <summary>
/// The window's cursor from the view model's cursor type (a StandardCursorType or its name); the
/// arrow for anything else.
/// </summary>
public sealed class MainCursorConverter : IValueConverter
{
    public static readonly MainCursorConverter Instance = new();

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        StandardCursorType type => new Cursor(type),
        string name when Enum.TryParse<StandardCursorType>(name, true, out var parsed) => new Cursor(parsed),
        _ => Cursor.Default
    };

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
