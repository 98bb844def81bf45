using System;
using System.Collections.Generic;

namespace RenlaNor.Infrastructure.Classes;

/// <summary>
/// Wire format of the SMARTINFINITE protocol. Pure — no HID I/O.
/// </summary>
public static class SmartInfiniteProtocol
{
    // Every command is one 64-byte HID report: byte 0 is 0x06, then the
    // opcode, a little-endian 16-bit address that selects which chunk of a
    // larger table the payload belongs to, the payload length at byte 4, a
    // 16-bit checksum at bytes 5-6 and up to 56 payload bytes from byte 8.
    //
    // A reply echoes the opcode and address, with status 0x55 at byte 7 and
    // the payload from byte 8.
    public const int ReportLength = 64;
    public const byte MagicByte = 0x06;
    public const int HeaderLength = 8;
    public const int MaxPayloadLength = 56;
    public const int Receiver24GPayloadLength = 24;

    // Key matrix records are 3 bytes each.
    public const int MatrixSlotSize = 3;
    public const int MaxTableBytes = 384; // 0x180
    public const int KeyMatrixTableSize = 384;
    public const int MacroTableSize = 2048; // 0x800

    public const byte CmdStartCommunication = 0x10;
    public const byte CmdEndCommunication = 0x11;

    /// <summary>Read-only. Returns the device info block (see <see cref="SmartInfiniteDeviceInfo"/>).</summary>
    public const byte CmdReadDeviceInfo = 0x12;
    public const byte CmdReadFuncInfo = 0x14;
    public const byte CmdSetFuncInfo = 0x15;
    public const byte CmdReadDefaultKeyInfo = 0x16;
    public const byte CmdReadKeyInfo = 0x17;
    public const byte CmdSetKeyInfo = 0x18;
    public const byte CmdCustomLighting = 0x19;
    public const byte CmdReadMacroInfo = 0x1B;
    public const byte CmdWriteMacroInfo = 0x1C;
    public const byte CmdSetMacroData = 0x2D;
    public const byte CmdReadMacroData = 0x2C;
    public const byte CmdEnterExitTravelTest = 0x36;
    public const byte CmdEnterExitCalibration = 0x37;
    public const byte CmdReadTravelArea = 0x38;
    public const byte CmdWriteTravelArea = 0x39;
    public const byte CmdReadAdvancedKeyArea = 0x3A;
    public const byte CmdWriteAdvancedKeyArea = 0x3B;

    public const byte TypeMacroStopMode = 0x50;
    public const byte TypeMacroPlayCount = 0x51;

    public const byte TypeMacroLegacyStopMode = 0xC0;
    public const byte TypeMacroLegacyPlayCount = 0xC1;

    public const byte TypeExtendedDks = 0x80;
    public const byte TypeExtendedModTap = 0x81;
    public const byte TypeExtendedToggle = 0x82;
    public const byte TypeExtendedSocd = 0x83;
    public const byte TypeExtendedRapidSnap = 0x84;
    public const byte TypeExtendedEnd = 0x85;

    public static bool IsExtendedKeyType(byte type) => type >= TypeExtendedDks && type <= TypeExtendedEnd;

    public const byte ResponseSuccess = 0x55;

    // Layout of a reply: status byte at 7, payload at 8.
    public const int ResponseStatusOffset = 7;
    public const int ResponsePayloadOffset = 8;

    /// <summary>
    /// Builds one command report: header, little-endian address, then the
    /// payload. Oversized payloads are rejected rather than truncated, since
    /// truncation would silently write a short table to the device.
    /// </summary>
    public static byte[] BuildCommand(byte command, ushort addr = 0, ReadOnlySpan<byte> payload = default)
    {
        if (payload.Length > MaxPayloadLength)
            throw new ArgumentOutOfRangeException(nameof(payload),
                $"Payload of {payload.Length} bytes exceeds the {MaxPayloadLength}-byte maximum for one report.");

        var report = new byte[ReportLength];
        // The report ID must be the first byte; the checksum below deliberately leaves it out.
        report[0] = MagicByte; // report ID
        report[1] = command;
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(report.AsSpan(2, 2), addr);
        report[4] = (byte)payload.Length;
        // Byte 7 is the reply status slot, so a command sends it as zero, and bytes 5-6 stay zero
        // until the checksum is written last.
        report[7] = 0;
        payload.CopyTo(report.AsSpan(ResponsePayloadOffset));
        // The checksum must be computed after the payload and length are in place, because it sums
        // both; writing it earlier would cover an empty payload.
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(report.AsSpan(5, 2), ComputeChecksum(report));
        return report;
    }

    /// <summary>A read request: command, the chunk address it covers, and how many bytes to return.</summary>
    public static byte[] BuildReadCommand(byte command, ushort addr, byte length)
    {
        var report = new byte[ReportLength];
        report[0] = MagicByte;
        report[1] = command;
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(report.AsSpan(2, 2), addr);
        // For a read, byte 4 is the number of bytes requested and no payload follows, so the
        // checksum covers only command, address and length.
        report[4] = length;
        report[7] = 0;
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(report.AsSpan(5, 2), ComputeChecksum(report));
        return report;
    }

    /// <summary>
    /// The report checksum: a straight byte sum of the command, address,
    /// length and up to <c>report[4]</c> payload bytes from byte 8 — NOT from
    /// the header magic and NOT a one's-complement.
    /// </summary>
    public static ushort ComputeChecksum(ReadOnlySpan<byte> report)
    {
        int len = report[4];
        int sum = report[1] + report[2] + report[3] + report[4];
        // Only report[4] payload bytes are summed, and the bound on report.Length keeps a length
        // above 56 from reading past a 64-byte report.
        for (int i = 0; i < len && HeaderLength + i < report.Length; i++)
            sum += report[HeaderLength + i];
        // The sum is truncated to 16 bits; with at most 4 + 56 bytes of 255 each it stays at
        // 15300, so no wrap occurs for a full report.
        return (ushort)sum;
    }

    /// <summary>
    /// The address and length of each chunk needed to cover a dataSize-byte
    /// table, in steps of maxPayload; the last chunk carries the remainder.
    /// </summary>
    public static IReadOnlyList<(ushort addr, int length)> EnumerateChunks(int dataSize, int maxPayload = MaxPayloadLength)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(dataSize);
        ArgumentOutOfRangeException.ThrowIfLessThan(maxPayload, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(maxPayload, MaxPayloadLength);
        // Capacity is the ceiling of dataSize / maxPayload; a 384-byte table at 56 bytes per chunk
        // gives 7 chunks, six of 56 and a final one of 48. A dataSize of zero yields an empty
        // list.
        var chunks = new List<(ushort, int)>((dataSize + maxPayload - 1) / maxPayload);
        for (int addr = 0; addr < dataSize; addr += maxPayload)
            chunks.Add(((ushort)addr, Math.Min(maxPayload, dataSize - addr)));
        return chunks;
    }

    /// <summary>Reads one 3-byte matrix record at slot N.</summary>
    public static KeyMatrixRecord ReadSlot(ReadOnlySpan<byte> table, int slot)
    {
        // Slot N starts at byte 3N; slot 127 of a 384-byte table is the last that fits (bytes
        // 381-383).
        int offset = slot * MatrixSlotSize;
        if (offset + MatrixSlotSize > table.Length)
            throw new ArgumentOutOfRangeException(nameof(slot), $"Slot {slot} is past the end of a {table.Length}-byte table.");
        return new KeyMatrixRecord(table[offset], table[offset + 1], table[offset + 2]);
    }

    /// <summary>Overwrites one 3-byte record in place.</summary>
    public static void PatchSlot(Span<byte> table, int slot, KeyMatrixRecord record)
    {
        int offset = slot * MatrixSlotSize;
        if (offset + MatrixSlotSize > table.Length)
            throw new ArgumentOutOfRangeException(nameof(slot), $"Slot {slot} is past the end of a {table.Length}-byte table.");
        table[offset] = record.Type;
        table[offset + 1] = record.CodeLow;
        table[offset + 2] = record.CodeHigh;
    }

    /// <summary>
    /// Turns a raw matrix buffer into slot → record, dropping zero-byte slots.
    /// </summary>
    public static IReadOnlyDictionary<byte, KeyMatrixRecord> ParseTable(ReadOnlySpan<byte> table, int slots)
    {
        var result = new Dictionary<byte, KeyMatrixRecord>(slots);
        // Stops early when the buffer is shorter than slots records, so a short buffer yields
        // fewer entries instead of throwing. Keys are cast to byte, so slots above 256 would
        // overwrite earlier entries.
        for (int i = 0; i < slots && (i + 1) * MatrixSlotSize <= table.Length; i++)
        {
            var record = ReadSlot(table, i);
            if (!record.IsZero) result[(byte)i] = record;
        }
        return result;
    }

    /// <summary>
    /// Whether a key matrix buffer plausibly contains one. The validation is
    /// structural: the buffer must hold <paramref name="slots"/> records and
    /// all but at most four of them must start with a known type byte.
    /// validSlots counts the slots holding a known type.
    /// </summary>
    public static bool IsPlausibleKeyTable(ReadOnlySpan<byte> table, int slots, out int validSlots)
    {
        validSlots = 0;
        // Zero or negative slot counts, or a buffer too short for them, are rejected outright with
        // validSlots left at 0.
        if (slots <= 0 || slots * MatrixSlotSize > table.Length) return false;
        for (int i = 0; i < slots; i++)
            if (KnownTypes.Contains(table[i * MatrixSlotSize])) validSlots++;
        // Up to four slots may hold an unknown type byte; with 128 slots, at least 124 must be
        // known.
        return validSlots >= slots - 4;
    }

    private static readonly HashSet<byte> KnownTypes = new()
    {
        0x10, 0x11, 0x12, 0x20, 0x30, 0x40, 0x41, 0x42, 0x43, 0x44, 0x45,
        0x50, 0x51, 0x52, 0x60, 0x61, 0x70, 0x80, 0x81, 0x82, 0x83, 0x84, 0x85, 0xC0, 0xC1,
    };
}
