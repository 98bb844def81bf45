namespace RenlaNor.Infrastructure.Classes;

/// <summary>
/// Wire format of the T800 (RY5088) keyboard: 65-byte feature reports, byte 0 the report ID,
/// the command at byte 1 and a byte-sum checksum behind the arguments. Pure — no HID I/O.
///   Set key:        [1]=0x0A [2]=slot [3]=type [4]=code lo [5]=code hi [6]=enable [7]=layer [8]=profile [9]=cs(1..8)
///   Get key page:   [1]=0x8A [2]=page [3]=layer [4]=profile [8]=cs(1..7); reply [1..64] = matrix bytes 64·page..
///   Set macro page: [1]=0x0B [2]=slot [3]=page [4]=length [5]=last [8]=cs(1..7, data) [9..]=data (≤56)
///   Get macro page: [1]=0x8B [2]=slot [3]=page [8]=cs(1..7); reply [1..64] = blob bytes 64·page..
/// The matrix is 128 records of 4 bytes: [type, code lo, code hi, 0].
/// </summary>
public static class Ry5088Protocol
{
    public const int ReportLength = 65;
    public const int MatrixSlots = 128;
    public const int MatrixRecordBytes = 4;
    public const int MatrixBytes = MatrixSlots * MatrixRecordBytes; // 512
    public const int MacroWritePageBytes = 56;
    public const int ReadPageBytes = 64;

    /// <summary>A matrix that decodes fewer populated slots than this is not a key matrix.</summary>
    public const int MinPlausibleSlots = 16;

    public const byte CmdSetKeyRecord = 0x0A;
    public const byte CmdSetMacroPage = 0x0B;
    public const byte CmdGetKeyMatrixPage = 0x8A;
    public const byte CmdGetMacroPage = 0x8B;

    /// <summary>The low byte of the sum of packet[from..to], both ends included.</summary>
    public static byte Checksum(byte[] packet, int fromInclusive, int toInclusive)
    {
        int sum = 0;
        for (int i = fromInclusive; i <= toInclusive; i++) sum += packet[i];
        return (byte)sum;
    }

    /// <summary>Slot → record for every non-zero record of a 512-byte matrix.</summary>
    public static IReadOnlyDictionary<byte, KeyMatrixRecord> ParseMatrix(byte[] matrix)
    {
        var result = new Dictionary<byte, KeyMatrixRecord>(MatrixSlots);
        for (int slot = 0; slot < MatrixSlots && (slot + 1) * MatrixRecordBytes <= matrix.Length; slot++)
        {
            int o = slot * MatrixRecordBytes;
            var record = new KeyMatrixRecord(matrix[o], matrix[o + 1], matrix[o + 2]);
            if (!record.IsZero) result[(byte)slot] = record;
        }
        return result;
    }

    public static bool IsPlausibleKeyTable(IReadOnlyDictionary<byte, KeyMatrixRecord> matrix) =>
        matrix.Count >= MinPlausibleSlots;

    public static byte[] BuildSetKeyRecord(byte slot, byte type, byte codeLow, byte codeHigh, bool enable, byte layer, byte profile)
    {
        var packet = NewPacket(CmdSetKeyRecord, slot, type, codeLow);
        packet[5] = codeHigh;
        packet[6] = enable ? (byte)1 : (byte)0;
        packet[7] = layer;
        packet[8] = profile;
        packet[9] = Checksum(packet, 1, 8);
        return packet;
    }

    public static byte[] BuildGetKeyMatrixPage(byte page, byte layer, byte profile)
    {
        var packet = NewPacket(CmdGetKeyMatrixPage, page, layer, profile);
        packet[8] = Checksum(packet, 1, 7);
        return packet;
    }

    public static byte[] BuildSetMacroPage(byte slot, byte page, ReadOnlySpan<byte> data, bool isLast)
    {
        if (data.Length > MacroWritePageBytes)
            throw new ArgumentOutOfRangeException(nameof(data), $"A macro page carries at most {MacroWritePageBytes} bytes.");
        var packet = NewPacket(CmdSetMacroPage, slot, page, (byte)data.Length);
        packet[5] = isLast ? (byte)1 : (byte)0;
        data.CopyTo(packet.AsSpan(9));
        packet[8] = (byte)(Checksum(packet, 1, 7) + Checksum(packet, 9, 8 + data.Length));
        return packet;
    }

    public static byte[] BuildGetMacroPage(byte slot, byte page)
    {
        var packet = NewPacket(CmdGetMacroPage, slot, page, 0);
        packet[8] = Checksum(packet, 1, 7);
        return packet;
    }

    private static byte[] NewPacket(byte command, byte a, byte b, byte c)
    {
        var packet = new byte[ReportLength];
        packet[1] = command;
        packet[2] = a;
        packet[3] = b;
        packet[4] = c;
        return packet;
    }
}
