/*
 * Immutable value record holding a key's position and size, compared by value.
 */
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Svg.Model;

namespace RenlaNor.App.Models.Keyboards;

public sealed record RasterKeyBounds(double X, double Y, double Width, double Height);
