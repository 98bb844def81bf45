namespace RenlaNor.Infrastructure.Classes;

/// <summary>
/// Wire format of the Rampage keyboard: the SmartInfinite framing (report 0x06, opcode, LE
/// address, length, byte-sum checksum, status 0x55 at byte 7) over a 96-slot, 288-byte key
/// table. Pure — no HID I/O.
/// </summary>
public static class RampageProtocol
{
    public const int KeySlots = 96;
    public const int KeyTableBytes = KeySlots * SmartInfiniteProtocol.MatrixSlotSize; // 288

    public static byte[] BuildCommand(byte command, ushort addr = 0, ReadOnlySpan<byte> payload = default) =>
        SmartInfiniteProtocol.BuildCommand(command, addr, payload);

    public static byte[] BuildReadCommand(byte command, ushort addr, byte length) =>
        SmartInfiniteProtocol.BuildReadCommand(command, addr, length);

    public static IReadOnlyList<(ushort addr, int length)> EnumerateChunks(int dataSize, int maxPayload) =>
        SmartInfiniteProtocol.EnumerateChunks(dataSize, maxPayload);

    /// <summary>The chunks of a key-table write: the 288 bytes the table reads cover.</summary>
    public static IReadOnlyList<(ushort addr, int length)> EnumerateWriteChunks(int maxPayload) =>
        EnumerateChunks(KeyTableBytes, maxPayload);

    public static bool IsPlausibleKeyTable(byte[] table, out int validSlots) =>
        SmartInfiniteProtocol.IsPlausibleKeyTable(table, KeySlots, out validSlots);

    public static IReadOnlyDictionary<byte, KeyMatrixRecord> ParseTable(byte[] table, int maxSlot) =>
        SmartInfiniteProtocol.ParseTable(table, Math.Min(maxSlot, KeySlots));

    public static KeyMatrixRecord ReadSlot(byte[] table, int slot) => SmartInfiniteProtocol.ReadSlot(table, slot);

    public static void PatchSlot(byte[] table, int slot, KeyMatrixRecord record) =>
        SmartInfiniteProtocol.PatchSlot(table, slot, record);
}
