/*
 * Sets a keyboard's lighting over a HidSharp device with a read-modify-write of a 64-byte
 * function-info block. SetLedColorAsync converts the app's effect, brightness and speed into
 * keyboard values and opens one stream. It then sends a start command, reads the block in chunks,
 * patches the three light groups and writes the block back in chunks. Every exchange goes through
 * SendAndAwaitAckAsync, which writes one report and checks the reply header. The other interface
 * members return false or do nothing.
 */
using HidSharp;
using Microsoft.Extensions.Logging;
using RenlaNor.Infrastructure.Classes;
using RenlaNor.Infrastructure.Interfaces;

namespace RenlaNor.Infrastructure.Services;

public class RasterKeyboardRgbService : IDeviceRgbService
{
    /// <summary>
    /// One report is a report-ID byte plus 64 bytes: magic at 1, command at 2, little-endian
    /// address at 3–4, length at 5, and data from index 9.
    /// </summary>
    private const int ReportLen = 65;
    private const byte HidReportId = 0x00;

    private const byte MagicByte = 0xAA;
    private const byte CmdStartComm = 0x10;
    private const byte CmdGetFuncInfo = 0x14;
    private const byte CmdSetFuncInfo = 0x15;
    private const byte ResponseSuccess = 0x55;
    /// <summary>
    /// Equals 65 minus the 9 header bytes, so one chunk fills a report exactly; a 64-byte block
    /// takes chunks at offset 0 (56 bytes) and offset 56 (8 bytes).
    /// </summary>
    private const int ChunkSize = 56;

    private const byte ModeStreaming = 0x01;
    private const byte ModeColorful = 0x02;
    private const byte ModeBreathing = 0x03;
    private const byte ModeSteady = 0x04;

    private readonly HidDevice _device;
    private readonly ILogger? _logger;

    public RasterKeyboardRgbService(HidDevice device, ILogger? logger = null)
    {
        _device = device ?? throw new ArgumentNullException(nameof(device));
        _logger = logger;
    }

    public async Task<bool> SetLedColorAsync(byte r, byte g, byte b, byte effect, byte brightness, byte speed)
    {
        var lightMode   = MapAppEffectToMode(effect);
        var lightMix    = MapAppEffectToMixColor(effect);
        var kbBright    = ToKeyboardBrightness(brightness, effect);
        var kbSpeed     = ToKeyboardSpeed(speed);
        // Effect 0xED is the only one that sets the switch byte to 1, and ToKeyboardBrightness
        // also forces its brightness to 0.
        var lightSwitch = effect == 0xED ? (byte)0x01 : (byte)0x00;

        _logger?.LogInformation(
            "[LED] Raster SetLed r={R} g={G} b={B} appEffect=0x{E:X2} bri={Bri} spd={Sp} -> mode={M} mix={Mix} switch={Sw} kbBri={KBri} kbSpd={KSp}",
            r, g, b, effect, brightness, speed, lightMode, lightMix, lightSwitch, kbBright, kbSpeed);

        if (!_device.TryOpen(out var stream))
        {
            _logger?.LogWarning("[LED] Raster HidSharp TryOpen failed on {Path}", _device.DevicePath);
            return false;
        }

        try
        {
            using (var s = stream)
            {
                // A read that passes this timeout throws TimeoutException, which
                // SendAndAwaitAckAsync turns into a null result.
                stream.ReadTimeout  = 500;
                stream.WriteTimeout = 500;

                if (await SendAndAwaitAckAsync(s, CmdStartComm) is null)
                {
                    _logger?.LogWarning("[LED] Raster START_COMM failed, aborting");
                    return false;
                }

                // The current block is read first so that bytes outside the light fields go back
                // to the device unchanged; without it, the write would overwrite them.
                var currentState = await TryReadFeatureAreaAsync(s);
                if (currentState is null)
                {
                    _logger?.LogWarning("[LED] Raster GET_FUNCINFO failed - cannot safely write without current state, aborting");
                    return false;
                }
                LogBlock("read", currentState);

                MutateLightFields(currentState, lightSwitch, lightMode, kbBright, kbSpeed, lightMix, r, g, b);

                // A failed chunk stops the loop, so the device can be left with only part of the
                // block written.
                for (int offset = 0; offset < currentState.Length; offset += ChunkSize)
                {
                    var len = Math.Min(ChunkSize, currentState.Length - offset);
                    var slice = new byte[len];
                    Buffer.BlockCopy(currentState, offset, slice, 0, len);
                    if (await SendAndAwaitAckAsync(s, CmdSetFuncInfo, (ushort)offset, slice) is null)
                    {
                        _logger?.LogWarning("[LED] Raster SET_FUNCINFO ack failed at offset {Off}", offset);
                        return false;
                    }
                }

                // The read-back only runs when debug logging is on, so normal calls skip the extra
                // exchange.
                if (_logger?.IsEnabled(LogLevel.Debug) == true)
                {
                    var verifyState = await TryReadFeatureAreaAsync(s);
                    if (verifyState is not null) LogBlock("verify", verifyState);
                }
            }

            _logger?.LogInformation("[LED] Raster read-modify-write complete");
            return true;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "[LED] Raster HID exchange failed");
            return false;
        }
    }

    private void LogBlock(string tag, byte[] block)
    {
        // The caller must pass a block of at least 11 bytes, because indices 1 through 10 are
        // logged.
        if (_logger?.IsEnabled(LogLevel.Debug) != true) return;
        _logger.LogDebug(
            "[LED] Raster {Tag} main sw={Sw:X2} mode={Mode:X2} bri={Bri:X2} spd={Spd:X2} mix={Mix:X2} colorIdx={Ci:X2} rgb={R:X2}{G:X2}{B:X2} customIdx={Cu:X2}",
            tag,
            block[1], block[2], block[3], block[4], block[5],
            block[6], block[7], block[8], block[9], block[10]);
        _logger.LogDebug("[LED] Raster {Tag} full = {Hex}", tag, Convert.ToHexString(block));
    }

    private async Task<byte[]?> TryReadFeatureAreaAsync(HidStream stream)
    {
        // The block is filled by GET_FUNCINFO replies whose data starts at byte 9; if any chunk
        // fails, the whole read returns null.
        var block = new byte[64];
        int offset = 0;
        while (offset < block.Length)
        {
            var len = Math.Min(ChunkSize, block.Length - offset);
            var sub = await SendAndAwaitAckAsync(stream, CmdGetFuncInfo, (ushort)offset, dataLength: (byte)len);
            if (sub is null) return null;
            Buffer.BlockCopy(sub, 9, block, offset, len);
            offset += ChunkSize;
        }
        return block;
    }

    private async Task<byte[]?> SendAndAwaitAckAsync(HidStream stream, byte cmd, ushort addr = 0, byte[]? data = null, byte? dataLength = null)
    {
        await SendCommandAsync(stream, cmd, addr, data, dataLength);

        var resp = new byte[ReportLen];
        int r;
        // A synchronous read that blocks for up to the stream's ReadTimeout.
        try { r = stream.Read(resp); }
        catch (TimeoutException)
        {
            _logger?.LogWarning("[LED] Raster ack read timed out for cmd=0x{Cmd:X2} at addr={Addr}", cmd, addr);
            return null;
        }
        // A reply shorter than 9 bytes cannot hold the status byte at index 8.
        if (r < 9)
        {
            _logger?.LogWarning("[LED] Raster ack short read for cmd=0x{Cmd:X2}: got {Read} bytes", cmd, r);
            return null;
        }
        // The reply must carry the magic byte, echo the sent command and report status 0x55.
        if (resp[1] != MagicByte || resp[2] != cmd || resp[8] != ResponseSuccess)
        {
            _logger?.LogWarning(
                "[LED] Raster ack header mismatch cmd=0x{Cmd:X2} at addr={Addr}: got magic={B1:X2} echo={B2:X2} status={B8:X2}",
                cmd, addr, resp[1], resp[2], resp[8]);
            return null;
        }
        return resp;
    }

    /// Patches the 3 light-region sub-field groups (main / onboard / RGB-RAM) in a GET_FUNCINFO 64-byte block.
    /// Each group is [switch, mode, brightness, speed, mixcolor, color_idx, R, G, B].
    internal static void MutateLightFields(byte[] block, byte lightSwitch, byte lightMode,
        byte brightness, byte speed, byte lightMix, byte r, byte g, byte b)
    {
        // Inverts the 0–6 scale. For example, keyboard speed 0 becomes hardware 6, and the default
        // 3 stays 3.
        byte hwSpeed = (byte)(6 - speed);
        block[1] = lightSwitch; block[2] = lightMode; block[3] = brightness; block[4] = hwSpeed;
        // The main group keeps its existing color index at byte 6, while the other two groups get
        // index 0 at bytes 16 and 25.
        block[5] = lightMix;    block[7] = r; block[8] = g; block[9] = b;

        block[11] = lightSwitch; block[12] = lightMode; block[13] = brightness; block[14] = hwSpeed;
        block[15] = lightMix;    block[16] = 0x00;      block[17] = r; block[18] = g; block[19] = b;

        block[20] = lightSwitch; block[21] = lightMode; block[22] = brightness; block[23] = hwSpeed;
        block[24] = lightMix;    block[25] = 0x00;      block[26] = r; block[27] = g; block[28] = b;
    }

    /// <summary>
    /// Unknown effects fall through to steady mode, and MapAppEffectToMixColor gives them mix color
    /// 0.
    /// </summary>
    private static byte MapAppEffectToMode(byte appEffect) => appEffect switch
    {
        0x00 => ModeBreathing,
        0x01 => ModeBreathing,
        0x02 => ModeColorful,
        0x03 => ModeStreaming,
        0x04 => ModeSteady,
        0x05 => ModeStreaming,
        0xED => ModeSteady,
        _    => ModeSteady,
    };

    private static byte MapAppEffectToMixColor(byte appEffect) => appEffect switch
    {
        0x00 => 1,
        0x01 => 0,
        0x02 => 1,
        0x03 => 1,
        0x04 => 0,
        0x05 => 1,
        _    => 0,
    };

    private static byte ToKeyboardBrightness(byte brightness, byte effect)
    {
        if (effect == 0xED || brightness == 0) return 0;
        // Maps 1–255 onto 1–100. For example, 128 gives 50.2, which rounds to 50, and 1 gives
        // 0.39, which rounds to 0 and is clamped up to 1.
        return (byte)Math.Clamp((int)Math.Round(brightness / 255.0 * 100.0), 1, 100);
    }

    private static byte ToKeyboardSpeed(byte speed)
    {
        if (speed == 0) return 3;
        // (speed − 1) / 6 × 6 reduces to speed − 1, so app speed 4 gives 3 and any speed from 7 up
        // is clamped to 6; 0 maps to the midpoint 3.
        return (byte)Math.Clamp((int)Math.Round((speed - 1) / 6.0 * 6.0), 0, 6);
    }

    private static async Task SendCommandAsync(HidStream stream, byte command,
        ushort addr = 0, byte[]? data = null, byte? dataLength = null)
    {
        var report = new byte[ReportLen];
        report[0] = HidReportId;
        report[1] = MagicByte;
        report[2] = command;
        report[3] = (byte)(addr & 0xFF);
        // The address is sent low byte first; for example, offset 56 gives byte 3 = 0x38 and byte
        // 4 = 0x00.
        report[4] = (byte)(addr >> 8 & 0xFF);
        // An explicit dataLength wins over the payload size, which lets reads ask for bytes
        // without sending any data.
        report[5] = dataLength ?? (byte)(data?.Length ?? 0);

        if (data is not null && data.Length > 0)
            Buffer.BlockCopy(data, 0, report, 9, data.Length);

        await stream.WriteAsync(report);
    }

    /// <summary>
    /// These interface members do not use the device; each one reports failure, or does nothing for
    /// the sync call.
    /// </summary>
    public Task<bool> SetDpiStagesAsync(DpiStageParams[] stages) => Task.FromResult(false);
    public Task<bool> SetActiveDpiStageAsync(byte stageIndex) => Task.FromResult(false);
    public Task<bool> SetReportRateAsync(int hz) => Task.FromResult(false);
    public Task<bool> RequestCurrentStateAsync() => Task.FromResult(false);
    public Task<bool> SetButtonBindingsAsync(IReadOnlyList<ButtonBinding> bindings) => Task.FromResult(false);
    public void SyncStateFromDevice(byte reportRateRaw, byte dpiStage, byte ledEffect) { }
}
