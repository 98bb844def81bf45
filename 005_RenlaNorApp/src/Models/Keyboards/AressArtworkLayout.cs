using System.Collections.Generic;
using System.Linq;

namespace RenlaNor.App.Models.Keyboards;

/// <summary>
/// Key bounds in artwork coordinates for the Aress keyboard picture.
/// </summary>
public static class AressArtworkLayout
{
    /// <summary>viewBox width: 1558 − 47.5.</summary>
    public const double ViewBoxWidth = 1510.5;

    /// <summary>viewBox height: 490.5 − 3.2.</summary>
    public const double ViewBoxHeight = 487.3;

    /// <summary>Builds per-key bounds for <paramref name="catalog" /> from the matrix-slot table below.</summary>
    /// <param name="catalog">Physical keys (e.g. Aress or Ajazz roster).</param>
    /// <returns>Map from DevKeyName (HID usage name) to artwork rectangle &lt;x,y,w,h&gt;.</returns>
    /// <remarks>Keys without a geometry entry are omitted; the caller should hide those keys without altering packaged artwork.</remarks>
    public static IReadOnlyDictionary<string, RasterKeyBounds> LayoutFor(IReadOnlyList<PhysicalKey> catalog)
    {
        // Keys without geometry are omitted; the caller hides them without altering the packaged artwork.
        return catalog.Where(k => BySlot.ContainsKey(k.MatrixIndex)).ToDictionary(k => k.DevKeyName, k => BySlot[k.MatrixIndex]);
    }

    /// <summary>Per-slot geometry, (x, y, w, h). Slots are the device's MatrixIndex order.</summary>
    public static IReadOnlyDictionary<byte, RasterKeyBounds> BySlot { get; } = new Dictionary<byte, RasterKeyBounds>
    {
        [0] = new(40.942, 40.655, 78.156, 78.156),/* Escape */
        [1] = new(123.607, 40.655, 77.655, 77.655),/* D1 */
        [2] = new(205.771, 41.156, 78.156, 77.154),/* D2 */
        [3] = new(288.436, 40.655, 78.156, 78.156),/* D3 */
        [4] = new(370.6, 40.655, 78.156, 78.156),/* D4 */
        [5] = new(453.766, 40.655, 78.657, 78.156),/* D5 */
        [6] = new(536.431, 40.655, 78.156, 78.156),/* D6 */
        [7] = new(618.595, 40.655, 78.156, 78.156),/* D7 */
        [8] = new(701.761, 40.655, 78.156, 78.156),/* D8 */
        [9] = new(783.925, 40.655, 78.156, 78.156),/* D9 */
        [10] = new(866.089, 40.655, 78.156, 78.156),/* D0 */
        [11] = new(948.754, 40.655, 78.156, 78.156),/* Minus */
        [12] = new(1031.419, 40.655, 78.657, 78.156),/* Equal */
        [13] = new(1113.583, 40.655, 160.821, 78.156),/* Backspace */
        [14] = new(1308.472, 40.655, 79.659, 78.156),/* Insert */
        [29] = new(1391.638, 40.655, 79.158, 78.156),/* PageUp */
        [15] = new(40.942, 123.32, 118.737, 77.655),/* Tab */
        [16] = new(164.689, 123.821, 78.156, 77.154),/* Q */
        [17] = new(246.853, 123.821, 78.156, 77.154),/* W */
        [18] = new(330.019, 123.821, 78.156, 77.154),/* E */
        [19] = new(412.183, 123.821, 78.156, 77.154),/* R */
        [20] = new(495.349, 123.821, 78.657, 77.154),/* T */
        [21] = new(577.513, 122.819, 78.657, 78.156),/* Y */
        [22] = new(659.677, 122.819, 78.657, 78.156),/* U */
        [23] = new(742.342, 122.819, 78.156, 78.156),/* I */
        [24] = new(825.508, 123.821, 78.657, 77.154),/* O */
        [25] = new(907.672, 123.32, 78.657, 77.655),/* P */
        [26] = new(989.836, 123.821, 78.657, 77.154),/* BracketLeft */
        [27] = new(1073.503, 122.819, 77.154, 78.156),/* BracketRight */
        [28] = new(1155.667, 122.819, 118.737, 78.156),/* Backslash */
        [44] = new(1308.472, 122.819, 79.659, 78.156),/* Delete */
        [59] = new(1391.638, 122.819, 79.158, 78.156),/* PageDown */
        [30] = new(40.942, 205.985, 139.278, 78.156),/* CapsLock */
        [31] = new(185.23, 205.985, 78.657, 78.156),/* A */
        [32] = new(267.394, 205.985, 78.657, 78.156),/* S */
        [33] = new(350.059, 205.985, 78.156, 78.156),/* D */
        [34] = new(432.223, 205.985, 78.156, 78.156),/* F */
        [35] = new(515.389, 205.985, 78.156, 78.156),/* G */
        [36] = new(597.553, 205.985, 78.156, 78.156),/* H */
        [37] = new(679.717, 205.985, 78.156, 78.156),/* J */
        [38] = new(762.883, 205.985, 78.156, 78.156),/* K */
        [39] = new(845.047, 205.985, 78.657, 78.156),/* L */
        [40] = new(928.714, 205.985, 78.156, 78.156),/* Semicolon */
        [41] = new(1010.878, 205.985, 78.156, 78.156),/* Quote */
        [43] = new(1094.044, 205.985, 180.36, 78.156),/* Enter */
        [45] = new(40.942, 288.149, 180.861, 78.156),/* LeftShift */
        [47] = new(225.811, 288.149, 78.156, 78.156),/* Z */
        [48] = new(307.975, 288.149, 78.657, 78.156),/* X */
        [49] = new(391.141, 288.149, 78.657, 78.156),/* C */
        [50] = new(473.806, 288.149, 78.156, 78.156),/* V */
        [51] = new(556.972, 288.149, 78.156, 78.156),/* B */
        [52] = new(639.136, 288.149, 78.657, 78.156),/* N */
        [53] = new(721.3, 288.149, 78.657, 78.156),/* M */
        [54] = new(804.967, 288.149, 78.156, 78.156),/* Comma */
        [55] = new(887.131, 288.149, 78.156, 78.156),/* Period */
        [56] = new(969.295, 288.149, 78.156, 78.156),/* Slash */
        [57] = new(1052.461, 288.149, 221.943, 78.156),/* RightShift */
        [58] = new(1308.472, 288.149, 79.659, 78.156),/* Up */
        [60] = new(40.942, 370.313, 98.697, 78.156),/* LeftCtrl */
        [61] = new(143.647, 370.313, 99.198, 78.156),/* LeftWin */
        [62] = new(246.853, 370.313, 99.198, 78.156),/* LeftAlt */
        [66] = new(350.059, 370.313, 512.022, 78.156),/* Space */
        [69] = new(866.089, 370.313, 99.198, 78.156),/* RightAlt */
        [71] = new(1073.503, 370.313, 100.2, 78.156),/* RightCtrl */
        [72] = new(1225.306, 370.313, 79.158, 78.156),/* Left */
        [73] = new(1308.472, 370.313, 79.659, 78.156),/* Down */
        [74] = new(1391.638, 370.313, 79.158, 78.156),
    };
}
