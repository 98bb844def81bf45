// Stands in for the Raster keyboard (0x36B0/0x3061): its vendor interface with the 64-byte
// settings block (lighting and other functions) held in memory.
namespace RenlaNor.Stubs.Devices;

/// <summary>
/// 65-byte reports. Request [0]=0 [1]=0xAA [2]=cmd [3..4]=addr LE [5]=len [9..]=data; the reply
/// echoes [1..5] with status 0x55 at [8] and, for a read, the block bytes from [9]. 0x10 starts
/// communication, 0x14 reads the block, 0x15 writes it.
/// </summary>
public sealed class RasterStandInDevice : StandInHidDevice
{
    public const int VendorIdValue = 0x36B0;
    public const int ProductIdValue = 0x3061;
    public const int ReportLength = 65;
    public const byte Magic = 0xAA;
    public const byte CmdStart = 0x10, CmdRead = 0x14, CmdWrite = 0x15;
    public const byte StatusDone = 0x55, StatusRefused = 0xE3;

    private readonly byte[] _block = new byte[64];

    public RasterStandInDevice() : base("raster", VendorIdValue, ProductIdValue, "Raster")
    {
        // Lighting on in steady mode at full brightness, white; the rest of the block is the
        // device's other settings.
        _block[0] = 0x01;
        _block[2] = 0x04; _block[3] = 100; _block[4] = 3; _block[6] = 0x07;
        _block[7] = _block[8] = _block[9] = 0xFF;
        for (int i = 29; i < _block.Length; i++) _block[i] = (byte)i;
    }

    protected override int InputReportLength => ReportLength;
    protected override int OutputReportLength => ReportLength;

    /// <summary>A copy of the settings block.</summary>
    public byte[] Block
    {
        get { lock (Sync) return (byte[])_block.Clone(); }
    }

    protected internal override void OnOutputReport(byte[] report, Action<byte[]> reply)
    {
        if (report.Length < 9 || report[1] != Magic) return;
        byte command = report[2];
        int addr = report[3] | (report[4] << 8);
        int length = report[5];
        var answer = new byte[ReportLength];
        report.AsSpan(0, 6).CopyTo(answer);

        lock (Sync)
        {
            bool inRange = addr + length <= _block.Length && 9 + length <= report.Length;
            switch (command)
            {
                case CmdStart:
                    answer[8] = StatusDone;
                    break;
                case CmdRead when inRange:
                    Array.Copy(_block, addr, answer, 9, length);
                    answer[8] = StatusDone;
                    break;
                case CmdWrite when inRange:
                    if (StoresWrites) Array.Copy(report, 9, _block, addr, length);
                    answer[8] = RejectsWrites ? StatusRefused : StatusDone;
                    break;
                default:
                    answer[8] = StatusRefused;
                    break;
            }
        }
        reply(answer);
    }
}
