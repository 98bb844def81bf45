using HidSharp;
using Microsoft.Extensions.Logging;
using RenlaNor.Infrastructure.Classes;
using RenlaNor.Infrastructure.Interfaces;

namespace RenlaNor.Infrastructure.Services;

/// <summary>
/// The T800 family key matrix: slot → written key.
///
/// The matrix is read as eight pages of 64 bytes (512 bytes in all). A key is
/// changed by writing one slot's record and reading the whole matrix back to
/// verify it.
/// </summary>
public partial class T800KeyboardKeyMappingService : IKeyboardKeyMappingService
{
    private const int MaxAttempts = 3;
    private const int RetryDelayMs = 100;

    /// <summary>
    /// Between consecutive commands on one port.
    /// </summary>
    private const int InterPacketDelayMs = 20;

    /// <summary>
    /// After writing a slot, before reading the matrix back. Without it the
    /// read-back can be the old bytes and the write looks like a rejection.
    /// </summary>
    private const int PostWriteSettleMs = 300;

    private readonly HidDevice _device;
    private readonly ILogger? _logger;
    private readonly string _tag;

    public T800KeyboardKeyMappingService(
        HidDevice device,
        string modelName,
        ILogger? logger = null)
    {
        _device = device ?? throw new ArgumentNullException(nameof(device));
        _logger = logger;
        _tag = "KEY " + modelName;
    }

    /// <summary>
    /// Not supported on the T800 family; always <c>null</c>.
    /// </summary>
    public Task<IReadOnlyDictionary<byte, byte>?> ProbeDefaultMatrixAsync(
        int maxSlot = 128, CancellationToken cancellationToken = default)
    {
        _logger?.LogDebug("[{Tag}] no scancode probe on this family — slots come from the catalog", _tag);
        return Task.FromResult<IReadOnlyDictionary<byte, byte>?>(null);
    }

    /// <summary>
    /// Not applicable — the T800 family has no user-defined-key layer.
    /// </summary>
    public Task<IReadOnlyDictionary<byte, byte>?> ProbeUserOverridesAsync(
        int maxSlot = 128, CancellationToken cancellationToken = default)
    {
        _logger?.LogDebug("[{Tag}] no user-override layer — use ReadKeyMatrixAsync", _tag);
        return Task.FromResult<IReadOnlyDictionary<byte, byte>?>(null);
    }

    /// <summary>
    /// The full matrix, or <c>null</c> when no plausible one could be read.
    ///
    /// <para>A short read, an echo, or a parse that decodes too little counts as a
    /// failed attempt and is retried.</para>
    /// </summary>
    public async Task<IReadOnlyDictionary<byte, KeyMatrixRecord>?> ReadKeyMatrixAsync(
        int maxSlot = 128, CancellationToken cancellationToken = default)
    {
        // The gate is per device path, so a key write and a macro upload on the same port never
        // interleave their packets.
        using var gate = await DeviceGate.AcquireAsync(_device.DevicePath, cancellationToken)
            .ConfigureAwait(false);
        try
        {
            // Synchronous interface realised on a thread-pool thread.
            return await Task.Run(
                () => WithRetry(() => ReadMatrixOnce(cancellationToken), nameof(ReadKeyMatrixAsync), cancellationToken),
                CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Any exception, including one escaping the retries, becomes null for the caller
            // instead of propagating.
            _logger?.LogError(ex, "[{Tag}] key-matrix read failed", _tag);
            return null;
        }
    }

    /// <inheritdoc />
    public async Task<bool> SetKeyMappingAsync(
        byte matrixIndex, byte type, byte code1, byte code2, CancellationToken cancellationToken = default)
    {
        var wanted = new KeyMatrixRecord(type, code1, code2);
        _logger?.LogInformation(
            "[{Tag}] SetKeyMapping slot={Slot} record={Record} on {Path}",
            _tag, matrixIndex, wanted, _device.DevicePath);

        // The slot range is fixed at 128 whatever maxSlot callers pass elsewhere. It is checked
        // before taking the device gate, so a bad slot never waits on other operations.
        if (matrixIndex >= Ry5088Protocol.MatrixSlots)
        {
            _logger?.LogWarning(
                "[{Tag}] slot {Slot} is outside this model's {Total}-slot matrix",
                _tag, matrixIndex, Ry5088Protocol.MatrixSlots);
            return false;
        }

        using var gate = await DeviceGate.AcquireAsync(_device.DevicePath, cancellationToken)
            .ConfigureAwait(false);
        try
        {
            // WithRetry's null result means failure, so a verified write maps to a non-null object
            // and the bool comes from that null test.
            return await Task.Run(
                () => WithRetry<object>(() => WriteSlotOnce(matrixIndex, wanted, cancellationToken) ? true : null,
                    nameof(SetKeyMappingAsync), cancellationToken) is not null,
                CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "[{Tag}] SetKeyMapping failed for slot {Slot}", _tag, matrixIndex);
            return false;
        }
    }

    // ============================================================ one attempt

    /// <summary>
    /// A failed read is <c>null</c>; so is a matrix that decodes too few slots to be
    /// plausible, so that the caller can retry or fall back to another port.
    /// </summary>
    private IReadOnlyDictionary<byte, KeyMatrixRecord>? ReadMatrixOnce(CancellationToken cancellationToken)
    {
        var bytes = ReadMatrix(cancellationToken);
        if (bytes is null)
        {
            _logger?.LogWarning("[{Tag}] key-matrix read failed on {Path}", _tag, _device.DevicePath);
            return null;
        }

        var matrix = Ry5088Protocol.ParseMatrix(bytes);
        // A parse that yields few slots is rejected instead of being treated as an empty board, so
        // a garbled read never looks like a blank mapping.
        if (!Ry5088Protocol.IsPlausibleKeyTable(matrix))
        {
            _logger?.LogError(
                "[{Tag}] key-matrix read decoded only {Count} slots — treating as a failed read, not an empty board",
                _tag, matrix.Count);
            return null;
        }

        _logger?.LogInformation("[{Tag}] read key matrix: {Count} slots", _tag, matrix.Count);
        return matrix;
    }

    private bool WriteSlotOnce(byte matrixIndex, KeyMatrixRecord wanted, CancellationToken cancellationToken)
    {
        if (!_device.TryOpen(out var stream))
        {
            _logger?.LogWarning("[{Tag}] TryOpen failed on {Path}", _tag, _device.DevicePath);
            return false;
        }

        using (stream)
        {
            // The extra arguments are passed as fixed values on every write. The record fields go
            // in as the wanted type, low code and high code.
            stream.SetFeature(
                Ry5088Protocol.BuildSetKeyRecord(matrixIndex, wanted.Type, wanted.CodeLow, wanted.CodeHigh,
                    true, 0, 0));

            // Without this the read-back below can be the old record and the write
            // looks like a rejection.
            Thread.Sleep(PostWriteSettleMs);
        }

        // The read-back opens a new stream after the write stream is disposed. The whole matrix is
        // reread even though only one slot is checked.
        var after = ReadMatrix(cancellationToken);
        if (after is null)
        {
            _logger?.LogWarning("[{Tag}] wrote slot {Slot} but could not read it back", _tag, matrixIndex);
            return false;
        }

        var matrix = Ry5088Protocol.ParseMatrix(after);
        // A slot missing from the parsed matrix compares as the default record, so it fails
        // verification unless the wanted record is itself the default.
        var actual = matrix.TryGetValue(matrixIndex, out var record)
            ? record
            : default(KeyMatrixRecord);

        if (actual != wanted)
        {
            _logger?.LogWarning(
                "[{Tag}] slot {Slot} verify mismatch: wanted {Wanted}, device has {Actual}",
                _tag, matrixIndex, wanted, actual);
            return false;
        }

        _logger?.LogInformation("[{Tag}] slot {Slot} verified as {Record}", _tag, matrixIndex, wanted);
        return true;
    }

    /// <summary>
    /// All eight pages of the matrix, concatenated to 512 bytes, or <c>null</c> as
    /// soon as one page fails.
    ///
    /// <para>Each page is requested, given the inter-packet gap and read back as its
    /// own GET_FEATURE. A page that came back as our own request means the command
    /// was rejected and reading further pages is pointless.</para>
    /// </summary>
    private byte[]? ReadMatrix(CancellationToken cancellationToken)
    {
        if (!_device.TryOpen(out var stream))
        {
            _logger?.LogWarning("[{Tag}] TryOpen failed on {Path}", _tag, _device.DevicePath);
            return null;
        }

        using (stream)
        {
            // 512 bytes is eight pages of 64, and page N lands at offset N*64, so page 3 fills
            // bytes 192..255.
            var matrix = new byte[Ry5088Protocol.MatrixBytes];
            // One byte more than a page, because byte 0 of a feature report is the report ID and
            // the 64 data bytes start at index 1.
            var report = new byte[Ry5088Protocol.ReportLength];

            for (byte page = 0; page < 8; page++)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    _logger?.LogInformation("[{Tag}] key-matrix read cancelled at page {Page}", _tag, page);
                    return null;
                }

                var requestPacket = Ry5088Protocol.BuildGetKeyMatrixPage(page, 0, 0);
                stream.SetFeature(requestPacket);
                Thread.Sleep(InterPacketDelayMs);

                // Cleared before every read so that a short reply cannot leave the previous page's
                // bytes where this page is expected.
                Array.Clear(report);
                stream.GetFeature(report);

                // This compares the request with the reply only, so a page whose data happens to
                // start with the request's command and argument bytes is also taken as a
                // rejection.
                if (IsEcho(requestPacket, report))
                {
                    _logger?.LogWarning("[{Tag}] page {Page} came back as our own request — command rejected",
                        _tag, page);
                    return null;
                }

                // Skips the report-ID byte and copies exactly 64 data bytes, so the destination
                // never runs past 512 for pages 0..7.
                Buffer.BlockCopy(report, 1, matrix, page * Ry5088Protocol.ReadPageBytes, Ry5088Protocol.ReadPageBytes);
            }

            return matrix;
        }
    }

    private static bool IsEcho(byte[] request, byte[] reply)
    {
        // Bytes 1..8 carry the command byte and its arguments.
        for (var i = 1; i <= 8; i++)
        {
            // Both arrays must hold at least nine bytes; a shorter request or reply would throw
            // here instead of returning false.
            if (request[i] != reply[i]) return false;
        }
        return true;
    }
}
