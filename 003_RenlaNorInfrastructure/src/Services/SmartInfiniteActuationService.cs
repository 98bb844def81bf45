/*
 * Reads and changes per-key key-travel settings on a Smart Infinite keyboard over HID. Each public
 * call takes the per-device gate, then runs one attempt through the transport's WithRetry on a
 * pool thread. Every attempt first fetches Device Info and the travel area, and stops if the board
 * reports no travel fields or a geometry that does not fit the area. Reads turn raw step counts
 * into centi-millimetre values clamped to the device ranges. Writes patch the area in memory,
 * write all of it back, pause, read it again and report success only if the device holds the
 * requested values.
 */
using System.Runtime.Versioning;
using HidSharp;
using Microsoft.Extensions.Logging;
using RenlaNor.Infrastructure.Classes;
using RenlaNor.Infrastructure.Interfaces;

namespace RenlaNor.Infrastructure.Services;

// Reads and writes the per-key travel distance (actuation point, release point, rapid trigger
// and quick press/release) on Smart Infinite keyboards through table feature reports. The
// travel area is read from table 56 (0x38) and written back whole to table 57 (0x39); every
// record carries a slot's press, release, rapid-trigger flag, quick press and quick release in
// device steps whose size in micrometres comes from Device Info.
[SupportedOSPlatform("windows")]
public class SmartInfiniteActuationService : IKeyboardActuationService
{
    /// <summary>
    /// Key passed to DeviceGate.AcquireAsync, so calls that share this path wait for each other; it
    /// also appears in log lines.
    /// </summary>
    private readonly string _devicePath;
    private readonly ILogger? _logger;
    private readonly SmartInfiniteTransport _transport;
    private readonly string _tag;

    // Pause after writing the area before reading it back for verification.
    private const int PostWriteSettleMs = 80;

    /// <summary>
    /// The transport carries up to 56 payload bytes a report; reads of the travel area go to table 56 and writes
    /// go to table 57 (see ReadArea and the WriteTable calls).
    /// </summary>
    public SmartInfiniteActuationService(HidDevice device, string modelName,
        ILogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(device);
        _devicePath = device.DevicePath;
        _logger = logger;
        // Prefix for every log line from this instance, so two boards can be told apart in the
        // log.
        _tag = $"ACT {modelName}";
        // The payload limit is fixed at SmartInfiniteProtocol.MaxPayloadLength for every transport
        // this constructor builds.
        _transport = new SmartInfiniteTransport(device, _tag, logger, SmartInfiniteProtocol.MaxPayloadLength);
    }

    // Test seam: drive the service through a supplied transport.
    internal SmartInfiniteActuationService(SmartInfiniteTransport transport, string modelName,
        ILogger? logger = null)
    {
        // Unlike the public constructor, no HidDevice is needed; the device path comes from the
        // supplied transport.
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        _devicePath = transport.DevicePath;
        _logger = logger;
        _tag = $"ACT {modelName}";
    }

    public async Task<KeyboardActuationState?> ReadAsync(CancellationToken cancellationToken = default)
    {
        // The gate is released only when the method returns, so the whole Device Info, read and
        // retry sequence runs without other gated callers on the same path.
        using var gate = await DeviceGate.AcquireAsync(_devicePath, cancellationToken).ConfigureAwait(false);
        try
        {
            // Task.Run is given CancellationToken.None, so the queued work is never skipped before
            // it starts; cancellation reaches only the inner calls that take cancellationToken.
            return await Task.Run(() => _transport.WithRetry(() => ReadOnce(cancellationToken),
                    nameof(ReadAsync), cancellationToken), CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Every failure, including cancellation, is logged and turned into null, so callers
            // never see an exception from this method.
            _logger?.LogError(ex, "[{Tag}] actuation read failed", _tag);
            return null;
        }
    }

    public async Task<bool> WriteAsync(KeyboardActuationValues values,
        CancellationToken cancellationToken = default)
    {
        _logger?.LogInformation("[{Tag}] WriteAsync {Values} on {Path}", _tag, values, _devicePath);
        using var gate = await DeviceGate.AcquireAsync(_devicePath, cancellationToken).ConfigureAwait(false);
        try
        {
            var outcome = await Task.Run(() => _transport.WithRetry(() => WriteOnce(values, cancellationToken),
                    nameof(WriteAsync), cancellationToken), CancellationToken.None)
                .ConfigureAwait(false);
            // A null outcome (unsupported board, failed write or failed read-back) and Rejected
            // both give false; only Verified gives true.
            return outcome == WriteOutcome.Verified;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "[{Tag}] actuation write failed", _tag);
            return false;
        }
    }

    public async Task<bool> WriteKeysAsync(IReadOnlyCollection<int> slots,
        KeyboardActuationValues values, CancellationToken cancellationToken = default)
    {
        // An empty slot list is refused before the gate is taken, so no device traffic occurs.
        if (slots.Count == 0)
        {
            _logger?.LogWarning("[{Tag}] WriteKeysAsync called with no slots — refusing", _tag);
            return false;
        }

        _logger?.LogInformation("[{Tag}] WriteKeysAsync {Values} for {Count} slots on {Path}",
            _tag, values, slots.Count, _devicePath);
        using var gate = await DeviceGate.AcquireAsync(_devicePath, cancellationToken).ConfigureAwait(false);
        try
        {
            var outcome = await Task.Run(() => _transport.WithRetry(() => WriteKeysOnce(slots, values, cancellationToken),
                    nameof(WriteKeysAsync), cancellationToken), CancellationToken.None)
                .ConfigureAwait(false);
            // Same mapping as WriteAsync: only a Verified outcome counts as success.
            return outcome == WriteOutcome.Verified;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "[{Tag}] per-key actuation write failed", _tag);
            return false;
        }
    }

    // ------------------------------------------------------------------ read / write

    private KeyboardActuationState? ReadOnce(CancellationToken cancellationToken) =>
        _transport.OnHandle(io =>
        {
            // A null pair means actuation cannot run on this board, and ReadAsync then returns
            // null.
            var (info, area) = ReadValidatedArea(io, cancellationToken);
            if (info is null || area is null) return null;

            var step = info.TravelStepMicrometres;
            // The area-wide values come from ReduceMajority over all records, while perKey below
            // keeps each slot's own values.
            var (press, release, rt, qp, qr) =
                SmartInfiniteTravelArea.ReduceMajority(area, info.TravelRecordBytes);
            var allSlots = SmartInfiniteTravelArea.ReadAllSlots(area, info.TravelRecordBytes);
            var perKey = new Dictionary<int, KeyboardActuationValues>(allSlots.Count);
            // Each slot's values are clamped separately, so one out-of-range record cannot leak
            // past the advertised limits.
            foreach (var (slot, s) in allSlots)
            {
                // Press/release clamp to the press range, quick press/release to the rapid-trigger range.
                perKey[slot] = new KeyboardActuationValues(
                    ClampToCentiMm(s.Press, info.PressMinSteps, info.PressMaxSteps, step),
                    ClampToCentiMm(s.Release, info.PressMinSteps, info.PressMaxSteps, step),
                    s.RapidTrigger,
                    ClampToCentiMm(s.QuickPress, info.RtMinSteps, info.RtMaxSteps, step),
                    ClampToCentiMm(s.QuickRelease, info.RtMinSteps, info.RtMaxSteps, step));
            }

            // Limits and factory defaults are converted from Device Info without clamping. Only
            // the current values go through ClampToCentiMm.
            var state = new KeyboardActuationState(
                new KeyboardActuationValues(
                    ClampToCentiMm(press, info.PressMinSteps, info.PressMaxSteps, step),
                    ClampToCentiMm(release, info.PressMinSteps, info.PressMaxSteps, step),
                    rt,
                    ClampToCentiMm(qp, info.RtMinSteps, info.RtMaxSteps, step),
                    ClampToCentiMm(qr, info.RtMinSteps, info.RtMaxSteps, step)),
                new KeyboardActuationLimits(
                    SmartInfiniteTravelArea.StepsToCentiMm(info.PressMinSteps, step),
                    SmartInfiniteTravelArea.StepsToCentiMm(info.PressMaxSteps, step),
                    SmartInfiniteTravelArea.StepsToCentiMm(info.RtMinSteps, step),
                    SmartInfiniteTravelArea.StepsToCentiMm(info.RtMaxSteps, step),
                    step,
                    new KeyboardActuationValues(
                        SmartInfiniteTravelArea.StepsToCentiMm(info.DefaultPressSteps, step),
                        SmartInfiniteTravelArea.StepsToCentiMm(info.DefaultReleaseSteps, step),
                        info.DefaultRapidTrigger,
                        SmartInfiniteTravelArea.StepsToCentiMm(info.DefaultQuickPressSteps, step),
                        SmartInfiniteTravelArea.StepsToCentiMm(info.DefaultQuickReleaseSteps, step)))) { PerKeyValues = perKey };

            _logger?.LogInformation("[{Tag}] read actuation: {Values} (step {Step} um)",
                _tag, state.Values, step);
            return state;
        });

    private WriteOutcome? WriteOnce(KeyboardActuationValues values, CancellationToken cancellationToken) =>
        _transport.OnHandle<WriteOutcome?>(io =>
        {
            // Same validity checks as every read.
            var (info, area) = ReadValidatedArea(io, cancellationToken);
            // Same early exit as ReadOnce. A null outcome here ends as false in WriteAsync.
            if (info is null || area is null) return null;

            var step = info.TravelStepMicrometres;
            // The request is converted to steps and then clamped. A press above the maximum is
            // written as PressMaxSteps, and verification compares against that clamped value, so
            // an out-of-range request can still return Verified.
            var press = Math.Clamp(
                SmartInfiniteTravelArea.CentiMmToSteps(values.PressCentiMm, step),
                info.PressMinSteps, info.PressMaxSteps);
            var release = Math.Clamp(
                SmartInfiniteTravelArea.CentiMmToSteps(values.ReleaseCentiMm, step),
                info.PressMinSteps, info.PressMaxSteps);
            var quickPress = Math.Clamp(
                SmartInfiniteTravelArea.CentiMmToSteps(values.QuickPressCentiMm, step),
                info.RtMinSteps, info.RtMaxSteps);
            var quickRelease = Math.Clamp(
                SmartInfiniteTravelArea.CentiMmToSteps(values.QuickReleaseCentiMm, step),
                info.RtMinSteps, info.RtMaxSteps);

            // Patch every slot to the request and write the whole area back.
            SmartInfiniteTravelArea.PatchAllSlots(area, info.TravelRecordBytes,
                pressSteps: press,
                releaseSteps: release,
                rapidTrigger: values.RapidTrigger,
                quickPressSteps: quickPress,
                quickReleaseSteps: quickRelease);

            _logger?.LogInformation(
                "[{Tag}] writing travel area: press={Press} release={Release} rt={Rt} qp={Qp} qr={Qr} steps, {Bytes} bytes",
                _tag, press, release, values.RapidTrigger, quickPress, quickRelease, area.Length);
            // A failed table write returns null without the pause or read-back.
            if (!_transport.WriteTable(io, SmartInfiniteProtocol.CmdWriteTravelArea, area,
                    area.Length, cancellationToken))
            {
                return null;
            }

            // See PostWriteSettleMs.
            Thread.Sleep(PostWriteSettleMs);

            // Verify from the device, never the returned area — the whole point of the read-back.
            var after = ReadArea(io, info.TravelAreaBytes, cancellationToken);
            // The read-back uses the same TravelAreaBytes size as the first read, so its records
            // line up with the bytes just written.
            if (after is null)
            {
                _logger?.LogWarning("[{Tag}] wrote the travel area but could not read it back", _tag);
                return null;
            }

            // Only the reduced values are compared here, not each record, because every slot was
            // patched to the same values.
            var verified = SmartInfiniteTravelArea.ReduceMajority(after, info.TravelRecordBytes);
            if (verified.Press != press || verified.Release != release
                || verified.RapidTrigger != values.RapidTrigger
                || verified.QuickPress != quickPress || verified.QuickRelease != quickRelease)
            {
                _logger?.LogWarning(
                    "[{Tag}] verify mismatch: wanted press={Press} release={Release} rt={Rt} qp={Qp} qr={Qr}, device has {Actual}",
                    _tag, press, release, values.RapidTrigger, quickPress, quickRelease, verified);
                // A mismatch returns Rejected rather than null. Both make WriteAsync return false.
                return WriteOutcome.Rejected;
            }

            _logger?.LogInformation("[{Tag}] travel area verified", _tag);
            return WriteOutcome.Verified;
        });

    // Per-key write: patch ONLY the slots requested, write the whole area back, verify every patched
    // slot read back at the requested values and every other slot kept its bytes.
    private WriteOutcome? WriteKeysOnce(IReadOnlyCollection<int> slots,
        KeyboardActuationValues values, CancellationToken cancellationToken) =>
        _transport.OnHandle<WriteOutcome?>(io =>
        {
            var (info, area) = ReadValidatedArea(io, cancellationToken);
            if (info is null || area is null) return null;

            // Anything outside the device's own slot count is not a device slot — skip it rather
            // than corrupting the area.
            var targets = new List<int>(slots.Count);
            foreach (var s in slots)
            {
                // Slots outside 0..TravelSlots-1 are dropped. With TravelSlots 80, a request for
                // {-1, 3, 200} patches only slot 3.
                if (s < 0 || s >= info.TravelSlots) continue;
                targets.Add(s);
            }
            // When every requested slot was out of range, nothing is written and the result is
            // Rejected.
            if (targets.Count == 0)
            {
                _logger?.LogWarning(
                    "[{Tag}] no requested slot exists on this board (slots 0..{Max}) — refusing",
                    _tag, info.TravelSlots - 1);
                return WriteOutcome.Rejected;
            }

            var step = info.TravelStepMicrometres;
            // Clamping follows the same rules as WriteOnce: press and release use the press range,
            // quick press and quick release use the rapid-trigger range.
            var press = Math.Clamp(
                SmartInfiniteTravelArea.CentiMmToSteps(values.PressCentiMm, step),
                info.PressMinSteps, info.PressMaxSteps);
            var release = Math.Clamp(
                SmartInfiniteTravelArea.CentiMmToSteps(values.ReleaseCentiMm, step),
                info.PressMinSteps, info.PressMaxSteps);
            var quickPress = Math.Clamp(
                SmartInfiniteTravelArea.CentiMmToSteps(values.QuickPressCentiMm, step),
                info.RtMinSteps, info.RtMaxSteps);
            var quickRelease = Math.Clamp(
                SmartInfiniteTravelArea.CentiMmToSteps(values.QuickReleaseCentiMm, step),
                info.RtMinSteps, info.RtMaxSteps);

            // The copy must be taken before PatchSlots changes the area, because it is the
            // baseline for the unpatched-slot check after the write.
            var before = (byte[])area.Clone();
            // The request is applied only to the filtered targets. The whole area, including
            // untouched slots, is still written back below.
            SmartInfiniteTravelArea.PatchSlots(area, info.TravelRecordBytes, targets, press, release,
                values.RapidTrigger, quickPress, quickRelease);

            _logger?.LogInformation(
                "[{Tag}] writing travel area for {Count} slots: press={Press} release={Release} rt={Rt} qp={Qp} qr={Qr} steps",
                _tag, targets.Count, press, release, values.RapidTrigger, quickPress, quickRelease);
            // A failed table write gives null, and WriteKeysAsync then returns false.
            if (!_transport.WriteTable(io, SmartInfiniteProtocol.CmdWriteTravelArea, area,
                    area.Length, cancellationToken))
            {
                return null;
            }

            // See PostWriteSettleMs.
            Thread.Sleep(PostWriteSettleMs);

            // The read-back must come from the device. The local area already holds the patched
            // values and would always match.
            var after = ReadArea(io, info.TravelAreaBytes, cancellationToken);
            if (after is null)
            {
                _logger?.LogWarning("[{Tag}] wrote the travel area but could not read it back", _tag);
                return null;
            }

            // Verify every patched slot at the requested value...
            var patched = new HashSet<int>(targets);
            // Each target is checked on its own, and the first slot that differs ends the check
            // with Rejected.
            foreach (var slot in targets)
            {
                // Duplicate slots in the request are checked more than once here, while the
                // HashSet above collapses them for the next loop.
                var v = SmartInfiniteTravelArea.ReadSlot(after, info.TravelRecordBytes, slot);
                if (v.Press != press || v.Release != release
                    || v.RapidTrigger != values.RapidTrigger
                    || v.QuickPress != quickPress || v.QuickRelease != quickRelease)
                {
                    _logger?.LogWarning(
                        "[{Tag}] verify mismatch on slot {Slot}: wanted press={Press} release={Release} rt={Rt} qp={Qp} qr={Qr}, device has {Actual}",
                        _tag, slot, press, release, values.RapidTrigger, quickPress, quickRelease, v);
                    return WriteOutcome.Rejected;
                }
            }
            // ...and every unpatched slot byte-identical to before, so the write truly only
            // touched the keys we asked for.
            var recordBytes = info.TravelRecordBytes;
            // Each slot is compared with its pre-write bytes. With an 8-byte record, slot 3 is
            // bytes 24 to 31 of both arrays.
            for (var s = 0; s < info.TravelSlots; s++)
            {
                // Patched slots are skipped because their bytes are meant to differ, and their
                // values were checked in the loop above.
                if (patched.Contains(s)) continue;
                var beforeSpan = before.AsSpan(s * recordBytes, recordBytes);
                var afterSpan = after.AsSpan(s * recordBytes, recordBytes);
                // Any change in a slot that was not requested makes the whole write Rejected.
                if (!beforeSpan.SequenceEqual(afterSpan))
                {
                    _logger?.LogWarning(
                        "[{Tag}] verify mismatch: unpatched slot {Slot} changed across the write", _tag, s);
                    return WriteOutcome.Rejected;
                }
            }

            _logger?.LogInformation("[{Tag}] per-key travel area verified", _tag);
            return WriteOutcome.Verified;
        });

    // ------------------------------------------------------------------ helpers

    private enum WriteOutcome { Verified, Rejected }

    /// <summary>
    /// The step count is clamped before conversion. With a range of 2..40 steps, a raw 55 is
    /// converted as 40 and a raw 0 as 2.
    /// </summary>
    private static int ClampToCentiMm(int steps, int minSteps, int maxSteps, int stepMicrometres) =>
        SmartInfiniteTravelArea.StepsToCentiMm(Math.Clamp(steps, minSteps, maxSteps), stepMicrometres);

    // Device Info + travel-area fetch on a live handle, then the validity gates. Returns
    // (null, null) whenever actuation cannot run on this board — missing travel fields,
    // an unreadable area or an incoherent geometry.
    private (SmartInfiniteDeviceInfo? Info, byte[]? Area) ReadValidatedArea(ISmartInfiniteIo io,
        CancellationToken cancellationToken)
    {
        // A null Device Info stops the chain at once, before any travel-area request.
        var info = _transport.ReadDeviceInfo(io);
        if (info is null) return (null, null);

        // The full Device Info is logged on each attempt, before the support checks below.
        _logger?.LogInformation("[{Tag}] device info: {Info}", _tag, info);
        // No travel fields in Device Info at all.
        if (info.TravelSlots == 0 || info.TravelStepMicrometres == 0)
        {
            _logger?.LogInformation(
                "[{Tag}] no magnetic travel fields in Device Info — actuation unsupported: {Info}",
                _tag, info);
            // Either field at zero makes this board unsupported, and no area is requested.
            return (null, null);
        }

        // The requested size comes from Device Info, so the geometry check below compares what the
        // device advertised with what it returned.
        var area = ReadArea(io, info.TravelAreaBytes, cancellationToken);
        if (area is null)
        {
            _logger?.LogWarning("[{Tag}] travel-area read failed on {Path}", _tag, _devicePath);
            return (null, null);
        }

        // A device advertising a geometry that does not fit the area it returned must not be
        // actuatable.
        if (!SmartInfiniteTravelArea.ValidateGeometry(info, area.Length))
        {
            _logger?.LogError(
                "[{Tag}] travel geometry is incoherent (slots={Slots} record={Record} B step={Step} um press {PMin}..{PMax} rt {RMin}..{RMax}) — refusing actuation on this board",
                _tag, info.TravelSlots, info.TravelRecordBytes, info.TravelStepMicrometres,
                info.PressMinSteps, info.PressMaxSteps, info.RtMinSteps, info.RtMaxSteps);
            // An incoherent geometry is logged as an error, not a warning, and gives the same
            // (null, null) as an unsupported board.
            return (null, null);
        }

        return (info, area);
    }

    /// <summary>
    /// dataSize is passed both as the request size and as the expected size, so the transport is
    /// asked for exactly TravelAreaBytes bytes.
    /// </summary>
    private byte[]? ReadArea(ISmartInfiniteIo io, int dataSize, CancellationToken cancellationToken) =>
        _transport.ReadTable(io, SmartInfiniteProtocol.CmdReadTravelArea, dataSize, dataSize,
            cancellationToken);
}
