// Stands in for the T800 keyboard (0x3151/0x502D): its feature-report interface with the
// lighting settings, the 512-byte key matrix and the sixteen macro slots held in memory.
using RenlaNor.Infrastructure.Classes;

namespace RenlaNor.Stubs.Devices;

/// <summary>
/// 65-byte feature reports in the layout of <see cref="Ry5088Protocol"/> (lighting: 0x05 on/off,
/// 0x07 parameters, 0x87 query). A command with a bad checksum, or one the firmware refuses, is
/// answered with the request itself, which the services read as a rejection.
/// </summary>
public sealed class T800StandInDevice : StandInHidDevice
{
    public const int VendorIdValue = 0x3151;
    public const int ProductIdValue = 0x502D;
    public const int MacroSlots = 16;
    public const int MacroSlotBytes = 256;
    public const byte CmdLedOnOff = 0x05, CmdLedParam = 0x07, CmdGetLed = 0x87;

    private readonly byte[] _matrix = new byte[Ry5088Protocol.MatrixBytes];
    private readonly byte[][] _macros = Enumerable.Range(0, MacroSlots).Select(_ => new byte[MacroSlotBytes]).ToArray();
    private readonly byte[] _led = new byte[7]; // effect, speed, brightness, option, R, G, B

    public T800StandInDevice() : base("t800", VendorIdValue, ProductIdValue, "T800")
    {
        for (int slot = 0; slot < Ry5088Protocol.MatrixSlots; slot++)
            _matrix[slot * Ry5088Protocol.MatrixRecordBytes + 2] = (byte)(0x04 + slot % 0x60);
    }

    protected override int FeatureReportLength => Ry5088Protocol.ReportLength;

    public IReadOnlyDictionary<byte, KeyMatrixRecord> Matrix
    {
        get { lock (Sync) return Ry5088Protocol.ParseMatrix(_matrix); }
    }

    public byte[] MacroSlot(int slot)
    {
        lock (Sync) return (byte[])_macros[slot].Clone();
    }

    /// <summary>Main light off, side light off, effect, speed, brightness, colour option, R, G, B.</summary>
    public (bool MainOff, bool SideOff, byte Effect, byte Speed, byte Brightness, byte Option, byte R, byte G, byte B) Lighting
    {
        get
        {
            lock (Sync) return (_mainOff, _sideOff, _led[0], _led[1], _led[2], _led[3], _led[4], _led[5], _led[6]);
        }
    }

    private bool _mainOff, _sideOff;

    protected internal override byte[]? OnSetFeature(byte[] report)
    {
        if (report.Length < Ry5088Protocol.ReportLength) return null;
        var answer = new byte[Ry5088Protocol.ReportLength];
        lock (Sync)
        {
            if (!Handle(report, answer)) return report; // refused: the request comes back as it went
        }
        return answer;
    }

    private bool Handle(byte[] r, byte[] answer)
    {
        bool SumMatches(int last) => Ry5088Protocol.Checksum(r, 1, last - 1) == r[last];
        bool write = r[1] is CmdLedOnOff or CmdLedParam or Ry5088Protocol.CmdSetKeyRecord or Ry5088Protocol.CmdSetMacroPage;
        if (write && RejectsWrites) return false;
        switch (r[1])
        {
            case CmdLedOnOff when SumMatches(8):
                if (StoresWrites) { _mainOff = r[2] == 1; _sideOff = r[3] == 1; }
                break;
            case CmdLedParam when SumMatches(9):
                if (StoresWrites) Array.Copy(r, 2, _led, 0, 7);
                break;
            case CmdGetLed when SumMatches(8):
                answer[1] = CmdGetLed;
                Array.Copy(_led, 0, answer, 2, 7);
                break;
            case Ry5088Protocol.CmdSetKeyRecord when SumMatches(9) && r[2] < Ry5088Protocol.MatrixSlots:
                if (StoresWrites) Array.Copy(r, 3, _matrix, r[2] * Ry5088Protocol.MatrixRecordBytes, 3);
                break;
            case Ry5088Protocol.CmdGetKeyMatrixPage when SumMatches(8) && r[2] < Ry5088Protocol.MatrixBytes / Ry5088Protocol.ReadPageBytes:
                Array.Copy(_matrix, r[2] * Ry5088Protocol.ReadPageBytes, answer, 1, Ry5088Protocol.ReadPageBytes);
                break;
            case Ry5088Protocol.CmdSetMacroPage when r[2] < MacroSlots && r[4] <= Ry5088Protocol.MacroWritePageBytes
                                                       && r[3] * Ry5088Protocol.MacroWritePageBytes + r[4] <= MacroSlotBytes
                                                       && (byte)(Ry5088Protocol.Checksum(r, 1, 7) + Ry5088Protocol.Checksum(r, 9, 8 + r[4])) == r[8]:
                if (StoresWrites) Array.Copy(r, 9, _macros[r[2]], r[3] * Ry5088Protocol.MacroWritePageBytes, r[4]);
                break;
            case Ry5088Protocol.CmdGetMacroPage when SumMatches(8) && r[2] < MacroSlots && (r[3] + 1) * Ry5088Protocol.ReadPageBytes <= MacroSlotBytes:
                Array.Copy(_macros[r[2]], r[3] * Ry5088Protocol.ReadPageBytes, answer, 1, Ry5088Protocol.ReadPageBytes);
                break;
            default:
                return false;
        }
        return true;
    }
}
