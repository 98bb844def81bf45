using HidSharp;
using Microsoft.Extensions.Logging;
using RenlaNor.Infrastructure.Classes;
using RenlaNor.Infrastructure.Interfaces;

namespace RenlaNor.Infrastructure.Services;

/// <summary>
/// The T800 family macro library: sixteen slots, written page by page and read
/// back to verify.
/// </summary>
public class T800KeyboardMacroService : IKeyboardMacroService
{
    private const int MaxAttempts = 3;
    private const int RetryDelayMs = 100;

    /// <summary>
    /// Between consecutive commands on one port.
    /// </summary>
    private const int InterPacketDelayMs = 20;

    /// <summary>
    /// After the page writes, before reading the library back. Without it the
    /// read-back can be the old bytes and every write looks rejected.
    /// </summary>
    private const int PostWriteSettleMs = 300;

    private readonly HidDevice _device;
    private readonly ILogger? _logger;
    private readonly string _tag;

    public T800KeyboardMacroService(
        HidDevice device,
        string modelName,
        ILogger? logger = null)
    {
        _device = device ?? throw new ArgumentNullException(nameof(device));
        _logger = logger;
        _tag = "MACRO " + modelName;
    }

    /// <inheritdoc />
    public async Task<bool> UploadMacrosAsync(
        IReadOnlyList<MacroLibraryEntry> entries, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entries);

        _logger?.LogInformation(
            "[{Tag}] UploadMacros count={Count} on {Path}", _tag, entries.Count, _device.DevicePath);

        using var gate = await DeviceGate.AcquireAsync(_device.DevicePath, cancellationToken)
            .ConfigureAwait(false);
        try
        {
            return await Task.Run(
                () => UploadWithRetry(entries, cancellationToken),
                CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "[{Tag}] macro upload failed on {Path}", _tag, _device.DevicePath);
            return false;
        }
    }

    // ============================================================ one attempt

    private bool UploadWithRetry(IReadOnlyList<MacroLibraryEntry> entries, CancellationToken cancellationToken)
    {
        // Encoding happens once outside the loop, so every retry sends identical bytes.
        var blobs = EncodeLibrary(entries);

        for (var attempt = 1; attempt <= MaxAttempts; attempt++)
        {
            if (cancellationToken.IsCancellationRequested) return false;

            if (attempt > 1)
            {
                _logger?.LogInformation("[{Tag}] upload retry {Attempt}/{Max}", _tag, attempt, MaxAttempts);
                Thread.Sleep(RetryDelayMs);
            }

            try
            {
                // usedSlots is capped at 16 to match EncodeLibrary, so surplus entries are neither
                // written nor verified.
                var outcome = UploadOnce(blobs, usedSlots: Math.Min(entries.Count, blobs.Length), cancellationToken);
                if (outcome == UploadOutcome.Verified) return true;

                // The firmware answered but kept different bytes — the same upload
                // would be refused the same way again.
                if (outcome == UploadOutcome.Rejected) return false;
            }
            catch (IOException ex)
            {
                _logger?.LogWarning("[{Tag}] upload I/O error on {Path}: {Msg}",
                    _tag, _device.DevicePath, ex.Message);
            }
            catch (TimeoutException)
            {
                _logger?.LogWarning("[{Tag}] upload timed out on {Path}", _tag, _device.DevicePath);
            }
        }

        return false;
    }

    private UploadOutcome? UploadOnce(
        byte[][] blobs, int usedSlots, CancellationToken cancellationToken)
    {
        // A failed open or a cancellation returns null, which the retry loop treats like a
        // transport fault and tries again, unless cancellation stops the loop.
        if (!WriteLibrary(blobs, cancellationToken)) return null;
        if (cancellationToken.IsCancellationRequested) return null;

        Thread.Sleep(PostWriteSettleMs);
        return VerifyLibrary(blobs, usedSlots, cancellationToken);
    }

    /// <summary>
    /// Every library slot's blob, padded with empties to the full sixteen slots.
    ///
    /// <para>Untouched slots are sent empty rather than omitted, which clears
    /// deleted macros and keeps the layout fixed.</para>
    /// </summary>
    private byte[][] EncodeLibrary(IReadOnlyList<MacroLibraryEntry> entries)
    {
        var blobs = new byte[16][];
        var count = Math.Min(entries.Count, blobs.Length);

        var dropped = 0;
        var truncated = 0;
        for (var i = 0; i < blobs.Length; i++)
        {
            if (i >= count)
            {
                // Slots beyond the supplied entries get an empty blob, so a shorter library
                // overwrites older macros instead of leaving them.
                blobs[i] = Ry5088MacroEncoder.EmptyBlob();
                continue;
            }

            var packed = Ry5088MacroEncoder.Encode(entries[i]);
            blobs[i] = packed.Blob;
            dropped += packed.DroppedEvents;
            if (packed.Truncated) truncated++;
        }

        if (entries.Count > count)
        {
            _logger?.LogWarning(
                "[{Tag}] {Skipped} macro(s) past the {Slots}-slot library skipped",
                _tag, entries.Count - count, blobs.Length);
        }

        if (dropped > 0 || truncated > 0)
        {
            _logger?.LogWarning(
                "[{Tag}] library did not fit entirely: {Dropped} unsupported event(s) dropped, {Trunc} macro(s) truncated at {Cap} events",
                _tag, dropped, truncated, Ry5088MacroEncoder.MaxEvents);
        }

        return blobs;
    }

    /// <summary>
    /// Every page of every slot, low slot first.
    ///
    /// <para>Each page is its own SET_FEATURE with the inter-packet gap behind it and
    /// no read-back. The whole library is sent rather than only the slots used, so
    /// that no tail of a previous upload is left behind.</para>
    /// </summary>
    private bool WriteLibrary(byte[][] blobs, CancellationToken cancellationToken)
    {
        if (!_device.TryOpen(out var stream))
        {
            _logger?.LogWarning("[{Tag}] TryOpen failed on {Path}", _tag, _device.DevicePath);
            return false;
        }

        using (stream)
        {
            // The counter is a byte, which is fine for sixteen slots. The same pattern would wrap
            // endlessly if the library ever reached 256 slots.
            for (byte slot = 0; slot < blobs.Length; slot++)
            {
                var blob = blobs[slot];
                // This rounds up to whole 56-byte write pages, so a 120-byte blob is sent as three
                // pages: 56, 56 and 8.
                var pages = (blob.Length + Ry5088Protocol.MacroWritePageBytes - 1) / Ry5088Protocol.MacroWritePageBytes;

                for (byte page = 0; page < pages; page++)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        _logger?.LogInformation("[{Tag}] macro write cancelled at slot {Slot} page {Page}",
                            _tag, slot, page);
                        return false;
                    }

                    var offset = page * Ry5088Protocol.MacroWritePageBytes;
                    // The last page carries only the remainder. The final-page flag below marks it
                    // so the firmware can tell where the blob ends.
                    var length = Math.Min(Ry5088Protocol.MacroWritePageBytes, blob.Length - offset);

                    var packet = Ry5088Protocol.BuildSetMacroPage(
                        slot, page, blob.AsSpan(offset, length),
                        page == pages - 1);

                    stream.SetFeature(packet);
                    Thread.Sleep(InterPacketDelayMs);
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Reads back every page of every used slot and compares byte for byte, low slot
    /// first, stopping at the first slot that does not match. Slots past the last
    /// used one are not read.
    /// </summary>
    private UploadOutcome? VerifyLibrary(byte[][] blobs, int usedSlots, CancellationToken cancellationToken)
    {
        // With no entries, every slot was written empty, and the verification read is skipped
        // entirely.
        if (usedSlots == 0)
        {
            // Clearing the library needs no read-back — the writes are the whole job.
            _logger?.LogInformation("[{Tag}] library cleared ({Slots} empty slots written)", _tag, blobs.Length);
            return UploadOutcome.Verified;
        }

        if (!_device.TryOpen(out var stream))
        {
            _logger?.LogWarning("[{Tag}] TryOpen for verify failed on {Path}", _tag, _device.DevicePath);
            return null;
        }

        using (stream)
        {
            var report = new byte[Ry5088Protocol.ReportLength];

            // Only slots that held real entries are read back. The trailing empty slots are
            // trusted from the write alone.
            for (byte slot = 0; slot < usedSlots; slot++)
            {
                var blob = blobs[slot];
                // Verify pages are 64 bytes, not the 56 used for writing, so the same 120-byte
                // blob is read back as two pages: 64 and 56.
                var pages = (blob.Length + Ry5088Protocol.ReadPageBytes - 1) / Ry5088Protocol.ReadPageBytes;

                for (byte page = 0; page < pages; page++)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        _logger?.LogInformation("[{Tag}] macro verify cancelled at slot {Slot} page {Page}",
                            _tag, slot, page);
                        return null;
                    }

                    var requestPacket = Ry5088Protocol.BuildGetMacroPage(slot, page);
                    stream.SetFeature(requestPacket);
                    Thread.Sleep(InterPacketDelayMs);

                    Array.Clear(report);
                    stream.GetFeature(report);

                    if (IsEcho(requestPacket, report))
                    {
                        _logger?.LogWarning(
                            "[{Tag}] slot {Slot} page {Page} came back as our own request — command rejected",
                            _tag, slot, page);
                        return null;
                    }

                    var offset = page * Ry5088Protocol.ReadPageBytes;
                    var length = Math.Min(Ry5088Protocol.ReadPageBytes, blob.Length - offset);

                    for (var i = 0; i < length; i++)
                    {
                        // Only the blob's own length is compared. Any padding the device returns
                        // past the blob's end is ignored.
                        if (report[1 + i] == blob[offset + i]) continue;

                        _logger?.LogError(
                            "[{Tag}] slot {Slot} read back DIFFERENT, first divergence at byte {Index}: sent={Sent} read={Read}",
                            _tag, slot, offset + i,
                            Convert.ToHexString(blob.AsSpan(offset, length)),
                            Convert.ToHexString(report.AsSpan(1, length)));
                        // A content mismatch is final. UploadWithRetry returns false without
                        // further attempts.
                        return UploadOutcome.Rejected;
                    }
                }
            }
        }

        _logger?.LogInformation("[{Tag}] macro library verified: {Used} slot(s) read back identical",
            _tag, usedSlots);
        return UploadOutcome.Verified;
    }

    private static bool IsEcho(byte[] request, byte[] reply)
    {
        // Bytes 1..8 carry the command byte and its arguments.
        for (var i = 1; i <= 8; i++)
        {
            // Both arrays must hold at least nine bytes; a shorter one would throw here.
            if (request[i] != reply[i]) return false;
        }
        return true;
    }

    /// <summary>
    /// How a write was judged.
    /// <para><c>Verified</c> = read back identical. <c>Rejected</c> = the firmware
    /// answered but kept different bytes, so retrying is pointless. A transport
    /// failure is <c>null</c> and is retried.</para>
    /// </summary>
    private enum UploadOutcome { Verified, Rejected }
}
