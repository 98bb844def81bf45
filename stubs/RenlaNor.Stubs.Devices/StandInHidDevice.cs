// Stands in for a physical HID interface (a keyboard's or mouse's vendor interface) on machines
// that have none: HidSharp's HidDevice, answering its family's report protocol from an
// in-memory store that lives as long as the object.
using HidSharp;

namespace RenlaNor.Stubs.Devices;

/// <summary>
/// A HID interface held in memory. Each open stream gets its own reply queue, as a real handle
/// does; the device's stores are shared by every stream. Subclasses answer output reports
/// (<see cref="OnOutputReport"/>) and feature reports (<see cref="OnSetFeature"/>, <see cref="OnGetFeature"/>).
/// </summary>
public abstract class StandInHidDevice : HidDevice
{
    private static int _nextUnit;

    private readonly string _path;
    private readonly string _productName;

    protected StandInHidDevice(string family, int vendorId, int productId, string productName)
    {
        VendorID = vendorId;
        ProductID = productId;
        _productName = productName;
        _path = $"standin://{family}/{Interlocked.Increment(ref _nextUnit)}";
    }

    /// <summary>Guards every store; streams run on any thread.</summary>
    protected object Sync { get; } = new();

    /// <summary>When false the device stays attached but never answers (a hung or asleep device).</summary>
    public bool Answers { get; set; } = true;

    /// <summary>When true the firmware refuses every write and stores nothing.</summary>
    public bool RejectsWrites { get; set; }

    /// <summary>When true writes are acknowledged but not stored (acknowledged and discarded).</summary>
    public bool DiscardsWrites { get; set; }

    public override string DevicePath => _path;
    public override int VendorID { get; }
    public override int ProductID { get; }
    public override int ReleaseNumberBcd => 0x0100;

    public override int GetMaxInputReportLength() => InputReportLength;
    public override int GetMaxOutputReportLength() => OutputReportLength;
    public override int GetMaxFeatureReportLength() => FeatureReportLength;

    protected virtual int InputReportLength => 0;
    protected virtual int OutputReportLength => 0;
    protected virtual int FeatureReportLength => 0;

    public override string GetFileSystemName() => _path;
    public override string GetFriendlyName() => _productName;
    public override bool HasImplementationDetail(Guid detail) => false;

    protected override DeviceStream OpenDeviceDirectly(OpenConfiguration openConfig) => new StandInHidStream(this);

    /// <summary>An output report arrived; queue any replies with <paramref name="reply"/>.</summary>
    protected internal virtual void OnOutputReport(byte[] report, Action<byte[]> reply) { }

    /// <summary>A feature report was set; the return value is what the next GetFeature reads.</summary>
    protected internal virtual byte[]? OnSetFeature(byte[] report) => null;

    /// <summary>A feature report of <paramref name="reportId"/> is read with no SetFeature before it; null when there is none.</summary>
    protected internal virtual byte[]? OnGetFeature(byte reportId) => null;

    /// <summary>Whether a write may change the stores, and whether it is to be acknowledged.</summary>
    protected bool StoresWrites => !RejectsWrites && !DiscardsWrites;
}
