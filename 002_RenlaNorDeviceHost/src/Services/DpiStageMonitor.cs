using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using HidSharp;
using Microsoft.Win32.SafeHandles;
using RenlaNor.Infrastructure.Classes;
using RenlaNor.Infrastructure.Interfaces;
using RenlaNor.Infrastructure.Services;

namespace RenlaNor.DeviceHost.Services;

/// <summary>
/// Monitors Col04 HID devices for state report packets that carry DPI stage
/// information. Fires <see cref="StageChanged"/> whenever a stage transition
/// is detected on any tracked catalog device.
///
/// Unlike the mouse reactor pipeline, this runs continuously regardless of
/// whether a game is active, so stage changes are always visible.
/// </summary>
public sealed class DpiStageMonitor : BackgroundService
{
    private readonly ILogger<DpiStageMonitor> _logger;
    private readonly IDeviceRgbServiceFactory _rgbFactory;
    private readonly IHidDeviceProvider _hidDeviceProvider;

    public event Action<StageEvent>? StageChanged;

    /// <summary>Fires when X-43 polling-rate report bytes change.</summary>
    public event Action<RateEvent>? ReportRateChanged;

    private readonly SemaphoreSlim _deviceListChanged = new(0, 1);

    private readonly ConcurrentDictionary<string, ReaderState> _readers =
        new(StringComparer.OrdinalIgnoreCase);

    private readonly ConcurrentDictionary<string, bool> _loggedSkippedPaths =
        new(StringComparer.OrdinalIgnoreCase);

    public readonly record struct StageEvent(
        int VendorId,
        int ProductId,
        string DevicePath,
        int Stage,
        string DeviceKey);

    public readonly record struct RateEvent(
        int VendorId,
        int ProductId,
        string DevicePath,
        int Hz,
        string DeviceKey);

    // ------------------------------------------------------------------
    // Constructor
    // ------------------------------------------------------------------

    public DpiStageMonitor(
        ILogger<DpiStageMonitor> logger,
        IDeviceRgbServiceFactory rgbFactory,
        IHidDeviceProvider hidDeviceProvider)
    {
        _logger = logger;
        _rgbFactory = rgbFactory;
        _hidDeviceProvider = hidDeviceProvider;
    }

    // ------------------------------------------------------------------
    // BackgroundService
    // ------------------------------------------------------------------

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        // Wake the loop when HID devices change (plug/unplug) instead of
        // waiting for a fixed hardware poll.
        var onDeviceListChanged = new EventHandler<DeviceListChangedEventArgs>((_, _) =>
        {
            // The semaphore has a maximum count of 1, so a burst of plug events collapses into one
            // pending wake; the check plus catch covers two handlers racing past the test.
            if (_deviceListChanged.CurrentCount == 0)
            {
                try { _deviceListChanged.Release(); }
                catch (SemaphoreFullException) { /* another signal already pending */ }
            }
        });
        _hidDeviceProvider.SubscribeToDeviceListChanged(onDeviceListChanged);

        _logger.LogInformation("[DPI] DpiStageMonitor started");

        try
        {
            try
            {
                RefreshReaders();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[DPI] refresh failed");
            }

            var lastEnumerate = DateTime.UtcNow;

            while (!stoppingToken.IsCancellationRequested)
            {
                // Re-query every tracked device on every wake (plug event or
                // 2s timeout) so downstream subscribers always observe the
                // current hardware state.
                // QueryDeviceState internally dispatches to a thread pool thread, so calling it
                // many times here does not block the HID wake-up path.
                foreach (var (path, state) in _readers)
                {
                    var (vid, pid) = ParseVidPid(path);
                    // ParseVidPid returns (0, 0) when the path has no vid_/pid_ pair, and such
                    // paths are never queried.
                    if (vid == 0)
                    {
                        continue;
                    }

                    // Zero delay here; the 150 ms delay is used only right after a reader opens
                    // its handle.
                    QueryDeviceState(vid, pid, state.DeviceKey, 0);
                }

                // With no readers there is nothing to re-query, so the loop only waits for plug
                // events or the 30-second safety-net enumeration.
                var wakeTimeout = _readers.IsEmpty
                    ? TimeSpan.FromSeconds(30)
                    : TimeSpan.FromSeconds(2);

                bool deviceChanged;
                try
                {
                    deviceChanged = await _deviceListChanged.WaitAsync(wakeTimeout, stoppingToken);
                }
                catch (OperationCanceledException)
                {
                    // WaitAsync throws on shutdown instead of returning false; leaving the loop
                    // lets the finally block stop every reader.
                    break;
                }

                // If the wake was due to a device change, enumerate immediately
                // so plugged-in devices get started without waiting for the
                // fixed 30s safety-net poll.
                if (deviceChanged || (DateTime.UtcNow - lastEnumerate) >= TimeSpan.FromSeconds(30))
                {
                    try
                    {
                        RefreshReaders();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "[DPI] refresh failed");
                    }

                    lastEnumerate = DateTime.UtcNow;
                }
            }
        }
        finally
        {
            _hidDeviceProvider.UnsubscribeFromDeviceListChanged(onDeviceListChanged);

            foreach (var state in _readers.Values)
            {
                try
                {
                    state.Cts.Cancel();
                }
                catch (ObjectDisposedException)
                {
                }

                // Unblock a synchronous ReadFile so the background thread exits promptly on shutdown.
                try
                {
                    // Handle is set by the reader thread and may still be null if the reader never
                    // opened the device.
                    if (state.Handle is { IsInvalid: false })
                    {
                        // A blocking ReadFile with no overlapped structure does not observe the
                        // token, so pending I/O on the handle is cancelled to make ReadFile fail
                        // and let the reader thread reach its exit check.
                        CancelIoEx(state.Handle, IntPtr.Zero);
                    }
                }
                catch
                {
                }
            }
        }
    }

    // ------------------------------------------------------------------
    // Device enumeration — background task lifecycle only
    // ------------------------------------------------------------------

    private void RefreshReaders()
    {
        var paths = EnumerateCol04Paths();

        foreach (var path in paths)
        {
            // Skip if already running
            if (_readers.ContainsKey(path))
            {
                continue;
            }

            var (vid, pid) = ParseVidPid(path);
            if (vid == 0)
            {
                continue;
            }

            // Paths that are not catalog mice are logged at most once each, so the 30-second
            // safety-net enumeration does not repeat the same debug line.
            if (!_rgbFactory.IsCatalogMouse(vid, pid))
            {
                if (_loggedSkippedPaths.TryAdd(path, true))
                {
                    _logger.LogDebug(
                        "[DPI] skip non-catalog Col04 device VID={V:X4} PID={P:X4} path={Path}",
                        vid, pid, path);
                }

                continue;
            }

            var cts = new CancellationTokenSource();
            // An empty DeviceKey is stored when no container id is found, so events and RGB
            // lookups always get a non-null key.
            var state = new ReaderState { Cts = cts, DeviceKey = DeviceContainerId.TryGet(path) ?? string.Empty };

            // TryAdd can fail when an on-demand refresh races the background loop on the same
            // path; the loser disposes its token source and starts no thread.
            if (!_readers.TryAdd(path, state))
            {
                cts.Dispose();
                continue;
            }

            // A dedicated background thread is used because ReadFile blocks synchronously for as
            // long as the device sends nothing.
            var thread = new Thread(() => ReaderLoop(path, vid, pid, state, cts.Token))
            {
                IsBackground = true,
                Name = $"X43DpiReader:{pid:X4}"
            };

            _logger.LogInformation("[DPI] start reader VID={V:X4} PID={P:X4} path={Path}", vid, pid, path);
            thread.Start();
        }
    }

    /// <summary>
    /// Persistent per-device reader: stays open across input idle; sends a state
    /// query on connect; pushes stage/rate/LED state out to subscribers. Reopens
    /// after a read error and exits when the device can no longer be opened or
    /// the host is shutting down (cancellation).
    /// </summary>
    private void ReaderLoop(string path, int vid, int pid, ReaderState state, CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                SafeFileHandle? handle = OpenShared(path);
                // An unopenable device ends this reader for good; it is not retried here, only
                // through a later RefreshReaders.
                if (handle is null || handle.IsInvalid)
                {
                    // Device gone / unavailable — give up; the next refresh
                    // re-spawns a reader if the device comes back.
                    break;
                }

                state.Handle = handle;
                var buf = new byte[32];

                // Issue a state query on connect so the host + UI learn the current
                // DPI / polling rate / LED state without waiting for the user to
                // press the DPI button.
                QueryDeviceState(vid, pid, state.DeviceKey, 150);

                // Read until error (device disconnected) or cancellation.
                using (handle)
                {
                    while (!token.IsCancellationRequested)
                    {
                        if (!ReadFile(handle, buf, (uint)buf.Length, out var bytesRead, IntPtr.Zero))
                        {
                            break;
                        }

                        // A successful read of zero bytes is treated like an error: the handle is
                        // closed and reopening is tried after the backoff.
                        if (bytesRead == 0)
                        {
                            break;
                        }

                        if (X43StateReport.TryParse(buf.AsSpan(0, (int)bytesRead), out var rawStage, out var rateHz, out var ledEffect))
                        {
                            // DPI stage echo
                            if (rawStage >= 0 && rawStage != state.LastStage)
                            {
                                state.LastStage = rawStage;
                                _logger.LogInformation(
                                    "[DPI] PID={P:X4} stage={S} path={Path}", pid, rawStage, path);
                                StageChanged?.Invoke(new StageEvent(vid, pid, path, rawStage, state.DeviceKey));
                            }

                            // Polling-rate echo
                            if (rateHz != 0 && rateHz != state.LastRateHz)
                            {
                                state.LastRateHz = rateHz;
                                _logger.LogInformation(
                                    "[RATE] PID={P:X4} raw=0x{R:X2} hz={Hz} path={Path}", pid, buf[2], rateHz, path);
                                ReportRateChanged?.Invoke(new RateEvent(vid, pid, path, rateHz, state.DeviceKey));
                            }

                            // LED status
                            if (ledEffect >= 0)
                            {
                                // Sync the singleton in-memory color state
                                // so AddColor / PruneColors operate on the current hardware truth,
                                // not a stale snapshot from the initial restore.
                                (_rgbFactory.CreateForDevice(vid, pid, state.DeviceKey) as IMouseRgbService)
                                    ?.SyncStateFromDevice(buf[2], buf[3], buf[4]);
                            }
                        }
                    }
                }

                // Device dropped — backoff before trying to reopen
                if (token.IsCancellationRequested)
                {
                    break;
                }

                // One second of backoff before reopening keeps a device that keeps failing from
                // spinning this thread.
                Thread.Sleep(1000);
            }
        }
        catch (Exception ex)
        {
            // An unexpected exception ends the reader; the finally block still removes it so a
            // later refresh can start it again.
            _logger.LogDebug(ex, "[DPI] reader loop error path={Path}", path);
        }
        finally
        {
            // Removing the entry lets the next RefreshReaders start a fresh reader for this path
            // if the device reappears; the ContainsKey check there skips paths that still have an
            // entry.
            _readers.TryRemove(path, out _);
            try { state.Cts.Dispose(); } catch { }
            _logger.LogInformation("[DPI] reader stopped PID={P:X4} path={Path}", pid, path);
        }
    }

    /// <summary>
    /// Forces a refresh of the cached hardware DPI / polling-rate / LED state
    /// for all tracked readers.
    /// </summary>
    /// <remarks>
    /// Refreshes the reader list, resets the last seen stage and rate of each
    /// reader so the next report is published again, and sends a state query
    /// on the existing handles.
    /// </remarks>
    public void RequestStateRefresh()
    {
        // The readers use Windows APIs, as ExecuteAsync does; elsewhere there is nothing to refresh.
        if (!OperatingSystem.IsWindows()) return;

        // Update the reader dictionary first; this could be due to hotplug events
        try
        {
            RefreshReaders();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[DPI] refresh (on-demand) failed");
        }

        foreach (var (path, state) in _readers)
        {
            // Setting both last values to -1 makes the reply to this query fire StageChanged and
            // ReportRateChanged even when nothing changed.
            state.LastStage = -1;
            state.LastRateHz = -1;

            // Send a state query on the existing handle (no close/reopen)
            var (vid, pid) = ParseVidPid(path);
            if (vid == 0)
            {
                continue;
            }

            QueryDeviceState(vid, pid, state.DeviceKey, 0);
        }
    }

    private void QueryDeviceState(int vid, int pid, string deviceKey, int delayMs)
    {
        // Fire-and-forget, so callers (including the wake loop and the reader threads) never block
        // on device I/O; failures are only logged at debug level.
        _ = Task.Run(async () =>
        {
            try
            {
                if (delayMs > 0)
                {
                    await Task.Delay(delayMs);
                }

                // Devices whose RGB service is not an IMouseRgbService get no state query.
                if (_rgbFactory.CreateForDevice(vid, pid, deviceKey) is IMouseRgbService mouse)
                {
                    await mouse.RequestCurrentStateAsync();
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "[DPI] state query failed VID={V:X4} PID={P:X4}", vid, pid);
            }
        });
    }

    // ------------------------------------------------------------------
    // Helpers
    // ------------------------------------------------------------------

    private static readonly Regex VidPidRegex = new(
        @"vid_(?<vid>[0-9a-f]{4})&pid_(?<pid>[0-9a-f]{4})",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static (int vid, int pid) ParseVidPid(string path)
    {
        var match = VidPidRegex.Match(path);
        if (!match.Success)
        {
            return (0, 0);
        }

        return (
            Convert.ToInt32(match.Groups["vid"].Value, 16),
            Convert.ToInt32(match.Groups["pid"].Value, 16));
    }

    // --- Native interop for sync Col04 reader ---

    private const uint GENERIC_READ = 0x80000000;
    private const uint FILE_SHARE_READ = 0x00000001;
    private const uint FILE_SHARE_WRITE = 0x00000002;
    private const uint OPEN_EXISTING = 0x00000003;
    private const uint DIGCF_PRESENT = 0x00000002;
    private const uint DIGCF_DEVICEINTERFACE = 0x00000010;

    private struct SP_DEVICE_INTERFACE_DATA
    {
        public uint cbSize;
        public Guid InterfaceClassGuid;
        public uint Flags;
        public nint Reserved;
    }

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint SetupDiGetClassDevs(
        ref Guid classGuid, string? enumerator, nint hwndParent, uint flags);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiEnumDeviceInterfaces(
        nint devInfo, nint devInfoData, ref Guid interfaceClassGuid, uint memberIndex,
        ref SP_DEVICE_INTERFACE_DATA deviceInterfaceData);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiGetDeviceInterfaceDetail(
        nint devInfo, ref SP_DEVICE_INTERFACE_DATA ifData,
        nint detail, uint detailSize, ref uint reqSize, nint devInfoData);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiDestroyDeviceInfoList(nint devInfo);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(
        string path, uint access, uint share, nint sec, uint disp, uint flags, nint template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ReadFile(
        SafeFileHandle handle, byte[] buffer, uint toRead,
        out uint read, nint overlapped);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CancelIoEx(SafeFileHandle handle, nint overlapped);

    private static readonly Guid HidGuid = new("4d1e55b2-f16f-11cf-88cb-001111000030");
    private static readonly nint INVALID_HANDLE_VALUE = new(-1);

    private sealed class ReaderState
    {
        /// <summary>Composite encoded mouse identity; cached hardware-state readings live here.</summary>
        public string DeviceKey { get; init; } = string.Empty;
        public required CancellationTokenSource Cts { get; init; }
        public SafeFileHandle? Handle { get; set; }
        public int LastStage { get; set; } = -1;
        public int LastRateHz { get; set; } = -1;
    }

    private static SafeFileHandle? OpenShared(string path)
    {
        var handle = CreateFile(path, GENERIC_READ, FILE_SHARE_READ | FILE_SHARE_WRITE,
            IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);

        // Callers only need to check for null; an invalid handle is never returned.
        return handle.IsInvalid ? null : handle;
    }

    private static List<string> EnumerateCol04Paths()
    {
        var paths = new List<string>();
        var classGuid = HidGuid;
        var devInfo = SetupDiGetClassDevs(
            ref classGuid, null, IntPtr.Zero, DIGCF_PRESENT | DIGCF_DEVICEINTERFACE);

        if (devInfo == INVALID_HANDLE_VALUE)
        {
            return paths;
        }

        try
        {
            var ifData = new SP_DEVICE_INTERFACE_DATA
            {
                cbSize = (uint)Marshal.SizeOf<SP_DEVICE_INTERFACE_DATA>()
            };

            for (uint i = 0; SetupDiEnumDeviceInterfaces(
                devInfo, IntPtr.Zero, ref classGuid, i, ref ifData); i++)
            {
                uint reqSize = 0;
                // The first call passes a zero-sized buffer only to learn reqSize; it is expected
                // to return false, so its result is ignored.
                SetupDiGetDeviceInterfaceDetail(devInfo, ref ifData, IntPtr.Zero, 0, ref reqSize, IntPtr.Zero);

                // A zero size means the detail could not be sized, so this interface is skipped
                // rather than allocating an empty buffer.
                if (reqSize == 0)
                {
                    continue;
                }

                var pDetail = Marshal.AllocHGlobal((int)reqSize);
                try
                {
                    // cbSize must be the size of the fixed header of
                    // SP_DEVICE_INTERFACE_DETAIL_DATA_W, not the allocated size: 8 on 64-bit
                    // because of padding, 6 on 32-bit (a 4-byte DWORD plus one 2-byte WCHAR).
                    Marshal.WriteInt32(pDetail, IntPtr.Size == 8 ? 8 : 6);

                    if (SetupDiGetDeviceInterfaceDetail(
                        devInfo, ref ifData, pDetail, reqSize, ref reqSize, IntPtr.Zero))
                    {
                        // The device path starts right after the 4-byte cbSize field and is a
                        // null-terminated UTF-16 string.
                        var path = Marshal.PtrToStringUni(pDetail + 4);

                        // Only the interface path for interface 1, collection 4 is kept; the match
                        // ignores case because device paths differ in case.
                        if (path is not null && path.Contains("&mi_01&col04", StringComparison.OrdinalIgnoreCase))
                        {
                            paths.Add(path);
                        }
                    }
                }
                finally { Marshal.FreeHGlobal(pDetail); }
            }
        }
        finally { SetupDiDestroyDeviceInfoList(devInfo); }

        return paths;
    }
}
