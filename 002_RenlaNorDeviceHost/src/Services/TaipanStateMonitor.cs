using System.Collections.Concurrent;
using RenlaNor.Infrastructure.Interfaces;
using RenlaNor.Infrastructure.Services;

namespace RenlaNor.DeviceHost.Services;

/// <summary>
/// Follows the attached TAIPAN mice: the active DPI stage read from each mouse's MsConfig block
/// (<see cref="TelinkMouseService.TryInferActiveDpiStageAsync"/>, falling back to the stage last
/// committed), and the battery of those whose catalogue entry has a battery command. Fires
/// <see cref="StageChanged"/> and <see cref="BatteryChanged"/> on a change.
///
/// Consumer-gated like <see cref="SmartInfiniteBatteryMonitor"/>: the mice are only polled while
/// at least one client is subscribed.
/// </summary>
public sealed class TaipanStateMonitor : BackgroundService
{
    internal static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);

    private readonly ILogger<TaipanStateMonitor> _logger;
    private readonly IDeviceRgbServiceFactory _rgbFactory;
    private readonly IHidDeviceDiscoveryService _hidDeviceDiscoveryService;
    private readonly IDeviceInfoProvider _deviceInfoProvider;
    private readonly SemaphoreSlim _refreshRequested = new(0, 1);
    private readonly ConcurrentDictionary<string, int> _lastStage = new();
    private readonly ConcurrentDictionary<(int VendorId, int ProductId), (int Percent, bool IsCharging, DateTime ReadUtc)> _battery = new();
    private int _consumers;

    public readonly record struct StageEvent(
        int VendorId,
        int ProductId,
        string DevicePath,
        int Stage,
        string DeviceKey);

    /// <summary>A battery reading; Known is false when the device gave none.</summary>
    public readonly record struct BatteryEvent(
        int VendorId,
        int ProductId,
        string DeviceKey,
        bool Known,
        int Percent,
        bool IsCharging);

    public event Action<StageEvent>? StageChanged;

    public event Action<BatteryEvent>? BatteryChanged;

    public TaipanStateMonitor(
        ILogger<TaipanStateMonitor> logger,
        IDeviceRgbServiceFactory rgbFactory,
        IHidDeviceDiscoveryService hidDeviceDiscoveryService,
        IDeviceInfoProvider deviceInfoProvider)
    {
        _logger = logger;
        _rgbFactory = rgbFactory;
        _hidDeviceDiscoveryService = hidDeviceDiscoveryService;
        _deviceInfoProvider = deviceInfoProvider;
    }

    public void AddConsumer() => Interlocked.Increment(ref _consumers);

    public void RemoveConsumer()
    {
        // Clamped at zero so an unpaired call cannot keep polling off after the next AddConsumer.
        if (Interlocked.Decrement(ref _consumers) < 0)
            Interlocked.Exchange(ref _consumers, 0);
    }

    /// <summary>
    /// Publishes the current stage of every mouse on the next poll, which runs at once, even
    /// where it has not changed.
    /// </summary>
    public void RequestStateRefresh()
    {
        _lastStage.Clear();
        if (_refreshRequested.CurrentCount == 0)
        {
            try { _refreshRequested.Release(); }
            catch (SemaphoreFullException) { /* a refresh is already pending */ }
        }
    }

    /// <summary>The last battery reading of the mouse, if there is one no older than maxAge.</summary>
    public bool TryGetBattery(int vendorId, int productId, TimeSpan maxAge, out (int Percent, bool IsCharging) reading)
    {
        if (_battery.TryGetValue((vendorId, productId), out var entry) && DateTime.UtcNow - entry.ReadUtc <= maxAge)
        {
            reading = (entry.Percent, entry.IsCharging);
            return true;
        }
        reading = default;
        return false;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            if (Volatile.Read(ref _consumers) > 0)
            {
                try
                {
                    await PollAsync();
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "[Taipan] state poll failed");
                }
            }

            try
            {
                await _refreshRequested.WaitAsync(PollInterval, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    private async Task PollAsync()
    {
        // One poll per mouse, however many of its interfaces are listed.
        foreach (var device in _hidDeviceDiscoveryService.GetClientUsbDevicesList().DistinctBy(d => (d.VendorId, d.ProductId, d.DeviceKey)))
        {
            if (!int.TryParse(device.VendorId, out var vid) || !int.TryParse(device.ProductId, out var pid)
                || _rgbFactory.CreateForDevice(vid, pid, device.DeviceKey) is not TelinkMouseService mouse)
                continue;

            var stage = await mouse.TryInferActiveDpiStageAsync() ?? mouse.KnownDpiStage;
            var unit = $"{vid}:{pid}:{device.DeviceKey}";
            if (stage >= 0 && (!_lastStage.TryGetValue(unit, out var last) || last != stage))
            {
                _lastStage[unit] = stage;
                StageChanged?.Invoke(new StageEvent(vid, pid, device.DevicePath, stage, device.DeviceKey));
            }

            if (!_deviceInfoProvider.DevicesMaps.Any(m => m.VendorId == device.VendorId && m.ProductId == device.ProductId
                                                          && m.SupportsBattery && m.BatteryCommand.HasValue))
                continue;
            var (percent, charging) = _hidDeviceDiscoveryService.TryGetBatteryLevel(vid, pid);
            bool known = percent is >= 1 and <= 100;
            bool changed = known
                ? !_battery.TryGetValue((vid, pid), out var previous) || previous.Percent != percent || previous.IsCharging != charging
                : _battery.TryRemove((vid, pid), out _);
            if (known)
                _battery[(vid, pid)] = (percent, charging, DateTime.UtcNow);
            if (changed)
                BatteryChanged?.Invoke(new BatteryEvent(vid, pid, device.DeviceKey, known, percent, charging));
        }
    }
}
