using HidSharp;

namespace RenlaNor.Infrastructure.Classes;

/// <summary>
/// The Cosmo headset's state as its 2.4 GHz dongle reports it: whether the headset is on, and
/// its battery.
/// </summary>
public sealed record CosmoStateReport(bool PoweredOn, int BatteryPercent, bool IsCharging);

/// <summary>
/// Reads the vendor status report of a Cosmo dongle (0x0D8C/0x0334), feature report 0x05:
/// [1] headset power (1 = on), [2] battery percent, [3] charging (1 = yes).
/// </summary>
public static class CosmoStateReader
{
    public const int VendorId = 0x0D8C;
    public const int ProductId = 0x0334;
    public const byte ReportId = 0x05;

    /// <summary>Null when the report cannot be read.</summary>
    public static CosmoStateReport? TryRead(HidDevice device)
    {
        try
        {
            int length = device.GetMaxFeatureReportLength();
            if (length < 4 || !device.TryOpen(out HidStream? stream))
                return null;
            using (stream)
            {
                var report = new byte[length];
                report[0] = ReportId;
                stream.GetFeature(report);
                return report[0] == ReportId
                    ? new CosmoStateReport(report[1] == 1, report[2], report[3] == 1)
                    : null;
            }
        }
        catch (Exception)
        {
            // A dongle that refuses the report (or went away) has no state to give.
            return null;
        }
    }
}
