using System.Buffers.Binary;

namespace RenlaNor.Infrastructure.Classes;

/// <summary>
/// The SmartInfinite advanced-key area (cmd 0x3A/0x3B) and the matrix pointers into it.
///
/// A slot with an advanced key holds a pointer record: the record type and the record's area
/// offset (LE) in place of the two codes. Records sit back to back from offset 0, their length
/// given by the type:
///   Rapid Snap 0x84 (8): [type, slot1, codeType1, code1, slot2, codeType2, code2, 0]
///   SOCD       0x83 (8): [type, slot1, codeType1, code1, slot2, codeType2, code2, priority]
///   Mod-Tap    0x81 (8): [type, time ms (LE), holdType, holdCode, tapType, tapCode, 0]
///   Toggle     0x82 (6): [type, time ms (LE), codeType, code, 0]
/// A key code is a code type (0 = HID usage, 1 = modifier mask) and the code: the plain keyboard
/// record 0x10 carries exactly one of the two.
/// </summary>
public static class SmartInfiniteAdvancedKeyArea
{
    public const byte CodeTypeUsage = 0;
    public const byte CodeTypeModifier = 1;

    public const int RapidSnapBytes = 8;
    public const int SocdBytes = 8;
    public const int ModTapBytes = 8;
    public const int ToggleBytes = 6;

    /// <summary>Record length for a type, or 0 for a type whose layout is not known.</summary>
    public static int RecordLength(byte type) => type switch
    {
        SmartInfiniteProtocol.TypeExtendedModTap => ModTapBytes,
        SmartInfiniteProtocol.TypeExtendedToggle => ToggleBytes,
        SmartInfiniteProtocol.TypeExtendedSocd => SocdBytes,
        SmartInfiniteProtocol.TypeExtendedRapidSnap => RapidSnapBytes,
        _ => 0,
    };

    /// <summary>The key code of a plain keyboard record, or null for anything else.</summary>
    public static (byte CodeType, byte Code)? KeyCodeFromRecord(KeyMatrixRecord record)
    {
        if (record.Type != KeyMatrixRecord.KeyboardType || (record.CodeLow != 0) == (record.CodeHigh != 0))
            return null;
        return record.CodeHigh != 0 ? (CodeTypeUsage, record.CodeHigh) : (CodeTypeModifier, record.CodeLow);
    }

    /// <summary>The plain keyboard record for a key code, or null when the code is not one.</summary>
    public static KeyMatrixRecord? KeyCodeToRecord(byte codeType, byte code) => code == 0
        ? null
        : codeType switch
        {
            CodeTypeUsage => new KeyMatrixRecord(KeyMatrixRecord.KeyboardType, 0, code),
            CodeTypeModifier => new KeyMatrixRecord(KeyMatrixRecord.KeyboardType, code, 0),
            _ => null,
        };

    public static KeyMatrixRecord PointerRecord(byte type, int offset) =>
        new(type, (byte)(offset & 0xFF), (byte)(offset >> 8));

    public static byte[] EncodeRapidSnap(int slot1, (byte CodeType, byte Code) key1, int slot2, (byte CodeType, byte Code) key2) =>
        EncodePair(SmartInfiniteProtocol.TypeExtendedRapidSnap, slot1, key1, slot2, key2, 0);

    public static byte[] EncodeSocd(int slot1, (byte CodeType, byte Code) key1, int slot2, (byte CodeType, byte Code) key2, int priority) =>
        EncodePair(SmartInfiniteProtocol.TypeExtendedSocd, slot1, key1, slot2, key2, (byte)priority);

    public static byte[] EncodeModTap(int timeMs, (byte CodeType, byte Code) hold, (byte CodeType, byte Code) tap)
    {
        var bytes = new byte[ModTapBytes];
        bytes[0] = SmartInfiniteProtocol.TypeExtendedModTap;
        BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(1), (ushort)timeMs);
        (bytes[3], bytes[4]) = hold;
        (bytes[5], bytes[6]) = tap;
        return bytes;
    }

    public static byte[] EncodeToggle(int timeMs, (byte CodeType, byte Code) key)
    {
        var bytes = new byte[ToggleBytes];
        bytes[0] = SmartInfiniteProtocol.TypeExtendedToggle;
        BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(1), (ushort)timeMs);
        (bytes[3], bytes[4]) = key;
        return bytes;
    }

    public static bool TryDecodeRapidSnap(byte[] bytes, out (int Slot1, int Slot2) result)
    {
        result = default;
        if (!IsRecord(bytes, SmartInfiniteProtocol.TypeExtendedRapidSnap) || bytes[7] != 0) return false;
        result = (bytes[1], bytes[4]);
        return true;
    }

    public static bool TryDecodeSocd(byte[] bytes, out (int Slot1, int Slot2, int Priority) result)
    {
        result = default;
        if (!IsRecord(bytes, SmartInfiniteProtocol.TypeExtendedSocd)) return false;
        result = (bytes[1], bytes[4], bytes[7]);
        return true;
    }

    public static bool TryDecodeModTap(byte[] bytes,
        out (int TimeMs, byte HoldCodeType, byte HoldCode, byte TapCodeType, byte TapCode) result)
    {
        result = default;
        if (!IsRecord(bytes, SmartInfiniteProtocol.TypeExtendedModTap)) return false;
        result = (BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(1)), bytes[3], bytes[4], bytes[5], bytes[6]);
        return true;
    }

    public static bool TryDecodeToggle(byte[] bytes, out (int TimeMs, byte CodeType, byte Code) result)
    {
        result = default;
        if (!IsRecord(bytes, SmartInfiniteProtocol.TypeExtendedToggle)) return false;
        result = (BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(1)), bytes[3], bytes[4]);
        return true;
    }

    /// <summary>
    /// The records the matrix pointers name, in area order, each with the slots pointing at it.
    /// Null when the pointers do not resolve: an offset past the area, a record of an unknown
    /// length, a type that differs from the area's byte, or records that overlap.
    /// </summary>
    public static IReadOnlyList<AdvancedKeyRecord>? ParseRecords(byte[] matrix, int slots, byte[] area)
    {
        var byOffset = new SortedDictionary<int, (byte Type, List<int> Slots)>();
        for (int slot = 0; slot < slots && (slot + 1) * SmartInfiniteProtocol.MatrixSlotSize <= matrix.Length; slot++)
        {
            var record = SmartInfiniteProtocol.ReadSlot(matrix, slot);
            if (!SmartInfiniteProtocol.IsExtendedKeyType(record.Type)) continue;
            int offset = record.CodeLow | (record.CodeHigh << 8);
            if (byOffset.TryGetValue(offset, out var existing))
            {
                if (existing.Type != record.Type) return null;
                existing.Slots.Add(slot);
            }
            else
            {
                byOffset[offset] = (record.Type, new List<int> { slot });
            }
        }

        var result = new List<AdvancedKeyRecord>(byOffset.Count);
        int end = 0;
        foreach (var (offset, (type, owners)) in byOffset)
        {
            int length = RecordLength(type);
            if (length == 0 || offset < end || offset + length > area.Length || area[offset] != type)
                return null;
            result.Add(new AdvancedKeyRecord(type, offset, area.AsSpan(offset, length).ToArray(), owners));
            end = offset + length;
        }
        return result;
    }

    /// <summary>
    /// Lays the records back to back from offset 0 into an area of areaBytes; null when they do
    /// not fit.
    /// </summary>
    public static (byte[] Area, IReadOnlyList<int> Offsets)? BuildArea(IReadOnlyList<byte[]> records, int areaBytes)
    {
        var area = new byte[areaBytes];
        var offsets = new List<int>(records.Count);
        int offset = 0;
        foreach (var record in records)
        {
            if (offset + record.Length > areaBytes) return null;
            record.CopyTo(area, offset);
            offsets.Add(offset);
            offset += record.Length;
        }
        return (area, offsets);
    }

    private static byte[] EncodePair(byte type, int slot1, (byte CodeType, byte Code) key1, int slot2, (byte CodeType, byte Code) key2, byte last) =>
        new[] { type, (byte)slot1, key1.CodeType, key1.Code, (byte)slot2, key2.CodeType, key2.Code, last };

    private static bool IsRecord(byte[] bytes, byte type) =>
        bytes is not null && bytes.Length == RecordLength(type) && bytes[0] == type;
}
