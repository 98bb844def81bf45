/*
 * Describes one keyboard model in two parts. Two independent checks decide whether a device is
 * that model: one by exact vendor and product ID, one by a case-insensitive "rampage" substring in
 * its name. A fixed list of 86 keys gives each key an identifier, a display label, a category, a
 * lighting-matrix cell and a HID usage. The seven modifier keys carry a usage of zero and a bit
 * from the modifier flags instead. The Fn cell is kept apart as its own constant rather than in
 * the list. The identifiers are the strings RampageVisualLayout uses as dictionary keys, so the
 * two tables join by name.
 */
using System;
using System.Collections.Generic;

namespace RenlaNor.App.Models.Keyboards;

/// <summary>
/// Catalog of the Rampage keyboard's physical keys and the lighting-matrix cell of each one.
/// </summary>
public static class RampageKeyCatalog
{
    /// <summary>
    /// IsRampage(int, int) compares this together with RampageProductId, and both must match, so a
    /// different product with the same vendor ID is not treated as this model.
    /// </summary>
    public const int RampageVendorId = 0x28E9;
    public const int RampageProductId = 0x3258;

    /// <summary>The lighting-matrix cell of the Fn key, which is not part of <see cref="Keys"/>.</summary>
    public const byte FnMatrixIndex = 0x5A;

    /// <summary>
    /// Modifier byte bit flags used as the modifier value of a <see cref="PhysicalKey"/>.
    /// </summary>
    private const byte ModCtrlL  = 0x01;
    /// <summary>
    /// Each flag is a single bit, in the order of the HID keyboard modifier byte (left Ctrl, Shift,
    /// Alt, Win, then the right-side ones), so flags combine by OR: ModCtrlL | ModShiftL gives
    /// 0x03. In Keys, every modifier key carries exactly one flag.
    /// </summary>
    private const byte ModShiftL = 0x02;
    private const byte ModAltL   = 0x04;
    private const byte ModWinL   = 0x08;
    private const byte ModCtrlR  = 0x10;
    private const byte ModShiftR = 0x20;
    private const byte ModAltR   = 0x40;

    /// <summary>
    /// Categories only partly follow matrix rows. Cells run in blocks of 16 (0x00 to 0x0F for the
    /// function row, 0x10 to 0x1F for the number row, and so on), yet Navigation takes the Insert,
    /// Home, Delete, End, PageUp, PageDown and arrow keys out of whichever block they sit in. So
    /// Home (0x1F) and Up (0x4E) share a category but not a block. Cells such as 0x3C, 0x41 and
    /// 0x53 to 0x55 appear in no entry, and Fn's 0x5A is held separately.
    /// </summary>
    private const string CategoryFunctionRow = "Function Row";
    private const string CategoryNumberRow   = "Number Row";
    private const string CategoryAlphaRow1   = "Alpha Row 1";
    private const string CategoryAlphaRow2   = "Alpha Row 2";
    /// <summary>
    /// Alpha Row 3 holds both Shift keys, so entries in this category may have usage 0 and a
    /// ModShiftL or ModShiftR flag; code that reads the usage alone cannot tell those two keys
    /// apart.
    /// </summary>
    private const string CategoryAlphaRow3   = "Alpha Row 3";
    /// <summary>
    /// Bottom Row is the only other category with modifier entries (Ctrl, Win and Alt). Space and
    /// Menu are its non-modifier keys, and the arrows in the same matrix block use Navigation.
    /// </summary>
    private const string CategoryBottomRow   = "Bottom Row";
    private const string CategoryNavigation  = "Navigation";

    /// <summary>
    /// Plain equality on both values, with no masking or range, so the check is true for exactly
    /// one ID pair.
    /// </summary>
    public static bool IsRampage(int vendorId, int productId) =>
        vendorId == RampageVendorId && productId == RampageProductId;

    /// <summary>
    /// Substring match that ignores case under ordinal rules, so "My RAMPAGE Keyboard" and
    /// "rampage" both return true while "Ramp" does not. A null or empty name returns false before
    /// Contains is reached. This overload does not look at IDs, so a device whose name contains the
    /// word matches even when its vendor or product ID differs.
    /// </summary>
    public static bool IsRampage(string name) =>
        !string.IsNullOrEmpty(name) && name.Contains("rampage", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Every lighting-matrix cell that corresponds to a physical key.
    /// The Fn key (<see cref="FnMatrixIndex"/>) and the unused cells are excluded.
    /// </summary>
    public static IReadOnlyList<PhysicalKey> Keys { get; } =
    [
        // Function row
        new PhysicalKey("Escape",       "ESC",         CategoryFunctionRow, 0,  0x29),
        new PhysicalKey("F1",           "F1",          CategoryFunctionRow, 1,  0x3A),
        new PhysicalKey("F2",           "F2",          CategoryFunctionRow, 2,  0x3B),
        new PhysicalKey("F3",           "F3",          CategoryFunctionRow, 3,  0x3C),
        new PhysicalKey("F4",           "F4",          CategoryFunctionRow, 4,  0x3D),
        new PhysicalKey("F5",           "F5",          CategoryFunctionRow, 5,  0x3E),
        new PhysicalKey("F6",           "F6",          CategoryFunctionRow, 6,  0x3F),
        new PhysicalKey("F7",           "F7",          CategoryFunctionRow, 7,  0x40),
        new PhysicalKey("F8",           "F8",          CategoryFunctionRow, 8,  0x41),
        new PhysicalKey("F9",           "F9",          CategoryFunctionRow, 9,  0x42),
        new PhysicalKey("F10",          "F10",         CategoryFunctionRow, 10, 0x43),
        new PhysicalKey("F11",          "F11",         CategoryFunctionRow, 11, 0x44),
        new PhysicalKey("F12",          "F12",         CategoryFunctionRow, 12, 0x45),
        new PhysicalKey("PrintScreen",  "PRTSC",       CategoryFunctionRow, 13, 0x46),
        new PhysicalKey("ScrollLock",   "SCRLK",       CategoryFunctionRow, 14, 0x47),
        new PhysicalKey("Pause",        "PAUSE",       CategoryFunctionRow, 15, 0x48),

        // Number row
        new PhysicalKey("Grave",        "` ~",         CategoryNumberRow,   0x10, 0x35),
        new PhysicalKey("D1",           "1",           CategoryNumberRow,   0x11, 0x1E),
        new PhysicalKey("D2",           "2",           CategoryNumberRow,   0x12, 0x1F),
        new PhysicalKey("D3",           "3",           CategoryNumberRow,   0x13, 0x20),
        new PhysicalKey("D4",           "4",           CategoryNumberRow,   0x14, 0x21),
        new PhysicalKey("D5",           "5",           CategoryNumberRow,   0x15, 0x22),
        new PhysicalKey("D6",           "6",           CategoryNumberRow,   0x16, 0x23),
        new PhysicalKey("D7",           "7",           CategoryNumberRow,   0x17, 0x24),
        new PhysicalKey("D8",           "8",           CategoryNumberRow,   0x18, 0x25),
        new PhysicalKey("D9",           "9",           CategoryNumberRow,   0x19, 0x26),
        new PhysicalKey("D0",           "0",           CategoryNumberRow,   0x1A, 0x27),
        new PhysicalKey("Minus",        "- _",         CategoryNumberRow,   0x1B, 0x2D),
        new PhysicalKey("Equal",        "= +",         CategoryNumberRow,   0x1C, 0x2E),
        new PhysicalKey("Backspace",    "BACKSPACE",   CategoryNumberRow,   0x1D, 0x2A),
        new PhysicalKey("Insert",       "INS",         CategoryNavigation,  0x1E, 0x49),
        new PhysicalKey("Home",         "HOME",        CategoryNavigation,  0x1F, 0x4A),

        // Alpha row 1
        new PhysicalKey("Tab",          "TAB",         CategoryAlphaRow1,   0x20, 0x2B),
        new PhysicalKey("Q",            "Q",           CategoryAlphaRow1,   0x21, 0x14),
        new PhysicalKey("W",            "W",           CategoryAlphaRow1,   0x22, 0x1A),
        new PhysicalKey("E",            "E",           CategoryAlphaRow1,   0x23, 0x08),
        new PhysicalKey("R",            "R",           CategoryAlphaRow1,   0x24, 0x15),
        new PhysicalKey("T",            "T",           CategoryAlphaRow1,   0x25, 0x17),
        new PhysicalKey("Y",            "Y",           CategoryAlphaRow1,   0x26, 0x1C),
        new PhysicalKey("U",            "U",           CategoryAlphaRow1,   0x27, 0x18),
        new PhysicalKey("I",            "I",           CategoryAlphaRow1,   0x28, 0x0C),
        new PhysicalKey("O",            "O",           CategoryAlphaRow1,   0x29, 0x12),
        new PhysicalKey("P",            "P",           CategoryAlphaRow1,   0x2A, 0x13),
        new PhysicalKey("BracketLeft",  "[ {",         CategoryAlphaRow1,   0x2B, 0x2F),
        new PhysicalKey("BracketRight", "] }",         CategoryAlphaRow1,   0x2C, 0x30),
        new PhysicalKey("Backslash",    "\\ |",       CategoryAlphaRow1,   0x2D, 0x31),
        new PhysicalKey("Delete",       "DEL",         CategoryNavigation,  0x2E, 0x4C),
        new PhysicalKey("End",          "END",         CategoryNavigation,  0x2F, 0x4D),

        // Alpha row 2
        new PhysicalKey("CapsLock",     "CAPS",        CategoryAlphaRow2,   0x30, 0x39),
        new PhysicalKey("A",            "A",           CategoryAlphaRow2,   0x31, 0x04),
        new PhysicalKey("S",            "S",           CategoryAlphaRow2,   0x32, 0x16),
        new PhysicalKey("D",            "D",           CategoryAlphaRow2,   0x33, 0x07),
        new PhysicalKey("F",            "F",           CategoryAlphaRow2,   0x34, 0x09),
        new PhysicalKey("G",            "G",           CategoryAlphaRow2,   0x35, 0x0A),
        new PhysicalKey("H",            "H",           CategoryAlphaRow2,   0x36, 0x0B),
        new PhysicalKey("J",            "J",           CategoryAlphaRow2,   0x37, 0x0D),
        new PhysicalKey("K",            "K",           CategoryAlphaRow2,   0x38, 0x0E),
        new PhysicalKey("L",            "L",           CategoryAlphaRow2,   0x39, 0x0F),
        new PhysicalKey("Semicolon",    "; :",         CategoryAlphaRow2,   0x3A, 0x33),
        new PhysicalKey("Quote",        "' \"",        CategoryAlphaRow2,   0x3B, 0x34),
        new PhysicalKey("Enter",        "ENTER",       CategoryAlphaRow2,   0x3D, 0x28),
        new PhysicalKey("PageUp",       "PGUP",        CategoryNavigation,  0x3E, 0x4B),
        new PhysicalKey("PageDown",     "PGDN",        CategoryNavigation,  0x3F, 0x4E),

        // Alpha row 3
        // Modifier keys use a zero HID usage and carry their key in the modifier byte instead.
        new PhysicalKey("LeftShift",    "SHIFT (L)",   CategoryAlphaRow3,   0x40, 0x00, ModShiftL),
        new PhysicalKey("Z",            "Z",           CategoryAlphaRow3,   0x42, 0x1D),
        new PhysicalKey("X",            "X",           CategoryAlphaRow3,   0x43, 0x1B),
        new PhysicalKey("C",            "C",           CategoryAlphaRow3,   0x44, 0x06),
        new PhysicalKey("V",            "V",           CategoryAlphaRow3,   0x45, 0x19),
        new PhysicalKey("B",            "B",           CategoryAlphaRow3,   0x46, 0x05),
        new PhysicalKey("N",            "N",           CategoryAlphaRow3,   0x47, 0x11),
        new PhysicalKey("M",            "M",           CategoryAlphaRow3,   0x48, 0x10),
        new PhysicalKey("Comma",        ", <",         CategoryAlphaRow3,   0x49, 0x36),
        new PhysicalKey("Period",       ". >",         CategoryAlphaRow3,   0x4A, 0x37),
        new PhysicalKey("Slash",        "/ ?",        CategoryAlphaRow3,   0x4B, 0x38),
        new PhysicalKey("RightShift",   "SHIFT (R)",   CategoryAlphaRow3,   0x4C, 0x00, ModShiftR),
        new PhysicalKey("Up",           "↑",           CategoryNavigation,  0x4E, 0x52),

        // Bottom row
        new PhysicalKey("LeftCtrl",     "CTRL (L)",    CategoryBottomRow,   0x50, 0x00, ModCtrlL),
        new PhysicalKey("LeftWin",      "WIN (L)",     CategoryBottomRow,   0x51, 0x00, ModWinL),
        new PhysicalKey("LeftAlt",      "ALT (L)",     CategoryBottomRow,   0x52, 0x00, ModAltL),
        new PhysicalKey("Space",        "SPACE",       CategoryBottomRow,   0x56, 0x2C),
        new PhysicalKey("RightAlt",     "ALT (R)",     CategoryBottomRow,   0x59, 0x00, ModAltR),
        new PhysicalKey("Menu",         "MENU",        CategoryBottomRow,   0x5B, 0x65),
        new PhysicalKey("RightCtrl",    "CTRL (R)",    CategoryBottomRow,   0x5C, 0x00, ModCtrlR),
        new PhysicalKey("Left",         "←",          CategoryNavigation,  0x5D, 0x50),
        new PhysicalKey("Down",         "↓",          CategoryNavigation,  0x5E, 0x51),
        new PhysicalKey("Right",        "→",          CategoryNavigation,  0x5F, 0x4F),
    ];
}
