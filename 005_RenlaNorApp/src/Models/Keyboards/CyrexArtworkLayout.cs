/*
 * Maps Cyrex keys onto rectangles in a fixed artwork coordinate space, each given as left, top,
 * width and height. BySlot holds one RasterKeyBounds per occupied matrix slot, and LayoutFor joins
 * a key catalog against it by each key's MatrixIndex, producing a lookup keyed by DevKeyName
 * instead. A key whose slot has no rectangle is left out rather than causing a failure. BySlot and
 * CyrexKeyCatalog.Keys cover the same 67 slots, so passing that catalog gives every key a
 * rectangle. The ViewBox constants are the extent the rectangles are measured in.
 */
using System.Collections.Generic;
using System.Linq;

namespace RenlaNor.App.Models.Keyboards
{
    /// <summary>
    /// Per-key geometry for the Cyrex keyboard artwork, keyed by matrix slot,
    /// in the artwork's own coordinate space (<see cref="ViewBoxWidth"/>
    /// × <see cref="ViewBoxHeight"/>).
    /// </summary>
    public static class CyrexArtworkLayout
    {
        /// <summary>
        /// Width of the artwork space. The rightmost column starts at 1371.469 and is 83.555 wide,
        /// so it ends at 1455.024. That leaves 17.445 to the right edge, close to the 16.895 left
        /// margin of slot 0.
        /// </summary>
        public const double ViewBoxWidth = 1472.469;
        /// <summary>
        /// Height of the artwork space. Rows start at 17.69 and step by 90.436 (108.126, 198.562,
        /// 288.998, 379.434). The bottom row is 83.555 tall and ends at 462.989, which leaves
        /// 17.677 below it against 17.69 above the top row.
        /// </summary>
        public const double ViewBoxHeight = 480.666;

        /// <summary>
        /// Works with any catalog, not only the Cyrex one. A null catalog throws
        /// ArgumentNullException from Where. Two kept keys with the same DevKeyName make
        /// ToDictionary throw ArgumentException. A key on a slot BySlot lacks, such as Fn on slot
        /// 70 if a catalog listed it, is skipped without error. The result is a fresh dictionary on
        /// each call, so callers that need it repeatedly should keep it.
        /// </summary>
        public static IReadOnlyDictionary<string, RasterKeyBounds> LayoutFor(IReadOnlyList<PhysicalKey> catalog)
        {
            // The Where filter runs before ToDictionary, so the BySlot indexer in the value
            // selector is reached only for slots known to exist and cannot throw
            // KeyNotFoundException. Each kept key is looked up twice, once in each step.
            return catalog
                .Where(k => BySlot.ContainsKey(k.MatrixIndex))
                .ToDictionary(k => k.DevKeyName, k => BySlot[k.MatrixIndex]);
        }

        /// <summary>
        /// Key rectangles by matrix slot; slots without a physical key are absent.
        /// </summary>
        public static IReadOnlyDictionary<byte, RasterKeyBounds> BySlot { get; } = new Dictionary<byte, RasterKeyBounds>
        {
            [0] = new RasterKeyBounds(16.895, 17.69, 84.538, 84.538),
            [1] = new RasterKeyBounds(107.331, 17.69, 83.555, 84.538),
            [2] = new RasterKeyBounds(197.767, 17.69, 83.555, 84.538),
            [3] = new RasterKeyBounds(288.203, 17.69, 83.555, 84.538),
            [4] = new RasterKeyBounds(378.639, 17.69, 83.555, 84.538),
            [5] = new RasterKeyBounds(469.075, 17.69, 83.555, 84.538),
            [6] = new RasterKeyBounds(559.511, 17.69, 83.555, 84.538),
            [7] = new RasterKeyBounds(648.964, 17.69, 83.555, 84.538),
            [8] = new RasterKeyBounds(739.4, 17.69, 83.555, 84.538),
            [9] = new RasterKeyBounds(829.836, 17.69, 83.555, 84.538),
            [10] = new RasterKeyBounds(920.272, 17.69, 83.555, 84.538),
            [11] = new RasterKeyBounds(1010.708, 17.69, 83.555, 84.538),
            [12] = new RasterKeyBounds(1100.161, 17.69, 83.555, 84.538),
            [13] = new RasterKeyBounds(1190.597, 17.69, 174.974, 84.538),  // Backspace (wide)
            [14] = new RasterKeyBounds(1371.469, 17.69, 83.555, 84.538),
            [15] = new RasterKeyBounds(16.895, 108.126, 129.756, 84.538),  // Tab (wide)
            [16] = new RasterKeyBounds(152.549, 108.126, 83.555, 84.538),
            [17] = new RasterKeyBounds(242.985, 108.126, 83.555, 84.538),
            [18] = new RasterKeyBounds(333.421, 108.126, 83.555, 84.538),
            [19] = new RasterKeyBounds(423.857, 108.126, 83.555, 84.538),
            [20] = new RasterKeyBounds(514.293, 108.126, 83.555, 84.538),
            [21] = new RasterKeyBounds(604.729, 108.126, 83.555, 84.538),
            [22] = new RasterKeyBounds(694.182, 108.126, 83.555, 84.538),
            [23] = new RasterKeyBounds(784.618, 108.126, 83.555, 84.538),
            [24] = new RasterKeyBounds(875.054, 108.126, 83.555, 84.538),
            [25] = new RasterKeyBounds(965.49, 108.126, 83.555, 84.538),
            [26] = new RasterKeyBounds(1055.926, 108.126, 83.555, 84.538),
            [27] = new RasterKeyBounds(1145.379, 108.126, 83.555, 84.538),
            [28] = new RasterKeyBounds(1235.815, 108.126, 129.756, 84.538),
            [29] = new RasterKeyBounds(1371.469, 108.126, 83.555, 84.538),
            [30] = new RasterKeyBounds(16.895, 198.562, 151.382, 84.538),  // CapsLock (wide)
            [31] = new RasterKeyBounds(174.175, 198.562, 83.555, 84.538),
            [32] = new RasterKeyBounds(264.611, 198.562, 83.555, 84.538),
            [33] = new RasterKeyBounds(355.047, 198.562, 83.555, 84.538),
            [34] = new RasterKeyBounds(445.483, 198.562, 83.555, 84.538),
            [35] = new RasterKeyBounds(535.919, 198.562, 83.555, 84.538),
            [36] = new RasterKeyBounds(625.372, 198.562, 83.555, 84.538),
            [37] = new RasterKeyBounds(715.808, 198.562, 83.555, 84.538),
            [38] = new RasterKeyBounds(806.244, 198.562, 83.555, 84.538),
            [39] = new RasterKeyBounds(896.68, 198.562, 83.555, 84.538),
            [40] = new RasterKeyBounds(987.116, 198.562, 83.555, 84.538),
            [41] = new RasterKeyBounds(1076.569, 198.562, 83.555, 84.538),
            [43] = new RasterKeyBounds(1167.988, 198.562, 197.583, 84.538),
            [44] = new RasterKeyBounds(1371.469, 198.562, 83.555, 84.538),
            [45] = new RasterKeyBounds(16.895, 288.998, 197.583, 84.538),  // LeftShift (wide)
            [47] = new RasterKeyBounds(221.359, 288.998, 83.555, 84.538),
            [48] = new RasterKeyBounds(311.795, 288.998, 83.555, 84.538),
            [49] = new RasterKeyBounds(402.231, 288.998, 83.555, 84.538),
            [50] = new RasterKeyBounds(492.667, 288.998, 83.555, 84.538),
            [51] = new RasterKeyBounds(583.103, 288.998, 83.555, 84.538),
            [52] = new RasterKeyBounds(672.556, 288.998, 83.555, 84.538),
            [53] = new RasterKeyBounds(762.992, 288.998, 83.555, 84.538),
            [54] = new RasterKeyBounds(853.428, 288.998, 83.555, 84.538),
            [55] = new RasterKeyBounds(943.864, 288.998, 83.555, 84.538),
            [56] = new RasterKeyBounds(1034.3, 288.998, 83.555, 84.538),
            [57] = new RasterKeyBounds(1123.753, 288.998, 152.365, 84.538),
            [58] = new RasterKeyBounds(1281.033, 288.998, 84.538, 84.538),
            [59] = new RasterKeyBounds(1371.469, 288.998, 83.555, 84.538),
            [60] = new RasterKeyBounds(16.895, 379.434, 107.147, 83.555),  // LeftCtrl
            [61] = new RasterKeyBounds(129.94, 379.434, 107.147, 83.555),  // LeftWin
            [62] = new RasterKeyBounds(242.985, 379.434, 107.147, 83.555), // LeftAlt
            [66] = new RasterKeyBounds(357.013, 379.434, 561.293, 83.555), // Space
            [69] = new RasterKeyBounds(922.238, 379.434, 83.555, 83.555),  // RightAlt
            [71] = new RasterKeyBounds(1101.144, 379.434, 84.538, 83.555), // RightCtrl
            [72] = new RasterKeyBounds(1191.58, 379.434, 84.538, 83.555),  // Left
            [73] = new RasterKeyBounds(1281.033, 379.434, 84.538, 83.555), // Down
            [74] = new RasterKeyBounds(1371.469, 379.434, 83.555, 83.555), // Right
        };
    }
}
