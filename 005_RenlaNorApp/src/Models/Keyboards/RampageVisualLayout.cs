/*
 * Gives each key of the same keyboard a rectangle on a drawing canvas. Positions are written in
 * key units (a column offset, a row offset and a width), and the helper U scales them by UnitSize
 * when the static dictionary is built. The dictionary holds the same 86 identifiers as
 * RampageKeyCatalog.Keys and no Fn entry, so a catalog key's identifier is the lookup key for
 * where to draw it. A key's drawn row need not match its lighting-matrix block: PageUp is cell
 * 0x3E in the catalog but is drawn in the number row.
 */
using System.Collections.Generic;

namespace RenlaNor.App.Models.Keyboards;

/// <summary>
/// Physical key positions of the Rampage keyboard, in keyboard units (1 unit = one standard key's width)
/// scaled by <see cref="UnitSize"/>. Each entry is (XUnits, YUnit, WidthUnits); every key is one unit high.
/// </summary>
public static class RampageVisualLayout
{
    /// <summary>
    /// One key unit equals 34 canvas units. Changing it rescales every rectangle and both canvas
    /// sizes together, since all of them are multiplied by it.
    /// </summary>
    public const double UnitSize = 34;
    /// <summary>
    /// 18.25 units is where the widest rows end: NavColumn3 at 17.25 plus a 1-unit key, giving
    /// 18.25 * 34 = 620.5 wide.
    /// </summary>
    public const double CanvasWidth  = 18.25 * UnitSize;
    /// <summary>
    /// 6.25 units is the bottom edge of the last row: RowBottom at 5.25 plus one unit of key
    /// height, so 6.25 * 34 = 212.5 high.
    /// </summary>
    public const double CanvasHeight = 6.25 * UnitSize;

    /// <summary>
    /// Row values are the top edge of each row in units. Rows after the number row are spaced
    /// exactly 1 apart, matching the 1-unit key height, so only the 0.25 step above the number row
    /// leaves space between rows.
    /// </summary>
    private const double RowFunction = 0;
    private const double RowNumber   = 1.25; // extra 0.25u gap between Function Row and Number Row
    private const double RowAlpha1   = 2.25;
    private const double RowAlpha2   = 3.25;
    private const double RowAlpha3   = 4.25;
    private const double RowBottom   = 5.25;
    /// <summary>
    /// The main block ends at 15 units in every row below the function row (Backspace 13 + 2,
    /// Backslash 13.5 + 1.5, Enter 12.75 + 2.25, RightShift 12.25 + 2.75, RightCtrl 13.75 + 1.25),
    /// so a cluster starting at 15.25 leaves a 0.25 gap. CanvasWidth uses the literal 18.25 rather
    /// than these constants, so moving the columns means updating it too.
    /// </summary>
    private const double NavColumn1  = 15.25; // extra 0.25u gap before the navigation cluster
    private const double NavColumn2  = 16.25;
    private const double NavColumn3  = 17.25;

    /// <summary>
    /// Scales all four values by UnitSize and passes them in x, y, width, height order. h defaults
    /// to 1 and no entry passes it, so every key is one unit tall. Example: Space, U(3.75, 5.25,
    /// 6.25), becomes (127.5, 178.5, 212.5, 34).
    /// </summary>
    private static RasterKeyBounds U(double x, double y, double w, double h = 1) =>
        new(x * UnitSize, y * UnitSize, w * UnitSize, h * UnitSize);

    /// <summary>
    /// Key identifiers, as in <see cref="RampageKeyCatalog.Keys"/>, mapped to their positions and sizes.
    /// </summary>
    public static IReadOnlyDictionary<string, RasterKeyBounds> Layout { get; } =
        new Dictionary<string, RasterKeyBounds>
        {
            // Function row
            ["Escape"]      = U(0,     RowFunction, 1),
            ["F1"]          = U(2,     RowFunction, 1),
            ["F2"]          = U(3,     RowFunction, 1),
            ["F3"]          = U(4,     RowFunction, 1),
            ["F4"]          = U(5,     RowFunction, 1),
            ["F5"]          = U(6.5,   RowFunction, 1),
            ["F6"]          = U(7.5,   RowFunction, 1),
            ["F7"]          = U(8.5,   RowFunction, 1),
            ["F8"]          = U(9.5,   RowFunction, 1),
            ["F9"]          = U(11,    RowFunction, 1),
            ["F10"]         = U(12,    RowFunction, 1),
            ["F11"]         = U(13,    RowFunction, 1),
            ["F12"]         = U(14,    RowFunction, 1),
            ["PrintScreen"] = U(NavColumn1, RowFunction, 1),
            ["ScrollLock"]  = U(NavColumn2, RowFunction, 1),
            ["Pause"]       = U(NavColumn3, RowFunction, 1),

            // Number row
            ["Grave"]       = U(0,   RowNumber, 1),
            ["D1"]          = U(1,   RowNumber, 1),
            ["D2"]          = U(2,   RowNumber, 1),
            ["D3"]          = U(3,   RowNumber, 1),
            ["D4"]          = U(4,   RowNumber, 1),
            ["D5"]          = U(5,   RowNumber, 1),
            ["D6"]          = U(6,   RowNumber, 1),
            ["D7"]          = U(7,   RowNumber, 1),
            ["D8"]          = U(8,   RowNumber, 1),
            ["D9"]          = U(9,   RowNumber, 1),
            ["D0"]          = U(10,  RowNumber, 1),
            ["Minus"]       = U(11,  RowNumber, 1),
            ["Equal"]       = U(12,  RowNumber, 1),
            ["Backspace"]   = U(13,  RowNumber, 2),
            ["Insert"]      = U(NavColumn1, RowNumber, 1),
            ["Home"]        = U(NavColumn2, RowNumber, 1),
            ["PageUp"]      = U(NavColumn3, RowNumber, 1),

            // Alpha row 1
            ["Tab"]         = U(0,   RowAlpha1, 1.5),
            ["Q"]           = U(1.5, RowAlpha1, 1),
            ["W"]           = U(2.5, RowAlpha1, 1),
            ["E"]           = U(3.5, RowAlpha1, 1),
            ["R"]           = U(4.5, RowAlpha1, 1),
            ["T"]           = U(5.5, RowAlpha1, 1),
            ["Y"]           = U(6.5, RowAlpha1, 1),
            ["U"]           = U(7.5, RowAlpha1, 1),
            ["I"]           = U(8.5, RowAlpha1, 1),
            ["O"]           = U(9.5, RowAlpha1, 1),
            ["P"]           = U(10.5, RowAlpha1, 1),
            ["BracketLeft"] = U(11.5, RowAlpha1, 1),
            ["BracketRight"] = U(12.5, RowAlpha1, 1),
            ["Backslash"]   = U(13.5, RowAlpha1, 1.5),
            ["Delete"]      = U(NavColumn1, RowAlpha1, 1),
            ["End"]         = U(NavColumn2, RowAlpha1, 1),
            ["PageDown"]    = U(NavColumn3, RowAlpha1, 1),

            // Alpha row 2
            ["CapsLock"]    = U(0,    RowAlpha2, 1.75),
            ["A"]           = U(1.75, RowAlpha2, 1),
            ["S"]           = U(2.75, RowAlpha2, 1),
            ["D"]           = U(3.75, RowAlpha2, 1),
            ["F"]           = U(4.75, RowAlpha2, 1),
            ["G"]           = U(5.75, RowAlpha2, 1),
            ["H"]           = U(6.75, RowAlpha2, 1),
            ["J"]           = U(7.75, RowAlpha2, 1),
            ["K"]           = U(8.75, RowAlpha2, 1),
            ["L"]           = U(9.75, RowAlpha2, 1),
            ["Semicolon"]   = U(10.75, RowAlpha2, 1),
            ["Quote"]       = U(11.75, RowAlpha2, 1),
            ["Enter"]       = U(12.75, RowAlpha2, 2.25),

            // Alpha row 3
            ["LeftShift"]   = U(0,    RowAlpha3, 2.25),
            ["Z"]           = U(2.25, RowAlpha3, 1),
            ["X"]           = U(3.25, RowAlpha3, 1),
            ["C"]           = U(4.25, RowAlpha3, 1),
            ["V"]           = U(5.25, RowAlpha3, 1),
            ["B"]           = U(6.25, RowAlpha3, 1),
            ["N"]           = U(7.25, RowAlpha3, 1),
            ["M"]           = U(8.25, RowAlpha3, 1),
            ["Comma"]       = U(9.25, RowAlpha3, 1),
            ["Period"]      = U(10.25, RowAlpha3, 1),
            ["Slash"]       = U(11.25, RowAlpha3, 1),
            ["RightShift"]  = U(12.25, RowAlpha3, 2.75),
            ["Up"]          = U(NavColumn2, RowAlpha3, 1),

            // Bottom row
            ["LeftCtrl"]    = U(0,   RowBottom, 1.25),
            ["LeftWin"]     = U(1.25, RowBottom, 1.25),
            ["LeftAlt"]     = U(2.5, RowBottom, 1.25),
            ["Space"]       = U(3.75, RowBottom, 6.25),
            ["RightAlt"]    = U(10, RowBottom, 1.25),
            ["Menu"]        = U(12.5, RowBottom, 1.25),
            ["RightCtrl"]   = U(13.75, RowBottom, 1.25),
            ["Left"]        = U(NavColumn1, RowBottom, 1),
            ["Down"]        = U(NavColumn2, RowBottom, 1),
            ["Right"]       = U(NavColumn3, RowBottom, 1),
        };
}
