// Stands in for the 2.4 GHz receiver of a SmartInfinite keyboard (Aress P1 over its dongle): the
// receiver's vendor interface, answering the battery command with the keyboard's battery level
// and charging flag held in memory.
namespace RenlaNor.Stubs.Devices;

/// <summary>
/// SmartInfinite framing (see <see cref="VendorTableDevice"/>). The battery command reads a
/// two-byte table: [0] percent, [1] charging (1 = yes). No file in the tree names the receiver's
/// product id or the battery command; these are the ones the catalogue data file gives it.
/// </summary>
public sealed class SmartInfiniteReceiverStandInDevice : VendorTableDevice
{
    public const int VendorIdValue = 0x28E9;
    public const int ProductIdValue = 0x3301;
    public const byte CmdReadBattery = 0x30;

    private readonly byte[] _battery = new byte[2];

    public SmartInfiniteReceiverStandInDevice(int percent = 80, bool charging = false)
        : base("smartinfinite-receiver", VendorIdValue, ProductIdValue, "Aress P1 Receiver")
    {
        AddTable(CmdReadBattery, null, _battery);
        SetBattery(percent, charging);
    }

    /// <summary>The keyboard's battery as the receiver will report it next.</summary>
    public void SetBattery(int percent, bool charging)
    {
        lock (Sync)
        {
            _battery[0] = (byte)percent;
            _battery[1] = (byte)(charging ? 1 : 0);
        }
    }
}
