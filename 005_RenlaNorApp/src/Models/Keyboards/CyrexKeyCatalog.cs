/*
 * Describes the Cyrex keyboard's physical keys and how to recognise the device. Keys has one
 * PhysicalKey per occupied matrix slot, listed in ascending slot order. Each entry takes two name
 * strings, a category, its slot, a code byte and a modifier mask. The Shift, Ctrl, Alt and Win
 * entries pass code 0x00 and one bit from the private modifier constants, and every other entry
 * passes mask 0. The two IsCyrex overloads identify the device by vendor and product ID or, as a
 * fallback, by name. CyrexArtworkLayout.LayoutFor and CyrexVisualLayout read Keys, so a key added
 * here only appears in those layouts if they also have a rectangle for its slot.
 */
using System;
using System.Collections.Generic;

namespace RenlaNor.App.Models.Keyboards
{
    /// <summary>
    /// Known physical-key layout for the Cyrex mechanical keyboard
    /// (75-slot key matrix).
    /// </summary>
    public static class CyrexKeyCatalog
    {
        /// <summary>
        /// IsCyrex(int, int) compares this value together with the product ID below. A device with
        /// this vendor ID but any other product ID is not treated as a Cyrex.
        /// </summary>
        public const int CyrexVendorId = 0x28E9;
        public const int CyrexProductId = 0x3272;

        /// <summary>
        /// Slots run from 0 to 74, and the highest catalog entry, Right, sits on slot 74. Keys
        /// fills 67 of the 75 slots. Slots 42, 46, 63, 64, 65, 67 and 68 have no entry, and neither
        /// does slot 70, the Fn key.
        /// </summary>
        public const int MatrixSlots = 75;

        /// <summary>
        /// Matrix slot of the Fn key, which has no entry in <see cref="Keys"/>.
        /// </summary>
        public const byte FnMatrixIndex = 70;

        // HID modifier bits.
        private const byte ModCtrlL = 1 << 0;
        /// <summary>
        /// The bit positions follow the HID keyboard modifier byte. Bits 0 to 3 are left Ctrl,
        /// Shift, Alt and GUI, and bits 4 to 6 are right Ctrl, Shift and Alt. Bit 7, right GUI, has
        /// no constant here, and the catalog lists no right Win key.
        /// </summary>
        private const byte ModShiftL = 1 << 1;
        private const byte ModAltL = 1 << 2;
        /// <summary>
        /// LeftWin on slot 61 is the only entry that uses this bit.
        /// </summary>
        private const byte ModWinL = 1 << 3;
        private const byte ModCtrlR = 1 << 4;
        private const byte ModShiftR = 1 << 5;
        /// <summary>
        /// RightAlt on slot 69 uses this bit. Each constant is a single bit, so a mask covering
        /// several keys is their bitwise OR; for example, left Ctrl with left Shift is 0x03.
        /// </summary>
        private const byte ModAltR = 1 << 6;

        /// <summary>
        /// These strings group keys by the row they sit in. The exceptions are Delete, PageUp,
        /// PageDown, Up, End and the three arrow keys, which use Navigation even though they sit at
        /// the ends of rows. Backspace stays in Number Row.
        /// </summary>
        private const string CategoryNumberRow = "Number Row";
        private const string CategoryAlphaRow1 = "Alpha Row 1";
        private const string CategoryAlphaRow2 = "Alpha Row 2";
        private const string CategoryAlphaRow3 = "Alpha Row 3";
        private const string CategoryBottomRow = "Bottom Row";
        private const string CategoryNavigation = "Navigation";

        /// <summary>
        /// Both IDs must match. The string overload below returns false for a null or empty name.
        /// Otherwise it matches the letters anywhere in the name, ignoring case, so "CYREX K1" and
        /// "MyCyrex" both match, as does any other name that contains them.
        /// </summary>
        public static bool IsCyrex(int vendorId, int productId)
            => vendorId == CyrexVendorId && productId == CyrexProductId;

        /// <summary>
        /// Name-based fallback for when the device's vendor/product IDs are
        /// not available: a case-insensitive "cyrex" substring match.
        /// </summary>
        public static bool IsCyrex(string name)
            => !string.IsNullOrEmpty(name) && name.Contains("cyrex", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The key catalog, ordered by matrix slot.
        /// </summary>
        public static IReadOnlyList<PhysicalKey> Keys { get; } =
        [
            new PhysicalKey("Escape", "ESC", CategoryNumberRow, 0, 0x29, 0),
            new PhysicalKey("D1", "1", CategoryNumberRow, 1, 0x1E, 0),
            new PhysicalKey("D2", "2", CategoryNumberRow, 2, 0x1F, 0),
            new PhysicalKey("D3", "3", CategoryNumberRow, 3, 0x20, 0),
            new PhysicalKey("D4", "4", CategoryNumberRow, 4, 0x21, 0),
            new PhysicalKey("D5", "5", CategoryNumberRow, 5, 0x22, 0),
            new PhysicalKey("D6", "6", CategoryNumberRow, 6, 0x23, 0),
            new PhysicalKey("D7", "7", CategoryNumberRow, 7, 0x24, 0),
            new PhysicalKey("D8", "8", CategoryNumberRow, 8, 0x25, 0),
            new PhysicalKey("D9", "9", CategoryNumberRow, 9, 0x26, 0),
            new PhysicalKey("D0", "0", CategoryNumberRow, 10, 0x27, 0),
            new PhysicalKey("Minus", "- _", CategoryNumberRow, 11, 0x2D, 0),
            new PhysicalKey("Equal", "= +", CategoryNumberRow, 12, 0x2E, 0),
            new PhysicalKey("Backspace", "BACKSPACE", CategoryNumberRow, 13, 0x2A, 0),
            new PhysicalKey("Delete", "DEL", CategoryNavigation, 14, 0x4C, 0),

            new PhysicalKey("Tab", "TAB", CategoryAlphaRow1, 15, 0x2B, 0),
            new PhysicalKey("Q", "Q", CategoryAlphaRow1, 16, 0x14, 0),
            new PhysicalKey("W", "W", CategoryAlphaRow1, 17, 0x1A, 0),
            new PhysicalKey("E", "E", CategoryAlphaRow1, 18, 0x08, 0),
            new PhysicalKey("R", "R", CategoryAlphaRow1, 19, 0x15, 0),
            new PhysicalKey("T", "T", CategoryAlphaRow1, 20, 0x17, 0),
            new PhysicalKey("Y", "Y", CategoryAlphaRow1, 21, 0x1C, 0),
            new PhysicalKey("U", "U", CategoryAlphaRow1, 22, 0x18, 0),
            new PhysicalKey("I", "I", CategoryAlphaRow1, 23, 0x0C, 0),
            new PhysicalKey("O", "O", CategoryAlphaRow1, 24, 0x12, 0),
            new PhysicalKey("P", "P", CategoryAlphaRow1, 25, 0x13, 0),
            new PhysicalKey("BracketLeft", "[ {", CategoryAlphaRow1, 26, 0x2F, 0),
            new PhysicalKey("BracketRight", "] }", CategoryAlphaRow1, 27, 0x30, 0),
            new PhysicalKey("Backslash", "\\ |", CategoryAlphaRow1, 28, 0x31, 0),
            new PhysicalKey("PageUp", "PGUP", CategoryNavigation, 29, 0x4B, 0),

            new PhysicalKey("CapsLock", "CAPS", CategoryAlphaRow2, 30, 0x39, 0),
            new PhysicalKey("A", "A", CategoryAlphaRow2, 31, 0x04, 0),
            new PhysicalKey("S", "S", CategoryAlphaRow2, 32, 0x16, 0),
            new PhysicalKey("D", "D", CategoryAlphaRow2, 33, 0x07, 0),
            new PhysicalKey("F", "F", CategoryAlphaRow2, 34, 0x09, 0),
            new PhysicalKey("G", "G", CategoryAlphaRow2, 35, 0x0A, 0),
            new PhysicalKey("H", "H", CategoryAlphaRow2, 36, 0x0B, 0),
            new PhysicalKey("J", "J", CategoryAlphaRow2, 37, 0x0D, 0),
            new PhysicalKey("K", "K", CategoryAlphaRow2, 38, 0x0E, 0),
            new PhysicalKey("L", "L", CategoryAlphaRow2, 39, 0x0F, 0),
            new PhysicalKey("Semicolon", "; :", CategoryAlphaRow2, 40, 0x33, 0),
            new PhysicalKey("Quote", "' \"", CategoryAlphaRow2, 41, 0x34, 0),
            new PhysicalKey("Enter", "ENTER", CategoryAlphaRow2, 43, 0x28, 0),
            new PhysicalKey("PageDown", "PGDN", CategoryNavigation, 44, 0x4E, 0),

            new PhysicalKey("LeftShift", "SHIFT (L)", CategoryAlphaRow3, 45, 0x00, ModShiftL),
            new PhysicalKey("Z", "Z", CategoryAlphaRow3, 47, 0x1D, 0),
            new PhysicalKey("X", "X", CategoryAlphaRow3, 48, 0x1B, 0),
            new PhysicalKey("C", "C", CategoryAlphaRow3, 49, 0x06, 0),
            new PhysicalKey("V", "V", CategoryAlphaRow3, 50, 0x19, 0),
            new PhysicalKey("B", "B", CategoryAlphaRow3, 51, 0x05, 0),
            new PhysicalKey("N", "N", CategoryAlphaRow3, 52, 0x11, 0),
            new PhysicalKey("M", "M", CategoryAlphaRow3, 53, 0x10, 0),
            new PhysicalKey("Comma", ", <", CategoryAlphaRow3, 54, 0x36, 0),
            new PhysicalKey("Period", ". >", CategoryAlphaRow3, 55, 0x37, 0),
            new PhysicalKey("Slash", "/ ?", CategoryAlphaRow3, 56, 0x38, 0),
            new PhysicalKey("RightShift", "SHIFT (R)", CategoryAlphaRow3, 57, 0x00, ModShiftR),
            new PhysicalKey("Up", "↑", CategoryNavigation, 58, 0x52, 0),
            new PhysicalKey("End", "END", CategoryNavigation, 59, 0x4D, 0),

            new PhysicalKey("LeftCtrl", "CTRL (L)", CategoryBottomRow, 60, 0x00, ModCtrlL),
            new PhysicalKey("LeftWin", "WIN (L)", CategoryBottomRow, 61, 0x00, ModWinL),
            new PhysicalKey("LeftAlt", "ALT (L)", CategoryBottomRow, 62, 0x00, ModAltL),
            new PhysicalKey("Space", "SPACE", CategoryBottomRow, 66, 0x2C, 0),
            new PhysicalKey("RightAlt", "ALT (R)", CategoryBottomRow, 69, 0x00, ModAltR),
            new PhysicalKey("RightCtrl", "CTRL (R)", CategoryBottomRow, 71, 0x00, ModCtrlR),
            new PhysicalKey("Left", "←", CategoryNavigation, 72, 0x50, 0),
            new PhysicalKey("Down", "↓", CategoryNavigation, 73, 0x51, 0),
            new PhysicalKey("Right", "→", CategoryNavigation, 74, 0x4F, 0),
        ];
    }
}
