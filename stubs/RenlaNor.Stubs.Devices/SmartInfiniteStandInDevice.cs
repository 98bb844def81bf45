// Stands in for a SmartInfinite magnetic keyboard (Aress P1 0x28E9/0x326E, Cyrex 0x28E9/0x3272):
// its vendor interface with Device Info, key tables, macro region, travel area and advanced-key
// area held in memory.
using System.Buffers.Binary;
using RenlaNor.Infrastructure.Classes;

namespace RenlaNor.Stubs.Devices;

public sealed class SmartInfiniteStandInDevice : VendorTableDevice
{
    public const int VendorIdValue = 0x28E9;
    public const int AressProductId = 0x326E;
    public const int CyrexProductId = 0x3272;

    public const int KeyCount = 75;
    public const int MatrixSlots = 128;
    public const int FnSlot = 70;
    public const int MacroBytes = SmartInfiniteProtocol.MacroTableSize;
    public const int AdvancedKeyAreaBytes = 256;
    public const int TravelSlots = 75;
    public const int TravelRecordBytes = 10;
    public const int TravelStepMicrometres = 10;
    public const int PressMinSteps = 10, PressMaxSteps = 400, RtMinSteps = 1, RtMaxSteps = 200;
    public const int DefaultPressSteps = 150, DefaultReleaseSteps = 150, DefaultQuickSteps = 30;

    public SmartInfiniteStandInDevice(int productId = AressProductId, string productName = "Aress P1", bool remappable = true)
        : base("smartinfinite", VendorIdValue, productId, productName)
    {
        var factory = KeyTable(MatrixSlots, SmartInfiniteProtocol.KeyMatrixTableSize, FnSlot);
        var travel = new byte[TravelSlots * TravelRecordBytes];
        SmartInfiniteTravelArea.PatchAllSlots(travel, TravelRecordBytes,
            DefaultPressSteps, DefaultReleaseSteps, false, DefaultQuickSteps, DefaultQuickSteps);

        AddTable(SmartInfiniteProtocol.CmdReadDeviceInfo, null, DeviceInfo(remappable ? KeyCount : 0, travel.Length));
        AddTable(SmartInfiniteProtocol.CmdReadDefaultKeyInfo, null, factory);
        AddTable(SmartInfiniteProtocol.CmdReadKeyInfo, SmartInfiniteProtocol.CmdSetKeyInfo, (byte[])factory.Clone());
        AddTable(SmartInfiniteProtocol.CmdReadMacroInfo, SmartInfiniteProtocol.CmdWriteMacroInfo, new byte[MacroBytes]);
        AddTable(SmartInfiniteProtocol.CmdReadTravelArea, SmartInfiniteProtocol.CmdWriteTravelArea, travel);
        AddTable(SmartInfiniteProtocol.CmdReadAdvancedKeyArea, SmartInfiniteProtocol.CmdWriteAdvancedKeyArea, new byte[AdvancedKeyAreaBytes]);
        AddCommand(SmartInfiniteProtocol.CmdStartCommunication);
        AddCommand(SmartInfiniteProtocol.CmdEndCommunication);
    }

    private static byte[] DeviceInfo(int keyCount, int travelAreaBytes)
    {
        var info = new byte[SmartInfiniteDeviceInfo.Length];
        info[0] = SmartInfiniteDeviceInfo.Marker0;
        info[1] = SmartInfiniteDeviceInfo.Marker1;
        info[2] = (byte)keyCount;
        info[3] = MatrixSlots;
        void U16(int offset, int value) => BinaryPrimitives.WriteUInt16LittleEndian(info.AsSpan(offset), (ushort)value);
        U16(4, SmartInfiniteProtocol.KeyMatrixTableSize);
        U16(6, MacroBytes);
        U16(8, AdvancedKeyAreaBytes);
        info[10] = TravelSlots;
        info[11] = TravelRecordBytes;
        U16(12, TravelStepMicrometres);
        U16(14, travelAreaBytes);
        U16(16, PressMinSteps);
        U16(18, PressMaxSteps);
        U16(20, RtMinSteps);
        U16(22, RtMaxSteps);
        U16(24, DefaultPressSteps);
        U16(26, DefaultReleaseSteps);
        U16(28, DefaultQuickSteps);
        U16(30, DefaultQuickSteps);
        return info;
    }
}
