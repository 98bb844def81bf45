/*
 * Holds the T-Racer's key table for its wired mode, plus two tests that recognise the keyboard
 * either by exact vendor/product IDs or by a case-insensitive name match. Each entry ties a key
 * name and label to a category text and three bytes, the first being the key's matrix index. The
 * key names are exactly the set used as keys in TRacerArtworkLayout.Layout, so the two tables line
 * up by name, and a key renamed in one needs the same new name in the other. The table is static
 * and built once, so every caller shares the same list.
 */
namespace RenlaNor.App.Models.Keyboards;

/// <summary>
/// Static catalog of keys for the T-Racer keyboard in its wired mode
/// (VID 0x36B0, PID 0x3052).
/// </summary>
public static class TRacerKeyCatalog
{
    /// <summary>
    /// Only the wired product ID is defined. IsTRacer(int, int) therefore returns false for this
    /// vendor with any other product ID, and other connection modes can be recognised in this class
    /// only through the name test.
    /// </summary>
    public const int TRacerVendorId = 0x36B0;
    public const int TRacerWiredProductId = 0x3052;

    /// <summary>
    /// Category texts are private constants kept per class. Unlike T800KeyCatalog, this catalog has
    /// a Function Row category, which Escape, F1 to F12 and PrintScreen use.
    /// </summary>
    private const string CategoryFunctionRow = "Function Row";
    private const string CategoryNumberRow = "Number Row";
    private const string CategoryAlphaRow1 = "Alpha Row 1";
    private const string CategoryAlphaRow2 = "Alpha Row 2";
    private const string CategoryAlphaRow3 = "Alpha Row 3";
    private const string CategoryBottomRow = "Bottom Row";
    private const string CategoryNavigation = "Navigation";

    /// <summary>
    /// Both values must match exactly; there is no range check and no partial match on vendor
    /// alone.
    /// </summary>
    public static bool IsTRacer(int vendorId, int productId) =>
        vendorId == TRacerVendorId && productId == TRacerWiredProductId;

    /// <summary>
    /// Null or empty returns false; otherwise this is an ordinal, case-insensitive substring test
    /// for "t-racer", so "T-Racer Pro" matches while "TRacer" without the hyphen does not.
    /// </summary>
    public static bool IsTRacer(string? name) =>
        !string.IsNullOrEmpty(name) &&
        name.Contains("t-racer", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Listed row by row, each row ending with a navigation key. Matrix indices come in blocks of
    /// 0x15 (21) per row, starting at 0x00, 0x15, 0x2A, 0x3F, 0x54 and 0x69; for example, Tab is
    /// 0x2A = 2 × 21 and Q is 0x2B. Del, PgUp, PgDn and End take indices from the block of the row
    /// listed before theirs: Del 0x10 = 0x00 + 16, PgUp 0x25 = 0x15 + 16, PgDn 0x38 = 0x2A + 14,
    /// End 0x4D = 0x3F + 14. Some indices are unused, such as 0x01 and 0x4B, and the last byte is
    /// 0x00 in every entry.
    /// </summary>
    public static IReadOnlyList<PhysicalKey> Keys { get; } =
    [
        new PhysicalKey("Escape", "ESC", CategoryFunctionRow, 0x00, 0x29, 0x00),
        new PhysicalKey("F1", "F1", CategoryFunctionRow, 0x02, 0x3A, 0x00),
        new PhysicalKey("F2", "F2", CategoryFunctionRow, 0x03, 0x3B, 0x00),
        new PhysicalKey("F3", "F3", CategoryFunctionRow, 0x04, 0x3C, 0x00),
        new PhysicalKey("F4", "F4", CategoryFunctionRow, 0x05, 0x3D, 0x00),
        new PhysicalKey("F5", "F5", CategoryFunctionRow, 0x06, 0x3E, 0x00),
        new PhysicalKey("F6", "F6", CategoryFunctionRow, 0x07, 0x3F, 0x00),
        new PhysicalKey("F7", "F7", CategoryFunctionRow, 0x08, 0x40, 0x00),
        new PhysicalKey("F8", "F8", CategoryFunctionRow, 0x09, 0x41, 0x00),
        new PhysicalKey("F9", "F9", CategoryFunctionRow, 0x0A, 0x42, 0x00),
        new PhysicalKey("F10", "F10", CategoryFunctionRow, 0x0B, 0x43, 0x00),
        new PhysicalKey("F11", "F11", CategoryFunctionRow, 0x0C, 0x44, 0x00),
        new PhysicalKey("F12", "F12", CategoryFunctionRow, 0x0D, 0x45, 0x00),
        new PhysicalKey("PrintScreen", "PRTSC", CategoryFunctionRow, 0x0E, 0x46, 0x00),

        new PhysicalKey("Grave", "` ~", CategoryNumberRow, 0x15, 0x35, 0x00),
        new PhysicalKey("1", "1", CategoryNumberRow, 0x16, 0x1E, 0x00),
        new PhysicalKey("2", "2", CategoryNumberRow, 0x17, 0x1F, 0x00),
        new PhysicalKey("3", "3", CategoryNumberRow, 0x18, 0x20, 0x00),
        new PhysicalKey("4", "4", CategoryNumberRow, 0x19, 0x21, 0x00),
        new PhysicalKey("5", "5", CategoryNumberRow, 0x1A, 0x22, 0x00),
        new PhysicalKey("6", "6", CategoryNumberRow, 0x1B, 0x23, 0x00),
        new PhysicalKey("7", "7", CategoryNumberRow, 0x1C, 0x24, 0x00),
        new PhysicalKey("8", "8", CategoryNumberRow, 0x1D, 0x25, 0x00),
        new PhysicalKey("9", "9", CategoryNumberRow, 0x1E, 0x26, 0x00),
        new PhysicalKey("0", "0", CategoryNumberRow, 0x1F, 0x27, 0x00),
        new PhysicalKey("Minus", "- _", CategoryNumberRow, 0x20, 0x2D, 0x00),
        new PhysicalKey("Equal", "= +", CategoryNumberRow, 0x21, 0x2E, 0x00),
        new PhysicalKey("Backspace", "Backspace", CategoryNumberRow, 0x22, 0x2A, 0x00),
        new PhysicalKey("Del", "DEL", CategoryNavigation, 0x10, 0x4C, 0x00),

        new PhysicalKey("Tab", "TAB", CategoryAlphaRow1, 0x2A, 0x2B, 0x00),
        new PhysicalKey("Q", "Q", CategoryAlphaRow1, 0x2B, 0x14, 0x00),
        new PhysicalKey("W", "W", CategoryAlphaRow1, 0x2C, 0x1A, 0x00),
        new PhysicalKey("E", "E", CategoryAlphaRow1, 0x2D, 0x08, 0x00),
        new PhysicalKey("R", "R", CategoryAlphaRow1, 0x2E, 0x15, 0x00),
        new PhysicalKey("T", "T", CategoryAlphaRow1, 0x2F, 0x17, 0x00),
        new PhysicalKey("Y", "Y", CategoryAlphaRow1, 0x30, 0x1C, 0x00),
        new PhysicalKey("U", "U", CategoryAlphaRow1, 0x31, 0x18, 0x00),
        new PhysicalKey("I", "I", CategoryAlphaRow1, 0x32, 0x0C, 0x00),
        new PhysicalKey("O", "O", CategoryAlphaRow1, 0x33, 0x12, 0x00),
        new PhysicalKey("P", "P", CategoryAlphaRow1, 0x34, 0x13, 0x00),
        new PhysicalKey("LeftBracket", "[ {", CategoryAlphaRow1, 0x35, 0x2F, 0x00),
        new PhysicalKey("RightBracket", "] }", CategoryAlphaRow1, 0x36, 0x30, 0x00),
        new PhysicalKey("Backslash", "\\ |", CategoryAlphaRow1, 0x37, 0x31, 0x00),
        new PhysicalKey("PgUp", "PGUP", CategoryNavigation, 0x25, 0x4B, 0x00),

        new PhysicalKey("CapsLock", "CAPS", CategoryAlphaRow2, 0x3F, 0x39, 0x00),
        new PhysicalKey("A", "A", CategoryAlphaRow2, 0x40, 0x04, 0x00),
        new PhysicalKey("S", "S", CategoryAlphaRow2, 0x41, 0x16, 0x00),
        new PhysicalKey("D", "D", CategoryAlphaRow2, 0x42, 0x07, 0x00),
        new PhysicalKey("F", "F", CategoryAlphaRow2, 0x43, 0x09, 0x00),
        new PhysicalKey("G", "G", CategoryAlphaRow2, 0x44, 0x0A, 0x00),
        new PhysicalKey("H", "H", CategoryAlphaRow2, 0x45, 0x0B, 0x00),
        new PhysicalKey("J", "J", CategoryAlphaRow2, 0x46, 0x0D, 0x00),
        new PhysicalKey("K", "K", CategoryAlphaRow2, 0x47, 0x0E, 0x00),
        new PhysicalKey("L", "L", CategoryAlphaRow2, 0x48, 0x0F, 0x00),
        new PhysicalKey("Semicolon", "; :", CategoryAlphaRow2, 0x49, 0x33, 0x00),
        new PhysicalKey("Apostrophe", "' \"", CategoryAlphaRow2, 0x4A, 0x34, 0x00),
        new PhysicalKey("Enter", "ENTER", CategoryAlphaRow2, 0x4C, 0x28, 0x00),
        new PhysicalKey("PgDn", "PGDN", CategoryNavigation, 0x38, 0x4E, 0x00),

        new PhysicalKey("LeftShift", "SHIFT (L)", CategoryAlphaRow3, 0x54, 0xE1, 0x00),
        new PhysicalKey("Z", "Z", CategoryAlphaRow3, 0x55, 0x1D, 0x00),
        new PhysicalKey("X", "X", CategoryAlphaRow3, 0x56, 0x1B, 0x00),
        new PhysicalKey("C", "C", CategoryAlphaRow3, 0x57, 0x06, 0x00),
        new PhysicalKey("V", "V", CategoryAlphaRow3, 0x58, 0x19, 0x00),
        new PhysicalKey("B", "B", CategoryAlphaRow3, 0x59, 0x05, 0x00),
        new PhysicalKey("N", "N", CategoryAlphaRow3, 0x5A, 0x11, 0x00),
        new PhysicalKey("M", "M", CategoryAlphaRow3, 0x5B, 0x10, 0x00),
        new PhysicalKey("Comma", ", <", CategoryAlphaRow3, 0x5C, 0x36, 0x00),
        new PhysicalKey("Period", ". >", CategoryAlphaRow3, 0x5D, 0x37, 0x00),
        new PhysicalKey("Slash", "/ ?", CategoryAlphaRow3, 0x5E, 0x38, 0x00),
        new PhysicalKey("RightShift", "SHIFT (R)", CategoryAlphaRow3, 0x60, 0xE5, 0x00),
        new PhysicalKey("Up", "↑", CategoryNavigation, 0x63, 0x52, 0x00),
        new PhysicalKey("End", "END", CategoryNavigation, 0x4D, 0x4D, 0x00),

        new PhysicalKey("LeftCtrl", "CTRL (L)", CategoryBottomRow, 0x69, 0xE0, 0x00),
        new PhysicalKey("Win", "WIN", CategoryBottomRow, 0x6A, 0xE3, 0x00),
        new PhysicalKey("LeftAlt", "ALT (L)", CategoryBottomRow, 0x6B, 0xE2, 0x00),
        new PhysicalKey("Space", "SPACE", CategoryBottomRow, 0x6E, 0x2C, 0x00),
        new PhysicalKey("RightAlt", "ALT (R)", CategoryBottomRow, 0x73, 0xE6, 0x00),
        new PhysicalKey("Left", "←", CategoryNavigation, 0x77, 0x50, 0x00),
        new PhysicalKey("Down", "↓", CategoryNavigation, 0x78, 0x51, 0x00),
        new PhysicalKey("Right", "→", CategoryNavigation, 0x79, 0x4F, 0x00)
    ];
}
