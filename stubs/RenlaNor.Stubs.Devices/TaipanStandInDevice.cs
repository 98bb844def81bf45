// Stands in for a TAIPAN (Telink) mouse: its configuration interface with the MsConfig block,
// DPI table, button table and macro table held in memory.
using RenlaNor.Infrastructure.Classes;

namespace RenlaNor.Stubs.Devices;

/// <summary>
/// 33-byte frames in the layout of <see cref="TaipanFrame"/>; replies are [0]=0x05 [2]=0xFA
/// [3]=cmd [7]=status (0xEE accepted) and data from [8]. Config mode is entered with 0x46/0
/// and left with 0x46/1; inside it, chunks (para4 0xD1 first, 0xD2 after) fill a pending copy
/// of table 1, 2, 3 or 5 at para1:para2, para3 bytes, and the commit frame (para4 0xD3) makes
/// the pending copy the stored table. Outside config mode writes are ignored. 0x41 and 0x42
/// read the MsConfig block and the DPI table.
/// </summary>
public sealed class TaipanStandInDevice : StandInHidDevice
{
    /// <summary>The ids the stand-in enumerates with (no file in the tree names the Taipan's).</summary>
    public const int DefaultVendorId = 0x3554, DefaultProductId = 0xF58A;
    public const byte ReplyMarker = 0xFA;
    public const byte ChunkFirst = 0xD1, ChunkNext = 0xD2, Commit = 0xD3;
    public const byte ReadMsConfig = 0x41, ReadDpi = TaipanDpiTable.ReadCommand;

    private readonly Dictionary<byte, byte[]> _tables = new()
    {
        [1] = TaipanMsConfig.GetFactoryDefaultBlock(),
        [TaipanDpiTable.DpiCommand] = TaipanDpiTable.BuildTable(new[] { new Infrastructure.Services.DpiStageParams(800, 255, 0, 0), new(1600, 0, 255, 0) }),
        [TaipanButtonMap.ButtonCommand] = TaipanButtonMap.CreateDefault(),
        [TaipanButtonMap.MacroCommand] = new byte[4000],
    };
    private readonly Dictionary<byte, byte[]> _pending = new();
    private bool _configMode;

    public TaipanStandInDevice(int vendorId = DefaultVendorId, int productId = DefaultProductId)
        : base("taipan", vendorId, productId, "Taipan")
    {
    }

    protected override int InputReportLength => TaipanFrame.Length;
    protected override int OutputReportLength => TaipanFrame.Length;

    /// <summary>A copy of stored table 1 (MsConfig), 2 (DPI), 3 (buttons) or 5 (macros).</summary>
    public byte[] Table(byte command)
    {
        lock (Sync) return (byte[])_tables[command].Clone();
    }

    protected internal override void OnOutputReport(byte[] report, Action<byte[]> reply)
    {
        if (report.Length < TaipanFrame.HeaderLength || report[0] != TaipanFrame.ReportId) return;
        byte cmd = report[3];
        int addr = report[4] | (report[5] << 8);
        int length = report[6];
        byte stage = report[7];
        var answer = new byte[TaipanFrame.Length];
        answer[0] = TaipanFrame.ReportId;
        answer[2] = ReplyMarker;
        answer[3] = cmd;

        lock (Sync)
        {
            switch (cmd)
            {
                case TaipanConfigSession.SetMouseStateAckCommand:
                    _configMode = report[4] == TaipanConfigSession.EnterConfigPara1 && !RejectsWrites;
                    if (_configMode) answer[7] = TaipanConfigSession.CommittedPara4;
                    break;
                case ReadMsConfig or ReadDpi:
                    var table = _tables[cmd == ReadMsConfig ? (byte)1 : TaipanDpiTable.DpiCommand];
                    if (length > TaipanFrame.MaxDataLength || addr + length > table.Length) return;
                    Array.Copy(table, addr, answer, TaipanFrame.HeaderLength, length);
                    break;
                case TaipanConfigSession.ApplyCommand:
                    break;
                default:
                    if (!_tables.TryGetValue(cmd, out var stored) || !_configMode) return;
                    if (!WriteChunk(cmd, stored, addr, length, stage, report)) return;
                    answer[7] = TaipanConfigSession.CommittedPara4;
                    break;
            }
        }
        reply(answer);
    }

    private bool WriteChunk(byte cmd, byte[] stored, int addr, int length, byte stage, byte[] report)
    {
        if (stage == Commit)
        {
            if (_pending.Remove(cmd, out var pending) && StoresWrites) pending.CopyTo(stored, 0);
            return true;
        }
        if (stage is not (ChunkFirst or ChunkNext) || length > TaipanFrame.MaxDataLength || addr + length > stored.Length)
            return false;
        if (stage == ChunkFirst || !_pending.ContainsKey(cmd)) _pending[cmd] = (byte[])stored.Clone();
        Array.Copy(report, TaipanFrame.HeaderLength, _pending[cmd], addr, length);
        return true;
    }
}
