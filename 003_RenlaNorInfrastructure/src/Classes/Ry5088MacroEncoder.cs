namespace RenlaNor.Infrastructure.Classes;

/// <summary>
/// One T800 macro slot as a fixed 244-byte blob:
///   [0] mode (0 play count, 1 loop forever, 2 while held)  [1..2] repeat count (LE)  [3] event count
///   [4..] per event [key code, 1 press / 0 release, delay ms (u16 LE)], at most 60 events;
/// the rest is zero. Key code 0 and mouse codes (0xF0 up) are nothing the keyboard can press and are dropped.
/// </summary>
public static class Ry5088MacroEncoder
{
    public const int MaxEvents = 60;
    public const int HeaderBytes = 4;
    public const int EventBytes = 4;
    public const int BlobBytes = HeaderBytes + MaxEvents * EventBytes; // 244

    public static byte[] EmptyBlob() => new byte[BlobBytes];

    public static (byte[] Blob, int DroppedEvents, bool Truncated) Encode(MacroLibraryEntry entry)
    {
        var blob = EmptyBlob();
        var events = entry.Events.Where(e => e.KeyCode != 0 && e.KeyCode < SmartInfiniteMacroEncoder.FirstMouseCode).ToList();
        int dropped = entry.Events.Count - events.Count;
        bool truncated = events.Count > MaxEvents;
        if (truncated) events.RemoveRange(MaxEvents, events.Count - MaxEvents);

        blob[0] = (byte)entry.Mode;
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(blob.AsSpan(1),
            (ushort)Math.Clamp(entry.RepeatCount, 1, ushort.MaxValue));
        blob[3] = (byte)events.Count;
        for (int i = 0; i < events.Count; i++)
        {
            int o = HeaderBytes + i * EventBytes;
            blob[o] = events[i].KeyCode;
            blob[o + 1] = events[i].IsPress ? (byte)1 : (byte)0;
            System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(blob.AsSpan(o + 2),
                (ushort)Math.Clamp(events[i].DelayMs, 0, ushort.MaxValue));
        }
        return (blob, dropped, truncated);
    }
}
