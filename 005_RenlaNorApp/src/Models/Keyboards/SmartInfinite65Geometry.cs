/*
 * Places the 65-style board's keys by matrix slot rather than by name. BySlot gives pixel bounds
 * for each slot on a five-row grid with 34 px units. LayoutFor joins a key catalog against BySlot
 * to produce name-keyed bounds, in the same shape RasterVisualLayout uses. Keys whose slot has no
 * bounds are dropped, so what gets drawn depends on the catalog passed in.
 */
using System.Collections.Generic;
using System.Linq;
using RenlaNor.App.Models;

namespace RenlaNor.App.Models.Keyboards;

public static class SmartInfinite65Geometry
{
    public const double UnitSize = 34;
    /// <summary>
    /// The nav column's left edge plus one unit: 15.25 × 34 + 34 = 552.5 px, which is exactly the
    /// right edge of the NavColumn keys.
    /// </summary>
    public const double CanvasWidth = 15.25 * UnitSize + UnitSize;
    /// <summary>
    /// Five rows of 34 px with no gaps between them: 4 × 34 + 34 = 170 px.
    /// </summary>
    public const double CanvasHeight = 4.0 * UnitSize + UnitSize;
    /// <summary>
    /// Slots run row by row, 15 per row (0–14, 15–29, … 60–74), so 75 covers all five rows. Some
    /// slots, such as 42, 46 and 63–65, have no bounds.
    /// </summary>
    public const int MatrixSlots = 75;
    /// <summary>
    /// Slot 70 has no entry in BySlot, so a catalog key at this slot is left out of LayoutFor's
    /// result.
    /// </summary>
    public const byte FnMatrixIndex = 70;

    /// <summary>
    /// Leaves a quarter-unit gap to the right of the main block, whose widest rows end at 15 units.
    /// </summary>
    private const double NavColumn = 15.25;

    public static IReadOnlyDictionary<string, RasterKeyBounds> LayoutFor(
        IReadOnlyList<PhysicalKey> catalog)
    {
        // A key is kept only when its MatrixIndex has bounds. ToDictionary throws if two kept keys
        // share a DevKeyName, while two names on the same slot both get that slot's bounds. An
        // empty catalog yields an empty dictionary.
        return catalog
            .Where(k => BySlot.ContainsKey(k.MatrixIndex))
            .ToDictionary(k => k.DevKeyName, k => BySlot[k.MatrixIndex]);
    }

    private static RasterKeyBounds U(double x, double y, double w, double h) =>
        new(x * UnitSize, y * UnitSize, w * UnitSize, h * UnitSize);

    /// <summary>
    /// For example, slot 66 (the 6.25-unit key) maps to x 127.5, y 136, width 212.5, height 34.
    /// </summary>
    public static IReadOnlyDictionary<byte, RasterKeyBounds> BySlot { get; } =
        new Dictionary<byte, RasterKeyBounds>
        {
            [0] = U(0, 0, 1, 1),
            [1] = U(1, 0, 1, 1),
            [2] = U(2, 0, 1, 1),
            [3] = U(3, 0, 1, 1),
            [4] = U(4, 0, 1, 1),
            [5] = U(5, 0, 1, 1),
            [6] = U(6, 0, 1, 1),
            [7] = U(7, 0, 1, 1),
            [8] = U(8, 0, 1, 1),
            [9] = U(9, 0, 1, 1),
            [10] = U(10, 0, 1, 1),
            [11] = U(11, 0, 1, 1),
            [12] = U(12, 0, 1, 1),
            [13] = U(13, 0, 2, 1),
            [14] = U(NavColumn, 0, 1, 1),

            [15] = U(0, 1, 1.50, 1),
            [16] = U(1.50, 1, 1, 1),
            [17] = U(2.50, 1, 1, 1),
            [18] = U(3.50, 1, 1, 1),
            [19] = U(4.50, 1, 1, 1),
            [20] = U(5.50, 1, 1, 1),
            [21] = U(6.50, 1, 1, 1),
            [22] = U(7.50, 1, 1, 1),
            [23] = U(8.50, 1, 1, 1),
            [24] = U(9.50, 1, 1, 1),
            [25] = U(10.50, 1, 1, 1),
            [26] = U(11.50, 1, 1, 1),
            [27] = U(12.50, 1, 1, 1),
            [28] = U(13.50, 1, 1.50, 1),
            [29] = U(NavColumn, 1, 1, 1),

            [30] = U(0, 2, 1.75, 1),
            [31] = U(1.75, 2, 1, 1),
            [32] = U(2.75, 2, 1, 1),
            [33] = U(3.75, 2, 1, 1),
            [34] = U(4.75, 2, 1, 1),
            [35] = U(5.75, 2, 1, 1),
            [36] = U(6.75, 2, 1, 1),
            [37] = U(7.75, 2, 1, 1),
            [38] = U(8.75, 2, 1, 1),
            [39] = U(9.75, 2, 1, 1),
            [40] = U(10.75, 2, 1, 1),
            [41] = U(11.75, 2, 1, 1),
            [43] = U(12.75, 2, 2.25, 1),
            [44] = U(NavColumn, 2, 1, 1),

            [45] = U(0, 3, 2.25, 1),
            [47] = U(2.25, 3, 1, 1),
            [48] = U(3.25, 3, 1, 1),
            [49] = U(4.25, 3, 1, 1),
            [50] = U(5.25, 3, 1, 1),
            [51] = U(6.25, 3, 1, 1),
            [52] = U(7.25, 3, 1, 1),
            [53] = U(8.25, 3, 1, 1),
            [54] = U(9.25, 3, 1, 1),
            [55] = U(10.25, 3, 1, 1),
            [56] = U(11.25, 3, 1, 1),
            [57] = U(12.25, 3, 1.75, 1),
            [58] = U(14.25, 3, 1, 1),
            [59] = U(NavColumn, 3, 1, 1),

            [60] = U(0, 4, 1.25, 1),
            [61] = U(1.25, 4, 1.25, 1),
            [62] = U(2.50, 4, 1.25, 1),
            [66] = U(3.75, 4, 6.25, 1),
            [69] = U(10, 4, 1, 1),
            [71] = U(12, 4, 1, 1),
            [72] = U(13.25, 4, 1, 1),
            [73] = U(14.25, 4, 1, 1),
            [74] = U(NavColumn, 4, 1, 1),
        };
}
