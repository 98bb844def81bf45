namespace RenlaNor.Infrastructure.Classes;

/// <summary>
/// One TAIPAN request frame, 33 bytes and mirroring the reply layout:
///   [0] 0x05 report id  [3] command  [4..7] para1..para4  [8..32] data (at most 25 bytes).
/// </summary>
public static class TaipanFrame
{
    public const byte ReportId = 0x05;
    public const int HeaderLength = 8;
    public const int MaxDataLength = 25;
    public const int Length = HeaderLength + MaxDataLength; // 33

    public static byte[] Build(byte cmd, byte p1 = 0, byte p2 = 0, byte p3 = 0, byte p4 = 0, ReadOnlySpan<byte> data = default)
    {
        if (data.Length > MaxDataLength)
            throw new ArgumentOutOfRangeException(nameof(data), $"A frame carries at most {MaxDataLength} data bytes.");
        var frame = new byte[Length];
        frame[0] = ReportId;
        frame[3] = cmd;
        frame[4] = p1;
        frame[5] = p2;
        frame[6] = p3;
        frame[7] = p4;
        data.CopyTo(frame.AsSpan(HeaderLength));
        return frame;
    }
}
