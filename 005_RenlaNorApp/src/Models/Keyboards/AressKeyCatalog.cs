/*
 * Describes the Aress P1 / P1 Pro keyboard as a fixed, read-only key roster and recognises the
 * device. A device is recognised either by an exact vendor/product ID pair or by a device name
 * that contains "aress" in any letter case. The name check returns false for a null or empty name.
 * Each entry in Keys carries a key name, a display label, a row category, a matrix slot, a HID
 * usage and an optional modifier bit. The artwork and grid layouts consume this roster:
 * AressArtworkLayout.LayoutFor pairs each entry's MatrixIndex with a rectangle and keys the result
 * by DevKeyName.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenlaNor.App.Models.Keyboards;

/// <summary>
/// The Aress P1/P1 Pro's full layout: each physical key with its matrix slot, HID usage and modifier bit.
/// </summary>
public static class AressKeyCatalog
{
    /// <summary>USB vendor ID for Aress hardware (P1 family).</summary>
    public const int AressVendorId = 0x28E9;

    /// <summary>USB product ID for the Aress P1 / P1 Pro.</summary>
    public const int AressProductId = 0x326E;

    /// <summary>Physical matrix slots observed on the Aress P1 family (see <see cref="AressArtworkLayout.BySlot" />).</summary>
    public const int MatrixSlots = 75;

    /// <summary>Matrix slot index of the Fn key.</summary>
    public const byte FnMatrixIndex = 70;

    // IPC modifier bits.
    private const byte ModCtrlL = 0x01;
    /// <summary>
    /// Each modifier owns one bit, so the bits OR together: LeftCtrl plus LeftShift gives 0x01 |
    /// 0x02 = 0x03. The bit order matches the USB HID keyboard modifier byte, and no constant here
    /// uses 0x80.
    /// </summary>
    private const byte ModShiftL = 0x02;
    private const byte ModAltL = 0x04;
    private const byte ModWinL = 0x08;
    private const byte ModCtrlR = 0x10;
    private const byte ModShiftR = 0x20;
    private const byte ModAltR = 0x40;

    /// <summary>
    /// These labels are passed as the third constructor argument to group keys by row. Insert,
    /// PageUp, Delete, PageDown and the arrow keys sit at the ends of the other rows but go under
    /// Navigation instead.
    /// </summary>
    private const string CategoryNumberRow = "Number Row";
    private const string CategoryAlphaRow1 = "Alpha Row 1";
    private const string CategoryAlphaRow2 = "Alpha Row 2";
    private const string CategoryAlphaRow3 = "Alpha Row 3";
    private const string CategoryBottomRow = "Bottom Row";
    private const string CategoryNavigation = "Navigation";

    /// <summary>True if the pair matches <see cref="AressVendorId"/>/<see cref="AressProductId"/>.</summary>
    public static bool IsAress(int vendorId, int productId) => vendorId == AressVendorId && productId == AressProductId;

    /// <summary>True if the device name (e.g. from UI) contains "aress", case-insensitive.</summary>
    public static bool IsAress(string? name) => !string.IsNullOrEmpty(name) && name.Contains(
        "aress", StringComparison.OrdinalIgnoreCase);
    
    /// <summary>
    /// Entries run in ascending matrix-slot order, 67 keys across 75 slots. Slots 42, 46, 63, 64,
    /// 65, 67, 68 and 70 have no entry, so the Fn slot (70) is not in this list. Modifier keys
    /// carry HID usage 0x00 and identify themselves only by their modifier bit. Every slot listed
    /// here also has a rectangle in AressArtworkLayout.BySlot, so LayoutFor(Keys) drops no key. Key
    /// names are distinct, which ToDictionary needs, because a duplicate name would make it throw.
    /// </summary>
    public static IReadOnlyList<PhysicalKey> Keys { get; } = new[]
    {
        new PhysicalKey("Escape", "ESC", CategoryNumberRow, 0, 0x29),
        new PhysicalKey("D1", "1", CategoryNumberRow, 1, 0x1E),
        new PhysicalKey("D2", "2", CategoryNumberRow, 2, 0x1F),
        new PhysicalKey("D3", "3", CategoryNumberRow, 3, 0x20),
        new PhysicalKey("D4", "4", CategoryNumberRow, 4, 0x21),
        new PhysicalKey("D5", "5", CategoryNumberRow, 5, 0x22),
        new PhysicalKey("D6", "6", CategoryNumberRow, 6, 0x23),
        new PhysicalKey("D7", "7", CategoryNumberRow, 7, 0x24),
        new PhysicalKey("D8", "8", CategoryNumberRow, 8, 0x25),
        new PhysicalKey("D9", "9", CategoryNumberRow, 9, 0x26),
        new PhysicalKey("D0", "0", CategoryNumberRow, 10, 0x27),
        new PhysicalKey("Minus", "- _", CategoryNumberRow, 11, 0x2D),
        new PhysicalKey("Equal", "= +", CategoryNumberRow, 12, 0x2E),
        new PhysicalKey("Backspace", "BACKSPACE", CategoryNumberRow, 13, 0x2A),
        new PhysicalKey("Insert", "INS", CategoryNavigation, 14, 0x49),
        new PhysicalKey("Tab", "TAB", CategoryAlphaRow1, 15, 0x2B),
        new PhysicalKey("Q", "Q", CategoryAlphaRow1, 16, 0x14),
        new PhysicalKey("W", "W", CategoryAlphaRow1, 17, 0x1A),
        new PhysicalKey("E", "E", CategoryAlphaRow1, 18, 0x08),
        new PhysicalKey("R", "R", CategoryAlphaRow1, 19, 0x15),
        new PhysicalKey("T", "T", CategoryAlphaRow1, 20, 0x17),
        new PhysicalKey("Y", "Y", CategoryAlphaRow1, 21, 0x1C),
        new PhysicalKey("U", "U", CategoryAlphaRow1, 22, 0x18),
        new PhysicalKey("I", "I", CategoryAlphaRow1, 23, 0x0C),
        new PhysicalKey("O", "O", CategoryAlphaRow1, 24, 0x12),
        new PhysicalKey("P", "P", CategoryAlphaRow1, 25, 0x13),
        new PhysicalKey("BracketLeft", "[ {", CategoryAlphaRow1, 26, 0x2F),
        new PhysicalKey("BracketRight", "] }", CategoryAlphaRow1, 27, 0x30),
        new PhysicalKey("Backslash", "\\ |", CategoryAlphaRow1, 28, 0x31),
        new PhysicalKey("PageUp", "PGUP", CategoryNavigation, 29, 0x4B),
        new PhysicalKey("CapsLock", "CAPS", CategoryAlphaRow2, 30, 0x39),
        new PhysicalKey("A", "A", CategoryAlphaRow2, 31, 0x04),
        new PhysicalKey("S", "S", CategoryAlphaRow2, 32, 0x16),
        new PhysicalKey("D", "D", CategoryAlphaRow2, 33, 0x07),
        new PhysicalKey("F", "F", CategoryAlphaRow2, 34, 0x09),
        new PhysicalKey("G", "G", CategoryAlphaRow2, 35, 0x0A),
        new PhysicalKey("H", "H", CategoryAlphaRow2, 36, 0x0B),
        new PhysicalKey("J", "J", CategoryAlphaRow2, 37, 0x0D),
        new PhysicalKey("K", "K", CategoryAlphaRow2, 38, 0x0E),
        new PhysicalKey("L", "L", CategoryAlphaRow2, 39, 0x0F),
        new PhysicalKey("Semicolon", "; :", CategoryAlphaRow2, 40, 0x33),
        new PhysicalKey("Quote", "' \"", CategoryAlphaRow2, 41, 0x34),
        new PhysicalKey("Enter", "ENTER", CategoryAlphaRow2, 43, 0x28),
        new PhysicalKey("Delete", "DEL", CategoryNavigation, 44, 0x4C),
        new PhysicalKey("LeftShift", "SHIFT (L)", CategoryAlphaRow3, 45, 0x00, ModShiftL),
        new PhysicalKey("Z", "Z", CategoryAlphaRow3, 47, 0x1D),
        new PhysicalKey("X", "X", CategoryAlphaRow3, 48, 0x1B),
        new PhysicalKey("C", "C", CategoryAlphaRow3, 49, 0x06),
        new PhysicalKey("V", "V", CategoryAlphaRow3, 50, 0x19),
        new PhysicalKey("B", "B", CategoryAlphaRow3, 51, 0x05),
        new PhysicalKey("N", "N", CategoryAlphaRow3, 52, 0x11),
        new PhysicalKey("M", "M", CategoryAlphaRow3, 53, 0x10),
        new PhysicalKey("Comma", ", <", CategoryAlphaRow3, 54, 0x36),
        new PhysicalKey("Period", ". >", CategoryAlphaRow3, 55, 0x37),
        new PhysicalKey("Slash", "/ ?", CategoryAlphaRow3, 56, 0x38),
        new PhysicalKey("RightShift", "SHIFT (R)", CategoryAlphaRow3, 57, 0x00, ModShiftR),
        new PhysicalKey("Up", "↑", CategoryNavigation, 58, 0x52),
        new PhysicalKey("PageDown", "PGDN", CategoryNavigation, 59, 0x4E),
        new PhysicalKey("LeftCtrl", "CTRL (L)", CategoryBottomRow, 60, 0x00, ModCtrlL),
        new PhysicalKey("LeftWin", "WIN (L)", CategoryBottomRow, 61, 0x00, ModWinL),
        new PhysicalKey("LeftAlt", "ALT (L)", CategoryBottomRow, 62, 0x00, ModAltL),
        new PhysicalKey("Space", "SPACE", CategoryBottomRow, 66, 0x2C),
        new PhysicalKey("RightAlt", "ALT (R)", CategoryBottomRow, 69, 0x00, ModAltR),
        new PhysicalKey("RightCtrl", "CTRL (R)", CategoryBottomRow, 71, 0x00, ModCtrlR),
        new PhysicalKey("Left", "←", CategoryNavigation, 72, 0x50),
        new PhysicalKey("Down", "↓", CategoryNavigation, 73, 0x51),
        new PhysicalKey("Right", "→", CategoryNavigation, 74, 0x4F),
    };
}
