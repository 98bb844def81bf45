// Stands in for the Rampage keyboard (0x28E9/0x3258): its vendor interface with the 288-byte
// key tables and the 64-byte lighting block held in memory.
using RenlaNor.Infrastructure.Classes;

namespace RenlaNor.Stubs.Devices;

public sealed class RampageStandInDevice : VendorTableDevice
{
    public const int VendorIdValue = 0x28E9;
    public const int ProductIdValue = 0x3258;
    public const int FnSlot = 90;
    public const byte CmdSyncLighting = 0x1D;

    private readonly byte[] _lighting = new byte[64];

    public RampageStandInDevice() : base("rampage", VendorIdValue, ProductIdValue, "Rampage")
    {
        var factory = KeyTable(RampageProtocol.KeySlots, RampageProtocol.KeyTableBytes, FnSlot);
        AddTable(SmartInfiniteProtocol.CmdReadDefaultKeyInfo, null, factory);
        AddTable(SmartInfiniteProtocol.CmdReadKeyInfo, SmartInfiniteProtocol.CmdSetKeyInfo, (byte[])factory.Clone());
        AddCommand(SmartInfiniteProtocol.CmdSetFuncInfo, _lighting);
        AddCommand(SmartInfiniteProtocol.CmdStartCommunication);
        AddCommand(SmartInfiniteProtocol.CmdEndCommunication);
        AddCommand(CmdSyncLighting);
    }

    /// <summary>A copy of the lighting block as last written.</summary>
    public byte[] Lighting
    {
        get { lock (Sync) return (byte[])_lighting.Clone(); }
    }
}
