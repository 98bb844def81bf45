using System.Collections.Generic;
using System.Linq;

namespace RenlaNor.App.Models.Keyboards;

/// <summary>
/// Integer grid from <see cref="SmartInfinite65Geometry" />; the artwork uses <see cref="AressArtworkLayout" />.
/// </summary>
public static class AressVisualLayout
{
    /// <summary>One grid unit in pixels.</summary>
    public const double UnitSize = SmartInfinite65Geometry.UnitSize;

    /// <summary>Canvas width in pixels.</summary>
    public const double CanvasWidth = SmartInfinite65Geometry.CanvasWidth;

    /// <summary>Canvas height: five full rows at <see cref="UnitSize" />.</summary>
    public const double CanvasHeight = UnitSize * 5;

    /// <summary>One rectangle per key name in <see cref="AressKeyCatalog.Keys" />.</summary>
    public static IReadOnlyDictionary<string, RasterKeyBounds> Layout { get; } =
        SmartInfinite65Geometry.LayoutFor(AressKeyCatalog.Keys);
}
