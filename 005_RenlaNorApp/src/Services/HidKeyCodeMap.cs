using Avalonia.Input;

namespace RenlaNor.App.Services;

/// <summary>
/// Maps Avalonia <see cref="Key"/> values to USB HID Usage Page 0x07 Keyboard/Keypad Page scan
/// codes, plus display labels for captured scan codes.
/// </summary>
public static class HidKeyCodeMap
{
    /// <summary>
    /// Avalonia <see cref="Key"/> → (HID code, display label).
    /// </summary>
    private static readonly Dictionary<Key, (byte Code, string Label)> Map = new()
    {
        [Key.A] = (0x04, "A"),
        [Key.B] = (0x05, "B"),
        [Key.C] = (0x06, "C"),
        [Key.D] = (0x07, "D"),
        [Key.E] = (0x08, "E"),
        [Key.F] = (0x09, "F"),
        [Key.G] = (0x0A, "G"),
        [Key.H] = (0x0B, "H"),
        [Key.I] = (0x0C, "I"),
        [Key.J] = (0x0D, "J"),
        [Key.K] = (0x0E, "K"),
        [Key.L] = (0x0F, "L"),
        [Key.M] = (0x10, "M"),
        [Key.N] = (0x11, "N"),
        [Key.O] = (0x12, "O"),
        [Key.P] = (0x13, "P"),
        [Key.Q] = (0x14, "Q"),
        [Key.R] = (0x15, "R"),
        [Key.S] = (0x16, "S"),
        [Key.T] = (0x17, "T"),
        [Key.U] = (0x18, "U"),
        [Key.V] = (0x19, "V"),
        [Key.W] = (0x1A, "W"),
        [Key.X] = (0x1B, "X"),
        [Key.Y] = (0x1C, "Y"),
        [Key.Z] = (0x1D, "Z"),

        [Key.D1] = (0x1E, "1"),
        [Key.D2] = (0x1F, "2"),
        [Key.D3] = (0x20, "3"),
        [Key.D4] = (0x21, "4"),
        [Key.D5] = (0x22, "5"),
        [Key.D6] = (0x23, "6"),
        [Key.D7] = (0x24, "7"),
        [Key.D8] = (0x25, "8"),
        [Key.D9] = (0x26, "9"),
        [Key.D0] = (0x27, "0"),

        [Key.Enter] = (0x28, "Enter"),
        [Key.Escape] = (0x29, "Esc"),
        [Key.Back] = (0x2A, "Backspace"),
        [Key.Tab] = (0x2B, "Tab"),
        [Key.Space] = (0x2C, "Space"),

        [Key.OemMinus] = (0x2D, "-"),
        [Key.OemPlus] = (0x2E, "="),
        [Key.OemOpenBrackets] = (0x2F, "["),
        [Key.OemCloseBrackets] = (0x30, "]"),
        [Key.OemPipe] = (0x31, "\\"),
        [Key.OemSemicolon] = (0x33, ";"),
        [Key.OemQuotes] = (0x34, "'"),
        [Key.OemTilde] = (0x35, "`"),
        [Key.OemComma] = (0x36, ","),
        [Key.OemPeriod] = (0x37, "."),
        [Key.OemQuestion] = (0x38, "/"),

        [Key.CapsLock] = (0x39, "Caps Lock"),

        [Key.F1] = (0x3A, "F1"),
        [Key.F2] = (0x3B, "F2"),
        [Key.F3] = (0x3C, "F3"),
        [Key.F4] = (0x3D, "F4"),
        [Key.F5] = (0x3E, "F5"),
        [Key.F6] = (0x3F, "F6"),
        [Key.F7] = (0x40, "F7"),
        [Key.F8] = (0x41, "F8"),
        [Key.F9] = (0x42, "F9"),
        [Key.F10] = (0x43, "F10"),
        [Key.F11] = (0x44, "F11"),
        [Key.F12] = (0x45, "F12"),

        [Key.Insert] = (0x49, "Insert"),
        [Key.Home] = (0x4A, "Home"),
        [Key.PageUp] = (0x4B, "Page Up"),
        [Key.Delete] = (0x4C, "Delete"),
        [Key.End] = (0x4D, "End"),
        [Key.PageDown] = (0x4E, "Page Down"),
        [Key.Right] = (0x4F, "Right"),
        [Key.Left] = (0x50, "Left"),
        [Key.Down] = (0x51, "Down"),
        [Key.Up] = (0x52, "Up"),

        [Key.LeftCtrl] = (0xE0, "Left Ctrl"),
        [Key.LeftShift] = (0xE1, "Left Shift"),
        [Key.LeftAlt] = (0xE2, "Left Alt"),
        [Key.LWin] = (0xE3, "Left Win"),
        [Key.RightCtrl] = (0xE4, "Right Ctrl"),
        [Key.RightShift] = (0xE5, "Right Shift"),
        [Key.RightAlt] = (0xE6, "Right Alt"),
        [Key.RWin] = (0xE7, "Right Win"),
    };

    /// <summary>
    /// Must stay declared after Map. Static fields initialize in textual order, so moving this line
    /// above Map would run BuildLabelByCode on a null Map and fail type initialization.
    /// </summary>
    private static readonly Dictionary<byte, string> LabelByCode = BuildLabelByCode();

    /// <summary>
    /// Reverse lookup used by LabelFor. Codes absent from Map, such as 0x32, 0x46 to 0x48 and the
    /// keypad range, get no entry and fall back to hex there.
    /// </summary>
    private static Dictionary<byte, string> BuildLabelByCode()
    {
        Dictionary<byte, string> labels = new();
        foreach ((byte code, string label) in Map.Values)
        {
            // The indexer overwrites rather than throws, so if two keys ever share a code, the
            // label of the later entry in Map wins. Today every code in Map is distinct.
            labels[code] = label;
        }

        return labels;
    }

    /// <summary>
    /// Maps an Avalonia <paramref name="key"/> to its HID scan code and display label.
    /// </summary>
    /// <param name="key">Avalonia key.</param>
    /// <param name="code">The HID code when <see langword="true"/>; otherwise 0.</param>
    /// <param name="label">The display label when <see langword="true"/>; otherwise empty.</param>
    /// <returns><see langword="true"/> when the key has a mapping; otherwise <see langword="false"/>.</returns>
    public static bool TryMap(Key key, out byte code, out string label)
    {
        // Only keys listed in Map succeed; any other Avalonia key, including keypad keys, returns
        // false.
        if (Map.TryGetValue(key, out (byte Code, string Label) mapped))
        {
            code = mapped.Code;
            label = mapped.Label;
            return true;
        }

        // Out parameters need a value on every path. 0 is never a code in Map, so a caller that
        // ignores the result still cannot mistake it for a real key.
        code = 0;
        label = string.Empty;
        return false;
    }

    /// <summary>
    /// Display label for a captured scan code, or <c>0xNN</c> (uppercase hex) when unmapped.
    /// </summary>
    /// <param name="code">USB HID Usage Page 0x07 Keyboard/Keypad Page scan code.</param>
    /// <returns>The display label for the code.</returns>
    public static string LabelFor(byte code)
        => LabelByCode.TryGetValue(code, out string? label) ? label : $"0x{code:X2}";
}
