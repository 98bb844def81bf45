// Stands in for the 2.4 GHz dongle of a Cosmo headset (0x0D8C/0x0334): its vendor interface,
// answering the status feature report with the headset's power, battery and charging state held
// in memory.
using RenlaNor.Infrastructure.Classes;

namespace RenlaNor.Stubs.Devices;

/// <summary>
/// Feature report 0x05 in the layout <see cref="CosmoStateReader"/> reads: [0]=0x05, [1] headset
/// power (1 = on), [2] battery percent, [3] charging (1 = yes). No file in the tree gives the
/// dongle's report; this is the one the reader proposes.
/// </summary>
public sealed class CosmoStandInDevice : StandInHidDevice
{
    public const int ReportLength = 8;

    private bool _poweredOn;
    private int _batteryPercent;
    private bool _charging;

    public CosmoStandInDevice(int batteryPercent = 70, bool charging = false)
        : base("cosmo", CosmoStateReader.VendorId, CosmoStateReader.ProductId, "Cosmo")
    {
        SetState(true, batteryPercent, charging);
    }

    protected override int FeatureReportLength => ReportLength;

    public int BatteryPercent
    {
        get { lock (Sync) return _batteryPercent; }
    }

    /// <summary>The headset as the dongle will report it next.</summary>
    public void SetState(bool poweredOn, int batteryPercent, bool charging)
    {
        lock (Sync) (_poweredOn, _batteryPercent, _charging) = (poweredOn, batteryPercent, charging);
    }

    protected internal override byte[]? OnGetFeature(byte reportId)
    {
        if (reportId != CosmoStateReader.ReportId) return null;
        var report = new byte[ReportLength];
        report[0] = reportId;
        lock (Sync)
        {
            report[1] = (byte)(_poweredOn ? 1 : 0);
            report[2] = (byte)_batteryPercent;
            report[3] = (byte)(_charging ? 1 : 0);
        }
        return report;
    }
}
