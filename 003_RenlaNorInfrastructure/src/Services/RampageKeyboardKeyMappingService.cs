using HidSharp;
using Microsoft.Extensions.Logging;
using RenlaNor.Infrastructure.Classes;
using RenlaNor.Infrastructure.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace RenlaNor.Infrastructure.Services
{
    /// <summary>
    /// Key remapping for the Rampage keyboard over its vendor HID interface.
    ///
    /// The key matrix is read chunk by chunk with the "current" table command 0x17 (0x16 addresses
    /// the other table view), patched one slot at a time, written back with command 0x18 and then
    /// read again to verify that the slot holds the wanted record.
    /// </summary>
    public class RampageKeyboardKeyMappingService : IKeyboardKeyMappingService
    {
        // ============================================================
        // 1. CONSTRUCTION, RETRY, AND THE KEY INTERFACE
        // ============================================================

        private int _maxPayload;

        /// <summary>
        /// Four attempts in all, the first plus three retries, each after a RetryDelayMs pause, so
        /// the waits before giving up add up to 300 ms on top of the work itself.
        /// </summary>
        private const int    MaxAttempts    = 4;
        private const int    RetryDelayMs   = 100;
        /// <summary>
        /// Applies to every read and write on the stream. A reply that does not arrive within this
        /// window shows up as a TimeoutException, which ReadReply turns into null.
        /// </summary>
        private const int    StreamTimeoutMs = 500;

        /// <summary>
        /// Pause between consecutive packets of a table transfer.
        /// </summary>
        private const int    InterPacketDelayMs = 3;
        /// <summary>
        /// Pause between a completed table write and reading the table back.
        /// </summary>
        private const int    PostWriteSettleMs  = 50;

        /// <summary>
        /// The FN key's slot in the Rampage key matrix.
        /// </summary>
        private const int    RampageKeyCatalogFnSlot = 90;

        private readonly HidDevice _device;
        private readonly ILogger? _logger;

        /// <summary>
        /// maxPayload is not range-checked here, unlike in RampageKeyboardRgbService. It sets the
        /// chunk size for both the read and the write chunk lists.
        /// </summary>
        public RampageKeyboardKeyMappingService(HidDevice device, ILogger? logger = null, int maxPayload = SmartInfiniteProtocol.MaxPayloadLength)
        {
            _device  = device ?? throw new ArgumentNullException(nameof(device));
            _logger  = logger;
            _maxPayload = maxPayload;
        }

        /// <inheritdoc />
        public Task<IReadOnlyDictionary<byte, byte>?> ProbeDefaultMatrixAsync(
            int maxSlot = 128, CancellationToken cancellationToken = default)
        {
            // Returns null rather than an empty map, so callers can tell "not supported" apart
            // from "nothing found".
            _logger?.LogDebug("[KEY] Rampage does not implement the scancode probe — slots come from RampageKeyCatalog");
            return Task.FromResult<IReadOnlyDictionary<byte, byte>?>(null);
        }

        /// <inheritdoc />
        public Task<IReadOnlyDictionary<byte, byte>?> ProbeUserOverridesAsync(
            int maxSlot = 128, CancellationToken cancellationToken = default)
        {
            _logger?.LogDebug("[KEY] Rampage has no user-override layer — use ReadKeyMatrixAsync instead");
            return Task.FromResult<IReadOnlyDictionary<byte, byte>?>(null);
        }

        /// <inheritdoc />
        public async Task<IReadOnlyDictionary<byte, KeyMatrixRecord>?> ReadKeyMatrixAsync(
            int maxSlot = 128, CancellationToken cancellationToken = default)
        {
            // Holds the per-path gate for the whole read, so it cannot interleave with a remap or
            // a lighting update on the same device.
            using var gate = await DeviceGate.AcquireAsync(_device.DevicePath, cancellationToken).ConfigureAwait(false);

            // The "current" table (cmd 0x17), the same one the write path reads and verifies against.
            var table = await ReadTableAsync(SmartInfiniteProtocol.CmdReadKeyInfo, cancellationToken).ConfigureAwait(false);
            if (table is null)
            {
                _logger?.LogWarning("[KEY] Rampage key-matrix read failed on {Path}", _device.DevicePath);
                return null;
            }
            // Stops a shifted or garbled table from being parsed into bogus records. The 96 in the
            // log is the total slot count the check reports against.
            if (!RampageProtocol.IsPlausibleKeyTable(table, out var validSlots))
            {
                _logger?.LogError(
                    "[KEY] Rampage key-matrix read looks misaligned ({Valid}/{Total} slots have a known TYPE byte) — discarding",
                    validSlots, RampageProtocol.KeySlots);
                return null;
            }
            var result = RampageProtocol.ParseTable(table, maxSlot);
            _logger?.LogInformation(
                "[KEY] Rampage read key matrix: {Count} populated slots, slot 90 (FN) = {Fn}",
                result.Count,
                RampageProtocol.ReadSlot(table, RampageKeyCatalogFnSlot));
            return result;
        }

        /// <inheritdoc />
        public async Task<bool> SetKeyMappingAsync(
            byte matrixIndex, byte type, byte code1, byte code2,
            CancellationToken cancellationToken = default)
        {
            // Slots 0-127 are the addressable range. Anything higher is refused before the gate is
            // taken or the device is touched.
            if (matrixIndex >= 128)
            {
                _logger?.LogWarning("[KEY] Rampage slot {Slot} is outside the addressable range", matrixIndex);
                return false;
            }
            var wanted = new KeyMatrixRecord(type, code1, code2);
            _logger?.LogInformation("[KEY] Rampage SetKeyMapping slot={Slot} record={Record} on {Path}",
                matrixIndex, wanted, _device.DevicePath);

            // The inner Task.Run gets CancellationToken.None rather than the caller's token: the
            // read-modify-write below is a multi-packet HID transaction, and the chunk loops poll the
            // caller's token between packets themselves.
            using var gate = await DeviceGate.AcquireAsync(_device.DevicePath, cancellationToken).ConfigureAwait(false);
            try
            {
                // WithRetry treats null as failure, so the bool is boxed to true or mapped to
                // null. The whole read-modify-write, including reopening the device, is repeated
                // on a failed verify or an I/O error.
                return await Task.Run(() => WithRetry(() =>
                    ReadModifyWriteSlot(matrixIndex, wanted, cancellationToken) ? (object?)true : null,
                    nameof(SetKeyMappingAsync), cancellationToken) is not null, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "[KEY] Rampage SetKeyMapping failed for slot {Slot}", matrixIndex);
                return false;
            }
        }

        // ============================================================
        // 2. READ/WRITE ON ONE OPEN STREAM
        // ============================================================

        /// <summary>
        /// Diagnostic: reads the slot through both table commands (0x16 and 0x17) on this stream and
        /// logs whether the two views agree.
        /// </summary>
        private void LogBothTableViews(HidStream stream, byte matrixIndex, string tag, CancellationToken cancellationToken)
        {
            var defaultTable = ReadTableOnStream(stream, SmartInfiniteProtocol.CmdReadDefaultKeyInfo, cancellationToken);
            var currentTable = ReadTableOnStream(stream, SmartInfiniteProtocol.CmdReadKeyInfo, cancellationToken);
            var defaultSlot = defaultTable is null ? "read failed" : RampageProtocol.ReadSlot(defaultTable, matrixIndex).ToString();
            var currentSlot = currentTable is null ? "read failed" : RampageProtocol.ReadSlot(currentTable, matrixIndex).ToString();
            _logger?.LogWarning(
                "[KEY-DIAG] {Tag} slot {Slot}: via 0x16 (\"default\") = {Default}, via 0x17 (\"current\") = {Current}{Note}",
                tag, matrixIndex, defaultSlot, currentSlot,
                defaultSlot == currentSlot ? "  (identical)" : "  <-- THE TWO TABLES DIFFER");
        }

        /// <summary>
        /// Reads the current matrix (cmd 0x17), patches one slot, writes the full table back, and
        /// verifies from the device.
        /// </summary>
        private bool ReadModifyWriteSlot(byte matrixIndex, KeyMatrixRecord wanted, CancellationToken cancellationToken)
        {
            // Each attempt opens its own stream. The read, the write and the verify then share
            // that one stream, so no reopen happens in the middle of the cycle.
            if (!_device.TryOpen(out HidStream? stream))
            {
                _logger?.LogWarning("[KEY] Rampage TryOpen failed on {Path}", _device.DevicePath);
                return false;
            }
            using (stream!)
            {
                stream.ReadTimeout  = StreamTimeoutMs;
                stream.WriteTimeout = StreamTimeoutMs;

                // One point of reference for the whole cycle: the copy-out, and the verification
                // after the write, both read the same table.
                var table = ReadTableOnStream(stream, SmartInfiniteProtocol.CmdReadKeyInfo, cancellationToken);
                if (table is null)
                {
                    _logger?.LogWarning("[KEY] Rampage aborting write to slot {Slot}: could not read the current table", matrixIndex);
                    return false;
                }

                // The patched table is written back whole, so writing a misread table would
                // overwrite every slot with junk. Refusing here keeps the device's other mappings
                // intact.
                if (!RampageProtocol.IsPlausibleKeyTable(table, out var validSlots))
                {
                    _logger?.LogError(
                        "[KEY] Rampage aborting write to slot {Slot}: the table we read does not look like a key matrix ({Valid}/{Total} slots have a known TYPE byte). Refusing to write it back.",
                        matrixIndex, validSlots, RampageProtocol.KeySlots);
                    return false;
                }
                var before = RampageProtocol.ReadSlot(table, matrixIndex);
                RampageProtocol.PatchSlot(table, matrixIndex, wanted);

                _logger?.LogInformation(
                    "[KEY] Rampage slot {Slot} {Before} -> {Wanted}, writing the full table back",
                    matrixIndex, before, wanted);
                // WriteTableOnStream only fails on cancellation. Missing acks do not fail it, so
                // the verify read below is what decides success.
                if (!WriteTableOnStream(stream, table, cancellationToken)) return false;

                // Gives the firmware time to commit the write before the table is read back.
                Thread.Sleep(PostWriteSettleMs);
                // Verify from the same table the copy-out read.
                var after = ReadTableOnStream(stream, SmartInfiniteProtocol.CmdReadKeyInfo, cancellationToken);
                if (after is null)
                {
                    _logger?.LogWarning("[KEY] Rampage wrote slot {Slot} but could not read it back", matrixIndex);
                    return false;
                }
                var actual = RampageProtocol.ReadSlot(after, matrixIndex);
                // Only the patched slot is compared. Changes in other slots are not checked.
                if (actual != wanted)
                {
                    _logger?.LogWarning(
                        "[KEY] Rampage slot {Slot} verify mismatch: wanted {Wanted}, device has {Actual}. The write was acknowledged but did not stick.",
                        matrixIndex, wanted, actual);
                    // Runs only on a mismatch, and costs two more full table reads on this stream.
                    LogBothTableViews(stream, matrixIndex, "post-write", cancellationToken);
                    return false;
                }
                _logger?.LogInformation("[KEY] Rampage slot {Slot} verified as {Record}", matrixIndex, wanted);
                return true;
            }
        }

        // ============================================================
        // 3. READ TRANSACTIONS
        // ============================================================

        /// <summary>
        /// Runs the chunked read of one table under the shared retry policy.
        /// </summary>
        /// <param name="readCommand">Which table: 0x16 or 0x17.</param>
        private Task<byte[]?> ReadTableAsync(byte readCommand, CancellationToken cancellationToken)
        {
            // The retry loop blocks with Thread.Sleep, so it runs on the thread pool.
            // CancellationToken.None keeps Task.Run from dropping a queued read, and the token is
            // polled inside instead.
            return Task.Run(() => WithRetry(() => ReadTable(readCommand, cancellationToken),
                nameof(ReadTableAsync), cancellationToken), CancellationToken.None);
        }

        private T? WithRetry<T>(Func<T?> operation, string tag, CancellationToken cancellationToken) where T : class
        {
            for (int attempt = 1; attempt <= MaxAttempts; attempt++)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    _logger?.LogInformation("[KEY] Rampage {Tag} cancelled before attempt {Attempt}", tag, attempt);
                    return null;
                }
                if (attempt > 1)
                {
                    _logger?.LogInformation("[KEY] Rampage {Tag} retry {Attempt}/{Max}", tag, attempt, MaxAttempts);
                    Thread.Sleep(RetryDelayMs);
                }
                try
                {
                    var result = operation();
                    // A null result counts as a failed attempt and moves on to the next one, the
                    // same as an I/O error or a timeout.
                    if (result is not null) return result;
                }
                catch (IOException ioEx)
                {
                    _logger?.LogWarning("[KEY] Rampage {Tag} I/O error on {Path}: {Msg}",
                        tag, _device.DevicePath, ioEx.Message);
                }
                catch (TimeoutException)
                {
                    _logger?.LogWarning("[KEY] Rampage {Tag} timed out on {Path}", tag, _device.DevicePath);
                }
            }
            return null;
        }

        // ============================================================
        // 4. TABLE READ/WRITE ON AN OPEN STREAM
        // ============================================================

        /// <summary>
        /// Accepts a 64-byte read reply only if it is that request's answer: same command byte, status
        /// 0x55, and an echoed address among the requested chunks. Duplicates are skipped.
        /// </summary>
        /// <returns>True if the reply was copied into <paramref name="table"/>.</returns>
        private bool TryStoreReply(byte[] reply, byte readCommand, IReadOnlyList<(ushort addr, int length)> chunks, byte[] table, bool[] filled)
        {
            // Reply layout: command at 1, addrLo/addrHi at 2-3, status at 7, payload from 8.
            if (reply[1] != readCommand) return false;
            // Only status 0x55 is accepted. Any other status drops the reply, and the chunk stays
            // missing until it is re-requested.
            if (reply[SmartInfiniteProtocol.ResponseStatusOffset] != SmartInfiniteProtocol.ResponseSuccess)
            {
                _logger?.LogWarning("[KEY] Rampage cmd 0x{Cmd:X2} reply status 0x{Status:X2} (expected 0x55)",
                    reply[1], reply[SmartInfiniteProtocol.ResponseStatusOffset]);
                return false;
            }
            // The address is little-endian, for example bytes 0x38 and 0x00 give 0x0038 = 56.
            var addr = reply[2] | (reply[3] << 8);
            int index = -1;
            for (int i = 0; i < chunks.Count; i++)
                if (chunks[i].addr == addr) { index = i; break; }
            if (index < 0)
            {
                _logger?.LogWarning("[KEY] Rampage reply echoed unexpected addr 0x{Addr:X4}", addr);
                return false;
            }
            // A late reply to an earlier request can show up again. Skipping it keeps remaining
            // from being decremented twice for the same chunk.
            if (filled[index]) return false;        // duplicate of a chunk we already have

            // The echoed address doubles as the table offset, and the length comes from the
            // requested chunk, not from the reply.
            Buffer.BlockCopy(reply, SmartInfiniteProtocol.ResponsePayloadOffset, table, addr, chunks[index].length);
            filled[index] = true;
            return true;
        }

        /// <summary>
        /// Opens the device and reads one table (<paramref name="readCommand"/> 0x16 or 0x17).
        /// </summary>
        private byte[]? ReadTable(byte readCommand, CancellationToken cancellationToken)
        {
            if (!_device.TryOpen(out HidStream? stream))
            {
                _logger?.LogWarning("[KEY] Rampage TryOpen failed on {Path}", _device.DevicePath);
                return null;
            }
            using (stream!)
            {
                stream.ReadTimeout  = StreamTimeoutMs;
                stream.WriteTimeout = StreamTimeoutMs;
                return ReadTableOnStream(stream, readCommand, cancellationToken);
            }
        }

        /// <summary>
        /// Reads the key matrix from an already-open stream: one read request per chunk in order,
        /// then further requests for any chunk whose reply did not arrive, until every chunk is
        /// filled or the retry passes run out.
        /// </summary>
        private byte[]? ReadTableOnStream(HidStream stream, byte readCommand, CancellationToken cancellationToken)
        {
            // The buffer is 384 bytes, but only the first 288 are requested. The bytes beyond 288
            // stay zero.
            var table  = new byte[SmartInfiniteProtocol.KeyMatrixTableSize];
            // With the default payload of 56, and assuming EnumerateChunks splits the 288 bytes
            // evenly, there would be six chunks: five of 56 and one of 8.
            IReadOnlyList<(ushort addr, int length)> chunks = RampageProtocol.EnumerateChunks(RampageProtocol.KeyTableBytes, _maxPayload);
            var filled = new bool[chunks.Count];
            int remaining = chunks.Count;

            // Replies are matched by the address they echo, not by arrival order, so a late reply
            // can still fill an earlier chunk.
            for (int i = 0; i < chunks.Count && remaining > 0; i++)
            {
                if (cancellationToken.IsCancellationRequested) return null;
                var (addr, length) = chunks[i];
                stream.Write(RampageProtocol.BuildReadCommand(readCommand, addr, (byte)length));
                var reply = ReadReply(stream);
                if (reply is not null && TryStoreReply(reply, readCommand, chunks, table, filled)) remaining--;
                Thread.Sleep(InterPacketDelayMs);
            }

            // Re-request whatever is still missing. Each pass reads a reply or times out, so the loop
            // is bounded by twice the number of chunks.
            for (int pass = 0; pass < chunks.Count * 2 && remaining > 0; pass++)
            {
                if (cancellationToken.IsCancellationRequested) return null;
                // Always asks again for the lowest missing chunk, so one chunk that never answers
                // uses up passes that other gaps could have used.
                var missing = Array.IndexOf(filled, false);
                if (missing < 0) break;
                var (addr, length) = chunks[missing];
                stream.Write(RampageProtocol.BuildReadCommand(readCommand, addr, (byte)length));
                var reply = ReadReply(stream);
                if (reply is not null && TryStoreReply(reply, readCommand, chunks, table, filled)) remaining--;
                Thread.Sleep(InterPacketDelayMs);
            }

            if (remaining > 0)
            {
                // Name the gaps rather than only the count.
                string missing = string.Join(", ",
                    chunks.Where((_, i) => !filled[i]).Select(c => $"0x{c.addr:X4}"));
                _logger?.LogWarning("[KEY] Rampage cmd 0x{Cmd:X2} read incomplete — {N} chunk(s) never arrived: {Offsets}",
                    readCommand, remaining, missing);
                return null;
            }
            return table;
        }

        /// <summary>
        /// Writes the table chunk by chunk with command 0x18 and logs each chunk's acknowledgement.
        /// Missing or rejected acks are logged and counted, not retried.
        /// </summary>
        private bool WriteTableOnStream(HidStream stream, byte[] table, CancellationToken cancellationToken)
        {
            IReadOnlyList<(ushort addr, int length)> chunks = RampageProtocol.EnumerateWriteChunks(_maxPayload);
            int acked = 0;
            // Chunk addresses are used directly as offsets into the table, so the table must cover
            // every write chunk.
            foreach (var (addr, length) in chunks)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    _logger?.LogInformation("[KEY] Rampage write cancelled at addr=0x{Addr:X4}; the partial transfer is discarded by the firmware", addr);
                    return false;
                }
                var request = RampageProtocol.BuildCommand(SmartInfiniteProtocol.CmdSetKeyInfo, addr, table.AsSpan(addr, length));
                stream.Write(request);

                var ack = ReadAckFor(stream, SmartInfiniteProtocol.CmdSetKeyInfo, addr);
                if (ack is null)
                {
                    // A missing ack is only logged. The write keeps going and still reports
                    // success.
                    _logger?.LogWarning("[KEY] Rampage write addr=0x{Addr:X4} req={Req}: NO MATCHING ACK — the firmware never acknowledged this packet",
                        addr, BitConverter.ToString(request, 0, 8));
                }
                else
                {
                    byte status = ack[SmartInfiniteProtocol.ResponseStatusOffset];
                    if (status == SmartInfiniteProtocol.ResponseSuccess) acked++;
                    _logger?.LogInformation("[KEY] Rampage write addr=0x{Addr:X4} req={Req} ack={Ack} status=0x{Status:X2}{Note}",
                        addr, BitConverter.ToString(request, 0, 8), BitConverter.ToString(ack, 0, 8), status,
                        status == SmartInfiniteProtocol.ResponseSuccess ? "" : "  <-- NOT 0x55, firmware rejected this packet");
                }
                Thread.Sleep(InterPacketDelayMs);
            }

            _logger?.LogInformation("[KEY] Rampage wrote the key matrix ({Packets} packets, {Size} bytes, {Acked}/{Total} acked 0x55)",
                chunks.Count, chunks.Sum(c => c.length), acked, chunks.Count);
            return true;
        }

        /// <summary>
        /// Reads up to four replies until one carries <paramref name="command"/> and echoes
        /// <paramref name="addr"/>. Returns null on a timeout or when none matches.
        /// </summary>
        private byte[]? ReadAckFor(HidStream stream, byte command, ushort addr)
        {
            // Up to four reads let stale or unrelated replies be skipped. A single timeout ends
            // the search early.
            for (int i = 0; i < 4; i++)
            {
                var reply = ReadReply(stream);
                if (reply is null) return null;
                int replyAddr = reply[2] | (reply[3] << 8);
                if (reply[1] == command && replyAddr == addr)
                    return reply;
            }
            return null;
        }

        private byte[]? ReadReply(HidStream stream)
        {
            var buffer = new byte[SmartInfiniteProtocol.ReportLength];
            try
            {
                int count = stream.Read(buffer);
                // At least 8 bytes are needed for the header fields read at indexes 1-7. The full
                // buffer is returned either way, and its unread tail is zero.
                if (count >= SmartInfiniteProtocol.HeaderLength) return buffer;
                _logger?.LogWarning("[KEY] Rampage short reply ({N} bytes)", count);
                return null;
            }
            catch (TimeoutException)
            {
                _logger?.LogWarning("[KEY] Rampage reply timed out on {Path}", _device.DevicePath);
                return null;
            }
        }
    }
}
