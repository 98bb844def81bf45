namespace RenlaNor.Infrastructure.Classes;

/// <summary>
/// One TAIPAN macro slot of 200 bytes: [0] event count, [1] 0, then per event
/// [key code, 1 press / 0 release, delay ms (u16 LE)]; at most 49 events fit, the rest is zero.
/// How the macro repeats lives in the button entry (TaipanButtonMap.EncodeMacroEntry).
/// </summary>
public static class TaipanMacroEncoder
{
    public const int SlotBytes = 200;
    public const int HeaderBytes = 2;
    public const int EventBytes = 4;
    public const int MaxEvents = (SlotBytes - HeaderBytes) / EventBytes; // 49

    public static byte[] Encode(MacroDefinition macro)
    {
        var slot = new byte[SlotBytes];
        int count = Math.Min(macro.Events.Count, MaxEvents);
        slot[0] = (byte)count;
        for (int i = 0; i < count; i++)
        {
            var e = macro.Events[i];
            int o = HeaderBytes + i * EventBytes;
            slot[o] = e.KeyCode;
            slot[o + 1] = e.IsPress ? (byte)1 : (byte)0;
            System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(slot.AsSpan(o + 2),
                (ushort)Math.Clamp(e.DelayMs, 0, ushort.MaxValue));
        }
        return slot;
    }
}
