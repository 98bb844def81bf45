using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace RenlaNor.App.Converters;

/// <summary>
/// An avares:// string (or a path such as "/Assets/x.png" in this assembly) → its Bitmap; null when
/// the asset is missing.
/// </summary>
public sealed class UriToBitmapConverter : IValueConverter
{
    public static readonly UriToBitmapConverter Instance = new();

    private static readonly Uri BaseUri = new("avares://RenlaNor.App/");

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not string text || !Uri.TryCreate(BaseUri, text, out var uri) || !AssetLoader.Exists(uri))
            return null;

        using var stream = AssetLoader.Open(uri);
        return new Bitmap(stream);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
