// Stands in for the vendor interface of the keyboards that speak the SmartInfinite framing
// (SmartInfinite Aress/Cyrex and Rampage): 64-byte output reports answered by 64-byte input
// reports, each command reading or writing a chunk of one of the device's tables.
using System.Buffers.Binary;
using RenlaNor.Infrastructure.Classes;

namespace RenlaNor.Stubs.Devices;

/// <summary>
/// Request: [0]=0x06 [1]=cmd [2..3]=addr LE [4]=len [5..6]=byte sum of 1-4 and the payload
/// [8..]=payload. Reply: the request header echoed with status at [7] (0x55 done) and, for a
/// read, the table bytes from [8]. A read command returns table[addr..addr+len]; a write
/// command copies the payload to table[addr]; other known commands are acknowledged.
/// </summary>
public abstract class VendorTableDevice : StandInHidDevice
{
    public const byte StatusDone = SmartInfiniteProtocol.ResponseSuccess;
    public const byte StatusBadChecksum = 0xE1;
    public const byte StatusOutOfRange = 0xE2;
    public const byte StatusRefused = 0xE3;

    private readonly Dictionary<byte, byte[]> _readTables = new();
    private readonly Dictionary<byte, byte[]> _writeTables = new();
    private readonly HashSet<byte> _plainCommands = new();

    protected VendorTableDevice(string family, int vendorId, int productId, string productName)
        : base(family, vendorId, productId, productName)
    {
    }

    protected override int InputReportLength => SmartInfiniteProtocol.ReportLength;
    protected override int OutputReportLength => SmartInfiniteProtocol.ReportLength;

    /// <summary>Serves a table: readCommand returns its bytes, writeCommand (if any) stores into it.</summary>
    protected void AddTable(byte readCommand, byte? writeCommand, byte[] table)
    {
        _readTables[readCommand] = table;
        if (writeCommand is { } w) _writeTables[w] = table;
    }

    /// <summary>A command that only needs an acknowledgement (start, end, sync) or a write-only table.</summary>
    protected void AddCommand(byte command, byte[]? writeTable = null)
    {
        if (writeTable is null) _plainCommands.Add(command);
        else _writeTables[command] = writeTable;
    }

    /// <summary>A copy of the table a read command serves.</summary>
    public byte[] Snapshot(byte readCommand)
    {
        lock (Sync) return (byte[])_readTables[readCommand].Clone();
    }

    protected internal override void OnOutputReport(byte[] report, Action<byte[]> reply)
    {
        if (report.Length < SmartInfiniteProtocol.HeaderLength || report[0] != SmartInfiniteProtocol.MagicByte) return;

        byte command = report[1];
        int addr = BinaryPrimitives.ReadUInt16LittleEndian(report.AsSpan(2));
        int length = report[4];
        var answer = new byte[SmartInfiniteProtocol.ReportLength];
        report.AsSpan(0, 5).CopyTo(answer);

        lock (Sync)
        {
            if (BinaryPrimitives.ReadUInt16LittleEndian(report.AsSpan(5)) != SmartInfiniteProtocol.ComputeChecksum(report))
                answer[SmartInfiniteProtocol.ResponseStatusOffset] = StatusBadChecksum;
            else if (_readTables.TryGetValue(command, out var readTable))
                answer[SmartInfiniteProtocol.ResponseStatusOffset] = Copy(readTable, addr, length, from: null, to: answer);
            else if (_writeTables.TryGetValue(command, out var writeTable))
                answer[SmartInfiniteProtocol.ResponseStatusOffset] = RejectsWrites ? StatusRefused
                    : Copy(writeTable, addr, length, from: DiscardsWrites ? null : report, to: null);
            else if (_plainCommands.Contains(command))
                answer[SmartInfiniteProtocol.ResponseStatusOffset] = StatusDone;
            else
                return; // unknown commands get no answer
        }
        reply(answer);
    }

    private static byte Copy(byte[] table, int addr, int length, byte[]? from, byte[]? to)
    {
        if (length > SmartInfiniteProtocol.MaxPayloadLength || addr + length > table.Length) return StatusOutOfRange;
        if (from is not null) Array.Copy(from, SmartInfiniteProtocol.ResponsePayloadOffset, table, addr, length);
        if (to is not null) Array.Copy(table, addr, to, SmartInfiniteProtocol.ResponsePayloadOffset, length);
        return StatusDone;
    }

    /// <summary>A key table of <paramref name="slots"/> keyboard-key records (usage 0x04 upwards).</summary>
    protected static byte[] KeyTable(int slots, int bytes, int fnSlot)
    {
        var table = new byte[bytes];
        for (int slot = 0; slot < slots; slot++)
        {
            var record = slot == fnSlot
                ? new KeyMatrixRecord(KeyMatrixRecord.FnType, 0, 0)
                : new KeyMatrixRecord(KeyMatrixRecord.KeyboardType, 0, (byte)(0x04 + slot % 0x60));
            SmartInfiniteProtocol.PatchSlot(table, slot, record);
        }
        return table;
    }
}
