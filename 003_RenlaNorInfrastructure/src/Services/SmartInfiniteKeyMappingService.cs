using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using HidSharp;
using Microsoft.Extensions.Logging;
using RenlaNor.Infrastructure.Classes;
using RenlaNor.Infrastructure.Interfaces;

namespace RenlaNor.Infrastructure.Services;

/// <summary>
/// Key-mapping service for the SmartInfinite keyboard family. The key table is 384 bytes.
/// Handle management and retry-on-I/O-error come from <see cref="SmartInfiniteTransport"/>.
/// </summary>
public class SmartInfiniteKeyMappingService : IKeyboardKeyMappingService
{
    private const int PostWriteSettleMs = 80;

    private readonly string _devicePath;
    private readonly ILogger? _logger;
    private readonly string _tag;
    private readonly SmartInfiniteTransport _transport;

    public SmartInfiniteKeyMappingService(HidDevice device, string modelName, ILogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(device);
        _devicePath = device.DevicePath;
        _logger = logger;
        _tag = "KEY " + modelName;
        // 56 keeps every report inside the full-size control-interface output report.
        _transport = new SmartInfiniteTransport(device, _tag, logger, SmartInfiniteProtocol.MaxPayloadLength);
    }

    internal SmartInfiniteKeyMappingService(SmartInfiniteTransport transport, string modelName, ILogger? logger = null)
    {
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        _devicePath = transport.DevicePath;
        _logger = logger;
        _tag = "KEY " + modelName;
    }

    /// <summary>
    /// No scancode layer on this family. Returns null without I/O; the catalog supplies the slots.
    /// </summary>
    public Task<IReadOnlyDictionary<byte, byte>?> ProbeDefaultMatrixAsync(
        int maxSlot = 128, CancellationToken cancellationToken = default)
    {
        _logger?.LogDebug(
            "[{Tag}] no scancode probe on this family — slots come from the catalog",
            _tag);
        return Task.FromResult<IReadOnlyDictionary<byte, byte>?>(null);
    }

    /// <summary>
    /// No user-override layer on this family. Returns null without I/O; the single table
    /// read is <see cref="ReadKeyMatrixAsync"/>.
    /// </summary>
    public Task<IReadOnlyDictionary<byte, byte>?> ProbeUserOverridesAsync(
        int maxSlot = 128, CancellationToken cancellationToken = default)
    {
        _logger?.LogDebug(
            "[{Tag}] no user-override layer — use ReadKeyMatrixAsync", _tag);
        return Task.FromResult<IReadOnlyDictionary<byte, byte>?>(null);
    }

    /// <summary>
    /// Device Info then the key table (cmd 0x17), retried by the transport.
    /// </summary>
    public async Task<IReadOnlyDictionary<byte, KeyMatrixRecord>?> ReadKeyMatrixAsync(
        int maxSlot = 128, CancellationToken cancellationToken = default)
    {
        // The per-path gate serialises this read with writes from this or the macro service, so no
        // two sessions ever interleave reports on the same device.
        using var gate = await DeviceGate.AcquireAsync(_devicePath, cancellationToken)
            .ConfigureAwait(false);

        try
        {
            // Task.Run keeps the blocking HID I/O and its retries off the caller's thread. The
            // token is passed to the retry body rather than to Task.Run, so a cancel stops work
            // between attempts instead of skipping the wrapper. A null result is returned as is.
            return await Task.Run(() => _transport.WithRetry(
                () => ReadMatrixOnce(cancellationToken), "ReadKeyMatrixAsync", cancellationToken),
                CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Any failure, including cancellation surfacing as an exception, is logged and
            // reported as null rather than thrown.
            _logger?.LogError(ex, "[{Tag}] key-matrix read failed", _tag);
            return null;
        }
    }

    /// <summary>
    /// Read the full 384-byte table, patch the one slot, write all 384 bytes back, then read
    /// the table back and check that the slot now carries the wanted record.
    ///
    /// Refuses unless Device Info reports that the firmware supports key remapping
    /// (<see cref="SmartInfiniteDeviceInfo.SupportsKeyRemap"/>).
    /// </summary>
    public async Task<bool> SetKeyMappingAsync(
        byte matrixIndex,
        byte type,
        byte code1,
        byte code2,
        CancellationToken cancellationToken = default)
    {
        var wanted = new KeyMatrixRecord(type, code1, code2);

        _logger?.LogInformation(
            "[{Tag}] SetKeyMapping slot={Slot} record={Record} on {Path}",
            _tag, matrixIndex, wanted, _devicePath);

        using var gate = await DeviceGate.AcquireAsync(_devicePath, cancellationToken)
            .ConfigureAwait(false);

        try
        {
            // WithRetry is generic over a reference result, so a successful attempt maps to a
            // boxed true and a failed one to null. A non-null result means a verified write, and
            // every other result is false.
            return await Task.Run(() => _transport.WithRetry<object>(
                () => WriteSlotOnce(matrixIndex, wanted, cancellationToken) ? true : null,
                "SetKeyMappingAsync", cancellationToken) != null,
                CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "[{Tag}] SetKeyMapping failed for slot {Slot}", _tag, matrixIndex);
            return false;
        }
    }

    // ---- single attempt bodies (all retries belong to the transport's WithRetry) ----

    private IReadOnlyDictionary<byte, KeyMatrixRecord>? ReadMatrixOnce(CancellationToken cancellationToken)
    {
        return _transport.OnHandle(io =>
        {
            // Device Info is read first on every attempt because the slot count and matrix byte
            // length used below come from it.
            var info = _transport.ReadDeviceInfo(io);

            if (info == null)
                return null;

            _logger?.LogInformation("[{Tag}] device info: {Info}", _tag, info);

            var table = ReadKeyTable(io, info, cancellationToken);

            if (table == null)
            {
                _logger?.LogWarning("[{Tag}] key-matrix read failed on {Path}", _tag, _devicePath);
                return null;
            }

            // A table that does not parse as plausible TYPEs is a transport artifact
            // (a stale reply, an off-by-one), not a matrix. Refuse it rather than return
            // garbage records, and never feed garbage into a write-back.
            if (!SmartInfiniteProtocol.IsPlausibleKeyTable(table, info.MatrixSlots, out var validSlots))
            {
                _logger?.LogError(
                    "[{Tag}] key-matrix read looks misaligned ({Valid}/{Total} slots carry a " +
                    "known TYPE) — discarding",
                    _tag, validSlots, info.MatrixSlots);
                return null;
            }

            var records = SmartInfiniteProtocol.ParseTable(table, info.MatrixSlots);

            _logger?.LogInformation(
                "[{Tag}] read key matrix: {Count} slots of {Total}",
                _tag, records.Count, info.MatrixSlots);

            return records;
        });
    }

    /// <summary>
    /// One slot write-back attempt on a single handle: read the table, patch the slot, write
    /// the full table back (cmd 0x18), then read it back and verify the slot.
    /// </summary>
    private bool WriteSlotOnce(byte matrixIndex, KeyMatrixRecord wanted, CancellationToken cancellationToken)
    {
        return _transport.OnHandle(io =>
        {
            var info = _transport.ReadDeviceInfo(io);

            if (info == null)
                return false;

            _logger?.LogInformation("[{Tag}] device info: {Info}", _tag, info);

            // This check comes before any table read, so a firmware that would acknowledge and
            // then discard writes is never written to.
            if (!info.SupportsKeyRemap)
            {
                _logger?.LogError(
                    "[{Tag}] refusing to write: the firmware reports {Keys} remappable keys. " +
                    "Key remapping is not enabled in this build — writes are acknowledged but " +
                    "discarded. Device info: {Info}",
                    _tag, info.KeyCount, info);

                return false;
            }

            // The slot is range-checked against this model's slot count before the table is read.
            // An out-of-range index would otherwise patch bytes past the last slot.
            if (matrixIndex >= info.MatrixSlots)
            {
                _logger?.LogWarning(
                    "[{Tag}] slot {Slot} is outside this model's {Total}-slot matrix",
                    _tag, matrixIndex, info.MatrixSlots);

                return false;
            }

            var table = ReadKeyTable(io, info, cancellationToken);

            if (table == null)
            {
                _logger?.LogWarning(
                    "[{Tag}] aborting write to slot {Slot}: could not read the current table",
                    _tag, matrixIndex);

                return false;
            }

            // The write-back below sends the whole table unchanged except for this one slot.
            // If the read above was misaligned, that would write the device's key layout back
            // at a different offset — scrambling mappings to keys we never intended to touch.
            // Refuse rather than write a suspect table.
            if (!SmartInfiniteProtocol.IsPlausibleKeyTable(
                    table, info.MatrixSlots, out var validSlots))
            {
                _logger?.LogError(
                    "[{Tag}] aborting write to slot {Slot}: the table read back does not look " +
                    "like a key matrix ({Valid}/{Total} slots carry a known TYPE). Refusing to " +
                    "write it back.",
                    _tag, matrixIndex, validSlots, info.MatrixSlots);

                return false;
            }

            // The old record is kept only for the log line, so the change can be traced as before
            // -> wanted.
            var before = SmartInfiniteProtocol.ReadSlot(table, matrixIndex);
            SmartInfiniteProtocol.PatchSlot(table, matrixIndex, wanted);

            _logger?.LogInformation(
                "[{Tag}] slot {Slot} {Before} -> {Wanted}, writing back the full {Bytes}-byte table",
                _tag, matrixIndex, before, wanted, SmartInfiniteProtocol.KeyMatrixTableSize);

            // The whole 384-byte table goes back, not just the patched slot. Every other slot must
            // therefore still hold exactly what was read, which is why plausibility is checked
            // first.
            if (!_transport.WriteTable(
                    io,
                    SmartInfiniteProtocol.CmdSetKeyInfo,
                    table,
                    SmartInfiniteProtocol.KeyMatrixTableSize,
                    cancellationToken))
            {
                return false;
            }

            // Let the board settle before reusing the endpoints.
            Thread.Sleep(PostWriteSettleMs);

            // The read-back uses the same handle. A mismatch returns false, and the transport's
            // retry then repeats the entire read-patch-write-verify cycle.
            var verified = ReadKeyTable(io, info, cancellationToken);

            if (verified == null)
            {
                _logger?.LogWarning(
                    "[{Tag}] wrote slot {Slot} but could not read it back", _tag, matrixIndex);

                return false;
            }

            var actual = SmartInfiniteProtocol.ReadSlot(verified, matrixIndex);

            // Only the target slot is compared. Changes to other slots made by the device are not
            // checked here.
            if (actual != wanted)
            {
                _logger?.LogWarning(
                    "[{Tag}] slot {Slot} verify mismatch: wanted {Wanted}, device has {Actual}",
                    _tag, matrixIndex, wanted, actual);

                return false;
            }

            _logger?.LogInformation("[{Tag}] slot {Slot} verified as {Record}", _tag, matrixIndex, wanted);

            return true;
        });
    }

    private byte[]? ReadKeyTable(
        ISmartInfiniteIo io, SmartInfiniteDeviceInfo info, CancellationToken cancellationToken)
    {
        // The expected length comes from Device Info, while 384 is the fixed table size for this
        // family.
        return _transport.ReadTable(
            io,
            SmartInfiniteProtocol.CmdReadKeyInfo,
            info.MatrixBytes,
            SmartInfiniteProtocol.KeyMatrixTableSize,
            cancellationToken);
    }
}
