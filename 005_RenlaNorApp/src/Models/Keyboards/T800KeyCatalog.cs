/*
 * Describes the T800's exposed keys as one fixed table and gives two ways to tell whether a device
 * is a T800: an exact vendor/product ID match, or a case-insensitive name match. Each table entry
 * ties a key name and display label to a category text and three byte values, the first of which
 * is the key's firmware matrix index. Everything here is static and built once, so every caller
 * shares the same list, and no member holds state that changes.
 */
namespace RenlaNor.App.Models.Keyboards;

/// <summary>
/// Catalog of keys for the T800 keyboard (VID 0x3151, PID 0x502D).
///
/// Only probe-verified keys are included. Keys at matrix indices that are not
/// listed here are not exposed.
/// </summary>
public static class T800KeyCatalog
{
    /// <summary>
    /// IsT800(int, int) needs both this and T800ProductId to match, so a device with this vendor ID
    /// but any other product ID returns false.
    /// </summary>
    public const int T800VendorId = 0x3151;
    public const int T800ProductId = 0x502D;

    /// <summary>
    /// Size of the firmware's per-key matrix index space. Only the indices listed
    /// in <see cref="Keys"/> are exposed.
    /// </summary>
    public const int MatrixSlots = 128;

    /// <summary>The matrix index the Fn key itself occupies.</summary>
    public const byte FnMatrixIndex = 0x41;

    /// <summary>
    /// Category texts are private constants so that every entry in a row uses one spelling;
    /// TRacerKeyCatalog declares its own copies, so changing a text here leaves the strings there
    /// unchanged and the two no longer match.
    /// </summary>
    private const string CategoryNumberRow = "Number Row";
    private const string CategoryAlphaRow1 = "Alpha Row 1";
    private const string CategoryAlphaRow2 = "Alpha Row 2";
    private const string CategoryAlphaRow3 = "Alpha Row 3";
    private const string CategoryBottomRow = "Bottom Row";
    private const string CategoryNavigation = "Navigation";

    /// <summary>
    /// A plain comparison with no range check: any int pair is accepted, and only the exact pair
    /// 0x3151 and 0x502D yields true.
    /// </summary>
    public static bool IsT800(int vendorId, int productId) =>
        vendorId == T800VendorId && productId == T800ProductId;

    /// <summary>
    /// Null or empty returns false before Contains runs, so null names are handled here; otherwise
    /// this is an ordinal, case-insensitive substring test, so "Pro T800 X" matches while "T-800"
    /// does not.
    /// </summary>
    public static bool IsT800(string? name) =>
        !string.IsNullOrEmpty(name) &&
        name.Contains("t800", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Listed row by row, each row ending with its navigation key, whose category is Navigation
    /// rather than that row's. Matrix indices rise by 1 per row and by 6 per column: Escape 0x01,
    /// Tab 0x02, CapsLock 0x03, LeftShift 0x04, LeftCtrl 0x05, then D1 0x07 = 0x01 + 6 and Home
    /// 0x55 = 0x01 + 6 × 14. The largest, Right at 0x59, stays below MatrixSlots, and no entry uses
    /// FnMatrixIndex, so Fn itself is not listed. The last byte is 0x00 in every entry.
    /// </summary>
    public static IReadOnlyList<PhysicalKey> Keys { get; } =
    [
        new PhysicalKey("Escape", "ESC", CategoryNumberRow, 0x01, 0x29, 0x00),

        new PhysicalKey("D1", "1", CategoryNumberRow, 0x07, 0x1E, 0x00),
        new PhysicalKey("D2", "2", CategoryNumberRow, 0x0D, 0x1F, 0x00),
        new PhysicalKey("D3", "3", CategoryNumberRow, 0x13, 0x20, 0x00),
        new PhysicalKey("D4", "4", CategoryNumberRow, 0x19, 0x21, 0x00),
        new PhysicalKey("D5", "5", CategoryNumberRow, 0x1F, 0x22, 0x00),
        new PhysicalKey("D6", "6", CategoryNumberRow, 0x25, 0x23, 0x00),
        new PhysicalKey("D7", "7", CategoryNumberRow, 0x2B, 0x24, 0x00),
        new PhysicalKey("D8", "8", CategoryNumberRow, 0x31, 0x25, 0x00),
        new PhysicalKey("D9", "9", CategoryNumberRow, 0x37, 0x26, 0x00),
        new PhysicalKey("D0", "0", CategoryNumberRow, 0x3D, 0x27, 0x00),
        new PhysicalKey("Minus", "- _", CategoryNumberRow, 0x43, 0x2D, 0x00),
        new PhysicalKey("Equal", "= +", CategoryNumberRow, 0x49, 0x2E, 0x00),
        new PhysicalKey("Backspace", "BACKSPACE", CategoryNumberRow, 0x4F, 0x2A, 0x00),
        new PhysicalKey("Home", "HOME", CategoryNavigation, 0x55, 0x4A, 0x00),

        new PhysicalKey("Tab", "TAB", CategoryAlphaRow1, 0x02, 0x2B, 0x00),
        new PhysicalKey("Q", "Q", CategoryAlphaRow1, 0x08, 0x14, 0x00),
        new PhysicalKey("W", "W", CategoryAlphaRow1, 0x0E, 0x1A, 0x00),
        new PhysicalKey("E", "E", CategoryAlphaRow1, 0x14, 0x08, 0x00),
        new PhysicalKey("R", "R", CategoryAlphaRow1, 0x1A, 0x15, 0x00),
        new PhysicalKey("T", "T", CategoryAlphaRow1, 0x20, 0x17, 0x00),
        new PhysicalKey("Y", "Y", CategoryAlphaRow1, 0x26, 0x1C, 0x00),
        new PhysicalKey("U", "U", CategoryAlphaRow1, 0x2C, 0x18, 0x00),
        new PhysicalKey("I", "I", CategoryAlphaRow1, 0x32, 0x0C, 0x00),
        new PhysicalKey("O", "O", CategoryAlphaRow1, 0x38, 0x12, 0x00),
        new PhysicalKey("P", "P", CategoryAlphaRow1, 0x3E, 0x13, 0x00),
        new PhysicalKey("BracketLeft", "[ {", CategoryAlphaRow1, 0x44, 0x2F, 0x00),
        new PhysicalKey("BracketRight", "] }", CategoryAlphaRow1, 0x4A, 0x30, 0x00),
        new PhysicalKey("Backslash", "\\ |", CategoryAlphaRow1, 0x50, 0x31, 0x00),
        new PhysicalKey("Delete", "DEL", CategoryNavigation, 0x56, 0x4C, 0x00),

        new PhysicalKey("CapsLock", "CAPS", CategoryAlphaRow2, 0x03, 0x39, 0x00),
        new PhysicalKey("A", "A", CategoryAlphaRow2, 0x09, 0x04, 0x00),
        new PhysicalKey("S", "S", CategoryAlphaRow2, 0x0F, 0x16, 0x00),
        new PhysicalKey("D", "D", CategoryAlphaRow2, 0x15, 0x07, 0x00),
        new PhysicalKey("F", "F", CategoryAlphaRow2, 0x1B, 0x09, 0x00),
        new PhysicalKey("G", "G", CategoryAlphaRow2, 0x21, 0x0A, 0x00),
        new PhysicalKey("H", "H", CategoryAlphaRow2, 0x27, 0x0B, 0x00),
        new PhysicalKey("J", "J", CategoryAlphaRow2, 0x2D, 0x0D, 0x00),
        new PhysicalKey("K", "K", CategoryAlphaRow2, 0x33, 0x0E, 0x00),
        new PhysicalKey("L", "L", CategoryAlphaRow2, 0x39, 0x0F, 0x00),
        new PhysicalKey("Semicolon", "; :", CategoryAlphaRow2, 0x3F, 0x33, 0x00),
        new PhysicalKey("Quote", "' \"", CategoryAlphaRow2, 0x45, 0x34, 0x00),
        new PhysicalKey("Enter", "ENTER", CategoryAlphaRow2, 0x51, 0x28, 0x00),
        new PhysicalKey("PageUp", "PGUP", CategoryNavigation, 0x57, 0x4B, 0x00),

        new PhysicalKey("LeftShift", "SHIFT (L)", CategoryAlphaRow3, 0x04, 0xE1, 0x00),
        new PhysicalKey("Z", "Z", CategoryAlphaRow3, 0x10, 0x1D, 0x00),
        new PhysicalKey("X", "X", CategoryAlphaRow3, 0x16, 0x1B, 0x00),
        new PhysicalKey("C", "C", CategoryAlphaRow3, 0x1C, 0x06, 0x00),
        new PhysicalKey("V", "V", CategoryAlphaRow3, 0x22, 0x19, 0x00),
        new PhysicalKey("B", "B", CategoryAlphaRow3, 0x28, 0x05, 0x00),
        new PhysicalKey("N", "N", CategoryAlphaRow3, 0x2E, 0x11, 0x00),
        new PhysicalKey("M", "M", CategoryAlphaRow3, 0x34, 0x10, 0x00),
        new PhysicalKey("Comma", ", <", CategoryAlphaRow3, 0x3A, 0x36, 0x00),
        new PhysicalKey("Period", ". >", CategoryAlphaRow3, 0x40, 0x37, 0x00),
        new PhysicalKey("Slash", "/ ?", CategoryAlphaRow3, 0x46, 0x38, 0x00),
        new PhysicalKey("RightShift", "SHIFT (R)", CategoryAlphaRow3, 0x4C, 0xE5, 0x00),
        new PhysicalKey("Up", "↑", CategoryNavigation, 0x52, 0x52, 0x00),
        new PhysicalKey("PageDown", "PGDN", CategoryNavigation, 0x58, 0x4E, 0x00),

        new PhysicalKey("LeftCtrl", "CTRL (L)", CategoryBottomRow, 0x05, 0xE0, 0x00),
        new PhysicalKey("LeftWin", "WIN (L)", CategoryBottomRow, 0x0B, 0xE3, 0x00),
        new PhysicalKey("LeftAlt", "ALT (L)", CategoryBottomRow, 0x11, 0xE2, 0x00),
        new PhysicalKey("Space", "SPACE", CategoryBottomRow, 0x29, 0x2C, 0x00),
        new PhysicalKey("RightAlt", "ALT (R)", CategoryBottomRow, 0x3B, 0xE6, 0x00),
        new PhysicalKey("RightCtrl", "CTRL (R)", CategoryBottomRow, 0x47, 0xE4, 0x00),
        new PhysicalKey("Left", "←", CategoryNavigation, 0x4D, 0x50, 0x00),
        new PhysicalKey("Down", "↓", CategoryNavigation, 0x53, 0x51, 0x00),
        new PhysicalKey("Right", "→", CategoryNavigation, 0x59, 0x4F, 0x00)
    ];
}
