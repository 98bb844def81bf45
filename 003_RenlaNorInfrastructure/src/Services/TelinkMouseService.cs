using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using HidSharp;
using Microsoft.Extensions.Logging;
using RenlaNor.Infrastructure.Classes;
using RenlaNor.Infrastructure.Interfaces;

namespace RenlaNor.Infrastructure.Services;

public class TelinkMouseService : IMouseRgbService, IDeviceRgbService
{
    private readonly HidDevice _device;
    private readonly ILogger? _logger;
    private readonly string _deviceKey;
    private const int EntryPacketBytes = 24;
    private const int PacketDelayMs    = 12;
    private static readonly TimeSpan GateTimeout = TimeSpan.FromSeconds(10);
    private const int ReadTimeoutMs    = 200;
    private const int ReadWindowMs     = 1500;
    private const int ConfigAckWindowMs = 250; // tight: device replies instantly; serialized writes.
    private const int CommitSettleMs    = 150;  // wait after a config commit before the next read.
    private const int ReadRetries         = 3;
    private const int ReadRetryDelayMs    = 120;
    private byte[]? _lastMsConfig;

    private readonly SemaphoreSlim _writeLock = new SemaphoreSlim(1, 1);
    // When set, all writes reuse this open stream (no re-open per write, so no enter/exit flicker) instead
    // of opening their own. Per-async-flow (AsyncLocal) so it's safe if apply batches are ever issued
    // concurrently — e.g. across different connections. Null in the one-off path, which opens/closes per write.
    private readonly AsyncLocal<HidStream?> _sharedStream = new();
    private readonly AsyncLocal<int> _sessionDepth = new();

    // The active DPI stage last committed or observed on the device.
    private volatile int _liveDpiStage = -1; // unknown until a GetState/apply echo is observed.
    public TelinkMouseService(HidDevice device, ILogger? logger = null, string deviceKey = "")
    {
        _device    = device ?? throw new ArgumentNullException(nameof(device));
        _logger    = logger;
        _deviceKey = deviceKey ?? string.Empty;
    }

    public Task<bool> SetButtonBindingsAsync(IReadOnlyList<ButtonBinding> bindings)
    {
        return RunWriteAsync("Buttons", stream => SetButtonBindingsCoreAsync(stream, bindings));
    }

    private Task<bool> SetButtonBindingsCoreAsync(HidStream stream, IReadOnlyList<ButtonBinding> bindings)
    {
        return InConfigSessionAsync(stream, async () =>
        {
            var table = TaipanButtonMap.BuildTable(bindings);
            // Macros upload before the map so the entries patched into table by UploadMacrosAsync
            // go out with the button chunks below.
            await UploadMacrosAsync(stream, bindings, table);
            // Command 3 carries the button table; its first two bytes go alone at address 0xD1 and
            // the entries follow at 0xD2 in 24-byte chunks.
            byte cmd = TaipanButtonMap.ButtonCommand;
            await WriteFrameAsync(stream, TaipanFrame.Build(cmd, 0, 0, TaipanButtonMap.HeaderLength, 0xD1, table.AsSpan(0, TaipanButtonMap.HeaderLength)));
            var entriesLength = table.Length - TaipanButtonMap.HeaderLength;
            // Offsets start at 2 to skip the header. For example, a 2 + 50 byte table gives chunks
            // of 24, 24 and 2 at offsets 2, 26 and 50.
            for (int written = 0; written < entriesLength; written += EntryPacketBytes)
            {
                var chunkLen = Math.Min(EntryPacketBytes, entriesLength - written);
                var offset   = TaipanButtonMap.HeaderLength + written;
                await WriteFrameAsync(stream, TaipanFrame.Build(cmd, (byte)(offset & 0xFF), (byte)(offset >> 8),
                    (byte)chunkLen, 0xD2, table.AsSpan(offset, chunkLen)));
            }
            await CommitAndApplyAsync(stream, cmd, TaipanButtonMap.ValidBankIdOffset);
            _logger?.LogInformation("[Taipan][Buttons] button map written for unit={Key} ({N} bindings)",
                _deviceKey, bindings?.Count ?? 0);
            return true;
        });
    }

    private async Task<bool> RunWriteAsync(string tag, Func<HidStream, Task<bool>> body)
    {
        // A shared stream means an apply batch already holds the device gate, the write lock and
        // an open stream on this async flow; taking the lock again here would deadlock on the
        // non-reentrant semaphore.
        HidStream? shared = _sharedStream.Value;
        if (shared != null)
        {
            try { return await body(shared); }
            catch (Exception ex) { _logger?.LogWarning("[Taipan][{Tag}] failed: {Msg}", tag, ex.Message); return false; }
        }

        // Gate first, then lock: the gate serialises across service instances for the same device
        // path, the lock within this instance. Both are held until the stream is closed.
        using var deviceGate = await TryAcquireDeviceGateAsync();
        if (deviceGate == null)
        {
            return false;
        }

        await _writeLock.WaitAsync();
        try
        {
            // Each one-off write opens and closes its own stream, so the device sees a separate
            // config enter/exit per call.
            if (!_device.TryOpen(out HidStream? stream) || stream == null)
            {
                _logger?.LogWarning("[Taipan][{Tag}] HidSharp TryOpen failed for unit={Key}", tag, _deviceKey);
                return false;
            }
            using var _ = stream;
            return await body(stream);
        }
        catch (Exception ex) { _logger?.LogWarning("[Taipan][{Tag}] failed: {Msg}", tag, ex.Message); return false; }
        finally { _writeLock.Release(); }
    }

    // 4000-byte macro table (20 × 200), uploaded SEPARATELY from the button map and committed
    // with the word mask 4095. Only runs when a binding is a Macro.
    private async Task UploadMacrosAsync(HidStream stream, IReadOnlyList<ButtonBinding>? bindings, byte[] table)
    {
        if (bindings == null) return;
        var macroTable = new byte[4000];
        int slot = 0;
        foreach (var b in bindings)
        {
            if (b.Action != MouseButtonAction.Macro || b.Macro == null) continue;
            int idx = TaipanButtonMap.ButtonToIndex(b.Button);
            // Indices below 1 are skipped, and at most 20 slots fit the 20 × 200-byte table; extra
            // macro bindings are dropped without error.
            if (idx < 1 || slot >= 20) continue;
            Buffer.BlockCopy(TaipanMacroEncoder.Encode(b.Macro), 0,
                macroTable, slot * TaipanMacroEncoder.SlotBytes, TaipanMacroEncoder.SlotBytes);
            Buffer.BlockCopy(TaipanButtonMap.EncodeMacroEntry(slot, b.Macro.Mode, b.Macro.RepeatCount), 0,
                table, TaipanButtonMap.EntryOffset(idx), TaipanButtonMap.EntryLength);
            slot++;
        }
        if (slot == 0) return;

        byte cmd = TaipanButtonMap.MacroCommand;
        // Only filled slots are sent. Three macros give 600 bytes, which is 24 frames of 25 bytes.
        int used = slot * TaipanMacroEncoder.SlotBytes;
        for (int off = 0; off < used; off += TaipanFrame.MaxDataLength)
        {
            int chunk = Math.Min(TaipanFrame.MaxDataLength, used - off);
            // Matches WriteTableAsync: the first chunk is addressed 0xD1 and every later chunk
            // 0xD2.
            byte addr = (byte)(off == 0 ? 0xD1 : 0xD2);
            await WriteFrameAsync(stream, TaipanFrame.Build(cmd, (byte)(off & 0xFF), (byte)(off >> 8),
                (byte)chunk, addr, macroTable.AsSpan(off, chunk)));
        }
        await CommitAndApplyAsync(stream, cmd, TaipanButtonMap.MacroValidBankIdOffset);
        _logger?.LogInformation("[Taipan][Macro] {N} macro slot(s) uploaded for unit={Key}", slot, _deviceKey);
    }

    private async Task<IDisposable?> TryAcquireDeviceGateAsync()
    {
        using var timeout = new CancellationTokenSource(GateTimeout);
        try
        {
            return await DeviceGate.AcquireAsync(_device.DevicePath, timeout.Token);
        }
        catch (OperationCanceledException)
        {
            _logger?.LogWarning("[Taipan] device gate busy for >{Sec}s on unit={Key}; skipping this write",
                GateTimeout.TotalSeconds, _deviceKey);
            return null;
        }
    }

    private static async Task WriteFrameAsync(HidStream stream, byte[] frame)
    {
        // Every frame is followed by a 12 ms pause, so a 200-byte macro slot takes at least 8 × 12
        // = 96 ms.
        stream.Write(frame);
        await Task.Delay(PacketDelayMs);
    }

    // The stage table (DPI 1-6 + colour) is written as one config table under the config session
    // and committed with the commit mask.
    public Task<bool> SetDpiStagesAsync(DpiStageParams[] stages)
    {
        if (stages == null || stages.Length == 0) return Task.FromResult(false);
        return RunWriteAsync("DPI", stream => InConfigSessionAsync(stream, async () =>
        {
            byte[] table = TaipanDpiTable.BuildTable(stages);
            await WriteTableAsync(stream, TaipanDpiTable.DpiCommand, table, 127);
            _logger?.LogInformation("[Taipan][DPI] {N} stage(s) written for unit={Key}", stages.Length, _deviceKey);
            return true;
        }));
    }

    // Change the active DPI stage only — other calls merge them so stage/rate/lift-off can land in one transaction.
    public async Task<bool> SetActiveDpiStageAsync(byte stageIndex)
    {
        // Remember what we committed — the adapter reads this back as the mouse's value.
        var applied = await PatchMsConfigAsync(b => TaipanMsConfig.PatchActiveDpiStage(b, stageIndex),
            "active DPI stage", stageIndex, true);
        // Recorded only on success, so a failed write keeps the last known stage.
        if (applied) _liveDpiStage = stageIndex;
        return applied;
    }

    public Task<bool> SetReportRateAsync(int hz)
    {
        return PatchMsConfigAsync(b => TaipanMsConfig.PatchPollingRate(b, hz), "polling rate", hz, false);
    }

    private Task<bool> PatchMsConfigAsync(Action<byte[]> patch, string what, int value, bool patchSetsStage)
    {
        return RunWriteAsync("Config", async stream =>
        {
            byte[]? current = await ReadMsConfigAsync(stream);
            // ResolveSourceBlock picks between the fresh read and the cached block; the branches
            // below tell which one it returned by reference identity.
            var source = TaipanMsConfig.ResolveSourceBlock(current, _lastMsConfig);
            if (source == null)
            {
                // The factory-default block is used only when IsFactoryDefaultFallbackSafe allows
                // it for this write and the last known stage; otherwise nothing is written.
                if (!TaipanMsConfig.IsFactoryDefaultFallbackSafe(patchSetsStage, _liveDpiStage))
                {
                    // Neither a read, a cached block nor a known stage — leave the device where it was.
                    _logger?.LogWarning(
                        "[Taipan][Config] no usable MsConfig read, no cached block, and no known DPI stage for unit={Key} — skipping {What} write (the factory-default fallback would leave the vendor's own example stage in place and silently move the device's real DPI)",
                        _deviceKey, what);
                    return false;
                }
                _logger?.LogWarning(
                    "[Taipan][Config] no usable MsConfig read and no cached block for unit={Key} — falling back to the vendor factory-default block for {What} write (every other field in this write lands on the vendor's example value, not the device's real one)",
                    _deviceKey, what);
                source = TaipanMsConfig.GetFactoryDefaultBlock();
            }
            else if (ReferenceEquals(source, current))
            {
                // Fresh read — adopt it as the cache baseline if we never had one.
                if (_lastMsConfig == null) _lastMsConfig = current;
            }
            else
            {
                _logger?.LogWarning("[Taipan][Config] unusable MsConfig read — using last committed block for unit={Key}", _deviceKey);
            }
            // Cloned so patching never alters the read buffer, the cached block or the
            // factory-default block in place.
            var block = (byte[])source.Clone();
            // Never guess a stage the mouse might already be sitting on — if we can't say what the
            // device's own DPI word really is, leave it untouched.
            int known = _liveDpiStage;
            if (known == -1)
            {
                _logger?.LogWarning(
                    "[Taipan][Config] no known DPI stage — leaving 0x{Offset:X2} as read for {What} write on unit={Key}",
                    TaipanMsConfig.DpiStageOffset, what, _deviceKey);
            }
            // Called with -1 too; ResolveStageForWrite handles the unknown-stage case and the
            // patch may then set the stage explicitly.
            TaipanMsConfig.ResolveStageForWrite(block, known);
            patch(block);
            await InConfigSessionAsync(stream, async () =>
            {
                await WriteTableAsync(stream, 1, block, bankIdOffset: null);
                return true;
            });
            // Cached only after the session has closed without throwing, so a failed write keeps
            // the previous cached block.
            _lastMsConfig = block;
            // Let the MsConfig write settle BEFORE the caller's next read.
            await Task.Delay(CommitSettleMs);
            _logger?.LogInformation("[Taipan][Config] {What}={Value} written for unit={Key}", what, value, _deviceKey);
            return true;
        });
    }

    // Read the device's active DPI stage from its MsConfig block together with the stage count —
    // one read, no apply loop, no write.
    public async Task<int?> TryInferActiveDpiStageAsync()
    {
        using var deviceGate = await TryAcquireDeviceGateAsync();
        if (deviceGate == null) return null;
        await _writeLock.WaitAsync();
        try
        {
            if (!_device.TryOpen(out var stream) || stream == null) return null;
            using var _ = stream;
            // A single read attempt here with no retry delay, unlike the three attempts used
            // before a write.
            var block = await ReadMsConfigAsync(stream, 1);
            if (block == null) return null;
            // A missing or empty reply leaves the stage count at 0, and LiveDpiStage is still
            // asked to infer a stage from it.
            var countReply = await ReadTableAsync(stream, TaipanDpiTable.ReadCommand, 0, 1);
            int stageCount = countReply == null || countReply.Length <= 0 ? 0 : countReply[0];
            int live = TaipanMsConfig.LiveDpiStage(block, stageCount);
            if (_lastMsConfig == null) _lastMsConfig = block;
            _logger?.LogInformation(
                "[Taipan][DPI] stored stage={Stored} => inferred stage={Live} (of {Count}) for unit={Key}",
                TaipanMsConfig.ActiveDpiStage(block), live, stageCount, _deviceKey);
            return live;
        }
        catch (Exception ex) { _logger?.LogDebug(ex, "[Taipan][DPI] active-stage read failed for unit={Key}", _deviceKey); return null; }
        finally { _writeLock.Release(); }
    }

    private async Task<byte[]?> ReadMsConfigAsync(HidStream stream, int retries = ReadRetries)
    {
        for (int attempt = 0; attempt < retries; attempt++)
        {
            if (attempt > 0) await Task.Delay(ReadRetryDelayMs);
            var raw = await ReadTableAsync(stream, 0x41, 0, TaipanMsConfig.Length);
            // Implausible blocks are retried like empty ones; after the last attempt null is
            // returned, never the implausible block.
            if (raw != null && TaipanMsConfig.IsPlausible(raw)) return raw;
            _logger?.LogDebug(
                "[Taipan][Config] MsConfig read attempt {Attempt}/{Total} {Reason} for unit={Key}",
                attempt + 1, retries, raw == null ? "returned nothing" : "looked like an erased sector", _deviceKey);
        }
        return null;
    }

    // Read `length` bytes from a config block via addressed 25-byte reads.
    private async Task<byte[]?> ReadTableAsync(HidStream stream, byte readCmd, int address, int length)
    {
        var result = new byte[length];
        int offset = 0;
        while (offset < length)
        {
            int chunk = Math.Min(TaipanFrame.MaxDataLength, length - offset);
            int start = address + offset;
            await WriteFrameAsync(stream,
                TaipanFrame.Build(readCmd, (byte)(start & 0xFF), (byte)(start >> 8), (byte)chunk, 0, ReadOnlySpan<byte>.Empty));
            byte[]? reply;
            try
            {
                // WaitAsync caps the whole read.
                reply = await Task.Run(() => ReadReply(stream, readCmd)).WaitAsync(TimeSpan.FromMilliseconds(ReadWindowMs + 250));
            }
            catch (TimeoutException) { reply = null; }
            if (reply == null) return null;
            // Reply payload starts at byte 8; chunk is at most 25, so bytes 8..32 fit the 33-byte
            // reply buffer exactly.
            reply.AsSpan(TaipanFrame.HeaderLength, chunk).CopyTo(result.AsSpan(offset, chunk));
            offset += chunk;
        }
        return result;
    }

    // Config writes run inside the device's config mode. Nested calls share the outer session so the
    // enter/exit brackets issue once per user action, not once per table write.
    private async Task<bool> InConfigSessionAsync(HidStream stream, Func<Task<bool>> body)
    {
        // Nested call on the same async flow: join the outer session and skip enter/exit, so one
        // user action produces one enter and one exit frame.
        if (_sessionDepth.Value > 0)
        {
            _sessionDepth.Value++;
            try { return await body(); }
            finally { _sessionDepth.Value--; }
        }
        // Outermost call: the finally below always sends the exit frame, even if entry was not
        // acknowledged or the body threw, so the device is not left in config mode.
        _sessionDepth.Value = 1;
        try
        {
            bool entered = await EnterConfigModeAsync(stream);
            if (!entered)
                _logger?.LogWarning("[Taipan] config mode not acknowledged for unit={Key}; writing anyway", _deviceKey);
            return await body();
        }
        finally
        {
            // Reset to 0 rather than decrement; this is the outermost level, so any nesting count
            // is already unwound.
            _sessionDepth.Value = 0;
            try { await WriteFrameAsync(stream, TaipanConfigSession.ExitFrame()); }
            catch (Exception ex) { _logger?.LogWarning("[Taipan] failed to leave config mode for unit={Key}: {Msg}", _deviceKey, ex.Message); }
        }
    }

    // Send the config enter until the device acks it (0x46 reply + committed check), up to five attempts.
    private async Task<bool> EnterConfigModeAsync(HidStream stream)
    {
        for (int attempt = 1; attempt <= TaipanConfigSession.EnterAttempts; attempt++)
        {
            await WriteFrameAsync(stream, TaipanConfigSession.EnterFrame());
            // ConfigAckWindowMs is 250 ms, so each attempt waits about 250 ms plus the 12 ms
            // packet delay and 170 ms settle; five failed attempts cost roughly 2.2 s before
            // writing anyway.
            byte[]? reply = await Task.Run(() => ReadReply(stream, TaipanConfigSession.SetMouseStateAckCommand, ConfigAckWindowMs)).WaitAsync(TimeSpan.FromMilliseconds(ConfigAckWindowMs + 250));
            if (reply != null && TaipanConfigSession.IsCommitted(reply)) return true;
            await Task.Delay(TaipanConfigSession.EnterGapMs); // settle after the ignored enter before retrying
        }
        return false;
    }

    // Commit the configuration and, where the command has an apply mask, apply it live.
    private async Task CommitAndApplyAsync(HidStream stream, byte cmd, int? bankIdOffset)
    {
        // A null bankIdOffset selects the commit frame without a bank id, which is the MsConfig
        // path.
        await WriteFrameAsync(stream, bankIdOffset is { } off
            ? TaipanConfigSession.CommitFrame(cmd, off)
            : TaipanConfigSession.CommitFrameWithoutBankId(cmd));
        // Only commands with an apply mask get a live apply frame; the others are committed only.
        if (TaipanConfigSession.ApplyMaskFor(cmd) is { } applyMask)
            await WriteFrameAsync(stream, TaipanConfigSession.ApplyFrame(applyMask));
    }

    // Replies start with 05, carry 0xFA at [2] and echo the command at [3].
    private static byte[]? ReadReply(HidStream stream, byte expectedCmd) => ReadReply(stream, expectedCmd, ReadWindowMs);

    // Find the command's reply within a time window. MUST filter by cmd: a config-mode ack is also
    // 8 bytes, so a "first 8-byte reply" reader would accept the stale ack instead of the actual read reply.
    private static byte[]? ReadReply(HidStream stream, byte expectedCmd, int windowMs)
    {
        stream.ReadTimeout = ReadTimeoutMs;
        var deadline = DateTime.UtcNow.AddMilliseconds(windowMs);
        // The returned buffer is this fresh 33-byte array, so replies from separate calls never
        // share storage.
        var buf = new byte[TaipanFrame.Length];
        while (DateTime.UtcNow < deadline)
        {
            int n;
            try { n = stream.Read(buf); }
            catch (TimeoutException) { continue; }
            // Frames shorter than 8 bytes cannot hold the fields checked below and are skipped.
            if (n < TaipanFrame.HeaderLength) continue;
            if (buf[0] == TaipanFrame.ReportId
                && buf[2] == 0xFA
                && buf[3] == expectedCmd)
                return buf;
        }
        return null;
    }

    // Write ≤25byte chunks into a config block — first chunk at 0xD1, continued at 0xD2.
    private async Task WriteTableAsync(HidStream stream, byte cmd, byte[] table, int? bankIdOffset)
    {
        for (int offset = 0; offset < table.Length; offset += TaipanFrame.MaxDataLength)
        {
            int chunk = Math.Min(TaipanFrame.MaxDataLength, table.Length - offset);
            byte addr = (byte)(offset == 0 ? 0xD1 : 0xD2);
            await WriteFrameAsync(stream, TaipanFrame.Build(cmd, (byte)(offset & 0xFF), (byte)(offset >> 8),
                (byte)chunk, addr, table.AsSpan(offset, chunk)));
        }
        await CommitAndApplyAsync(stream, cmd, bankIdOffset);
    }

    // Buttons, DPI table, stage/rate/lift-off and lighting in one transaction.
    public async Task<bool> ApplyConfigurationAsync(DeviceConfiguration config)
    {
        // one write session for the whole configuration; the nested writers reuse the open stream.
        return await RunWriteAsync("Apply", async stream =>
        {
            return await InConfigSessionAsync(stream, async () =>
            {
                // Set inside the session so the nested Set* calls see both the shared stream and a
                // non-zero session depth, reusing this stream and this config session.
                _sharedStream.Value = stream;
                try
                {
                    bool ok = true;
                    if (config.Buttons is { Count: > 0 } buttons)
                        ok &= await SetButtonBindingsAsync(buttons);
                    if (config.DpiStages is { Length: > 0 } stagesOnly)
                        ok &= await SetDpiStagesAsync(stagesOnly);
                    // Stage, rate and lift-off share one read-modify-write so only a single
                    // MsConfig block is committed for all three.
                    if (config.ActiveStage.HasValue || config.ReportRateHz.HasValue || config.LiftOffMm.HasValue)
                        ok &= await ApplyMsConfigAsync(config.ActiveStage, config.ReportRateHz, config.LiftOffMm);
                    // SetLedColorAsync is still a stub on Taipan; it runs inside the same session bracket.
                    if (config.Led is { } led)
                        ok &= await SetLedColorAsync(led.R, led.G, led.B, led.Effect, led.Brightness, led.Speed);
                    _logger?.LogInformation("[Taipan][Apply] unit={Key} result: ok={Ok}", _deviceKey, ok);
                    return ok;
                }
                finally
                {
                    // Cleared before the session exits so a later write on this flow does not
                    // reuse a disposed stream.
                    _sharedStream.Value = null;
                }
            });
        });
    }

    // The stage and the rate live in the same MsConfig block as the lift-off distance — one read-modify-write,
    // whichever fields are present.
    private async Task<bool> ApplyMsConfigAsync(byte? activeStage, int? reportRateHz, byte? liftOffMm)
    {
        bool ok = await PatchMsConfigAsync(block =>
        {
            if (activeStage.HasValue) TaipanMsConfig.PatchActiveDpiStage(block, activeStage.Value);
            if (reportRateHz.HasValue) TaipanMsConfig.PatchPollingRate(block, reportRateHz.Value);
            if (liftOffMm.HasValue) TaipanMsConfig.PatchLiftOffDistance(block, liftOffMm.Value);
        }, "coordinated config (stage/rate/lift-off)", activeStage ?? -1, activeStage.HasValue);
        // The live stage is updated only after a successful commit that set it.
        if (ok && activeStage is { } stage)
            _liveDpiStage = stage;
        return ok;
    }

    public Task<bool> SetLedColorAsync(byte r, byte g, byte b, byte effect, byte brightness, byte speed)
        => NotImplemented(nameof(SetLedColorAsync));

    public Task<bool> RequestCurrentStateAsync()
        => NotImplemented(nameof(RequestCurrentStateAsync));

    // Mirror a connect-time state read. Never writes.
    public void SyncStateFromDevice(byte reportRateRaw, byte dpiStage, byte ledEffect)
    {
        // Only the DPI stage is kept; the report rate and LED effect arguments are ignored.
        _liveDpiStage = dpiStage;
    }

    /// <summary>
    /// -1 means no stage has been committed or observed yet.
    /// </summary>
    public int KnownDpiStage => _liveDpiStage;

    private Task<bool> NotImplemented(string member)
    {
        _logger?.LogDebug("[Taipan] {Member} not implemented for TAIPAN yet", member);
        return Task.FromResult(false);
    }
}
