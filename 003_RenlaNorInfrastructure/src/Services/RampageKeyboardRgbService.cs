/*
 * Sends one backlight setting to the Rampage keyboard. SetLedColorAsync turns the app's effect,
 * brightness and speed into device mode bytes and steps, then builds the 64-byte lighting block.
 * While holding the per-path device gate, it opens a HID stream and writes a fixed sequence with
 * short pauses between packets: start, the block in payload-sized chunks with command 0x15, sync,
 * then end. The call returns false if the gate wait times out, the stream cannot be opened, or any
 * write throws.
 */
using HidSharp;
using Microsoft.Extensions.Logging;
using RenlaNor.Infrastructure.Classes;
using RenlaNor.Infrastructure.Interfaces;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace RenlaNor.Infrastructure.Services
{
    /// <summary>
    /// Backlight for the Rampage keyboard over its vendor HID interface.
    ///
    /// One lighting update is a start command, the 64-byte lighting block in payload-sized
    /// chunks, a sync command and an end command.
    /// </summary>
    public class RampageKeyboardRgbService : IDeviceRgbService
    {
        private const byte CmdStart           = 0x10;
        private const byte CmdEnd             = 0x11;
        private const byte CmdSetGeneralInfo  = 0x15;
        private const byte CmdSyncLighting    = 0x1D;

        // Device mode bytes, written at block byte 1.
        private const byte ModeWave           = 0x00;
        private const byte ModeNeon           = 0x02;
        private const byte ModeSpectrum       = 0x08;
        private const byte ModeBreathing      = 0x09;
        private const byte ModeSteadyOn       = 0x0A;

        /// <summary>
        /// Colour index at block byte 9 for a single entered colour.
        /// </summary>
        private const byte ColourIndexWhite   = 0x07;

        /// <summary>
        /// Colour index at block byte 9 for the multicolour source.
        /// </summary>
        private const byte ColourIndexMulticolor = 0x08;

        private readonly HidDevice _device;
        private readonly ILogger? _logger;
        private readonly int _maxPayload;

        /// <summary>
        /// The payload size is checked here so the chunk loop in SetLedColorAsync always advances
        /// by at least one byte per packet.
        /// </summary>
        public RampageKeyboardRgbService(HidDevice device, ILogger? logger = null, int maxPayload = SmartInfiniteProtocol.MaxPayloadLength)
        {
            _device  = device ?? throw new ArgumentNullException(nameof(device));
            _logger  = logger;
            _maxPayload = ValidateMaxPayload(maxPayload);
        }

        // The payload per report must be between 1 and 56 bytes.
        private static int ValidateMaxPayload(int maxPayload)
        {
            // Throws ArgumentOutOfRangeException for values outside 1..MaxPayloadLength, so a bad
            // size fails at construction rather than on the first lighting update.
            ArgumentOutOfRangeException.ThrowIfLessThan(maxPayload, 1, nameof(maxPayload));
            ArgumentOutOfRangeException.ThrowIfGreaterThan(maxPayload, SmartInfiniteProtocol.MaxPayloadLength, nameof(maxPayload));
            return maxPayload;
        }

        /// <inheritdoc />
        public async Task<bool> SetLedColorAsync(byte r, byte g, byte b, byte effect, byte brightness, byte speed)
        {
            var (lightMode, lightRgb) = MapAppEffectToProtocol(effect);

            // Brightness depends on the raw app effect as well, because effect 0xED forces
            // brightness step 0.
            var kbBrightness = ToKeyboardBrightness(brightness, effect);
            var kbSpeed      = ToKeyboardSpeed(speed);

            _logger?.LogInformation(
                "[LED] Rampage SetLed r={R} g={G} b={B} appEffect=0x{E:X2} bri={Bri} spd={Sp} -> mode={M} rgb={Rgb} kbBri={KBri} kbSpd={KSp}",
                r, g, b, effect, brightness, speed, lightMode, lightRgb, kbBrightness, kbSpeed);

            // The wait is bounded by ForegroundWriteTimeout and cannot be cancelled by a caller. A
            // null gate is treated as a timeout, and the device is never opened.
            var gate = await DeviceGate.TryAcquireAsync(_device.DevicePath, DeviceGate.ForegroundWriteTimeout,
                CancellationToken.None);
            try
            {
                if (gate is null)
                {
                    _logger?.LogWarning("[LED] Rampage gave up waiting for the device gate on {Path}", _device.DevicePath);
                    return false;
                }
                if (!_device.TryOpen(out HidStream? stream))
                {
                    _logger?.LogWarning("[LED] Rampage HidSharp TryOpen failed on {Path}", _device.DevicePath);
                    return false;
                }

                try
                {
                    using (stream!)
                    {
                        stream.ReadTimeout  = 500;
                        stream.WriteTimeout = 500;

                        var block = BuildFeatureArea(lightMode, lightRgb, r, g, b, kbBrightness, kbSpeed);

                        // Each tuple holds a command, an address, optional data and the pause
                        // taken after sending it. Start takes a 10 ms pause.
                        var packets = new List<(byte command, ushort addr, byte[]? data, int delayMs)> { (CmdStart, 0, null, 10) };
                        int offset = 0;
                        // Each chunk's address is its byte offset into the block. With a 56-byte
                        // payload, the 64-byte block goes out as offset 0 (56 bytes) and offset 56
                        // (8 bytes).
                        while (offset < block.Length)
                        {
                            var data = block.AsSpan(offset, Math.Min(_maxPayload, block.Length - offset)).ToArray();
                            packets.Add((CmdSetGeneralInfo, (ushort)offset, data, 5));
                            offset += _maxPayload;
                        }
                        // Sync and end close the sequence. End has no trailing pause because
                        // nothing follows it.
                        packets.Add((CmdSyncLighting, 0, null, 10));
                        packets.Add((CmdEnd, 0, null, 0));

                        foreach (var (command, addr, data, delayMs) in packets)
                        {
                            await SendCommandAsync(stream, command, addr, data);
                            if (delayMs > 0) await Task.Delay(delayMs);
                        }
                        _logger?.LogInformation("[LED] Rampage packet sequence complete");
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    // Every exception from building or writing packets ends up here, so a partly
                    // sent sequence reports false. The gate is still released by the finally
                    // block.
                    _logger?.LogError(ex, "[LED] Rampage HID write failed");
                    return false;
                }
            }
            finally
            {
                // This runs on every return path. The gate is null only when the wait timed out.
                gate?.Dispose();
            }
        }

        /// <summary>
        /// App effect byte → device (mode byte, colour source).
        /// </summary>
        private static (byte lightMode, byte lightRgb) MapAppEffectToProtocol(byte appEffect)
        {
            // Effects 4, 237 and any unlisted value all give steady-on with colour source 0.
            // Effects 0 and 1 are both breathing and differ only in the colour source.
            return appEffect switch
            {
                1 => (ModeBreathing, 0x00),
                0 => (ModeBreathing, 0x01),
                2 => (ModeNeon,      0x01),
                3 => (ModeSpectrum,  0x01),
                4 => (ModeSteadyOn,  0x00),
                5 => (ModeWave,      0x01),
                237 => (ModeSteadyOn, 0x00),
                _ => (ModeSteadyOn, 0x00),
            };
        }

        /// <summary>
        /// App brightness (0-255) → keyboard brightness step 1-4; 0 when the brightness is 0 or the
        /// effect is 0xED.
        /// </summary>
        internal static byte ToKeyboardBrightness(byte brightness, byte effect)
        {
            if (effect == 0xED || brightness == 0)
                return 0;
            // Scales 0-255 to four steps. For example, 128 gives 128/255*4 ≈ 2.01, which rounds to
            // 2. A value of 1 rounds to 0 and is clamped up to 1. A value of 255 gives 4.
            return (byte)Math.Clamp((int)Math.Round(brightness / 255.0 * 4.0), 1, 4);
        }
        private static byte ToKeyboardSpeed(byte speed)
        {
            // 0 means unset and maps to the middle step.
            if (speed == 0) return 2;
            // The scale is inverted, so a higher app speed gives a lower step. Speed 1 gives 4,
            // speed 4 gives 4-round(2)=2, and speed 7 gives 0. Values above 7, such as 10, give
            // 4-6=-2, which is clamped to 0.
            return (byte)Math.Clamp(4 - (int)Math.Round((speed - 1) / 6.0 * 4.0), 0, 4);
        }

        /// <summary>
        /// Builds the 64-byte lighting block: mode, brightness, speed, colour source, RGB and colour
        /// index, with bytes 15-24 filled with 0xFF.
        /// </summary>
        private static byte[] BuildFeatureArea(byte lightMode, byte lightRgb,
                                               byte r, byte g, byte b, byte brightness, byte speed)
        {
            // Bytes not set below stay zero.
            var block = new byte[64];

            block[0] = 0;
            block[1] = lightMode;
            block[2] = brightness;
            block[3] = speed;
            block[4] = 0;
            block[5] = lightRgb;
            block[6] = r;
            block[7] = g;
            block[8] = b;
            // A colour source of 1 selects the multicolour index. Every other source value selects
            // the single-colour index.
            block[9] = lightRgb == 1 ? ColourIndexMulticolor : ColourIndexWhite;

            for (int i = 15; i <= 24; i++)
            {
                block[i] = 0xFF;
            }

            return block;
        }

        private static async Task SendCommandAsync(HidStream stream, byte command, ushort addr = 0, byte[]? data = null)
        {
            // Control commands (start, sync, end) pass null data. Only the 0x15 chunks carry
            // payload.
            await stream.WriteAsync(RampageProtocol.BuildCommand(command, addr, data), default);
        }
    }
}
