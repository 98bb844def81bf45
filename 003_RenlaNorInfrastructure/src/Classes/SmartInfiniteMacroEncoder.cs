namespace RenlaNor.Infrastructure.Classes;

/// <summary>
/// Packs a keyboard macro library into the SmartInfinite macro region (cmd 0x1C). Records follow
/// one another from byte 0; the rest of the region stays zero. One record:
///   [0] library index   [1] type: 0x51 play count, 0x50 stop mode
///   [2..3] repeat count (play count) or stop mode 1 = loop until pressed again, 2 = while held (LE)
///   [4] event count, then per event [key code, 1 press / 0 release, delay ms (u16 LE)].
/// A macro keeps at most <see cref="MaxEventsPerMacro"/> events; mouse events (codes from
/// 0xF0 up) cannot be played by the keyboard and are dropped; a record that does not fit the
/// region is skipped.
/// </summary>
public static class SmartInfiniteMacroEncoder
{
    public const int MaxEventsPerMacro = 60;
    public const int RecordHeaderBytes = 5;
    public const int EventBytes = 4;
    public const byte FirstMouseCode = 0xF0;

    public const ushort StopModeLoopForever = 1;
    public const ushort StopModeWhileHeld = 2;

    /// <summary>
    /// The packed region (<c>macroBytes</c> long), the bytes actually used, and what did not fit.
    /// </summary>
    public readonly record struct PackResult(
        byte[] Buffer, int DataLen, int DroppedMouseEvents, int TruncatedMacros, int SkippedMacros)
    {
        public bool HasDiscards => DroppedMouseEvents > 0 || TruncatedMacros > 0 || SkippedMacros > 0;
    }

    public static PackResult EncodePacked(IReadOnlyList<MacroLibraryEntry> entries, int macroBytes)
    {
        var buffer = new byte[Math.Max(0, macroBytes)];
        int used = 0, dropped = 0, truncated = 0, skipped = 0;
        foreach (var entry in entries)
        {
            var events = new List<MacroEvent>();
            foreach (var e in entry.Events)
            {
                if (e.KeyCode >= FirstMouseCode) { dropped++; continue; }
                events.Add(e);
            }
            if (events.Count > MaxEventsPerMacro)
            {
                events.RemoveRange(MaxEventsPerMacro, events.Count - MaxEventsPerMacro);
                truncated++;
            }

            int length = RecordHeaderBytes + events.Count * EventBytes;
            if (entry.Index is < 0 or > 0xFF || used + length > buffer.Length)
            {
                skipped++;
                continue;
            }

            var record = buffer.AsSpan(used, length);
            record[0] = (byte)entry.Index;
            ushort repeat = entry.Mode switch
            {
                MacroRepeatMode.PlayCount => (ushort)Math.Clamp(entry.RepeatCount, 1, ushort.MaxValue),
                MacroRepeatMode.WhileHeld => StopModeWhileHeld,
                _ => StopModeLoopForever,
            };
            record[1] = entry.Mode == MacroRepeatMode.PlayCount
                ? SmartInfiniteProtocol.TypeMacroPlayCount
                : SmartInfiniteProtocol.TypeMacroStopMode;
            System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(record.Slice(2), repeat);
            record[4] = (byte)events.Count;
            for (int i = 0; i < events.Count; i++)
            {
                var slot = record.Slice(RecordHeaderBytes + i * EventBytes, EventBytes);
                slot[0] = events[i].KeyCode;
                slot[1] = events[i].IsPress ? (byte)1 : (byte)0;
                System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(slot.Slice(2),
                    (ushort)Math.Clamp(events[i].DelayMs, 0, ushort.MaxValue));
            }
            used += length;
        }
        return new PackResult(buffer, used, dropped, truncated, skipped);
    }
}
