using System.Collections.Generic;

namespace RenlaNor.App.Models.Keyboards
{
    /// <summary>
    /// Unit-grid geometry for the Cyrex keyboard, built from
    /// <see cref="CyrexKeyCatalog.Keys"/>.
    /// </summary>
    public static class CyrexVisualLayout
    {
        public const double UnitSize = SmartInfinite65Geometry.UnitSize;
        /// <summary>
        /// 170 is exactly five units of 34, and 552.5 is 16.25 units.
        /// </summary>
        public const double CanvasWidth = SmartInfinite65Geometry.CanvasWidth;
        public const double CanvasHeight = SmartInfinite65Geometry.CanvasHeight;

        public static IReadOnlyDictionary<string, RasterKeyBounds> Layout { get; } =
            SmartInfinite65Geometry.LayoutFor(CyrexKeyCatalog.Keys);
    }
}
