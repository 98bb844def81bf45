namespace RenlaNor.Infrastructure.Classes;

/// <summary>A button and the action bound to it, with the macro it plays when the action is Macro.</summary>
public record ButtonBinding(MouseButton Button, MouseButtonAction Action, MacroDefinition? Macro = null);

public static class TaipanButtonMap
{
    public const int HeaderLength = 2;
    public const int MaxButtons = 25;
    public const int EntryLength = 4;
    /// <summary>
    /// 2 + 25 * 4 = 102.
    /// </summary>
    public const int TableLength = HeaderLength + MaxButtons * EntryLength; // 102
    public const int WheelUpIndex = 24;
    public const int WheelDownIndex = 23;

    /// <summary>Stock per-layer button event count (table byte 0).</summary>
    public const byte MaxButtonEventCount = 10;
    /// <summary>Button record command.</summary>
    public const byte ButtonCommand = 3;
    public const byte ValidBankId = 26;
    /// <summary>Offset of the bank's validity byte.</summary>
    public const int ValidBankIdOffset = 127;

    public const byte MacroCommand = 5;
    /// <summary>Offset of the macro record's validity byte.</summary>
    public const int MacroValidBankIdOffset = 4095;
    /// <summary>
    /// Function ids (entry byte 0), for example FnLeft 0x81 = 129.
    /// </summary>
    private const byte FnLeft = 0x81, FnRight = 0x82, FnMiddle = 0x83,
        FnBack = 0x84, FnForward = 0x85, FnDpiCycle = 0x88,
        FnWheelUp = 0x8B, FnWheelDown = 0x8C, FnConsumer = 0x8E, FnGeneralKey = 0x8F,
        FnMacro = 0x91, FnPollRateCycle = 0x97;
    private const byte MacroInfiniteBit = 0x80;
    private const byte MacroInterruptBit = 0x40;
    private const byte ModLeftGui = 0x08;
    private const byte KeyE = 0x08;
    private const byte KeyD = 0x07;

    /// <summary>
    /// Table indices are 1-based, and -1 marks an unmapped button. Note that Forward and Back sit
    /// at indices 4 and 5 in that order.
    /// </summary>
    public static int ButtonToIndex(MouseButton button) => button switch
    {
        MouseButton.Left => 1, MouseButton.Right => 2, MouseButton.Wheel => 3,
        MouseButton.Forward => 4, MouseButton.Back => 5, _ => -1
    };

    /// <summary>
    /// Entry bytes [Function, Modify, Alpha1, Alpha2] for an action:
    /// byte0 = function id, byte2:byte3 = HID Consumer usage (LSB first)
    /// or general key data; null for actions without a fixed entry.
    /// </summary>
    public static byte[] EncodeAction(MouseButtonAction action) => action switch
    {
        MouseButtonAction.LeftClick => new[] { FnLeft, (byte)0, (byte)0, (byte)0 },
        MouseButtonAction.RightClick => new[] { FnRight, (byte)0, (byte)0, (byte)0 },
        MouseButtonAction.WheelClick => new[] { FnMiddle, (byte)0, (byte)0, (byte)0 },
        MouseButtonAction.Forward => new[] { FnForward, (byte)0, (byte)0, (byte)0 },
        MouseButtonAction.Back => new[] { FnBack, (byte)0, (byte)0, (byte)0 },
        MouseButtonAction.PlayPause => Consumer(0x00CD),
        MouseButtonAction.NextTrack => Consumer(0x00B5),
        MouseButtonAction.PreviousTrack => Consumer(0x00B6),
        MouseButtonAction.Stop => Consumer(0x00B7),
        MouseButtonAction.Mute => Consumer(0x00E2),
        MouseButtonAction.VolumeUp => Consumer(0x00E9),
        MouseButtonAction.VolumeDown => Consumer(0x00EA),
        MouseButtonAction.MediaPlayer => Consumer(0x0183),
        MouseButtonAction.WwwHome => Consumer(0x0223),
        MouseButtonAction.WwwSearch => Consumer(0x0221),
        MouseButtonAction.MyComputer => new[] { FnGeneralKey, ModLeftGui, KeyE, (byte)0 },
        MouseButtonAction.Desktop => new[] { FnGeneralKey, ModLeftGui, KeyD, (byte)0 },
        _ => null
    };

    /// <summary>
    /// Build the full 102-byte table: byte0 = 10 packed events, byte1 = 0, then
    /// 25 x [Function, Modify, Alpha1, Alpha2]. Untouched entries keep the factory
    /// defaults, so a partial configuration never disturbs the other buttons.
    /// </summary>
    public static byte[] BuildTable(IReadOnlyList<ButtonBinding> bindings)
    {
        var table = CreateDefault();
        if (bindings is not null)
        {
            foreach (var binding in bindings)
            {
                var index = ButtonToIndex(binding.Button);
                // Guards against ButtonToIndex returning -1, so EntryOffset is never handed an
                // index outside 1 to 25.
                if (index < 1 || index > MaxButtons) continue;
                var entry = EncodeAction(binding.Action);
                if (entry is not null) Buffer.BlockCopy(entry, 0, table, EntryOffset(index), EntryLength);
            }
        }
        return table;
    }

    /// <summary>
    /// Button entry bytes for a MACRO action. [byte0=145, byte1=modify, byte2, byte3]:
    /// • SINGLE            → [145, index, repeatCount(1..255), 0]
    /// • TOGGLE / HOLD     → [145, index | 0x80 (INF) | 0x40 (INT), 0, 0]
    /// </summary>
    public static byte[] EncodeMacroEntry(int slot, MacroRepeatMode mode, int repeatCount)
    {
        // Slot must fit in the low 6 bits, because bits 7 and 6 of the modify byte are the
        // infinite and interrupt flags.
        if (slot < 0 || slot >= 20)
            throw new ArgumentOutOfRangeException(nameof(slot), slot, "TAIPAN has 20 macro slots");
        return mode == MacroRepeatMode.PlayCount
            ? new[] { FnMacro, (byte)slot, (byte)Math.Clamp(repeatCount, 1, 255), (byte)0 }
            : new[] { FnMacro, (byte)(slot | MacroInfiniteBit | MacroInterruptBit), (byte)0, (byte)0 };
    }

    /// <summary>
    /// Index 1 maps to offset 2 and index 25 to offset 98, the last four bytes of the 102-byte
    /// table.
    /// </summary>
    public static int EntryOffset(int index) => HeaderLength + (index - 1) * EntryLength;

    /// <summary>
    /// Factory 25-entry table: 1-5 = Left/Right/Wheel/Forward/Back,
    /// 6 = DPI cycle, 7 = poll rate cycle, 23 = Wheel Down, 24 = Wheel Up;
    /// all other entries stay zero.
    /// </summary>
    public static byte[] CreateDefault()
    {
        var table = new byte[TableLength];
        table[0] = MaxButtonEventCount; // 10 packed button events
        table[1] = 0x00;
        SetEntry(table, 1, FnLeft, 0, 0, 0);
        SetEntry(table, 2, FnRight, 0, 0, 0);
        SetEntry(table, 3, FnMiddle, 0, 0, 0);
        SetEntry(table, 4, FnForward, 0, 0, 0);
        SetEntry(table, 5, FnBack, 0, 0, 0);
        SetEntry(table, 6, FnDpiCycle, 0, 0, 0);
        // The poll rate cycle entry is the only default with a non-zero modify byte.
        SetEntry(table, 7, FnPollRateCycle, 1, 0, 0);
        // Index 24 and index 23 are both used, so WheelUp sits after WheelDown in the table.
        SetEntry(table, WheelUpIndex, FnWheelUp, 0, 0, 0);
        SetEntry(table, WheelDownIndex, FnWheelDown, 0, 0, 0);
        return table;
    }

    private static void SetEntry(byte[] table, int index, byte fn, byte modify, byte alpha1, byte alpha2)
    {
        int o = EntryOffset(index);
        table[o] = fn; table[o + 1] = modify; table[o + 2] = alpha1; table[o + 3] = alpha2;
    }

    private static byte[] Consumer(ushort usage) =>
        new[] { FnConsumer, (byte)0x00, (byte)(usage & 0xFF), (byte)(usage >> 8) };
}
