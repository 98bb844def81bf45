using System.Collections.Concurrent;
using RenlaNor.Infrastructure.Classes;
using RenlaNor.Infrastructure.Interfaces;

namespace RenlaNor.DeviceHost.Services;

/// <summary>
/// Watches the power state of Cosmo headsets through their dongles' status report. A dongle
/// stays enumerated while its headset is off, so the headset is presentable only while it is on;
/// <see cref="PowerStateChanged"/> fires when a headset is switched on or off.
/// </summary>
public sealed class CosmoStateMonitor : BackgroundService
{
    internal static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(3);

    private readonly ILogger<CosmoStateMonitor> _logger;
    private readonly IHidDeviceProvider _hidDeviceProvider;
    private readonly ConcurrentDictionary<string, bool> _poweredOn = new();

    public event Action? PowerStateChanged;

    public CosmoStateMonitor(ILogger<CosmoStateMonitor> logger, IHidDeviceProvider hidDeviceProvider)
    {
        _logger = logger;
        _hidDeviceProvider = hidDeviceProvider;
    }

    /// <summary>
    /// False only for a Cosmo dongle whose headset was last read as off; every other device, and
    /// a dongle not read yet, is presentable.
    /// </summary>
    public bool IsPresentable(string vendorId, string productId, string deviceKey) =>
        vendorId != CosmoStateReader.VendorId.ToString()
        || productId != CosmoStateReader.ProductId.ToString()
        || !_poweredOn.TryGetValue(deviceKey ?? string.Empty, out var on)
        || on;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                Poll();
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "[Cosmo] state poll failed");
            }

            try
            {
                await Task.Delay(PollInterval, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    private void Poll()
    {
        bool changed = false;
        foreach (var device in _hidDeviceProvider.GetDevices()
                     .Where(d => d.VendorID == CosmoStateReader.VendorId && d.ProductID == CosmoStateReader.ProductId))
        {
            var report = CosmoStateReader.TryRead(device);
            if (report is null)
                continue;
            var key = DeviceContainerId.TryGet(device.DevicePath) ?? string.Empty;
            if (!_poweredOn.TryGetValue(key, out var was) || was != report.PoweredOn)
            {
                _poweredOn[key] = report.PoweredOn;
                _logger.LogInformation("[Cosmo] headset {State} key={Key}", report.PoweredOn ? "on" : "off", key);
                changed = true;
            }
        }

        if (changed)
            PowerStateChanged?.Invoke();
    }
}
