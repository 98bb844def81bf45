/*
 * Reads and writes a keyboard's advanced-key configuration through a vendor transport. Each public
 * call first awaits a gate keyed by the device path. It then runs its work on the thread pool
 * inside the transport's retry and handle wrappers. Reads and writes both start from a snapshot:
 * device info, the factory and current key tables, and the advanced-key area parsed into records.
 * If the area does not parse, it is reset on the device before the snapshot is returned. Reads
 * split records into managed entries and blocked slots, while writes plan a new area and matrix
 * image, commit area then matrix, and verify both by readback.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using RenlaNor.Infrastructure;
using RenlaNor.Infrastructure.Interfaces;
using RenlaNor.Infrastructure.Classes;
using System.Threading;
using System.Threading.Tasks;

namespace RenlaNor.Infrastructure.Services;

/// <summary>
/// Advanced keys (Rapid Snap / SOCD / Mod-Tap / Toggle) over the vendor command set.
/// <para>Reads the factory table, the current key matrix and the advanced-key area;
/// writes the area first and the full matrix last, then reads both back and verifies
/// them byte-exact, trying the whole write at most <see cref="WriteAttempts"/> times.</para>
/// </summary>
public class SmartInfiniteExtendedKeysService : IKeyboardExtendedKeysService
{
    /// <summary>
    /// Pause in milliseconds after each table write, before the next packet or readback. It is
    /// applied with Thread.Sleep, so it blocks the pool thread the work runs on.
    /// </summary>
    private const int PostWriteSettleMs = 80;
    /// <summary>
    /// Number of full plan, write and verify passes in WriteOnce. Each pass re-reads the snapshot,
    /// so a second pass plans against whatever the first pass left on the board.
    /// </summary>
    private const int WriteAttempts = 2;

    /// <summary>
    /// Key passed to DeviceGate and text shown in log lines.
    /// </summary>
    private readonly string _devicePath;
    private readonly ILogger? _logger;
    /// <summary>
    /// Prefix of every log message: "EXT " followed by the model name.
    /// </summary>
    private readonly string _tag;
    /// <summary>
    /// Every device exchange goes through this transport's OnHandle, WithRetry, ReadTable and
    /// WriteTable.
    /// </summary>
    private readonly SmartInfiniteTransport _transport;

    /// <summary>
    /// Builds its own transport over the given device, sized to the protocol's maximum payload. A
    /// null device throws before any field is set.
    /// </summary>
    public SmartInfiniteExtendedKeysService(
        HidSharp.HidDevice device,
        string modelName,
        ILogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(device);
        _devicePath = device.DevicePath;
        _logger = logger;
        _tag = "EXT " + modelName;
        _transport = new SmartInfiniteTransport(device, _tag, logger, SmartInfiniteProtocol.MaxPayloadLength);
    }

    /// <summary>
    /// Transport injection: the caller owns the <see cref="SmartInfiniteTransport"/>;
    /// the device path is taken from it. <c>modelName</c> is the log tag suffix only.
    /// </summary>
    internal SmartInfiniteExtendedKeysService(SmartInfiniteTransport transport, string modelName, ILogger? logger = null)
    {
        // A null transport throws here, so _transport is set in both constructors before any
        // method can use it.
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        _devicePath = transport.DevicePath;
        _logger = logger;
        _tag = "EXT " + modelName;
    }

    // ------------------------------------------------------------------ read

    public async Task<ExtendedKeysReadResult> ReadAsync(CancellationToken cancellationToken = default)
    {
        // Awaited before any device traffic and released by the using at method exit, after the
        // catch below has run.
        using var gate = await DeviceGate.AcquireAsync(_devicePath, cancellationToken).ConfigureAwait(false);
        try
        {
            // Task.Run gets CancellationToken.None, so the queued delegate starts once the gate is
            // held; the caller's token goes to WithRetry and ReadOnce instead. A null result from
            // the pass becomes Failed.
            return await Task.Run(
                () => _transport.WithRetry(() => ReadOnce(cancellationToken), nameof(ReadAsync), cancellationToken),
                CancellationToken.None).ConfigureAwait(false) ?? ExtendedKeysReadResult.Failed;
        }
        catch (Exception ex)
        {
            // Any exception, cancellation included, ends here and is returned as Failed rather
            // than thrown.
            _logger?.LogError(ex, "[{Tag}] extended-keys read failed", _tag);
            return ExtendedKeysReadResult.Failed;
        }
    }

    /// <summary>
    /// One read pass on the transport's handle. It returns Unsupported when the snapshot says the
    /// board cannot take advanced keys, null when a read failed, and otherwise the decoded state.
    /// </summary>
    private ExtendedKeysReadResult? ReadOnce(CancellationToken cancellationToken) => _transport.OnHandle(io =>
    {
        var (snapshotOutcome, snapshot) = ReadSnapshot(io, cancellationToken);
        if (snapshot == null)
            return snapshotOutcome == SnapshotOutcome.Unsupported ? ExtendedKeysReadResult.Unsupported : null;

        var entries = new List<ExtendedKeyEntry>();
        var blocked = new List<int>();
        var areaUsed = 0;
        foreach (var record in snapshot.Records)
        {
            // Every record's length counts, managed or not, so free space is only space no record
            // occupies. For example, a 256-byte area holding records of 12 and 20 bytes reports
            // 224 bytes free.
            areaUsed += record.Length;

            // Only a record that decodes back into a managed entry is ours; every other
            // record is foreign firmware data: it stays in the area and its slots are
            // not offered to the caller.
            var entry = IsManagedRecord(record) ? TryDecodeManaged(record) : null;
            if (entry == null)
            {
                // Each slot a foreign record points from is added, so the caller sees those keys
                // as unavailable.
                blocked.AddRange(record.Slots);
                continue;
            }

            entries.Add(entry);
        }

        var areaTotal = snapshot.Info.AdvancedKeyAreaBytes;
        // FreeBytes is the total minus areaUsed. Repaired passes on whether ReadSnapshot had to
        // reset the area during this read.
        var state = new ExtendedKeysState(entries, areaTotal / 8, blocked, areaTotal, areaTotal - areaUsed,
            snapshot.Repaired);
        _logger?.LogInformation(
            "[{Tag}] read extended keys: {Managed} managed, {Blocked} blocked slot(s), {Free}/{Area} bytes free",
            _tag, entries.Count, blocked.Count, state.FreeBytes, areaTotal);
        return ExtendedKeysReadResult.Read(state);
    });

    // ------------------------------------------------------------------ write

    public async Task<ExtendedKeysWriteResult?> WriteAsync(
        IReadOnlyList<ExtendedKeyEntry> desired, CancellationToken cancellationToken = default)
    {
        // A null list throws to the caller before the gate is taken; it is not turned into a null
        // result.
        ArgumentNullException.ThrowIfNull(desired);
        _logger?.LogInformation("[{Tag}] WriteAsync {Count} managed record(s) on {Path}", _tag, desired.Count, _devicePath);
        using var gate = await DeviceGate.AcquireAsync(_devicePath, cancellationToken).ConfigureAwait(false);
        try
        {
            // As in ReadAsync, the pool task ignores cancellation. The token reaches WriteOnce,
            // which checks it before the first packet and passes it to the reads.
            return await Task.Run(
                () => _transport.WithRetry(() => WriteOnce(desired, cancellationToken), nameof(WriteAsync), cancellationToken),
                CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Any exception gives null, the same value WriteOnce returns for a failed device read
            // or write, so the result alone does not tell the two apart.
            _logger?.LogError(ex, "[{Tag}] extended-keys write failed", _tag);
            return null;
        }
    }

    /// <summary>
    /// Returns Verified after a byte-exact readback. It returns Rejected when the board is
    /// unsupported, the plan is refused or every attempt fails verification, and null when a device
    /// read or write fails or the write is cancelled before it starts.
    /// </summary>
    private ExtendedKeysWriteResult? WriteOnce(
        IReadOnlyList<ExtendedKeyEntry> desired, CancellationToken cancellationToken) => _transport.OnHandle(io =>
    {
        for (var attempt = 1; attempt <= WriteAttempts; attempt++)
        {
            // A fresh snapshot each attempt: a failed verification may have left the board partly
            // changed, and the retry plans against that state, not the first snapshot.
            var (snapshotOutcome, snapshot) = ReadSnapshot(io, cancellationToken);
            if (snapshot == null)
                return snapshotOutcome == SnapshotOutcome.Unsupported ? ExtendedKeysWriteResult.Rejected : (ExtendedKeysWriteResult?)null;

            // PlanWrite logs its own reason. A null plan means the request does not fit this
            // board, so the method stops at once instead of trying again.
            var plan = PlanWrite(snapshot, desired);
            if (plan == null)
                return ExtendedKeysWriteResult.Rejected;

            (var area, var matrix, var placed) = plan.Value;
            _logger?.LogInformation(
                "[{Tag}] writing advanced-key area ({AreaBytes} B, {Records} record(s)) then the full {MatrixBytes}-byte matrix (attempt {Attempt}/{Attempts})",
                _tag, area.Length, placed.Count, SmartInfiniteProtocol.KeyMatrixTableSize, attempt, WriteAttempts);
            // Cancellation is checked only here and only on the first attempt. Once packets go
            // out, both writes run with CancellationToken.None, so a cancel cannot stop between
            // the area and the matrix.
            if (attempt == 1 && cancellationToken.IsCancellationRequested)
            {
                _logger?.LogInformation("[{Tag}] extended-keys write cancelled before the first packet — nothing written", _tag);
                return null;
            }

            // In order: the records exist before anything points at them, and the
            // matrix goes last.
            if (!_transport.WriteTable(io, SmartInfiniteProtocol.CmdWriteAdvancedKeyArea, area, area.Length, CancellationToken.None))
                return null;
            // The pause separates the area write from the matrix write whose pointers refer into
            // it.
            Thread.Sleep(PostWriteSettleMs);
            // The whole table is written, not just the changed slots, so slots the plan left alone
            // are rewritten with their current values.
            if (!_transport.WriteTable(io, SmartInfiniteProtocol.CmdSetKeyInfo, matrix, SmartInfiniteProtocol.KeyMatrixTableSize, CancellationToken.None))
                return null;
            Thread.Sleep(PostWriteSettleMs);

            // Verify the readback against what was just committed — byte-exact.
            var areaAfter = ReadArea(io, snapshot.Info, cancellationToken);
            var matrixAfter = ReadTable(io, SmartInfiniteProtocol.CmdReadKeyInfo, snapshot.Info, cancellationToken);
            if (areaAfter == null || matrixAfter == null)
            {
                _logger?.LogWarning("[{Tag}] wrote both regions but could not read them back", _tag);
                return null;
            }

            // On a mismatch, VerifyWrite has already logged the first differing record or slot,
            // and the loop starts another pass with a new snapshot.
            if (VerifyWrite(snapshot.Info, placed, areaAfter, matrix, matrixAfter))
            {
                _logger?.LogInformation("[{Tag}] extended keys verified: {Count} managed record(s)", _tag, desired.Count);
                return ExtendedKeysWriteResult.Verified;
            }
        }

        // Reached only after every pass wrote both regions and read them back without a match.
        _logger?.LogWarning("[{Tag}] extended-keys write did not verify after {Attempts} attempts — rejecting", _tag, WriteAttempts);
        return ExtendedKeysWriteResult.Rejected;
    });

    /// <summary>
    /// Readback proof of a committed write: every placed record reads back byte-exact
    /// at its area offset, and every matrix slot matches what was committed.
    /// </summary>
    private bool VerifyWrite(
        SmartInfiniteDeviceInfo info,
        IReadOnlyList<(byte[] Record, int Offset)> records, byte[] areaAfter, byte[] matrix, byte[] matrixAfter)
    {
        // Checks every placed record, carried foreign ones included, at the offset BuildArea gave
        // it. Bytes between or after records are not compared.
        foreach (var (bytes, offset) in records)
        {
            if (!areaAfter.AsSpan(offset, bytes.Length).SequenceEqual(bytes))
            {
                _logger?.LogWarning(
                    "[{Tag}] verify mismatch: record at 0x{Offset:X4} reads back as {Actual}, wanted {Wanted}",
                    _tag, offset, Convert.ToHexString(areaAfter, offset, bytes.Length), Convert.ToHexString(bytes));
                return false;
            }
        }

        // Slot values are compared through ReadSlot for slots 0 to MatrixSlots-1, not as raw
        // buffers.
        for (var slot = 0; slot < info.MatrixSlots; slot++)
        {
            // The expected value comes from the image just written, not from the snapshot, so the
            // check shows the device took the new plan.
            var wanted = SmartInfiniteProtocol.ReadSlot(matrix, slot);
            var actual = SmartInfiniteProtocol.ReadSlot(matrixAfter, slot);
            if (actual != wanted)
            {
                _logger?.LogWarning(
                    "[{Tag}] verify mismatch: slot {Slot} wanted {Wanted}, device has {Actual}", _tag, slot, wanted, actual);
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Validate the caller's entries and the existing advanced keys, and build the new
    /// advanced-key area plus the new full matrix image together. Every matrix slot an
    /// entry names must be a plain key in the factory table and not owned by any
    /// advanced-key record this build does not manage. On any violation nothing is written.
    /// </summary>
    private (byte[] AreaImage, byte[] MatrixImage, IReadOnlyList<(byte[] Record, int Offset)> Placed)? PlanWrite(
        BoardSnapshot snapshot, IReadOnlyList<ExtendedKeyEntry> desired)
    {
        var info = snapshot.Info;

        // Every existing record that is not managed is carried over byte for byte and
        // still owns its slots.
        var carried = snapshot.Records.Where(r => !IsManagedRecord(r)).ToList();
        var carriedSlots = new HashSet<int>(carried.SelectMany(r => r.Slots));

        var encoded = new List<byte[]>(desired.Count);
        var claimed = new HashSet<int>();
        foreach (var entry in desired)
        {
            // An entry's slots are Slot1 alone, or both slots when IsPair. Each slot goes through
            // the checks below in order, and the first failure refuses the whole write.
            foreach (var slot in entry.IsPair ? new[] { entry.Slot1, entry.Slot2 } : new[] { entry.Slot1 })
            {
                // The range is checked before ReadSlot indexes the factory table at that slot.
                if (slot < 0 || slot >= info.MatrixSlots)
                    return Reject($"slot {slot} is outside this board's {info.MatrixSlots}-slot matrix");

                var record = SmartInfiniteProtocol.ReadSlot(snapshot.Factory, slot);
                if (record.IsFn)
                    return Reject($"slot {slot} is FN");
                if (SmartInfiniteAdvancedKeyArea.KeyCodeFromRecord(record) == null)
                    return Reject($"slot {slot} is not a plain key in the factory table");
                // Slots of managed records are not in carriedSlots, so new entries may reuse or
                // move them; only foreign slots are off limits.
                if (carriedSlots.Contains(slot))
                    return Reject($"slot {slot} is owned by an advanced-key record this build does not manage");
                // claimed spans all entries, so a slot used in two entries, or as both halves of
                // one pair, is refused.
                if (!claimed.Add(slot))
                    return Reject($"slot {slot} appears in two entries");
            }

            // Called only after every slot of the entry passed the checks above; the encoder
            // checks the fields specific to the mode.
            var payload = TryEncodeManaged(entry, snapshot.Factory, out var reason);
            if (payload == null)
                return Reject(reason ?? "encoder refused the entry");
            encoded.Add(payload);
        }

        // Order matters here. Encoded entries come first in desired order, then carried records,
        // so offsets[i] belongs to desired[i] and carried record i sits at offsets[encoded.Count +
        // i]. With two entries and one carried record, the carried record's offset is offsets[2].
        var records = new List<byte[]>(encoded.Count + carried.Count);
        records.AddRange(encoded);
        records.AddRange(carried.Select(r => r.Bytes));

        // BuildArea packs the records into a buffer of the area size and returns each record's
        // offset, or null when they do not fit. Carried records may therefore land at new offsets.
        var built = SmartInfiniteAdvancedKeyArea.BuildArea(records, info.AdvancedKeyAreaBytes);
        if (built == null)
            return Reject($"the rebuilt area does not fit the {info.AdvancedKeyAreaBytes}-byte storage area");

        (var area, var offsets) = built.Value;

        // Working copy of the current table. Slots not patched below keep their present values.
        var matrix = (byte[])snapshot.Current.Clone();
        // Clear every managed record's slots down to the factory backing before
        // laying down the new records, so leftover pointers from removed records vanish.
        foreach (var record in snapshot.Records.Where(IsManagedRecord))
            foreach (var slot in record.Slots)
                SmartInfiniteProtocol.PatchSlot(matrix, slot, SmartInfiniteProtocol.ReadSlot(snapshot.Factory, slot));

        // Each desired entry's slots get a pointer record built from the mode byte and its new
        // offset, and a pair's two slots get the same pointer. A slot cleared above and reused
        // here ends up holding the new pointer.
        for (var i = 0; i < desired.Count; i++)
        {
            var entry = desired[i];
            var record = SmartInfiniteAdvancedKeyArea.PointerRecord((byte)entry.Mode, offsets[i]);
            SmartInfiniteProtocol.PatchSlot(matrix, entry.Slot1, record);
            if (entry.IsPair)
                SmartInfiniteProtocol.PatchSlot(matrix, entry.Slot2, record);
        }

        // Carried records are re-pointed as well, because BuildArea may have moved them. Each
        // keeps its original type byte.
        for (var i = 0; i < carried.Count; i++)
        {
            var record = SmartInfiniteAdvancedKeyArea.PointerRecord(carried[i].Type, offsets[encoded.Count + i]);
            foreach (var slot in carried[i].Slots)
                SmartInfiniteProtocol.PatchSlot(matrix, slot, record);
        }

        // Pairs every record, encoded and carried, with its offset in the same order as records,
        // for VerifyWrite.
        var placed = new List<(byte[] Record, int Offset)>(records.Count);
        for (var i = 0; i < records.Count; i++)
        {
            placed.Add((records[i], offsets[i]));
        }

        return (area, matrix, placed);
    }

    /// <summary>
    /// Logs the reason and returns the null plan, so PlanWrite can refuse with a single return.
    /// </summary>
    private (byte[] AreaImage, byte[] MatrixImage, IReadOnlyList<(byte[] Record, int Offset)> Placed)? Reject(string reason)
    {
        _logger?.LogWarning("[{Tag}] refusing extended-keys write: {Reason}", _tag, reason);
        return null;
    }

    // ------------------------------------------------------------------ snapshot

    /// <summary>
    /// The factory table, the committed table, the advanced-key area and the records —
    /// or the reason none could be assembled. An advanced-key area that does not parse
    /// against the matrix pointers is reset.
    /// </summary>
    private (SnapshotOutcome Outcome, BoardSnapshot? Snapshot) ReadSnapshot(ISmartInfiniteIo io, CancellationToken cancellationToken)
    {
        // Missing device info counts as a read failure (Failed), not as Unsupported.
        var info = _transport.ReadDeviceInfo(io);
        if (info == null)
            return (SnapshotOutcome.Failed, null);
        _logger?.LogInformation("[{Tag}] device info: {Info}", _tag, info);
        // Boards without support stop here, before any table is read.
        if (!info.SupportsExtendedKeys)
        {
            _logger?.LogInformation(
                "[{Tag}] no advanced-key area or no remappable keys — extended keys unsupported: {Info}", _tag, info);
            return (SnapshotOutcome.Unsupported, null);
        }

        // The factory table is read first, then the current one. The first failure or implausible
        // table ends the snapshot with that table's outcome.
        var (factoryOutcome, factory) = ReadPlausibleTable(io, SmartInfiniteProtocol.CmdReadDefaultKeyInfo, info, "factory", cancellationToken);
        if (factory == null)
            return (factoryOutcome, null);
        var (currentOutcome, current) = ReadPlausibleTable(io, SmartInfiniteProtocol.CmdReadKeyInfo, info, "current", cancellationToken);
        if (current == null)
            return (currentOutcome, null);

        // There is no plausibility check on the area, so the only way it ends the snapshot is a
        // failed read, which gives Failed.
        var area = ReadArea(io, info, cancellationToken);
        if (area == null)
        {
            _logger?.LogWarning("[{Tag}] advanced-key area read failed on {Path}", _tag, _devicePath);
            return (SnapshotOutcome.Failed, null);
        }

        // ParseRecords resolves the current matrix pointers against the area; a null result means
        // the two do not agree.
        var records = SmartInfiniteAdvancedKeyArea.ParseRecords(current, info.MatrixSlots, area);
        // Incoherent area: the matrix pointers do not resolve into it, so the board's
        // advanced keys are reset and the snapshot is reported as repaired.
        if (records == null)
            return RepairIncoherentBoard(io, info, factory, current, cancellationToken);

        foreach (var record in records)
        {
            _logger?.LogInformation(
                "[{Tag}] record type=0x{Type:X2} offset=0x{Offset:X4} bytes={Bytes} slots=[{Slots}]",
                _tag, record.Type, record.Offset, Convert.ToHexString(record.Bytes), string.Join(", ", record.Slots));
        }

        // Repaired is false because the board was not changed while this snapshot was taken.
        return (SnapshotOutcome.Ok, new BoardSnapshot(info, factory, current, area, records, false));
    }

    /// <summary>
    /// Writes to the device even when called from a read. The snapshot it returns reflects the
    /// board after the reset and has Repaired set.
    /// </summary>
    private (SnapshotOutcome Outcome, BoardSnapshot? Snapshot) RepairIncoherentBoard(
        ISmartInfiniteIo io, SmartInfiniteDeviceInfo info, byte[] factory, byte[] current, CancellationToken cancellationToken)
    {
        _logger?.LogError(
            "[{Tag}] advanced-key area does not parse against the matrix pointers — resetting the advanced keys of this board", _tag);

        // Pointer slots go back to their factory backing, everything else byte for byte.
        var matrix = (byte[])current.Clone();
        // Only slots whose current type is an extended-key type are restored from the factory
        // table. All other slots, remapped ones included, keep their current bytes.
        for (var slot = 0; slot < info.MatrixSlots; slot++)
        {
            if (SmartInfiniteProtocol.IsExtendedKeyType(SmartInfiniteProtocol.ReadSlot(current, slot).Type))
                SmartInfiniteProtocol.PatchSlot(matrix, slot, SmartInfiniteProtocol.ReadSlot(factory, slot));
        }

        // Matrix first, then a blank area.
        if (!_transport.WriteTable(io, SmartInfiniteProtocol.CmdSetKeyInfo, matrix, SmartInfiniteProtocol.KeyMatrixTableSize, CancellationToken.None))
            return (SnapshotOutcome.Failed, null);
        // Here the matrix goes first, the reverse of WriteOnce, so no slot still points into the
        // area when the area is blanked.
        Thread.Sleep(PostWriteSettleMs);
        // The area is overwritten with a zero-filled buffer of the full area size.
        if (!_transport.WriteTable(io, SmartInfiniteProtocol.CmdWriteAdvancedKeyArea, new byte[info.AdvancedKeyAreaBytes], info.AdvancedKeyAreaBytes, CancellationToken.None))
            return (SnapshotOutcome.Failed, null);
        Thread.Sleep(PostWriteSettleMs);

        // The tables are re-read rather than assuming the writes took effect, so the returned
        // snapshot holds what the board reports.
        var (currentOutcome, currentAfterReset) = ReadPlausibleTable(io, SmartInfiniteProtocol.CmdReadKeyInfo, info, "current", cancellationToken);
        if (currentAfterReset == null)
            return (currentOutcome, null);
        var areaAfterReset = ReadArea(io, info, cancellationToken);
        if (areaAfterReset == null)
        {
            _logger?.LogWarning("[{Tag}] advanced-key area read failed after the reset on {Path}", _tag, _devicePath);
            return (SnapshotOutcome.Failed, null);
        }

        var recordsAfterReset = SmartInfiniteAdvancedKeyArea.ParseRecords(currentAfterReset, info.MatrixSlots, areaAfterReset);
        // A second parse failure gives Unsupported instead of Failed. ReadOnce reports this as
        // Unsupported and WriteOnce as Rejected.
        if (recordsAfterReset == null)
        {
            _logger?.LogError("[{Tag}] advanced-key area still does not parse after the reset — refusing extended keys on this board", _tag);
            return (SnapshotOutcome.Unsupported, null);
        }

        _logger?.LogWarning("[{Tag}] advanced keys reset: the board's records were unreachable and have been dropped, {Records} left", _tag, recordsAfterReset.Count);
        return (SnapshotOutcome.Ok, new BoardSnapshot(info, factory, currentAfterReset, areaAfterReset, recordsAfterReset, true));
    }

    /// <summary>Read a table region and refuse one that is not plausibly a key table.</summary>
    private (SnapshotOutcome Outcome, byte[]? Bytes) ReadPlausibleTable(
        ISmartInfiniteIo io, byte readCommand, SmartInfiniteDeviceInfo info, string name, CancellationToken cancellationToken)
    {
        var bytes = ReadTable(io, readCommand, info, cancellationToken);
        if (bytes == null)
        {
            _logger?.LogWarning("[{Tag}] {Name} table read failed on {Path}", _tag, name, _devicePath);
            return (SnapshotOutcome.Failed, null);
        }

        // IsPlausibleKeyTable also returns how many slots carry a known type, for the log. An
        // implausible table is Unsupported, so callers get Unsupported or Rejected rather than a
        // null.
        if (!SmartInfiniteProtocol.IsPlausibleKeyTable(bytes, info.MatrixSlots, out var valid))
        {
            _logger?.LogError(
                "[{Tag}] {Name} table looks misaligned ({Valid}/{Total} slots carry a known TYPE) — discarding",
                _tag, name, valid, info.MatrixSlots);
            return (SnapshotOutcome.Unsupported, null);
        }

        return (SnapshotOutcome.Ok, bytes);
    }

    /// <summary>
    /// One key-table read over the <see cref="SmartInfiniteTransport"/> vendor channel.
    /// Every failure mode is a <c>null</c> the caller reports.
    /// </summary>
    private byte[]? ReadTable(ISmartInfiniteIo io, byte readCommand, SmartInfiniteDeviceInfo info, CancellationToken cancellationToken)
        => _transport.ReadTable(io, readCommand, info.MatrixBytes, SmartInfiniteProtocol.KeyMatrixTableSize, cancellationToken);

    /// <summary>The advanced-key area, read whole.</summary>
    private byte[]? ReadArea(ISmartInfiniteIo io, SmartInfiniteDeviceInfo info, CancellationToken cancellationToken)
        => _transport.ReadTable(io, SmartInfiniteProtocol.CmdReadAdvancedKeyArea, info.AdvancedKeyAreaBytes, info.AdvancedKeyAreaBytes, cancellationToken);

    /// <summary>Managed-payload encoder for the requested mode (no eligibility here).</summary>
    private static byte[]? TryEncodeManaged(ExtendedKeyEntry entry, byte[] factory, out string? reason)
    {
        // Only a refusing branch sets reason; on success it stays null.
        reason = null;
        switch (entry.Mode)
        {
            case ExtendedKeyMode.RapidSnap:
                // Rapid Snap needs a pair with no time, no outputs and priority 0.
                if (!IsPlainPair(entry, priorityAllowed: false, out reason))
                    return null;
                // Key codes come from the factory table for both slots, so the record stores the
                // keys as shipped, not any current remap.
                var rapidSnapKeys = PairKeyCodes(entry, factory, out reason);
                if (rapidSnapKeys == null)
                    return null;
                return SmartInfiniteAdvancedKeyArea.EncodeRapidSnap(entry.Slot1, rapidSnapKeys.Value.Key1, entry.Slot2, rapidSnapKeys.Value.Key2);

            case ExtendedKeyMode.Socd:
                if (!IsPlainPair(entry, priorityAllowed: true, out reason))
                    return null;
                // The priority range 0 to 3 is enforced here and again when decoding a record.
                if (!IsSocdPriority(entry.Priority))
                {
                    reason = $"SOCD priority {entry.Priority} is not one of 0..3";
                    return null;
                }

                var socdKeys = PairKeyCodes(entry, factory, out reason);
                if (socdKeys == null)
                    return null;
                return SmartInfiniteAdvancedKeyArea.EncodeSocd(entry.Slot1, socdKeys.Value.Key1, entry.Slot2, socdKeys.Value.Key2, entry.Priority);

            case ExtendedKeyMode.ModTap:
                // Mod-Tap needs one slot and priority 0. The hold and tap outputs are converted
                // separately, and the first one to fail supplies the reason.
                if (entry.Slot2 != ExtendedKeyEntry.NoSlot || entry.Priority != 0)
                {
                    reason = "a Mod-Tap entry carries no second slot and no priority";
                    return null;
                }

                if (!IsTimeMs(entry.TimeMs))
                {
                    reason = $"Mod-Tap time {entry.TimeMs} ms is outside 0..1000";
                    return null;
                }

                var hold = OutputKeyCode(entry.HoldKey, "hold", out reason);
                if (hold == null)
                    return null;
                var tap = OutputKeyCode(entry.TapKey, "tap", out reason);
                if (tap == null)
                    return null;
                return SmartInfiniteAdvancedKeyArea.EncodeModTap(entry.TimeMs, hold.Value, tap.Value);

            case ExtendedKeyMode.Toggle:
                // Toggle uses only HoldKey as its output, so a non-empty TapKey is refused.
                if (entry.Slot2 != ExtendedKeyEntry.NoSlot || entry.Priority != 0 || !entry.TapKey.IsNone)
                {
                    reason = "a Toggle entry carries no second slot, no priority and no tap output";
                    return null;
                }

                if (!IsTimeMs(entry.TimeMs))
                {
                    reason = $"Toggle time {entry.TimeMs} ms is outside 0..1000";
                    return null;
                }

                var key = OutputKeyCode(entry.HoldKey, "toggled", out reason);
                if (key == null)
                    return null;
                return SmartInfiniteAdvancedKeyArea.EncodeToggle(entry.TimeMs, key.Value);

            // Any other mode value, including a byte cast from outside the enum, is refused.
            default:
                reason = $"mode 0x{(byte)entry.Mode:X2} is not managed by this build";
                return null;
        }
    }

    /// <summary>A pair entry carries no time, no outputs and — unless allowed — no priority.</summary>
    private static bool IsPlainPair(ExtendedKeyEntry entry, bool priorityAllowed, out string? reason)
    {
        reason = null;
        // Time 0, no hold output, no tap output, and a priority that is either allowed or 0 must
        // all hold.
        if (entry.TimeMs == 0 && entry.HoldKey.IsNone && entry.TapKey.IsNone && (priorityAllowed || entry.Priority == 0))
            return true;

        // The message names the fields that must be empty, not which one failed.
        reason = $"a {entry.Mode} entry carries no time, no outputs{(priorityAllowed ? "" : " and no priority")}";
        return false;
    }

    /// <summary>The record types this build manages: Mod-Tap, Toggle, SOCD and Rapid Snap.</summary>
    private static bool IsManagedType(byte type) => type is >= SmartInfiniteProtocol.TypeExtendedModTap and <= SmartInfiniteProtocol.TypeExtendedRapidSnap;

    /// <summary>A record is managed when its type is managed and it decodes back into an entry.</summary>
    private static bool IsManagedRecord(AdvancedKeyRecord record) => IsManagedType(record.Type) && TryDecodeManaged(record) != null;

    /// <summary>
    /// Decode a record of a managed type back into the entry it describes; <c>null</c>
    /// leaves it as raw firmware data.
    /// </summary>
    private static ExtendedKeyEntry? TryDecodeManaged(AdvancedKeyRecord record)
    {
        // Each branch needs the type byte, a successful decode, range checks, and pointer slots
        // that match what the payload names. The first branch that matches wins.
        if (record.Type == SmartInfiniteProtocol.TypeExtendedRapidSnap
            && SmartInfiniteAdvancedKeyArea.TryDecodeRapidSnap(record.Bytes, out var rapidSnap)
            && PointersNameTheSamePair(record, rapidSnap.Slot1, rapidSnap.Slot2))
        {
            return ExtendedKeyEntry.RapidSnap(rapidSnap.Slot1, rapidSnap.Slot2);
        }

        if (record.Type == SmartInfiniteProtocol.TypeExtendedSocd
            && SmartInfiniteAdvancedKeyArea.TryDecodeSocd(record.Bytes, out var socd)
            && IsSocdPriority(socd.Priority)
            && PointersNameTheSamePair(record, socd.Slot1, socd.Slot2))
        {
            return ExtendedKeyEntry.Socd(socd.Slot1, socd.Slot2, socd.Priority);
        }

        // Single-slot modes need exactly one pointing slot. The entry's slot is taken from that
        // pointer, since EncodeModTap stores no slot.
        if (record.Type == SmartInfiniteProtocol.TypeExtendedModTap
            && record.Slots.Count == 1
            && SmartInfiniteAdvancedKeyArea.TryDecodeModTap(record.Bytes, out var modTap)
            && IsTimeMs(modTap.TimeMs)
            && SmartInfiniteAdvancedKeyArea.KeyCodeToRecord(modTap.HoldCodeType, modTap.HoldCode) is { } holdRecord
            && SmartInfiniteAdvancedKeyArea.KeyCodeToRecord(modTap.TapCodeType, modTap.TapCode) is { } tapRecord)
        {
            return ExtendedKeyEntry.ModTap(record.Slots[0], modTap.TimeMs, ExtendedKeyCode.FromMatrixRecord(holdRecord), ExtendedKeyCode.FromMatrixRecord(tapRecord));
        }

        if (record.Type == SmartInfiniteProtocol.TypeExtendedToggle
            && record.Slots.Count == 1
            && SmartInfiniteAdvancedKeyArea.TryDecodeToggle(record.Bytes, out var toggle)
            && IsTimeMs(toggle.TimeMs)
            && SmartInfiniteAdvancedKeyArea.KeyCodeToRecord(toggle.CodeType, toggle.Code) is { } toggledRecord)
        {
            return ExtendedKeyEntry.Toggle(record.Slots[0], toggle.TimeMs, ExtendedKeyCode.FromMatrixRecord(toggledRecord));
        }

        // Null means the record is not managed: it is carried untouched and its slots are blocked.
        return null;
    }

    /// <summary>
    /// The match ignores order, so pointers from slots 3 and 8 match a payload naming 8 then 3. Any
    /// slot count other than two fails.
    /// </summary>
    private static bool PointersNameTheSamePair(AdvancedKeyRecord record, int slot1, int slot2) =>
        record.Slots.Count == 2 && ((record.Slots[0] == slot1 && record.Slots[1] == slot2) || (record.Slots[0] == slot2 && record.Slots[1] == slot1));

    /// <summary>
    /// Inclusive bounds: 3 passes and 4 fails.
    /// </summary>
    private static bool IsSocdPriority(int priority) => priority >= 0 && priority <= 3;

    /// <summary>
    /// Inclusive bounds: 1000 ms passes and 1001 ms fails.
    /// </summary>
    private static bool IsTimeMs(int timeMs) => timeMs >= 0 && timeMs <= 1000;

    /// <summary>The two key codes of a pair, or reject the entry if either slot is not a plain key.</summary>
    private static ((byte, byte) Key1, (byte, byte) Key2)? PairKeyCodes(ExtendedKeyEntry entry, byte[] factory, out string? reason)
    {
        reason = null;
        // Reads the factory table at both slots, which PlanWrite has already range-checked.
        var key1 = SmartInfiniteAdvancedKeyArea.KeyCodeFromRecord(SmartInfiniteProtocol.ReadSlot(factory, entry.Slot1));
        var key2 = SmartInfiniteAdvancedKeyArea.KeyCodeFromRecord(SmartInfiniteProtocol.ReadSlot(factory, entry.Slot2));
        if (key1 == null || key2 == null)
        {
            // Names whichever slot failed, checking Slot1 first.
            reason = $"slot {(key1 == null ? entry.Slot1 : entry.Slot2)} is not a plain key in the factory table";
            return null;
        }

        return (key1.Value, key2.Value);
    }

    /// <summary>
    /// An output key code: a modifier mask is only accepted with no usage, and the
    /// output must be a plain keyboard key.
    /// </summary>
    private static (byte CodeType, byte Code)? OutputKeyCode(ExtendedKeyCode output, string role, out string? reason)
    {
        reason = null;
        // A keyboard-type output with both Code1 and Code2 non-zero is refused before conversion.
        // For example, Code1 = 2 with Code2 = 4 fails, while either code alone goes on to the next
        // check.
        if (output.TypeByte == KeyMatrixRecord.KeyboardType && output.Code1 != 0 && output.Code2 != 0)
        {
            reason = $"the {role} output {output} carries both a modifier mask and a usage";
            return null;
        }

        // The output goes through a matrix record and back; a null from KeyCodeFromRecord means it
        // is not a plain key.
        var record = SmartInfiniteAdvancedKeyArea.KeyCodeFromRecord(output.ToMatrixRecord());
        if (record == null)
        {
            reason = $"the {role} output {output} is not a plain keyboard key";
            return null;
        }

        return record.Value;
    }

    /// <summary>
    /// Unsupported becomes ExtendedKeysReadResult.Unsupported on reads and Rejected on writes.
    /// Failed becomes Failed on reads and null on writes.
    /// </summary>
    private enum SnapshotOutcome
    {
        Ok,
        Unsupported,
        Failed,
    }

    /// <summary>
    /// One pass's view of the board. Patching works on a clone of Current, so the snapshot keeps
    /// the bytes as read.
    /// </summary>
    private sealed record BoardSnapshot(
        SmartInfiniteDeviceInfo Info, byte[] Factory, byte[] Current, byte[] Area, IReadOnlyList<AdvancedKeyRecord> Records,
        bool Repaired);
}
