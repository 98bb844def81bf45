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
/// Macro library service for the SmartInfinite keyboard family. Handle management and
/// retry-on-I/O-error come from <see cref="SmartInfiniteTransport"/>.
/// </summary>
public class SmartInfiniteMacroService : IKeyboardMacroService
{
    /// <summary>
    /// Outcome of one upload attempt. <see cref="Verified"/> is the only success;
    /// <see cref="Rejected"/> means the device refused the library or read it back different.
    /// </summary>
    private enum UploadOutcome
    {
        Verified,
        Rejected
    }

    /// <summary>
    /// Result of the write half of one upload attempt: either a refusal, or the packed
    /// library that was written and must now be verified.
    /// </summary>
    private readonly record struct WriteSessionResult(
        bool Refused, SmartInfiniteMacroEncoder.PackResult Packed);

    // Let the board commit the library before it is read back on a fresh handle.
    private const int PostWriteSettleMs = 80;

    // Number of bytes of each side logged around the first divergence.
    private const int DivergenceLogWindow = 32;

    private readonly string _devicePath;
    private readonly ILogger? _logger;
    private readonly string _tag;
    private readonly SmartInfiniteTransport _transport;

    public SmartInfiniteMacroService(
        HidDevice device, string modelName, ILogger? logger = null, int maxPayload = SmartInfiniteProtocol.MaxPayloadLength)
    {
        ArgumentNullException.ThrowIfNull(device);
        _devicePath = device.DevicePath;
        // A blank model name falls back to the family name so log lines always carry a prefix.
        _tag = string.IsNullOrWhiteSpace(modelName) ? "SmartInfinite" : modelName;
        _logger = logger;

        // Keep every generated report within a 64-byte HID output report.
        _transport = new SmartInfiniteTransport(device, _tag, logger, maxPayload);
    }

    internal SmartInfiniteMacroService(SmartInfiniteTransport transport, string modelName, ILogger? logger = null)
    {
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        _devicePath = transport.DevicePath;
        _tag = string.IsNullOrWhiteSpace(modelName) ? "SmartInfinite" : modelName;
        _logger = logger;
    }

    public async Task<bool> UploadMacrosAsync(
        IReadOnlyList<MacroLibraryEntry> entries,
        CancellationToken cancellationToken = default)
    {
        if (entries == null)
            throw new ArgumentNullException(nameof(entries));

        _logger?.LogInformation(
            "[{Tag}] UploadMacros count={Count} on {Path}", _tag, entries.Count, _devicePath);

        using var gate = await DeviceGate.AcquireAsync(_devicePath, cancellationToken)
            .ConfigureAwait(false);

        try
        {
            var outcome = await Task.Run(() => _transport.WithRetry(
                () => UploadOnce(entries, cancellationToken),
                "UploadMacrosAsync", cancellationToken), CancellationToken.None)
                .ConfigureAwait(false);

            // The attempt bodies return null both for lost I/O and for cancellation. If no outcome
            // arrived and the token is cancelled, cancellation is raised instead of being reported
            // as a plain failure.
            if (outcome == null)
                cancellationToken.ThrowIfCancellationRequested();

            return outcome == UploadOutcome.Verified;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "[{Tag}] macro upload failed on {Path}", _tag, _devicePath);
            return false;
        }
    }

    /// <summary>
    /// One attempt: write the library on its own handle, let the device settle, then read it
    /// back on a fresh handle and compare it with what was sent.
    /// </summary>
    private UploadOutcome? UploadOnce(
        IReadOnlyList<MacroLibraryEntry> entries, CancellationToken cancellationToken)
    {
        // The write and the verify use separate handles. Reading back on a fresh connection shows
        // what the device stored, not what a live session echoes.
        var session = _transport.OnHandle(io => WriteSession(io, entries, cancellationToken));

        if (session == null)
            return null; // lost write — transport's retry budget decides

        // A refusal is returned as Rejected, a definite answer, so the transport does not retry it
        // the way it retries a null.
        if (session.Value.Refused)
            return UploadOutcome.Rejected;

        if (cancellationToken.IsCancellationRequested)
            return null; // abandon before the re-read instead of wasting a settle delay

        Thread.Sleep(PostWriteSettleMs);

        // The verify compares against this exact packed buffer, so repacking is never needed and
        // the window size cannot differ between write and read.
        var packed = session.Value.Packed;

        return _transport.OnHandle(io => VerifySession(io, packed, cancellationToken));
    }

    /// <summary>
    /// One handle's write of the library, returning null when Device Info could not be read
    /// or the write did not complete, and a refusal when the device reports no macro space.
    /// </summary>
    private WriteSessionResult? WriteSession(
        ISmartInfiniteIo io, IReadOnlyList<MacroLibraryEntry> entries, CancellationToken cancellationToken)
    {
        var info = _transport.ReadDeviceInfo(io);

        if (info == null)
        {
            _logger?.LogWarning("[{Tag}] refusing to upload: Device Info could not be read", _tag);
            return null;
        }

        _logger?.LogInformation("[{Tag}] device info: {Info}", _tag, info);

        if (info.MacroBytes <= 0)
        {
            // A nonsense size would zero the packer's window and discard every event without
            // touching the device. Refuse it.
            _logger?.LogError(
                "[{Tag}] refusing to upload: the firmware reports {Bytes} bytes of macro " +
                "space. Writes would be acknowledged and discarded. Device info: {Info}",
                _tag, info.MacroBytes, info);

            return new WriteSessionResult(Refused: true, default);
        }

        // Entries are packed to fit the reported macro space. Anything that does not fit is
        // dropped, truncated or skipped, and the warning below reports the counts.
        var packed = SmartInfiniteMacroEncoder.EncodePacked(entries, info.MacroBytes);

        _logger?.LogInformation(
            "[{Tag}] packed library dataLen={Len} of the {Space}-byte macro region",
            _tag, packed.DataLen, info.MacroBytes);

        if (packed.HasDiscards)
        {
            _logger?.LogWarning(
                "[{Tag}] library did not fit entirely: {Mouse} mouse event(s) dropped, " +
                "{Trunc} macro(s) truncated at {Cap} events, {Skipped} macro(s) skipped",
                _tag, packed.DroppedMouseEvents, packed.TruncatedMacros,
                SmartInfiniteMacroEncoder.MaxEventsPerMacro, packed.SkippedMacros);
        }

        if (!_transport.WriteTable(
                io, SmartInfiniteProtocol.CmdWriteMacroInfo, packed.Buffer, packed.Buffer.Length,
                cancellationToken))
        {
            // write did not complete; the transport's retry decides
            return null;
        }

        return new WriteSessionResult(Refused: false, packed);
    }

    /// <summary>
    /// Fresh-handle read-back of the macro region (cmd 0x1B), compared with what was sent.
    /// Logs the first divergence, and the full region at debug level.
    /// </summary>
    private UploadOutcome? VerifySession(
        ISmartInfiniteIo io, SmartInfiniteMacroEncoder.PackResult packed, CancellationToken cancellationToken)
    {
        var total = packed.DataLen;

        // Only DataLen bytes are read and compared, not the whole macro region. Bytes past the
        // packed data are never checked.
        var verified = _transport.ReadTable(
            io, SmartInfiniteProtocol.CmdReadMacroInfo, total, total, cancellationToken);

        if (verified == null)
        {
            _logger?.LogWarning(
                "[{Tag}] could not read the macro library back (cmd 0x{Cmd:X2}); retrying the upload",
                _tag, SmartInfiniteProtocol.CmdReadMacroInfo);

            return null;
        }

        var sent = packed.Buffer.AsSpan(0, total);
        var read = verified.AsSpan(0, total);
        var result = MacroLibraryVerification.Classify(sent, read);

        if (result.Outcome == MacroVerifyOutcome.Match)
        {
            _logger?.LogInformation(
                "[{Tag}] macro library verified on a fresh handle: {Bytes} bytes read back identical",
                _tag, total);

            return UploadOutcome.Verified;
        }

        // The logged window starts up to 8 bytes before the divergence for context. For example,
        // divergence at 100 with total 110 gives start 92 and length min(32, 18) = 18. A
        // divergence below 8 clamps start to 0.
        var start = Math.Max(0, result.FirstDivergence - 8);
        var length = Math.Min(DivergenceLogWindow, total - start);

        _logger?.LogError(
            "[{Tag}] macro library read back DIFFERENT on a fresh handle, first divergence at " +
            "byte {Index}. {Verdict} window@{Start}: sent={SentWindow} read={ReadWindow}",
            _tag,
            result.FirstDivergence,
            result.Outcome == MacroVerifyOutcome.AllZero
                ? "The region is entirely ZERO — the write was acknowledged and discarded; record this log for the factory."
                : "The region holds something other than what was sent.",
            start,
            Convert.ToHexString(sent.Slice(start, length)),
            Convert.ToHexString(read.Slice(start, length)));

        // The full hex dump is built only when debug logging is on, because converting the whole
        // region to a string costs time on every mismatch.
        if (_logger != null && _logger.IsEnabled(LogLevel.Debug))
        {
            _logger.LogDebug(
                "[{Tag}] full macro region dump: sent={Sent} read={Read}",
                _tag, Convert.ToHexString(sent), Convert.ToHexString(read));
        }

        // A mismatch is final for this attempt. It is returned as Rejected rather than null, so a
        // read-back that differs is not retried.
        return UploadOutcome.Rejected;
    }
}
