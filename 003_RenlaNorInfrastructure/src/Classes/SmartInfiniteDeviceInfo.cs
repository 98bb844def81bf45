using System.Buffers.Binary;

namespace RenlaNor.Infrastructure.Classes;

/// <summary>
/// The 64-byte Device Info block (cmd 0x12). Layout, little-endian words:
///   [0..1]  0xAA 0xBB marker
///   [2]     remappable key count      [3]     matrix slots
///   [4..5]  matrix bytes              [6..7]  macro bytes
///   [8..9]  advanced-key area bytes   [10]    travel slots
///   [11]    travel record bytes       [12..13] travel step (µm)
///   [14..15] travel area bytes
///   [16..23] press min/max, RT min/max (steps)
///   [24..31] default press, release, quick press, quick release (steps)
///   [32]    default rapid trigger (0/1)
/// </summary>
public sealed class SmartInfiniteDeviceInfo
{
    public const int Length = 64;
    public const byte Marker0 = 0xAA;
    public const byte Marker1 = 0xBB;

    public bool IsValid { get; private init; }
    public int KeyCount { get; private init; }
    public int MatrixSlots { get; private init; }
    public int MatrixBytes { get; private init; }
    public int MacroBytes { get; private init; }
    public int AdvancedKeyAreaBytes { get; private init; }
    public int TravelSlots { get; private init; }
    public int TravelRecordBytes { get; private init; }
    public int TravelStepMicrometres { get; private init; }
    public int TravelAreaBytes { get; private init; }
    public int PressMinSteps { get; private init; }
    public int PressMaxSteps { get; private init; }
    public int RtMinSteps { get; private init; }
    public int RtMaxSteps { get; private init; }
    public int DefaultPressSteps { get; private init; }
    public int DefaultReleaseSteps { get; private init; }
    public int DefaultQuickPressSteps { get; private init; }
    public int DefaultQuickReleaseSteps { get; private init; }
    public bool DefaultRapidTrigger { get; private init; }

    /// <summary>A firmware that reports no remappable keys acknowledges key writes and drops them.</summary>
    public bool SupportsKeyRemap => KeyCount > 0;

    /// <summary>Extended keys need both an advanced-key area and remappable keys.</summary>
    public bool SupportsExtendedKeys => AdvancedKeyAreaBytes > 0 && SupportsKeyRemap;

    /// <summary>Decodes a block; a short block or one without the marker is not valid.</summary>
    public static SmartInfiniteDeviceInfo Parse(byte[] raw)
    {
        if (raw is null || raw.Length < Length || raw[0] != Marker0 || raw[1] != Marker1)
            return new SmartInfiniteDeviceInfo();

        int U16(int offset) => BinaryPrimitives.ReadUInt16LittleEndian(raw.AsSpan(offset, 2));
        return new SmartInfiniteDeviceInfo
        {
            IsValid = true,
            KeyCount = raw[2],
            MatrixSlots = raw[3],
            MatrixBytes = U16(4),
            MacroBytes = U16(6),
            AdvancedKeyAreaBytes = U16(8),
            TravelSlots = raw[10],
            TravelRecordBytes = raw[11],
            TravelStepMicrometres = U16(12),
            TravelAreaBytes = U16(14),
            PressMinSteps = U16(16),
            PressMaxSteps = U16(18),
            RtMinSteps = U16(20),
            RtMaxSteps = U16(22),
            DefaultPressSteps = U16(24),
            DefaultReleaseSteps = U16(26),
            DefaultQuickPressSteps = U16(28),
            DefaultQuickReleaseSteps = U16(30),
            DefaultRapidTrigger = raw[32] != 0,
        };
    }

    public override string ToString() =>
        $"keys={KeyCount} matrix={MatrixSlots} slots/{MatrixBytes} B macros={MacroBytes} B advanced={AdvancedKeyAreaBytes} B " +
        $"travel={TravelSlots}x{TravelRecordBytes} B ({TravelAreaBytes} B, step {TravelStepMicrometres} um) " +
        $"press {PressMinSteps}..{PressMaxSteps} rt {RtMinSteps}..{RtMaxSteps}";
}
