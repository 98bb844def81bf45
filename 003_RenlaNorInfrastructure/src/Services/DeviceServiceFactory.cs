using System.Collections.Concurrent;
using HidSharp;
using Microsoft.Extensions.Logging;
using RenlaNor.Infrastructure.Classes;
using RenlaNor.Infrastructure.Interfaces;

namespace RenlaNor.Infrastructure.Services;

/// <summary>
/// The five per-device factories in one: picks the family by vendor/product id, the family's
/// HID interface by its report length, and builds the family's service once per interface
/// (TelinkMouseService and the monitors keep per-unit state on that one instance). Null for a
/// device no family speaks, or one that is not attached.
/// </summary>
public class DeviceServiceFactory :
    IDeviceRgbServiceFactory,
    IDeviceKeyMappingServiceFactory,
    IDeviceKeyboardMacroServiceFactory,
    IDeviceActuationServiceFactory,
    IDeviceExtendedKeysServiceFactory
{
    private enum Family { SmartInfinite, Rampage, Raster, T800, Taipan }

    // Ids from the app's key catalogues; the Taipan's are the ones the catalogue data file gives it.
    private static readonly Dictionary<(int Vid, int Pid), (Family Family, string Model)> Families = new()
    {
        [(0x28E9, 0x326E)] = (Family.SmartInfinite, "Aress P1"),
        [(0x28E9, 0x3272)] = (Family.SmartInfinite, "Cyrex"),
        [(0x28E9, 0x3258)] = (Family.Rampage, "Rampage"),
        [(0x36B0, 0x3061)] = (Family.Raster, "Raster"),
        [(0x3151, 0x502D)] = (Family.T800, "T800"),
        [(0x3554, 0xF58A)] = (Family.Taipan, "Taipan"),
    };

    private readonly IHidDeviceProvider _hidDeviceProvider;
    private readonly IDeviceInfoProvider _deviceInfoProvider;
    private readonly ILoggerFactory? _loggerFactory;
    private readonly ConcurrentDictionary<(string Kind, string Path), object> _services = new();

    public DeviceServiceFactory(IHidDeviceProvider hidDeviceProvider, IDeviceInfoProvider deviceInfoProvider, ILoggerFactory? loggerFactory = null)
    {
        _hidDeviceProvider = hidDeviceProvider ?? throw new ArgumentNullException(nameof(hidDeviceProvider));
        _deviceInfoProvider = deviceInfoProvider ?? throw new ArgumentNullException(nameof(deviceInfoProvider));
        _loggerFactory = loggerFactory;
    }

    public IDeviceRgbService? CreateForDevice(int vendorId, int productId, string deviceKey) =>
        Create<IDeviceRgbService>("rgb", vendorId, productId, deviceKey, (family, model, device, key) => family switch
        {
            Family.Taipan => new TelinkMouseService(device, Logger<TelinkMouseService>(), key),
            Family.Rampage => new RampageKeyboardRgbService(device, Logger<RampageKeyboardRgbService>()),
            Family.Raster => new RasterKeyboardRgbService(device, Logger<RasterKeyboardRgbService>()),
            Family.T800 => new T800KeyboardRgbService(device, Logger<T800KeyboardRgbService>()),
            _ => null,
        });

    public bool IsCatalogMouse(int vendorId, int productId) =>
        _deviceInfoProvider.DevicesMaps.Any(m =>
            m.VendorId == vendorId.ToString() && m.ProductId == productId.ToString()
            && string.Equals(m.DeviceType, "Mouse", StringComparison.OrdinalIgnoreCase));

    IKeyboardKeyMappingService? IDeviceKeyMappingServiceFactory.CreateForDevice(int vendorId, int productId) =>
        Create<IKeyboardKeyMappingService>("keys", vendorId, productId, null, (family, model, device, _) => family switch
        {
            Family.SmartInfinite => new SmartInfiniteKeyMappingService(device, model, Logger<SmartInfiniteKeyMappingService>()),
            Family.Rampage => new RampageKeyboardKeyMappingService(device, Logger<RampageKeyboardKeyMappingService>()),
            Family.T800 => new T800KeyboardKeyMappingService(device, model, Logger<T800KeyboardKeyMappingService>()),
            _ => null,
        });

    IKeyboardMacroService? IDeviceKeyboardMacroServiceFactory.CreateForDevice(int vendorId, int productId) =>
        Create<IKeyboardMacroService>("macros", vendorId, productId, null, (family, model, device, _) => family switch
        {
            Family.SmartInfinite => new SmartInfiniteMacroService(device, model, Logger<SmartInfiniteMacroService>()),
            Family.T800 => new T800KeyboardMacroService(device, model, Logger<T800KeyboardMacroService>()),
            _ => null,
        });

    IKeyboardActuationService? IDeviceActuationServiceFactory.CreateForDevice(int vendorId, int productId) =>
        Create<IKeyboardActuationService>("actuation", vendorId, productId, null, (family, model, device, _) =>
            family == Family.SmartInfinite ? new SmartInfiniteActuationService(device, model, Logger<SmartInfiniteActuationService>()) : null);

    IKeyboardExtendedKeysService? IDeviceExtendedKeysServiceFactory.CreateForDevice(int vendorId, int productId) =>
        Create<IKeyboardExtendedKeysService>("extended", vendorId, productId, null, (family, model, device, _) =>
            family == Family.SmartInfinite ? new SmartInfiniteExtendedKeysService(device, model, Logger<SmartInfiniteExtendedKeysService>()) : null);

    // Without a key the first attached interface of the family wins, so two identical units are
    // told apart only where the caller passes a key.
    private T? Create<T>(string kind, int vendorId, int productId, string? deviceKey,
        Func<Family, string, HidDevice, string, T?> build) where T : class
    {
        if (!Families.TryGetValue((vendorId, productId), out var family))
            return null;

        var device = _hidDeviceProvider.GetDevices().FirstOrDefault(d =>
            d.VendorID == vendorId && d.ProductID == productId && IsControlInterface(family.Family, d)
            && (string.IsNullOrEmpty(deviceKey) || (DeviceContainerId.TryGet(d.DevicePath) ?? string.Empty) == deviceKey));
        if (device is null)
            return null;

        var key = DeviceContainerId.TryGet(device.DevicePath) ?? string.Empty;
        return _services.GetOrAdd((kind, device.DevicePath), _ => build(family.Family, family.Model, device, key)!) as T;
    }

    // The control interface of each family is the one with its report size: 64-byte output
    // (SmartInfinite framing), 65-byte output (Raster), 65-byte feature (T800), 33-byte input (Taipan).
    private static bool IsControlInterface(Family family, HidDevice device)
    {
        try
        {
            return family switch
            {
                Family.SmartInfinite or Family.Rampage => device.GetMaxOutputReportLength() == SmartInfiniteProtocol.ReportLength,
                Family.Raster => device.GetMaxOutputReportLength() == 65,
                Family.T800 => device.GetMaxFeatureReportLength() == Ry5088Protocol.ReportLength,
                _ => device.GetMaxInputReportLength() == TaipanFrame.Length,
            };
        }
        catch (Exception)
        {
            // An interface whose descriptor cannot be read is not the control interface.
            return false;
        }
    }

    private ILogger? Logger<T>() => _loggerFactory?.CreateLogger<T>();
}
