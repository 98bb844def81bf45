/*
 * Translates an app-level lighting request (effect code, 0–255 brightness, speed and RGB) into the
 * keyboard's own values and sends them as 65-byte HID feature reports. SetLedColorAsync maps every
 * input first. It then waits for the per-device gate, opens the HID stream, and writes either a
 * single on/off packet or an on packet followed by a parameter packet. When a logger is present,
 * it finally queries the current parameters back for logging. The packet builders and mappers are
 * static and hold no state. Every packet puts the report ID at index 0, the command at index 1,
 * and a checksum after its payload.
 */
using HidSharp;
using Microsoft.Extensions.Logging;
using RenlaNor.Infrastructure.Classes;
using RenlaNor.Infrastructure.Interfaces;

namespace RenlaNor.Infrastructure.Services;

/// <summary>
/// Drives a T800 keyboard's own lighting over its 65-byte HID
/// feature reports.
/// </summary>
public class T800KeyboardRgbService : IDeviceRgbService
{
    /// <summary>
    /// Index 0 carries the report ID, so 64 bytes of command data follow it.
    /// </summary>
    internal const int ReportLen = 65;
    internal const byte HidReportId = 0x00;

    internal const byte CmdSetLedParam = 0x07;
    internal const byte CmdSetLedOnOff = 0x05;
    internal const byte CmdGetLedParam = 0x87;

    internal const byte LightOn = 0x00;
    internal const byte LightOff = 0x01;

    internal const byte EffectOff = 0x00;
    internal const byte EffectStatic = 0x01;
    internal const byte EffectBreathe = 0x02;
    internal const byte EffectNeon = 0x03;
    internal const byte EffectWave = 0x04;

    internal const byte ColourAp = 0x07;
    internal const byte ColourFull = 0x08;

    internal const byte WaveDirectionRight = 0x00;

    /// <summary>
    /// Keyboard brightness runs 1–4, with 0 meaning dark. Speed levels 0–4 are inverted on the
    /// wire, where 5 is slowest and 1 fastest.
    /// </summary>
    internal const byte MaxKeyboardBrightness = 4;
    internal const byte MaxSpeedLevel = 4;
    internal const byte SlowestWireSpeed = 5;

    /// <summary>
    /// A colour is only forced to MaxChannel when all three channels are at or above
    /// NearWhiteChannel. MinVisibleChannel is the smallest peak channel that is sent unscaled.
    /// </summary>
    internal const byte MaxChannel = 0xFA;
    internal const byte NearWhiteChannel = 0xFB;
    internal const byte MinVisibleChannel = 8;

    /// <summary>
    /// App effect codes as received by SetLedColorAsync. Both mappers send unknown codes to static
    /// with the AP colour option.
    /// </summary>
    internal const byte AppEffectRainbowBreathing = 0;
    internal const byte AppEffectBreathing = 1;
    internal const byte AppEffectNeon = 2;
    internal const byte AppEffectColorCycle = 3;
    internal const byte AppEffectStatic = 4;
    internal const byte AppEffectWave = 5;
    internal const byte AppEffectOff = 0xED;

    private readonly HidDevice _device;
    private readonly ILogger? _logger;

    public T800KeyboardRgbService(HidDevice device, ILogger? logger = null)
    {
        _device = device ?? throw new ArgumentNullException(nameof(device));
        _logger = logger;
    }

    /// <inheritdoc/>
    public async Task<bool> SetLedColorAsync(byte r, byte g, byte b, byte effect, byte brightness, byte speed)
    {
        var kbEffect = MapAppEffectToEffect(effect);
        var kbOption = MapAppEffectToOption(effect);
        var kbBright = ToKeyboardBrightness(brightness, effect);
        var kbSpeed = ToKeyboardSpeed(speed);
        (byte kr, byte kg, byte kb) = ClampColour(r, g, b);

        _logger?.LogInformation(
            "[LED] T800 SetLed r={R} g={G} b={B} appEffect=0x{E:X2} bri={Bri} spd={Sp} -> effect=0x{Eff:X2} option=0x{Opt:X2} kbBri={KBri} kbSpd={KSp} rgb={KR:X2}{KG:X2}{KB:X2}",
            r, g, b, effect, brightness, speed, kbEffect, kbOption, kbBright, kbSpeed, kr, kg, kb);

        // A null grant means the gate timed out and nothing is written. The grant is released when
        // the method returns, after the stream's using block has already closed the stream.
        using var grant = await DeviceGate.TryAcquireAsync(
            _device.DevicePath, DeviceGate.ForegroundWriteTimeout)
            .ConfigureAwait(false);
        if (grant is null)
        {
            _logger?.LogWarning("[LED] T800 gave up waiting for the device gate on {Path}", _device.DevicePath);
            return false;
        }

        if (!_device.TryOpen(out var stream))
        {
            _logger?.LogWarning("[LED] T800 HidSharp TryOpen failed on {Path}", _device.DevicePath);
            return false;
        }

        try
        {
            using (stream)
            {
                // Turning off sends only the on/off packet with both zones off. No parameter
                // packet is written in that case.
                if (effect == AppEffectOff)
                {
                    var off = BuildOnOffPacket(mainOff: true, sideOff: true);
                    _logger?.LogInformation("[LED] T800 SetFeature (off):   {Hex}", HexHead(off));
                    stream.SetFeature(off);
                }
                else
                {
                    var on = BuildOnOffPacket(mainOff: false, sideOff: false);
                    var param = BuildLedParamPacket(kbEffect, kbSpeed, kbBright, kbOption, kr, kg, kb);

                    _logger?.LogInformation("[LED] T800 SetFeature (on):    {Hex}", HexHead(on));
                    _logger?.LogInformation("[LED] T800 SetFeature (param): {Hex}", HexHead(param));

                    // The lights are switched on before the parameters are written.
                    stream.SetFeature(on);
                    stream.SetFeature(param);
                }
                // This runs while the stream is still open. It swallows its own failures, so a
                // failed read-back never changes the returned result.
                LogReadBack(stream);
            }
            return true;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "[LED] T800 HID exchange failed");
            return false;
        }
    }

    private void LogReadBack(HidStream stream)
    {
        if (_logger == null) return;
        try
        {
            var query = new byte[ReportLen];
            // The query uses the on/off packet layout: bytes 2–7 stay zero and the checksum over
            // bytes 1–7 goes at index 8.
            query[1] = CmdGetLedParam;
            query[8] = Checksum(query, 1, 7);
            stream.SetFeature(query);

            var readBack = new byte[ReportLen];
            stream.GetFeature(readBack);

            // A reply whose bytes 1–10 are all 0x00 or 0xFF is treated as carrying no data.
            var suspectCsByte = !readBack.AsSpan(1, 10).ContainsAnyExcept((byte)0x00, (byte)0xFF);

            _logger.LogInformation("[LED] T800 read-back:          {Hex}{Note}",
                HexHead(readBack, 10),
                suspectCsByte ? "  (no usable reply - suspect the CS byte; see T800LedProbe)" : string.Empty);
        }
        catch (Exception ex)
        {
            _logger.LogInformation("[LED] T800 read-back unavailable: {Msg}", ex.Message);
        }
    }

    internal static byte[] BuildLedParamPacket(byte effect, byte speed, byte brightness, byte option, byte r, byte g, byte b)
    {
        var packet = new byte[ReportLen];
        packet[0] = HidReportId;
        packet[1] = CmdSetLedParam;
        packet[2] = effect;
        packet[3] = speed;
        packet[4] = brightness;
        packet[5] = option;
        packet[6] = r;
        packet[7] = g;
        packet[8] = b;
        // The checksum covers bytes 1–8 and sits at index 9, one later than in the on/off and
        // query packets.
        packet[9] = Checksum(packet, 1, 8);
        return packet;
    }

    internal static byte[] BuildOnOffPacket(bool mainOff, bool sideOff)
    {
        var packet = new byte[ReportLen];
        packet[0] = HidReportId;
        packet[1] = CmdSetLedOnOff;
        packet[2] = mainOff ? LightOff : LightOn;
        packet[3] = sideOff ? LightOff : LightOn;
        // Bytes 4–7 stay zero and are still covered by the checksum at index 8.
        packet[8] = Checksum(packet, 1, 7);
        return packet;
    }


    internal static byte Checksum(byte[] packet, int fromInclusive, int toInclusive)
        => Ry5088Protocol.Checksum(packet, fromInclusive, toInclusive);

    internal static byte MapAppEffectToEffect(byte appEffect) => appEffect switch
    {
        AppEffectRainbowBreathing => EffectBreathe,
        AppEffectBreathing        => EffectBreathe,
        AppEffectNeon             => EffectNeon,
        AppEffectColorCycle       => EffectWave,
        AppEffectStatic           => EffectStatic,
        AppEffectWave             => EffectWave,
        AppEffectOff              => EffectOff,
        _                         => EffectStatic,
    };


    /// <summary>
    /// The option selects ColourFull for the multi-colour effects and ColourAp otherwise.
    /// AppEffectOff also falls through to ColourAp, but no parameter packet is sent for it.
    /// </summary>
    internal static byte MapAppEffectToOption(byte appEffect) => appEffect switch
    {
        AppEffectRainbowBreathing => ColourFull,
        AppEffectBreathing        => ColourAp,
        AppEffectNeon             => ColourFull,
        AppEffectColorCycle       => ColourFull,
        AppEffectStatic           => ColourAp,
        AppEffectWave             => ColourAp,
        _                         => ColourAp,
    };

    internal static byte ToKeyboardBrightness(byte brightness, byte effect)
    {
        // Off or zero brightness maps to 0. Any nonzero input is clamped to at least 1, so the
        // lights stay visible: 20 gives 0.31, which rounds to 0 and is raised to 1. 128 gives 2,
        // and 255 gives 4.
        if (effect == AppEffectOff || brightness == 0) return 0;
        return (byte)Math.Clamp((int)Math.Round(brightness / 255.0 * MaxKeyboardBrightness), 1, MaxKeyboardBrightness);
    }

    internal static byte ToKeyboardSpeed(byte speed)
    {
        // Speed 0 defaults to level 2, which is wire 3. Otherwise, speed 1 gives level 0 (wire 5,
        // slowest) and speed 7 gives level 4 (wire 1). Speed 4 gives 3/6·4 = 2, which is wire 3.
        // Speeds above 7 clamp to level 4.
        var reversed = speed == 0 ? 2 : (int)Math.Round((speed - 1) / 6.0 * MaxSpeedLevel);
        return (byte)(SlowestWireSpeed - Math.Clamp(reversed, 0, MaxSpeedLevel));
    }

    internal static (byte R, byte G, byte B) ClampColour(byte r, byte g, byte b)
    {
        // For example, (0xFC, 0xFF, 0xFB) becomes (0xFA, 0xFA, 0xFA).
        if (r >= NearWhiteChannel && g >= NearWhiteChannel && b >= NearWhiteChannel)
            return (MaxChannel, MaxChannel, MaxChannel);

        var peak = Math.Max(r, Math.Max(g, b));
        if (peak == 0 || peak >= MinVisibleChannel)
            return (r, g, b);

        // A dim colour is scaled up proportionally until its peak reaches MinVisibleChannel, so
        // its hue is kept. For example, (2, 4, 0) has peak 4 and scale 2, giving (4, 8, 0). No
        // result can exceed 8, so the byte casts cannot overflow.
        var scale = (double)MinVisibleChannel / peak;
        return ((byte)Math.Round(r * scale), (byte)Math.Round(g * scale), (byte)Math.Round(b * scale));
    }

    private static string HexHead(byte[] packet, int count = 12)
    {
        // The dump starts at index 1, which skips the report ID, and shows at most `count` bytes.
        // The default of 12 shows indices 1–12.
        int end = Math.Min(1 + count, packet.Length);
        var sb = new System.Text.StringBuilder(count * 3);
        for (int i = 1; i < end; i++)
        {
            if (i > 1) sb.Append(' ');
            sb.Append(packet[i].ToString("X2"));
        }
        return sb.ToString();
    }
}
