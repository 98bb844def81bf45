using System.Collections.Concurrent;
using HidSharp;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using RenlaNor.Infrastructure.Classes;
using RenlaNor.Infrastructure.Interfaces;
using TaipanBatteryEvent = RenlaNor.DeviceHost.Services.TaipanStateMonitor.BatteryEvent;

namespace RenlaNor.DeviceHost.Services;

/// <summary>
/// Reports battery level and charging state for dongle-connected keyboards.
///
/// Tracks every (VID, PID) the Infrastructure catalog declares with both
/// <c>ConnectionType == "Dongle2_4G"</c> and <c>SupportsBattery == true</c> and a battery
/// command. Publishes the same <see cref="TaipanStateMonitor.BatteryEvent"/> shape the
/// Taipan path uses.
///
/// Consumer-gated: polling only runs while at least one consumer is attached.
/// The monitor retires to an idle cadence after
/// <see cref="FailedTicksBeforeBackoff"/> consecutive polls without a valid reading.
/// </summary>
public sealed class SmartInfiniteBatteryMonitor : BackgroundService
{
    internal static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(3);
    internal static readonly TimeSpan IdleInterval = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan CacheFreshness = TimeSpan.FromSeconds(10);
    internal const int FailedTicksBeforeBackoff = 5;
    internal const int ChargeConfirmationsRequired = 2;
    private const string DongleConnectionType = "Dongle2_4G";

    private readonly ILogger<SmartInfiniteBatteryMonitor> _logger;
    private readonly IHidDeviceProvider _hidDeviceProvider;
    private readonly IHidDeviceDiscoveryService _hidDeviceDiscoveryService;
    private readonly IDeviceInfoProvider _deviceInfoProvider;
    private readonly SemaphoreSlim _deviceListChanged = new(0, 1);

    private readonly ConcurrentDictionary<(int VendorId, int ProductId), (DebounceState State, DateTime LastReadingUtc)>
        _state = new();

    private int _consumers;
    private int _consecutiveFailures;
    private IReadOnlyList<TrackedDevice>? _trackedDevices;

    /// <summary>Raised when the debounced state of a tracked device changes.</summary>
    public event Action<TaipanBatteryEvent>? BatteryChanged;

    /// <summary>
    /// Resolved lazily on the first poll and never refreshed, so catalog changes after that point
    /// are not picked up while the service runs.
    /// </summary>
    private IReadOnlyList<TrackedDevice> TrackedDevices => _trackedDevices ??= ResolveTracked();

    public SmartInfiniteBatteryMonitor(
        ILogger<SmartInfiniteBatteryMonitor> logger,
        IHidDeviceProvider hidDeviceProvider,
        IHidDeviceDiscoveryService hidDeviceDiscoveryService,
        IDeviceInfoProvider deviceInfoProvider)
    {
        _logger = logger;
        _hidDeviceProvider = hidDeviceProvider;
        _hidDeviceDiscoveryService = hidDeviceDiscoveryService;
        _deviceInfoProvider = deviceInfoProvider;
    }

    public void AddConsumer()
    {
        if (Interlocked.Increment(ref _consumers) == 1)
            _logger.LogDebug("[SmartInfinite] first consumer attached — battery polling enabled");
    }

    public void RemoveConsumer()
    {
        int remaining = Interlocked.Decrement(ref _consumers);
        // A RemoveConsumer without a matching AddConsumer would leave the count negative, and a
        // following AddConsumer would then not bring it above zero; clamping keeps one AddConsumer
        // enough to re-enable polling.
        if (remaining < 0)
        {
            Interlocked.Exchange(ref _consumers, 0);
            _logger.LogDebug("[SmartInfinite] unpaired RemoveConsumer clamped at zero");
        }
        else if (remaining == 0)
        {
            _logger.LogDebug("[SmartInfinite] last consumer detached — battery polling disabled");
        }
    }

    private bool HasConsumer => Volatile.Read(ref _consumers) > 0;

    /// <summary>
    /// Most recently published battery reading for the device, or <c>false</c> when there is
    /// none or it is older than <paramref name="maxAge"/> (so a keyboard that has stopped
    /// updating does not keep serving a live-looking value). Non-blocking.
    /// </summary>
    public bool TryGetBattery(int vendorId, int productId, TimeSpan maxAge, out (int Percent, bool IsCharging) reading)
    {
        if (_state.TryGetValue((vendorId, productId), out var entry)
            && entry.State.HasReading
            && DateTime.UtcNow - entry.LastReadingUtc <= maxAge)
        {
            reading = (entry.State.Percent, entry.State.IsCharging);
            return true;
        }

        reading = default;
        return false;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        EventHandler<DeviceListChangedEventArgs> onDeviceListChanged = (_, _) =>
        {
            // Re-poll now instead of waiting out the current (possibly idle) interval,
            // so a receiver plugged in mid-session is tracked within seconds.
            if (_deviceListChanged.CurrentCount == 0)
            {
                try { _deviceListChanged.Release(); }
                catch (SemaphoreFullException) { /* race: already released — same outcome */ }
            }
        };
        _hidDeviceProvider.SubscribeToDeviceListChanged(onDeviceListChanged);
        _logger.LogInformation("[SmartInfinite] battery monitor started");
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                TimeSpan next;
                // With nobody consuming the value there is no reason to query the
                // dongle link at all — idle at the slow cadence.
                if (!HasConsumer)
                {
                    // Reset here so a consumer attaching after a long idle spell starts at the
                    // fast cadence rather than inheriting an old failure streak.
                    _consecutiveFailures = 0;
                    next = IdleInterval;
                }
                else
                {
                    bool devicePresent;
                    bool gotValidReading;
                    try
                    {
                        (devicePresent, gotValidReading) = Poll();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex, "[SmartInfinite] battery poll failed");
                        // A thrown poll is treated like an absent receiver, so ComputeCadence
                        // falls back to the idle cadence straight away instead of counting toward
                        // backoff.
                        devicePresent = false;
                        gotValidReading = false;
                    }

                    (_consecutiveFailures, next) =
                        ComputeCadence(devicePresent, gotValidReading, _consecutiveFailures);
                    // Equality, not >=, so the backoff message is logged once per streak; further
                    // failures keep counting past the threshold and stay at the idle cadence.
                    if (_consecutiveFailures == FailedTicksBeforeBackoff)
                    {
                        _logger.LogInformation(
                            "[SmartInfinite] no valid reading for {Ticks} consecutive polls (keyboard off behind the receiver?) — backing off to {Idle}s",
                            FailedTicksBeforeBackoff, IdleInterval.TotalSeconds);
                    }
                }

                // Wake on either the cadence timer or a device-list change (which resets
                // the backoff), whichever comes first.
                try
                {
                    // WaitAsync returns true when the device-list handler released the semaphore
                    // before the timeout; clearing the streak lets the next pass poll at the fast
                    // cadence even if backoff had kicked in.
                    bool deviceChanged = await _deviceListChanged.WaitAsync(next, stoppingToken);
                    if (deviceChanged)
                        _consecutiveFailures = 0;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation during the wait ends the loop; the finally block still
                    // unsubscribes the handler.
                    return;
                }
            }
        }
        finally
        {
            // Unsubscribing with the same delegate instance that was subscribed, so the provider
            // can match and remove it.
            _hidDeviceProvider.UnsubscribeFromDeviceListChanged(onDeviceListChanged);
        }
    }

    private (bool DevicePresent, bool GotValidReading) Poll()
    {
        bool anyPresent = false;
        bool anyValid = false;

        foreach (var tracked in TrackedDevices)
        {
            var key = (tracked.VendorId, tracked.ProductId);
            if (!_hidDeviceDiscoveryService.IsHidDevicePresent(tracked.VendorId, tracked.ProductId))
            {
                // Dropping the entry when the receiver is gone makes TryGetBattery return false at
                // once, and the next valid reading after reconnect counts as a first reading and
                // publishes immediately.
                _state.TryRemove(key, out _);
                continue;
            }
            anyPresent = true;

            var (percent, isCharging) = _hidDeviceDiscoveryService.TryGetBatteryLevel(tracked.VendorId, tracked.ProductId);
            // Same 1..100 range ComputePush treats as valid; 0 and anything above 100 count as no
            // reading for the cadence.
            bool valid = percent >= 1 && percent <= 100;
            if (valid)
                anyValid = true;

            bool hadEntry = _state.TryGetValue(key, out var existing);
            var (newState, publish) = ComputePush(
                hadEntry ? existing.State : default,
                percent,
                isCharging);

            // LastReadingUtc advances only on a valid reading; an out-of-range poll keeps the old
            // timestamp, so TryGetBattery's maxAge check ages out a keyboard that keeps answering
            // with invalid values.
            _state[key] = (newState, valid ? DateTime.UtcNow : (hadEntry ? existing.LastReadingUtc : default));

            if (publish)
            {
                _logger.LogInformation(
                    "[SmartInfinite] battery {Percent}% charging={Charging} VID={Vid} PID={Pid} — pushing",
                    newState.Percent, newState.IsCharging, tracked.VendorId, tracked.ProductId);
                // The name is left empty and the present flag is always true, since only present
                // devices reach this point.
                BatteryChanged?.Invoke(new TaipanBatteryEvent(
                    tracked.VendorId, tracked.ProductId, string.Empty,
                    true, newState.Percent, newState.IsCharging));
            }
        }

        return (anyPresent, anyValid);
    }

    /// <summary>
    /// Resolves the trackable set from the catalog: dongle-connected keyboards that
    /// declare a battery command. Computed once on first poll.
    /// </summary>
    private IReadOnlyList<TrackedDevice> ResolveTracked()
    {
        var tracked = ResolveTrackedDevices(_deviceInfoProvider.DevicesMaps);
        if (tracked.Count == 0)
            _logger.LogInformation(
                "[SmartInfinite] no dongle battery keyboards in the catalog; monitor stays idle");
        else
            _logger.LogInformation(
                "[SmartInfinite] tracking {Count} device(s) from the catalog: {Devices}",
                tracked.Count,
                string.Join(", ", tracked.Select(d => $"{d.Name} VID={d.VendorId} PID={d.ProductId}")));
        return tracked;
    }

    /// <summary>Pure catalog scan.</summary>
    internal static List<TrackedDevice> ResolveTrackedDevices(IEnumerable<DeviceMap> maps)
    {
        var tracked = new List<TrackedDevice>();
        foreach (var map in maps)
        {
            // Connection type is compared ignoring case, so catalog spellings differing only in
            // case still match.
            if (!string.Equals(map.ConnectionType, DongleConnectionType, StringComparison.OrdinalIgnoreCase)
                || !map.SupportsBattery)
                continue;

            // Requires a battery command and positive numeric VID/PID.
            if (!map.BatteryCommand.HasValue
                || !int.TryParse(map.VendorId, out int vid) || vid <= 0
                || !int.TryParse(map.ProductId, out int pid) || pid <= 0)
                continue;

            // Dedupe by VID/PID.
            if (tracked.Any(d => d.VendorId == vid && d.ProductId == pid))
                continue;

            tracked.Add(new TrackedDevice(vid, pid, map.Name));
        }
        return tracked;
    }

    /// <summary>
    /// Debounce: the first valid reading publishes immediately; afterwards charging-flag
    /// flaps must persist for <see cref="ChargeConfirmationsRequired"/> consecutive polls,
    /// while percent changes always merge into the pushed state. Pure for testability.
    /// </summary>
    internal static (DebounceState State, bool Publish) ComputePush(DebounceState previous, int percent, bool isCharging)
    {
        bool outOfRange = percent < 1 || percent > 100;
        if (outOfRange)
        {
            // Sentinel / unparseable exchange — keep the last good reading, clear transients.
            var cleared = previous with { PendingCharging = false, PendingCount = 0 };
            return (cleared, false);
        }

        // Before the first valid reading there is nothing to flicker against, so the reading is
        // taken and published without confirmation.
        if (!previous.HasReading)
            return (new DebounceState(HasReading: true, percent, isCharging, PendingCharging: false, 0), true);

        var next = previous;
        bool publish = false;
        // Percent changes publish at once even while a charging flip is still pending, so the
        // pushed event can carry a new percent with the old charging flag.
        if (percent != previous.Percent)
        {
            next = next with { Percent = percent };
            publish = true;
        }

        if (isCharging == previous.IsCharging)
        {
            next = next with { PendingCharging = false, PendingCount = 0 };
        }
        else
        {
            // A repeat only counts toward confirmation when it matches the pending direction; a
            // flip back to the other value restarts the count at 1. With
            // ChargeConfirmationsRequired = 2, two consecutive polls showing the new flag publish
            // it on the second.
            int count = previous.PendingCount > 0 && previous.PendingCharging == isCharging
                ? previous.PendingCount + 1
                : 1;
            if (count >= ChargeConfirmationsRequired)
            {
                next = next with { IsCharging = isCharging, PendingCharging = false, PendingCount = 0 };
                publish = true;
            }
            else
            {
                next = next with { PendingCharging = isCharging, PendingCount = count };
            }
        }

        return (next, publish);
    }

    /// <summary>
    /// Cadence after <paramref name="consecutiveFailures"/>. Receiver present but no valid
    /// reading still polls at the fast cadence until
    /// <see cref="FailedTicksBeforeBackoff"/> consecutive failures, then backs off to the
    /// slow cadence. Receiver absent retires to the slow cadence immediately.
    /// </summary>
    internal static (int Failures, TimeSpan Next) ComputeCadence(bool devicePresent, bool gotValidReading, int consecutiveFailures)
    {
        // An absent receiver also clears the failure count, so a receiver that reappears starts a
        // fresh streak.
        if (!devicePresent)
            return (0, IdleInterval);
        if (gotValidReading)
            return (0, PollInterval);

        int failures = consecutiveFailures + 1;
        // Example: with FailedTicksBeforeBackoff = 5, failures 1 to 4 keep the 3 s PollInterval
        // and the fifth switches to the 30 s IdleInterval.
        return (failures, failures >= FailedTicksBeforeBackoff ? IdleInterval : PollInterval);
    }

    internal readonly record struct TrackedDevice(int VendorId, int ProductId, string Name);

    internal readonly record struct DebounceState(bool HasReading, int Percent, bool IsCharging, bool PendingCharging, int PendingCount);
}
