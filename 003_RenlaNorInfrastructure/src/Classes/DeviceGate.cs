using System.Collections.Concurrent;

namespace RenlaNor.Infrastructure.Classes;

/// <summary>
/// One async lock per HID device path, shared by every service instance in the process, so two
/// services never interleave their reports on one device. Dispose the returned grant to release.
/// </summary>
public static class DeviceGate
{
    /// <summary>How long a foreground write (lighting) waits before giving up.</summary>
    public static readonly TimeSpan ForegroundWriteTimeout = TimeSpan.FromSeconds(3);

    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new(StringComparer.OrdinalIgnoreCase);

    public static async Task<IDisposable> AcquireAsync(string path, CancellationToken cancellationToken)
    {
        var gate = GateFor(path);
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        return new Grant(gate);
    }

    /// <summary>Null when the gate did not come free within the timeout.</summary>
    public static async Task<IDisposable?> TryAcquireAsync(string path, TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        var gate = GateFor(path);
        return await gate.WaitAsync(timeout, cancellationToken).ConfigureAwait(false) ? new Grant(gate) : null;
    }

    private static SemaphoreSlim GateFor(string path) => Gates.GetOrAdd(path ?? string.Empty, _ => new SemaphoreSlim(1, 1));

    private sealed class Grant : IDisposable
    {
        private SemaphoreSlim? _gate;

        public Grant(SemaphoreSlim gate) => _gate = gate;

        // Releases once, however often it is disposed.
        public void Dispose() => Interlocked.Exchange(ref _gate, null)?.Release();
    }
}
