/*
 * Holds a fixed table of the Raster board's keys and two ways to recognise the device. Each
 * PhysicalKey entry carries a device key name, a display label, a category string and three
 * integers. The list is built once, on first use of the class, and is then shared by all callers
 * as a read-only list. Device detection works either from vendor and product ids or from a
 * case-insensitive match on the device name, and neither check reads the key list. The device key
 * names are the same strings RasterVisualLayout uses as keys for its on-screen bounds, which is
 * how a catalog entry finds its rectangle.
 */
using System.Collections.Generic;

namespace RenlaNor.App.Models.Keyboards;

/// <summary>
/// Hard-coded key catalog for the Raster (84-key): device key names, labels,
/// categories and the raw X/Y values sent to the keyboard.
/// </summary>
public static class RasterKeyCatalog
{
    /// <summary>
    /// The numeric IsRaster overload returns true only when both ids match, so a device that
    /// reports just one of them is not recognised.
    /// </summary>
    public const int RasterVendorId = 0x36B0;
    public const int RasterProductId = 0x3061;

    /// <summary>
    /// Category strings are private, so callers see them only through each PhysicalKey's category.
    /// Editing the text here changes what every entry in that category reports. A key's category
    /// need not match the row block it is listed in: navigation keys are listed inside the alpha
    /// and number rows.
    /// </summary>
    private const string CategoryFunctionRow = "Function Row";
    private const string CategoryNumberRow = "Number Row";
    private const string CategoryAlphaRow1 = "Alpha Row 1";
    private const string CategoryAlphaRow2 = "Alpha Row 2";
    private const string CategoryAlphaRow3 = "Alpha Row 3";
    private const string CategoryBottomRow = "Bottom Row";
    private const string CategoryNavigation = "Navigation";

    /// <summary>
    /// This is exact equality on both values, with no masking or range. Any other product id from
    /// the same vendor returns false.
    /// </summary>
    public static bool IsRaster(int vendorId, int productId) =>
        vendorId == RasterVendorId && productId == RasterProductId;

    /// <summary>
    /// Null or empty names return false before the search runs. Otherwise any name containing
    /// "raster" in any letter case matches, for example "RASTER 84" or "MyRasterBoard". The ordinal
    /// comparison means no culture-specific case folding is applied.
    /// </summary>
    public static bool IsRaster(string? name) =>
        !string.IsNullOrEmpty(name) && name.IndexOf("raster", System.StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// Entries run in physical order, row by row and left to right. Each row's right-hand
    /// navigation keys (Del, PgUp, PgDn, Up, End and the arrows) come at the end of that row's
    /// block, even though their category is Navigation. The fourth value climbs across a row with
    /// gaps: F1 is 2 after Escape's 0, and Enter is 76 after Apostrophe's 74. The navigation keys
    /// take values outside their row's run (Del 16, PgUp 37, PgDn 56, End 77), and the sixth value
    /// is 0 for every entry. Device names must stay unique, and a name changed here without the
    /// same change in RasterVisualLayout loses its bounds.
    /// </summary>
    public static IReadOnlyList<PhysicalKey> Keys { get; } =
    [
        // Function row
        new PhysicalKey("Escape", "ESC",       CategoryFunctionRow, 0,  41,  0),
        new PhysicalKey("F1",     "F1",        CategoryFunctionRow, 2,  58,  0),
        new PhysicalKey("F2",     "F2",        CategoryFunctionRow, 3,  59,  0),
        new PhysicalKey("F3",     "F3",        CategoryFunctionRow, 4,  60,  0),
        new PhysicalKey("F4",     "F4",        CategoryFunctionRow, 5,  61,  0),
        new PhysicalKey("F5",     "F5",        CategoryFunctionRow, 6,  62,  0),
        new PhysicalKey("F6",     "F6",        CategoryFunctionRow, 7,  63,  0),
        new PhysicalKey("F7",     "F7",        CategoryFunctionRow, 8,  64,  0),
        new PhysicalKey("F8",     "F8",        CategoryFunctionRow, 9,  65,  0),
        new PhysicalKey("F9",     "F9",        CategoryFunctionRow, 10, 66,  0),
        new PhysicalKey("F10",    "F10",       CategoryFunctionRow, 11, 67,  0),
        new PhysicalKey("F11",    "F11",       CategoryFunctionRow, 12, 68,  0),
        new PhysicalKey("F12",    "F12",       CategoryFunctionRow, 13, 69,  0),

        // Number row
        new PhysicalKey("Grave",     "` ~",   CategoryNumberRow, 21, 53, 0),
        new PhysicalKey("1",         "1",     CategoryNumberRow, 22, 30, 0),
        new PhysicalKey("2",         "2",     CategoryNumberRow, 23, 31, 0),
        new PhysicalKey("3",         "3",     CategoryNumberRow, 24, 32, 0),
        new PhysicalKey("4",         "4",     CategoryNumberRow, 25, 33, 0),
        new PhysicalKey("5",         "5",     CategoryNumberRow, 26, 34, 0),
        new PhysicalKey("6",         "6",     CategoryNumberRow, 27, 35, 0),
        new PhysicalKey("7",         "7",     CategoryNumberRow, 28, 36, 0),
        new PhysicalKey("8",         "8",     CategoryNumberRow, 29, 37, 0),
        new PhysicalKey("9",         "9",     CategoryNumberRow, 30, 38, 0),
        new PhysicalKey("0",         "0",     CategoryNumberRow, 31, 39, 0),
        new PhysicalKey("Minus",     "- _",   CategoryNumberRow, 32, 45, 0),
        new PhysicalKey("Equal",     "= +",   CategoryNumberRow, 33, 46, 0),
        new PhysicalKey("Backspace", "Backspace", CategoryNumberRow, 34, 42, 0),
        new PhysicalKey("Del",       "DEL",   CategoryNavigation, 16, 76, 0),

        // Alpha row 1
        new PhysicalKey("Tab",          "TAB",  CategoryAlphaRow1, 42, 43,  0),
        new PhysicalKey("Q",            "Q",    CategoryAlphaRow1, 43, 20,  0),
        new PhysicalKey("W",            "W",    CategoryAlphaRow1, 44, 26,  0),
        new PhysicalKey("E",            "E",    CategoryAlphaRow1, 45, 8,   0),
        new PhysicalKey("R",            "R",    CategoryAlphaRow1, 46, 21,  0),
        new PhysicalKey("T",            "T",    CategoryAlphaRow1, 47, 23,  0),
        new PhysicalKey("Y",            "Y",    CategoryAlphaRow1, 48, 28,  0),
        new PhysicalKey("U",            "U",    CategoryAlphaRow1, 49, 24,  0),
        new PhysicalKey("I",            "I",    CategoryAlphaRow1, 50, 12,  0),
        new PhysicalKey("O",            "O",    CategoryAlphaRow1, 51, 18,  0),
        new PhysicalKey("P",            "P",    CategoryAlphaRow1, 52, 19,  0),
        new PhysicalKey("LeftBracket",  "[ {",  CategoryAlphaRow1, 53, 47,  0),
        new PhysicalKey("RightBracket", "] }",  CategoryAlphaRow1, 54, 48,  0),
        new PhysicalKey("Backslash",    "\\ |", CategoryAlphaRow1, 55, 49,  0),
        new PhysicalKey("PgUp",         "PGUP", CategoryNavigation, 37, 75, 0),

        // Alpha row 2
        new PhysicalKey("CapsLock",   "CAPS",     CategoryAlphaRow2, 63, 57,  0),
        new PhysicalKey("A",          "A",        CategoryAlphaRow2, 64, 4,   0),
        new PhysicalKey("S",          "S",        CategoryAlphaRow2, 65, 22,  0),
        new PhysicalKey("D",          "D",        CategoryAlphaRow2, 66, 7,   0),
        new PhysicalKey("F",          "F",        CategoryAlphaRow2, 67, 9,   0),
        new PhysicalKey("G",          "G",        CategoryAlphaRow2, 68, 10,  0),
        new PhysicalKey("H",          "H",        CategoryAlphaRow2, 69, 11,  0),
        new PhysicalKey("J",          "J",        CategoryAlphaRow2, 70, 13,  0),
        new PhysicalKey("K",          "K",        CategoryAlphaRow2, 71, 14,  0),
        new PhysicalKey("L",          "L",        CategoryAlphaRow2, 72, 15,  0),
        new PhysicalKey("Semicolon",  "; :",      CategoryAlphaRow2, 73, 51,  0),
        new PhysicalKey("Apostrophe", "' \"",     CategoryAlphaRow2, 74, 52,  0),
        new PhysicalKey("Enter",      "ENTER",    CategoryAlphaRow2, 76, 40,  0),
        new PhysicalKey("PgDn",       "PGDN",     CategoryNavigation, 56, 78, 0),

        // Alpha row 3
        new PhysicalKey("LeftShift",  "SHIFT (L)", CategoryAlphaRow3, 84, 225, 0),
        new PhysicalKey("Z",          "Z",         CategoryAlphaRow3, 85, 29,  0),
        new PhysicalKey("X",          "X",         CategoryAlphaRow3, 86, 27,  0),
        new PhysicalKey("C",          "C",         CategoryAlphaRow3, 87, 6,   0),
        new PhysicalKey("V",          "V",         CategoryAlphaRow3, 88, 25,  0),
        new PhysicalKey("B",          "B",         CategoryAlphaRow3, 89, 5,   0),
        new PhysicalKey("N",          "N",         CategoryAlphaRow3, 90, 17,  0),
        new PhysicalKey("M",          "M",         CategoryAlphaRow3, 91, 16,  0),
        new PhysicalKey("Comma",      ", <",       CategoryAlphaRow3, 92, 54,  0),
        new PhysicalKey("Period",     ". >",       CategoryAlphaRow3, 93, 55,  0),
        new PhysicalKey("Slash",      "/ ?",       CategoryAlphaRow3, 94, 56,  0),
        new PhysicalKey("RightShift", "SHIFT (R)", CategoryAlphaRow3, 96, 229, 0),
        new PhysicalKey("Up",         "↑",         CategoryNavigation, 99, 82, 0),
        new PhysicalKey("End",        "END",       CategoryNavigation, 77, 77, 0),

        // Bottom row
        new PhysicalKey("LeftCtrl",  "CTRL (L)", CategoryBottomRow, 105, 224, 0),
        new PhysicalKey("Win",       "WIN",      CategoryBottomRow, 106, 227, 0),
        new PhysicalKey("LeftAlt",   "ALT (L)",  CategoryBottomRow, 107, 226, 0),
        new PhysicalKey("Space",     "SPACE",    CategoryBottomRow, 110, 44,  0),
        new PhysicalKey("RightAlt",  "ALT (R)",  CategoryBottomRow, 115, 230, 0),
        new PhysicalKey("Left",      "←",        CategoryNavigation, 119, 80, 0),
        new PhysicalKey("Down",      "↓",        CategoryNavigation, 120, 81, 0),
        new PhysicalKey("Right",     "→",        CategoryNavigation, 121, 79, 0),
    ];
}
