using System;
using System.Linq;
using System.Threading;
using HidSharp;
using Microsoft.Extensions.Logging;

namespace RenlaNor.Infrastructure.Classes;

/// <summary>
/// Shared SMARTINFINITE HID I/O. Other reports can arrive between commands,
/// so every command's reply is matched by opcode + address rather than
/// assumed.
/// </summary>
internal sealed class SmartInfiniteTransport
{
    private const int MaxAttempts = 4;
    private const int RetryDelayMs = 100;
    private const int StreamTimeoutMs = 600;

    // Gap between back-to-back reports.
    private const int InterPacketDelayMs = 4;

    private readonly Func<ISmartInfiniteIo?> _open;
    private readonly string _devicePath;
    private readonly Microsoft.Extensions.Logging.ILogger? _logger;
    private readonly string _tag;
    // Payload bytes carried per report, used when chunking tables.
    private readonly int _maxPayload;

    /// <param name="device">
    /// The enumerated interface this transport talks to.
    /// </param>
    public SmartInfiniteTransport(HidDevice device, string tag, Microsoft.Extensions.Logging.ILogger? logger, int maxPayload = SmartInfiniteProtocol.MaxPayloadLength)
    {
        ArgumentNullException.ThrowIfNull(device);
        // Each call to _open tries a fresh HID handle; a failed TryOpen returns null, which
        // OnHandle turns into a default result.
        _open = () => device.TryOpen(out var s) ? new HidStreamIo(s) : null;
        _devicePath = device.DevicePath;
        _tag = tag;
        _logger = logger;
        _maxPayload = maxPayload;
    }

    /// <summary>Test seam — drive the protocol from scripted bytes, no device attached.</summary>
    internal SmartInfiniteTransport(Func<ISmartInfiniteIo?> open, string devicePath, string tag, Microsoft.Extensions.Logging.ILogger? logger, int maxPayload = SmartInfiniteProtocol.MaxPayloadLength)
    {
        _open = open ?? throw new ArgumentNullException(nameof(open));
        _devicePath = devicePath;
        _tag = tag;
        _logger = logger;
        _maxPayload = maxPayload;
    }

    /// <summary>The HID device path of the interface this transport talks to.</summary>
    public string DevicePath => _devicePath;

    /// <summary>
    /// Runs one attempt body up to MaxAttempts times, RetryDelayMs apart: a null result, an
    /// IOException or a TimeoutException counts as a failed attempt. Null when none succeeded.
    /// </summary>
    public T? WithRetry<T>(Func<T?> body, string tag, CancellationToken cancellationToken) =>
        HidRetry.Run(body, MaxAttempts, RetryDelayMs, _logger, $"{_tag} {tag}", _devicePath, cancellationToken);

    /// <summary>
    /// Opens the device for ONE handle over several exchanges and closes it
    /// whatever the body does. Returns default when it can't open at all.
    /// </summary>
    public T? OnHandle<T>(Func<ISmartInfiniteIo, T> body)
    {
        // The using disposes the handle even if body throws, so one handle is never left open
        // across calls.
        using var io = _open();
        if (io is null)
        {
            _logger?.LogWarning("[{Tag}] TryOpen failed on {Path}", _tag, _devicePath);
            return default;
        }
        return body(io);
    }

    /// <summary>
    /// Reads and decodes Device Info (0x12), or returns null if the device
    /// would not answer or the decoded block is not valid.
    /// </summary>
    public SmartInfiniteDeviceInfo? ReadDeviceInfo(ISmartInfiniteIo io)
    {
        var raw = ReadBlock(io, SmartInfiniteProtocol.CmdReadDeviceInfo);
        if (raw is null)
        {
            _logger?.LogWarning("[{Tag}] could not read Device Info", _tag);
            return null;
        }
        var info = SmartInfiniteDeviceInfo.Parse(raw);
        if (!info.IsValid)
        {
            _logger?.LogWarning("[{Tag}] Device Info is missing its 0xAA 0xBB marker — not decoding it", _tag);
            return null;
        }
        return info;
    }

    /// <summary>
    /// Reads a 64-byte block in two reads (56 bytes at address 0, 8 bytes at
    /// address 56). Returns null only when neither read was answered.
    /// </summary>
    public byte[]? ReadBlock(ISmartInfiniteIo io, byte readCommand)
    {
        var block = new byte[SmartInfiniteDeviceInfo.Length];
        bool got = false;
        // Device info is fetched as a 56-byte chunk then an 8-byte chunk because one report
        // carries at most 56 payload bytes; together they fill the 64-byte block.
        foreach (var (addr, len) in new (ushort, int)[] { (0, SmartInfiniteProtocol.MaxPayloadLength), (SmartInfiniteProtocol.MaxPayloadLength, 8) })
        {
            io.Write(SmartInfiniteProtocol.BuildReadCommand(readCommand, addr, (byte)len));
            var reply = ReplyFor(io, readCommand, addr);
            // The pause follows every exchange, answered or not, so the next request never lands
            // back-to-back with the previous one.
            Thread.Sleep(InterPacketDelayMs);
            // An unanswered half leaves its bytes zero; the block is still returned if the other
            // half arrived.
            if (reply is null) continue;
            Buffer.BlockCopy(reply, SmartInfiniteProtocol.ResponsePayloadOffset, block, addr, len);
            got = true;
        }
        return got ? block : null;
    }

    /// <summary>
    /// Pulls a dataSize-byte table over the transport's chunk size. Chunks
    /// that did not answer are retried on a second sweep; rather than return
    /// partial data, an incomplete table yields null.
    /// </summary>
    public byte[]? ReadTable(ISmartInfiniteIo io, byte readCommand, int dataSize, int bufferSize, CancellationToken cancellationToken)
    {
        // The buffer is at least bufferSize long even when dataSize is smaller, so bytes beyond
        // dataSize stay zero.
        var table = new byte[Math.Max(bufferSize, dataSize)];
        var chunks = SmartInfiniteProtocol.EnumerateChunks(dataSize, _maxPayload);
        var filled = new bool[chunks.Count];

        // At most two sweeps; the second only re-requests chunks still unfilled, leaving
        // already-copied data untouched.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            for (int c = 0; c < chunks.Count; c++)
            {
                // Cancellation discards everything read so far and returns null, the same as an
                // incomplete table.
                if (cancellationToken.IsCancellationRequested) return null;
                if (filled[c]) continue;
                var (addr, len) = chunks[c];
                io.Write(SmartInfiniteProtocol.BuildReadCommand(readCommand, addr, (byte)len));
                var reply = ReplyFor(io, readCommand, addr);
                Thread.Sleep(InterPacketDelayMs);
                if (reply is null) continue;
                // Only len bytes are copied from the reply payload, so any extra bytes the device
                // returns are ignored.
                Buffer.BlockCopy(reply, SmartInfiniteProtocol.ResponsePayloadOffset, table, addr, len);
                filled[c] = true;
            }
            if (Array.TrueForAll(filled, f => f)) break;
        }
        if (Array.TrueForAll(filled, f => f)) return table;

        // A chunk that never answers is a hole in the table — say which one.
        var missing = string.Join(", ", System.Linq.Enumerable.Where(chunks, (_, i) => !filled[i])
                                                              .Select(c => $"0x{c.addr:X4}"));
        _logger?.LogWarning("[{Tag}] cmd 0x{Cmd:X2} read incomplete — chunks never arrived: {Missing}",
            _tag, readCommand, missing);
        return null;
    }

    /// <summary>
    /// Writes a table back chunk by chunk. Each report carries its address in
    /// bytes 2-3, and a reply echoing that address counts as an ack.
    ///
    /// Cancellation is checked between chunks; a cancelled write returns
    /// false.
    /// </summary>
    public bool WriteTable(ISmartInfiniteIo io, byte writeCommand, byte[] table, int dataSize, CancellationToken cancellationToken)
    {
        var chunks = SmartInfiniteProtocol.EnumerateChunks(dataSize, _maxPayload);
        int acked = 0;
        foreach (var (addr, len) in chunks)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                _logger?.LogInformation("[{Tag}] cmd 0x{Cmd:X2} write cancelled at addr=0x{Addr:X4}; the partial transfer is discarded by the firmware",
                    _tag, writeCommand, addr);
                return false;
            }
            // Each chunk's payload is the slice of the table at its own address, so the table must
            // hold at least dataSize bytes.
            io.Write(SmartInfiniteProtocol.BuildCommand(writeCommand, addr, table.AsSpan(addr, len)));

            // A missing ack is only logged and counted; the loop goes on and the method still
            // returns true, so callers must read the log for a partial write.
            if (ReplyFor(io, writeCommand, addr) is not null) acked++;
            else _logger?.LogWarning("[{Tag}] write addr=0x{Addr:X4}: no matching ack", _tag, addr);
            Thread.Sleep(InterPacketDelayMs);
        }
        _logger?.LogInformation("[{Tag}] cmd 0x{Cmd:X2}: wrote {Packets} packets, {Bytes} bytes, {Acked}/{Total} acked",
            _tag, writeCommand, chunks.Count, dataSize, acked, chunks.Count);
        return true;
    }

    /// <summary>
    /// Fishes a command's reply out of the stream: reads up to five reports,
    /// takes the first whose opcode AND address match, and only answers on
    /// status 0x55.
    /// </summary>
    public byte[]? ReplyFor(ISmartInfiniteIo io, byte command, ushort addr)
    {
        // Up to five reports are consumed per command so that unrelated reports queued ahead of
        // the reply are skipped instead of mistaken for it.
        const int maxReadsPerCommand = 5;
        for (int i = 0; i < maxReadsPerCommand; i++)
        {
            var report = new byte[SmartInfiniteProtocol.ReportLength];
            int read;
            try { read = io.Read(report); }
            // A read timeout means no reply is coming.
            catch (TimeoutException) { _logger?.LogWarning("[{Tag}] reply timed out on {Path}", _tag, _devicePath); return null; }
            // A report shorter than the header cannot carry opcode, address and status, so it is
            // ignored and still counts toward the five reads.
            if (read < SmartInfiniteProtocol.ResponsePayloadOffset) continue;

            ushort replyAddr = (ushort)(report[2] | (report[3] << 8));
            // Anything that is not the reply to this command and address is skipped.
            if (report[1] == command && replyAddr == addr)
            {
                if (report[SmartInfiniteProtocol.ResponseStatusOffset] != SmartInfiniteProtocol.ResponseSuccess)
                {
                    _logger?.LogWarning("[{Tag}] cmd 0x{Cmd:X2} addr=0x{Addr:X4} status 0x{Status:X2} (expected 0x55)",
                        _tag, command, addr, report[SmartInfiniteProtocol.ResponseStatusOffset]);
                    // A matching reply with a status other than 0x55 ends the search at once
                    // instead of waiting for another.
                    return null;
                }
                return report;
            }
        }
        // Five non-matching reports count as no reply, the same as a timeout.
        return null;
    }

    /// <summary>
    /// Adapts an open HidStream to <see cref="ISmartInfiniteIo"/>.
    /// </summary>
    private sealed class HidStreamIo : ISmartInfiniteIo
    {
        private readonly HidStream _stream;

        public HidStreamIo(HidStream stream)
        {
            _stream = stream;
            // The timeouts make Read throw TimeoutException instead of blocking, which ReplyFor
            // treats as no reply.
            _stream.ReadTimeout = StreamTimeoutMs;
            _stream.WriteTimeout = StreamTimeoutMs;
        }

        public int Read(byte[] buffer) => _stream.Read(buffer);
        public void Write(byte[] buffer) => _stream.Write(buffer);
        public void Dispose() => _stream.Dispose();
    }
}
